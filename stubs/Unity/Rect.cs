// Stand-in for UnityEngine's Rect (Unity engine, not available here), written for this project:
// an axis-aligned 2D rectangle.
using System;

namespace UnityEngine
{
    /// <summary>A rectangle given by its corner and size.</summary>
    [Serializable]
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }

        public Vector2 size => new Vector2(width, height);

        public float xMin => x;

        public float yMin => y;

        public float xMax => x + width;

        public float yMax => y + height;

        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
