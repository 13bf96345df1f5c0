using System;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The part of how a hall is placed that is arithmetic on heights, kept free of the game's own types.
    /// </summary>
    internal static class SiteMath
    {
        /// <summary>A spot that passes.</summary>
        internal const int Fine = 0;
        /// <summary>The centre stands too little above the water.</summary>
        internal const int LowCentre = 1;
        /// <summary>A point on one of the rings stands too near the water.</summary>
        internal const int WetRing = 2;
        /// <summary>The ground inside the front spreads too far in height.</summary>
        internal const int Steep = 3;
        /// <summary>Not fit for a hall.</summary>
        internal const int Unfit = 4;

        /// <summary>Half a zone, in metres.</summary>
        internal const float ZoneHalf = 32f;
        internal const float BuildMargin = 40f;
        /// <summary>How far the centre must stand above the water.</summary>
        internal const float Rise = 2f;
        /// <summary>How far each point inside the front must stand above the water.</summary>
        internal const float SiteMargin = 1f;
        /// <summary>How far each point past the front must stand above the water.</summary>
        internal const float ShoreMargin = 0.25f;
        /// <summary>How far past the front the outer ring is read.</summary>
        internal const float Shore = 8f;
        internal const float LeastSpread = 8f;
        internal const float Grade = 0.3f;
        internal const int Searches = 3;
        /// <summary>The inner ring and the inner band, as a fraction of the radius.</summary>
        internal const float WidenIn = 0.75f;
        /// <summary>The outer band, as a fraction of the radius.</summary>
        internal const float WidenOut = 1.4f;
        internal const float HallSame = 60f;
        /// <summary>No hall found.</summary>
        internal const int NoHall = -1;
        /// <summary>How near a hall a site has to stand for <see cref="HallFloor"/> to name it.</summary>
        internal const float FloorReach = 2f;
        /// <summary>How far a place may move up or down before it counts as out of place.</summary>
        internal const float HoldRise = 3f;

        /// <summary>How many points a ring of this radius is read at: eight to sixteen, none for no radius.</summary>
        internal static int RingPoints(float radius)
        {
            if (radius <= 0f) return 0;
            // For example, radius 20 gives ceil(9.09) = 10 points, and radius 10 gives 5, which is
            // raised to 8.
            return Math.Max(8, Math.Min(16, (int)Math.Ceiling(radius / 2.2f)));
        }

        /// <summary>Where one point of a ring stands; every second ring is turned half a step.</summary>
        internal static void RingPoint(float radius, int index, int count, int ring, out float x, out float z)
        {
            if (count <= 0) { x = 0f; z = 0f; return; }
            // Odd rings are shifted half a step, so their points fall between those of the ring
            // inside them.
            double a = (index + (ring % 2 == 0 ? 0d : 0.5)) / count * Math.PI * 2d;
            x = (float)(Math.Sin(a) * radius);
            z = (float)(Math.Cos(a) * radius);
        }

        /// <summary>The circles a hall is weighed in: inside the front, at it, past it out to the shore.</summary>
        internal static float[] Rings(float radius, float shore)
        {
            // There are four rings: half the radius, three quarters of it, the front itself, and
            // the front plus the shore. A negative shore is treated as 0.
            return new[] { radius * 0.5f, radius * WidenIn, radius, radius + Math.Max(0f, shore) };
        }

        /// <summary>How far the heights inside the front may spread before the spot is too steep.</summary>
        internal static float Limit(float radius) => Math.Max(LeastSpread, 0.6f * Math.Max(0f, radius));

        /// <summary>
        /// Reads the heights on all the rings of <see cref="Rings"/> into the buffer, growing it as needed,
        /// and says in <paramref name="site"/> how many were read before the outer ring.
        /// </summary>
        internal static int Sample(Func<float, float, float> height, float x, float z, float radius,
            ref float[] heights, out int site)
        {
            site = 0;
            float[] rings = Rings(radius, Shore);
            int count = 0;
            for (int i = 0; i < rings.Length; i++)
            {
                for (int p = RingPoints(rings[i]), k = 0; k < p; k++)
                {
                    RingPoint(rings[i], k, p, i, out float px, out float pz);
                    // The buffer grows to at least 64 and doubles after that, so a passed-in
                    // buffer is reused when it is large enough.
                    if (heights == null || count >= heights.Length) Array.Resize(ref heights, Math.Max(64, heights == null ? 0 : heights.Length * 2));
                    heights[count++] = height(x + px, z + pz);
                }
                // site is taken after the third ring, so the ring at the front counts as inside it
                // and only the shore ring lies past it.
                if (i == rings.Length - 2) site = count;
            }
            return count;
        }

        /// <summary>
        /// How good the spot at (x, z) is for a hall of the given radius. <see cref="Fine"/> passes;
        /// anything else says why not.
        /// </summary>
        internal static int Survey(Func<float, float, float> height, float x, float z, float radius, float water, ref float[] heights, out float spread)
        {
            float centre = height(x, z);
            int n = Sample(height, x, z, radius, ref heights, out int site);
            return Judge(centre, heights, site, n, water, Rise, SiteMargin, ShoreMargin, Limit(radius), out spread);
        }

        /// <summary>
        /// The judgement of a spot from its readings. The readings are the centre, with
        /// <paramref name="ring"/> holding the first <paramref name="site"/> of its
        /// <paramref name="count"/> points inside the front and the rest past it to the shore.
        /// </summary>
        /// <param name="spread">How far apart the points inside the front read, which is what ranks the spots that pass.</param>
        internal static int Judge(float centre, float[] ring, int site, int count, float water, float rise,
            float margin, float shore, float limit, out float spread)
        {
            spread = 0f;
            // The centre is tested before any ring point. When it is too low, spread stays 0.
            if (centre - water < rise) return LowCentre;
            float lo = centre, hi = centre;
            int n = ring == null ? 0 : Math.Min(count, ring.Length);
            for (int k = 0; k < n; k++)
            {
                float h = ring[k];
                // Points inside the front need the margin above water, and points past it need
                // only the shore margin.
                if (h - water < (k < site ? margin : shore)) return WetRing;
                // Only the centre and the points inside the front set the spread; the shore ring
                // never does.
                if (k < site) { if (h < lo) lo = h; if (h > hi) hi = h; }
            }
            spread = hi - lo;
            // A negative limit turns the steepness test off.
            if (limit >= 0f && spread > limit) return Steep;
            return Fine;
        }

        /// <summary>Whether a verdict is one a site may be placed on.</summary>
        internal static bool Usable(int verdict)
        {
            // Steep spots may still be used and are then ranked by spread. Wet or low spots never
            // are.
            return verdict == Fine || verdict == Steep;
        }

        /// <summary>How far the arms stand out on the given search: at the edge for the first two, then narrowed or widened.</summary>
        internal static float Band(float edge, int search, bool outer)
        {
            // Searches 0 and 1 use the edge as given. Later ones multiply it by 1.4 for the outer
            // band and 0.75 for the inner.
            if (search < 2) return edge;
            return edge * (outer ? WidenOut : WidenIn);
        }

        /// <summary>Whether a search may stand on explored ground; the first does not.</summary>
        internal static bool Explored(int search)
        {
            return search > 0;
        }

        /// <summary>
        /// Moves a coordinate so a hall fits inside its zone while keeping its width inside it.
        /// A radius longer than half a zone gets the middle of one.
        /// </summary>
        internal static float IntoZone(float value, float zoneCentre, float radius)
        {
            // For example, with radius 20 the span is 12, so a value of 130 in a zone centred on
            // 100 moves to 112. A radius of 32 or more leaves a span of 0, which pins the value to
            // the centre.
            float span = Math.Max(0f, ZoneHalf - Math.Max(0f, radius));
            return Math.Max(zoneCentre - span, Math.Min(zoneCentre + span, value));
        }

        /// <summary>Whether a spot at this distance stands on another hall's claim of the given radius and margin.</summary>
        internal static bool Within(float distance, float radius, float margin)
        {
            return distance < Math.Max(0f, radius) + Math.Max(0f, margin);
        }

        /// <summary>How many zones out a scan has to cover to see everything inside the given reach; at least one.</summary>
        internal static int Span(float reach)
        {
            // For example, a reach of 100 gives ceil(132 / 64) = 3 zones.
            return Math.Max(1, (int)Math.Ceiling((Math.Max(0f, reach) + ZoneHalf) / 64f));
        }

        /// <summary>Whether a spot may be used: never where it builds, and on explored ground only where that is allowed.</summary>
        internal static bool MayUse(bool explored, bool allowExplored, bool builds)
        {
            if (builds) return false;
            return !explored || allowExplored;
        }

        /// <summary>
        /// Groups hall positions by distance: a hall joins the group of the first earlier one that stands
        /// closer than <paramref name="same"/>. Returns, for each input index, the group id it belongs to.
        /// </summary>
        internal static int[] GroupHalls(float[] x, float[] z, float same)
        {
            int n = x.Length;
            int[] groups = new int[n];
            int total = 0;
            for (int i = 0; i < n; i++)
            {
                groups[i] = NoHall;
                for (int j = 0; j < i; j++)
                {
                    float dx = x[i] - x[j], dz = z[i] - z[j];
                    // Squared distances are compared, so no square root is needed. A hall takes
                    // the group of the first earlier hall within range, even if it is also near
                    // another group.
                    if (dx * dx + dz * dz < same * same)
                    {
                        groups[i] = groups[j];
                        break;
                    }
                }
                // A hall with no near neighbour opens a new group numbered in order of appearance.
                if (groups[i] < 0) groups[i] = total++;
            }
            return groups;
        }

        /// <summary>
        /// Which of the halls in one place is kept: the first recorded one; failing that, among those listed
        /// or seen exactly by folk, the one with the most builds, a listed one winning a tie.
        /// Returns <see cref="NoHall"/> when none qualifies.
        /// </summary>
        internal static int KeepHall(bool[] recorded, bool[] listed, bool[] exact, bool[] folk, int[] builds)
        {
            // A recorded hall wins outright, whatever its builds. All arrays are read by the same
            // index, so they must be the same length.
            for (int i = 0; i < recorded.Length; i++)
                if (recorded[i]) return i;
            int best = NoHall;
            for (int i = 0; i < listed.Length; i++)
            {
                // An unlisted hall qualifies only when it is both seen by folk and exact.
                if (!listed[i] && !(folk[i] && exact[i])) continue;
                if (best == NoHall || builds[i] > builds[best] || (builds[i] == builds[best] && listed[i] && !listed[best])) best = i;
            }
            return best;
        }

        /// <summary>The nearest hall within <see cref="FloorReach"/> of the site, or <see cref="NoHall"/>.</summary>
        internal static int HallFloor(float siteX, float siteZ, float[] x, float[] z, bool[] hall)
        {
            int best = NoHall;
            // A hall must be strictly nearer than FloorReach. Among those, the nearest wins, and
            // the first one found wins a tie.
            float bestDist = FloorReach;
            for (int i = 0; i < x.Length; i++)
            {
                if (!hall[i]) continue;
                float dx = x[i] - siteX, dz = z[i] - siteZ;
                float d = (float)Math.Sqrt(dx * dx + dz * dz);
                if (d < bestDist) { bestDist = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Whether a place has come adrift of where it stood: moved sideways, or, where its height is
        /// known, up or down past <see cref="HoldRise"/>.
        /// </summary>
        internal static bool OutOfPlace(float apartXZ, float hereY, float homeY, bool heightKnown)
        {
            // Any sideways drift beyond 0.35 counts as out of place, however small the height
            // change.
            return apartXZ > 0.35f || (heightKnown && (hereY < homeY - HoldRise || hereY > homeY + HoldRise));
        }
    }
}
