/*
 * Shows a translucent many-armed figure behind a caster, purely as a visual. Figure.Raise picks an
 * arm count from the effect level and either instantiates the loaded model or builds one from
 * primitives. It then scales and places the figure, attaches a FigureDriver and calls its Setup
 * before returning it. Each frame the driver eases the figure up out of the ground and animates
 * arm sweeps queued by Strike, Clap or Canned. It fades the figure once Fade or the end of a
 * canned series sets a fade time. Opacity goes through one owned material for the primitive build,
 * or through a property block for the model.
 */
using System;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// A standing many-armed figure that rises out of the ground, swings its arms toward the
    /// points it is given and fades away again. Display only: it decides nothing about any hit.
    /// A model's arms are found by name; each arm turns from its rest pose toward the point and
    /// stretches to reach it.
    /// </summary>
    internal sealed class FigureDriver : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Property ids are looked up once and reused for every Paint on every figure.
        /// </summary>
        private static readonly int ColorId = UnityEngine.Shader.PropertyToID("_Color");
        private static readonly int GlowId = UnityEngine.Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Per-arm state: the arm transform, its rest rotation, the rest direction and length from
        /// shoulder to fist in figure space, and the current sweep's start time, duration and
        /// target point.
        /// </summary>
        private sealed class Limb
        {
            internal UnityEngine.Transform Arm;
            internal UnityEngine.Quaternion Rest;
            internal UnityEngine.Vector3 RestWay;
            internal float Length;
            /// <summary>
            /// Starting far in the past makes progress at least 1 from the first frame, so an arm
            /// stays at rest until a sweep is set.
            /// </summary>
            internal float Start = -10f;
            internal float Seconds = 0.2f;
            internal UnityEngine.Vector3 Point;
        }

        private const float RiseSeconds = 0.35f;
        private const float FadeSeconds = 0.5f;
        // The first WindShare of a sweep draws the arm back; until ThrustShare it turns toward the
        // point and stretches to the point's distance (clamped); the rest returns it to rest.
        private const float WindShare = 0.25f;
        private const float ThrustShare = 0.55f;
        /// <summary>
        /// Upper bound on how far an arm is scaled toward a distant point, as a multiple of its
        /// rest length; the lower bound of 0.8 is applied in Update.
        /// </summary>
        private const float MostStretch = 2.5f;

        private readonly System.Collections.Generic.List<Limb> _limbs = new System.Collections.Generic.List<Limb>();
        private readonly System.Collections.Generic.List<UnityEngine.Renderer> _all = new System.Collections.Generic.List<UnityEngine.Renderer>();
        private readonly System.Collections.Generic.List<UnityEngine.Renderer> _body = new System.Collections.Generic.List<UnityEngine.Renderer>();

        private UnityEngine.Material _own;
        private UnityEngine.MaterialPropertyBlock _block;
        private UnityEngine.Color _tone = UnityEngine.Color.white;
        private float _alpha = 0.3f;
        private float _tall = 9f;
        private float _born;
        private float _fadeAt = float.MaxValue;
        private bool _local;
        /// <summary>
        /// NaN differs from every float, so the first Paint call always applies its colour.
        /// </summary>
        private float _painted = float.NaN;
        private UnityEngine.Vector3 _ground;
        /// <summary>
        /// Counter for the round-robin arm choice in Strike; it only grows and is reduced modulo
        /// the arm count.
        /// </summary>
        private int _next;
        private int _cannedLeft;
        private float _cannedTick;
        private float _cannedNext;
        private float _cannedRange;
        private float _cannedSpread;

        internal int Arms { get { return _limbs.Count; } }

        /// <summary>
        /// Must run right after the component is added, since Update reads _born, _ground and the
        /// limb list filled here. Arms are looked up in the order L1, R1, L2, R2 and so on. The
        /// first `arms` that exist are kept and any later ones are deactivated, so with arms 4 only
        /// the top two pairs move. Missing names are skipped and do not count.
        /// </summary>
        internal void Setup(UnityEngine.Material own, UnityEngine.Color tone, float alpha, float tall, bool local, int arms)
        {
            _own = own;
            _tone = tone;
            _alpha = alpha;
            _tall = tall;
            _local = local;
            _born = UnityEngine.Time.time;
            _ground = transform.position;
            _block = new UnityEngine.MaterialPropertyBlock();
            GetComponentsInChildren(true, _all);
            UnityEngine.Transform body = transform.Find("Body");
            if (body != null) body.GetComponentsInChildren(true, _body);
            string[] names = new string[] { "Arm_L1", "Arm_R1", "Arm_L2", "Arm_R2", "Arm_L3", "Arm_R3", "Arm_L4", "Arm_R4" };
            for (int i = 0; i < names.Length; i++)
            {
                UnityEngine.Transform arm = transform.Find(names[i]);
                if (arm == null) continue;
                if (_limbs.Count >= arms)
                {
                    arm.gameObject.SetActive(false);
                    continue;
                }
                UnityEngine.Transform fist = arm.Find("Forearm/Fist");
                // Direction and length are measured in the figure's local space, the same space
                // Update uses for targets, so the root scale cancels out. For the primitive arm
                // the fist sits 1.4 + 1.3 = 2.7 units along the arm, giving a Length of about 2.7.
                UnityEngine.Vector3 way = fist != null
                    ? transform.InverseTransformPoint(fist.position) - transform.InverseTransformPoint(arm.position)
                    : UnityEngine.Vector3.forward;
                // A fist at the shoulder would give a zero direction, so forward is used instead;
                // Length is kept at least 0.5 so the division in Update stays bounded.
                if (way.sqrMagnitude < 0.0001f) way = UnityEngine.Vector3.forward;
                _limbs.Add(new Limb { Arm = arm, Rest = arm.localRotation, RestWay = way.normalized,
                    Length = UnityEngine.Mathf.Max(0.5f, way.magnitude) });
            }
            // The figure starts invisible and sunk by 0.6 of its height until the first Update
            // starts the rise.
            Paint(0f);
            transform.position = _ground + UnityEngine.Vector3.down * (_tall * 0.6f);
        }

        /// <summary>
        /// Sweeps are handed to arms in turn: with 6 arms the seventh call goes back to the first.
        /// A call replaces whatever sweep that arm was running, and durations below 0.12 s are
        /// raised to 0.12 s.
        /// </summary>
        internal void Strike(UnityEngine.Vector3 point, float seconds)
        {
            if (_limbs.Count == 0) return;
            Limb limb = _limbs[_next % _limbs.Count];
            _next++;
            limb.Start = UnityEngine.Time.time;
            limb.Seconds = UnityEngine.Mathf.Max(0.12f, seconds);
            limb.Point = point;
        }

        internal void Clap(UnityEngine.Vector3 point, float seconds)
        {
            // The first two arms take the one point, each reaching its own distance (clamped).
            for (int i = 0; i < _limbs.Count && i < 2; i++)
            {
                // Both arms get the same start time so they move in step; any sweep already
                // running on them is cut off.
                _limbs[i].Start = UnityEngine.Time.time;
                _limbs[i].Seconds = UnityEngine.Mathf.Max(0.2f, seconds);
                _limbs[i].Point = point;
            }
        }

        /// <summary>
        /// Queues a series of automatic sweeps that Update runs, capped at 32, spaced at least 0.05
        /// s apart, and starting only once the rise has finished. The last of the count becomes a
        /// clap instead of a strike, so count 1 gives a clap alone and count 5 gives four strikes
        /// and then a clap.
        /// </summary>
        internal void Canned(int count, float tick, float range, float spread)
        {
            _cannedLeft = UnityEngine.Mathf.Clamp(count, 0, 32);
            _cannedTick = UnityEngine.Mathf.Max(0.05f, tick);
            _cannedNext = UnityEngine.Time.time + RiseSeconds;
            _cannedRange = range;
            _cannedSpread = spread;
        }

        internal void Fade()
        {
            // Only ever moves the fade time earlier, so a later call cannot postpone a fade
            // already under way.
            if (_fadeAt > UnityEngine.Time.time) _fadeAt = UnityEngine.Time.time;
        }

        private void Update()
        {
            // The rise is an ease-out. At half the rise time, raise is 0.5 and grown is 0.75, so a
            // 9-unit figure that started 5.4 below ground is then 1.35 below.
            float raise = UnityEngine.Mathf.Clamp01((UnityEngine.Time.time - _born) / RiseSeconds);
            float grown = 1f - (1f - raise) * (1f - raise);
            transform.position = _ground + UnityEngine.Vector3.down * (_tall * 0.6f * (1f - grown));
            float shown = grown;
            if (UnityEngine.Time.time >= _fadeAt)
            {
                // Visibility drops linearly over FadeSeconds, and the object is destroyed on the
                // first frame after the fade has fully run.
                shown *= 1f - UnityEngine.Mathf.Clamp01((UnityEngine.Time.time - _fadeAt) / FadeSeconds);
                if (UnityEngine.Time.time - _fadeAt > FadeSeconds)
                {
                    Destroy(gameObject);
                    return;
                }
            }
            Paint(shown);
            // For the local figure the body's renderers are hidden while the camera is close to a
            // point at 0.6 of the height above the figure. Close means within about 0.55 of the
            // height, roughly 4.9 units for a 9-unit figure. Arms stay visible.
            if (_local && _body.Count > 0)
            {
                UnityEngine.Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
                bool near = cam != null && (cam.position - (transform.position + UnityEngine.Vector3.up * (_tall * 0.6f))).sqrMagnitude < _tall * _tall * 0.3f;
                for (int i = 0; i < _body.Count; i++)
                {
                    // Only renderers whose state differs from the wanted one are touched.
                    if (_body[i] != null && _body[i].enabled == near) _body[i].enabled = !near;
                }
            }
            if (_cannedLeft > 0 && UnityEngine.Time.time >= _cannedNext)
            {
                _cannedNext = UnityEngine.Time.time + _cannedTick;
                _cannedLeft--;
                UnityEngine.Vector3 dir = UnityEngine.Quaternion.AngleAxis(
                    UnityEngine.Random.Range(-_cannedSpread * 0.5f, _cannedSpread * 0.5f),
                    UnityEngine.Vector3.up) * transform.forward;
                // Each canned strike aims along a random heading within the spread around forward.
                // Its distance lies between RiseSeconds times the range and the full range, and it
                // is set one unit above the ground point.
                UnityEngine.Vector3 point = _ground + dir * UnityEngine.Random.Range(_cannedRange * RiseSeconds, _cannedRange)
                    + UnityEngine.Vector3.up * 1f;
                if (_cannedLeft == 0)
                {
                    // Clap: both arms close on the point and the figure fades after them.
                    Clap(_ground + transform.forward * (_cannedRange * 0.5f) + UnityEngine.Vector3.up, RiseSeconds);
                    _fadeAt = UnityEngine.Time.time + 0.6f;
                }
                else
                {
                    // Each strike lasts two ticks, so consecutive sweeps on different arms
                    // overlap.
                    Strike(point, _cannedTick * 2f);
                }
            }
            for (int i = 0; i < _limbs.Count; i++)
            {
                Limb limb = _limbs[i];
                if (limb.Arm == null) continue;
                // Outside a running sweep the arm snaps back to its rest pose and unit scale.
                float progress = (UnityEngine.Time.time - limb.Start) / limb.Seconds;
                if (progress < 0f || progress >= 1f)
                {
                    limb.Arm.localRotation = limb.Rest;
                    limb.Arm.localScale = UnityEngine.Vector3.one;
                    continue;
                }
                // The target is taken into figure space relative to the shoulder. The aim rotation
                // turns the rest direction onto it, applied on top of the rest pose.
                UnityEngine.Vector3 toward = transform.InverseTransformPoint(limb.Point) - limb.Arm.localPosition;
                float distance = toward.magnitude;
                UnityEngine.Quaternion aimed = distance > 0.01f
                    ? UnityEngine.Quaternion.FromToRotation(limb.RestWay, toward / distance) * limb.Rest
                    : limb.Rest;
                // Stretch is the target distance over the arm's rest length, clamped. A point 6
                // units away from a 2.7-long arm gives about 2.2, while 9 units gives 3.3, which
                // is clamped to 2.5.
                float reach = UnityEngine.Mathf.Clamp(distance / limb.Length, 0.8f, MostStretch);
                float angle;
                float stretch;
                if (progress < WindShare)
                {
                    angle = 0f;
                    stretch = UnityEngine.Mathf.Lerp(1f, 0.75f, progress / WindShare);
                }
                else if (progress < ThrustShare)
                {
                    // The doubling makes the thrust reach full aim and stretch halfway through its
                    // share, at progress 0.4, and hold there until 0.55; at progress 0.325, e is
                    // 0.5.
                    float e = UnityEngine.Mathf.Clamp01((progress - WindShare) / (ThrustShare - WindShare) * 2f);
                    angle = e;
                    stretch = UnityEngine.Mathf.Lerp(0.75f, reach, e);
                }
                else
                {
                    // The return runs linearly from progress 0.55 to 1, back to the rest pose and
                    // unit scale.
                    float e = (progress - ThrustShare) / (1f - ThrustShare);
                    angle = 1f - e;
                    stretch = UnityEngine.Mathf.Lerp(reach, 1f, e);
                }
                limb.Arm.localRotation = UnityEngine.Quaternion.Slerp(limb.Rest, aimed, angle);
                // Scaling is uniform, so the arm also thickens as it stretches.
                limb.Arm.localScale = UnityEngine.Vector3.one * stretch;
            }
        }

        /// <summary>
        /// Skipped when visibility is unchanged. The primitive build colours its owned material
        /// directly. The model instead gets one property block on all its renderers: the colour's
        /// alpha is alpha times visibility, and emission is the tone scaled by visibility.
        /// </summary>
        private void Paint(float shown)
        {
            if (shown == _painted) return;
            _painted = shown;
            UnityEngine.Color c = new UnityEngine.Color(_tone.r, _tone.g, _tone.b, _alpha * UnityEngine.Mathf.Clamp01(shown));
            if (_own != null) { _own.color = c; return; }
            if (_block == null) return;
            _block.SetColor(ColorId, c);
            _block.SetColor(GlowId, new UnityEngine.Color(_tone.r, _tone.g, _tone.b, 1f) * UnityEngine.Mathf.Clamp01(shown));
            for (int i = 0; i < _all.Count; i++)
            {
                if (_all[i] != null) _all[i].SetPropertyBlock(_block);
            }
        }

        private void OnDestroy()
        {
            // The owned material is created with HideAndDontSave and would otherwise outlive the
            // figure.
            if (_own != null) Destroy(_own);
        }
    }

    /// <summary>
    /// Raises the many-armed figure behind the caster, from the loaded model or, when it is
    /// missing, from a stand-in built of primitives.
    /// </summary>
    internal static class Figure
    {
        internal const string Model = "MPL_Model_Starkadr";

        /// <summary>
        /// The model is authored 6 units tall, so the root is scaled by tall / 6; a 9-unit figure
        /// scales by 1.5.
        /// </summary>
        private const float Authored = 6f;
        private const float Back = 0.3f;

        /// <summary>
        /// Keeps the failure warning to a single one for the life of the process.
        /// </summary>
        private static bool _warned;

        /// <summary>
        /// Raises the figure. Returns null when effects are not allowed, when no stand-in material
        /// can be made, or when raising fails; a failure is warned about once.
        /// </summary>
        internal static FigureDriver Raise(UnityEngine.Vector3 feet, UnityEngine.Vector3 forward,
            UnityEngine.Color tone, float tall, bool local, float life)
        {
            if (!FxApi.Allow()) return null;
            try
            {
                // Forward is flattened onto the ground plane so the figure stands upright, and a
                // near-vertical forward falls back to world forward. Height is then clamped to
                // between 3 and 14.
                forward.y = 0f;
                forward = forward.sqrMagnitude > 0.001f ? forward.normalized : UnityEngine.Vector3.forward;
                tall = UnityEngine.Mathf.Clamp(tall, 3f, 14f);
                int level = MeginFx.Level;
                // Arm count by effect level: 6 at the tame level, 4 at the light level and 8
                // otherwise.
                int arms = level == MeginFx.LevelTame ? 6 : level == MeginFx.LevelLight ? 4 : 8;
                UnityEngine.GameObject asset = LodgeArt.Asset<UnityEngine.GameObject>(Model);
                UnityEngine.GameObject root;
                UnityEngine.Material own = null;
                if (asset != null)
                {
                    root = UnityEngine.Object.Instantiate(asset);
                    UnityEngine.Collider[] solid = root.GetComponentsInChildren<UnityEngine.Collider>(true);
                    // Colliders on the model are disabled so the figure has no physical presence.
                    for (int i = 0; i < solid.Length; i++) solid[i].enabled = false;
                }
                else
                {
                    own = Spectral();
                    if (own == null) return null;
                    root = StandIn(own);
                }
                root.name = "MPL_Figure";
                // The figure is placed behind the feet by 0.3 of its height, which is 2.7 units
                // for a 9-unit figure, and faces the flattened forward.
                root.transform.position = feet - forward * (tall * Back);
                root.transform.rotation = UnityEngine.Quaternion.LookRotation(forward);
                root.transform.localScale = UnityEngine.Vector3.one * (tall / Authored);
                FigureDriver driver = root.AddComponent<FigureDriver>();
                // The caster's own figure is drawn fainter, with 0.22 alpha against 0.34.
                driver.Setup(own, tone, local ? 0.22f : 0.34f, tall, local, arms);
                // A backstop destroy after max(2, life) + 3 seconds, at least 5, which happens
                // even if Fade is never called.
                UnityEngine.Object.Destroy(root, UnityEngine.Mathf.Max(2f, life) + 3f);
                return driver;
            }
            catch (Exception e)
            {
                if (!_warned)
                {
                    _warned = true;
                    Plugin.Log.LogWarning("The many-armed figure could not be raised, the power itself is not affected: " + e.Message);
                }
                return null;
            }
        }

        // The stand-in's own material; a second stock shader covers a missing first one.
        private static UnityEngine.Material Spectral()
        {
            UnityEngine.Shader shader = UnityEngine.Shader.Find("Sprites/Default");
            if (shader == null) shader = UnityEngine.Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;
            UnityEngine.Material material = new UnityEngine.Material(shader);
            material.name = "MPL_FigureStandIn";
            material.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
            // Queue 3100 draws after Unity's default transparent queue at 3000.
            material.renderQueue = 3100;
            return material;
        }

        // The stand-in when the model is not loaded: primitives without colliders or shadows,
        // four arms per side, all sharing the one material.
        private static UnityEngine.GameObject StandIn(UnityEngine.Material own)
        {
            // Torso, head and legs go under a "Body" child, which the driver hides near the
            // camera. Arms are direct children of the root so the driver finds them by name.
            UnityEngine.GameObject root = new UnityEngine.GameObject("MPL_Figure");
            UnityEngine.Transform body = new UnityEngine.GameObject("Body").transform;
            body.SetParent(root.transform, false);
            Part(UnityEngine.PrimitiveType.Capsule, body, new UnityEngine.Vector3(0f, 3.5f, 0f),
                UnityEngine.Vector3.zero, new UnityEngine.Vector3(2f, 1.5f, 1.2f), own);
            Part(UnityEngine.PrimitiveType.Sphere, body, new UnityEngine.Vector3(0f, 5.45f, 0f),
                UnityEngine.Vector3.zero, new UnityEngine.Vector3(1.1f, 1.1f, 1.1f), own);
            Part(UnityEngine.PrimitiveType.Capsule, body, new UnityEngine.Vector3(-0.55f, 1f, 0f),
                UnityEngine.Vector3.zero, new UnityEngine.Vector3(0.75f, 1f, 0.75f), own);
            Part(UnityEngine.PrimitiveType.Capsule, body, new UnityEngine.Vector3(0.55f, 1f, 0f),
                UnityEngine.Vector3.zero, new UnityEngine.Vector3(0.75f, 1f, 0.75f), own);
            for (int i = 0; i < 4; i++)
            {
                Limb(root.transform, "Arm_L" + (i + 1), -1f, i, own);
                Limb(root.transform, "Arm_R" + (i + 1), 1f, i, own);
            }
            return root;
        }

        private static void Limb(UnityEngine.Transform root, string name, float side, int row,
            UnityEngine.Material own)
        {
            UnityEngine.Transform shoulder = new UnityEngine.GameObject(name).transform;
            shoulder.SetParent(root, false);
            // Shoulders step down 0.45 per row, from 4.6 to 3.25. The held direction tilts from
            // 0.675 up to 0.675 down, fanning the upper pairs upward and the lower pairs downward.
            shoulder.localPosition = new UnityEngine.Vector3(side * 1.05f, 4.6f - row * 0.45f, 0f);
            UnityEngine.Vector3 held = (new UnityEngine.Vector3(side, (1.5f - row) * 0.45f, 0.4f)).normalized;
            shoulder.localRotation = UnityEngine.Quaternion.LookRotation(held, UnityEngine.Vector3.up);
            // A capsule is 2 tall by default. Turned 90° on X and scaled by 0.7, it spans 0 to 1.4
            // along the arm, where the forearm starts; the forearm in turn spans 1.3 up to the
            // fist.
            Part(UnityEngine.PrimitiveType.Capsule, shoulder, new UnityEngine.Vector3(0f, 0f, 0.7f),
                new UnityEngine.Vector3(90f, 0f, 0f), new UnityEngine.Vector3(0.45f, 0.7f, 0.45f), own);
            UnityEngine.Transform forearm = new UnityEngine.GameObject("Forearm").transform;
            forearm.SetParent(shoulder, false);
            forearm.localPosition = new UnityEngine.Vector3(0f, 0f, 1.4f);
            Part(UnityEngine.PrimitiveType.Capsule, forearm, new UnityEngine.Vector3(0f, 0f, 0.65f),
                new UnityEngine.Vector3(90f, 0f, 0f), new UnityEngine.Vector3(0.4f, 0.65f, 0.4f), own);
            UnityEngine.Transform fist = new UnityEngine.GameObject("Fist").transform;
            fist.SetParent(forearm, false);
            fist.localPosition = new UnityEngine.Vector3(0f, 0f, 1.3f);
            Part(UnityEngine.PrimitiveType.Cube, fist, new UnityEngine.Vector3(0f, 0f, 0.4f), UnityEngine.Vector3.zero,
                new UnityEngine.Vector3(0.75f, 0.25f, 0.85f), own);
        }

        private static void Part(UnityEngine.PrimitiveType kind, UnityEngine.Transform parent, UnityEngine.Vector3 at,
            UnityEngine.Vector3 turn, UnityEngine.Vector3 size, UnityEngine.Material own)
        {
            UnityEngine.GameObject go = UnityEngine.GameObject.CreatePrimitive(kind);
            UnityEngine.Collider collider = go.GetComponent<UnityEngine.Collider>();
            if (collider != null)
            {
                // Destroy takes effect only at the end of the frame, so the collider is also
                // disabled to stop it acting in the meantime.
                collider.enabled = false;
                UnityEngine.Object.Destroy(collider);
            }
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localEulerAngles = turn;
            go.transform.localScale = size;
            UnityEngine.Renderer renderer = go.GetComponent<UnityEngine.Renderer>();
            if (renderer != null)
            {
                // All parts share the one material, so a single colour change in Paint covers the
                // whole figure.
                renderer.sharedMaterial = own;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }
    }
}
