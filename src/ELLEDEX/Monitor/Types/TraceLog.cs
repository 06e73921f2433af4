using System;
using System.IO;

namespace ELLEDEX.Monitor.Types
{
    /// <summary>
    /// Writes trace lines to standard error and, when asked, to the trace file beside the program.
    /// </summary>
    public static class TraceLog
    {
        private static readonly object FileLock = new object();

        public static void Trace(string source, string message)
        {
            Trace(source, message, true);
        }

        public static void Trace(string source, string message, bool logToFile)
        {
            var line = $"{DateTime.UtcNow:O} [{source}] {message}";
            Console.Error.WriteLine(line);
            if (!logToFile)
                return;

            lock (FileLock)
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "trace.log"), line + Environment.NewLine);
        }
    }
}
