using System;
using System.IO;
using Newtonsoft.Json;

namespace renderdll
{
    /// <summary>
    /// Does the 3ds Max plug-in's part: fills a TaskModel from the job file named on the command
    /// line, runs it and prints the message that it returns.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TaskModel task = JsonConvert.DeserializeObject<TaskModel>(File.ReadAllText(args[0]));
            Console.WriteLine(task.Run());
        }
    }
}
