/*
 * Exercises the pipe path of TaskModel.Run and the reply framing of StreamString.ReadString.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace renderdll
{
    [Collection("renderdll")]
    public class PipeTests
    {
        [Fact]
        public async Task RunHandsTheJobToTheClientAndReturnsItsReply()
        {
            // The server must exist before Run so that Run's connect finds it.
            using (var server = new NamedPipeServerStream("TelreTorClient", PipeDirection.InOut))
            {
                // WaitForConnection blocks until Run connects on this thread, so the server side
                // runs on a task and returns the job text for the asserts.
                Task<string> request = Task.Run(() =>
                {
                    server.WaitForConnection();
                    var reader = new BinaryReader(server);
                    byte[] len = reader.ReadBytes(4);
                    string job = Encoding.UTF8.GetString(reader.ReadBytes(len[0] << 24 | len[1] << 16 | len[2] << 8 | len[3]));
                    byte[] reply = Encoding.UTF8.GetBytes("已收到 " + JObject.Parse(job)["taskName"]);
                    // Two-byte big-endian length: "已收到 客厅" is 16 UTF-8 bytes, sent as 0, 16.
                    server.Write(new[] { (byte)(reply.Length >> 8), (byte)reply.Length }, 0, 2);
                    server.Write(reply, 0, reply.Length);
                    server.Flush();
                    return job;
                });

                string result = new TaskModel { taskName = "客厅", maxFileName = @"D:\scenes\a.max", width = 800, cameras = new[] { "Camera001" }, frames = new[] { 1, 2 }, speed = 5 }.Run();

                Assert.Equal("已收到 客厅", result);
                JObject sent = JObject.Parse(await request);
                Assert.Equal(@"D:\scenes\a.max", (string)sent["maxFileName"]);
                Assert.Equal(800, (int)sent["width"]);
                Assert.Equal(new[] { "Camera001" }, sent["cameras"].ToObject<string[]>());
                Assert.Equal(new[] { 1, 2 }, sent["frames"].ToObject<int[]>());
                // The test expects speed to arrive as 1 even though the task set it to 5.
                Assert.Equal(1, (int)sent["speed"]);
            }
        }

        [Fact]
        public void ReadStringReadsAReplyThatArrivesInParts()
        {
            byte[] text = Encoding.UTF8.GetBytes("received living_room");
            var stream = new TrickleStream();
            // "received living_room" is 20 bytes, so the length goes out as 0, 20.
            stream.Write(new byte[] { 0, (byte)text.Length }, 0, 2);
            stream.Write(text, 0, text.Length);
            stream.Position = 0;

            // With reads of at most three bytes, ReadString gets the full 20 only if it keeps
            // reading until the length is met.
            Assert.Equal("received living_room", new StreamString(stream).ReadString());
        }

        // Hands out at most three bytes a Read, as a pipe may.
        class TrickleStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Caps each read at three bytes whatever the caller asks for.
                return base.Read(buffer, offset, Math.Min(count, 3));
            }
        }
    }
}
