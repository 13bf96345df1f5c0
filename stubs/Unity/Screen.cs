// Stand-in for UnityEngine's Screen (Unity engine, not available here), written for this project:
// a fixed 1920x1080 screen, as nothing is drawn.
namespace UnityEngine
{
    /// <summary>The size of the (undrawn) screen.</summary>
    public static class Screen
    {
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }
}
