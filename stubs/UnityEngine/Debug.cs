// Stand-in for the Unity engine (UnityEngine.dll): the debug log, written to standard output as it happens.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        /// <summary>The player runs as a development build unless told otherwise.</summary>
        public static bool isDebugBuild { get; set; } = true;

        public static void Log(object message) => Write(message);

        public static void LogWarning(object message) => Write(message);

        public static void LogError(object message) => Write(message);

        public static void LogException(Exception exception) => Write(exception);

        static void Write(object message)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(message);
                Console.Out.Flush();
            }
        }
    }
}
