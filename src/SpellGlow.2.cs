/*
 * Builds and maintains the particle, line and light visuals for spells, driven by Step, which is
 * meant to run every frame. On each call Step updates the local player's hand pose and glow
 * charge. At most once per 0.25 s it reads each player's packed spell values: the local player's
 * come from Spellcraft and other players' from ints on their ZDO. It then reconciles per-player
 * hand glows, mantles, streams, wards and veils against those values. That state lives in static
 * dictionaries keyed by Unity instance IDs, and Forget destroys everything they own and clears
 * them. The other internal methods spawn one-off area and target effects, nearly all through
 * Emitter, which returns null when the sprite shader cannot be found; callers then drop or skip
 * that part.
 */
using System;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    internal static class SpellGlow
    {
        /// <summary>
        /// Upper bound on every light's intensity: Lamp clamps its power to this, so a requested
        /// power above 0.29 yields 0.29.
        /// </summary>
        internal const float MostLight = 0.29f;
        /// <summary>
        /// Range of the small point light Make adds to a hand glow when detail is not low.
        /// </summary>
        internal const float MostRange = 1.5f;
        /// <summary>
        /// Height in metres added above the floor point for ground circles, the rune glyph and rune
        /// embers, so those lines sit above the terrain surface.
        /// </summary>
        internal const float OverGrass = 0.45f;

        /// <summary>
        /// Interval in seconds between Step's reconcile passes; the per-frame work before the
        /// throttle is not limited by it.
        /// </summary>
        const float Every = 0.25f;
        /// <summary>
        /// Distance in metres within which other players' hands and mantles are read; farther
        /// players are treated as holding nothing, so anything they wore is stripped.
        /// </summary>
        const float Reach = 45f;
        /// <summary>
        /// Vertex count for every circle drawn here (ground circles, ward hoops, bond rings),
        /// giving 9 degrees between neighbouring points.
        /// </summary>
        const int Points = 40;

        /// <summary>
        /// Soft round sprite texture built once by Dot and shared through the particle material.
        /// </summary>
        static Texture2D _dot;

        /// <summary>
        /// Backing field for Soft; it stays null while the sprite shader cannot be found, so
        /// creation is tried again on each access.
        /// </summary>
        static Material _soft;

        /// <summary>
        /// Backing field for LineMaterial, untextured, with the same retry when the shader cannot
        /// be found.
        /// </summary>
        static Material _line;

        /// <summary>
        /// Time at which Step's next reconcile pass may run; Forget resets it to 0 so the pass
        /// after a teardown runs immediately.
        /// </summary>
        static float _next;
        const float SeenHold = 0.6f;

        /// <summary>
        /// Material for reveal rings that draws over other geometry; see Through.
        /// </summary>
        static Material _through;

        /// <summary>
        /// Set on the first access to Through so the shader lookup happens at most once; if it
        /// fails, Through falls back to LineMaterial from then on.
        /// </summary>
        static bool _throughTried;

        /// <summary>
        /// Hand glows worn by one player. Index 0 is the right hand and 1 the left in both arrays;
        /// Packed keeps the masked value last applied to that hand so Wear can tell whether
        /// anything changed.
        /// </summary>
        sealed class Worn
        {
            internal Player Who;
            internal readonly GameObject[] Made = new GameObject[2];
            internal readonly int[] Packed = new int[2];
        }

        /// <summary>
        /// Worn records keyed by player instance ID. An entry is only added once a player shows a
        /// glow in at least one hand, and is removed when its player is destroyed or on Forget.
        /// </summary>
        static readonly Dictionary<int, Worn> All = new Dictionary<int, Worn>();

        /// <summary>
        /// Scratch list reused by Step to collect dead entries, since All cannot be modified while
        /// it is being enumerated.
        /// </summary>
        static readonly List<int> Gone = new List<int>();

        /// <summary>
        /// Streams and wards keyed by instance ID times four plus a slot: 0 and 1 are the right and
        /// left hand streams, 2 is the ward. Each player thus owns four consecutive keys, and the
        /// long type keeps the multiplication from overflowing int.
        /// </summary>
        static readonly Dictionary<long, SpellStream> Streams = new Dictionary<long, SpellStream>();

        /// <summary>
        /// ZDO key under which another player's packed right-hand spell is read.
        /// </summary>
        static readonly int RightHash = global::StringExtensionMethods.GetStableHashCode("MPL_SpellR");

        /// <summary>
        /// ZDO key under which another player's packed left-hand spell is read.
        /// </summary>
        static readonly int LeftHash = global::StringExtensionMethods.GetStableHashCode("MPL_SpellL");

        /// <summary>
        /// ZDO key for another player's packed mantle value; the local player's comes from
        /// Spellcraft.CloakPack instead.
        /// </summary>
        static readonly int FxHash = global::StringExtensionMethods.GetStableHashCode("MPL_SpellFx");

        /// <summary>
        /// Mantle object per player instance ID, and in MantlePack the packed value it was built
        /// from, so WearMantle only rebuilds on a change.
        /// </summary>
        static readonly Dictionary<int, GameObject> MantleWorn = new Dictionary<int, GameObject>();
        static readonly Dictionary<int, int> MantlePack = new Dictionary<int, int>();

        /// <summary>
        /// Reveal marks per character instance ID; Reveal creates and refreshes them and
        /// ForgetMarks destroys them.
        /// </summary>
        static readonly Dictionary<int, SpellSeen> Marks = new Dictionary<int, SpellSeen>();

        /// <summary>
        /// Renderers this code switched off to veil a player, kept so Veiled or ForgetVeils can
        /// switch exactly those back on.
        /// </summary>
        static readonly Dictionary<int, List<Renderer>> Veils = new Dictionary<int, List<Renderer>>();

        /// <summary>
        /// Faint shimmer object shown in place of each veiled player.
        /// </summary>
        static readonly Dictionary<int, GameObject> Shimmers = new Dictionary<int, GameObject>();

        /// <summary>
        /// Particle material on the built-in Sprites/Default shader with the Dot texture.
        /// HideAndDontSave keeps it out of the hierarchy and stops it being saved or unloaded as
        /// unused. If the shader cannot be found it returns null without caching, and Emitter then
        /// returns null.
        /// </summary>
        static Material Soft
        {
            get
            {
                if (_soft == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader == null) return null;
                    _soft = new Material(shader);
                    _soft.hideFlags = HideFlags.HideAndDontSave;
                    _soft.mainTexture = Dot();
                }
                return _soft;
            }
        }

        /// <summary>
        /// Untextured Sprites/Default material for all line renderers; a null result makes the
        /// line-drawing entry points return early or skip their lines.
        /// </summary>
        static Material LineMaterial
        {
            get
            {
                if (_line == null)
                {
                    Shader shader = Shader.Find("Sprites/Default");
                    if (shader == null) return null;
                    _line = new Material(shader);
                    _line.hideFlags = HideFlags.HideAndDontSave;
                }
                return _line;
            }
        }

        /// <summary>
        /// Builds a 32x32 white texture whose alpha falls off with distance from the centre: alpha
        /// is the square of 1 minus distance over 15.5, clamped at 0. Pixel (15,15) lies 0.71 px
        /// from the centre and gets alpha of about 0.91; corner (0,0) lies 21.9 px away and gets 0.
        /// </summary>
        static Texture2D Dot()
        {
            if (_dot != null) return _dot;

            _dot = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            _dot.hideFlags = HideFlags.HideAndDontSave;
            _dot.wrapMode = TextureWrapMode.Clamp;
            // Centre lies between pixels 15 and 16, so the 32 pixels sit symmetrically around it.
            float middle = 15.5f;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float off = Mathf.Sqrt((x - middle) * (x - middle) + (y - middle) * (y - middle)) / middle;
                    float fade = Mathf.Clamp01(1f - off);
                    _dot.SetPixel(x, y, new Color(1f, 1f, 1f, fade * fade));
                }
            // No mipmaps, and the CPU copy is released, so the texture cannot be read or edited
            // afterwards.
            _dot.Apply(false, true);
            return _dot;
        }

        /// <summary>
        /// Tears down everything tracked here: hand glows, streams and wards, mantles and reveal
        /// marks, and re-enables veiled renderers. Resetting _next makes the next Step run its
        /// reconcile pass at once. One-off effects such as runes, clouds or way lights are not
        /// tracked and are left alone.
        /// </summary>
        internal static void Forget()
        {
            foreach (Worn worn in All.Values) { Strip(worn, 0); Strip(worn, 1); }
            All.Clear();
            // Streams may already have been destroyed; the null test uses Unity's overloaded
            // equality, so those are skipped.
            foreach (SpellStream found in Streams.Values) if (found != null) UnityEngine.Object.Destroy(found.gameObject);
            Streams.Clear();
            ForgetMantles();
            ForgetMarks();
            ForgetVeils();
            _next = 0f;
        }

        /// <summary>
        /// Returns the hand bone from the player's VisEquipment: hand 0 is the right hand and any
        /// other value the left. It returns null when there is no player or no equipment.
        /// </summary>
        static Transform Bone(Player who, int hand)
        {
            VisEquipment gear = who != null ? who.GetComponent<VisEquipment>() : null;
            if (gear == null) return null;
            return hand == 0 ? gear.m_rightHand : gear.m_leftHand;
        }

        /// <summary>
        /// Keeps a particle stream flowing from one hand of a player. The stream is rebuilt when
        /// none exists for this player and hand, when Unity has destroyed it, or when the spell id
        /// changed. Otherwise only Reach and Until are refreshed. Seen calls it on every reconcile
        /// pass while another player's stream spell is busy.
        /// </summary>
        internal static void Stream(Player who, int hand, SpellInfo spell, float reach)
        {
            if (Lodge.Headless || who == null || spell == null) return;
            // Slot is the hand index, 0 or 1; slot 2 belongs to Ward.
            long id = who.GetInstanceID() * 4L + hand;

            SpellStream made;
            if (!Streams.TryGetValue(id, out made) || made == null || made.Spell != spell.id)
            {
                if (made != null) UnityEngine.Object.Destroy(made.gameObject);

                Transform bone = Bone(who, hand);
                if (bone == null) return;

                GameObject on = new GameObject("MPL_SpellStream");
                on.transform.position = bone.position;

                // Level 0 is low detail, which lowers the emission rates below.
                bool low = MeginFx.Level == 0;
                Color tone = SpellCasts.ToneOf(spell);
                ParticleSystem motes;
                float rate;
                float life;
                float widen;
                // Each element sets its own lifetime, emitter settings, rate and cone spread.
                // Start speed is reach over lifetime, so motes cover about the reach during their
                // life. With reach 10, a lightning mote with life 0.25 starts at 32 to 40 m/s.
                if (spell.element == "lightning")
                {
                    life = 0.25f;
                    // Lightning keeps its mote size constant (grow 1), does not drift upward, and
                    // allows at most 60 motes against 160 for the other elements.
                    motes = Emitter(on, tone, life * 0.9f, life, 0.1f, 0.18f, reach / life, 0f, 0.75f, 60, 1f, 0.45f);
                    rate = low ? 16f : 30f;
                    widen = 3f;
                }
                else if (spell.element == "frost")
                {
                    life = 0.55f;
                    // Frost motes grow to 2.6 times their start size and do not drift upward.
                    motes = Emitter(on, tone, life * 0.9f, life, 0.2f, 0.32f, reach / life, 0f, 0.6f, 160, 2.6f, 0.45f);
                    rate = low ? 45f : 80f;
                    widen = 6f;
                }
                else
                {
                    life = 0.55f;
                    // Any other element drifts up at 0.4 m/s, grows to twice its size and is
                    // whitened less (pale 0.15).
                    motes = Emitter(on, tone, life * 0.9f, life, 0.2f, 0.32f, reach / life, 0.4f, 0.75f, 160, 2f, 0.15f);
                    rate = low ? 45f : 80f;
                    widen = 6f;
                }
                // Without the particle material no stream is made and the empty object is removed;
                // any old stream was already destroyed above, so the next call tries again.
                if (motes == null) { UnityEngine.Object.Destroy(on); return; }

                // Narrow cone with a 4 cm base; widen is the cone angle in degrees, 3 for
                // lightning and 6 otherwise.
                var shape = motes.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.angle = widen;
                shape.radius = 0.04f;
                motes.Play(true);

                // Emission rate stays at the 0 that Emitter set; the chosen rate, lifetime and
                // reach are handed to the SpellStream component instead.
                made = on.AddComponent<SpellStream>();
                made.Spell = spell.id;
                made.Who = who;
                made.Bone = bone;
                made.Motes = motes;
                made.Rate = rate;
                made.Life = life;
                made.Reach = reach;

                // Lightning also gets two line renderers under the stream, a wider tinted arc and
                // a thin near-white core. Both start disabled and are handed to SpellStream.
                if (spell.element == "lightning" && LineMaterial != null)
                {
                    GameObject wandering = new GameObject("Arc");
                    wandering.transform.SetParent(on.transform, false);
                    made.Arc = Line(wandering, tone, 0.65f, 0.08f, false);
                    made.Arc.enabled = false;
                    GameObject inner = new GameObject("Core");
                    inner.transform.SetParent(on.transform, false);
                    made.Core = Line(inner, Color.Lerp(tone, Color.white, 0.7f), 0.9f, 0.03f, false);
                    made.Core.enabled = false;
                }

                Streams[id] = made;
            }

            // Reach and Until are refreshed on every call, rebuilt or not; Until moves 0.4 s past
            // the current time.
            made.Reach = reach;
            made.Until = Time.time + 0.4f;
        }

        /// <summary>
        /// Keeps a ring of motes and two hoops around a player, stored in slot 2 of Streams. The
        /// object is built only when absent, but share is applied on every call. Share is clamped
        /// to 0..1 and scales the emission rate and the hoop colour, both taken from the tone
        /// passed in.
        /// </summary>
        internal static void Ward(Player who, Color tone, float share)
        {
            if (Lodge.Headless || who == null) return;
            long id = who.GetInstanceID() * 4L + 2;

            SpellStream made;
            if (!Streams.TryGetValue(id, out made) || made == null)
            {
                GameObject on = new GameObject("MPL_SpellWard");
                on.transform.position = who.GetCenterPoint();

                ParticleSystem motes = Emitter(on, tone, 0.5f, 0.8f, 0.18f, 0.3f, 0f, 0f, 0.6f, 120, 0.6f, 0.45f);
                if (motes == null) { UnityEngine.Object.Destroy(on); return; }

                var main = motes.main;
                // Local simulation keeps the motes with the ring as it moves, unlike the
                // world-space default from Emitter.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                var shape = motes.shape;
                shape.enabled = true;
                // Motes spawn in an annulus: radiusThickness 0.5 fills the outer half of the 0.62
                // m circle.
                shape.shapeType = ParticleSystemShapeType.Circle;
                shape.radius = 0.62f;
                shape.radiusThickness = 0.5f;
                shape.arc = 360f;
                motes.Play(true);

                made = on.AddComponent<SpellStream>();
                made.Spell = "ward";
                made.Who = who;
                made.Front = true;
                made.Motes = motes;

                if (LineMaterial != null)
                {
                    GameObject rim = new GameObject("Rim");
                    rim.transform.SetParent(on.transform, false);
                    made.Arc = Hoop(rim, tone, 0.65f, 0.05f);
                    GameObject inner = new GameObject("Inner");
                    inner.transform.SetParent(on.transform, false);
                    made.Core = Hoop(inner, tone, 0.4f, 0.03f);
                }

                Streams[id] = made;
            }

            // Example: at normal detail, share 0.5 gives a rate of 60 × 0.7 = 42 per second and
            // hoop alpha 0.3 + 0.25 = 0.55. Share 0 still leaves 40% of the rate and alpha 0.3.
            float amount = Mathf.Clamp01(share);
            made.Rate = (MeginFx.Level == 0 ? 30f : 60f) * (0.4f + 0.6f * amount);
            Color tail = new Color(tone.r, tone.g, tone.b, 0.3f + 0.5f * amount);
            // These colours replace the 0.6 alpha each hoop got from Hoop at creation.
            if (made.Arc != null) { made.Arc.startColor = tail; made.Arc.endColor = tail; }
            if (made.Core != null) { made.Core.startColor = tail; made.Core.endColor = tail; }

            made.Until = Time.time + 0.4f;
        }

        /// <summary>
        /// Draws a closed circle of Points vertices in the object's local XY plane, so it turns
        /// with its parent; the radius is in local units.
        /// </summary>
        static LineRenderer Hoop(GameObject on, Color tone, float radius, float width)
        {
            LineRenderer line = Line(on, tone, 0.6f, width, true);
            line.useWorldSpace = false;
            if (line.positionCount != Points) line.positionCount = Points;
            for (int i = 0; i < Points; i++)
            {
                float angle = i * Mathf.PI * 2f / Points;
                line.SetPosition(i, new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius);
            }
            return line;
        }
        /// <summary>
        /// Attaches a small particle trail to every Projectile within 3 m of the player's centre,
        /// whoever fired it; a squared distance above 9 is skipped. Each call scans all Projectile
        /// objects in the scene and skips those already carrying a trail child. The trail is
        /// parented to the projectile, so it is destroyed with it.
        /// </summary>
        internal static void Trail(Player who, Color tone)
        {
            if (Lodge.Headless || who == null) return;
            Vector3 centre = who.GetCenterPoint();
            foreach (Projectile shot in UnityEngine.Object.FindObjectsOfType<Projectile>())
            {
                if (shot == null) continue;
                if ((shot.transform.position - centre).sqrMagnitude > 9f) continue;
                if (shot.transform.Find("MPL_SpellTrail") != null) continue;

                GameObject on = new GameObject("MPL_SpellTrail");
                on.transform.SetParent(shot.transform, false);
                on.transform.localPosition = Vector3.zero;

                ParticleSystem motes = Emitter(on, tone, 0.3f, 0.45f, 0.18f, 0.28f, 0f, 0.05f, 0.8f, 80, 0.3f, 0.45f);
                if (motes == null) { UnityEngine.Object.Destroy(on); continue; }

                var shape = motes.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.05f;
                var emission = motes.emission;
                emission.rateOverTime = MeginFx.Level == 0 ? 40f : 70f;
                motes.Play(true);
            }
        }

        /// <summary>
        /// Asks a player's hand glows to flare: only the given hand, or both when dual is true.
        /// Players without a Worn record and hands without a glow are ignored.
        /// </summary>
        internal static void Flare(Player player, int hand, bool dual)
        {
            Worn worn;
            if (player == null || !All.TryGetValue(player.GetInstanceID(), out worn)) return;
            for (int h = 0; h < 2; h++)
                if ((h == hand || dual) && worn.Made[h] != null)
                {
                    HandGlow watched = worn.Made[h].GetComponent<HandGlow>();
                    if (watched != null) watched.Flare(dual);
                }
        }

        /// <summary>
        /// Before the throttle, sets the local player's desired hand shapes, using empty strings
        /// when Spellcraft is off, and copies the shown charge into the local hand glows. Then, at
        /// most every 0.25 s, it tears everything down if there is no local player or spellcraft is
        /// off. Otherwise it prunes records whose player is gone and reconciles each player's
        /// glows, mantle and veil, plus streams, wards and pose for other players.
        /// </summary>
        internal static void Step(float dt)
        {
            if (Lodge.Headless) return;

            Player me = Player.m_localPlayer;
            if (me != null)
            {
                bool on = Spellcraft.On;
                SpellState state = Spellcraft.State(me);
                string right = on ? SpellRules.Shape(SpellBook.Spell(state.right), Spellcraft.Phase(0)) : "";
                string left = on ? SpellRules.Shape(SpellBook.Spell(state.left), Spellcraft.Phase(1)) : "";
                SpellPose.Want(me, right, left);
            }

            Worn mine;
            if (me != null && All.TryGetValue(me.GetInstanceID(), out mine))
                for (int h = 0; h < 2; h++)
                {
                    // Charge is copied on every Step call, not only on reconcile passes.
                    HandGlow worn = mine.Made[h] != null ? mine.Made[h].GetComponent<HandGlow>() : null;
                    if (worn != null) worn.Charge = Spellcraft.ChargeShown(h);
                }

            // The pass is skipped only while the clock lies within the 0.25 s before _next. When
            // Forget has set _next to 0, or the clock is more than 0.25 s before _next, the pass
            // runs at once.
            if (Time.time < _next && Time.time > _next - Every) return;
            _next = Time.time + Every;

            if (me == null || !Spellcraft.On)
            {
                // Forget is only called when something is still held, so an idle system costs only
                // these count checks.
                if (All.Count > 0 || Streams.Count > 0 || MantleWorn.Count > 0 || Veils.Count > 0 || Shimmers.Count > 0 || Marks.Count > 0) Forget();
                return;
            }

            Gone.Clear();
            // A player destroyed by Unity compares equal to null, which marks its record for
            // removal.
            foreach (KeyValuePair<int, Worn> entry in All)
                if (entry.Value.Who == null) Gone.Add(entry.Key);
            // Both hands are stripped before removal so their glow objects are destroyed, not just
            // forgotten.
            foreach (int id in Gone) { Strip(All[id], 0); Strip(All[id], 1); All.Remove(id); }
            Gone.Clear();

            foreach (Player heard in Player.GetAllPlayers())
            {
                if (heard == null) continue;

                int right = 0;
                int left = 0;
                // The local player always counts as near; others only within Reach. Dead or far
                // players read as 0 in both hands and the mantle, which strips whatever they wore.
                bool near = heard == me || Vector3.Distance(heard.transform.position, me.transform.position) < Reach;
                if (near && !heard.IsDead()) Read(heard, me, out right, out left);

                int coat = 0;
                if (near && !heard.IsDead())
                    if (heard == me) coat = Spellcraft.CloakPack;
                    else
                    {
                        ZNetView body = heard.GetComponent<ZNetView>();
                        ZDO soul = body != null && body.IsValid() ? body.GetZDO() : null;
                        coat = soul != null ? soul.GetInt(FxHash, 0) : 0;
                    }
                // Only the low ten bits (mask 1023) go to the mantle and hand glows: a packed
                // value of 1029 is worn as 5, and a change in the higher bits alone rebuilds
                // nothing. Seen and the pose below still get the full value.
                WearMantle(heard, coat & 1023);

                // Runs for every player, far or dead ones included; the local player is never
                // veiled.
                Veiled(heard, heard != me && Flagged(heard));

                int key = heard.GetInstanceID();
                Worn worn;
                // A record is only created for a player showing something. Existing records are
                // updated even with zeros, so the hands get stripped.
                if (!All.TryGetValue(key, out worn))
                {
                    if (right == 0 && left == 0) continue;
                    worn = new Worn { Who = heard };
                    All[key] = worn;
                }
                Wear(worn, 0, right & 1023);
                Wear(worn, 1, left & 1023);

                // Other players' streams, wards and poses follow their networked values; the local
                // player's pose was already set above.
                if (heard != me)
                {
                    Seen(heard, 0, right);
                    Seen(heard, 1, left);
                    SpellPose.Want(heard, SpellRules.Shape(SpellRules.Unpack(right), SpellRules.Phase(right)), SpellRules.Shape(SpellRules.Unpack(left), SpellRules.Phase(left)));
                }
            }
        }

        /// <summary>
        /// Starts or refreshes the visible effect of another player's busy spell: a stream from
        /// that hand at the spell's own range, or a ward at full share. Values that are not busy,
        /// unpack to no spell, name a closed spell or have another kind show nothing.
        /// </summary>
        static void Seen(Player who, int hand, int packed)
        {
            if (!SpellRules.Busy(packed)) return;
            SpellInfo spell = SpellRules.Unpack(packed);
            if (spell == null || !SpellRules.Open(spell)) return;

            if (spell.kind == "stream") Stream(who, hand, spell, spell.range);
            else if (spell.kind == "ward") Ward(who, SpellCasts.ToneOf(spell), 1f);
        }

        /// <summary>
        /// Produces the packed right and left values for one player. For the local player it packs
        /// the current spell with phase 0, and only for hands that Spellcraft reports as shown.
        /// Other players' values come from their ZDO and stay 0 when the network view or ZDO is not
        /// valid.
        /// </summary>
        static void Read(Player who, Player me, out int right, out int left)
        {
            right = 0;
            left = 0;
            if (who == me)
            {
                SpellState state = Spellcraft.State(me);
                right = Spellcraft.Shown(me, 0) ? SpellRules.Pack(state.right, 0) : 0;
                left = Spellcraft.Shown(me, 1) ? SpellRules.Pack(state.left, 0) : 0;
                return;
            }

            ZNetView nv = who.GetComponent<ZNetView>();
            ZDO soul = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            if (soul == null) return;
            right = soul.GetInt(RightHash, 0);
            left = soul.GetInt(LeftHash, 0);
        }

        /// <summary>
        /// Reconciles one hand glow with a packed value. It returns early when the value is
        /// unchanged and either 0 or its glow still exists. If Unity destroyed the glow, or the
        /// last build produced none, the next pass tries again. Otherwise it strips the old glow,
        /// records the new value and builds a glow on the hand bone, unless the value unpacks to no
        /// spell or a closed one.
        /// </summary>
        static void Wear(Worn worn, int hand, int packed)
        {
            if (worn.Packed[hand] == packed && (packed == 0 || worn.Made[hand] != null)) return;
            Strip(worn, hand);
            worn.Packed[hand] = packed;

            SpellInfo spell = SpellRules.Unpack(packed);
            if (spell == null || !SpellRules.Open(spell)) return;

            VisEquipment gear = worn.Who.GetComponent<VisEquipment>();
            Transform bone = gear != null ? (hand == 0 ? gear.m_rightHand : gear.m_leftHand) : null;
            if (bone == null) return;

            // Fire gets the shorter-lived, faster-rising flame settings in Make.
            worn.Made[hand] = Make(bone, SpellCasts.ToneOf(spell), spell.element == "fire");
        }
        /// <summary>
        /// Destroys a hand glow if present and resets that hand's recorded value to 0, so Wear
        /// treats the hand as empty.
        /// </summary>
        static void Strip(Worn worn, int hand)
        {
            if (worn.Made[hand] != null)
            {
                UnityEngine.Object.Destroy(worn.Made[hand]);
                worn.Made[hand] = null;
            }
            worn.Packed[hand] = 0;
        }

        /// <summary>
        /// Base for nearly every effect here: adds a looping, world-space billboard particle system
        /// with emission at 0 and leaves the shape and the rate or bursts to the caller. Lifetime
        /// and size are random between their bounds, and speed between 80% and 100% of speed. Rise
        /// is a constant world-space upward velocity, negative to fall, and most caps the live
        /// particle count. Returns null, adding nothing, when the particle material is unavailable.
        /// </summary>
        static ParticleSystem Emitter(GameObject on, Color tone, float lifeLeast, float lifeMost, float sizeLeast, float sizeMost, float speed, float rise, float alpha, int most, float grow = 0.3f, float pale = 0.45f)
        {
            Material mat = Soft;
            if (mat == null) return null;

            ParticleSystem motes = on.AddComponent<ParticleSystem>();
            // Stopped and cleared first so the settings below apply to an idle system; callers
            // start it with Play once it is configured.
            motes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = motes.main;
            main.loop = true;
            main.playOnAwake = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifeLeast, lifeMost);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(sizeLeast, sizeMost);
            // Start colour is white because all tinting comes from the colour-over-lifetime
            // gradient below.
            main.startColor = Color.white;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.maxParticles = most;

            var emission = motes.emission;
            emission.enabled = true;
            // Rate 0 means nothing emits until a caller sets a rate or bursts.
            emission.rateOverTime = 0f;

            var velocity = motes.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f);
            velocity.y = new ParticleSystem.MinMaxCurve(rise);
            velocity.z = new ParticleSystem.MinMaxCurve(0f);

            var size = motes.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier is m = max(1, grow), applied to a curve from 1/m to grow/m, so
            // motes go from their start size to grow times it. With grow 2.6 the curve runs 0.385
            // to 1 times 2.6, from 1x to 2.6x. With grow 0.3 it runs 1 to 0.3, shrinking to 30%.
            size.size = new ParticleSystem.MinMaxCurve(Mathf.Max(1f, grow), AnimationCurve.Linear(0f, 1f / Mathf.Max(1f, grow), 1f, grow / Mathf.Max(1f, grow)));

            var colour = motes.colorOverLifetime;
            colour.enabled = true;
            // Colour runs from the tone paled toward white by pale, through the full tone at 40%
            // of life, to the tone at 55% brightness at the end. Alpha fades in to alpha by 20%,
            // holds 70% of it at 60%, then fades out to 0.
            Color paler = Color.Lerp(tone, Color.white, Mathf.Clamp01(pale));
            Color deeper = new Color(tone.r * 0.55f, tone.g * 0.55f, tone.b * 0.55f, 1f);
            Gradient shade = new Gradient();
            shade.SetKeys(
                new GradientColorKey[] { new GradientColorKey(paler, 0f), new GradientColorKey(tone, 0.4f), new GradientColorKey(deeper, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.2f), new GradientAlphaKey(alpha * 0.7f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = new ParticleSystem.MinMaxGradient(shade);

            // Adding a ParticleSystem also adds its renderer, which is fetched here rather than
            // added.
            ParticleSystemRenderer drawn = on.GetComponent<ParticleSystemRenderer>();
            drawn.material = mat;
            drawn.renderMode = ParticleSystemRenderMode.Billboard;
            drawn.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            drawn.receiveShadows = false;

            return motes;
        }
        /// <summary>
        /// Makes the emitter a horizontal circle, rotated 90 degrees about X, with at least 5 cm
        /// radius. With edge set it emits only from the rim, otherwise from the whole disc.
        /// Particles leave the circle outward at their start speed.
        /// </summary>
        static void Flat(ParticleSystem motes, float radius, bool edge)
        {
            var shape = motes.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Mathf.Max(0.05f, radius);
            shape.radiusThickness = edge ? 0f : 1f;
            shape.arc = 360f;
            shape.rotation = new Vector3(90f, 0f, 0f);
        }

        /// <summary>
        /// Adds a shadowless point light. Intensity is power capped at MostLight, so callers
        /// passing MostLight get exactly 0.29.
        /// </summary>
        static Light Lamp(GameObject on, Color tone, float power, float range)
        {
            Light light = on.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = tone;
            light.range = range;
            light.intensity = Mathf.Min(MostLight, power);
            light.shadows = LightShadows.None;
            return light;
        }

        /// <summary>
        /// Builds one hand glow as a child of the hand bone, at its origin. Fire uses
        /// shorter-lived, faster-rising motes; other elements float up more slowly. The HandGlow
        /// component gets the motes and base rate, and at normal detail also a 0.2 point light with
        /// range MostRange. Returns null when the particle material is unavailable.
        /// </summary>
        static GameObject Make(Transform bone, Color tone, bool flame)
        {
            GameObject on = new GameObject("MPL_SpellGlow");
            on.transform.SetParent(bone, false);
            on.transform.localPosition = Vector3.zero;
            on.transform.localRotation = Quaternion.identity;

            bool low = MeginFx.Level == 0;
            float rate = low ? 12f : 20f;
            ParticleSystem motes = flame
                ? Emitter(on, tone, 0.45f, 0.75f, 0.16f, 0.26f, 0.02f, 0.45f, 0.85f, 60, 0.3f, 0.45f)
                : Emitter(on, tone, 0.7f, 1.1f, 0.13f, 0.21f, 0.02f, 0.22f, 0.8f, 60, 0.3f, 0.45f);
            if (motes == null) { UnityEngine.Object.Destroy(on); return null; }

            var shape = motes.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.07f;
            var emission = motes.emission;
            // Unlike streams, the glow's rate is set on the emitter here as well as handed to
            // HandGlow.
            emission.rateOverTime = rate;

            HandGlow watched = on.AddComponent<HandGlow>();
            watched.Motes = motes;
            watched.Rate = rate;
            if (!low)
            {
                watched.Lamp = Lamp(on, tone, 0.2f, MostRange);
                watched.Power = 0.2f;
            }

            motes.Play(true);
            return on;
        }

        /// <summary>
        /// Fills a line with a closed horizontal circle of Points world-space positions around
        /// centre. With ground set, each point is dropped to Blows.Floor before the lift is added,
        /// so the circle follows uneven ground. Without it, all points share centre's height plus
        /// lift. The line must use world space, as Line sets it.
        /// </summary>
        internal static void Circle(LineRenderer line, Vector3 centre, float radius, bool ground, float lift)
        {
            if (line.positionCount != Points) line.positionCount = Points;
            for (int i = 0; i < Points; i++)
            {
                float angle = i * Mathf.PI * 2f / Points;
                Vector3 spot = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                if (ground) spot = Blows.Floor(spot);
                line.SetPosition(i, spot + Vector3.up * lift);
            }
        }

        /// <summary>
        /// Adds a world-space line renderer with LineMaterial, a uniform width, the tone at the
        /// given alpha on both ends and no shadows. Every caller that draws lines checks
        /// LineMaterial for null first.
        /// </summary>
        static LineRenderer Line(GameObject on, Color tone, float alpha, float width, bool loop)
        {
            LineRenderer line = on.AddComponent<LineRenderer>();
            line.material = LineMaterial;
            line.useWorldSpace = true;
            line.loop = loop;
            line.startWidth = width;
            line.endWidth = width;
            Color started = new Color(tone.r, tone.g, tone.b, alpha);
            line.startColor = started;
            line.endColor = started;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
        /// <summary>
        /// Draws a ground rune at a point: a rim circle following the ground, a three-point glyph
        /// inside, and embers rising from the rim. Nothing here destroys it, so the caller owns the
        /// returned object.
        /// </summary>
        internal static GameObject Rune(Vector3 at, float radius, Color tone)
        {
            if (Lodge.Headless || LineMaterial == null) return null;

            GameObject on = new GameObject("MPL_SpellRune");
            on.transform.position = at;
            Circle(Line(on, tone, 0.7f, 0.07f, true), at, radius, true, OverGrass);

            GameObject glyph = new GameObject("Mark");
            glyph.transform.SetParent(on.transform, false);
            LineRenderer mark = Line(glyph, tone, 0.75f, 0.08f, false);
            // Glyph vertices: with radius 2, small is 0.9 and the points sit at (0.54, 0.9),
            // (-0.54, 0) and (0.54, -0.9) around the centre on the XZ plane. Each is set on the
            // floor and lifted by OverGrass.
            float small = radius * 0.45f;
            mark.positionCount = 3;
            mark.SetPosition(0, Blows.Floor(at + new Vector3(small * 0.6f, 0f, small)) + Vector3.up * OverGrass);
            mark.SetPosition(1, Blows.Floor(at + new Vector3(-small * 0.6f, 0f, 0f)) + Vector3.up * OverGrass);
            mark.SetPosition(2, Blows.Floor(at + new Vector3(small * 0.6f, 0f, -small)) + Vector3.up * OverGrass);

            GameObject ash = new GameObject("Embers");
            ash.transform.SetParent(on.transform, false);
            ash.transform.position = at + Vector3.up * OverGrass;
            ParticleSystem embers = Emitter(ash, tone, 0.9f, 1.4f, 0.16f, 0.26f, 0f, 0.35f, 0.85f, 60, 0.3f, 0.45f);
            if (embers != null)
            {
                Flat(embers, radius, true);
                var emission = embers.emission;
                emission.rateOverTime = MeginFx.Level == 0 ? 8f : 18f;
                embers.Play(true);
            }
            return on;
        }

        /// <summary>
        /// Throws one non-looping burst of flames outward from an inner ring so they reach about
        /// the given radius, and hands the object to SpellFade. Runes get a smaller, quicker burst
        /// (inner ring 0.3, life 0.4) than other casts (inner ring 0.7, life 0.5).
        /// </summary>
        internal static void Flames(Vector3 centre, float radius, Color tone, bool rune)
        {
            if (Lodge.Headless) return;

            GameObject on = new GameObject("MPL_SpellFlames");
            on.transform.position = centre + Vector3.up * 0.3f;

            float life = rune ? 0.4f : 0.5f;
            float inner = rune ? 0.3f : 0.7f;
            // Speed is the distance from the inner ring to the radius, at least 0.5 m, divided by
            // the lifetime. Radius 5 without rune gives 4.3 m and 8.6 m/s.
            float outer = Mathf.Max(0.5f, radius - inner);
            float speed = outer / life;

            ParticleSystem flames = Emitter(on, tone, life * 0.85f, life * 1.15f, rune ? 0.3f : 0.4f, rune ? 0.5f : 0.65f, speed, 0.9f, 0.8f, 120, 0.3f, 0.45f);
            if (flames == null) { UnityEngine.Object.Destroy(on); return; }

            Flat(flames, inner, true);
            var main = flames.main;
            main.loop = false;
            // Burst count is 36 at low detail, otherwise radius × 14 rounded and clamped to
            // 40..90: radius 2 gives 40, radius 5 gives 70 and radius 8 gives 90.
            int burst = MeginFx.Level == 0 ? 36 : Mathf.Clamp(Mathf.RoundToInt(radius * 14f), 40, 90);
            var emission = flames.emission;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)burst) });
            flames.Play(true);

            SpellFade faded = on.AddComponent<SpellFade>();
            faded.Life = 0.5f;
            faded.Keep = 2f;

            if (MeginFx.Level != 0)
            {
                GameObject lit = new GameObject("Lamp");
                lit.transform.SetParent(on.transform, false);
                lit.transform.localPosition = Vector3.up * 0.5f;
                // Light range is the radius clamped to 2..4 m, and the lamp is handed to
                // SpellFade.
                faded.Lamp = Lamp(lit, tone, MostLight, Mathf.Clamp(radius, 2f, 4f));
            }
        }

        /// <summary>
        /// SpellRing gets the line, tone, centre and a target radius of at least 1, and the line is
        /// first drawn at the component's From radius. A separate, unparented object bursts motes
        /// over a disc of the same radius and is kept by SpellFade.
        /// </summary>
        internal static void Ring(Vector3 centre, float radius, Color tone)
        {
            if (Lodge.Headless || LineMaterial == null) return;

            GameObject on = new GameObject("MPL_SpellRing");
            on.transform.position = centre;

            SpellRing pull = on.AddComponent<SpellRing>();
            pull.Line = Line(on, tone, 0.5f, 0.08f, true);
            pull.Tone = tone;
            pull.Centre = centre;
            pull.To = Mathf.Max(1f, radius);
            Circle(pull.Line, centre, pull.From, false, OverGrass);

            GameObject motes = new GameObject("MPL_SpellMotes");
            motes.transform.position = centre + Vector3.up * 0.3f;
            ParticleSystem beads = Emitter(motes, tone, 0.9f, 1.4f, 0.12f, 0.2f, 0f, 0.8f, 0.75f, 80, 0.3f, 0.45f);
            // Without the particle material only the mote object is removed; the ring itself
            // stays.
            if (beads == null) { UnityEngine.Object.Destroy(motes); return; }

            Flat(beads, Mathf.Max(1f, radius), false);
            var main = beads.main;
            main.loop = false;
            var emission = beads.emission;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)(MeginFx.Level == 0 ? 24 : 50)) });
            beads.Play(true);

            motes.AddComponent<SpellFade>().Keep = 2.5f;
        }

        /// <summary>
        /// Sends a glowing globe from one point toward another, handing the target, a speed of at
        /// least 1 and the arrive callback to SpellFlight. When headless no object is made and
        /// arrive runs at once, so the callback still fires without visuals.
        /// </summary>
        internal static void Fly(Vector3 from, Vector3 to, float speed, Color tone, Action arrive)
        {
            if (Lodge.Headless) { if (arrive != null) arrive(); return; }

            GameObject on = new GameObject("MPL_SpellGlobe");
            on.transform.position = from;

            ParticleSystem trail = Emitter(on, tone, 0.25f, 0.4f, 0.18f, 0.3f, 0f, 0.1f, 0.85f, 80, 0.4f, 0.2f);
            if (trail != null)
            {
                var shape = trail.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.12f;
                var emission = trail.emission;
                emission.rateOverTime = MeginFx.Level == 0 ? 40f : 80f;
                trail.Play(true);
            }

            // The light's power is 0.25.
            if (MeginFx.Level != 0) Lamp(on, tone, 0.25f, 3f);

            SpellFlight flying = on.AddComponent<SpellFlight>();
            flying.To = to;
            flying.Speed = Mathf.Max(1f, speed);
            flying.Arrive = arrive;
            flying.Motes = trail;
        }

        /// <summary>
        /// Makes one SpellArc per consecutive pair of points, so n points give n − 1 arcs, each
        /// tinted halfway toward white. Fewer than two points draw nothing.
        /// </summary>
        internal static void Arcs(List<Vector3> points, Color tone)
        {
            if (Lodge.Headless || LineMaterial == null || points.Count < 2) return;

            for (int i = 1; i < points.Count; i++)
            {
                GameObject on = new GameObject("MPL_SpellArc");
                on.transform.position = points[i - 1];
                SpellArc made = on.AddComponent<SpellArc>();
                made.Line = Line(on, Color.Lerp(tone, Color.white, 0.5f), 0.8f, 0.05f, false);
                made.From = points[i - 1];
                made.To = points[i];
                made.Tone = Color.Lerp(tone, Color.white, 0.5f);
            }
        }

        /// <summary>
        /// Starts a lingering disc of mist over 80% of the radius and returns it, so that Quiet can
        /// end it early.
        /// </summary>
        internal static GameObject Cloud(Vector3 at, float radius, Color tone, float life)
        {
            if (Lodge.Headless) return null;

            GameObject on = new GameObject("MPL_SpellCloud");
            on.transform.position = at + Vector3.up * 0.3f;

            ParticleSystem mist = Emitter(on, tone, 0.8f, 1.2f, 0.25f, 0.4f, 0.3f, 0.5f, 0.6f, 160, 1.6f, 0.45f);
            if (mist == null) { UnityEngine.Object.Destroy(on); return null; }

            Flat(mist, radius * 0.8f, false);
            var emission = mist.emission;
            emission.rateOverTime = MeginFx.Level == 0 ? 30f : 60f;
            var main = mist.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            mist.Play(true);

            // Destroyed life + 2 s later; the 2 s margin exceeds the 1.2 s longest mote life.
            UnityEngine.Object.Destroy(on, life + 2f);
            return on;
        }
        /// <summary>
        /// Stops emission and destroys the object 1.5 s later, longer than the 1.2 s
        /// maximum mote life of a cloud.
        /// </summary>
        internal static void Quiet(GameObject made)
        {
            if (made == null) return;
            ParticleSystem mist = made.GetComponent<ParticleSystem>();
            if (mist != null) { var emission = mist.emission; emission.rateOverTime = 0f; }
            UnityEngine.Object.Destroy(made, 1.5f);
        }

        /// <summary>
        /// Makes flakes fall over the whole disc from 4 m above the point. Start speed 0 and rise
        /// −3 give 3.9 to 4.8 m of fall during their 1.3 to 1.6 s life, about down to the ground. A
        /// ground circle marks the edge, and the storm is destroyed life + 2 s later.
        /// </summary>
        internal static void Snowfall(Vector3 at, float radius, Color tone, float life)
        {
            if (Lodge.Headless) return;

            GameObject storm = new GameObject("MPL_SpellStorm");
            storm.transform.position = at + Vector3.up * 4f;

            ParticleSystem flakes = Emitter(storm, tone, 1.3f, 1.6f, 0.12f, 0.2f, 0f, -3f, 0.7f, 300, 1f, 0.6f);
            if (flakes != null)
            {
                Flat(flakes, radius, false);
                var emission = flakes.emission;
                emission.rateOverTime = MeginFx.Level == 0 ? 60f : 140f;
                flakes.Play(true);
            }

            if (LineMaterial != null)
            {
                GameObject ring = new GameObject("Edge");
                // Circle writes world positions, so the edge lies on the ground at the point
                // rather than at the storm's 4 m height.
                ring.transform.SetParent(storm.transform, true);
                Circle(Line(ring, tone, 0.45f, 0.06f, true), at, radius, true, OverGrass);
            }

            storm.AddComponent<SpellFade>().Keep = life;
            UnityEngine.Object.Destroy(storm, life + 2f);
        }

        /// <summary>
        /// Golden motes rise slowly across the whole disc, with a ground circle at the edge. At
        /// normal detail a light sits 1 m up, its range 60% of the radius clamped to 2..5 m.
        /// Everything is destroyed life + 2 s later.
        /// </summary>
        internal static void Garden(Vector3 at, float radius, Color tone, float life)
        {
            if (Lodge.Headless) return;

            GameObject on = new GameObject("MPL_SpellGarden");
            on.transform.position = at + Vector3.up * 0.2f;

            ParticleSystem gold = Emitter(on, tone, 1.6f, 2.2f, 0.1f, 0.18f, 0f, 0.7f, 0.65f, 220, 0.5f, 0.3f);
            if (gold != null)
            {
                Flat(gold, radius, false);
                var emission = gold.emission;
                emission.rateOverTime = MeginFx.Level == 0 ? 35f : 80f;
                gold.Play(true);
            }

            if (LineMaterial != null)
            {
                GameObject ring = new GameObject("Edge");
                ring.transform.SetParent(on.transform, true);
                Circle(Line(ring, tone, 0.45f, 0.06f, true), at, radius, true, OverGrass);
            }

            if (MeginFx.Level != 0)
            {
                GameObject lit = new GameObject("Lamp");
                lit.transform.SetParent(on.transform, false);
                lit.transform.localPosition = Vector3.up * 1f;
                Lamp(lit, tone, 0.174f, Mathf.Clamp(radius * 0.6f, 2f, 5f));
            }

            on.AddComponent<SpellFade>().Keep = life;
            UnityEngine.Object.Destroy(on, life + 2f);
        }

        /// <summary>
        /// Same reconcile rule as Wear, for a mist disc 0.15 m above the player's origin. A missing
        /// entry reads as 0, so a player with value 0 and no mantle returns at once. As in Wear, a
        /// nonzero value without an object is tried again on each pass.
        /// </summary>
        static void WearMantle(Player who, int packed)
        {
            int key = who.GetInstanceID();
            int handled;
            MantlePack.TryGetValue(key, out handled);
            GameObject seen;
            MantleWorn.TryGetValue(key, out seen);

            if (handled == packed && (packed == 0 || seen != null)) return;
            if (seen != null) UnityEngine.Object.Destroy(seen);
            MantleWorn.Remove(key);
            MantlePack[key] = packed;

            SpellInfo spell = SpellRules.Unpack(packed);
            if (spell == null || !SpellRules.Open(spell)) return;

            GameObject on = new GameObject("MPL_SpellMantle");
            on.transform.SetParent(who.transform, false);
            on.transform.localPosition = Vector3.up * 0.15f;
            // Rim-emitting disc of 0.75 m radius whose motes rise at 0.9 m/s.
            ParticleSystem mist = Emitter(on, SpellCasts.ToneOf(spell), 0.9f, 1.3f, 0.12f, 0.2f, 0f, 0.9f, 0.7f, 120, 0.6f, 0.2f);
            if (mist == null) { UnityEngine.Object.Destroy(on); return; }

            Flat(mist, 0.75f, true);
            var emission = mist.emission;
            emission.rateOverTime = MeginFx.Level == 0 ? 25f : 50f;
            mist.Play(true);
            MantleWorn[key] = on;
        }

        /// <summary>
        /// Destroys all mantles and forgets their values, so the next pass rebuilds any that are
        /// still worn.
        /// </summary>
        static void ForgetMantles()
        {
            foreach (GameObject seen in MantleWorn.Values) if (seen != null) UnityEngine.Object.Destroy(seen);
            MantleWorn.Clear();
            MantlePack.Clear();
        }

        /// <summary>
        /// Material that draws on top of everything: alpha blending, no culling, no depth write and
        /// depth test Always. Render queue 4000 puts it after the usual transparent queue. It falls
        /// back to LineMaterial, which may itself be null.
        /// </summary>
        static Material Through
        {
            get
            {
                if (!_throughTried)
                {
                    _throughTried = true;
                    Shader shader = Shader.Find("Hidden/Internal-Colored");
                    if (shader != null)
                    {
                        _through = new Material(shader);
                        _through.hideFlags = HideFlags.HideAndDontSave;
                        _through.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _through.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        _through.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                        _through.SetInt("_ZWrite", 0);
                        _through.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
                        _through.renderQueue = 4000;
                    }
                }
                return _through ?? LineMaterial;
            }
        }

        /// <summary>
        /// Counts the living characters other than the player within radius and returns that count,
        /// headless or not. When visuals are possible, each gets a ring mark drawn through
        /// geometry, created once per character and kept alive by refreshing its hold time. Players
        /// are marked pale blue, tamed creatures green and all others in the spell's tone.
        /// </summary>
        internal static int Reveal(Player player, float radius, Color tone)
        {
            List<Character> found = new List<Character>();
            Character.GetCharactersInRange(player.transform.position, radius, found);

            int count = 0;
            foreach (Character heard in found)
            {
                // Dead characters and the caster are neither counted nor marked.
                if (heard == null || heard == player || heard.IsDead()) continue;
                count++;
                if (Lodge.Headless || Through == null) continue;

                int key = heard.GetInstanceID();
                SpellSeen mark;
                if (!Marks.TryGetValue(key, out mark) || mark == null)
                {
                    GameObject on = new GameObject("MPL_SpellSeen");
                    mark = on.AddComponent<SpellSeen>();
                    mark.Who = heard;

                    LineRenderer ring = on.AddComponent<LineRenderer>();
                    ring.material = Through;
                    ring.useWorldSpace = true;
                    ring.loop = true;
                    ring.startWidth = 0.05f;
                    ring.endWidth = 0.05f;
                    ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    ring.receiveShadows = false;
                    Color colour = heard.IsPlayer()
                        ? new Color(0.75f, 0.9f, 1f, 0.55f)
                        : heard.IsTamed()
                            ? new Color(0.55f, 0.95f, 0.6f, 0.55f)
                            : new Color(tone.r, tone.g, tone.b, 0.55f);
                    ring.startColor = colour;
                    ring.endColor = colour;

                    mark.Line = ring;
                    Marks[key] = mark;
                }
                // A mark stays SeenHold (0.6 s) after the last Reveal that found it.
                mark.Until = Time.time + SeenHold;
            }
            return count;
        }
        /// <summary>
        /// Hangs a bright light (MostLight, 12 m range) with a few motes at local offset (0.55,
        /// 2.25, 0.2) from the given transform, and returns it for the caller to remove.
        /// </summary>
        internal static GameObject WayLight(Transform on, Color tone)
        {
            if (Lodge.Headless || on == null) return null;

            GameObject lamp = new GameObject("MPL_SpellWayLight");
            lamp.transform.SetParent(on, false);
            lamp.transform.localPosition = new Vector3(0.55f, 2.25f, 0.2f);
            Lamp(lamp, tone, MostLight, 12f);

            ParticleSystem trail = Emitter(lamp, tone, 0.5f, 0.8f, 0.08f, 0.14f, 0.05f, 0.1f, 0.8f, 40, 0.3f, 0.3f);
            if (trail != null)
            {
                var shape = trail.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.08f;
                var emission = trail.emission;
                emission.rateOverTime = MeginFx.Level == 0 ? 8f : 16f;
                trail.Play(true);
            }
            return lamp;
        }

        /// <summary>
        /// Puts two rings around a character in its local space, so they follow it: one 0.3 m up
        /// and one at its centre height, at least 0.8 m. Ring radius is the character's radius plus
        /// 0.3, clamped to 0.6..3, so a radius of 0.5 gives 0.8.
        /// </summary>
        internal static GameObject Bond(Character who, Color tone)
        {
            if (Lodge.Headless || who == null || LineMaterial == null) return null;

            GameObject on = new GameObject("MPL_SpellBond");
            on.transform.SetParent(who.transform, false);

            float radius = Mathf.Clamp(who.GetRadius() + 0.3f, 0.6f, 3f);
            for (int i = 0; i < 2; i++)
            {
                GameObject made = new GameObject("Ring" + i);
                made.transform.SetParent(on.transform, false);
                LineRenderer line = Line(made, tone, 0.6f, 0.05f, true);
                line.useWorldSpace = false;
                if (line.positionCount != Points) line.positionCount = Points;

                float height = i == 0 ? 0.3f : Mathf.Max(0.8f, who.GetCenterPoint().y - who.transform.position.y);
                for (int f = 0; f < Points; f++)
                {
                    float angle = f * Mathf.PI * 2f / Points;
                    line.SetPosition(f, new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius));
                }
            }
            return on;
        }

        /// <summary>
        /// Draws a thin straight line between two points that is destroyed after 0.3 s.
        /// </summary>
        internal static void Thread(Vector3 from, Vector3 to, Color tone)
        {
            if (Lodge.Headless || LineMaterial == null) return;

            GameObject on = new GameObject("MPL_SpellThread") { transform = { position = from } };
            LineRenderer line = Line(on, tone, 0.5f, 0.03f, false);
            line.positionCount = 2;
            line.SetPosition(0, from);
            line.SetPosition(1, to);
            UnityEngine.Object.Destroy(on, 0.3f);
        }

        /// <summary>
        /// Reads the hide flag from the player's ZDO. Finding one sets SpellIllusion.Any, which
        /// this code never clears.
        /// </summary>
        static bool Flagged(Player who)
        {
            ZNetView nv = who.GetComponent<ZNetView>();
            bool hide = nv != null && nv.IsValid() && nv.GetZDO().GetBool(SpellIllusion.HideHash, false);
            if (hide) SpellIllusion.Any = true;
            return hide;
        }

        /// <summary>
        /// Veils or unveils a player's own visuals. Admins and the server never see the veil. While
        /// a player is veiled, the enabled renderers this code hides are switched off and recorded,
        /// and a faint shimmer is shown. When the veil lifts, exactly the recorded renderers are
        /// re-enabled and the shimmer is destroyed.
        /// </summary>
        static void Veiled(Player who, bool hidden)
        {
            int key = who.GetInstanceID();
            bool sees = SettingsApi.LocalIsAdmin || (ZNet.instance != null && ZNet.instance.IsServer());
            bool shown = hidden && !sees;

            List<Renderer> dimmed;
            Veils.TryGetValue(key, out dimmed);
            GameObject glow;

            if (!shown)
            {
                if (dimmed != null)
                {
                    foreach (Renderer drawn in dimmed) if (drawn != null) drawn.enabled = true;
                    Veils.Remove(key);
                }
                if (Shimmers.TryGetValue(key, out glow))
                {
                    if (glow != null) UnityEngine.Object.Destroy(glow);
                    Shimmers.Remove(key);
                }
                return;
            }

            if (dimmed == null) { dimmed = new List<Renderer>(); Veils[key] = dimmed; }
            // Repeated on each pass, so renderers that appear or come back on later are also
            // hidden. Already disabled ones are skipped, which keeps the list free of duplicates
            // and leaves renderers switched off elsewhere untouched when the veil lifts.
            foreach (Renderer drawn in who.GetComponentsInChildren<Renderer>())
            {
                // Particle and line renderers stay on, so spell effects and the shimmer stay
                // visible.
                if (drawn == null || !drawn.enabled || drawn is ParticleSystemRenderer || drawn is LineRenderer) continue;
                drawn.enabled = false;
                dimmed.Add(drawn);
            }

            if (!Shimmers.TryGetValue(key, out glow) || glow == null)
            {
                glow = new GameObject("MPL_SpellShimmer");
                glow.transform.SetParent(who.transform, false);
                glow.transform.localPosition = Vector3.up * 1f;
                ParticleSystem motes = Emitter(glow, new Color(0.85f, 0.9f, 1f, 1f), 0.5f, 0.9f, 0.06f, 0.12f, 0.05f, 0.2f, 0.35f, 40, 0.2f, 0.6f);
                if (motes != null)
                {
                    Flat(motes, 0.35f, false);
                    var emission = motes.emission;
                    emission.rateOverTime = 10f;
                    motes.Play(true);
                }
                Shimmers[key] = glow;
            }
        }

        /// <summary>
        /// Re-enables every renderer hidden by Veiled and destroys all shimmers.
        /// </summary>
        static void ForgetVeils()
        {
            foreach (List<Renderer> dimmed in Veils.Values)
                foreach (Renderer drawn in dimmed) if (drawn != null) drawn.enabled = true;
            Veils.Clear();

            foreach (GameObject glow in Shimmers.Values) if (glow != null) UnityEngine.Object.Destroy(glow);
            Shimmers.Clear();
        }

        /// <summary>
        /// Destroys every reveal mark; a later Reveal creates fresh ones.
        /// </summary>
        static void ForgetMarks()
        {
            foreach (SpellSeen mark in Marks.Values) if (mark != null) UnityEngine.Object.Destroy(mark.gameObject);
            Marks.Clear();
        }
    }
}
