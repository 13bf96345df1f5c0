/*
 * An expanding ring drawn on one or two LineRenderers, set up through its fields before Start
 * runs. Start records the birth time and samples the terrain once. Update then eases the radius
 * from From to To over Life, fades the alpha, and destroys the GameObject when the time is up.
 * Draw places 49 points, where the last repeats the angle of the first to close the loop.
 */
using UnityEngine;

namespace MidgardPlus.Lodge;

internal sealed class SpectacleRing : MonoBehaviour
{
    /// <summary>
    /// Number of segments; the rim and the line positions use Steps + 1 entries.
    /// </summary>
    private const int Steps = 48;

    private const float Lift = 0.22f;

    /// <summary>
    /// If the centre is more than this far above the ground, the ring is drawn flat instead of
    /// following the terrain.
    /// </summary>
    private const float OnGround = 0.25f;

    internal LineRenderer Line;

    internal LineRenderer Core;

    internal float From = 0.3f;

    internal float To = 3f;

    internal Vector3 Centre;

    internal float Life = 0.6f;

    /// <summary>
    /// Seconds at full alpha before fading starts; zero or less means the fade runs over Life from
    /// birth.
    /// </summary>
    internal float Hold;

    internal float Rise;

    internal Color Tone = Color.white;

    internal Color CoreTone = Color.white;

    private float _born;

    private float[] _rim;

    private float _floor;

    private void Start()
    {
        _born = Time.time;
        Feel();
        Draw(From, Tone.a, 1f);
    }

    private void Feel()
    {
        _rim = new float[49];
        float ground = ((ZoneSystem.instance != null) ? ZoneSystem.instance.GetGroundHeight(Centre) : Centre.y);
        if (ZoneSystem.instance == null || Centre.y - ground > OnGround)
        {
            // A flat ring. Draw adds Lift back, so it ends up 0.15 above the centre.
            _floor = Centre.y + 0.15f - Lift;
            for (int i = 0; i <= Steps; i++)
            {
                _rim[i] = _floor;
            }
            return;
        }
        _floor = Layers.Ground(Centre, 3f);
        float reach = Mathf.Max(From, To);
        for (int j = 0; j <= Steps; j++)
        {
            float angle = j * Mathf.PI * 2f / Steps;
            Vector3 at = Centre + new Vector3(Mathf.Cos(angle) * reach, 0f, Mathf.Sin(angle) * reach);
            // Only even indices and the closing index get ground probes (25 in all), each at the
            // largest radius. Odd indices are marked NaN and filled in below.
            _rim[j] = ((j % 2 != 0 && j != Steps) ? float.NaN : Layers.Ground(at, 3f));
        }
        for (int k = 1; k < Steps; k += 2)
        {
            float before = _rim[k - 1];
            float after = _rim[k + 1];
            // Each odd index takes the mean of its two neighbours, or the centre height if either
            // neighbour is NaN.
            _rim[k] = (float.IsNaN(before) || float.IsNaN(after)) ? Centre.y : ((before + after) * 0.5f);
        }
        for (int l = 0; l <= Steps; l++)
        {
            if (float.IsNaN(_rim[l]))
            {
                _rim[l] = Centre.y;
            }
        }
    }

    private void Update()
    {
        float age = Time.time - _born;
        float progress = Mathf.Clamp01(age / Mathf.Max(0.05f, Life));
        // With Hold, alpha stays at 1 until age reaches Hold and then fades over Life: Hold 2 and
        // Life 0.5 give 0.5 at age 2.25. The radius still reaches To at Life.
        float alpha = ((!(Hold > 0f)) ? (1f - progress) : Mathf.Clamp01(1f - (age - Hold) / Mathf.Max(0.05f, Life)));
        if (Hold > 0f && age > Hold + Life || Hold <= 0f && age >= Life)
        {
            Object.Destroy(base.gameObject);
            return;
        }
        // Ease-out curve: progress 0.5 gives t 0.75.
        float t = 1f - (1f - progress) * (1f - progress);
        // Thickness shrinks from 1.3 to 0.75 only when the ring grows by more than 0.3.
        float thick = ((To > From + 0.3f) ? Mathf.Lerp(1.3f, 0.75f, t) : 1f);
        Draw(Mathf.Lerp(From, To, t), Tone.a * Mathf.Clamp01(alpha), thick);
    }

    private void Draw(float radius, float alpha, float thick)
    {
        if (!(Line == null))
        {
            float widest = Mathf.Max(0.01f, Mathf.Max(From, To));
            float outward = Mathf.Clamp01(radius / widest);
            Line.positionCount = 49;
            if (Core != null)
            {
                Core.positionCount = 49;
            }
            for (int i = 0; i <= Steps; i++)
            {
                float angle = i * Mathf.PI * 2f / Steps;
                // Height blends from the centre floor toward the rim sample as the radius nears
                // its widest, so a small ring hugs the ground at the centre and a full ring
                // follows the rim.
                float height = Mathf.Lerp(_floor, (_rim != null) ? _rim[i] : Centre.y, outward);
                Vector3 point = new Vector3(Centre.x + Mathf.Cos(angle) * radius, height + Lift + Rise, Centre.z + Mathf.Sin(angle) * radius);
                Line.SetPosition(i, point);
                if (Core != null)
                {
                    Core.SetPosition(i, point + Vector3.up * 0.02f);
                }
            }
            Color color = new Color(Tone.r, Tone.g, Tone.b, alpha);
            Line.startColor = color;
            Line.endColor = color;
            Line.widthMultiplier = thick;
            if (Core != null)
            {
                // The core sits 0.02 above the line and is 20% more opaque, clamped to 1.
                Color core = new Color(CoreTone.r, CoreTone.g, CoreTone.b, Mathf.Clamp01(alpha * 1.2f));
                Core.startColor = core;
                Core.endColor = core;
                Core.widthMultiplier = thick;
            }
        }
    }
}
