using System;
using System.IO;

namespace PelvaRia.Util
{
    /// <summary>
    /// Appends time-stamped lines to one log file a day in the Log folder beside the program.
    /// </summary>
    public class LogHelper
    {
        public static void WriteLog(string message)
        {
            WriteLog(message, null);
        }

        public static void WriteLog(string message, Exception ex)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            Directory.CreateDirectory(folder);
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}", DateTime.Now, message);
            if (ex != null)
            {
                line += Environment.NewLine + ex;
            }
            File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"), line + Environment.NewLine);
        }
    }
}
