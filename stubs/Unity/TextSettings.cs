// Stand-in for UnityEngine's Font, FontStyle, TextAnchor, wrap modes and RectOffset (Unity engine, not available here),
// written for this project: the settings text and layout components hold.
using System;

namespace UnityEngine
{
    /// <summary>A font, known by its name.</summary>
    public sealed class Font : Object
    {
        public Font()
        {
        }
    }

    /// <summary>Bold and italic.</summary>
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    /// <summary>Where text or children sit in a rect.</summary>
    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight
    }

    /// <summary>Whether text wraps at the rect's width.</summary>
    public enum HorizontalWrapMode
    {
        Wrap,
        Overflow
    }

    /// <summary>Whether text beyond the rect's height is cut.</summary>
    public enum VerticalWrapMode
    {
        Truncate,
        Overflow
    }

    /// <summary>Margins on four sides.</summary>
    [Serializable]
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }
}
