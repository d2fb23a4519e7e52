using System;
using BepInEx.Logging;

namespace PeldeBex.Core
{
    /// <summary>
    /// The plug-in's log. Nothing is written before Init; Debug lines only while the function
    /// given to Init says so, asked at each line.
    /// </summary>
    public static class Log
    {
        private static ManualLogSource _source;
        private static Func<bool> _debugOn;

        public static void Init(ManualLogSource source, Func<bool> debugOn)
        {
            _source = source;
            _debugOn = debugOn;
        }

        public static void Info(string message) { if (_source != null) _source.LogInfo(message); }
        public static void Warning(string message) { if (_source != null) _source.LogWarning(message); }
        public static void Error(string message) { if (_source != null) _source.LogError(message); }

        public static void Debug(string message)
        {
            if (_source != null && _debugOn != null && _debugOn()) _source.LogDebug(message);
        }
    }
}
