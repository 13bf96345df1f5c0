// Stand-in for UnityEngine's Light (Unity engine, not available here), written for this project: holds its values.
namespace UnityEngine
{
    /// <summary>A light source's settings.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public LightShadows shadows { get; set; }

        public int cullingMask { get; set; } = -1;
    }

    /// <summary>Kinds of light.</summary>
    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    /// <summary>Shadows a light casts.</summary>
    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }
}
