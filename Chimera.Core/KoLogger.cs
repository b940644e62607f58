using System;
using System.Diagnostics;

namespace Chimera.Core
{
    /// <summary>
    /// The SDK's logger. Each message becomes a LogEntry handed to the subscribers of onLog, onLogWarning or onLogError
    /// </summary>
    public static class KoLogger
    {
        const string UNCATEGORIZED = "Uncategorized";

        /// <summary>
        /// A single logged message and the category it was filed under
        /// </summary>
        public class LogEntry
        {
            public string category;
            public string message;
            public string stackTrace;
        }

        /// <summary>
        /// When enabled each entry carries the stack trace of the call that logged it
        /// </summary>
        public static bool useStackTraces;

        public static event Action<LogEntry> onLog;
        public static event Action<LogEntry> onLogWarning;
        public static event Action<LogEntry> onLogError;
        public static event Action<Exception> onLogException;

        public static void Log(object message)
        {
            onLog?.Invoke(CreateEntry(UNCATEGORIZED, message));
        }

        public static void Log(string category, object message)
        {
            onLog?.Invoke(CreateEntry(category, message));
        }

        public static void LogWarning(object message)
        {
            onLogWarning?.Invoke(CreateEntry(UNCATEGORIZED, message));
        }

        public static void LogWarning(string category, object message)
        {
            onLogWarning?.Invoke(CreateEntry(category, message));
        }

        public static void LogWarningFormat(string category, string format, params object[] args)
        {
            onLogWarning?.Invoke(CreateEntry(category, string.Format(format, args)));
        }

        public static void LogError(object message)
        {
            onLogError?.Invoke(CreateEntry(UNCATEGORIZED, message));
        }

        public static void LogError(string category, object message)
        {
            onLogError?.Invoke(CreateEntry(category, message));
        }

        public static void LogException(Exception exception)
        {
            onLogException?.Invoke(exception);
        }

        static LogEntry CreateEntry(string category, object message)
        {
            return new LogEntry()
            {
                category = category ?? UNCATEGORIZED,
                message = message?.ToString(),
                stackTrace = useStackTraces ? new StackTrace(2, true).ToString() : null
            };
        }
    }
}
