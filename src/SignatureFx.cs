/*
 * Builds spell visuals from two primitives: rings passed to Spectacle.Ring, and lines drawn as one
 * or two PowerFx streaks by Line. Jag, Wave, Crescent and Spin chain short Line segments into
 * shapes. Burst, Hit and Look show a named MeginFx effect with an FxStyle whose particle and light
 * counts depend on the MeginFx.Level tier. Spin and GiantCanned are coroutines the caller has to
 * start, and they redraw or fire on each tick. Nearest shares one static scratch list, which it
 * clears before and after every query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MidgardPlus.Lodge;

internal static class SignatureFx
{
    /// <summary>
    /// Level 0 is the light tier and Level 2 the full tier, so Level 1 counts as neither: it gets
    /// the extra non-light detail but no lights.
    /// </summary>
    internal static bool Light
    {
        get
        {
            return MeginFx.Level == 0;
        }
    }

    internal static bool Full
    {
        get
        {
            return MeginFx.Level == 2;
        }
    }
    /// <summary>
    /// Any other element, including null, falls back to "megin", so effect names stay within six
    /// known kinds; "water" becomes "burst_megin" or "hit_megin".
    /// </summary>
    internal static string Kind(string element)
    {
        if (element == "fire" || element == "frost" || element == "lightning" || element == "poison" || element == "spirit")
        {
            return element;
        }
        return "megin";
    }

    /// <summary>
    /// Snaps to terrain only when the ground is within 6 units vertically, which keeps airborne
    /// points in the air: y 10 over ground 7 gives 7, but over ground 2 stays 10. Without a
    /// ZoneSystem the point is returned unchanged.
    /// </summary>
    internal static Vector3 Ground(Vector3 at)
    {
        if (ZoneSystem.instance == null)
        {
            return at;
        }
        float groundHeight = ZoneSystem.instance.GetGroundHeight(at);
        if (Mathf.Abs(groundHeight - at.y) < 6f)
        {
            at.y = groundHeight;
        }
        return at;
    }

    internal static readonly Color Rune = new Color(1f, 0.78f, 0.35f, 1f);
    internal static readonly Color Moon = new Color(0.78f, 0.85f, 1f, 1f);
    internal static readonly Color Ghost = new Color(0.7f, 0.9f, 1f, 1f);
    internal static readonly Color Ember = new Color(1f, 0.5f, 0.15f, 1f);
    internal static readonly Color Smoke = new Color(0.62f, 0.62f, 0.66f, 1f);
    internal static readonly Color Serpent = new Color(0.4f, 0.8f, 0.45f, 1f);
    internal static readonly Color Blood = new Color(0.85f, 0.25f, 0.2f, 1f);
    /// <summary>
    /// Scratch buffer reused by Nearest so a range query does not allocate a new list.
    /// </summary>
    private static readonly List<Character> Near = new List<Character>();

    internal static void Ring(Vector3 at, float from, float to, Color tone, float life, float width, float hold = 0f)
    {
        Spectacle.Ring(at, from, to, tone, life, width, hold);
    }

    internal static void Line(Vector3 from, Vector3 to, Color tone, float width, float life)
    {
        // Streaks last at least half a second: life 0.2 gives 0.5, and life 1 gives 1.4.
        float lasts = Mathf.Max(0.5f, life * 1.4f);
        PowerFx.Streak(from, to, Color.Lerp(tone, Color.white, 0.25f), width * 2f, lasts, 0.85f);
        if (!SignatureFx.Light)
        {
            // Outside the light tier a wider, fainter halo at 3.6x width is added, ending slightly
            // before the core streak.
            PowerFx.Streak(from, to, tone, width * 3.6f, lasts * 0.85f, 0.24f);
        }
    }
    internal static void Burst(string element, Vector3 at, Color tone, float scale)
    {
        string kind = SignatureFx.Kind(element);
        // Tint is set only for the generic megin effect, and a light is added only in the full
        // tier.
        MeginFx.Show("burst_" + kind, at, Quaternion.identity, scale, 2.5f, 1, new FxStyle
        {
            Tone = tone,
            Tint = (kind == "megin"),
            Particles = ((!SignatureFx.Light) ? 32 : 14),
            Lights = (SignatureFx.Full ? 1 : 0),
            LightPower = 0.45f,
            LightRange = 4f
        });
        // Impact size is 2.4 times scale, clamped to 1.5..7: scale 0.5 gives 1.5, and scale 4
        // gives 7.
        Layers.Impact(at, tone, Mathf.Clamp(2.4f * scale, 1.5f, 7f), 1f, !SignatureFx.Full);
    }
    internal static void Hit(string element, Vector3 at, Color tone, float scale)
    {
        string kind = SignatureFx.Kind(element);
        MeginFx.Show("hit_" + kind, at, Quaternion.identity, scale, 1.6f, 0, new FxStyle
        {
            Tone = tone,
            Tint = (kind == "megin"),
            Particles = ((!SignatureFx.Light) ? 22 : 10)
        });
        // Hit uses a smaller range than Burst: 1.3 times scale, clamped to 0.8..3.
        Layers.Impact(at, tone, Mathf.Clamp(1.3f * scale, 0.8f, 3f), 0.7f, true);
    }
    internal static void Look(string look, Vector3 at, Color tone, float scale, float life, Transform follow = null)
    {
        // Shows any named effect without mapping it through Kind, and can follow a transform.
        MeginFx.Show(look, at, Quaternion.identity, scale, life, 1, new FxStyle
        {
            Tone = tone,
            Particles = ((!SignatureFx.Light) ? 22 : 10),
            Follow = follow
        });
    }

    /// <summary>
    /// Draws five segments. The four inner joints are pushed up to wander units in a random
    /// direction, and the last point stays exactly on the target.
    /// </summary>
    internal static void Jag(Vector3 from, Vector3 to, Color tone, float width, float life, float wander)
    {
        Vector3 last = from;
        for (int i = 1; i <= 5; i++)
        {
            Vector3 next = Vector3.Lerp(from, to, i / 5f);
            if (i < 5)
            {
                next += UnityEngine.Random.insideUnitSphere * wander;
            }
            SignatureFx.Line(last, next, tone, width, life);
            last = next;
        }
    }

    internal static void Wave(Vector3 from, Vector3 to, Color tone, float width, float life, float sway)
    {
        Vector3 path = to - from;
        // The side axis is horizontal and perpendicular to the path. A nearly vertical path makes
        // the cross product tiny, so the code falls back to world right.
        Vector3 side = Vector3.Cross(path.normalized, Vector3.up);
        if (side.sqrMagnitude < 0.01f)
        {
            side = Vector3.right;
        }
        side.Normalize();
        Vector3 last = from;
        int steps = (!SignatureFx.Light) ? 9 : 5;
        for (int i = 1; i <= steps; i++)
        {
            float t = (float)i / steps;
            // Makes one and a half sine waves whose size shrinks with (1 - t). At t = 1 both
            // factors are zero, so the wave ends exactly on the target.
            Vector3 next = from + path * t + side * Mathf.Sin(t * Mathf.PI * 3f) * sway * (1f - t);
            // Width tapers from 1.2x at the start to 0.6x at the end.
            SignatureFx.Line(last, next, tone, width * (1.2f - t * 0.6f), life);
            last = next;
        }
    }

    internal static void Crescent(Vector3 centre, Vector3 way, float radius, float angle, Color tone, float width, float life)
    {
        way.y = 0f;
        // The direction is flattened to the horizontal plane, and a zero vector becomes world
        // forward.
        way = ((way.sqrMagnitude > 0.001f) ? way.normalized : Vector3.forward);
        float half = angle * 0.5f;
        int steps = (!SignatureFx.Light) ? 12 : 6;
        // Quaternion.Euler takes degrees, so angle 90 spans -45..+45 around the direction, split
        // into 12 chords (6 in the light tier).
        Vector3 last = centre + Quaternion.Euler(0f, 0f - half, 0f) * way * radius;
        for (int i = 1; i <= steps; i++)
        {
            Vector3 next = centre + Quaternion.Euler(0f, 0f - half + angle * i / steps, 0f) * way * radius;
            SignatureFx.Line(last, next, tone, width, life);
            last = next;
        }
    }

    /// <summary>
    /// Every 0.1 s, draws 8 spokes alternating between Rune and tone, turning 0.5 rad per tick.
    /// Because Line lasts at least 0.5 s, several generations of spokes overlap. The coroutine
    /// stops when the time runs out or the transform is destroyed.
    /// </summary>
    internal static IEnumerator Spin(Transform around, Vector3 offset, float radius, Color tone, float seconds)
    {
        float until = Time.time + seconds;
        float turn = 0f;
        while (Time.time < until && around != null)
        {
            Vector3 centre = around.position + around.rotation * offset;
            for (int i = 0; i < 8; i++)
            {
                float angle = turn + i * Mathf.PI / 4f;
                Vector3 tip = centre + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f).normalized * radius;
                // The circle is built in the XY plane and then rotated, so the spokes lie in the
                // local XY plane of the transform.
                tip = centre + around.rotation * (tip - centre);
                SignatureFx.Line(centre, tip, (i % 2 == 0) ? SignatureFx.Rune : tone, 0.06f, 0.14f);
            }
            turn += 0.5f;
            yield return new WaitForSeconds(0.1f);
        }
    }

    internal static Character Nearest(Vector3 at, Character not, float reach)
    {
        SignatureFx.Near.Clear();
        Character.GetCharactersInRange(at, reach, SignatureFx.Near);
        Character result = null;
        float best = float.MaxValue;
        foreach (Character item in SignatureFx.Near)
        {
            // Skips null entries, the excluded character and the dead, and returns null when
            // nothing qualifies. Squared distances from each centre point are enough for the
            // comparison.
            if (!(item == null) && !(item == not) && !item.IsDead())
            {
                float sqrMagnitude = (item.GetCenterPoint() - at).sqrMagnitude;
                if (sqrMagnitude < best)
                {
                    best = sqrMagnitude;
                    result = item;
                }
            }
        }
        SignatureFx.Near.Clear();
        return result;
    }

    internal static Vector3 HandOf(Character who)
    {
        // Falls back to the character's centre point when it has no hand transform.
        Transform hand = PowerFx.Hand(who, false);
        if (!(hand != null))
        {
            return who.GetCenterPoint();
        }
        return hand.position;
    }

    internal static void Giant(Vector3 feet, Vector3 way, Vector3 point, Color tone, float tall)
    {
        if (!PackSettings.GiantOn)
        {
            return;
        }
        way.y = 0f;
        way = ((way.sqrMagnitude > 0.001f) ? way.normalized : Vector3.forward);
        // The origin sits 1.5 units behind the feet and 0.85 of tall above them, offset sideways
        // at random: tall 10 gives 8.5 up and up to 4 either side.
        Vector3 origin = feet - way * 1.5f + Vector3.up * tall * 0.85f + Vector3.Cross(Vector3.up, way) * UnityEngine.Random.Range(-tall * 0.4f, tall * 0.4f);
        Color color = new Color(tone.r, tone.g, tone.b, 0.5f);
        SignatureFx.Line(origin, point, color, SignatureFx.Light ? 0.6f : 1.1f, 0.35f);
        if (!SignatureFx.Light)
        {
            SignatureFx.Line(origin, point, Color.Lerp(tone, Color.white, 0.4f), 0.3f, 0.25f);
        }
        // Each strike leaves a ring that expands from 0.3 to 2.2 on the grounded impact point.
        SignatureFx.Ring(SignatureFx.Ground(point), 0.3f, 2.2f, tone, 0.45f, 0.25f, 0f);
    }

    internal static IEnumerator GiantCanned(Vector3 feet, Vector3 way, Color tone, float tall, int count, float tick, float range, float spread, float pose)
    {
        if (!PackSettings.GiantOn)
        {
            yield break;
        }
        // Waits pose + 0.3 seconds before anything is drawn.
        yield return new WaitForSeconds(pose + 0.3f);
        way.y = 0f;
        way = ((way.sqrMagnitude > 0.001f) ? way.normalized : Vector3.forward);
        // From and To are equal, so this ring does not grow. It is held for count * tick seconds,
        // keeping it visible for the whole volley.
        SignatureFx.Ring(SignatureFx.Ground(feet), tall * 0.4f, tall * 0.4f, tone, 0.8f, 0.3f, count * tick);
        for (int i = 0; i < count; i++)
        {
            float yaw = UnityEngine.Random.Range(-spread * 0.5f, spread * 0.5f);
            // Each target lies within ±spread/2 degrees of the direction, between 2 and max(3,
            // range) units away, so range 1 still gives 2..3.
            Vector3 point = SignatureFx.Ground(feet + Quaternion.Euler(0f, yaw, 0f) * way * UnityEngine.Random.Range(2f, Mathf.Max(3f, range)));
            SignatureFx.Giant(feet, way, point, tone, tall);
            yield return new WaitForSeconds(tick);
        }
    }
}
