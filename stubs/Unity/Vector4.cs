// Stand-in for UnityEngine's Vector4 (Unity engine, not available here), written for this project.
using System;

namespace UnityEngine
{
    /// <summary>A four-component vector (shader values, margins).</summary>
    [Serializable]
    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float sqrMagnitude => x * x + y * y + z * z + w * w;

        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        public override string ToString() => "(" + x + ", " + y + ", " + z + ", " + w + ")";
    }
}
