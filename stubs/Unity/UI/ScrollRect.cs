// Stand-in for UnityEngine.UI's ScrollRect and Scrollbar (Unity engine, not available here), written for this
// project: they hold their parts and positions.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>A scrolling view over its content.</summary>
    public class ScrollRect : UIBehaviour
    {
        private float verticalPosition = 1f;

        public RectTransform content { get; set; }

        public RectTransform viewport { get; set; }

        public bool horizontal { get; set; } = true;

        public bool vertical { get; set; } = true;

        public MovementType movementType { get; set; } = MovementType.Elastic;

        public float scrollSensitivity { get; set; } = 1f;

        public bool inertia { get; set; } = true;

        public float decelerationRate { get; set; } = 0.135f;

        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        public Scrollbar verticalScrollbar { get; set; }

        /// <summary>The vertical scroll position from 0 (bottom) to 1 (top), shown on the vertical scrollbar.</summary>
        public float verticalNormalizedPosition
        {
            get => verticalPosition;
            set
            {
                verticalPosition = Mathf.Clamp01(value);
                if (verticalScrollbar != null)
                {
                    verticalScrollbar.value = verticalPosition;
                }
            }
        }

        /// <summary>When a scrollbar shows.</summary>
        public enum ScrollbarVisibility
        {
            Permanent,
            AutoHide,
            AutoHideAndExpandViewport
        }

        /// <summary>How the content stops at its edges.</summary>
        public enum MovementType
        {
            Unrestricted,
            Elastic,
            Clamped
        }
    }

    /// <summary>A bar with a handle and a value from 0 to 1.</summary>
    public class Scrollbar : Selectable
    {
        private float position;

        public Direction direction { get; set; }

        public RectTransform handleRect { get; set; }

        public float value
        {
            get => position;
            set => position = Mathf.Clamp01(value);
        }

        /// <summary>Which way the bar fills.</summary>
        public enum Direction
        {
            LeftToRight,
            RightToLeft,
            BottomToTop,
            TopToBottom
        }
    }
}
