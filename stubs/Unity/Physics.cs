// Stand-in for UnityEngine's Physics, RaycastHit, Ray and QueryTriggerInteraction (Unity engine, not available
// here), written for this project: queries over the enabled colliders that exist, by their true shapes (spheres,
// boxes, capsules); rays and sphere casts march along the ray by the distance to the nearest collider.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>Scene queries against the colliders of active objects.</summary>
    public static class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>
        /// This is empty in the stub; Unity applies pending Transform changes to the physics scene
        /// here.
        /// </summary>
        public static void SyncTransforms()
        {
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.DistanceTo(position) <= radius).ToArray();

        /// <summary>True when a collider comes within radius of the segment from start to end.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
            {
                // Only nine evenly spaced points on the segment are tested, so a thin collider
                // lying between two of them is missed; Unity tests the whole capsule.
                for (int i = 0; i <= 8; i++)
                {
                    if (c.DistanceTo(Vector3.Lerp(start, end, i / 8f)) <= radius)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The default layerMask of -1 here also takes in the Ignore Raycast layer, which Unity's
        /// raycasts and sphere casts leave out by default.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest collider a sphere of the radius meets moving from origin along direction.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            bool found = false;
            foreach (RaycastHit hit in Casts(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Casts(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        private static IEnumerable<RaycastHit> Casts(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            foreach (Collider c in Candidates(layerMask, q))
            {
                if (Cast(c, origin, radius, direction, maxDistance, out RaycastHit hit))
                {
                    yield return hit;
                }
            }
        }

        /// <summary>Marches a sphere of the radius from origin along direction by the distance left to the collider;
        /// a collider that already holds the origin is not met, as in Unity.</summary>
        internal static bool Cast(Collider c, Vector3 origin, float radius, Vector3 direction, float maxDistance, out RaycastHit hit)
        {
            hit = default;
            Vector3 dir = direction.normalized;
            // Only a collider holding the origin is skipped, so one the starting sphere merely
            // overlaps is met at distance zero; Unity skips any collider the sphere overlaps at
            // the start.
            if (dir == Vector3.zero || c.DistanceTo(origin) <= 1e-4f)
            {
                return false;
            }
            float t = 0f;
            // The march stops after 128 steps, so a ray running close along a surface can report
            // no hit, unlike Unity's exact test.
            for (int step = 0; step < 128 && t <= maxDistance; step++)
            {
                Vector3 p = origin + dir * t;
                float d = c.DistanceTo(p) - radius;
                if (d <= 1e-3f)
                {
                    Vector3 surface = c.ClosestPoint(p);
                    Vector3 normal = (p - dir * 0.01f - surface).normalized;
                    hit = new RaycastHit(surface, normal == Vector3.zero ? -dir : normal, t, c);
                    return true;
                }
                t += d;
            }
            return false;
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Engine.Live<Collider>(false).Where(c => c.enabled && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger));
        }

        private static int Fill<T>(T[] found, T[] results)
        {
            int n = Math.Min(found.Length, results.Length);
            Array.Copy(found, results, n);
            return n;
        }
    }

    /// <summary>Whether a query reports trigger colliders.</summary>
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    /// <summary>What a ray or sphere cast met.</summary>
    public struct RaycastHit
    {
        internal RaycastHit(Vector3 point, Vector3 normal, float distance, Collider collider)
        {
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            this.collider = collider;
        }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider { get; }
    }

    /// <summary>A ray: an origin and a direction.</summary>
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }

        public Vector3 direction { get; set; }
    }
}
