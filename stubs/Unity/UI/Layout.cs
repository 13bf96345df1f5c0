// Stand-in for UnityEngine.UI's layout components (Unity engine, not available here), written for this project:
// LayoutGroup, Horizontal/VerticalLayoutGroup, GridLayoutGroup, ContentSizeFitter and LayoutElement hold their
// settings; nothing is laid out, as nothing is drawn.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Base of the groups that place their children.</summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; }
    }

    /// <summary>A row or column of children.</summary>
    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;
    }

    /// <summary>Children side by side.</summary>
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>Children one under another.</summary>
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>Children in a grid of cells.</summary>
    public class GridLayoutGroup : LayoutGroup
    {
        public Vector2 cellSize { get; set; } = new Vector2(100f, 100f);

        public Vector2 spacing { get; set; }

        public Constraint constraint { get; set; }

        public int constraintCount { get; set; } = 2;

        /// <summary>What fixes the grid's shape.</summary>
        public enum Constraint
        {
            Flexible,
            FixedColumnCount,
            FixedRowCount
        }
    }

    /// <summary>Sizes its rect to its content.</summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public FitMode horizontalFit { get; set; }

        public FitMode verticalFit { get; set; }

        /// <summary>Which size to fit.</summary>
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize
        }
    }

    /// <summary>Size wishes of an element inside a layout group.</summary>
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }

        public float minWidth { get; set; } = -1f;

        public float minHeight { get; set; } = -1f;

        public float preferredWidth { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;

        public float flexibleHeight { get; set; } = -1f;
    }
}
