/*
 * Builds the visual side of the forms: one-shot effects chosen by a kind name, pale tinted
 * material copies, a glow, a still body double, a floating rune and a flying raven. Play sends a
 * kind through Shown, which mixes MeginFx, Spectacle, Layers and PowerFx calls; their particle and
 * light budget comes from Calm and the current MeginFx level. Spectral and Ghost share one static
 * cache of tinted materials, which Bake and RavenFlight both use and which Forget frees. RuneMark
 * and RavenFlight move every frame and destroy their own objects when their time ends, and
 * BakedKeeper frees the meshes that Bake creates.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// How the forms look. Effects are scaled by the effect level, and any
    /// error while showing them is only logged.
    /// </summary>
    internal static class FormLooks
    {
        /// <summary>
        /// Kind names accepted by Play and matched by the switch in Shown; Fade is also passed
        /// straight to MeginFx.Show as the effect name, while the other kinds map to different
        /// effect names.
        /// </summary>
        internal const string Fade = "fade";
        internal const string Summon = "summon";
        internal const string Blink = "blink";
        internal const string Gate = "gate";
        internal const string Cross = "cross";
        internal const string Raven = "raven";
        internal const string Hall = "hall";
        internal const string Stash = "stash";
        internal const string Rune = "rune";
        internal const string Bite = "bite";
        internal const string Double = "double";

        /// <summary>
        /// True only at the lowest effect level; when neither Light nor Full holds, Calm and the
        /// other callers treat the level as the middle one.
        /// </summary>
        private static bool Light
        {
            get { return MeginFx.Level == MeginFx.LevelLight; }
        }

        private static bool Full
        {
            get { return MeginFx.Level == MeginFx.LevelFull; }
        }

        /// <summary>
        /// Lazily built cache behind Line; Forget does not destroy it, so it lives as long as the
        /// process.
        /// </summary>
        private static Material _line;

        /// <summary>
        /// Unlit line material for the rune, built from the built-in default
        /// shader so it never depends on an asset being present.
        /// </summary>
        internal static Material Line
        {
            get
            {
                // A null shader leaves _line unset, so the lookup is tried again on the next read
                // instead of caching a failure.
                if (_line == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader == null) { return null; }
                    _line = new Material(shader);
                    _line.hideFlags = HideFlags.HideAndDontSave;
                }
                return _line;
            }
        }

        private static FxStyle Calm(Color tone, int particles)
        {
            FxStyle s = new FxStyle();
            s.Tone = tone;
            // Particle budget per level, for example with 16 requested: light gives Max(4, 5) = 5,
            // full gives 16, and any other level gives 8; with 10 requested, light still gets the
            // floor of 4.
            s.Particles = Light ? Mathf.Max(4, particles / 3) : (Full ? particles : particles / 2);
            // Only the lowest level drops the point light.
            s.Lights = Light ? 0 : 1;
            s.LightPower = 0.45f;
            s.LightRange = 3f;
            return s;
        }

        /// <summary>Colourful, multi-layer look for a form.</summary>
        internal static void Play(string kind, Vector3 at, Vector3 dir, float size, Color tone)
        {
            // No visuals are built on a headless instance, so every kind is skipped there.
            if (Lodge.Headless) { return; }
            // Any exception is logged through Forms.Warn and swallowed, so a failing effect never
            // breaks the caller.
            try { Shown(kind, at, dir, size, tone); }
            catch (System.Exception ex) { Forms.Warn("looks", ex); }
        }

        private static void Shown(string kind, Vector3 at, Vector3 dir, float size, Color tone)
        {
            // LookRotation is only used when dir is longer than 0.1 units; a near-zero vector
            // would give no usable facing, so identity is used instead. Only Blink uses the
            // result.
            Quaternion look = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir) : Quaternion.identity;
            // An unknown kind matches no case and shows nothing.
            switch (kind)
            {
                case Fade:
                    MeginFx.Show(Fade, at, Quaternion.identity, 0.8f * size, 1.6f, 0, Calm(tone, 16));
                    Spectacle.Ring(at + Vector3.up * 0.1f, 1.2f, 0.2f, tone, 0.8f, 0.08f, 0f);
                    break;
                case Summon:
                    MeginFx.Show("gather", at, Quaternion.identity, 0.9f * size, 2f, 1, Calm(tone, 20));
                    Spectacle.Ring(at + Vector3.up * 0.1f, 0.3f, 2.4f * size, tone, 1.2f, 0.1f, 0.3f);
                    // The second, whiter ring is skipped at the lowest level.
                    if (!Light) { Spectacle.Ring(at + Vector3.up * 0.1f, 0.2f, 1.6f * size, Color.Lerp(tone, Color.white, 0.4f), 1f, 0.06f, 0.2f); }
                    Layers.Glyph(at, tone, 1.8f * size, 2f, 0.5f, null);
                    Layers.Impact(at, tone, 2.2f * size, 0.8f, true);
                    Layers.Motes(at, tone, 1.2f * size, 16, 1.6f, 0f, null);
                    break;
                case Blink:
                    MeginFx.Show("dash", at, look, 0.7f, 1.2f, 1, Calm(tone, 14));
                    Spectacle.Ring(at + Vector3.up * 0.1f, 0.2f, 1.6f, Bridge(tone, 0), 0.6f, 0.08f, 0f);
                    Layers.Impact(at, Bridge(tone, 0), 1.6f, 0.7f, true);
                    break;
                case Gate:
                    MeginFx.Show("ring", at, Quaternion.identity, 0.8f, 2.5f, 1, Calm(tone, 14));
                    // Two or four rings stacked 0.35 units apart, each taking the next Bridge
                    // colour band, so the bands sweep upward.
                    for (int i = 0; i < (Light ? 2 : 4); i++)
                    {
                        Spectacle.Ring(at + Vector3.up * (0.1f + i * 0.35f), 1.4f, 1.1f, Bridge(tone, i), 2.2f, 0.07f, 1.2f);
                    }
                    Layers.Glyph(at, tone, 1.6f, 3f, 0.5f, null);
                    Layers.Motes(at, Bridge(tone, 2), 1.1f, 14, 1.4f, 2.5f, null);
                    break;
                case Cross:
                    MeginFx.Show("column", at, Quaternion.identity, 0.9f, 2.5f, 1, Calm(tone, 20));
                    // Three or six vertical streaks rising from just above the ground; streak i
                    // reaches 6 + i units high and gets band i.
                    for (int i = 0; i < (Light ? 3 : 6); i++)
                    {
                        Vector3 p = at + Vector3.up * 0.1f;
                        PowerFx.Streak(p, p + Vector3.up * (6f + i), Bridge(tone, i), 0.12f, 1.2f);
                    }
                    Spectacle.Ring(at + Vector3.up * 0.1f, 0.4f, 2.2f, tone, 1.2f, 0.1f, 0.2f);
                    Layers.Impact(at, Bridge(tone, 1), 2.2f, 0.9f, true);
                    break;
                case Raven:
                    // Raven hands its arguments on to RavenFlight.Fly in the order (at, dir,
                    // tone), so at becomes the flight's target and dir becomes its start point.
                    RavenFlight.Fly(at, dir, tone);
                    break;
                case Hall:
                    MeginFx.Show("flourish_smid", at, Quaternion.identity, 0.8f, 2f, 1, Calm(tone, 18));
                    Spectacle.Ring(at + Vector3.up * 0.1f, 2.6f, 0.4f, tone, 1.4f, 0.1f, 0.2f);
                    Layers.Glyph(at, tone, 2.4f, 2f, 0.5f, null);
                    Layers.Motes(at, tone, 1.8f, 16, 1.2f, 0f, null);
                    break;
                case Stash:
                    MeginFx.Show("sense", at, Quaternion.identity, 0.6f, 1.6f, 1, Calm(tone, 12));
                    Spectacle.Ring(at + Vector3.up * 0.1f, 0.2f, 1.2f, tone, 0.9f, 0.06f, 0.2f);
                    Layers.Glyph(at, tone, 1.1f, 1.6f, 0.45f, null);
                    break;
                case Rune:
                    MeginFx.Show("sense_mark", at, Quaternion.identity, 0.6f, 1.4f, 0, Calm(tone, 10));
                    Layers.Flash(at, tone, 1f, 0.3f);
                    Layers.Sparks(at, tone, 10, 2.5f);
                    break;
                case Bite:
                    // Bite ignores tone and uses a fixed orange in every layer.
                    MeginFx.Show("hit_fire", at, Quaternion.identity, 0.6f, 1.2f, 0, Calm(new Color(1f, 0.55f, 0.25f, 1f), 14));
                    Spectacle.Ring(at, 0.2f, 1.4f, new Color(1f, 0.6f, 0.3f, 1f), 0.6f, 0.07f, 0f);
                    Layers.Impact(at, new Color(1f, 0.55f, 0.25f, 1f), 1.4f, 0.8f, true);
                    break;
                case Double:
                    MeginFx.Show("wear", at, Quaternion.identity, 0.8f, 1.6f, 1, Calm(tone, 14));
                    Spectacle.Ring(at + Vector3.up * 0.1f, 0.3f, 1.4f, tone, 0.8f, 0.07f, 0f);
                    Layers.Glyph(at, tone, 1.3f, 1.6f, 0.45f, null);
                    Layers.Disc(at, tone, 1.3f, 0.9f, 0.3f);
                    Layers.Motes(at, tone, 0.6f, 12, 1.2f, 0f, null);
                    break;
            }
        }

        /// <summary>Colours that sweep across several rings in a row.</summary>
        internal static Color Bridge(Color tone, int band)
        {
            // Five fixed hues; the array is rebuilt on each call.
            Color[] bands = new Color[]
            {
                new Color(0.95f, 0.45f, 0.4f, 1f),
                new Color(0.95f, 0.8f, 0.4f, 1f),
                new Color(0.45f, 0.9f, 0.55f, 1f),
                new Color(0.45f, 0.65f, 1f, 1f),
                new Color(0.7f, 0.5f, 0.95f, 1f)
            };
            // The band wraps and its sign is dropped: band 7 gives 7 % 5 = 2 and band -1 gives 1.
            // The chosen hue is then moved 35% of the way towards tone.
            return Color.Lerp(bands[Mathf.Abs(band) % bands.Length], tone, 0.35f);
        }

        /// <summary>
        /// Gives every renderer below root a pale, hue tinted copy of its
        /// materials. Copies are cached per material and tint and destroyed
        /// in <see cref="Forget"/>.
        /// </summary>
        internal static void Spectral(GameObject root, Color tone)
        {
            // A null root is ignored.
            if (root == null) { return; }
            // The true argument includes inactive children, so parts switched on later are tinted
            // too.
            Renderer[] all = root.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in all)
            {
                // Particle, trail and line renderers keep their own materials so effects are not
                // paled.
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) { continue; }
                // sharedMaterials returns an array copy, so edits to mats only take effect when it
                // is assigned back.
                Material[] mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Ghost returns null only for a null slot, which is then left as it is.
                    Material ghost = Ghost(mats[i], tone);
                    if (ghost == null) { continue; }
                    mats[i] = ghost;
                    changed = true;
                }
                // The array is only written back when at least one slot changed.
                if (changed) { r.sharedMaterials = mats; }
            }
        }

        /// <summary>
        /// Tinted copies keyed by source material and tint; shared by every Spectral call until
        /// Forget.
        /// </summary>
        private static readonly Dictionary<long, Material> Copies = new Dictionary<long, Material>();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        private static Material Ghost(Material source, Color tone)
        {
            if (source == null) { return null; }
            // Key layout: instance ID shifted 24 bits, with red, green and blue rounded to 0–255
            // and shifted 16, 8 and 0 bits. Tone (1, 0.5, 0) gives 255 << 16 and 128 << 8. Alpha
            // plays no part, so tones that differ only in alpha share one copy.
            long key = ((long)source.GetInstanceID() << 24) ^ ((long)Mathf.RoundToInt(tone.r * 255f) << 16)
                       ^ ((long)Mathf.RoundToInt(tone.g * 255f) << 8) ^ Mathf.RoundToInt(tone.b * 255f);
            Material copy;
            // A copy that Unity has already destroyed compares equal to null, so it is rebuilt
            // here and overwrites the stale entry.
            if (Copies.TryGetValue(key, out copy) && copy != null) { return copy; }

            copy = new Material(source);
            copy.name = source.name + " (fylgja)";
            copy.hideFlags = HideFlags.DontSave;
            // The spirit colour lies 55% of the way from white to tone, for example (1, 0.45,
            // 0.45) for pure red.
            Color spirit = Color.Lerp(Color.white, tone, 0.55f);
            if (copy.HasProperty(ColorId))
            {
                Color old = copy.GetColor(ColorId);
                // The base colour moves 60% towards spirit: white with a red tone becomes (1,
                // 0.67, 0.67), and the original alpha is put back on the next line.
                Color pale = Color.Lerp(old, spirit, 0.6f);
                pale.a = old.a;
                copy.SetColor(ColorId, pale);
            }
            if (copy.HasProperty(EmissionId))
            {
                // The emission keyword has to be on for the emission colour to show.
                copy.EnableKeyword("_EMISSION");
                copy.SetColor(EmissionId, spirit * 0.35f);
            }
            // The cache entry is written before returning, so the next renderer that uses the same
            // source and tint shares this copy.
            Copies[key] = copy;
            return copy;
        }

        /// <summary>
        /// A dim point light attached to the fylgja (unless effects are at
        /// their lowest level) and a looping effect that follows it for the
        /// given number of seconds.
        /// </summary>
        internal static void Glow(Transform follow, Color tone, float seconds)
        {
            // A null target or a headless instance makes the call do nothing.
            if (follow == null || Lodge.Headless) { return; }
            if (!Light)
            {
                // The light is a child of follow, set 1.2 units above it without keeping world
                // position, so it moves with the fylgja and is destroyed with it.
                GameObject source = new GameObject("MPL_FA_Glow");
                source.transform.SetParent(follow, false);
                source.transform.localPosition = Vector3.up * 1.2f;
                Light light = source.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = Color.Lerp(Color.white, tone, 0.6f);
                light.range = 4f;
                light.intensity = 0.7f;
                light.shadows = LightShadows.None;
            }
            // The effect follows the fylgja for the given duration.
            FxStyle style = Calm(tone, 8);
            // Looping plus Follow makes the effect track the moving transform instead of staying
            // where it spawned.
            style.Loop = true;
            style.Follow = follow;
            MeginFx.Show("wear", follow.position + Vector3.up * 0.8f, Quaternion.identity, 0.6f, seconds, 0, style);
        }

        /// <summary>
        /// Second cast: a ghostly, still copy of the caster's current body is
        /// baked into the host, and the host's own renderers are hidden.
        /// </summary>
        internal static bool Bake(GameObject host, Player caster, Color tone)
        {
            // Returns false when nothing can be baked, and true when a double exists afterwards.
            if (host == null || caster == null) { return false; }
            // An existing double counts as success, so repeated calls never stack copies.
            if (host.transform.Find("MPL_FA_Double") != null) { return true; }
            List<Renderer> skin = new List<Renderer>();
            // The false argument skips inactive parts, and disabled renderers are skipped below,
            // so only the visible body is copied.
            foreach (Renderer r in caster.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled) { continue; }
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) { continue; }
                // Only skinned meshes and renderers that have a MeshFilter can be copied; anything
                // else is ignored.
                if (r is SkinnedMeshRenderer || r.GetComponent<MeshFilter>() != null) { skin.Add(r); }
            }
            // With no copyable part, no child is created and the host stays visible.
            if (skin.Count == 0) { return false; }

            GameObject source = new GameObject("MPL_FA_Double");
            source.transform.SetParent(host.transform, false);
            source.transform.localPosition = Vector3.zero;
            source.transform.localRotation = Quaternion.identity;
            // The keeper takes ownership of the meshes baked below and frees them when the double
            // is destroyed.
            BakedKeeper keep = source.AddComponent<BakedKeeper>();

            // Parts are placed relative to the caster, so the copy keeps their stance.
            Matrix4x4 toCasterLocal = caster.transform.worldToLocalMatrix;
            foreach (Renderer r in skin)
            {
                // The part's transform in caster space. For example, with an unrotated, unscaled
                // caster at (10, 0, 0), a part at (10, 1.8, 0) gets local position (0, 1.8, 0), so
                // it sits 1.8 units above the host's origin.
                Matrix4x4 local = toCasterLocal * r.transform.localToWorldMatrix;
                Mesh mesh;
                bool owned = false;
                SkinnedMeshRenderer sm = r as SkinnedMeshRenderer;
                if (sm != null)
                {
                    mesh = new Mesh();
                    // BakeMesh freezes the current pose into a new mesh, and the true argument
                    // bakes the scale in as well.
                    sm.BakeMesh(mesh, true);
                    keep.Meshes.Add(mesh);
                    owned = true;
                }
                else
                {
                    // Static meshes are shared with the caster and are not owned, so BakedKeeper
                    // never destroys them.
                    mesh = r.GetComponent<MeshFilter>().sharedMesh;
                }
                // Only a missing shared mesh reaches this skip, since a baked mesh is always
                // created.
                if (mesh == null) { continue; }

                GameObject part = new GameObject("part");
                part.transform.SetParent(source.transform, false);
                part.transform.localPosition = local.GetColumn(3);
                part.transform.localRotation = local.rotation;
                // Baked meshes already contain their scale, so applying lossyScale again would
                // scale them twice.
                part.transform.localScale = owned ? Vector3.one : local.lossyScale;
                part.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer made = part.AddComponent<MeshRenderer>();
                // The caster's materials are reused here and swapped for tinted copies by the
                // Spectral call below.
                made.sharedMaterials = r.sharedMaterials;
                made.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Spectral replaces only this renderer's material slots, so the caster keeps its own
            // materials.
            Spectral(source, tone);
            // The host's own body is hidden, so only the copy and its particles show.
            foreach (Renderer own in host.GetComponentsInChildren<Renderer>(true))
            {
                // The double's own parts and any particle renderers stay on; every other host
                // renderer, inactive ones included, is switched off.
                if (own != null && !own.transform.IsChildOf(source.transform) && !(own is ParticleSystemRenderer))
                {
                    own.enabled = false;
                }
            }
            return true;
        }

        /// <summary>
        /// A rune hangs over the head of a marked character until the
        /// duration ends or the character dies.
        /// </summary>
        internal static GameObject Mark(Character who, Color tone, float seconds)
        {
            // Returns null on a headless instance or with no target, so callers must check the
            // result.
            if (who == null || Lodge.Headless) { return null; }
            // The rune object has no parent; RuneMark moves it onto the character each frame.
            GameObject go = new GameObject("MPL_FA_Rune");
            go.AddComponent<RuneMark>().Setup(who, tone, seconds);
            return go;
        }

        /// <summary>Destroys shared resources this mod owns.</summary>
        internal static void Forget()
        {
            // Every cached copy is destroyed, so renderers that still use one lose their material;
            // the cleared cache makes later Spectral calls build new copies.
            foreach (Material m in Copies.Values) { if (m != null) { Object.Destroy(m); } }
            Copies.Clear();
        }
    }

    /// <summary>
    /// Baked meshes of the bodies: owned by a fylgja, destroyed with it.
    /// </summary>
    internal sealed class BakedKeeper : MonoBehaviour
    {
        /// <summary>
        /// Filled by Bake with meshes it created itself.
        /// </summary>
        internal readonly List<Mesh> Meshes = new List<Mesh>();

        /// <summary>
        /// Runs when the double or its host is destroyed, freeing the baked meshes along with it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (Mesh m in Meshes) { if (m != null) { Object.Destroy(m); } }
            Meshes.Clear();
        }
    }

    /// <summary>
    /// A pulsing rune glyph held over a character and turned towards the
    /// camera; it can be flashed and fades out before it cleans itself up.
    /// </summary>
    internal sealed class RuneMark : MonoBehaviour
    {
        // Two strokes, built in Setup and recoloured every frame.
        static readonly Vector2[][] Strokes = new Vector2[][]
        {
            new Vector2[] { new Vector2(0f, -0.5f), new Vector2(0f, 0.5f) },
            new Vector2[] { new Vector2(0f, 0.3f), new Vector2(0.28f, 0.05f), new Vector2(0f, -0.2f) }
        };

        /// <summary>
        /// Target character; a null or dead target ends the mark on the next frame.
        /// </summary>
        private Character _who;
        private Color _tone;
        /// <summary>
        /// Time at which the mark removes itself; End can move it earlier.
        /// </summary>
        private float _until;
        /// <summary>
        /// Start time, used as the phase origin of the pulse.
        /// </summary>
        private float _born;
        /// <summary>
        /// Seconds left of the current flash; it counts down in LateUpdate.
        /// </summary>
        private float _flash;
        private readonly List<LineRenderer> _lines = new List<LineRenderer>();

        internal void Setup(Character who, Color tone, float seconds)
        {
            _who = who;
            _tone = tone;
            _born = Time.time;
            // Any duration is raised to at least 0.5 seconds, which is also the length of the
            // closing fade.
            _until = Time.time + Mathf.Max(0.5f, seconds);

            Material mat = FormLooks.Line;
            // Without a line material no strokes are made, but the mark still follows its timer
            // and cleans itself up.
            if (mat == null) { return; }
            foreach (Vector2[] stroke in Strokes)
            {
                GameObject go = new GameObject("stroke");
                go.transform.SetParent(transform, false);
                LineRenderer line = go.AddComponent<LineRenderer>();
                line.sharedMaterial = mat;
                // Local-space points let the strokes turn and move with the object.
                line.useWorldSpace = false;
                line.positionCount = stroke.Length;
                for (int i = 0; i < stroke.Length; i++)
                {
                    line.SetPosition(i, new Vector3(stroke[i].x, stroke[i].y, 0f));
                }
                line.startWidth = 0.06f;
                line.endWidth = 0.06f;
                line.numCapVertices = 2;
                line.shadowCastingMode = ShadowCastingMode.Off;
                line.receiveShadows = false;
                _lines.Add(line);
            }
            // The strokes start at alpha 0.7 until the first LateUpdate repaints them.
            Paint(0.7f);
        }

        internal void Flash()
        {
            // While the flash runs, LateUpdate keeps alpha at 0.6 + remaining × 0.5 or more, which
            // starts at 0.9 and eases to 0.6.
            _flash = 0.6f;
        }

        internal void End()
        {
            // Only ever shortens: the mark ends within 0.4 seconds, or sooner if it was already
            // due.
            _until = Mathf.Min(_until, Time.time + 0.4f);
        }

        private void Paint(float alpha)
        {
            // Alpha is clamped to 0–1 and the tone's own alpha is ignored.
            Color color = new Color(_tone.r, _tone.g, _tone.b, Mathf.Clamp01(alpha));
            foreach (LineRenderer line in _lines)
            {
                if (line == null) { continue; }
                line.startColor = color;
                line.endColor = color;
            }
        }

        private void LateUpdate()
        {
            // The mark cleans itself up when its target is gone, dead or out of time.
            if (_who == null || _who.IsDead() || Time.time >= _until)
            {
                Object.Destroy(gameObject);
                return;
            }
            // Height is at least 1.6; a character 1.8 tall gets the rune 2.3 units above its
            // position.
            float height = Mathf.Max(1.6f, _who.GetHeight());
            transform.position = _who.transform.position + Vector3.up * (height + 0.5f);

            Camera cam = Utils.GetMainCamera();
            // Forward points from the camera to the rune, so the strokes in the local XY plane
            // face the viewer.
            if (cam != null) { transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position); }

            // The pulse swings between 0.4 and 0.7, with a period of about 2π / 2.2 ≈ 2.9 seconds.
            float alpha = 0.55f + 0.15f * Mathf.Sin((Time.time - _born) * 2.2f);
            if (_flash > 0f)
            {
                _flash -= Time.deltaTime;
                alpha = Mathf.Max(alpha, 0.6f + _flash * 0.5f);
            }
            float left = _until - Time.time;
            // In the last half second alpha drops linearly: with 0.25 seconds left it is halved.
            if (left < 0.5f) { alpha *= Mathf.Clamp01(left / 0.5f); }
            Paint(alpha);
        }
    }

    /// <summary>
    /// A raven that flies in an arc from one point to a spot high above
    /// another, then circles there for a while before it disappears. Its body
    /// is a ghostly copy of Valheim's own Crow; cosmetic only.
    /// </summary>
    internal sealed class RavenFlight : MonoBehaviour
    {
        /// <summary>
        /// Prefab looked up through ZNetScene and the child model copied from it.
        /// </summary>
        private const string CrowPrefab = "Crow";
        private const string CrowModel = "crow_anim";

        private Vector3 _from;
        private Vector3 _to;
        private float _born;
        private float _fly;
        private float _stay;
        /// <summary>
        /// The first animator found on the copied body; only this one gets the flying flag.
        /// </summary>
        private Animator _wings;

        internal static void Fly(Vector3 to, Vector3 from, Color tone)
        {
            // Defaults: three seconds of flight, then three seconds of circling.
            Fly(to, from, tone, 3f, 3f);
        }

        internal static void Fly(Vector3 to, Vector3 from, Color tone, float fly, float stay)
        {
            if (Lodge.Headless) { return; }
            GameObject host = new GameObject("MPL_FA_Raven");

            // The body is copied from the crow prefab's model; its animators
            // and renderers are switched on explicitly.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(CrowPrefab) : null;
            Transform vessel = prefab != null ? prefab.transform.Find(CrowModel) : null;
            Animator wings = null;

            if (vessel != null)
            {
                // The copy goes under the host without keeping its world position, so it starts at
                // the host's origin.
                GameObject body = Object.Instantiate(vessel.gameObject, host.transform, false);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = vessel.localRotation;
                body.transform.localScale = vessel.localScale * 1.3f;
                // Forced active, along with its animators and skinned renderers below, whatever
                // their state in the prefab.
                body.SetActive(true);
                foreach (Animator anim in body.GetComponentsInChildren<Animator>(true))
                {
                    // Root motion is off so the animation cannot move the body away from the path
                    // set in Update.
                    anim.applyRootMotion = false;
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    anim.enabled = true;
                    wings = wings != null ? wings : anim;
                }
                foreach (SkinnedMeshRenderer skinned in body.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Offscreen updates and AlwaysAnimate keep the wings moving when the bounds
                    // are out of view.
                    skinned.updateWhenOffscreen = true;
                    skinned.enabled = true;
                }
                // The raven takes the shared spectral look.
                FormLooks.Spectral(body, tone);
            }
            else
            {
                // No bird to borrow: it travels as light.
                FxStyle style = new FxStyle();
                style.Tone = tone;
                style.Particles = 10;
                style.Loop = true;
                style.Follow = host.transform;
                // The effect starts at the flight's start point and follows the host.
                MeginFx.Show("wear", from, Quaternion.identity, 0.5f, 6f, 0, style);
            }

            RavenFlight f = host.AddComponent<RavenFlight>();
            f._from = from;
            // The flight ends eight units above the target point.
            f._to = to + Vector3.up * 8f;
            f._born = Time.time;
            // The flight time is at least 0.3 seconds, which keeps the division by _fly in Update
            // from being by zero; a negative stay becomes 0.
            f._fly = Mathf.Max(0.3f, fly);
            f._stay = Mathf.Max(0f, stay);
            f._wings = wings;
            host.transform.position = from;
        }

        /// <summary>
        /// Parameter hash computed once instead of hashing the name every frame.
        /// </summary>
        private static readonly int Flying = Animator.StringToHash("flying");

        private void Update()
        {
            float since = Time.time - _born;
            // The object is destroyed once flight and stay are both over.
            if (since > _fly + _stay) { Object.Destroy(gameObject); return; }

            Vector3 at;
            Vector3 ahead;
            if (since < _fly)
            {
                float t = since / _fly;
                // The arc rises by Sin(tπ) × 4 over the straight line, so at halfway (t = 0.5) it
                // is 4 units higher, and it meets the line again at both ends.
                at = Vector3.Lerp(_from, _to, t) + Vector3.up * (Mathf.Sin(t * Mathf.PI) * 4f);
                // A point 2% further along the arc gives the heading; it is capped at the end of
                // the arc.
                float t2 = Mathf.Min(1f, t + 0.02f);
                ahead = Vector3.Lerp(_from, _to, t2) + Vector3.up * (Mathf.Sin(t2 * Mathf.PI) * 4f);
            }
            else
            {
                // It circles at 1.4 radians per second with a radius of 5 around _to, about 4.5
                // seconds a lap; the next point, 0.1 radians further on, gives the heading.
                float a = (since - _fly) * 1.4f;
                at = _to + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 5f;
                ahead = _to + new Vector3(Mathf.Cos(a + 0.1f), 0f, Mathf.Sin(a + 0.1f)) * 5f;
            }
            transform.position = at;
            Vector3 dir = ahead - at;
            // The rotation only changes when the heading is not near zero, so the last facing is
            // kept.
            if (dir.sqrMagnitude > 0.0001f) { transform.rotation = Quaternion.LookRotation(dir); }

            // The body keeps its flying cycle the whole time.
            if (_wings != null && _wings.isActiveAndEnabled && _wings.runtimeAnimatorController != null)
            {
                // The flag is set every frame, and only while the animator is active and has a
                // controller.
                _wings.SetBool(Flying, true);
            }
        }
    }
}
