// Stand-in for UnityEngine's SystemInfo and UnityEngine.Rendering's GraphicsDeviceType (Unity engine, not available
// here), written for this project. The stand-in plays a game client with a screen, so it reports a graphics device
// (its UI is kept though nothing is drawn); a host may set Null to play a dedicated server, which has none.
namespace UnityEngine
{
    /// <summary>Facts about the machine.</summary>
    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Graphics APIs.</summary>
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLCore = 17,
        Vulkan = 21
    }
}
