// Stand-in for UnityEngine's Random (Unity engine, not available here), written for this project:
// a seedable xorshift generator whose state can be saved and restored.
using System;

namespace UnityEngine
{
    /// <summary>Random numbers from one shared, seedable generator.</summary>
    public static class Random
    {
        private static State current = Seeded(Environment.TickCount);

        /// <summary>The generator's full state.</summary>
        [Serializable]
        public struct State
        {
            internal uint s0;
            internal uint s1;
            internal uint s2;
            internal uint s3;
        }

        public static State state
        {
            get => current;
            set => current = value;
        }

        public static void InitState(int seed) => current = Seeded(seed);

        public static float value => (Next() >> 8) / 16777215f;

        /// <summary>A float from min to max, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int from min up to but not including max (min when the range is empty).</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive)
            {
                return minInclusive;
            }
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * Mathf.PI;
                float r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f);
                float angle = value * 2f * Mathf.PI;
                float r = Mathf.Sqrt(1f - z * z);
                return new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);

        private static uint Next()
        {
            uint t = current.s3;
            uint s = current.s0;
            current.s3 = current.s2;
            current.s2 = current.s1;
            current.s1 = s;
            t ^= t << 11;
            t ^= t >> 8;
            current.s0 = t ^ s ^ (s >> 19);
            return current.s0;
        }

        private static State Seeded(int seed)
        {
            uint x = (uint)seed;
            var st = new State();
            st.s0 = x = 1812433253u * (x ^ (x >> 30)) + 1u;
            st.s1 = x = 1812433253u * (x ^ (x >> 30)) + 2u;
            st.s2 = x = 1812433253u * (x ^ (x >> 30)) + 3u;
            st.s3 = 1812433253u * (x ^ (x >> 30)) + 4u;
            return st;
        }
    }
}
