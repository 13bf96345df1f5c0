// Stand-in for UnityEngine.Rendering's ShadowCastingMode (Unity engine, not available here), written for this project.
namespace UnityEngine.Rendering
{
    /// <summary>Whether a renderer casts shadows.</summary>
    public enum ShadowCastingMode
    {
        Off,
        On,
        TwoSided,
        ShadowsOnly
    }
}
