/*
 * Appends timestamped lines to a log file on the C: drive, kept in year and month folders taken
 * from the current date, and creates that folder when it is missing.
 */
using System;
using System.IO;
using System.Text;

namespace renderdll
{
    class ELog
    {
        public static void Write(string value)
        {
            string dirpath = @"C:\" ;
            string textpath = dirpath+string.Format(@"\{0:yyyy}\{0:MM}\max_plugins.txt", DateTime.Now);
            System.IO.FileInfo fi = new FileInfo(textpath);
            if (!fi.Directory.Exists)
            {
                //不存在就创建
               fi.Directory.Create();
            }
            string info = string.Format("{0:yyyy/MM/dd HH:mm:ss} {1}", DateTime.Now, value) + Environment.NewLine;
           
            // Encoding.Unicode writes the text as UTF-16.
            File.AppendAllText(textpath, info, System.Text.Encoding.Unicode);

        }
    }
}
