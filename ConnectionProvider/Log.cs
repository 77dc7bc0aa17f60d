using System;
using System.IO;

namespace ConnectionProvider
{
    /// <summary>
    /// Appends time-stamped lines to the log file in the working directory
    /// </summary>
    public static class Log
    {
        private const string _fileName = "log.txt";

        private static readonly object _sync = new object();

        public static void Write(string text)
        {
            lock (_sync)
            {
                File.AppendAllText(_fileName, string.Format("[{0}] {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
        }

        public static void Write(Exception e)
        {
            Write(e.ToString());
        }
    }
}
