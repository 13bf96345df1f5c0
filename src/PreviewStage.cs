using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The builder's preview: a stage made just for it. Two dummies, one cast between them, and a
    /// camera that draws it into a texture. Everything on it is built, shown, and then taken away
    /// again.
    /// </summary>
    internal sealed class PreviewStage : MonoBehaviour
    {
        internal const int Wide = 384;
        internal const int High = 256;
        // A depth of its own, far below the world.
        private const float Depth = -3500f;
        private const float Apart = 90f;
        private const float Cycle = 4.5f;
        private const float FigureCycle = 6f;
        private const float FigureTall = 3f;

        private static readonly Color Backdrop = new Color(0.055f, 0.035f, 0.075f, 1f);
        private static readonly Color FloorTone = new Color(0.11f, 0.075f, 0.14f, 1f);
        // the dummy on the other end only stands for the target, so it is not where their look is
        private static readonly Color FoeTone = new Color(0.34f, 0.3f, 0.36f, 1f);

        // How long the target's struck flash lasts.
        private const float Flash = 0.25f;

        // At most this many bolts are flown in one shot.
        private const int MostShots = 6;

        private readonly List<GameObject> _made = new List<GameObject>();
        private readonly List<GameObject> _caught = new List<GameObject>();
        private readonly List<Flight> _flights = new List<Flight>();
        private readonly List<Due> _later = new List<Due>();
        private readonly List<Material> _own = new List<Material>();

        private RenderTexture _texture;
        private Camera _camera;
        private Transform _caster, _target, _cold;
        private Material _casterLook, _targetLook;
        private LineRenderer _ring;
        private PreviewPane _pane;
        private PowerDef _def;
        private ShapeInfo _shape;
        private Affinity _affinity;
        private Color _tone = Color.white;
        private float _next, _flashed = -10f;
        private bool _odd, _warned;

        internal bool Broken { get; private set; }

        internal Texture Picture => _texture;

        internal static PreviewStage Raise(Vector3 near, bool second)
        {
            var go = new GameObject("MPL_PreviewStage");
            // The second stage sits Apart (90) further along x, so its dummies and effects stay
            // out of the first stage's picture.
            go.transform.position = new Vector3(near.x + (second ? Apart : 0f), Depth, near.z);
            go.transform.rotation = Quaternion.identity;
            var stage = go.AddComponent<PreviewStage>();
            stage._odd = second;
            try { stage.Furnish(); }
            catch (Exception ex) { stage.Fail(ex); }
            return stage;
        }

        // A stage that will not come up is reported once, and the builder opens all the same.
        private void Fail(Exception ex)
        {
            Broken = true;
            if (_warned) return;
            _warned = true;
            Plugin.Log.LogWarning("The power preview could not be shown, the builder itself is not affected: "
                + ex.Message);
        }

        // ------------------------------------------------------------------ furnishing

        private Material Flat(Color color)
        {
            // If neither shader is found this returns null. Every caller leaves the renderer's own
            // material in place when that happens.
            var shader = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/Internal-Colored");
            if (shader == null) return null;
            // These materials are never saved with a scene. They are kept in _own so that
            // OnDestroy frees them.
            var m = new Material(shader) { name = "MPL_PreviewFlat", hideFlags = HideFlags.HideAndDontSave };
            m.color = color;
            _own.Add(m);
            return m;
        }

        private static void Part(PrimitiveType kind, Transform parent, Vector3 at, Vector3 size, Material look)
        {
            var go = GameObject.CreatePrimitive(kind);
            // Colliders are removed at once so the dummies and floor take no part in physics.
            foreach (var c in go.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(c);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            var r = go.GetComponent<Renderer>();
            if (r != null)
            {
                if (look != null) r.sharedMaterial = look;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
        }

        // A dummy: feet at the origin, facing along its own forward. Only its place and its look
        // ever change, so there is exactly one of these and one target.
        private Transform Dummy(string name, Material look)
        {
            var body = new GameObject(name).transform;
            body.SetParent(transform, false);
            // Capsule and sphere sizes place the body's foot at its origin, with the head top near
            // 2.25, so Heart (one up) is at the chest.
            Part(PrimitiveType.Capsule, body, new Vector3(0f, 0.85f, 0f), new Vector3(0.6f, 0.85f, 0.42f), look);
            Part(PrimitiveType.Sphere, body, new Vector3(0f, 1.85f, 0f), new Vector3(0.38f, 0.4f, 0.38f), look);
            return body;
        }

        private void Furnish()
        {
            // Prefab copies are made under an inactive holder first, so nothing on them wakes up
            // before it is stripped.
            _cold = new GameObject("Cold").transform;
            _cold.SetParent(transform, false);
            _cold.gameObject.SetActive(false);

            Part(PrimitiveType.Cylinder, transform, new Vector3(0f, -0.06f, 4f), new Vector3(44f, 0.05f, 44f), Flat(FloorTone));

            _casterLook = Flat(Color.white);
            _targetLook = Flat(FoeTone);
            _caster = Dummy("Caster", _casterLook);
            _target = Dummy("Target", _targetLook);

            var go = new GameObject("Ring");
            go.transform.SetParent(transform, false);
            _ring = go.AddComponent<LineRenderer>();
            _ring.useWorldSpace = false;
            _ring.loop = true;
            _ring.positionCount = 48;
            _ring.widthMultiplier = 0.07f;
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ring.receiveShadows = false;
            var rm = Flat(Color.white);
            if (rm != null) _ring.sharedMaterial = rm;
            _ring.enabled = false;

            var lamp = new GameObject("Lamp");
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = new Vector3(3f, 7f, 3f);
            var l = lamp.AddComponent<Light>();
            l.type = LightType.Point;
            l.range = 26f;
            l.intensity = 1.1f;
            l.shadows = LightShadows.None;

            _texture = new RenderTexture(Wide, High, 16, RenderTextureFormat.ARGB32)
            {
                name = "MPL_Preview",
                antiAliasing = 1,
                useMipMap = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            _texture.Create();

            var eye = new GameObject("Eye");
            eye.transform.SetParent(transform, false);
            _camera = eye.AddComponent<Camera>();
            _camera.enabled = false;
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Backdrop;
            _camera.fieldOfView = 38f;
            _camera.nearClipPlane = 0.2f;
            _camera.farClipPlane = 70f;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.useOcclusionCulling = false;
            // The camera stays disabled so it never draws on its own. LateUpdate renders it only
            // on its own frames, into the texture.
            _camera.depth = -60f;
            _camera.depthTextureMode = DepthTextureMode.Depth;
            _camera.targetTexture = _texture;
        }

        // ------------------------------------------------------------------ being shown

        internal void Set(PreviewPane pane, PowerDef def, ShapeInfo shape, Affinity affinity)
        {
            _pane = pane;
            _def = def;
            _shape = shape;
            _affinity = affinity;
            _tone = MeginFx.Tone(affinity);
            // The pane, power and tone are stored even when the stage is broken or the input is
            // missing. Only the arranging is skipped.
            if (Broken || pane == null || shape == null) return;

            try
            {
                Sweep();
                Arrange();
                // The first cast starts shortly after the stage is set.
                _next = Time.time + (pane.Full ? 0.45f : Flash);
            }
            catch (Exception ex) { Fail(ex); }
        }

        // The dummies are at the feet of this body, and everything a cast shows happens in front
        // of it.
        private Vector3 Feet => transform.position;
        private Vector3 Ahead => transform.forward;
        private Vector3 Heart => _caster.position + Vector3.up;
        private Vector3 FoeFeet => transform.position + transform.forward * _pane.Reach;
        private Vector3 FoeHeart => _target.position + Vector3.up;

        private void Arrange()
        {
            float reach = _pane.Reach;
            _caster.localPosition = Vector3.zero;
            _target.localPosition = Vector3.forward * reach;

            if (_casterLook != null)
                _casterLook.color = new Color(_tone.r * 0.55f, _tone.g * 0.55f, _tone.b * 0.55f, 1f);

            // The scale ring is drawn around the caster's feet for a burst, cone, blades or figure,
            // around the target otherwise.
            bool around = _pane.Stage == "burst" || _pane.Stage == "cone"
                || _pane.Stage == "blades" || _pane.Stage == "figure";
            float ring = _pane.Ring;
            // Rings of 0.2 or less are not drawn. Struck uses the same threshold to decide on its
            // burst.
            _ring.enabled = ring > 0.2f;
            if (_ring.enabled)
            {
                // The ring is lifted 0.04 above the floor so the two do not flicker against each
                // other.
                _ring.transform.localPosition = (around ? Vector3.zero : Vector3.forward * reach)
                    + Vector3.up * 0.04f;
                for (int i = 0; i < _ring.positionCount; i++)
                {
                    // With 48 points each step is 7.5 degrees. Loop closes the circle without
                    // repeating the first point.
                    float a = i * Mathf.PI * 2f / _ring.positionCount;
                    _ring.SetPosition(i, new Vector3(Mathf.Cos(a) * ring, 0f, Mathf.Sin(a) * ring));
                }
                var color = new Color(_tone.r, _tone.g, _tone.b, 0.85f);
                _ring.startColor = color;
                _ring.endColor = color;
            }

            // Pulled back far enough that the whole of it is in the frame, and a little above the
            // line between the two, looking down on it. A burst is not looked across the way a bolt
            // is, so it is framed for its own size.
            float extent = around
                ? Mathf.Max(ring + 1f, reach + 1f)
                : reach * 0.5f + Mathf.Max(ring, 1.2f) + 1f;
            float height = 1f;
            Vector3 centre = around ? Vector3.forward * (reach * 0.3f) : Vector3.forward * (reach * 0.5f);
            if (_pane.Stage == "figure")
            {
                extent = Mathf.Max(extent, 5.5f);
                height = 1.7f;
            }
            // Shafts fall from above, so the eye is pulled back and raised.
            if (_pane.Stage == "sky") { extent += 1.5f; height = 2.2f; }
            Vector3 focus = centre + Vector3.up * height;

            // Close in, a few degrees above the horizon.
            Vector3 away = new Vector3(0.9f, 0.42f, -0.18f).normalized * (extent * 2.05f);
            _camera.transform.localPosition = focus + away;
            _camera.transform.localRotation = Quaternion.LookRotation(-away.normalized, Vector3.up);
            // The far plane grows with the extent so large rings stay inside it, and it never
            // drops below 40.
            _camera.farClipPlane = Mathf.Max(40f, extent * 5f);
        }

        // ------------------------------------------------------------------ the picture

        // What the last cast left behind is taken away before the next one is drawn.
        private void Sweep()
        {
            _flights.Clear();
            _later.Clear();
            // Destroy takes effect at the end of the frame. The lists are cleared now so that
            // nothing later in this frame touches old pieces.
            for (int i = 0; i < _made.Count; i++) if (_made[i] != null) Destroy(_made[i]);
            _made.Clear();
            // Resetting both dummies undoes a dash or a push-back from the previous cast.
            if (_caster != null) _caster.localPosition = Vector3.zero;
            if (_target != null && _pane != null) _target.localPosition = Vector3.forward * _pane.Reach;
        }

        // A picture has no sound, no camera shake and no collisions.
        private void Quiet(GameObject made)
        {
            foreach (var mono in made.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mono is ZSFX || mono is CamShaker || mono is ZSyncTransform)
                    Destroy(mono);
            }
            foreach (var audio in made.GetComponentsInChildren<AudioSource>(true))
            {
                audio.mute = true;
                audio.playOnAwake = false;
                audio.Stop();
            }
            foreach (var col in made.GetComponentsInChildren<Collider>(true)) col.enabled = false;
        }

        private GameObject Adopt(GameObject made)
        {
            if (made == null) return null;
            // Only loose objects are pulled under the stage, keeping their world position.
            // Anything already parented, such as pieces attached to a dummy, keeps its parent.
            if (made.transform.parent == null) made.transform.SetParent(transform, true);
            Quiet(made);
            _made.Add(made);
            return made;
        }

        private void Staged(Action show)
        {
            // Everything the shared effect code creates while show runs goes into _caught,
            // silenced. The previous sink and hush state are restored in finally even if show
            // throws, and what was caught is adopted so the next Sweep removes it.
            var saved = MeginFx.Caught;
            bool muted = MeginFx.Hush;
            MeginFx.Caught = _caught;
            MeginFx.Hush = true;
            try { show(); }
            finally
            {
                MeginFx.Caught = saved;
                MeginFx.Hush = muted;
                for (int i = 0; i < _caught.Count; i++) Adopt(_caught[i]);
                _caught.Clear();
            }
        }

        // Good for a beat that can wait a fixed moment: the receiving after the launching, the
        // impact pause at the end of a gaze.
        private void Later(float wait, Action run)
        {
            _later.Add(new Due { At = Time.time + wait, Run = run });
        }

        // ------------------------------------------------------------------ the flying

        // A held transform is moved, not run as physics, so what follows one owns the position
        // outright while it flies.
        private void Fly(Transform moved, Vector3 from, Vector3 to, float seconds, bool keep, Action landed)
        {
            // With no prefab to fly, the landing still fires after the same wait, so impacts and
            // flashes keep their timing.
            if (moved == null) { if (landed != null) Later(seconds, landed); return; }
            moved.position = from;
            _flights.Add(new Flight
            {
                Moved = moved, From = from, To = to, Start = Time.time,
                Seconds = Mathf.Max(0.05f, seconds), Keep = keep, Landed = landed
            });
        }

        // A cast prefab with everything that needs a network, a sound, and a body pushed taken off
        // it. What is left is only what it is: meshes and the particles meant for a hit.
        private GameObject Bare(string prefab, Vector3 at, Quaternion turn, float scale)
        {
            var src = !string.IsNullOrEmpty(prefab) && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (src == null || !FxApi.Allow()) return null;

            GameObject go;
            // The network view is kept from initialising while the copy is made. The flag is
            // restored in finally so other spawns in the game are unaffected even if Instantiate
            // throws.
            bool saved = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            // The copy is made under the inactive Cold holder, so none of its behaviours wake
            // before they are stripped.
            try { go = UnityEngine.Object.Instantiate(src, _cold); }
            finally { ZNetView.m_forceDisableInit = saved; }

            // Behaviours are stripped in several passes; the net view only goes after the first.
            for (int pass = 0; pass < 3; pass++)
            {
                foreach (var mono in go.GetComponentsInChildren<MonoBehaviour>(true))
                    if (mono != null && !(pass == 0 && mono is ZNetView)) UnityEngine.Object.DestroyImmediate(mono);
            }
            foreach (var col in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(col);
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(rb);
            foreach (var au in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(au);

            // Moving the copy out of the inactive holder and then activating it is the point where
            // it first becomes live, with nothing but meshes and particles left on it.
            go.transform.SetParent(transform, false);
            go.transform.position = at;
            go.transform.rotation = turn;
            // Size is clamped to 0.5 to 2, so a pane size of 3 scales the prefab by 2 and a size
            // of 0.2 scales it by 0.5.
            go.transform.localScale = go.transform.localScale * Mathf.Clamp(scale, 0.5f, 2f);
            if (!go.activeSelf) go.SetActive(true);
            _made.Add(go);
            return go;
        }

        // The legend's marks for one stage; only the opening stage takes the strong variant.
        private int Marks(int stage)
        {
            return CastFx.Marks(_pane.Tier, _pane.Mastery, _pane.Master, stage,
                stage == 0 && _pane.Strong);
        }

        // What a cast leaves on whatever it was thrown at: the legend's struck-mark at the target's
        // chest, and the target's flash. A power that deals no damage leaves no impact.
        private void Impact()
        {
            // A power with zero or negative damage never sets _flashed, so its target never
            // flashes.
            if (_pane.Built.Damage <= 0f) return;
            _flashed = Time.time;
            var at = FoeHeart;
            Staged(() => CastFx.StagedImpact((int)_affinity, at, Marks(1)));
        }

        // What a non-launching power made as it came up: the legend's own piece for it, when it has
        // one.
        private void Look(Vector3 at, Vector3 way)
        {
            Adopt(Looks.Show(_shape.id, _def.element, at, way, _pane.Size, true));
        }

        // ------------------------------------------------------------------ one cast

        private void Begin()
        {
            Sweep();
            var built = _pane.Built;
            var feet = Feet;
            var heart = Heart;
            var way = Ahead;

            // The stage and the mark, the way the caster knows them.
            Staged(() => CastFx.Staged((int)_affinity, _shape.family, feet, way, Marks(0)));
            // The shape's own look, drawn once a cast as the live cast shows it beside the
            // stage's pieces; a shape on the sign stage shows nothing else.
            Staged(() => PreviewLooks.Play(_shape, _def.element, feet, heart, FoeFeet, FoeHeart, way, _tone, _pane.Size));

            var element = Blows.ElementOf(_def.element);

            switch (_pane.Stage)
            {
                case "shot":
                    Shots(element);
                    // Twin casts repeat the whole volley 0.3 s later.
                    if (built.Twin) Later(0.3f, () => Shots(element));
                    break;
                case "sky":
                    Shafts(element);
                    break;
                case "burst":
                    Blast(element);
                    if (built.Twin) Later(0.3f, () => Blast(element));
                    break;
                case "cone":
                    // A cone has nothing to fly: the impact and the target being pushed back are
                    // what show it landing.
                    Look(heart + way, way);
                    Later(0.1f, () =>
                    {
                        Impact();
                        // The push-back is kept, and Sweep puts the target back at the start of
                        // the next cast.
                        Fly(_target, _target.position, _target.position + Ahead * 1.4f, Flash, true, null);
                    });
                    break;
                case "zone":
                    // The delay is computed while the loop runs, so the three strikes land at 0,
                    // 1.1 and 2.2 s.
                    for (int i = 0; i < 3; i++) Later(i * 1.1f, () => { Look(FoeFeet, Ahead); Impact(); });
                    break;
                case "self":
                    Look(feet, way);
                    break;
                case "next":
                    // LookNextHit arms a buff: nothing lands until a later swing does, so the one
                    // thing the caster can show is that it took.
                    Look(heart, way);
                    Later(1.1f, Impact);
                    break;
                case "dash":
                    Dash();
                    break;
                case "hold":
                    Look(FoeHeart, -way);
                    // Only the shape named pull drags the target to two units in front of the
                    // caster.
                    if (_shape.id == "pull") Fly(_target, _target.position, feet + way * 2f, 0.3f, true, null);
                    break;
                case "blades":
                    // The blades orbiting the caster.
                    Staged(() => Adopt(MadeLooks.Orbit(_caster, _tone, 3.9f,
                        Mathf.Clamp(built.Count, 1, 6), Mathf.Max(1f, _pane.Ring * 0.6f))));
                    Look(feet, way);
                    Later(1f, Impact);
                    break;
                case "stake":
                    Staged(() => Adopt(MadeLooks.Stake(FoeFeet, _tone, 3.9f)));
                    Look(FoeFeet, way);
                    Later(0.4f, Impact);
                    Later(2.2f, () => { Look(FoeFeet, Ahead); Impact(); });
                    break;
                case "figure":
                    Giant();
                    break;
            }
        }

        // A fan of bolts from the caster's hands, each flown across the room. The middle one lands
        // for the struck flash and the burst; the rest dissolve where they would.
        private void Shots(HitData.DamageType element)
        {
            var built = _pane.Built;
            var name = PowerApi.DefaultPrefab(CastKind.Shot, element);
            int count = Mathf.Clamp(built.Count, 1, MostShots);
            float reach = _pane.Reach;
            // Flight time is reach divided by speed, times 6, kept between 0.3 and 1.4 seconds.
            // With reach 10 and speed 60 the flight takes 1 s. With speed 20 it would take 3 s,
            // which is clamped to 1.4. A speed below 1 counts as 1.
            float flight = Mathf.Clamp(reach / Mathf.Max(1f, built.Speed) * 6f, 0.3f, 1.4f);
            Vector3 muzzle = Heart + Ahead * 0.6f;
            for (int i = 0; i < count; i++)
            {
                // Bolts are spread evenly across the spread angle. With count 3 and spread 30 the
                // turns are -15, 0 and 15 degrees. A single bolt goes straight.
                float turn = count > 1 ? Mathf.Lerp(-built.Spread * 0.5f, built.Spread * 0.5f, i / (float)(count - 1)) : 0f;
                var way = Quaternion.AngleAxis(turn, Vector3.up) * Ahead;
                // Only one bolt lands with a strike: index count/2. For 4 bolts that is index 2,
                // the one just right of centre.
                bool middle = i == count / 2;
                var go = Bare(name, muzzle, Quaternion.LookRotation(way), _pane.Size);
                // The muzzle is already 0.6 ahead of the caster, so each bolt travels reach minus
                // 0.6 and ends at the target's distance.
                Fly(go != null ? go.transform : null, muzzle, muzzle + way * (reach - 0.6f), flight, false,
                    middle ? (Action)Struck : null);
            }
        }

        private void Struck()
        {
            Impact();
            if (_pane.Ring > 0.2f) Adopt(Burst(Blows.ElementOf(_def.element), FoeFeet));
        }

        // The Shafts: a spread of bolts driven down across the target's ring.
        private void Shafts(HitData.DamageType element)
        {
            string name = PowerApi.DefaultPrefab(CastKind.Shot, element);
            // The number of shafts is the pane's hit count, capped by whatever FxApi.Many allows.
            int count = Mathf.Min(_pane.Hits, FxApi.Many(4, 8));
            // a piece falling needs a room it can fall into
            float spread = Mathf.Max(0.5f, _pane.Ring);
            for (int i = 0; i < count; i++)
            {
                // This is declared inside the loop, so each closure keeps its own value. Only the
                // first shaft to fall strikes.
                bool have = i == 0;
                Later(i * 0.14f, () =>
                {
                    float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    // Taking the square root of the random value spreads the landing points evenly
                    // over the disk rather than bunching them at the centre.
                    float r = spread * Mathf.Sqrt(UnityEngine.Random.value);
                    var at = FoeFeet + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                    // Each shaft starts 7 above its landing point and 1.5 back toward the caster,
                    // so it falls at a slant that faces the camera.
                    var start = at + Vector3.up * 7f - Ahead * 1.5f;
                    var go = Bare(name, start, Quaternion.LookRotation((at - start).normalized), _pane.Size);
                    Fly(go != null ? go.transform : null, start, at, 0.4f, false, have ? (Action)Impact : null);
                });
            }
        }

        // One shared burst, at the caster's feet for a self-centred power and so for every burst on
        // it: not one copy of the prefab per burst.
        private void Blast(HitData.DamageType element)
        {
            Adopt(Burst(element, Feet));
            Later(0.15f, Impact);
        }

        private GameObject Burst(HitData.DamageType element, Vector3 at)
        {
            bool saved = ZNetView.m_forceDisableInit;
            ZNetView.m_forceDisableInit = true;
            try
            {
                return FxApi.Show(PowerApi.DefaultPrefab(CastKind.Burst, element),
                    at, Quaternion.identity, FxApi.Big(0.7f, 1f) * _pane.Size, 3f, 1);
            }
            finally { ZNetView.m_forceDisableInit = saved; }
        }

        private void Dash()
        {
            var from = Feet;
            var to = from + Ahead * Mathf.Max(1f, _pane.Reach - 1.2f);
            if (_shape.id == "slip")
            {
                Look(from, Ahead);
                // This shape only moves the caster; it has no landing strike.
                Later(0.35f, () => Fly(_caster, from, to, 0.18f, true, null));
                return;
            }
            Later(0.35f, delegate
            {
                Fly(_caster, from, to, 0.22f, true, () =>
                {
                    Look(to, to - from);
                    Impact();
                });
            });
        }

        // A figure summoned 3 tall: the caster gathers it, it is raised beside them and swings
        // across the room, and the foe is struck three times as it goes.
        private void Giant()
        {
            var built = _pane.Built;
            var feet = Feet;
            var way = Ahead;
            var heart = Heart;
            Staged(() => MeginFx.Show("charge_" + Mathf.Max(1, _pane.Tier).ToString(), heart,
                Quaternion.LookRotation(way), 1.2f, 1f, 1, new FxStyle { Tone = _tone, Loop = true,
                    Particles = 40 }));

            int count = Mathf.Clamp(built.Count, 1, MostShots * 2);
            // Tick is floored at 0.06 and stretched by 1.6. A tick of 0.5 becomes 0.8 s between
            // swings.
            float tick = Mathf.Max(0.06f, built.Tick) * 1.6f;
            Later(0.9f, () =>
            {
                // The figure lives for all its swings plus 1.2 s. With 4 swings at 0.8 s that is
                // 4.4 s, so it is gone before the next 6 s cycle.
                var giant = Figure.Raise(feet, way, _tone, FigureTall, false, count * tick + 1.2f);
                if (giant == null) return;
                Adopt(giant.gameObject);
                // The figure swings at the same tempo as the live one.
                giant.Canned(count + 1, tick, Mathf.Max(2f, _pane.Reach), built.Spread);
            });
            // A foe struck three times as it is walked past, so the flash is seen three times.
            for (int i = 0; i < 3; i++)
                Later(1.5f + i * (count * tick / 3f), Impact);
        }

        // ------------------------------------------------------------------ running

        private void Update()
        {
            if (Broken || _pane == null || _shape == null || _camera == null) return;
            try { Step(); }
            catch (Exception ex) { Fail(ex); }
        }

        private void Step()
        {
            float now = Time.time;
            if (now >= _next)
            {
                // The next cycle is booked before Begin runs, so casts come every Cycle (4.5 s),
                // or every FigureCycle (6 s) for a figure, from the moment each one starts.
                _next = now + (_pane.Stage == "figure" ? FigureCycle : Cycle);
                Begin();
            }

            // Walked backwards so that an action which calls Later appends beyond the current
            // index and is not reached until a later frame. Each entry is removed before it runs,
            // so an entry that throws is not run again.
            for (int i = _later.Count - 1; i >= 0; i--)
            {
                if (now < _later[i].At) continue;
                var run = _later[i].Run;
                _later.RemoveAt(i);
                run();
            }

            // Walked backwards for the same reason: a Landed callback may start a new flight, and
            // that flight begins on the next frame.
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                var f = _flights[i];
                // A moved object that has already been destroyed, for instance by Sweep, compares
                // equal to null here. Its flight is dropped without calling Landed.
                if (f.Moved == null) { _flights.RemoveAt(i); continue; }
                // Seconds is never below 0.05, so this division cannot be by zero.
                float k = Mathf.Clamp01((now - f.Start) / f.Seconds);
                f.Moved.position = Vector3.Lerp(f.From, f.To, k);
                if (k < 1f) continue;
                _flights.RemoveAt(i);
                // Kept transforms are the dummies and must survive the flight. Bolts are thrown
                // away once they arrive.
                if (!f.Keep) Destroy(f.Moved.gameObject);
                if (f.Landed != null) f.Landed();
            }

            // The struck mark: the target flashes bright and fades back.
            if (_targetLook != null)
            {
                // _flashed starts at -10, so the target shows its plain tone until the first
                // impact. Afterwards it fades from white back to FoeTone over Flash (0.25 s).
                float k = 1f - Mathf.Clamp01((now - _flashed) / Flash);
                _targetLook.color = Color.Lerp(FoeTone, Color.white, k);
            }
        }

        private void LateUpdate()
        {
            if (Broken || _camera == null || _texture == null || _pane == null) return;
            // Two stages take turns, each drawing every other frame.
            if ((Time.frameCount & 1) != (_odd ? 1 : 0)) return;
            try { _camera.Render(); }
            catch (Exception ex) { Fail(ex); }
        }

        // ------------------------------------------------------------------ putting it away

        private void OnDestroy()
        {
            // The texture is taken off the camera before it is released, so the camera holds no
            // freed target.
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                UnityEngine.Object.Destroy(_texture);
                _texture = null;
            }
            for (int i = 0; i < _own.Count; i++) if (_own[i] != null) Destroy(_own[i]);
            _own.Clear();
            // Objects under the stage go with it, so the lists are only emptied here.
            _made.Clear();
            _flights.Clear();
            _later.Clear();
        }

        private sealed class Flight
        {
            internal Transform Moved;
            internal Vector3 From, To;
            internal float Start, Seconds;
            internal bool Keep;
            internal Action Landed;
        }

        private sealed class Due
        {
            internal float At;
            internal Action Run;
        }
    }
}
