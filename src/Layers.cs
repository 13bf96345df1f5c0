/*
 * Builds procedural textures into shared sprite materials and uses them to spawn short-lived Unity
 * particle systems for impacts, casts and projectiles. Each public effect checks a live-object
 * budget first, builds one emitter GameObject per layer, configures its particle modules and plays
 * it with a scheduled Destroy. Every emitter is recorded in one static list, which the budget
 * check prunes of destroyed entries. Impact combines several layers and drops its optional ones
 * while a call-rate counter reports crowding. The detail level read from MeginFx trims optional
 * layers and particle counts.
 */
using System.Collections;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace MidgardPlus.Lodge
{
    /// <summary>Layered world VFX with a hard live cap: materials are shared,
    /// particle objects auto-clean, and area effects step down when crowded.</summary>
    internal static class Layers
    {
        /// <summary>
        /// Upper bound for MeginLamp.Alive; Lamp refuses to create a light once the counter reaches
        /// this value.
        /// </summary>
        private const int MostLamps = 3;   // simultaneous static relight lamps
        /// <summary>
        /// Upper bound on emitter GameObjects still alive in Made; Room compares the pruned count
        /// plus the request against it.
        /// </summary>
        private const int MostAlive = 60;  // selective live emitters
        /// <summary>
        /// Shared 0.2 constant used as a ground offset, a hemisphere radius, a clamp floor, a
        /// colour blend amount and a curve tangent.
        /// </summary>
        private const float Lift = 0.2f;

        /// <summary>
        /// Lazily built shared materials; each is created on first access and reused by every
        /// emitter using that look.
        /// </summary>
        private static Material _beam, _disc, _band, _dot, _glyph;

        /// <summary>
        /// True only at the light detail level, where optional layers are skipped and particle
        /// budgets halved.
        /// </summary>
        private static bool Least => MeginFx.Level == MeginFx.LevelLight;
        private static bool Full => MeginFx.Level == MeginFx.LevelFull;

        /// <summary>
        /// Returns the cached material or builds and caches it; if Make returns null the field
        /// stays null and the next access tries again.
        /// </summary>
        internal static Material Beam => _beam != null ? _beam : _beam = Make(BeamTexture(), "MPL_Beam");

        /// <summary>
        /// Soft falloff disc in a 64-pixel texture, shared by ground glows, flashes and projectile
        /// head glows.
        /// </summary>
        private static Material DiscMat => _disc != null ? _disc : _disc = Make(Radial(64, Soft), "MPL_Disc");
        private static Material BandMat => _band != null ? _band : _band = Make(Radial(96, Shockwave), "MPL_Band");
        private static Material DotMat => _dot != null ? _dot : _dot = Make(Radial(16, Dot), "MPL_Dot");
        private static Material GlyphMat => _glyph != null ? _glyph : _glyph = Make(GlyphTexture(128), "MPL_Glyph");

        /// <summary>
        /// Wraps a generated texture in a Sprites/Default material; returns null when the shader or
        /// texture is missing, and every emitter then skips itself.
        /// </summary>
        private static Material Make(Texture2D texture, string name)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader == null || texture == null) return null;
            var material = new Material(shader);
            material.name = name;
            // HideAndDontSave keeps the material out of the hierarchy and from being unloaded with
            // scenes, so the cached reference survives scene changes.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.mainTexture = texture;
            return material;
        }

        /// <summary>
        /// Builds a 4x32 strip with an opaque centre band that fades toward both long edges; the
        /// horizontal axis is constant.
        /// </summary>
        private static Texture2D BeamTexture()
        {
            var texture = new Texture2D(4, 32, TextureFormat.RGBA32, false);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            for (var y = 0; y < 32; y++)
            {
                // Distance from the strip's centre line, 0 in the middle and near 1 at the edges;
                // y=16 gives 0.03125, y=0 gives 0.96875.
                var across = Mathf.Abs((y + 0.5f) / 32f * 2f - 1f);
                // Hard core covering the middle 35% of each half; at y=16 core is about 0.911, at
                // y=0 it clamps to 0.
                var core = Mathf.Clamp01(1f - across / 0.35f);
                // Alpha mixes a curved falloff with the core: about 0.94 at y=16 and about 0.003
                // at y=0.
                var whiten = Mathf.Clamp01(Mathf.Pow(Mathf.Clamp01(1f - across), 1.6f) * 0.75f + core * 0.25f);
                // Colour dims from 1 in the core to 0.82 at the edges, so the centre reads whiter
                // than the fringe.
                var level = Mathf.Lerp(0.82f, 1f, core);
                for (var x = 0; x < 4; x++)
                    texture.SetPixel(x, y, new Color(level, level, level, whiten));
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Quadratic falloff of distance from the centre (0 at the centre, 1 at the edge); Dot uses
        /// a cube for a tighter point.
        /// </summary>
        private static float Soft(float d) { var k = Mathf.Clamp01(1f - d); return k * k; }
        private static float Dot(float d) { var k = Mathf.Clamp01(1f - d); return k * k * k; }

        /// <summary>Transient ring wave: travels to the edge, then fades fast.</summary>
        private static float Shockwave(float d)
        {
            // Anything at or beyond the unit circle is fully transparent, which keeps texture
            // corners empty.
            if (d >= 1f) return 0f;
            // Gaussian crest centred at d=0.8 with width 0.1; at d=0.8 the ridge is 1, at d=0.4 it
            // is practically 0.
            var crest = (d - 0.8f) / 0.1f;
            var ridge = Mathf.Exp(-crest * crest);                                   // soft leading crest
            // Faint wake that rises smoothly to 0.22 just inside the crest; at d=0.4 it is 0.11.
            var afterglow = d < 0.8f ? 0.22f * Mathf.SmoothStep(0f, 1f, d / 0.8f) : 0f; // wake behind it
            // Linear cut over the last tenth of the radius; at d=0.95 the ridge of about 0.105 is
            // halved to about 0.053.
            var edge = d > 0.9f ? Mathf.Clamp01((1f - d) / 0.1f) : 1f;
            return Mathf.Clamp01(Mathf.Max(ridge, afterglow) * edge);
        }

        /// <summary>
        /// Fills a square mipmapped texture with white whose alpha is the shade function of
        /// normalised distance from the centre.
        /// </summary>
        private static Texture2D Radial(int size, Shade shade)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    // Maps pixel centres into -1..1; for size 64, x=0 becomes about -0.984, so the
                    // shade reaches 1 only near the edge midpoints.
                    var fx = (x + 0.5f) / size * 2f - 1f;
                    var fy = (y + 0.5f) / size * 2f - 1f;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, shade(Mathf.Sqrt(fx * fx + fy * fy))));
                }
            texture.Apply();
            return texture;
        }

        /// <summary>Astral ring: a double border, spokes between the rings and
        /// slanted runic strokes.</summary>
        private static Texture2D GlyphTexture(int size)
        {
            // Same centred -1..1 pixel mapping as Radial, with a ring pattern built from several
            // Gaussian lines.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, true);
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (var y = 0; y < size; y++)
                for (var x = 0; x < size; x++)
                {
                    var fx = (x + 0.5f) / size * 2f - 1f;
                    var fy = (y + 0.5f) / size * 2f - 1f;
                    var r = Mathf.Sqrt(fx * fx + fy * fy);
                    // Atan2 gives -PI..PI; dividing by 2PI and adding 0.5 turns it into a 0..1
                    // fraction of a full turn.
                    var angle = Mathf.Atan2(fy, fx) / (Mathf.PI * 2f) + 0.5f; // 0..1 around

                    // outer + inner border rings
                    var ring = Line(r, 0.93f, 0.025f) + Line(r, 0.72f, 0.018f) * 0.8f;
                    // spokes from the inner ring to the outer border
                    var sector = angle * 24f;
                    // Position inside the current sector, 0..1, where 0.5 is its middle line.
                    var inSector = sector - Mathf.Floor(sector);
                    // Sectors cycle through three kinds: 0 is a plain spoke, 1 adds a slanted
                    // stroke, 2 splits into a short spoke and an opposite slant.
                    var unit = Mathf.FloorToInt(sector) % 3;
                    if (r > 0.74f && r < 0.91f)
                    {
                        // Straight spoke along the sector's middle, limited to the band between
                        // the inner and outer borders.
                        var spoke = Line(inSector, 0.5f, 0.06f);
                        // Slanted stroke whose centre moves with radius: 0.5 at r=0.825 and about
                        // 0.687 at r=0.91.
                        if (unit == 1) spoke = Mathf.Max(spoke, Line(inSector, 0.5f + (r - 0.825f) * 2.2f, 0.06f));
                        else if (unit == 2)
                            spoke = Mathf.Max(spoke * (r < 0.84f ? 1f : 0f),
                                              Line(inSector, 0.5f - (r - 0.825f) * 2.2f, 0.06f) * (r > 0.8f ? 1f : 0f));
                        // Spokes are dimmed to 0.85 and merged with Max so they never brighten the
                        // border rings.
                        ring = Mathf.Max(ring, spoke * 0.85f);
                    }

                    // a faint fill inside the inner ring
                    ring = Mathf.Max(ring, r < 0.7f ? 0.1f * (r / 0.7f) : 0f);

                    // Everything beyond the unit circle is cleared, so only the disc is drawn.
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r > 1f ? 0f : ring)));
                }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Gaussian line profile: 1 at the centre, about 0.37 at one half-width away, near 0 beyond
        /// about three half-widths.
        /// </summary>
        private static float Line(float v, float at, float half)
        {
            var k = (v - at) / half;
            return Mathf.Exp(-k * k);
        }

        /// <summary>
        /// Budget check shared by all emitters; prunes destroyed entries from Made, then returns
        /// true only if the request fits under MostAlive.
        /// </summary>
        private static bool Room(int want)
        {
            // Headless processes never spawn visuals, so every emitter effect stops here.
            if (Lodge.Headless) return false;
            // Iterates backward so RemoveAt does not shift entries yet to be checked; destroyed
            // Unity objects compare equal to null.
            for (var i = Made.Count - 1; i >= 0; i--)
                if (Made[i] == null) Made.RemoveAt(i);
            // With 59 alive and a request of 2 the sum is 61, so the call is refused.
            return Made.Count + want <= MostAlive;
        }

        // --------------------------------------------------------- crowd control

        /// <summary>Rate cap for area effects: more than four calls within
        /// 0.3 seconds count as crowded.</summary>
        private static bool Crowded()
        {
            // Restarts the window once 0.3 seconds have passed since it opened; the initial -10
            // ensures the first call opens a fresh window.
            if (Time.time - _busyAt > 0.3f) { _busyAt = Time.time; _busy = 0; }
            _busy++;
            // The first four calls in a window return false and the fifth and later return true,
            // until the window restarts.
            return _busy > 4;
        }

        /// <summary>
        /// Snaps a height to the terrain when the terrain is close, otherwise keeps the given
        /// height.
        /// </summary>
        internal static float Ground(Vector3 at, float within)
        {
            if (ZoneSystem.instance == null) return at.y;
            var y = ZoneSystem.instance.GetGroundHeight(at);
            // With within=3 and ground at 10, a point at 11.5 snaps to 10, while a point at 14
            // keeps 14 because it is airborne.
            return Mathf.Abs(y - at.y) < within ? y : at.y;
        }

        // ------------------------------------------------------------- emitters

        private static ParticleSystem Emitter(string name, Vector3 at, Transform under, Material material,
            ParticleSystemRenderMode mode, float most, float life)
        {
            // Materials can be null when the shader is unavailable; callers check for a null
            // emitter and stop.
            if (material == null) return null;
            var go = new GameObject(name);
            // Parenting with worldPositionStays false and then setting position places the object
            // at the world point under the parent.
            if (under != null) { go.transform.SetParent(under, false); go.transform.position = at; }
            else go.transform.position = at;

            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its main module is edited, since Unity
            // rejects changing duration while a system plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = Mathf.Max(0.05f, life);
            // World simulation by default, so particles stay where they spawned when a parent
            // moves; Glyph and projectile heads override this.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;
            var emission = ps.emission;
            emission.enabled = true;
            // Continuous emission is off; each effect adds its own bursts or rate.
            emission.rateOverTime = 0f;
            var shape = ps.shape;
            // Shape starts disabled so single-particle effects spawn exactly at the emitter;
            // spreading effects enable it again.
            shape.enabled = false;

            var render = go.GetComponent<ParticleSystemRenderer>();
            // sharedMaterial reuses the cached material rather than creating a per-renderer copy.
            render.sharedMaterial = material;
            render.renderMode = mode;
            render.shadowCastingMode = ShadowCastingMode.Off;
            render.receiveShadows = false;
            // The caller's cap on on-screen particle size, as a fraction of the viewport.
            render.maxParticleSize = most;
            // Registered before returning so Room counts it until Unity destroys it.
            Made.Add(go);
            return ps;
        }

        /// <summary>
        /// Alpha over lifetime: fade in until inAt (or start opaque when inAt is 0), hold full
        /// alpha, ease to peak, then reach 0 at death.
        /// </summary>
        private static void Fade(ParticleSystem ps, float inAt, float peak)
        {
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // With inAt=0 the keys are 1 at 0, 1 at 0.01, peak at 0.35 and 0 at 1; with inAt=0.15
            // they are 0, 1 at 0.15, peak at 0.5 and 0 at 1.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(inAt > 0f ? 0f : 1f, 0f),
                    new GradientAlphaKey(1f, Mathf.Max(0.01f, inAt)),
                    new GradientAlphaKey(peak, Mathf.Clamp(inAt + 0.35f, 0.3f, 0.8f)),
                    new GradientAlphaKey(0f, 1f),
                });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        /// <summary>
        /// Size over lifetime scales from the starting fraction up to full size; startSize remains
        /// the absolute size.
        /// </summary>
        private static void Grow(ParticleSystem ps, float from)
        {
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            // A steep out-tangent at the start makes the growth quick at first and then slow as it
            // nears full size.
            var curve = new AnimationCurve(
                new Keyframe(0f, from, 0f, 2.4f),
                new Keyframe(1f, 1f, Lift, 0f));
            grow.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }

        /// <summary>
        /// Starts playback without touching children and schedules the object's destruction.
        /// </summary>
        private static void Go(ParticleSystem ps, float life)
        {
            ps.Play(false);
            // The extra 0.25 seconds lets the last particles finish fading before the object is
            // removed.
            Object.Destroy(ps.gameObject, life + 0.25f);
        }

        /// <summary>
        /// Keeps the RGB and scales the alpha by the colour's lightest shared component: white at
        /// alpha 0.6 becomes 0.36, pure red stays 0.6.
        /// </summary>
        private static Color Tinted(Color tone, float alpha)
        {
            // Lighter colours get a lower alpha so they do not wash out.
            var depth = Mathf.Min(tone.r, Mathf.Min(tone.g, tone.b));
            return new Color(tone.r, tone.g, tone.b, Mathf.Clamp01(alpha * (1f - 0.4f * depth)));
        }

        /// <summary>The colour lifted toward white while keeping its alpha.</summary>
        internal static Color Lighter(Color tone, float by)
        {
            // With by=0.45, red (1,0,0) becomes about (1,0.45,0.45), and the original alpha is
            // restored.
            var warm = Color.Lerp(tone, Color.white, by);
            warm.a = tone.a;
            return warm;
        }

        // ------------------------------------------------------ composite effects

        /// <summary>Expanding shockwave ring lying on the ground.</summary>
        internal static void Shock(Vector3 at, Color tone, float radius, float life, float alpha)
        {
            // Radii of 0.05 or less are skipped along with over-budget requests.
            if (!Room(1) || radius <= 0.05f) return;
            // Lifts the ring just above the ground (within 3 units) so it does not clip into the
            // terrain.
            var ground = new Vector3(at.x, Ground(at, 3f) + Lift, at.z);
            var ps = Emitter("MPL_Shock", ground, null, BandMat, ParticleSystemRenderMode.HorizontalBillboard, 4f, life);
            if (ps == null) return;
            var main = ps.main;
            main.startLifetime = life;
            main.startSize = radius * 2f;
            main.startColor = Tinted(tone, alpha);
            main.maxParticles = 1;
            // A single particle at time 0 is the whole effect; maxParticles 1 matches it.
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            // Starts at 12% of full size, so the ring visibly expands outward during its life.
            Grow(ps, 0.12f);
            // No fade-in: the ring appears at full alpha and then fades from 0.7 toward 0.
            Fade(ps, 0f, 0.7f);
            Go(ps, life);
        }

        /// <summary>Soft filled glow disc on the ground that grows and fades.</summary>
        internal static void Disc(Vector3 at, Color tone, float radius, float life, float alpha)
        {
            // Same guard and ground placement as Shock, set slightly lower so the disc draws under
            // the ring.
            if (!Room(1) || radius <= 0.05f) return;
            var ground = new Vector3(at.x, Ground(at, 3f) + Lift * 0.8f, at.z);
            var ps = Emitter("MPL_Glow", ground, null, DiscMat, ParticleSystemRenderMode.HorizontalBillboard, 4f, life);
            if (ps == null) return;
            var main = ps.main;
            main.startLifetime = life;
            main.startSize = radius * 2f;
            main.startColor = Tinted(tone, alpha);
            main.maxParticles = 1;
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            Grow(ps, 0.45f);
            // Short fade-in over the first 8% of life so the glow swells in rather than popping.
            Fade(ps, 0.08f, 0.6f);
            Go(ps, life);
        }

        /// <summary>Slowly turning floor glyph under a caster's feet. With a follow
        /// target it moves along with it; otherwise it stays where it was placed.</summary>
        internal static void Glyph(Vector3 at, Color tone, float radius, float seconds, float alpha,
            Transform follow = null)
        {
            // Glyphs share the one-object budget check and the minimum-radius cutoff.
            if (!Room(1) || radius <= 0.05f) return;
            // Lifetime is held to 0.6..60 seconds; the pulse timing below depends on this range.
            var life = Mathf.Clamp(seconds, 0.6f, 60f);
            var ground = new Vector3(at.x, Ground(at, 3f) + Lift * 0.9f, at.z);
            var ps = Emitter("MPL_Glyph", ground, follow, GlyphMat, ParticleSystemRenderMode.HorizontalBillboard, 4f, life);
            if (ps == null) return;
            var main = ps.main;
            // With a follow target the particle simulates in the parent's local space so it moves
            // with it; without one it stays in world space.
            main.simulationSpace = follow != null ? ParticleSystemSimulationSpace.Local
                                                  : ParticleSystemSimulationSpace.World;
            main.startLifetime = life;
            main.startSize = radius * 2f;
            main.startColor = Tinted(tone, alpha);
            // Random start angle in radians so repeated glyphs do not line up.
            main.startRotation = Random.Range(0f, Mathf.PI * 2f);
            main.maxParticles = 1;
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            var spin = ps.rotationOverLifetime;
            spin.enabled = true;
            // Constant angular velocity of 0.25 radians per second around the view axis gives the
            // slow turn.
            spin.z = new ParticleSystem.MinMaxCurve(0.25f);
            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var pulse = new Gradient();
            // Fade-in takes about 0.35 seconds of real time: for life 2 the fraction is 0.175, for
            // life 60 it clamps to 0.02, for life 0.6 to 0.3.
            var rise = Mathf.Clamp(0.35f / life, 0.02f, 0.3f);
            // Fade-out starts about 0.6 seconds before the end: life 2 gives 0.7, life 60 clamps
            // to 0.97, life 0.6 clamps to 0.5.
            var decay = Mathf.Clamp(1f - 0.6f / life, 0.5f, 0.97f);
            pulse.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, rise),   // drawn in
                    new GradientAlphaKey(0.85f, decay),
                    new GradientAlphaKey(0f, 1f),     // faded out
                });
            fade.color = new ParticleSystem.MinMaxGradient(pulse);
            var swell = ps.sizeOverLifetime;
            swell.enabled = true;
            // Size grows from 70% to full while it fades in, using the same rise fraction, then
            // stays at full size.
            swell.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.7f, 0f, 0f), new Keyframe(rise, 1f, 0f, 0f), new Keyframe(1f, 1f)));
            Go(ps, life);
        }

        /// <summary>Bright flash with a smaller, lighter core.</summary>
        internal static void Flash(Vector3 at, Color tone, float size, float life)
        {
            // Requests room for two objects, the flash and its core.
            if (!Room(2) || size <= 0.05f) return;
            // Full detail draws the outer flash a little more opaque.
            var strength = Full ? 0.44f : 0.34f;
            var ps = Emitter("MPL_Flash", at, null, DiscMat, ParticleSystemRenderMode.Billboard, Lift, life);
            if (ps == null) return;
            var main = ps.main;
            main.startLifetime = life;
            main.startSize = size;
            main.startColor = Tinted(tone, strength);
            main.maxParticles = 1;
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            Grow(ps, 0.4f);
            Fade(ps, 0f, 0.45f);
            Go(ps, life);
            // At the light detail level only the outer flash is drawn.
            if (Least) return;
            // Second, smaller and brighter - gives the flash a core.
            var core = Emitter("MPL_Core", at, null, DiscMat, ParticleSystemRenderMode.Billboard, 0.1f, life * 0.7f);
            if (core == null) return;
            var content = core.main;
            content.startLifetime = life * 0.7f;
            content.startSize = size * 0.38f;
            content.startColor = Tinted(Lighter(tone, 0.45f), strength + 0.15f);
            content.maxParticles = 1;
            core.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
            Fade(core, 0f, 0.4f);
            Go(core, life * 0.7f);
        }

        /// <summary>Drifting motes. With a positive <paramref name="seconds"/> they emit
        /// continuously and go with <paramref name="follow"/>, capped by emission rate
        /// instead of a burst count. Without it they are a fire-and-forget burst.</summary>
        internal static ParticleSystem Motes(Vector3 at, Color tone, float radius, int count, float rise,
            float seconds = 0f, Transform follow = null)
        {
            // Returns the emitter so callers can keep a handle to sustained motes; null when
            // refused or when count is not positive.
            if (!Room(1) || count <= 0) return null;
            // Seconds of 0.05 or less mean a one-shot burst.
            var sustaining = seconds > 0.05f;
            // Sustained motes run 0.3..60 seconds; a burst uses a 0.3 second duration.
            var life = sustaining ? Mathf.Clamp(seconds, 0.3f, 60f) : 0.3f;
            var ps = Emitter("MPL_Motes", at, follow, DotMat, ParticleSystemRenderMode.Billboard, 0.05f, life);
            if (ps == null) return null;
            // Light detail halves the count but keeps at least one: count 9 gives 4.
            var budget = Least ? Mathf.Max(1, count / 2) : count;
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.13f);
            main.startColor = new ParticleSystem.MinMaxGradient(Tinted(tone, 0.9f), Tinted(Lighter(tone, 0.4f), 0.95f));
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
            // Sustained systems cap live particles at twice the budget with a floor of 8; a burst
            // caps at the burst size.
            main.maxParticles = sustaining ? Mathf.Max(8, budget * 2) : budget;
            var emission = ps.emission;
            // Budget 9 emits 7.5 particles per second; with lifetimes of 0.8..1.6 seconds the live
            // count stays under the cap.
            if (sustaining) emission.rateOverTime = budget / 1.2f;
            else emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)budget) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // Radius is floored at 0.05 so the circle shape is never degenerate.
            shape.radius = Mathf.Max(0.05f, radius);
            shape.radiusThickness = 1f;
            // Rotating the circle by -90 degrees around X lays it flat on the ground plane.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var drift = ps.velocityOverLifetime;
            drift.enabled = true;
            drift.space = ParticleSystemSimulationSpace.World;
            drift.x = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            // Upward drift ranges from 60% to 100% of the rise argument.
            drift.y = new ParticleSystem.MinMaxCurve(rise * 0.6f, rise);
            drift.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            Fade(ps, 0.15f, 0.8f);
            var grow = ps.sizeOverLifetime;
            grow.enabled = true;
            grow.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.3f, 1f), new Keyframe(1f, Lift)));
            ps.Play(false);
            // Sustained ones live as long as the channel needs, then wind down.
            Object.Destroy(ps.gameObject, life + 1.9f);
            return ps;
        }

        /// <summary>Motes flowing into the caster's hand while a channel builds.</summary>
        internal static void Gather(Transform hand, Vector3 at, Color tone, float radius, float seconds)
        {
            // One-object budget; the emitter is parented to the hand so it moves with it.
            if (!Room(1)) return;
            // Gathering lasts 0.3..3 seconds.
            var life = Mathf.Clamp(seconds, 0.3f, 3f);
            var ps = Emitter("MPL_Gather", at, hand, DotMat, ParticleSystemRenderMode.Billboard, 0.04f, life);
            if (ps == null) return;
            // They spawn scattered over `radius` and arrive at the hand by it, so every
            // mote covers the same distance.
            var travel = 0.45f;
            var main = ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = travel;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.085f);
            main.startColor = new ParticleSystem.MinMaxGradient(Tinted(tone, 0.8f), Tinted(Lighter(tone, 0.5f), 0.9f));
            // Negative speed aims each particle back toward the sphere's centre; radius 1 gives
            // about -2.22 units per second, covering the radius in 0.45 seconds.
            main.startSpeed = -radius / travel;
            // Light detail halves both the cap and the rate; 22 per second for 0.45 seconds keeps
            // about 10 live, below the cap of 20.
            main.maxParticles = Least ? 10 : 20;
            var emission = ps.emission;
            emission.rateOverTime = Least ? 10f : 22f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = radius;
            shape.radiusThickness = 0f; // surface only, aimed back at the centre
            Fade(ps, 0.3f, 1f);
            // The object outlives emission by one travel time so the last motes arrive before
            // removal.
            Go(ps, life + travel);
        }

        /// <summary>Burst of sparks flung outward from an impact.</summary>
        internal static void Sparks(Vector3 at, Color tone, int count, float speed)
        {
            // Skipped over budget or when count is not positive.
            if (!Room(1) || count <= 0) return;
            var ps = Emitter("MPL_Burst", at, null, DotMat, ParticleSystemRenderMode.Stretch, 0.05f, 0.6f);
            if (ps == null) return;
            // Light detail halves the count with a floor of 3: count 10 gives 5.
            var budget = Least ? Mathf.Max(3, count / 2) : count;
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            main.startColor = new ParticleSystem.MinMaxGradient(Tinted(Lighter(tone, 0.3f), 0.9f), Tinted(tone, 0.8f));
            main.gravityModifier = 0.5f;
            main.maxParticles = budget;
            // Burst count is cast to short; the single burst emits the whole budget at once.
            ps.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)budget) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            // A small hemisphere rotated to point up flings sparks upward and outward from the
            // impact.
            shape.radius = Lift;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            var render = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched billboards lengthen with speed, so faster sparks draw as longer streaks.
            render.velocityScale = 0.06f;
            render.lengthScale = 1.5f;
            Fade(ps, 0f, 0.8f);
            Go(ps, 0.6f);
        }

        // ------------------------------------------------- projectile layers

        /// <summary>Head glow and a dot wake on a projectile.</summary>
        internal static void Head(Transform shot, Color tone, float size)
        {
            // Reserves two objects for the head glow and the wake; a missing shot skips both.
            if (shot == null || !Room(2)) return;
            var glow = Emitter("MPL_Head", shot.position, shot, DiscMat, ParticleSystemRenderMode.Billboard, 0.12f, 20f);
            if (glow != null)
            {
                var main = glow.main;
                // Local simulation keeps the single glow particle fixed on the projectile while it
                // moves.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = 20f;
                main.startSize = size;
                main.startColor = Tinted(Lighter(tone, 0.25f), 0.55f);
                main.maxParticles = 1;
                glow.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
                // A 20-second lifetime and destruction time; Drop cuts the wake short when the
                // projectile ends, and the glow goes with the projectile.
                Go(glow, 20f);
            }
            // The light detail level stops after the glow and does not build the wake.
            if (Least) return;
            var wake = Emitter("MPL_Wake", shot.position, shot, DotMat, ParticleSystemRenderMode.Billboard, 0.04f, 20f);
            if (wake == null) return;
            var content = wake.main;
            // The wake loops so it keeps emitting for as long as the projectile lives.
            content.loop = true;
            content.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.75f);
            content.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
            content.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.6f);
            content.startColor = new ParticleSystem.MinMaxGradient(Tinted(tone, 0.85f), Tinted(Lighter(tone, 0.4f), 0.9f));
            content.maxParticles = 40;
            var emission = wake.emission;
            // Emission follows distance moved, so a fast projectile leaves a trail and a still one
            // leaves nothing; world simulation keeps the dots behind.
            emission.rateOverDistance = 3.5f; // leaves a trail as it flies
            var shape = wake.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.12f;
            Fade(wake, 0f, 0.7f);
            Go(wake, 20f);
        }

        /// <summary>Star variant: a steadier bright core plus a dot wake.</summary>
        internal static void Star(Transform shot, Color tone, float size)
        {
            // Head adds the base glow and wake and does its own budget check; the lines below add
            // the star core and a larger wake.
            Head(shot, tone, size);
            // A second two-object check covers the extra core and wake, which light detail skips.
            if (shot == null || Least || !Room(2)) return;
            var core = Emitter("MPL_StarCore", shot.position, shot, DiscMat, ParticleSystemRenderMode.Billboard, 0.06f, 20f);
            if (core != null)
            {
                var main = core.main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = 20f;
                main.startSize = size * 0.4f;
                main.startColor = Tinted(Lighter(tone, 0.5f), 0.6f);
                main.maxParticles = 1;
                core.emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
                Go(core, 20f);
            }
            var wake = Emitter("MPL_StarWake", shot.position, shot, DotMat, ParticleSystemRenderMode.Billboard, 0.05f, 20f);
            if (wake == null) return;
            var content = wake.main;
            content.loop = true;
            content.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            content.startSize = new ParticleSystem.MinMaxCurve(0.07f, 0.16f);
            content.startSpeed = new ParticleSystem.MinMaxCurve(Lift, 0.8f);
            content.startColor = new ParticleSystem.MinMaxGradient(Tinted(tone, 0.8f), Tinted(Lighter(tone, 0.35f), 0.85f));
            content.maxParticles = 70;
            var emission = wake.emission;
            emission.rateOverDistance = 4f;
            var shape = wake.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The spawn sphere scales with projectile size, 0.2 of it.
            shape.radius = size * Lift;
            Fade(wake, 0f, 0.65f);
            Go(wake, 20f);
        }

        /// <summary>Detach projectile effect children so they fade out on their own.</summary>
        internal static void Drop(Transform shot)
        {
            // Does nothing on a null transform; otherwise the projectile itself is destroyed at
            // the end.
            if (shot == null) return;
            for (var i = shot.childCount - 1; i >= 0; i--)
            {
                var child = shot.GetChild(i);
                var ps = child.GetComponent<ParticleSystem>();
                if (ps == null) continue;
                // Only world-space children are detached; local-space ones such as the head glow
                // are destroyed with the projectile.
                if (ps.main.simulationSpace != ParticleSystemSimulationSpace.World) continue;
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                // worldPositionStays true keeps the particles where they are, and the stopped
                // emitter lets existing particles die out for 1.3 seconds.
                child.SetParent(null, true);
                Object.Destroy(child.gameObject, 1.3f);
            }
            // Children reparented above are no longer under the shot, so they survive this
            // destroy.
            Object.Destroy(shot.gameObject);
        }

        // -------------------------------------------------- area aggregation

        /// <summary>Short-lived point light for a cast action; a counter caps how
        /// many exist at once.</summary>
        internal static void Lamp(Vector3 at, Color tone, float power, float range, float life)
        {
            // No lamps at the light detail level, in headless runs, or when MostLamps are already
            // counted alive.
            if (Least || Lodge.Headless || MeginLamp.Alive >= MostLamps) return;
            var go = new GameObject("MPL_Lamp");
            go.transform.position = at;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.color = Lighter(tone, 0.15f);
            light.range = Mathf.Clamp(range, 1f, Full ? 6f : 4.5f);
            // Starts at zero intensity; the MeginLamp component is handed Peak and Life below.
            light.intensity = 0f;
            var relight = go.AddComponent<MeginLamp>();
            // The shared counter is raised when the component is attached, so the cap check above
            // sees this lamp.
            MeginLamp.Alive++;
            relight.Lamp = light;
            // Peak is capped by detail level and scaled by Eye; power 1 at full detail near the
            // camera (Eye 0.675) gives 0.675.
            relight.Peak = Mathf.Clamp(power, 0f, Full ? 1.2f : 0.7f) * Eye(at);
            relight.Life = Mathf.Clamp(life, Lift, 3f);
        }

        /// <summary>Dims a lamp that sits close to the camera.</summary>
        private static float Eye(Vector3 at)
        {
            // A zero-length segment, so Near returns the camera distance falloff for this single
            // point.
            return Near(at, at, 3f);
        }

        /// <summary>Falloff for a segment near the camera: 0.35 at the camera,
        /// full at <paramref name="reach"/> or beyond.</summary>
        internal static float Near(Vector3 from, Vector3 to, float reach)
        {
            var camera = Utils.GetMainCamera();
            if (camera == null) return 1f;
            var cam = camera.transform.position;
            var dir = to - from;
            // Projects the camera onto the from-to segment and clamps the parameter to 0..1; a
            // degenerate segment uses its start point.
            var t = dir.sqrMagnitude > 0.0001f ? Mathf.Clamp01(Vector3.Dot(cam - from, dir) / dir.sqrMagnitude) : 0f;
            var gap = Vector3.Distance(cam, from + dir * t);
            // With reach 3, a gap of 1.5 gives lerp(0.35,1,0.5) = 0.675; gaps of 3 or more return
            // 1, and with no camera it returns 1.
            return gap < reach ? Mathf.Lerp(0.35f, 1f, gap / reach) : 1f;
        }

        /// <summary>Full impact layer set: shock and sparks always; flash, glow disc,
        /// motes, echo and lamp only while not crowded. Callers summing one effect
        /// over several entities pass lamp:false and take the shared lamp once.</summary>
        internal static void Impact(Vector3 at, Color tone, float radius, float power = 1f, bool lamp = true)
        {
            // Headless runs draw nothing, and the crowd counter is not advanced either.
            if (Lodge.Headless) return;
            // Radius is held to 0.6..9; the lerps below treat radius/9 as a 0..1 scale.
            radius = Mathf.Clamp(radius, 0.6f, 9f);
            // Called on every impact, so each one counts toward the crowd window even if it ends
            // up drawing only shock and sparks.
            var crowded = Crowded();
            // The ground search uses a 2.5-unit window; outside it floor.y stays at the impact
            // height.
            var floor = new Vector3(at.x, Ground(at, 2.5f), at.z); // on a slope every effect sits on its own ground
            // Low means within 2.2 units above its ground; only then do ground-hugging layers go
            // on the floor.
            var low = at.y - floor.y < 2.2f;
            Shock(low ? floor : at, tone, radius,
                Mathf.Lerp(0.45f, 0.8f, radius / 9f), Least ? 0.45f : 0.6f);
            // Radius 4.5 and power 1 give 27 sparks at up to speed 9; the count is held to 10..30
            // before the power scale.
            Sparks(at + Vector3.up * Lift, tone, Mathf.RoundToInt(Mathf.Clamp(radius * 6f, 10f, 30f) * Mathf.Clamp(power, 0.5f, 1.3f)),
                Mathf.Clamp(radius * 2.2f, 3f, 9f));
            // Under crowd density only shock and sparks stand.
            if (crowded) return;
            // Radius 4.5 gives a flash size of 4.05, raised 0.4 units and lightened by 0.2.
            Flash(at + Vector3.up * 0.4f, Lighter(tone, Lift),
                Mathf.Clamp(radius * 0.9f, 1f, 4.5f), 0.32f);
            if (Least) return;
            // A flat disc on a slope floats over the hollow or buries in the rise:
            // anchor it to this impact's own ground and skip it when the impact is off it.
            if (low)
            {
                // Radius 4.5 gives a disc radius of about 3.83 and a lifetime of 1.0, plus 18
                // motes in a burst.
                Disc(floor, tone, radius * 0.85f,
                    Mathf.Lerp(0.7f, 1.3f, radius / 9f), 0.3f);
                Motes(floor + Vector3.up * 0.1f, tone, radius * 0.55f,
                    Mathf.RoundToInt(Mathf.Clamp(radius * 4f, 8f, 26f)), 1.4f, 0f);
            }
            // Impacts of radius 2.5 or more add a delayed second ring through a coroutine.
            if (radius >= 2.5f) MidgardApi.Run(Echo(low ? floor : at, tone, radius));
            // Callers that aggregate several impacts pass lamp false here and add one lamp
            // themselves.
            if (!lamp) return;
            // Radius 4.5, power 1: power 0.96, range 7.3 (later clamped to 6 or 4.5), life 0.8.
            Lamp(at + Vector3.up * 0.8f, tone,
                Mathf.Clamp(0.6f + radius * 0.08f, 0.6f, 1.2f) * Mathf.Clamp(power, 0.5f, 1.2f),
                radius * 1.4f + 1f, Mathf.Lerp(0.5f, 1.1f, radius / 9f));
        }

        private static IEnumerator Echo(Vector3 at, Color tone, float radius)
        {
            // The 0.14 second delay puts the echo ring just after the main shock.
            yield return new WaitForSeconds(0.14f);
            Shock(at, Lighter(tone, 0.25f), radius * 0.62f, 0.7f, 0.4f);
        }

        // -------------------------------------------------------------- state

        private static readonly List<GameObject> Made = new List<GameObject>(64);
        // Crowd-control timer that rate-limits composite caller effects (Impact).
        private static float _busyAt = -10f;
        /// <summary>
        /// Number of Crowded calls in the current 0.3 second window.
        /// </summary>
        private static int _busy;

        /// <summary>
        /// Maps normalised distance from a texture's centre (0 at the centre, 1 at the edge
        /// midpoints) to alpha for Radial.
        /// </summary>
        private delegate float Shade(float d);
    }
}
