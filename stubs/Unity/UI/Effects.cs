// Stand-in for UnityEngine.UI's Shadow, Outline and RectMask2D (Unity engine, not available here), written
// for this project: they hold their settings; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A drop shadow behind a graphic.</summary>
    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);

        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    /// <summary>An outline around a graphic.</summary>
    public class Outline : Shadow
    {
    }

    /// <summary>Clips children to the rect.</summary>
    public class RectMask2D : UIBehaviour
    {
    }
}
