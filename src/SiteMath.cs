using System;

namespace MidgardPlus.Lodge;

/// <summary>What looking at a ring of ground around a point decides about it: fine, centre too low above water, water in a ring, or too steep.</summary>
/// <remarks>
/// Everything here is testable by itself, without housing, Unity or a world.
/// </remarks>
internal static class SiteMath
{
  /// <summary>
  /// Verdicts returned by Judge; Usable offers Fine and Steep.
  /// </summary>
  internal const int Fine = 0;
  internal const int LowCentre = 1;
  internal const int WetRing = 2;
  internal const int Steep = 3;
  internal const int Unfit = 4;

  /// <summary>Half of one zone, 32.</summary>
  internal const float ZoneHalf = 32f;
  internal const float BuildMargin = 40f;
  internal const float Rise = 2f;
  internal const float SiteMargin = 1f;
  internal const float ShoreMargin = 0.25f;
  internal const float Shore = 8f;
  internal const float LeastSpread = 8f;
  internal const float Grade = 0.3f;
  internal const int Searches = 3;
  internal const float WidenIn = 0.75f;
  internal const float WidenOut = 1.4f;

  /// <summary>Two halls closer than this are taken as the same building.</summary>
  internal const float HallSame = 60f;

  internal const int NoHall = -1;

  /// <summary>How close a hall piece must be to a site to count as its floor.</summary>
  internal const float FloorReach = 2f;

  /// <summary>How far above or below its recorded height a build may be before it is out of place.</summary>
  internal const float HoldRise = 3f;

  internal static int RingPoints(float radius)
  {
    if (radius <= 0) return 0;
    // One point per 2.2 of radius, held to 8..16: radius 10 gives ceil(4.55)=5, raised to 8;
    // radius 40 gives 19, cut to 16.
    return Math.Max(8, Math.Min(16, (int)Math.Ceiling(radius / 2.2f)));
  }

  /// <summary>The <paramref name="index"/>th of <paramref name="count"/> points on the ring of <paramref name="radius"/> around the origin, odd rings offset by half a step.</summary>
  internal static void RingPoint(float radius, int index, int count, int ring, out float x, out float z)
  {
    if (count <= 0) { x = 0; z = 0; return; }
    double stepAngle = Math.PI * 2.0 / count;
    // Odd rings turn half a step so their points fall between those of the ring inside.
    double angle = (index + (ring % 2 == 0 ? 0 : 0.5)) * stepAngle;
    // Sine gives x and cosine gives z, so point 0 lies on +z.
    x = (float)(Math.Sin(angle) * radius);
    z = (float)(Math.Cos(angle) * radius);
  }

  /// <summary>
  /// The radii a survey samples at: half the building's own, then <see cref="WidenIn"/> of it, then the radius carried in, then that much further for the shore beyond
  /// it.
  /// </summary>
  internal static float[] Rings(float radius, float shore)
  {
    // For example, radius 20 and shore 8 give 10, 15, 20, 28. A negative shore puts the last ring
    // on the third.
    return [radius * 0.5f, radius * WidenIn, radius, radius + Math.Max(0, shore)];
  }

  /// <summary>
  /// How far the ground up to and around a site may spread: 0.6 of the radius, never less than 8.
  /// </summary>
  internal static float Limit(float radius)
  {
    // Radius 10 gives 6, raised to 8; radius 20 gives 12.
    return Math.Max(8f, 0.6f * Math.Max(0, radius));
  }

  /// <summary>The shared survey: the ground here, and around it at <see cref="Rings"/>, judged against the water level.</summary>
  internal static int Survey(Func<float, float, float> height, float x, float z, float radius,
    float water, ref float[]? heights, out float spread)
  {
    float centre = height(x, z);
    // The buffer is kept across calls and only grows; use the returned count, not its length.
    int count = Sample(height, x, z, radius, ref heights, out int site);
    return Judge(centre, heights, site, count, water, Rise, SiteMargin,
      ShoreMargin, Limit(radius), out spread);
  }

  /// <summary>
  /// The heights on every ring; <paramref name="site"/> is the number of points before the outer shore ring.
  /// </summary>
  internal static int Sample(Func<float, float, float> height, float x, float z, float radius, ref float[]? heights, out int site)
  {
    site = 0;
    float[] rings = Rings(radius, Shore);
    int count = 0;
    for (int r = 0; r < rings.Length; r++)
    {
      int points = RingPoints(rings[r]);
      for (int p = 0; p < points; p++)
      {
        RingPoint(rings[r], p, points, r, out float px, out float pz);
        // Grows to at least 64, then doubles, and keeps what was already sampled.
        if (heights == null || count >= heights.Length) Array.Resize(ref heights, Math.Max(64, heights == null ? 0 : heights.Length * 2));
        heights![count] = height(x + px, z + pz);
        count++;
      }

      // After the second-to-last ring, so every ring but the shore ring counts as the site.
      if (r == rings.Length - 2) site = count;
    }
    return count;
  }

  /// <summary>
  /// The ground around <paramref name="ring"/>'s first <paramref name="count"/> points: whether the centre is high enough above water,
  /// whether any point is too close to water, and how far the points before <paramref name="site"/> spread.
  /// </summary>
  /// <param name="limit">the spread allowed before <paramref name="site"/>; a negative one means none</param>
  /// <returns>0 for fine, 1 for too low in, 2 for water in a ring, 3 for too uneven</returns>
  internal static int Judge(float centre, float[]? ring, int site, int count, float water, float rise, float margin, float shore, float limit, out float spread)
  {
    spread = 0;
    // Tested before any ring is read; a low centre returns with spread 0.
    if (centre - water < rise) return LowCentre;

    // The centre takes part in the spread.
    float least = centre;
    float top = centre;
    int n = ring == null ? 0 : Math.Min(count, ring.Length);
    for (int i = 0; i < n; i++)
    {
      float h = ring![i];
      // Site points need margin above water and shore points only shore. The first wet point
      // returns with spread 0.
      if (h - water < (i < site ? margin : shore)) return WetRing;
      // Shore points are tested for water but never for spread.
      if (i >= site) continue;
      least = Math.Min(least, h);
      top = Math.Max(top, h);
    }

    spread = top - least;
    // A negative limit switches the steepness test off.
    if (limit >= 0 && spread > limit) return Steep;
    return Fine;
  }
  /// <summary>True for what should be offered: fine, or too uneven.</summary>
  internal static bool Usable(int verdict)
  {
    return verdict == Fine || verdict == Steep;
  }

  /// <summary>The radius a search reads at: <paramref name="edge"/> for the first two searches, then 0.75 or 1.4 of it.</summary>
  internal static float Band(float edge, int search, bool outer)
  {
    // Searches 0 and 1 both read at the edge itself.
    if (search < 2) return edge;
    return edge * (outer ? WidenOut : WidenIn);
  }

  /// <summary>
  /// Whether this search goes past the first one.
  /// </summary>
  internal static bool Explored(int search)
  {
    return search > 0;
  }

  /// <summary>A value held inside the zone around <paramref name="zoneCentre"/>, leaving room for <paramref name="radius"/>.</summary>
  internal static float IntoZone(float value, float zoneCentre, float radius)
  {
    // Radius 10 leaves 22 each side of the zone centre. Radius 32 or more pins the value to the
    // centre.
    float room = Math.Max(0, ZoneHalf - Math.Max(0, radius));
    return Math.Max(zoneCentre - room, Math.Min(zoneCentre + room, value));
  }

  /// <summary>True where a distance is inside a footprint's radius plus <paramref name="margin"/>.</summary>
  internal static bool Within(float distance, float radius, float margin)
  {
    return distance < Math.Max(0, radius) + Math.Max(0, margin);
  }

  /// <summary>How many 64 m steps a reach plus half a zone covers, at least one.</summary>
  internal static int Span(float reach)
  {
    // Reach 40 gives ceil(72/64) = 2.
    return Math.Max(1, (int)Math.Ceiling((Math.Max(0, reach) + ZoneHalf) / 64f));
  }

  /// <summary>False where a place builds; otherwise true for unexplored places, and for explored ones only where they are allowed.</summary>
  internal static bool MayUse(bool explored, bool allowExplored, bool builds)
  {
    if (builds) return false;
    return !explored | allowExplored;
  }

  /// <summary>
  /// Groups halls recorded closer than <paramref name="same"/> to an earlier one into that one's group.
  /// </summary>
  internal static int[] GroupHalls(float[] x, float[] z, float same)
  {
    int[] group = new int[x.Length];
    int groups = 0;
    for (int i = 0; i < x.Length; i++)
    {
      // An entry joins the group of the first earlier entry within reach, not the nearest one.
      // Chains can therefore put entries farther apart than "same" into one group.
      group[i] = NoHall;
      for (int j = 0; j < i; j++)
      {
        float dx = x[i] - x[j];
        float dz = z[i] - z[j];
        if (dx * dx + dz * dz < same * same)
        {
          group[i] = group[j];
          break;
        }
      }

      // Group numbers count up from 0 in order of first appearance.
      if (group[i] < 0) group[i] = groups++;
    }

    return group;
  }

  /// <summary>
  /// Which recording of a hall is kept: the first recorded one, else among the listed ones and the exact folk ones, the one with the
  /// most builds, a listed one winning a tie.
  /// </summary>
  internal static int KeepHall(bool[] recorded, bool[] listed, bool[] exact, bool[] folk, int[] builds)
  {
    // A recorded one wins outright, whatever the build counts.
    for (int i = 0; i < recorded.Length; i++) if (recorded[i]) return i;
    int kept = NoHall;
    for (int i = 0; i < listed.Length; i++)
    {
      // Runs over listed.Length, so the other arrays must be at least that long.
      if (!listed[i] && !(folk[i] && exact[i])) continue;
      // Any other tie keeps the earlier index.
      if (kept < 0 || builds[i] > builds[kept]
        || (builds[i] == builds[kept] && listed[i] && !listed[kept])) kept = i;
    }

    return kept;
  }

  /// <summary>
  /// The hall a site belongs to: the closest hall piece less than <see cref="FloorReach"/> from the site, or <see cref="NoHall"/>.
  /// </summary>
  internal static int HallFloor(float siteX, float siteZ, float[] x, float[] z, bool[] hall)
  {
    int floor = NoHall;
    float closest = FloorReach;
    for (int i = 0; i < x.Length; i++)
    {
      if (!hall[i]) continue;
      float dx = x[i] - siteX;
      float dz = z[i] - siteZ;
      float distance = (float)Math.Sqrt(dx * dx + dz * dz);
      // A piece exactly at the current closest distance is passed over. The earlier of equally
      // close pieces is kept, and none counts at exactly FloorReach.
      if (distance >= closest) continue;
      closest = distance;
      floor = i;
    }

    return floor;
  }

  /// <summary>
  /// Whether a build has moved from where it was put: sideways at all, or up or down by more than <see cref="HoldRise"/>.
  /// </summary>
  /// <param name="apartXZ">distance between where the building is and where it was put</param>
  /// <param name="hereY">the ground under it now</param>
  /// <param name="homeY">the ground recorded with it when it was put</param>
  /// <param name="heightKnown">whether there is anywhere to measure that at</param>
  internal static bool OutOfPlace(float apartXZ, float hereY, float homeY, bool heightKnown)
  {
    // Sideways drift of up to 0.35 still counts as in place.
    if (apartXZ > 0.35f) return true;
    // Exactly HoldRise off is still in place.
    if (heightKnown && (hereY < homeY - HoldRise || hereY > homeY + HoldRise)) return true;
    return false;
  }
}
