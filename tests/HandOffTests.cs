/*
 * Tests of TaskModel.Run when nothing serves the pipe, so it falls back to the registry and the
 * pending file. The three cases are: no App Paths entry, so nothing is saved; an entry with no
 * client running, so the job is saved and the registered script runs; and a copy of sleep named
 * telretor running, so the job is saved and the script stays unrun. The static constructor points
 * Mono's registry at a random temp folder before any registry use. Each test instance first clears
 * the pending file and the mark.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Xunit;

namespace renderdll
{
    // Run() with no pipe server up, so that it falls back to the pending file and the client.
    [Collection("renderdll")]
    public class HandOffTests
    {
        const string AppPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\TelreTor.exe";
        static readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Concatenated, not combined, so on Linux the backslash stays in the file name; the tests
        /// read the saved job from this exact path.
        /// </summary>
        static readonly string Pending = Path.GetTempPath() + "\\Waitingforsubmittedtask";
        /// <summary>
        /// Only the registered script creates this file, so its presence proves the client was
        /// started.
        /// </summary>
        static readonly string Mark = Path.Combine(Folder, "started");

        static HandOffTests()
        {
            // Mono keeps HKEY_LOCAL_MACHINE in this folder; it reads the variable at the first registry use.
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Folder);
        }

        public HandOffTests()
        {
            // xUnit builds a new instance per test, so a file left by an earlier test can't make
            // an assert pass; File.Delete ignores missing files.
            File.Delete(Pending);
            File.Delete(Mark);
        }

        static TaskModel Job()
        {
            return new TaskModel { taskName = "客厅", maxFileName = @"D:\scenes\a.max", frames = new[] { 1 } };
        }

        // Registers, as the client, a script that leaves a mark and ends.
        static void RegisterClient()
        {
            string client = Path.Combine(Folder, "client.sh");
            File.WriteAllText(client, "#!/bin/sh\ntouch '" + Mark + "'\n");
            // Without the execute bit, starting the script as a program would fail despite its
            // shebang line.
            Process.Start("chmod", "+x " + client).WaitForExit();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(AppPath))
            {
                key.SetValue("", client);
            }
        }

        [Fact]
        public void WithoutAnInstallPathNothingIsSaved()
        {
            // Passing false lets this succeed when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(AppPath, false);

            Assert.Equal("没有检测到客户端安装路径，请手动启动并登录客户端之后再次提交任务", Job().Run());
            Assert.False(File.Exists(Pending));
        }

        [Fact]
        public void WithAnInstallPathAndNoClientRunningTheJobIsSavedAndTheClientStarted()
        {
            RegisterClient();
            TaskModel task = Job();

            Assert.Equal("请登陆客户端，任务会自动提交", task.Run());
            // The pending file must hold exactly the task's JSON.
            Assert.Equal(JsonConvert.SerializeObject(task), File.ReadAllText(Pending));
            // The client starts asynchronously, so the test polls for up to 5000 ms.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Mark), 5000));
        }

        [Fact]
        public void WithTheClientRunningTheJobIsSavedAndNothingStarted()
        {
            RegisterClient();
            string telretor = Path.Combine(Folder, "telretor");
            // sleep runs for 30 seconds under the name telretor, so the client looks as if it is
            // already running.
            File.Copy("/bin/sleep", telretor, true);
            Process client = Process.Start(telretor, "30");
            try
            {
                TaskModel task = Job();

                Assert.Equal("检测到客户端已经打开请先登录，任务会自动提交", task.Run());
                Assert.Equal(JsonConvert.SerializeObject(task), File.ReadAllText(Pending));
                // Gives a wrongly started script time to create the mark before the check.
                Thread.Sleep(1000);
                Assert.False(File.Exists(Mark));
            }
            finally
            {
                // Kills sleep so it doesn't outlive the test.
                client.Kill();
                client.WaitForExit();
            }
        }
    }
}
