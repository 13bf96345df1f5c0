// Stand-in for UnityEngine's Resources and Application (Unity engine, not available here), written for this project.
using System;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Finds loaded objects.</summary>
    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Live<T>(true).ToArray();
    }

    /// <summary>The running application.</summary>
    public static class Application
    {
        /// <summary>Raised when the application quits (the host calls Quit).</summary>
        public static event Action quitting;
    }
}
