// Stand-in for the Fleck WebSocket server library, which no registry serves here: only the members that
// FlashSocketServer calls. The WebSocket protocol and TLS are done by the websocket-sharp package.
using System;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;

        public static Action<LogLevel, string, Exception> LogAction = (level, message, ex) => Console.WriteLine("{0} {1} {2}", level, message, ex);

        internal static void Log(LogLevel level, string message)
        {
            if (level >= Level)
                LogAction(level, message, null);
        }
    }
}
