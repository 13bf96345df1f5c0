using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Rune and shape Megin dress tuned by how the kit does it: feathers of colored
    /// sparks that rise and fade with no glow, each spell its own feel. A frost ray
    /// looks like frost—crystalline shards, not colored sparks. Fire is the quick orb,
    /// the pull and the fetter are threads drawn across the world to their caster, and
    /// the duration effects are worn—a hull limned along its edges, health spilling
    /// back, Coat running along the arms, a moving hull of mist—and they end in a fade.
    /// Effects are lighter at the lowest graphics level.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    internal static class PowerFx
    {
        private const float WearCheck = 0.25f;
        private const float SeekShots = 1.4f;
        private const float SeekReach = 60f;

        private static bool Light { get { return MeginFx.Level == 0; } }
        /// <summary>A plain sprite made to take a colour—the thread, the dash, the trail take it.</summary>
        private static Material _line;
        private static Material LineMaterial
        {
            get
            {
                // A material destroyed elsewhere compares equal to null, so it is rebuilt here on
                // the next use.
                if (_line == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    // If the shader can't be found, null comes back and every caller skips its
                    // trail or line.
                    if (shader == null) { return null; }
                    // HideAndDontSave keeps the shared material out of the scene and stops it from
                    // being unloaded with one.
                    _line = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                }
                return _line;
            }
        }
        private static readonly Color Poison = new Color(0.45f, 0.85f, 0.30f);
        private static readonly Color Spirit = new Color(0.82f, 0.90f, 1f);

        /// <summary>Each duration effect currently worn, by who and which rune—one at a time, so
        /// a rune falling away and taking again never stacks a second cloud.</summary>
        private static readonly Dictionary<string, GameObject> Worn =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);

        /// <summary>Clears the worn-effect table when the world lets go.</summary>
        internal static void Forget()
        {
            // Effects already destroyed by Unity show as null here and are skipped before the
            // table is emptied.
            foreach (GameObject made in Worn.Values)
            {
                if (made != null) { UnityEngine.Object.Destroy(made); }
            }
            Worn.Clear();
        }

        /// <summary>
        /// The orb the Megin element throws: the first known prefab among its element's shots,
        /// the fire orb leading with the staff's fireball; any other element takes the ice shots.
        /// Falls back to the default prefab. Weapon casts keep their own arrow.
        /// </summary>
        internal static string ShotPrefab(string shape, string element, HitData.DamageType type, CastKind kind)
        {
            // Every cast kind except Shaped goes straight to the default prefab, without looking
            // at the element.
            if (kind != CastKind.Shaped) { return PowerApi.DefaultPrefab(kind, type); }
            string[] candidates;
            switch (element)
            {
                case "fire":
                    // Both fire lists hold the same two prefabs. The orb shape only changes which
                    // one is tried first.
                    candidates = shape == "orb"
                        ? new[] { "staff_fireball_projectile", "Imp_fireball_projectile" }
                        : new[] { "Imp_fireball_projectile", "staff_fireball_projectile" };
                    break;
                case "frost": candidates = new[] { "DvergerStaffIce_projectile", "staff_iceshard_projectile" }; break;
                case "lightning": candidates = new[] { "staff_lightning_projectile", "JotunWitch_projectile_lightningbolt" }; break;
                default: candidates = new[] { "DvergerStaffIce_projectile", "staff_iceshard_projectile" }; break;
            }
            // Candidates are tried in order, and the first prefab the game knows wins. If none is
            // known, the default prefab is used.
            foreach (string name in candidates)
            {
                if (PowerApi.PrefabKnown(name)) { return name; }
            }
            return PowerApi.DefaultPrefab(kind, type);
        }

        private static bool Natural(string element)
        { return element == "fire" || element == "frost" || element == "lightning"; }

        /// <summary>
        /// The tint a shaped shot's glow is keyed to: poison and spirit keep their own
        /// colours, every other element borrows the caster's colour.
        /// </summary>
        internal static Color ShotTone(string element, Color affinity)
        {
            switch (element)
            {
                case "poison": return Poison;
                case "spirit": return Spirit;
                default: return affinity;
            }
        }

        /// <summary>
        /// A shaped cast's orb is dressed as it leaves: feathers of its element's own glow, a
        /// trail, and gravity cleared. Natural shots keep their own fiction and get the trail
        /// and the float only. The trail is a TrailRenderer on the plain sprite material.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static void Loosed(Projectile __instance, object[] __args)
        {
            try
            {
                // The first argument of Projectile.Setup is read as the owner. Anything that is
                // not a Character leaves caster null, and the shot is left undressed.
                Character caster = __args != null && __args.Length > 0 ? __args[0] as Character : null;
                Live warding = HitWatch.Current;
                // Only the local player's shots, while a cast is being watched.
                if (warding == null || __instance == null || caster == null
                    || caster != Player.m_localPlayer || !Lodge.On) { return; }
                // No gravity: a dressed bolt flies straight.
                __instance.m_gravity = 0f;
                // A build without a radius loses the projectile's area damage, so only casts with
                // a radius splash.
                if (warding.Built == null || warding.Built.Radius <= 0f) { __instance.m_aoe = 0f; }
                Dress(__instance.gameObject,
                    warding.Def != null ? warding.Def.element : "megin", MeginFx.Tone(warding.Own));
            }
            catch (Exception) { }
        }

        internal static void Dress(GameObject shot, string element, Color affinity)
        {
            // MeginShot marks a shot as dressed. Loosed and Seek can both reach the same
            // projectile, and this check keeps it from getting a second glow or trail.
            if (shot == null || shot.GetComponent<MeginShot>() != null) { return; }
            // The owner-side glow: feathers and lights while the shot flies, so the caster
            // sees their own element as other people do.
            shot.AddComponent<MeginShot>();
            // Fire, frost and lightning prefabs already carry their own look, so only the other
            // elements get added sparks and lights.
            if (!Natural(element))
            {
                MeginFx.Dress(shot, new FxStyle
                {
                    Tone = ShotTone(element, affinity),
                    Mute = false,
                    KeepScripts = true,
                    Particles = Light ? 16 : 40,
                    Lights = Light ? 0 : 1,
                    LightPower = 0.45f,
                    LightRange = 3f
                });
            }
            // A fine pale thread trailing the orb—every element. A plain tinted sprite
            // the shot carries with its own motion, fading toward the tail.
            Material line = LineMaterial;
            if (line == null) { return; }
            TrailRenderer trail = shot.AddComponent<TrailRenderer>();
            trail.sharedMaterial = line;
            trail.time = Light ? 0.15f : 0.32f;
            trail.startWidth = Light ? 0.10f : 0.20f;
            trail.endWidth = 0f;
            trail.minVertexDistance = 0.2f;
            trail.numCapVertices = 2;
            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            trail.receiveShadows = false;
            // The trail starts at 0.65 alpha in the caster's colour and fades to fully clear at
            // its tail.
            trail.startColor = new Color(affinity.r, affinity.g, affinity.b, 0.65f);
            trail.endColor = new Color(affinity.r, affinity.g, affinity.b, 0f);
        }

        /// <summary>
        /// The rain's orbs—and any volley—dressed as they split off: their type and
        /// direction are set after the spawn, so they are looked for every tenth of a
        /// second for a short while, within reach of the caster, each dressed once.
        /// </summary>
        internal static IEnumerator Seek(Character caster, string element, Color affinity)
        {
            float until = Time.time + SeekShots;
            var beat = new WaitForSeconds(0.1f);
            // The search stops after SeekShots seconds, or as soon as the caster is gone.
            while (Time.time < until && caster != null)
            {
                Vector3 at = caster.transform.position;
                // This scans every projectile in the scene on each tenth of a second beat, but
                // only for the short seek window.
                foreach (Projectile shot in UnityEngine.Object.FindObjectsOfType<Projectile>())
                {
                    if (shot == null || shot.GetComponent<MeginShot>() != null
                        || (shot.transform.position - at).sqrMagnitude > SeekReach * SeekReach) { continue; }
                    string name = shot.gameObject.name;
                    // Unity names spawned copies like "staff_fireball_projectile(Clone)". The name
                    // is cut at the first parenthesis so it matches the plain names in OurShots. A
                    // name that starts with "(" is left whole.
                    int paren = name.IndexOf('(');
                    if (paren > 0) { name = name.Substring(0, paren); }
                    // Only the known spell orbs.
                    if (OurShots.Contains(name.Trim()))
                    { Dress(shot.gameObject, element, affinity); }
                }
                yield return beat;
            }
        }

        private static readonly HashSet<string> OurShots = new HashSet<string>(StringComparer.Ordinal)
        { "staff_fireball_projectile", "Imp_fireball_projectile", "DvergerStaffIce_projectile",
          "staff_iceshard_projectile", "staff_lightning_projectile",
          "JotunWitch_projectile_lightningbolt" };

        /// <summary>A humanoid's hand socket—where the arrow sits in it and the torch takes it.</summary>
        internal static Transform Hand(Character who, bool left)
        {
            VisEquipment vis = who != null ? who.GetComponent<VisEquipment>() : null;
            if (vis == null) { return null; }
            return left ? vis.m_leftHand : vis.m_rightHand;
        }

        /// <summary>The hand gathering: the palm takes a ball of Megin's light—the caster's
        /// own colour—and holds it through the channel, rising and fading as the cast ends.</summary>
        internal static void Gather(Character who, Color tone, float seconds)
        {
            if (who == null) { return; }
            // The gathering lasts between half a second and three seconds. A 5-second channel
            // shows for 3 seconds, and a 0.2-second one shows for 0.5.
            float life = Mathf.Clamp(seconds, 0.5f, 3f);
            int count = Light ? 10 : 18;
            Transform hand = Hand(who, false);
            Transform off = Hand(who, true);
            Vector3 chest = who.GetCenterPoint();
            MeginFx.Show("gather", hand != null ? hand.position : chest, Quaternion.identity,
                0.45f, life, 1, new FxStyle
                {
                    Tone = tone, Particles = count, Speed = 0.9f, Loop = seconds > 0.8f,
                    Follow = hand != null ? hand : who.transform
                });
            // The off hand too, when the hands show: one palm catching light out of nothing
            // is a spell and one palm isn't—the stance Megin's rune-keep learns is two.
            if (off != null && !Light)
            {
                MeginFx.Show("gather", off.position, Quaternion.identity, 0.4f, life, 1,
                    new FxStyle { Tone = tone, Particles = count, Speed = 0.9f, Loop = seconds > 0.8f, Follow = off });
            }
        }

        /// <summary>The hit effect and sound of the shot's element, sized by the cast.</summary>
        internal static void Hit(string element, Vector3 at, Color tone, float size)
        {
            string kind = Kind(element);
            // Only elements outside the five named kinds are tinted to the caster. Poison keeps
            // its own green, and spirit is tinted with its own pale colour.
            bool tinted = !Natural(element) && element != "poison" && element != "spirit";
            MeginFx.Show("hit_" + kind, at, Quaternion.identity,
                Mathf.Clamp(0.7f * size, 0.4f, 1.2f), 1.5f, 0, new FxStyle
                {
                    Tone = tinted ? tone : ShotTone(element, tone), Tint = tinted || element == "spirit",
                    Particles = Light ? 12 : 24,
                    Lights = Light || MeginFx.Level == 1 ? 0 : 1, LightPower = 0.4f, LightRange = 2.5f
                });
            MeginFx.Sound("sound_hit_" + kind, at);
        }

        /// <summary>
        /// Any element outside the five named ones falls back to the "megin" effect and sound.
        /// </summary>
        private static string Kind(string element)
        {
            return element == "fire" || element == "frost" || element == "lightning"
                   || element == "poison" || element == "spirit" ? element : "megin";
        }

        /// <summary>
        /// The shaped casts' marks and their effects for motion the orb doesn't show: the pull and the
        /// fetter's threads drawn across the world to their caster, Rush's jump and Slip's slide, the
        /// duration effects worn—on the body or on the hand—the mist, snare and stake zones, and the
        /// quake's burst and ring.
        /// </summary>
        internal static void Shape(Character who, string shape, string element, Vector3 at, Vector3 dir, Color tone, float size)
        {
            if (who == null || string.IsNullOrEmpty(shape)) { return; }
            ShapeInfo info = Catalog.Shape(shape);
            // A direction longer than a unit vector carries the rune's length in seconds, so a dir
            // of magnitude 12 means 12 seconds. Otherwise the catalog's time is used, and with no
            // catalog entry it is 0, which makes Wear and Zone draw nothing because both skip
            // anything at or under 0.1 seconds.
            float seconds = dir.magnitude > 1.01f ? dir.magnitude : info != null ? info.time : 0f;
            switch (shape)
            {
                // The change of form: limned along its own edges, renewed while it holds
                case "ironhide":
                case "mend":
                case "skin":
                case "bulwark":
                case "foresight":
                    Wear(who, shape, "wear", tone, seconds, false); break;
                case "coat":
                case "strike":
                case "brand":
                    Wear(who, shape, "wear_hand", tone, seconds, true); break;
                case "mist":
                case "snare":
                case "stake":
                    Zone(who, shape, at, info != null ? info.radius : 4f, tone, seconds); break;
                // Rush's dir points from where the caster stood to where they landed. Slip's dir
                // points forward from where they are now.
                case "rush": Dash(at - dir, at, tone); break;
                case "slip": Dash(at, at + dir, tone); break;
                case "quake":
                    // The quake burst is drawn only for other casters. The local player's own cast
                    // is left without it, and everyone gets the ring.
                    if (who != global::Player.m_localPlayer)
                    {
                        MeginFx.Show("burst_" + Kind(element), at, Quaternion.identity,
                            Mathf.Clamp(size, 0.6f, 1.4f), 2.5f, 1, new FxStyle
                            { Tone = tone, Tint = !Natural(element), Particles = Light ? 16 : 36 });
                    }
                    // A radius of 5 gives a scale of 1.25, and the result is kept between 0.6 and
                    // 1.6.
                    MeginFx.Show("zone", at, Quaternion.identity, Mathf.Clamp((info != null ? info.radius : 5f) / 4f, 0.6f, 1.6f),
                        1.2f, 1, new FxStyle { Tone = tone, Particles = Light ? 12 : 28 });
                    break;
                case "pull":
                case "hush":
                case "thread":
                    Tether(who, at, tone); break;
                case "mark":
                case "fetter":
                    // The thread to where they went; on a marked one the mark itself wears it
                    Tether(who, at, tone);
                    // The mark or fetter is worn by the nearest living figure within 2.5 of the
                    // point, never by the caster. It is keyed by that figure's id.
                    Character drawn = Nearest(at, who);
                    if (drawn != null) { Wear(drawn, shape, "wear", tone, seconds, false); }
                    break;
            }
        }

        /// <summary>The figure nearest a point (the one the cast just took)—the thread's far end.</summary>
        private static readonly List<Character> Near = new List<Character>();
        private static Character Nearest(Vector3 at, Character not)
        {
            // One shared list is reused and emptied before and after each call, so nothing carries
            // over between calls.
            Near.Clear();
            Character.GetCharactersInRange(at, 2.5f, Near);
            Character best = null;
            float bestD = float.MaxValue;
            foreach (Character c in Near)
            {
                if (c == null || ReferenceEquals(c, not) || c.IsDead()) { continue; }
                float d = (c.GetCenterPoint() - at).sqrMagnitude;
                if (d < bestD) { bestD = d; best = c; }
            }
            Near.Clear();
            return best;
        }

        /// <summary>Holds a duration effect on its target while the rune cast lasts—one at a time by
        /// who and which rune, so a rune falling away and taking again never stacks a second cloud.
        /// The move's native length is the watch: the owner's kit reports each fall away (the
        /// status's empty), and the rest—other wearers, other casters, seen too far off to watch—
        /// are gone by that length, which the kit gave them.</summary>
        private static void Wear(Character who, string shape, string look, Color tone, float seconds, bool onHand)
        {
            if (who == null || seconds <= 0.1f) { return; }
            // The key is the wearer's instance id plus the rune, for example "-5120:coat". The
            // same rune on the same figure always lands on one slot, while different runes on one
            // figure each get their own.
            string key = who.GetInstanceID() + ":" + shape;
            // The earlier effect under this key is destroyed before the new one is drawn, so a
            // rune that takes again replaces its cloud instead of adding a second.
            if (Worn.TryGetValue(key, out GameObject old) && old != null) { UnityEngine.Object.Destroy(old); }
            Worn.Remove(key);
            if (Light)
            {
                MeginFx.Show("fade", who.GetCenterPoint(), Quaternion.identity, 0.6f, 1.2f, 1,
                    new FxStyle { Tone = tone, Particles = 10, Follow = who.transform });
                return;
            }
            Transform hand = onHand ? Hand(who, false) : null;
            Transform follow = hand != null ? hand : who.transform;
            Vector3 at = hand != null ? hand.position : who.GetCenterPoint();
            GameObject made = MeginFx.Show(look, at, Quaternion.identity,
                onHand ? 0.4f : 0.65f, seconds + 1f, 1, new FxStyle
                {
                    Tone = tone, Loop = true, Particles = onHand ? 10 : 14, Speed = 0.7f, Dense = 0.6f, Follow = follow
                });
            if (made == null) { return; }
            Worn[key] = made;
            MidgardApi.Run(Wearing(who, shape, key, made, tone, seconds));
        }

        /// <summary>A duration rune's status id, where its fall away can be watched locally.</summary>
        private static int StatusOf(string shape)
        {
            switch (shape)
            {
                case "ironhide": return 0;
                case "mend": return 1;
                case "coat": return 4;
                case "skin": return 6;
                case "bulwark": return 7;
                case "foresight": return 8;
                case "strike":
                case "brand": return 5;
                default: return -1;
            }
        }

        /// <summary>Holds the effect while its wearer is living and the cast lasts; by the time either
        /// ends—or the native length passes—it lets go, and the rune's fade goes with it.
        /// A duration rune's wear ends when its wearer's status falls away—the instant, checked
        /// from the owner's kit; a figure the kit only reads by position falls away by the
        /// rune's native length, which the kit gave it.</summary>
        private static IEnumerator Wearing(Character who, string shape, string id, GameObject made, Color tone, float seconds)
        {
            float until = Time.time + seconds;
            int status = StatusOf(shape);
            // StatusOf returns -1 for runes it doesn't list, and those are never checked against
            // Statuses.
            bool mine = who == Player.m_localPlayer && status >= 0;
            // The rune lands after its wear is drawn: give it a breath to be on the party
            // before the status's absence means 'fallen away'.
            float grace = Time.time + 0.6f;
            var beat = new WaitForSeconds(WearCheck);
            // Destroyed Unity objects compare equal to null, so a wearer that is despawned or an
            // effect that is removed elsewhere also ends the loop.
            while (Time.time < until && made != null && who != null && !who.IsDead())
            {
                // Only the local player's own runes with a known status id can end early. Every
                // other wearer runs the full length.
                if (mine && Time.time > grace && !Statuses.Has((Player)who, status)) { break; }
                yield return beat;
            }
            if (made != null) { UnityEngine.Object.Destroy(made); }
            // The slot is cleared only if it still holds this object. A newer Wear may already
            // have put its own effect under the key, and removing that would leave it untracked.
            if (Worn.TryGetValue(id, out GameObject now) && now == made) { Worn.Remove(id); }
            // A wearer that died or is gone gets no closing fade.
            if (who != null && !who.IsDead())
            {
                MeginFx.Show("fade", who.GetCenterPoint(), Quaternion.identity, 0.55f, 1.2f, 1,
                    new FxStyle { Tone = tone, Particles = 12, Follow = who.transform });
            }
        }

        /// <summary>Plants the mist marker sized to its radius while it holds,
        /// then lets it go with a small fade where it stood.</summary>
        private static void Zone(Character who, string shape, Vector3 at, float radius, Color tone, float seconds)
        {
            if (seconds <= 0.1f) { return; }
            // A radius of 4 gives a scale of 1, and 8 gives 1.6, the cap. A radius of 2 is raised
            // to the 0.6 floor.
            float scale = Mathf.Clamp(radius / 4f, 0.6f, 1.6f);
            // At the lowest graphics level, only a brief marker is shown, not one held for the
            // rune's length.
            if (Light)
            {
                MeginFx.Show("zone", at, Quaternion.identity, scale, 1.5f, 1,
                    new FxStyle { Tone = tone, Particles = 12 });
                return;
            }
            // Stays at the point where the cast landed for the rune's length.
            GameObject made = MeginFx.Show("zone", at, Quaternion.identity, scale, seconds + 1f, 1,
                new FxStyle { Tone = tone, Loop = true, Particles = 24, Speed = 0.6f, Dense = 0.7f });
            if (made != null) { MidgardApi.Run(Fading(made, at, tone, seconds, scale)); }
        }

        private static IEnumerator Fading(GameObject made, Vector3 at, Color tone, float seconds, float scale)
        {
            // The fade plays where the zone stood even if its marker was already removed.
            yield return new WaitForSeconds(seconds);
            if (made != null) { UnityEngine.Object.Destroy(made); }
            MeginFx.Show("fade", at + Vector3.up * 0.3f, Quaternion.identity, scale * 0.8f, 1.5f, 1,
                new FxStyle { Tone = tone, Particles = 14 });
        }

        /// <summary>Rush's jump: the hand's echo at the new place—plus a short streak from where
        /// it stood, so the eye catches the motion.</summary>
        private static void Dash(Vector3 from, Vector3 to, Color tone)
        {
            // The streak is raised one unit so it runs at about chest height rather than along the
            // ground.
            Vector3 chest = Vector3.up * 1f;
            Streak(from + chest, to + chest, tone, Light ? 0.25f : 0.5f, Light ? 0.25f : 0.45f);
            MeginFx.Show("dash", from, Quaternion.identity, 0.7f, 1.2f, 1, new FxStyle { Tone = tone, Particles = Light ? 10 : 20 });
            if (!Light) { MeginFx.Show("dash", to, Quaternion.identity, 0.7f, 1.2f, 1, new FxStyle { Tone = tone, Particles = 20 }); }
        }

        /// <summary>A thread drawn across the world from the caster to the cast's point: from
        /// their hand when it shows, else from their chest.</summary>
        private static void Tether(Character who, Vector3 at, Color tone)
        {
            // Threads are not drawn at all at the lowest graphics level.
            if (Light) { return; }
            Transform hand = Hand(who, false);
            Vector3 to = hand != null ? hand.position : who.GetCenterPoint();
            Streak(to, at, tone, 0.12f, 0.4f);
        }

        /// <summary>A thin line worked as its own object—LineRenderer draws between the two
        /// given points—and faded out on its own. Used for motion the orb itself doesn't make:
        /// the fetter and pull threads to their caster, Rush's dash, Slip's slide.</summary>
        internal static void Streak(Vector3 from, Vector3 to, Color tone, float width, float life)
        {
            Material line = LineMaterial;
            // Points closer together than 0.2 units (0.04 squared) draw no line.
            if (line == null || (to - from).sqrMagnitude < 0.04f) { return; }
            var made = new GameObject("MPL_MeginStreak");
            LineRenderer lr = made.AddComponent<LineRenderer>();
            lr.sharedMaterial = line;
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            lr.startWidth = width;
            lr.endWidth = width * 0.4f;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // The line starts at 0.6 alpha and thins to 0.15 at its far end. MeginFade takes the
            // starting colour to fade it out over its life.
            Color c = new Color(tone.r, tone.g, tone.b, 0.6f);
            lr.startColor = c;
            lr.endColor = new Color(tone.r, tone.g, tone.b, 0.15f);
            var fade = made.AddComponent<MeginFade>();
            fade.Line = lr; fade.Tone = c; fade.Life = life;
        }
    }
}
