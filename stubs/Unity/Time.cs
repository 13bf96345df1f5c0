// Stand-in for UnityEngine's Time (Unity engine, not available here), written for this project:
// the clock that Engine.Frame moves on; nothing here reads the wall clock.
namespace UnityEngine
{
    /// <summary>Game time: set by Engine as frames run.</summary>
    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; } = 1f / 60f;

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;

        public static float realtimeSinceStartup => unscaledTime;

        public static double realtimeSinceStartupAsDouble => unscaledTime;

        public static int frameCount { get; internal set; }

        public static float timeScale { get; set; } = 1f;
    }
}
