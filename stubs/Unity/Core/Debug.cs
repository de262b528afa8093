// Stand-in for the Unity engine: Debug writes to standard error and raises Application.logMessageReceived.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null", "");
        /// <summary>
        /// The context is ignored here and in the other context overloads, while Unity attaches it
        /// to the log entry.
        /// </summary>
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null", "");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null", "");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception e) => Write(LogType.Exception, e.GetType().Name + ": " + e.Message, e.StackTrace ?? "");
        public static void LogException(Exception e, Object context) => LogException(e);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
        /// <summary>
        /// This is fixed at false in this stub, while Unity gives true in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        static readonly object gate = new object();
        static void Write(LogType type, string msg, string stack)
        {
            lock (gate)
            {
                var tag = type == LogType.Log ? "" : type == LogType.Warning ? "[warn] " : type == LogType.Error ? "[error] " : "[exception] ";
                Console.Error.WriteLine(tag + msg + (type == LogType.Exception && stack != "" ? Environment.NewLine + stack : ""));
            }
            Application.RaiseLog(msg, stack, type);
        }
    }
}
