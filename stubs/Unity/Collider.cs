// Stand-in for UnityEngine's Collider, SphereCollider, BoxCollider, and CapsuleCollider (Unity engine,
// not available here), written for this project: shapes in the object's space that Physics queries measure.
using System;

namespace UnityEngine
{
    /// <summary>A physical shape of a GameObject.</summary>
    public abstract class Collider : Component
    {
        /// <summary>
        /// In Unity, bounds is an empty box when the collider is disabled or its object is
        /// inactive. The bounds in this stub never read this flag or the object's state and always
        /// measure the shape.
        /// </summary>
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>World-space box around the shape.</summary>
        public abstract Bounds bounds { get; }

        /// <summary>The point of the shape nearest to position (position itself when inside).</summary>
        public abstract Vector3 ClosestPoint(Vector3 position);

        /// <summary>Casts the ray against this collider only.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
            => Physics.Cast(this, ray.origin, 0f, ray.direction, maxDistance, out hitInfo);

        internal float DistanceTo(Vector3 p) => (ClosestPoint(p) - p).magnitude;

        internal float MaxScale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }
    }

    /// <summary>A sphere around a local centre.</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * (2f * radius * MaxScale));

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 c = transform.TransformPoint(center);
            float r = radius * MaxScale;
            Vector3 d = position - c;
            return d.magnitude <= r ? position : c + d.normalized * r;
        }
    }

    /// <summary>A box around a local centre, turned with its object.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }

        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -0.5f : 0.5f, (i & 2) == 0 ? -0.5f : 0.5f, (i & 4) == 0 ? -0.5f : 0.5f);
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(corner, size)));
                }
                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = transform.InverseTransformPoint(position) - center;
            Vector3 half = size * 0.5f;
            var clamped = new Vector3(Mathf.Clamp(local.x, -half.x, half.x), Mathf.Clamp(local.y, -half.y, half.y), Mathf.Clamp(local.z, -half.z, half.z));
            return clamped == local ? position : transform.TransformPoint(clamped + center);
        }
    }

    /// <summary>A capsule along one local axis (direction 0 = x, 1 = y, 2 = z).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        public int direction { get; set; } = 1;

        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var box = new Bounds(a, Vector3.one * 2f * r);
                box.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
                return box;
            }
        }

        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 ab = b - a;
            float t = ab.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, ab) / ab.sqrMagnitude) : 0f;
            Vector3 axisPoint = a + ab * t;
            Vector3 d = position - axisPoint;
            return d.magnitude <= r ? position : axisPoint + d.normalized * r;
        }

        private void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * MaxScale;
            Vector3 axis = Vector3.zero;
            axis[Math.Clamp(direction, 0, 2)] = Math.Max(0f, height * 0.5f - radius);
            a = transform.TransformPoint(center - axis);
            b = transform.TransformPoint(center + axis);
        }
    }
}
