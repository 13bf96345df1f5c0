// Stand-in for UnityEngine's Canvas and RenderMode (Unity engine, not available here), written for this project:
// the root of UI elements, holding its settings.
namespace UnityEngine
{
    /// <summary>The root of a UI tree.</summary>
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
    }

    /// <summary>Where a canvas is drawn.</summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }
}
