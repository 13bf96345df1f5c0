// Stand-in for UnityEngine's Camera (Unity engine, not available here), written for this project: holds its
// settings; Render draws nothing but clears its target to the background colour, as an empty scene would.
namespace UnityEngine
{
    /// <summary>A view into the scene.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera, or null.</summary>
        public static Camera main => System.Linq.Enumerable.FirstOrDefault(Engine.Live<Camera>(false), c => c.CompareTag("MainCamera"));

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public float depth { get; set; }

        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;

        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);

        public int cullingMask { get; set; } = -1;

        public bool allowHDR { get; set; } = true;

        public bool allowMSAA { get; set; } = true;

        public bool useOcclusionCulling { get; set; } = true;

        public DepthTextureMode depthTextureMode { get; set; }

        public RenderTexture targetTexture { get; set; }

        /// <summary>Renders once into the target: the stand-in draws no geometry, so the target is cleared only.</summary>
        public void Render()
        {
            if (targetTexture != null && clearFlags == CameraClearFlags.SolidColor)
            {
                targetTexture.Fill(backgroundColor);
            }
        }
    }

    /// <summary>What a camera clears to before drawing.</summary>
    public enum CameraClearFlags
    {
        Skybox = 1,
        SolidColor = 2,
        Depth = 3,
        Nothing = 4
    }

    /// <summary>Extra depth textures a camera makes.</summary>
    [System.Flags]
    public enum DepthTextureMode
    {
        None = 0,
        Depth = 1,
        DepthNormals = 2
    }
}
