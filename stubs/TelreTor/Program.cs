// A stand-in for the TelreTor render client, which can't be had here. It registers its own path
// under App Paths, as the client's installer does, then serves the pipe TelreTorClient one
// connection after another: it reads a job (four-byte big-endian length, UTF-8 JSON), prints it and
// answers "received <taskName>" (two-byte big-endian length, UTF-8).
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace TelreTor
{
    class Program
    {
        static void Main()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\TelreTor.exe"))
            {
                key.SetValue("", typeof(Program).Assembly.Location);
            }
            while (true)
            {
                using (var pipe = new NamedPipeServerStream("TelreTorClient", PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    var reader = new BinaryReader(pipe);
                    byte[] len = reader.ReadBytes(4);
                    string job = Encoding.UTF8.GetString(reader.ReadBytes(len[0] << 24 | len[1] << 16 | len[2] << 8 | len[3]));
                    Console.WriteLine(job);
                    byte[] reply = Encoding.UTF8.GetBytes("received " + JObject.Parse(job)["taskName"]);
                    pipe.Write(new[] { (byte)(reply.Length >> 8), (byte)reply.Length }, 0, 2);
                    pipe.Write(reply, 0, reply.Length);
                    pipe.Flush();
                }
            }
        }
    }
}
