/*
 * Appends each message as one line to Seldevo.log in the application's base directory, stamped
 * with local time down to milliseconds. For an exception, its full ToString text is written. A
 * lock serializes writes from threads of this process.
 */
using System;
using System.IO;

namespace Seldevo.Logging
{
    /// <summary>
    /// Writes one timestamped line a call to Seldevo.log beside the program.
    /// </summary>
    public static class CTorvovelLogger
    {
        private static readonly object SYNC_ROOT = new object();

        private static readonly string LogFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Seldevo.log");

        public static void WriteLog(string message)
        {
            lock (SYNC_ROOT)
            {
                File.AppendAllText(LogFilePath, String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }

        public static void WriteLog(Exception exception)
        {
            WriteLog(exception.ToString());
        }
    }
}
