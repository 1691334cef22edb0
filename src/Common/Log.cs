using System;
using System.IO;

namespace Lleap.Simulator.Update.Common
{
    /// <summary>
    /// Appends one timestamped line per call, with its level, to &lt;folder&gt;/&lt;name&gt;.log once
    /// Initialize has named the file, and to standard output before that. Safe to call from any thread.
    /// </summary>
    public static class Log
    {
        private static readonly object sync = new object();
        private static string logFile;

        public static void Initialize(string name, string folder)
        {
            Directory.CreateDirectory(folder);
            lock (sync)
            {
                logFile = Path.Combine(folder, name + ".log");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Info(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(Exception exception, string message)
        {
            Write("ERROR", message + ": " + exception);
        }

        private static void Write(string level, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
            lock (sync)
            {
                if (logFile == null)
                {
                    Console.WriteLine(line);
                }
                else
                {
                    File.AppendAllText(logFile, line + Environment.NewLine);
                }
            }
        }
    }
}
