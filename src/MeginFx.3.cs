using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using MidgardPlus.Api;
using Object = UnityEngine.Object;

namespace MidgardPlus.Lodge;

/// <summary>
/// The effect assets a Megin model and a Megin power show, taken from the game that is running.
/// Each copy is quietened and given the colour and reach the shipped look asks for.
/// </summary>
internal static class MeginFx
{
    internal const int Push = 0;

    internal const int Ground = 1;

    internal const int Hand = 2;

    internal const int Camera = 3;

    // How busy the client allows a Megin effect to be.
    internal const int LevelLight = 0;

    internal const int LevelTame = 1;

    internal const int LevelFull = 2;

    private const int MostTinted = 1024;

    // The index in Tints of the emission colour.
    private const int GlowTint = 2;

    private static bool _warned;

    /// <summary>While set, looks are not played as sounds.</summary>
    internal static bool Hush;

    // When set, every copy that is shown is added here.
    internal static List<GameObject> Caught;

    private static readonly int[] Tints =
    {
        Shader.PropertyToID("_Color"),
        Shader.PropertyToID("_TintColor"),
        Shader.PropertyToID("_EmissionColor"),
        Shader.PropertyToID("_AddColor"),
    };

    private static readonly List<Material> Had = new(4);

    private static readonly Dictionary<string, string> Picked = new(StringComparer.Ordinal);

    private static readonly Dictionary<long, Material> TintedBy = new();

    private static readonly List<ParticleSystem> Systems = new(12);

    private static readonly List<Light> Lamps = new(4);

    private static readonly List<Renderer> Shown = new(12);

    private static readonly List<MonoBehaviour> Scripts = new(12);

    private static readonly List<AudioSource> Sounds = new(4);

    private static int _lighter = LevelFull;

    private static float _lighterAt = -100f;

    /// <summary>
    /// The busiest a Megin effect is allowed to be on this client: the mod's own level, capped by
    /// the client's lighter-graphics settings as read from the config file.
    /// </summary>
    internal static int Level
    {
        // FxApi.Level is clamped into 0..2 first, so a stray value cannot rise above the
        // lighter-graphics cap; with FxApi.Level 5 and Lighter() 1 the result is 1.
        get => Mathf.Min(Mathf.Clamp(FxApi.Level, LevelLight, LevelFull), Lighter());
    }

    // The lighter-graphics settings, read again at most every three seconds.
    private static int Lighter()
    {
        // The second test re-reads when the clock went backwards, since a negative difference
        // would otherwise pass as fresh; the starting stamp of -100 makes the first call read as
        // well.
        if (Time.unscaledTime - _lighterAt < 3f && Time.unscaledTime >= _lighterAt)
        {
            return _lighter;
        }

        _lighterAt = Time.unscaledTime;
        // Full is the answer whenever the plugin, its config or a setting cannot be read, so a
        // failure never lightens effects.
        _lighter = LevelFull;

        try
        {
            if (!Chainloader.PluginInfos.TryGetValue("midgardplus", out PluginInfo plugin) ||
                plugin.Instance == null)
            {
                return _lighter;
            }

            ConfigFile file = plugin.Instance.Config;
            string quality = Setting(file, "Lighter graphics");
            string profile = Setting(file, "Lighter graphics effects");
            // An empty or "Preset" effects profile defers to the overall quality setting; any
            // other profile decides on its own.
            bool the_profile_is_the_answer = profile.Length == 0 || profile == "Preset";

            if (profile == "Least" ||
                (the_profile_is_the_answer && quality == "Low end"))
            {
                _lighter = LevelLight;
            }
            else if (profile == "Less")
            {
                _lighter = LevelTame;
            }
        }
        catch (Exception)
        {
            _lighter = LevelFull;
        }

        return _lighter;
    }

    // A setting of the quality-of-life section as text, or empty when it is not there.
    private static string Setting(ConfigFile file, string key)
    {
        var definition = new ConfigDefinition("1 - Quality of Life", key);

        // The key check comes first because reading a definition the file does not hold would
        // throw instead of giving the empty default.
        return file.ContainsKey(definition) && file[definition]?.BoxedValue != null
            ? file[definition].BoxedValue!.ToString()!
            : "";
    }

    /// <summary>A copy that already exists, quietened and recoloured as the shipped look asks.</summary>
    internal static void Dress(GameObject made, FxStyle style)
    {
        if (made == null)
        {
            return;
        }

        try
        {
            Restyle(made, style ?? new FxStyle());
        }
        catch (Exception ex)
        {
            Warn(ex);
        }
    }

    /// <summary>The colour a pool affinity's own glow is tinted with.</summary>
    internal static Color Tone(Affinity affinity)
    {
        AffinityLook look = Growth.LookOf(Omen.Id(affinity));

        return look == null ? new Color(0.36f, 0.72f, 0.86f, 1f) : new Color(look.r, look.g, look.b, 1f);
    }

    /// <summary>Jord when the number does not name an affinity, because that is what an item built without the field reads as.</summary>
    internal static Color Tone(int affinity)
    {
        // Only 1 to 6 are taken as affinities, so 0 and any out-of-range number both read as
        // Earth.
        return Tone(affinity is >= 1 and <= 6 ? (Affinity)affinity : Affinity.Earth);
    }

    /// <summary>
    /// The effect a look asks for, narrowed to the first one this game can make. An object that is
    /// not in the database cannot be made at all.
    /// </summary>
    internal static string Pick(string look)
    {
        if (string.IsNullOrEmpty(look))
        {
            return "";
        }

        if (Picked.TryGetValue(look, out string remembered))
        {
            return remembered;
        }

        var pick = "";
        LookInfo info = Growth.Look(look);

        if (info != null && ZNetScene.instance != null)
        {
            foreach (string candidate in info.prefabs)
            {
                if (PowerApi.PrefabKnown(candidate))
                {
                    pick = candidate;

                    break;
                }
            }
        }

        // The answer is remembered only once the scene exists; before that the database cannot be
        // asked, and caching the empty pick would hide the effect for the rest of the session.
        if (ZNetScene.instance != null)
        {
            // Empty picks are remembered too, so a look with nothing in this game warns once and
            // is not searched again.
            Picked[look] = pick;

            if (pick.Length == 0)
            {
                Plugin.Log.LogWarning(
                    $"The Megin look {look} has none of its effects in this game " +
                    $"({(info != null ? string.Join(", ", info.prefabs) : "no list")}), so it is not shown.");
            }
        }

        return pick;
    }

    /// <summary>Shows an effect and renders it as the shipped look asks. null when the look has no effect in this game or the copy was refused.</summary>
    internal static GameObject Show(string look, Vector3 at, Quaternion turn, float scale, float life, int near,
        FxStyle style)
    {
        string prefab = Pick(look);

        if (prefab.Length == 0)
        {
            return null;
        }

        GameObject made;

        // Network init stays off while the copy is made, so it is never registered as a networked
        // object; the earlier value is put back in finally even when the call throws.
        bool registered = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;

        try
        {
            // Scale is held to 0.1..4, so a zero or huge request still makes a visible copy of
            // sane size.
            made = FxApi.Show(prefab, at, turn, Mathf.Clamp(scale, 0.1f, 4f), life, near);
        }
        catch (Exception ex)
        {
            made = null;
            Warn(ex);
        }
        finally
        {
            ZNetView.m_forceDisableInit = registered;
        }

        if (made == null)
        {
            return null;
        }

        // The copy is caught before restyling, so it is recorded even when restyling throws.
        if (Caught != null)
        {
            Caught.Add(made);
        }

        try
        {
            Restyle(made, style ?? new FxStyle());
        }
        catch (Exception ex)
        {
            Warn(ex);
        }

        return made;
    }

    /// <summary>Plays a look that is a sound rather than an effect.</summary>
    internal static void Sound(string look, Vector3 at)
    {
        // While Hush is set nothing is picked at all, and only prefabs named with the sfx_ prefix
        // are played as sounds.
        string prefab = Hush ? "" : Pick(look);

        if (prefab.Length == 0 || !prefab.StartsWith("sfx_", StringComparison.Ordinal))
        {
            return;
        }

        bool registered = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;

        try
        {
            FxApi.Show(prefab, at, Quaternion.identity, 1f, 4f, 1);
        }
        catch (Exception ex)
        {
            Warn(ex);
        }
        finally
        {
            ZNetView.m_forceDisableInit = registered;
        }
    }

    /// <summary>Destroys an effect that is being let go of. The copy's own timer is destroyed with it.</summary>
    internal static void Drop(ref GameObject made)
    {
        if (made != null)
        {
            Object.Destroy(made);
        }

        made = null;
    }

    /// <summary>Forgets the picked effects and destroys the tinted materials.</summary>
    internal static void Forget()
    {
        Picked.Clear();

        foreach (Material made in TintedBy.Values)
        {
            if (made != null)
            {
                Object.Destroy(made);
            }
        }

        TintedBy.Clear();
    }

    private static void Warn(Exception ex)
    {
        // Only the first failure is logged, so an effect failing every frame cannot flood the log.
        if (_warned)
        {
            return;
        }

        _warned = true;

        Plugin.Log.LogWarning(
            $"A Megin effect could not be shown, the power itself is not affected: {ex.Message}");
    }

    private static void Restyle(GameObject made, FxStyle style)
    {
        if (!style.KeepScripts)
        {
            Quiet(made, style);
        }

        Paint(made, style);
    }

    private static void Quiet(GameObject made, FxStyle style)
    {
        // Inactive children are included, so scripts on parts that switch on later are handled as
        // well.
        made.GetComponentsInChildren(true, Scripts);

        foreach (MonoBehaviour script in Scripts)
        {
            if (script == null)
            {
                continue;
            }

            if (script is ZSFX)
            {
                if (style.Mute)
                {
                    Object.Destroy(script);
                }
            }
            else if (script is ZSyncTransform || script is CamShaker)
            {
                // Positions the copy on the network, or shakes the camera that is watching it,
                // and neither has anything to do once the effect is not what the game made.
                Object.Destroy(script);
            }
            else if (style.Loop && script is TimedDestruction)
            {
                // Its own timer would take the effect the power still needs.
                Object.Destroy(script);
            }
        }

        // The shared lists are cleared after each use so they hold no references to destroyed
        // objects between calls.
        Scripts.Clear();

        if (!style.Mute)
        {
            return;
        }

        made.GetComponentsInChildren(true, Sounds);

        foreach (AudioSource source in Sounds)
        {
            if (source != null)
            {
                source.mute = true;
                source.playOnAwake = false;
                source.Stop();
            }
        }

        Sounds.Clear();
    }

    private static void Paint(GameObject made, FxStyle style)
    {
        made.GetComponentsInChildren(true, Lamps);
        int lit = 0;

        foreach (Light lamp in Lamps)
        {
            if (lamp == null)
            {
                continue;
            }

            // Lights past the style's allowance, and lights already off, are switched off; the
            // rest keep their order of discovery.
            if (lit >= style.Lights || !lamp.enabled)
            {
                lamp.enabled = false;
            }
            else
            {
                lit++;
                lamp.shadows = LightShadows.None;
                // Range and intensity are only ever lowered, never raised to the style's values.
                lamp.range = Mathf.Min(lamp.range, style.LightRange);
                lamp.intensity = Mathf.Min(lamp.intensity, style.LightPower);

                if (style.Tint)
                {
                    lamp.color = style.Tone;
                }
            }
        }

        Lamps.Clear();

        if (style.Tint)
        {
            // The meshes are drawn with the effect's own materials and the particle
            // systems carry their own colour, so these are put over both.
            made.GetComponentsInChildren(true, Shown);

            foreach (Renderer shown in Shown)
            {
                if (shown != null)
                {
                    Paint(shown, style.Tone);
                }
            }

            Shown.Clear();
        }

        made.GetComponentsInChildren(true, Systems);

        foreach (ParticleSystem system in Systems)
        {
            if (system == null)
            {
                continue;
            }

            ParticleSystem.MainModule main = system.main;
            // At least one particle is kept, so a style allowance of 0 still leaves the system
            // able to show something.
            main.maxParticles = Mathf.Max(1, Mathf.Min(main.maxParticles, style.Particles));

            if (style.Tint)
            {
                Color alpha = main.startColor.color;
                main.startColor =
                    new ParticleSystem.MinMaxGradient(new Color(style.Tone.r, style.Tone.g, style.Tone.b,
                        Mathf.Max(0.4f, alpha.a)));
                // Without whitening, the colour-over-life would multiply over the tone and pull it
                // back toward the original hue.
                Whiten(system);
            }

            if (!Mathf.Approximately(style.Speed, 1f))
            {
                // Speed is scaled from the system's own speed and held to 0.2..3, so 2 over a
                // speed of 2 gives 3, not 4.
                main.simulationSpeed = Mathf.Clamp(main.simulationSpeed * style.Speed, 0.2f, 3f);
            }

            if (!Mathf.Approximately(style.Dense, 1f))
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTime = Scaled(emission.rateOverTime, style.Dense);
            }

            if (style.Loop)
            {
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;

                // Looping is set on a system that may already have stopped, so it is started
                // again, without its children.
                if (!system.isPlaying)
                {
                    system.Play(false);
                }
            }
        }

        Systems.Clear();

        if (style.Follow != null)
        {
            // The world position is kept when parenting, so the copy does not jump to the follow
            // target's origin.
            made.transform.SetParent(style.Follow, true);
        }
    }

    /// <summary>
    /// Turns a particle system's colour over its life to white, keeping its alpha, so the start
    /// colour set from the tone is what shows. Gradients keep part of their brightness.
    /// </summary>
    private static void Whiten(ParticleSystem system)
    {
        ParticleSystem.ColorOverLifetimeModule lifetime = system.colorOverLifetime;

        if (!lifetime.enabled)
        {
            return;
        }

        switch (lifetime.color.mode)
        {
            case ParticleSystemGradientMode.Gradient:
                if (lifetime.color.gradient != null)
                {
                    lifetime.color = new ParticleSystem.MinMaxGradient(White(lifetime.color.gradient));
                }

                return;

            case ParticleSystemGradientMode.TwoGradients:
                if (lifetime.color.gradientMin != null && lifetime.color.gradientMax != null)
                {
                    lifetime.color = new ParticleSystem.MinMaxGradient(
                        White(lifetime.color.gradientMin), White(lifetime.color.gradientMax));
                }

                return;

            case ParticleSystemGradientMode.Color:
                lifetime.color = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 1f, 1f, lifetime.color.color.a));

                return;

            case ParticleSystemGradientMode.TwoColors:
                lifetime.color = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 1f, 1f, lifetime.color.colorMin.a),
                    new Color(1f, 1f, 1f, lifetime.color.colorMax.a));

                break;
        }
    }

    // 0.6 of white at the darkest key and all of it at the brightest.
    private static Gradient White(Gradient from)
    {
        var keys = from.colorKeys;

        for (var i = 0; i < keys.Length; i++)
        {
            float y = Mathf.Max(keys[i].color.r, Mathf.Max(keys[i].color.g, keys[i].color.b));
            // A key's brightest channel sets the grey: a black key becomes 0.6 white, a pure red
            // key full white.
            float strength = Mathf.Lerp(0.6f, 1f, y);
            keys[i].color = new Color(strength, strength, strength, 1f);
        }

        var colours = new Gradient();
        colours.SetKeys(keys, from.alphaKeys);
        // Alpha keys and blend mode are carried over, so fades in and out stay as they were.
        colours.mode = from.mode;

        return colours;
    }

    // What an emitter makes in a second, scaled by the share. Zero stays zero.
    private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float share)
    {
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                return new ParticleSystem.MinMaxCurve(curve.constant * share);

            case ParticleSystemCurveMode.TwoConstants:
                return new ParticleSystem.MinMaxCurve(curve.constantMin * share, curve.constantMax * share);

            case ParticleSystemCurveMode.Curve:
                return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * share, curve.curve);
        }

        // Only the two-curve mode is left here, and its curves are kept with the multiplier
        // scaled.
        return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * share, curve.curveMin, curve.curveMax);
    }

    /// <summary>
    /// Puts the tone over the materials a renderer is drawn with and, for a trail or a line, over
    /// its own colours. A renderer without materials is left alone.
    /// </summary>
    private static void Paint(Renderer shown, Color tone)
    {
        Had.Clear();
        shown.GetSharedMaterials(Had);

        if (Had.Count == 0)
        {
            return;
        }

        Material[] colours = null;

        for (var i = 0; i < Had.Count; i++)
        {
            Material tinted = TintOf(Had[i], tone);

            // A refused material is left where it is rather than used instead.
            if (tinted != null && tinted != Had[i])
            {
                // The array is copied only when a material actually changes, so renderers that
                // need nothing keep their materials untouched.
                colours ??= Had.ToArray();
                colours[i] = tinted;
            }
        }

        Had.Clear();

        if (colours != null)
        {
            shown.sharedMaterials = colours;
        }

        switch (shown)
        {
            case TrailRenderer trail:
                trail.startColor = tone;
                // A trail fades to clear at its end, while a line keeps the tone along its whole
                // length.
                trail.endColor = new Color(tone.r, tone.g, tone.b, 0f);

                break;

            case LineRenderer line:
                line.startColor = tone;
                line.endColor = tone;

                break;
        }
    }

    // One tinted copy per material and tone, shared between all the effects that use them.
    private static Material TintOf(Material from, Color tone)
    {
        if (from == null)
        {
            return null;
        }

        // Key layout: instance id shifted up 24 bits, xor the tone as 8-bit RGB; tone (1, 0.5, 0)
        // gives 0xFF7F00. Alpha is not part of the key.
        long key = ((long)from.GetInstanceID() << 24) ^
                   (((int)(tone.r * 255f) << 16) | ((int)(tone.g * 255f) << 8) | (int)(tone.b * 255f));

        // A cached material destroyed elsewhere reads as null and is made again.
        if (TintedBy.TryGetValue(key, out Material made) && made != null)
        {
            return made;
        }

        // A shader that keeps no colour over the mesh is drawn as it is.
        var touches = false;

        for (var i = 0; i < Tints.Length; i++)
        {
            touches |= from.HasProperty(Tints[i]);
        }

        if (!touches)
        {
            return from;
        }

        // Past 1024 tinted materials the originals are used, so the cache cannot grow without
        // bound.
        if (TintedBy.Count >= MostTinted)
        {
            return from;
        }

        var dressed = new Material(from);
        dressed.name = from.name + "_Megin";
        // Hidden and never saved, so these copies are destroyed only by Forget.
        dressed.hideFlags = HideFlags.HideAndDontSave;

        for (var i = 0; i < Tints.Length; i++)
        {
            if (!dressed.HasProperty(Tints[i]))
            {
                continue;
            }

            Color was = dressed.GetColor(Tints[i]);

            if (i == GlowTint)
            {
                // The glow keeps its brightness and takes the tone's colour.
                float brightness = Mathf.Max(was.r, Mathf.Max(was.g, was.b));
                dressed.SetColor(Tints[i], new Color(tone.r * brightness, tone.g * brightness, tone.b * brightness,
                    was.a));
            }
            else
            {
                dressed.SetColor(Tints[i], new Color(tone.r, tone.g, tone.b, was.a));
            }
        }

        TintedBy[key] = dressed;

        return dressed;
    }
}
