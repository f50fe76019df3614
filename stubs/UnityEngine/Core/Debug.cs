// Stand-in for UnityEngine (not Unity's code): only what the project calls.
// Debug: one line per message on stdout (warnings and errors prefixed); also raises Application.logMessageReceived.
using System;
using System.Globalization;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static partial class Debug
    {
        static readonly object gate = new object();

        public static bool isDebugBuild => Application.isEditor;   // the Editor only: the players are release builds

        public static void Log(object message) => Write(LogType.Log, message, null);
        public static void LogWarning(object message) => Write(LogType.Warning, message, null);
        public static void LogError(object message) => Write(LogType.Error, message, null);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());

        static void Write(LogType type, object message, string detail)
        {
            string text = message == null ? "Null" : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : message.ToString();
            string prefix = type == LogType.Warning ? "Warning: " : type == LogType.Log ? "" : type == LogType.Exception ? "Exception: " : "Error: ";
            lock (gate) Console.Out.WriteLine(prefix + (detail ?? text));
            Application.RaiseLog(text, detail ?? "", type);
        }
    }
}
