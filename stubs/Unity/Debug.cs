// Stand-in for UnityEngine's Debug (Unity engine, not available here), written for this project:
// log lines go to standard output, as the player's log would show them.
using System;

namespace UnityEngine
{
    /// <summary>Writes log lines to standard output.</summary>
    public static class Debug
    {
        public static void LogError(object message) => System.Console.WriteLine("Error: " + message);

        public static void LogException(Exception exception) => System.Console.WriteLine("Exception: " + exception);
    }
}
