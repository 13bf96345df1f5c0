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

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }

        public Vector2 position => new Vector2(x, y);

        public Vector2 size => new Vector2(width, height);

        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);

        public Vector2 min => new Vector2(xMin, yMin);

        public Vector2 max => new Vector2(xMax, yMax);

        public float xMin => x;

        public float yMin => y;

        public float xMax => x + width;

        public float yMax => y + height;

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Contains(Vector3 point) => Contains((Vector2)point);

        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
