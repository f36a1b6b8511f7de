// Stand-in for the Unity engine (not Unity): Debug logging, written to standard output and handed to Application.logMessageReceived.
using System.Linq;
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum LogOption
    {
        None = 0,
        NoStacktrace = 1
    }

    public static class Debug
    {
        private static readonly object gate = new object();

        // A development build when SWING_DEVELOPMENT_BUILD is 1 (the game's dev keys then work).
        public static bool isDebugBuild
        {
            get { return Environment.GetEnvironmentVariable("SWING_DEVELOPMENT_BUILD") == "1"; }
        }

        internal static void Write(LogType type, string message, string stackTrace)
        {
            lock (gate)
            {
                Console.Out.WriteLine("[" + type + "] " + message);
                // An exception names where it was thrown: the top frames of its trace.
                if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace))
                    foreach (var line in stackTrace.Split('\n').Take(3)) Console.Out.WriteLine("  " + line.Trim());
            }
            Application.StandInLogged(message, stackTrace ?? "", type);
        }

        private static string Text(object message)
        {
            return message == null ? "Null" : message.ToString();
        }

        public static void Log(object message)
        {
            Write(LogType.Log, Text(message), null);
        }

        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to tie the message to
        /// that object in the Editor console.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Write(LogType.Log, Text(message), null);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, Text(message), null);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, Text(message), null);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, Text(message), null);
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, Text(message), null);
        }

        public static void LogException(Exception exception)
        {
            LogException(exception, null);
        }

        public static void LogException(Exception exception, Object context)
        {
            if (exception == null)
            {
                return;
            }
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args), null);
        }

        public static void LogFormat(Object context, string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args), null);
        }

        public static void LogFormat(LogType logType, LogOption logOptions, Object context, string format, params object[] args)
        {
            Write(logType, string.Format(format, args), null);
        }
    }
}
