using System;
using System.Globalization;
using System.IO;

namespace PromoEngine.Log
{
    public static class LogHandling
    {
        private static readonly object sync = new object();

        /// <summary>
        /// Appends a time-stamped line to PromoEngine.log beside the program.
        /// </summary>
        public static void LogMessageToDisk(string message)
        {
            lock (sync)
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "PromoEngine.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
    }
}
