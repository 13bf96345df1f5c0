// Stand-in for UnityEngine.UI's Graphic, MaskableGraphic, Image, RawImage and Text (Unity engine, not available here),
// written for this project: UI elements that hold what they would show; nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A visible UI element: a colour and a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    /// <summary>A graphic that a Mask can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
    }

    /// <summary>Shows a sprite.</summary>
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }

        public Type type { get; set; }

        public bool preserveAspect { get; set; }

        public float fillAmount { get; set; } = 1f;

        /// <summary>How the sprite fills the rect.</summary>
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled
        }
    }

    /// <summary>Shows a texture.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    /// <summary>Shows a string.</summary>
    public class Text : MaskableGraphic
    {
        private string value = "";

        public virtual string text
        {
            get => value;
            set => this.value = value ?? "";
        }

        public Font font { get; set; }

        public int fontSize { get; set; } = 14;

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public bool supportRichText { get; set; } = true;

        public HorizontalWrapMode horizontalOverflow { get; set; }

        public VerticalWrapMode verticalOverflow { get; set; }

        public bool resizeTextForBestFit { get; set; }

        public int resizeTextMinSize { get; set; } = 10;

        public int resizeTextMaxSize { get; set; } = 40;

        public float lineSpacing { get; set; } = 1f;
    }
}
