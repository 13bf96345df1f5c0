// Stand-in for UnityEngine.Rendering's BlendMode, CullMode and CompareFunction (Unity engine, not available here),
// written for this project: the numbers shaders take for their blend, cull and depth-test switches.
namespace UnityEngine.Rendering
{
    /// <summary>Blend factors.</summary>
    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    /// <summary>Which faces are culled.</summary>
    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }

    /// <summary>Depth and stencil test functions.</summary>
    public enum CompareFunction
    {
        Disabled = 0,
        Never = 1,
        Less = 2,
        Equal = 3,
        LessEqual = 4,
        Greater = 5,
        NotEqual = 6,
        GreaterEqual = 7,
        Always = 8
    }
}
