using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using MidgardPlus;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The skill's effects, every one taken from what already exists in the game, nothing is
    /// drawn and nothing is made from scratch.
    ///
    /// A look of Midgard+'s names the prefabs it may be shown with, and the first one this game
    /// knows is used. What is shown is then restyled: its lights are capped and tinted, its
    /// solid parts are hidden, its camera shake and syncing are taken off, and its particles
    /// are thinned, faded and recoloured to the tone the style asks for.
    /// </summary>
    internal static class MeginFx
    {
        internal const int Push = 0, Ground = 1, Hand = 2, Camera = 3;
        internal const int LevelLight = 0, LevelTame = 1, LevelFull = 2;

        // The render queue below which a material counts as solid geometry.
        private const int OpaqueQueue = 2450;
        // The most tinted copies kept at once. Past this a material is left untinted rather
        // than copied.
        private const int MostTinted = 1024;
        // The index in Tints of the emission colour, which is scaled by the tone rather than
        // replaced by it.
        private const int GlowTint = 2;

        internal const float SmokeAlpha = 0.3f, HotAlpha = 0.45f;
        internal const float SmokeSize = 1.4f, HotSize = 1.1f, SmokeLife = 0.8f;
        internal const float PlainSize = 1.6f, PlainAlpha = 0.6f;
        internal const float SmokeRate = 0.4f, HotRate = 0.7f;

        /// <summary>
        /// While true, Sound plays nothing. Shown effects are not affected.
        /// </summary>
        internal static bool Hush;
        /// <summary>
        /// When set, every effect Show returns is added to this list.
        /// </summary>
        internal static List<GameObject> Caught;

        private static readonly int[] Tints =
        {
            Shader.PropertyToID("_Color"), Shader.PropertyToID("_TintColor"),
            Shader.PropertyToID("_EmissionColor"), Shader.PropertyToID("_AddColor"),
        };

        private static readonly List<Material> Had = new List<Material>(4);
        private static readonly Dictionary<string, string> Picked = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<long, Material> TintedBy = new Dictionary<long, Material>();

        private static readonly List<ParticleSystem> Systems = new List<ParticleSystem>(12);
        private static readonly List<Light> Lamps = new List<Light>(4);
        private static readonly List<Renderer> Shown = new List<Renderer>(12);
        private static readonly List<KeyValuePair<Renderer, Material>> Thinned = new List<KeyValuePair<Renderer, Material>>();

        // What counts as a key word to look for in a light or a particle's name. The rest of
        // Valheim is not one naming scheme, so it is a handful of words rather than a match.
        private static readonly string[] Smoky =
            { "smoke", "fog", "mist", "dust", "steam", "cloud", "vapor", "vapour", "haze", "smog", "poff", "poof", "debris" };
        private static readonly string[] Hot =
            { "flash", "glow", "flare", "core", "shine", "light", "blinding", "bright", "flame", "fire", "additive",
               "burst", "explosion", "nova", "blast" };
        private static readonly string[] Flash = { "flash", "glow", "flare", "shine", "blinding", "bright", "sphere", "halo", "bloom" };
        internal static readonly Color Spark = new Color(0.55f, 0.8f, 1f, 1f);
        private static readonly string[] DebrisLook = { "rock", "stone", "debris", "pebble", "gravel", "block_wave" };
        private static readonly string[] DebrisPart = { "rockhit", "debris", "shockwave" };

        private static readonly List<MonoBehaviour> Scripts = new List<MonoBehaviour>(12);
        private static readonly List<AudioSource> Sounds = new List<AudioSource>(4);

        private static Material _sparkMat;

        /// <summary>
        /// This counts hidden solid renderers and dropped particle systems. It only ever grows.
        /// </summary>
        internal static int Dropped { get; private set; }
        /// <summary>
        /// This counts systems that Calm faded rather than dropped. It only ever grows.
        /// </summary>
        internal static int Calmed { get; private set; }

        /// <summary>
        /// The effect level in use, the lower of the level the API asks for and the one the
        /// lighter graphics settings allow.
        /// </summary>
        internal static int Level => Mathf.Min(Mathf.Clamp(FxApi.Level, LevelLight, LevelFull), Lighter());

        // The lighter graphics settings are read from Midgard+'s own config. The read is kept
        // for a few seconds rather than done on every effect, and an effects setting left empty
        // or on its preset follows the general graphics setting.
        private static int _lighter = LevelFull;
        private static float _lighterAt = -100f;

        private static int Lighter()
        {
            // The read is reused for 3 seconds. It is redone early when the clock reads less than
            // the time it was stored at. The first call always reads, since the stored time starts
            // at -100.
            if (Time.unscaledTime - _lighterAt < 3f && Time.unscaledTime >= _lighterAt) { return _lighter; }
            _lighterAt = Time.unscaledTime;
            // Full is set before the read, so a missing plugin, a missing setting or a throw all
            // leave the lighter level at full.
            _lighter = LevelFull;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue("midgardplus", out BepInEx.PluginInfo mine) || mine.Instance == null)
                   { return _lighter; }
                BepInEx.Configuration.ConfigFile file = mine.Instance.Config;
                string graphics = Setting(file, "Lighter graphics"), megin = Setting(file, "Lighter graphics effects");
                // An effects setting that is empty or "Preset" follows the general graphics
                // setting. "Low end" there gives the light level, and anything else gives full.
                bool defaults = megin.Length == 0 || megin == "Preset";
                if (megin == "Least" || (defaults && graphics == "Low end")) { _lighter = LevelLight; }
                else if (megin == "Less")                               { _lighter = LevelTame; }
            }
            catch (Exception) { _lighter = LevelFull; }
            return _lighter;
        }

        private static string Setting(BepInEx.Configuration.ConfigFile file, string key)
        {
            var definition = new BepInEx.Configuration.ConfigDefinition("1 - Quality of Life", key);
            // A key that is absent, or holds a null value, reads as an empty string.
            return file.ContainsKey(definition) && file[definition] is not null && file[definition].BoxedValue is not null
                ? file[definition].BoxedValue.ToString() : "";
        }

        /// <summary>
        /// Restyles an effect made by code rather than shown from a look, the same way a
        /// shown one is.
        /// </summary>
        internal static void Dress(GameObject made, FxStyle style)
        {
            if (made == null) { return; }
            // Borrowed is not set here. Solid parts stay and mesh particles are kept unless the
            // caller's style asks otherwise.
            try { Restyle(made, style ?? new FxStyle()); }
            catch (Exception ex) { Warn(ex); }
        }

        /// <summary>
        /// The colour an affinity's own effects use, read from its Midgard+ look so the lodge's
        /// lightning, glow and particles are the colour of the affinity rather than just the tint
        /// a response used.
        /// </summary>
        internal static Color Tone(Affinity affinity)
        {
            AffinityLook look = Growth.LookOf(Omen.Id(affinity));
            return look is null ? new Color(0.36f, 0.72f, 0.86f, 1f) : new Color(look.r, look.g, look.b, 1f);
        }

        internal static Color Tone(int affinity)
        {
            // A number outside 1 to 6 is taken as the default affinity, not cast as it is.
            return Tone(affinity is >= 1 and <= 6 ? (Affinity)affinity : default(Affinity));
        }

        /// <summary>
        /// The prefab a look of Midgard+'s shows, the first that exists in this game, empty when
        /// none of them do, so the effect failing is an ordinary case to check for rather than an
        /// error.
        /// </summary>
        internal static string Pick(string look)
        {
            if (string.IsNullOrEmpty(look)) { return ""; }
            if (Picked.TryGetValue(look, out string known)) { return known; }

            string first = "";
            LookInfo info = Growth.Look(look);
            if (info is not null && ZNetScene.instance != null)
            {
                foreach (string preferred in info.prefabs)
                {
                    if (PowerApi.PrefabKnown(preferred)) { first = preferred; break; }
                }
            }

            // Only answer and remember whether the look exists once this game has any prefabs to
            // look the names up among. Asked before the scene is built the answer is 'none of
            // them', which would be wrong to remember once the scene is there.
            if (ZNetScene.instance != null)
            {
                // An empty answer is remembered too. The warning is then logged once per look
                // until Forget clears the cache.
                Picked[look] = first;
                if (first.Length == 0)
                {
                    Plugin.Log.LogWarning("The Megin look " + look + " has none of its effects in this game ("
                        + (info is not null ? string.Join(", ", info.prefabs) : "no list") + "), so it is not shown.");
                }
            }
            return first;
        }

        /// <summary>
        /// Shows the prefab a look picks at the given place, turn and scale, and restyles it
        /// before it is returned. Null when the look has nothing this game knows.
        /// </summary>
        internal static GameObject Show(string look, Vector3 at, Quaternion turn, float scale, float life, int near, FxStyle style)
        {
            string prefab = Pick(look);
            if (prefab.Length == 0) { return null; }
            GameObject made;
            // The init flag is raised only around the call. It is put back as it was in the
            // finally, even when Show throws.
            bool init = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            // Scale is kept between 0.1 and 4. A scale of 10 shows at 4.
            try { made = FxApi.Show(prefab, at, turn, Mathf.Clamp(scale, 0.1f, 4f), life, near); }
            catch (Exception ex) { made = null; Warn(ex); }
            finally { ZNetView.m_forceDisableInit = init; }
            if (made == null) { return null; }
            if (Caught is not null) { Caught.Add(made); }
            if (style is null) { style = new FxStyle(); }
            // A shown prefab is always borrowed from the game, so it gets the restyling for
            // borrowed effects.
            style.Borrowed = true;
            if (!PackSettings.GlowFull)
            {
                // Below the full glow setting the dome layer of a glow is turned off.
                foreach (Transform layer in made.GetComponentsInChildren<Transform>(true))
                {
                    // The root itself is never turned off, even if it is named "Dome". Only a
                    // child layer is.
                    if (layer != null && layer != made.transform && layer.name == "Dome")
                    {
                        layer.gameObject.SetActive(false);
                    }
                }
            }
            try { Restyle(made, style ?? new FxStyle()); }
            catch (Exception ex) { Warn(ex); }
            return made;
        }

        /// <summary>
        /// Plays a look's sound prefab at a place, only where the prefab it picks is a sound,
        /// and nothing while hushed.
        /// </summary>
        internal static void Sound(string look, Vector3 at)
        {
            string prefab = Hush ? "" : Pick(look);
            // Only prefabs whose names begin with "sfx_" are played, compared case-sensitively. A
            // look that picks any other prefab makes no sound.
            if (prefab.Length == 0 || !prefab.StartsWith("sfx_", StringComparison.Ordinal)) { return; }
            bool init = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try { FxApi.Show(prefab, at, Quaternion.identity, 1f, 4f, Ground); }
            catch (Exception ex) { Warn(ex); }
            finally { ZNetView.m_forceDisableInit = init; }
        }

        /// <summary>Turns a Megin effect off, taking nothing of the power below it.</summary>
        internal static void Drop(ref GameObject made)
        {
            if (made != null) { UnityEngine.Object.Destroy(made); }
            // The caller's reference is cleared through the ref, so a later Drop on it does
            // nothing.
            made = null;
        }

        /// <summary>
        /// Forgets the prefab picked for each look and destroys the tinted copies, so both are
        /// made again as they are next asked for.
        /// </summary>
        internal static void Forget()
        {
            Picked.Clear();
            // The copies are HideAndDontSave, so scene changes do not unload them. Only this loop
            // destroys them.
            foreach (Material made in TintedBy.Values)
            {
                if (made != null) { UnityEngine.Object.Destroy(made); }
            }
            TintedBy.Clear();
        }

        private static void Warn(Exception ex)
        {
            // Only the first failure is logged for the whole run, so a failing effect cannot flood
            // the log.
            if (_warned) { return; }
            _warned = true;
            Plugin.Log.LogWarning("A Megin effect could not be shown, the power itself is not affected: " + ex.Message);
        }

        private static bool _warned;

        /// <summary>
        /// Restyles what has just been shown: its scripts are quieted unless the style keeps
        /// them, then its lights, solid parts and particles are capped, hidden, tinted and thinned.
        /// </summary>
        private static void Restyle(GameObject made, FxStyle style)
        {
            if (!style.KeepScripts) { Quiet(made, style); }
            Paint(made, style);
        }

        private static void Quiet(GameObject made, FxStyle style)
        {
            // Scripts, Sounds, Lamps, Shown and Systems are shared buffers. Each is cleared after
            // use, and no caller may fill one while another loop is still walking it.
            made.GetComponentsInChildren(true, Scripts);
            foreach (MonoBehaviour script in Scripts)
            {
                if (script == null) { continue; }
                if (script is ZSFX)
                {
                    // Sound scripts are removed only when muted. Otherwise they stay and play as
                    // the prefab made them.
                    if (style.Mute) { UnityEngine.Object.Destroy(script); }
                }
                else if (script is ZSyncTransform || script is CamShaker
                    || (style.Loop && script is TimedDestruction))
                {
                    UnityEngine.Object.Destroy(script);
                }
            }
            Scripts.Clear();

            if (!style.Mute) { return; }
            made.GetComponentsInChildren(true, Sounds);
            foreach (AudioSource sound in Sounds)
            {
                if (sound == null) { continue; }
                sound.mute = true;
                // Play on awake is turned off so the source does not start again if the object is
                // re-enabled.
                sound.playOnAwake = false;
                sound.Stop();
            }
            Sounds.Clear();
        }

        private static void Paint(GameObject made, FxStyle style)
        {
            made.GetComponentsInChildren(true, Lamps);
            int kept = 0;
            foreach (Light lamp in Lamps)
            {
                if (lamp == null) { continue; }
                // Lamps already disabled are not counted towards the cap. With Lights at 1 and
                // three enabled lamps, the first found is kept and the other two are turned off.
                if (kept >= style.Lights || !lamp.enabled) { lamp.enabled = false; continue; }
                kept++;
                lamp.shadows = LightShadows.None;
                // Range and intensity are only ever lowered, never raised to the style's values.
                lamp.range = Mathf.Min(lamp.range, style.LightRange);
                lamp.intensity = Mathf.Min(lamp.intensity, style.LightPower);
                if (style.Tint) { lamp.color = style.Tone; }
            }
            Lamps.Clear();

            // Solid fills and clears Shown before the tinting pass below fills it again. The two
            // passes must stay in this order and not overlap.
            if (style.Borrowed) { Solid(made); }
            if (style.Tint)
            {
                made.GetComponentsInChildren(true, Shown);
                foreach (Renderer shown in Shown) { if (shown != null) { Paint(shown, style.Tone); } }
                Shown.Clear();
            }

            made.GetComponentsInChildren(true, Systems);
            foreach (ParticleSystem system in Systems)
            {
                if (system == null) { continue; }
                var skin = system.GetComponent<ParticleSystemRenderer>();
                // Mesh particles of a borrowed prefab are dropped outright, before any capping or
                // tinting.
                if (style.Borrowed && skin != null
                    && skin.renderMode == ParticleSystemRenderMode.Mesh)
                {
                    Drop(system, skin);
                    continue;
                }

                ParticleSystem.MainModule main = system.main;
                // The cap is never below 1. A system of 1000 with a style of 40 keeps 40, and a
                // style of 0 still keeps 1.
                main.maxParticles = Mathf.Max(1, Mathf.Min(main.maxParticles, style.Particles));
                if (style.Tint)
                {
                    Color keeps = main.startColor.color;
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        new Color(style.Tone.r, style.Tone.g, style.Tone.b, Mathf.Max(SmokeRate, keeps.a)));
                    Whiten(system);
                }

                if (!Mathf.Approximately(style.Speed, 1f))
                {
                    // For example, a speed of 1.5 and a style of 4 would give 6, and is held at 3.
                    main.simulationSpeed = Mathf.Clamp(main.simulationSpeed * style.Speed, 0.2f, 3f);
                }
                if (!Mathf.Approximately(style.Dense, 1f))
                {
                    ParticleSystem.EmissionModule emission = system.emission;
                    emission.rateOverTime = Scaled(emission.rateOverTime, style.Dense);
                }

                // A system that Calm dropped is skipped here, so it is never set looping and
                // played again.
                if (style.Borrowed && Calm(system, skin, style.NoSmoke)) { continue; }
                if (!style.Loop) { continue; }
                main.loop = true;
                main.stopAction = ParticleSystemStopAction.None;
                // Play is called without children, because each child system is reached in its own
                // pass of this loop.
                if (!system.isPlaying) { system.Play(false); }
            }
            Systems.Clear();

            // The effect keeps its place in the world when it is parented to what it follows.
            if (style.Follow != null) { made.transform.SetParent(style.Follow, true); }
        }

        private static void Solid(GameObject made)
        {
            made.GetComponentsInChildren(true, Shown);
            foreach (Renderer skin in Shown)
            {
                if (skin == null) { continue; }
                // Particle, line, trail and skinned renderers are never hidden here.
                if (skin is ParticleSystemRenderer || skin is LineRenderer || skin is TrailRenderer
                    || skin is SkinnedMeshRenderer) { continue; }
                Material stuff = skin.sharedMaterial;
                // A renderer is hidden when its material sits below the solid queue, and also when
                // it has no material at all.
                if (stuff != null && stuff.renderQueue >= OpaqueQueue) { continue; }
                skin.enabled = false;
                Dropped++;
            }
            Shown.Clear();
        }

        /// <summary>
        /// Turns a particle system off, the same way a borrowed boulder is, and clears what it
        /// has already sent out, so a burst that was tidying up behind the one being shown is
        /// not left to run on.
        /// </summary>
        private static void Drop(ParticleSystem system, ParticleSystemRenderer skin)
        {
            ParticleSystem.EmissionModule emission = system.emission;
            emission.enabled = false;
            system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            skin.enabled = false;
            Dropped++;
        }

        internal static bool Has(string name, string[] words)
        {
            // The match is case-sensitive. Callers lower-case the name, and every word list is
            // lower case.
            for (int i = 0; i < words.Length; i++) { if (name.IndexOf(words[i], StringComparison.Ordinal) >= 0) { return true; } }
            return false;
        }

        /// <summary>
        /// Drops a particle system that is a flash, debris or a flat billboard layer, or smoke
        /// where no smoke is wanted, read off the names of the system and its material. Any
        /// other system is faded, shrunk and thinned, smoke and hot parts more than the rest.
        /// True when the system was dropped.
        /// </summary>
        private static bool Calm(ParticleSystem system, ParticleSystemRenderer skin, bool noSmoke)
        {
            Material stuff = skin != null ? skin.sharedMaterial : null;
            string look = (system.gameObject.name + " " + (stuff != null ? stuff.name : "")).ToLowerInvariant();
            // Smoke wins over hot. A name holding both "smoke" and "fire" is treated as smoke
            // only, and the flash test is not made for it.
            bool smoky = Has(look, Smoky), hot = !smoky && Has(look, Hot);
            // Horizontal and vertical billboards and render mode None all count here and are
            // dropped. A plain camera-facing billboard is kept.
            bool mesh = skin != null && (skin.renderMode == ParticleSystemRenderMode.HorizontalBillboard
                || skin.renderMode == ParticleSystemRenderMode.VerticalBillboard || skin.renderMode == ParticleSystemRenderMode.None);
            bool debris = (stuff != null && Has(stuff.name.ToLowerInvariant(), DebrisLook))
                || Has(system.gameObject.name.ToLowerInvariant(), DebrisPart);
            // The system is dropped when any of these hold: a flash that is not smoke, debris, a
            // flat layer, or smoke where no smoke is wanted.
            if (((!smoky && Has(look, Flash)) || debris || mesh) || (smoky && noSmoke))
            {
                Drop(system, skin);
                return true;
            }

            Calmed++;
            ParticleSystem.MainModule main = system.main;
            if (smoky || hot)
            {
                float alpha = smoky ? SmokeAlpha : HotAlpha;
                ParticleSystem.MinMaxGradient color = main.startColor;
                switch (color.mode)
                {
                    case ParticleSystemGradientMode.Color: main.startColor = new ParticleSystem.MinMaxGradient(Faded(color.color, alpha)); break;
                    case ParticleSystemGradientMode.TwoColors: main.startColor = new ParticleSystem.MinMaxGradient(Faded(color.colorMin, alpha), Faded(color.colorMax, alpha)); break;
                    // Gradient start colours cannot be faded key by key here. They are replaced
                    // with white at the cap's alpha.
                    default: main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, alpha)); break;
                }
                main.startSize = Capped(main.startSize, smoky ? SmokeSize : HotSize);
                // Lifetime is capped for smoke only, at 0.8 seconds.
                if (smoky) { main.startLifetime = Capped(main.startLifetime, SmokeLife); }
                ParticleSystem.EmissionModule emission = system.emission;
                float share = smoky ? SmokeRate : HotRate;
                // Smoke keeps 40% of its rate and hot parts keep 70%. A smoke rate of 50 per
                // second becomes 20, and a hot burst of 30 becomes 21.
                emission.rateOverTime = Scaled(emission.rateOverTime, share);
                int bursts = emission.burstCount;
                for (int i = 0; i < bursts; i++) { ParticleSystem.Burst burst = emission.GetBurst(i); burst.count = Scaled(burst.count, share); emission.SetBurst(i, burst); }
            }
            else
            {
                // Plain systems are only shrunk and faded. Their rate and bursts are left as made.
                main.startSize = Capped(main.startSize, PlainSize);
                ParticleSystem.MinMaxGradient color = main.startColor;
                if (color.mode == ParticleSystemGradientMode.Color) { main.startColor = new ParticleSystem.MinMaxGradient(Faded(color.color, PlainAlpha)); }
                else if (color.mode == ParticleSystemGradientMode.TwoColors) { main.startColor = new ParticleSystem.MinMaxGradient(Faded(color.colorMin, PlainAlpha), Faded(color.colorMax, PlainAlpha)); }
                // This early return leaves a plain system's size over lifetime untouched.
                return false;
            }
            ParticleSystem.SizeOverLifetimeModule growth = system.sizeOverLifetime;
            // Growth over life is held to 1 so a capped start size cannot swell past its cap later
            // on.
            if (growth.enabled && growth.sizeMultiplier > 1f) { growth.sizeMultiplier = 1f; }
            return false;
        }

        /// <summary>
        /// Calms every particle system of an effect built by code, the same way the particles
        /// of a borrowed prefab are.
        /// </summary>
        internal static void CalmParts(GameObject made, bool noSmoke)
        {
            if (made == null) { return; }
            // Unlike Paint, this calms every system whether or not the effect is borrowed.
            made.GetComponentsInChildren(true, Systems);
            foreach (ParticleSystem system in Systems)
            {
                if (system != null) { Calm(system, system.GetComponent<ParticleSystemRenderer>(), noSmoke); }
            }
            Systems.Clear();
        }

        /// <summary>
        /// Plays a short burst of sparks in the given tone on an object, small billboard dots
        /// that fall and fade out.
        /// </summary>
        internal static void Sparks(GameObject on, Color tone, int count, float size)
        {
            // Nothing is made on a headless instance.
            if (on == null || Lodge.Headless) { return; }
            if (_sparkMat == null)
            {
                Shader bright = Shader.Find("Sprites/Default");
                // Without the sprite shader no sparks are shown at all, and the material is tried
                // again on the next call.
                if (bright == null) { return; }
                _sparkMat = new Material(bright);
                _sparkMat.hideFlags = HideFlags.HideAndDontSave;
                _sparkMat.mainTexture = SparkDot();
            }
            var burst = new GameObject("MPL_Sparks");
            burst.transform.SetParent(on.transform, false);
            var sparks = burst.AddComponent<ParticleSystem>();
            // A newly added system starts playing, and its duration cannot be set while it plays.
            // It is stopped and cleared first, and played again once the new settings are in
            // place.
            sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = sparks.main;
            main.loop = false; main.playOnAwake = true; main.duration = 0.3f;
            main.stopAction = ParticleSystemStopAction.Destroy;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startSpeed    = new ParticleSystem.MinMaxCurve(2f, 5f);
            main.startSize     = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            main.startColor    = new Color(tone.r, tone.g, tone.b, 0.8f);
            main.gravityModifier = new ParticleSystem.MinMaxCurve(0.6f);
            // World space keeps sparks already sent out where they were, even when the object they
            // sit on moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles  = count;
            ParticleSystem.EmissionModule em = sparks.emission;
            em.enabled = true;
            em.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            // All sparks come out in one burst at the start, with no steady rate.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            ParticleSystem.ShapeModule shape = sparks.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.15f;
            ParticleSystem.ColorOverLifetimeModule col = sparks.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // The colour keys are white, so the start tone shows unchanged while the alpha falls
            // from 1 to 0 over each spark's life.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                         new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);
            var rend = burst.GetComponent<ParticleSystemRenderer>();
            rend.material = _sparkMat;
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rend.receiveShadows = false;
            sparks.Play(true);
        }

        private static Texture2D _sparkDot;

        /// <summary>
        /// A small soft dot as a runtime texture, white with a falloff to transparent towards
        /// its edge.
        /// </summary>
        private static Texture2D SparkDot()
        {
            if (_sparkDot != null) { return _sparkDot; }
            const int size = 16;
            var made = new Texture2D(size, size, TextureFormat.RGBA32, false);
            made.hideFlags = HideFlags.HideAndDontSave;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Each pixel centre is mapped to -1 to 1. Pixel 0 gives -0.9375 and pixel 15
                    // gives 0.9375.
                    float dx = (x + 0.5f) / size * 2f - 1f, dy = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    // Squaring the falloff softens the edge. A pixel halfway out has r of 0.5 and
                    // alpha 0.25, and the corners reach 0.
                    made.SetPixel(x, y, new Color(1f, 1f, 1f, r * r));
                }
            }
            made.Apply();
            _sparkDot = made;
            return made;
        }

        /// <summary>
        /// Replaces the see-through materials of an effect's renderers with copies tinted to
        /// the tone, their alpha capped and their emission dimmed to a fifth of the tone.
        /// </summary>
        internal static void Thin(GameObject made, Color tone, float alpha)
        {
            if (made == null) { return; }
            Thinned.RemoveAll(pair => { if (pair.Key != null) { return false; } if (pair.Value != null) { UnityEngine.Object.Destroy(pair.Value); } return true; });
            made.GetComponentsInChildren(true, Shown);
            foreach (Renderer shown in Shown)
            {
                if (shown == null) { continue; }
                if (shown is ParticleSystemRenderer || shown is LineRenderer || shown is TrailRenderer) { continue; }
                Material[] solid = shown.sharedMaterials;
                for (int i = 0; i < solid.Length; i++)
                {
                    Material from = solid[i];
                    // Unlike Solid, this works on materials at or above the solid queue only. A copy
                    // made here is reused when thinned again, and destroyed once its renderer is gone.
                    if (from == null || from.renderQueue < OpaqueQueue) { continue; }
                    bool again = Thinned.Exists(pair => pair.Value == from);
                    var thin = again ? from : new Material(from);
                    if (!again)
                    {
                        thin.name = from.name + "_Thin";
                        thin.hideFlags = HideFlags.HideAndDontSave;
                        Thinned.Add(new KeyValuePair<Renderer, Material>(shown, thin));
                    }
                    for (int p = 0; p < Tints.Length; p++)
                    {
                        if (!thin.HasProperty(Tints[p])) { continue; }
                        Color keeps = thin.GetColor(Tints[p]);
                        // Emission becomes a fifth of the tone, keeping its own alpha. Every other
                        // tint takes the tone, with alpha no higher than the one given.
                        thin.SetColor(Tints[p], p == GlowTint
                            ? new Color(tone.r * 0.2f, tone.g * 0.2f, tone.b * 0.2f, keeps.a)
                            : new Color(tone.r, tone.g, tone.b, Mathf.Min(keeps.a, alpha)));
                    }
                    solid[i] = thin;
                }
                shown.sharedMaterials = solid;
            }
            Shown.Clear();
        }

        private static Color Faded(Color from, float alpha)
        {
            return new Color(from.r, from.g, from.b, Mathf.Min(from.a, alpha));
        }

        /// <summary>
        /// The size settings a particle system is built from are not one number: each is a
        /// constant, a random range or a curve, and scaling only the constant leaves a range
        /// able to come back out as more than it was made to be. Each mode is capped in place.
        /// </summary>
        internal static ParticleSystem.MinMaxCurve Capped(ParticleSystem.MinMaxCurve curve, float most)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: return new ParticleSystem.MinMaxCurve(Mathf.Min(curve.constant, most));
                case ParticleSystemCurveMode.TwoConstants: return new ParticleSystem.MinMaxCurve(Mathf.Min(curve.constantMin, most), Mathf.Min(curve.constantMax, most));
                // In curve modes only the multiplier is capped. A curve whose values go above 1
                // can still end past the cap.
                case ParticleSystemCurveMode.Curve: return new ParticleSystem.MinMaxCurve(Mathf.Min(curve.curveMultiplier, most), curve.curve);
                // This also covers the two-curve mode.
                default: return new ParticleSystem.MinMaxCurve(Mathf.Min(curve.curveMultiplier, most), curve.curveMin, curve.curveMax);
            }
        }

        /// <summary>
        /// Turns a particle system's colour over its life to grey by brightness, keeping its
        /// alpha, so the tinted start colour shows through over the same course.
        /// </summary>
        private static void Whiten(ParticleSystem system)
        {
            ParticleSystem.ColorOverLifetimeModule over = system.colorOverLifetime;
            if (!over.enabled) { return; }
            ParticleSystem.MinMaxGradient take = over.color;
            switch (take.mode)
            {
                case ParticleSystemGradientMode.Gradient:
                    if (take.gradient is not null) { over.color = new ParticleSystem.MinMaxGradient(White(take.gradient)); }
                    break;
                case ParticleSystemGradientMode.TwoGradients:
                    if (take.gradientMin is not null && take.gradientMax is not null)
                        { over.color = new ParticleSystem.MinMaxGradient(White(take.gradientMin), White(take.gradientMax)); }
                    break;
                // A plain colour over life becomes white with the same alpha, so only its fade is
                // kept.
                case ParticleSystemGradientMode.Color: over.color = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, take.color.a)); break;
                case ParticleSystemGradientMode.TwoColors:
                    over.color = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, take.colorMin.a), new Color(1f, 1f, 1f, take.colorMax.a));
                    break;
            }
        }

        private static Gradient White(Gradient from)
        {
            GradientColorKey[] keys = from.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                // The brightest channel sets the grey between 0.6 and 1. A key of (0.2, 0.5, 0.1)
                // becomes a grey of 0.8.
                float light = Mathf.Max(keys[i].color.r, Mathf.Max(keys[i].color.g, keys[i].color.b));
                float level = Mathf.Lerp(PlainAlpha, 1f, light);
                keys[i].color = new Color(level, level, level, 1f);
            }
            var made = new Gradient();
            made.SetKeys(keys, from.alphaKeys);
            // The gradient's blend mode is kept, so a fixed-step gradient stays fixed.
            made.mode = from.mode;
            return made;
        }

        private static ParticleSystem.MinMaxCurve Scaled(ParticleSystem.MinMaxCurve curve, float share)
        {
            switch (curve.mode)
            {
                case ParticleSystemCurveMode.Constant: return new ParticleSystem.MinMaxCurve(curve.constant * share);
                case ParticleSystemCurveMode.TwoConstants: return new ParticleSystem.MinMaxCurve(curve.constantMin * share, curve.constantMax * share);
                case ParticleSystemCurveMode.Curve: return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * share, curve.curve);
                default: return new ParticleSystem.MinMaxCurve(curve.curveMultiplier * share, curve.curveMin, curve.curveMax);
            }
        }

        private static void Paint(Renderer shown, Color tone)
        {
            Had.Clear();
            shown.GetSharedMaterials(Had);
            // A renderer with no materials is left alone, including its trail or line colours.
            if (Had.Count == 0) { return; }
            Material[] tinted = null;
            for (int i = 0; i < Had.Count; i++)
            {
                Material made = TintOf(Had[i], tone);
                // The array is copied only when a material actually changes. A renderer with
                // nothing to tint is never reassigned.
                if (made == Had[i]) { continue; }
                if (tinted is null) { tinted = Had.ToArray(); }
                tinted[i] = made;
            }
            Had.Clear();
            if (tinted is not null) { shown.sharedMaterials = tinted; }

            if (shown is TrailRenderer trail)
            {
                trail.startColor = tone;
                // A trail fades to clear at its end, while a line keeps the full tone along its
                // length.
                trail.endColor = new Color(tone.r, tone.g, tone.b, 0f);
            }
            else if (shown is LineRenderer line)
            {
                line.startColor = tone;
                line.endColor = tone;
            }
        }

        /// <summary>
        /// A copy of a material with its tint properties set to the tone, cached by material
        /// and tone, so every effect painted in the same tone shares one copy.
        /// </summary>
        private static Material TintOf(Material from, Color tone)
        {
            if (from == null) { return null; }
            // The key puts the instance id above 24 bits of tone, 8 bits per channel, with the
            // tone's alpha left out. A tone of (0.36, 0.72, 0.86) packs as 91, 183 and 219. Tones
            // within 1/255 of each other share one copy.
            long key = (((long)from.GetInstanceID()) << 24) ^ ((int)(tone.r * 255f) << 16 | (int)(tone.g * 255f) << 8 | (int)(tone.b * 255f));
            // A cached copy that has since been destroyed is made again and stored over the old
            // entry.
            if (TintedBy.TryGetValue(key, out Material made) && made != null) { return made; }
            bool any = false;
            for (int p = 0; p < Tints.Length; p++) { any |= from.HasProperty(Tints[p]); }
            // A material with none of the tint properties is returned as it is and not cached, so
            // it is checked again on every call.
            if (!any) { return from; }
            // Past the cap the material is left as it is, so the cache cannot be made to grow
            // without end by asking for a different tone often enough.
            if (TintedBy.Count >= MostTinted) { return from; }
            made = new Material(from);
            made.name = from.name + "_Megin";
            made.hideFlags = HideFlags.HideAndDontSave;
            for (int p = 0; p < Tints.Length; p++)
            {
                if (!made.HasProperty(Tints[p])) { continue; }
                Color keeps = made.GetColor(Tints[p]);
                if (p == GlowTint)
                {
                    // Emission keeps its own strength and takes the tone's hue. An emission of (2,
                    // 1, 0) scales the tone by 2.
                    float light = Mathf.Max(keeps.r, Mathf.Max(keeps.g, keeps.b));
                    made.SetColor(Tints[p], new Color(tone.r * light, tone.g * light, tone.b * light, keeps.a));
                }
                else
                {
                    made.SetColor(Tints[p], new Color(tone.r, tone.g, tone.b, keeps.a));
                }
            }
            TintedBy[key] = made;
            return made;
        }
    }
}
