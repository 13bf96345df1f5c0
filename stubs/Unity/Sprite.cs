// Stand-in for UnityEngine's Sprite (Unity engine, not available here), written for this project:
// a region of a texture with a pivot.
namespace UnityEngine
{
    /// <summary>A texture region used by UI images and icons.</summary>
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            Sprite s = Create(texture, rect, pivot, pixelsPerUnit);
            s.border = border;
            return s;
        }
    }

    /// <summary>How a sprite's mesh is made.</summary>
    public enum SpriteMeshType
    {
        FullRect,
        Tight
    }
}
