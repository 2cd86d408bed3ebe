/*
 * Holds a render task's settings and hands them, serialized as JSON, to a local client program
 * over a named pipe. Run first tries to connect to the pipe. If that fails, it saves the task to a
 * temp file, then starts the client or tells the user to log in. If it connects, it writes the
 * JSON with StreamString and waits for a non-empty text reply. Each outcome is returned as a
 * user-facing message, and failures are also logged through ELog.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

namespace renderdll
{
    public class TaskModel
    {
        private string _taskName;
        //连接名字
        private const string PIPE_NAME = "TelreTorClient";
        private const string PipeServerName = "127.0.0.1";

        private NamedPipeClientStream pipe;
        Encoding encoding = Encoding.UTF8;

        public int width { get; set; }
        public int height { get; set; }
        public string[] cameras { get; set; }
        public string format { get; set; }
        //vr贴图模式 1=高 0=低
        public string useVrmap { get; set; }
        public string vrHeight { get; set; }
        public string vrWidth { get; set; }
        //0=全部 1=order 2=render
        public string vrMode { get; set; }
        public string vrMap { get; set; }
        public string vrlMap { get; set; }
        public string maxVersion { get; set; }
        public string vrayVersion { get; set; }
        //场景名
        public string taskName { get =>_taskName; set => _taskName = value; }
        //带路径
        public string maxFileName { get; set; }
        public int[] frames { get; set; }
        public int speed { get; set; }
        //外部资源
        public string[] allfile { get; set; }
        //预览高
        public int preHeight { get; set; }
        //预览宽度
        public int preWidth { get; set; }
        //1：预览
        public int isPre { get; set; }
        //1：渲染ID
        public int isRenderID { get; set; }
        //1：渲染AO
        public int isAO { get; set; }
        public float gamma { get; set; }
        public string framesString { get; set; }
        public int isSaveModel { get; set; }
        public string[] allarrfile { get; set; }
        public string Renderer { get; set; }
        public string RendererVer { get; set; }
        public int PassLimit { get; set; }
        public int TimeLimit { get; set; }
        public string cameraSettings { get; set; }



        /// <summary>
        /// Returns the client's reply on success, or otherwise a message about what the user should
        /// do.
        /// </summary>
        public string Run()
        {
            // ToJSON runs before speed is set, so the logged JSON shows the speed the caller set,
            // while the JSON sent later always has speed 1.
            ELog.Write("收到任务："+ ToJSON()+"\r\n");
            speed = 1;


            string result;

            var pipe = new NamedPipeClientStream(".", PIPE_NAME, PipeDirection.InOut,
                        PipeOptions.None, TokenImpersonationLevel.None);
            try
            {
                    
                // If no server answers within 2000 ms, Connect throws, and the catch below takes
                // the fallback path.
                pipe.Connect(2000);
            }
            catch (Exception eEx)
            {
                ELog.Write("尝试连接异常" +"\r\n" +eEx.StackTrace + eEx.Source + eEx.Message);
                // The failed pipe is disposed here because this branch returns before the later
                // finally block.
                pipe.Dispose();

                string keyName = @"Software\Microsoft\Windows\CurrentVersion\App Paths\TelreTor.exe";

                string clientPath = "";



                // The default value of the App Paths key holds the client's executable path; if
                // the key or value is missing, clientPath stays empty.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName);
                if (key != null)
                {
                    clientPath = key.GetValue("", "").ToString();
                    key.Close();
                }
                if (clientPath.Length != 0)
                {
                    string tempd = System.IO.Path.GetTempPath();
                    // The task is saved as JSON in the temp folder only when an install path was
                    // found.
                    File.WriteAllText(tempd + "\\Waitingforsubmittedtask", ToJSON(), Encoding.UTF8);
                }
               

                Process[] arProcess = Process.GetProcessesByName("telretor");

                // The client is started only when no process named telretor is running and an
                // install path is known.
                if (arProcess.Length== 0)
                {
                    if (clientPath.Length==0)
                    {
                        //未检测到客户端安装路径
                        result = "没有检测到客户端安装路径，请手动启动并登录客户端之后再次提交任务";
                    }
                    else
                    {
                        Process.Start(clientPath, "");
                        result = "请登陆客户端，任务会自动提交";
                    }

                  
                }
                else
                {
                    //已经打开并运行客户端
                    result = "检测到客户端已经打开请先登录，任务会自动提交";
                }
            
                return result;
                
            }





            try
            {
                // Checked again before any write, so nothing is sent over a pipe that is not
                // connected.
                if (!pipe.IsConnected)
                {
                    //客户端服务未启动
                    result = "连接青木客户端失败，请重新提交任务";
                    return result;
                }

                StreamString ss = new StreamString(pipe);
                ss.WriteString(ToJSON());

                // Reads again until it gets a non-empty reply. If the pipe closes, ReadString
                // throws, and the catch returns the error message.
                do
                {
                    result = ss.ReadString();
                } while (string.IsNullOrEmpty(result));
            }
            catch (Exception eEx)
            {
                ELog.Write("发送数据失败" + "\r\n" + eEx.StackTrace+ eEx.Source+ eEx.Message);
               
                result = "任务提交出现异常，请重新提交任务";
            }
            finally
            {
                // Runs on every path after a successful connect, including the early return above.
                pipe.Dispose();
            }

            return result;
        }




        /// <summary>
        /// Finishes an asynchronous pipe write and logs any error. The stream is then flushed,
        /// closed and disposed whether the write succeeded or not.
        /// </summary>
        private void PipeWriteCallback(IAsyncResult ar)
        {
            NamedPipeClientStream pipeStream = (NamedPipeClientStream)ar.AsyncState;
            try
            {
                pipeStream.EndWrite(ar);
            }
            catch (Exception err)
            {
                ELog.Write("PipeWriteCallBack Error:" + err.Message + err.StackTrace + err.Source); 
            }
            finally
            {
                pipeStream.Flush();
                pipeStream.Close();
                pipeStream.Dispose();
            }
        }


        private string ToJSON()
        {
            // Newtonsoft serializes the public properties, so the private fields are left out of
            // the JSON.
            return JsonConvert.SerializeObject(this);
        }


    }
}
