// Stand-in for UnityEngine's RenderTexture and Graphics (Unity engine, not available here), written for this
// project: a render texture keeps pixels; Blit copies them scaled; Texture2D.ReadPixels reads the active one.
using System;

namespace UnityEngine
{
    /// <summary>A texture cameras render into.</summary>
    public sealed class RenderTexture : Texture
    {
        internal Color[] pixels;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static RenderTexture active { get; set; }

        public int antiAliasing { get; set; } = 1;

        public bool useMipMap { get; set; }

        public bool Create() => true;

        public void Release()
        {
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);

        internal void Fill(Color c) => Array.Fill(pixels, c);

        internal Color Sample(float u, float v)
            => pixels[Mathf.Clamp((int)(v * height), 0, height - 1) * width + Mathf.Clamp((int)(u * width), 0, width - 1)];
    }

    /// <summary>Pixel formats of a render texture.</summary>
    public enum RenderTextureFormat
    {
        ARGB32,
        Depth,
        ARGBHalf
    }

    /// <summary>Drawing helpers: copying between render textures.</summary>
    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled by nearest sampling.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is RenderTexture from)
            {
                for (int y = 0; y < dest.height; y++)
                {
                    for (int x = 0; x < dest.width; x++)
                    {
                        dest.pixels[y * dest.width + x] = from.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                    }
                }
            }
        }
    }
}
