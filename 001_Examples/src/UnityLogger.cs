using System;
using UnityEngine;

namespace forever.UnityLogger
{
    /// <summary>Writes log lines to Unity's console; Verbose lines only while LogVerbose is on.</summary>
    public static class UnityLogger
    {
        public static bool LogVerbose { get; set; }

        public static void Verbose(string message) { if (LogVerbose) Debug.Log(message); }
        public static void Info(string message) => Debug.Log(message);
        public static void Warn(string message) => Debug.LogWarning(message);
        public static void Error(string message) => Debug.LogError(message);
        public static void Exception(Exception exception) => Debug.LogException(exception);
    }
}
