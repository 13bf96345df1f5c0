using UnityEngine;

// The visible lodge. What the lodge chooses to show is published on the
// player's ZDO (MPL_Aff / MPL_Aura / MPL_Rank) and drawn by every client for
// everyone nearby, so other mana users see the path and each other's calling
// at a distance. Every layer is a plain particle effect.
//
// What a wearer shows:
//   the affinity's own weave, a veil holding tone;
//   a ring and a crown at the higher tiers;
//   the look of a held stance, at the body or in front of the hand;
//   a flare whenever the published flare counter moves.
//
// A hidden stance is never drawn, except close by for someone who is sensing.

namespace MidgardPlus.Lodge
{
    internal static class Aura
    {
        private const int Slots = 4;          // weave, ring, crown, stance
        private const int StanceSlot = 3;
        private const float Every = 0.25f;    // upkeep cadence, not frame cadence
        private const float Retry = 2f;       // cool-off after a refused spawn
        private const float CameraClear = 2.2f; // close enough to be inside the glow
        private const float Kept = 600f;      // lifetime given at spawn, renewed by the upkeep
        private static readonly System.Collections.Generic.Dictionary<Player, Worn> All =
            new System.Collections.Generic.Dictionary<Player, Worn>();
        private static readonly System.Comparison<Player> Nearer = (a, b) =>
        {
            return (a.transform.position - _here).sqrMagnitude.CompareTo((b.transform.position - _here).sqrMagnitude);
        };
        private static readonly System.Collections.Generic.List<Player> Gone =
            new System.Collections.Generic.List<Player>();
        private static readonly System.Collections.Generic.List<Player> Near =
            new System.Collections.Generic.List<Player>();
        private static Vector3 _here;         // the walker the distance sort last measured from
        private static float _next;
        private static float _castAt = -100f; // the last cast, for the held mark
        private const float Linger = 4f;      // how long a cast keeps the mark held
        private static int _flare;            // flare counter, sixteen states
        private static int _published = -1;
        private static Player _publishedFor;  // who it was last written for

        // The next Step looks again right now, not in up to a quarter second.
        // The sweep itself keeps its quarter-second cadence.
        internal static void Touch()
        {
            _next = 0f;
        }

        // A cast flares the caster's own weave for those watching.
        internal static void Flare()
        {
            // Masking with 15 keeps the counter in sixteen states, so the packed flare field never
            // overflows. Viewers only compare it for change, so wrapping from 15 back to 0 still
            // counts as a new flare.
            _flare = (_flare + 1) & 15;
            _castAt = Time.time;           // the flare is a cast: the held mark shows too
            Touch(); // and shows now
        }

        // The visible truth of one player, client side. The caster publishes its
        // tier; every viewer checks that claim against the affinity and rank the
        // same ZDO carries, so an uninitiated path stays dark.
        internal static bool Read(Player player, out int affinity, out int packed)
        {
            affinity = 0;
            packed = 0;
            if (player == null)
            {
                return false;
            }
            // Validate from the SAME store that published the values below.
            ZNetView view = player.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null)
            {
                return false;
            }
            affinity = zdo.GetInt("MPL_Aff", 0);
            packed = zdo.GetInt("MPL_Aura", 0);
            // band, tier and rank-2 initiation, all from the one caster ZDO
            return affinity >= 1 && affinity <= 6 && Tiers.PackedTier(packed) >= 1 &&
                zdo.GetInt("MPL_Rank", 0) >= 2;
        }

        internal static void Step(float dt)
        {
            if (Time.time < _next)
            {
                return;
            }
            // The next sweep is scheduled before the early returns, so even the cleared path runs
            // at most once every 0.25 seconds unless Touch resets it.
            _next = Time.time + Every; // cadence of the SWEEP + publish, not of the look

            Player me = Player.m_localPlayer;

            if (me == null || !Lodge.On || !Growth.Ready)
            {
                Clear();
                return;
            }

            // Publishing comes before the hide check, so hiding auras locally never stops others
            // from seeing this player's aura.
            Publish(me);

            // Hidden auras still publish, they only draw nothing here.
            if (CastSettings.HideAuras != null && CastSettings.HideAuras.Value)
            {
                Clear();
                return;
            }

            AuraInfo a = Growth.Aura;
            // Sensing has its own reach: you can sense further than you can see.
            bool hearing = Stances.Sensing;
            // Sensing takes the larger of the normal aura range and the sense reach, so it widens
            // what gets collected and never narrows it.
            float reach = hearing ? Mathf.Max(a.range, Growth.SenseFar) : a.range;
            StanceInfo hearStance = Growth.Stance("hljod");
            float hearFar = hearStance != null ? hearStance.range : 8f;
            // Collect the handful within reach directly.
            Near.Clear();
            Vector3 walk = me.transform.position;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == me || other.IsDead())
                {
                    continue;
                }
                if ((other.transform.position - walk).sqrMagnitude <= reach * reach)
                {
                    Near.Add(other);
                }
            }
            // The comparison reads _here, so it has to be set before the sort runs. Otherwise
            // players would be ordered by distance from wherever the last sweep stood.
            _here = walk;
            Near.Sort(Nearer);
            if (Near.Count > a.others)
            {
                // Near now holds only other players, nearest first, so trimming to a.others keeps
                // the closest ones. The local player is added after the cap, so it never takes one
                // of those places.
                Near.RemoveRange(a.others, Near.Count - a.others);
            }

            if (!me.IsDead())
            {
                Near.Add(me);
            }

            // Every wearer starts the sweep unseen. Any entry not marked seen again below is
            // stripped and dropped, and that covers players who left reach, stopped validating or
            // became hidden.
            foreach (Worn w in All.Values)
            {
                w.Seen = false;
            }

            foreach (Player player in Near)
            {
                int affinity;
                int packed;
                if (!Read(player, out affinity, out packed))
                {
                    continue;
                }
                StanceInfo stance = Growth.StanceAt(Tiers.PackedStance(packed));
                bool hidden = stance != null && stance.hidden; // a hidden stance: no body-worn mark
                bool visible = Tiers.PackedShown(packed) && !hidden;
                // A hidden stance shows to a sensing viewer, close by only, as the
                // faint weave without the stance look.
                bool listening = false;
                // Only a hidden stance that is not shown otherwise can be sensed, never the
                // viewer's own, and only within the hljod stance's range (8 when that stance is
                // missing). This holds even though the sensing reach used for collecting can be
                // larger.
                if (!visible && hidden && player != me && hearing)
                {
                    if (Vector3.Distance(player.transform.position, walk) <= hearFar)
                    {
                        visible = true;
                        listening = true;
                    }
                }

                // your own marks are hidden while the camera is inside the glow
                if (player == me && TooClose(me))
                {
                    visible = false;
                }

                if (visible)
                {
                    Worn worn;
                    if (!All.TryGetValue(player, out worn))
                    {
                        worn = new Worn();
                        All[player] = worn;
                    }

                    worn.Seen = true;
                    Wear(player, worn, affinity, packed, listening ? null : stance, listening);
                }
            }

            Gone.Clear();
            // Removals are gathered first because All cannot be changed while it is being
            // enumerated. A destroyed Player key compares equal to null in Unity, so its leftover
            // effects are dropped here too.
            foreach (var entry in All)
            {
                if (entry.Key == null || !entry.Value.Seen)
                {
                    Gone.Add(entry.Key);
                }
            }

            foreach (Player gone in Gone)
            {
                Worn worn;
                if (All.TryGetValue(gone, out worn))
                {
                    Strip(worn);
                }

                All.Remove(gone);
            }
            Gone.Clear();
            Near.Clear();
        }

        private static bool TooClose(Player me)
        {
            Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : null;
            return cam != null && (cam.position - me.GetCenterPoint()).sqrMagnitude < CameraClear * CameraClear;
        }

        // Authority about the LOCAL body: publish what the caster has earned,
        // packed into one int (MPL_Aura): tier, held order, charged, flare
        // counter and the master bit. Written only when it changes.
        private static void Publish(Player me)
        {
            int level = LodgeNet.Level(me);
            int tier = Tiers.Of(level);
            LodgeState s = Lodge.State(me);
            float max = Lodge.MeginMax(me);
            // a path without rank, pact or tier shows nothing worn
            bool paidFor = s.rank >= 2 && s.aff != 0 && tier >= 1;
            bool held = Stances.ActiveOrder > 0 || Time.time - _castAt < Linger;
            // charged: enough megin AND a held order or a recent cast
            bool charged = paidFor && held && max > 0f && s.megin >= max * Growth.Aura.from;
            // A path that is not paid for publishes 0, and viewers reject that as tier 0 in Read.
            // The master bit is set only when the master index is not negative and its bonus is
            // positive.
            int packed = paidFor
                ? Tiers.Pack(tier, Stances.ActiveOrder, charged, _flare, s.master >= 0 && Validation.Bonus(s, s.master, level) > 0)
                : 0;
            // Re-sent only when what others should see has CHANGED.
            if (packed == _published && _publishedFor == me)
            {
                return;
            }

            ZNetView view = me.GetComponent<ZNetView>();
            // Only the owner of the ZDO writes to it. If the view is missing or not owned,
            // _published stays unchanged, so the write is tried again on the next sweep.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            view.GetZDO().Set("MPL_Aura", packed);
            _published = packed;
            _publishedFor = me;
        }

        private static void Wear(Player who, Worn worn, int affinity, int packed,
            StanceInfo stance, bool faint)
        {
            int tier = Tiers.PackedTier(packed);
            int level = MeginFx.Level;
            // level rides along so a preference change retints what is already
            // worn instead of leaving the old signature alone on screen
            int signature = affinity | (tier << 4) | ((stance != null ? stance.order : 0) << 8) | (level << 12) | ((faint ? 1 : 0) << 14);
            if (signature != worn.Signature)
            {
                Strip(worn);
                worn.Signature = signature;
            }

            TierInfo t = Tiers.Info(tier);
            AffinityLook look = Growth.LookOf(Omen.Id((Affinity)affinity));
            if (t == null || look == null)
            {
                return;
            }

            AuraInfo a = Growth.Aura;
            // worn at the band's own hue
            Color tone = new Color(look.r, look.g, look.b, 1f);
            // A faint weave uses Every (0.25) as its strength, so it is drawn smaller and sparser
            // than any tier look. Its particle count still never falls below 6.
            float aura = faint ? Every : t.aura;
            float speed = look.speed * t.calm;
            float size = look.size * (0.7f + 0.5f * aura);

            // a guard holds its ground; a charge spins and sparks
            bool held = stance != null && stance.kind == "hold" && (stance.guard > 0f || stance.front > 0f);
            bool cast = stance != null && stance.kind == "charge";
            if (held)
            {
                speed *= 0.6f;
                size *= 0.85f;
            }
            if (cast)
            {
                speed *= 1.6f;
                size *= 1.3f;
            }

            int layers = faint ? 1 : Tiers.AuraLayers(tier, level);
            int lights = faint ? 0 : Tiers.Lights(tier, level);
            Vector3 at = who.transform.position + Vector3.up * 0.05f;

            int count = Mathf.Max(6, Mathf.RoundToInt(a.particles * aura));

            if (layers >= 1)
            {
                Layer(who, worn, 0, look.look, at, size, new FxStyle
                {
                    Tone = tone, Loop = true, Speed = speed, Dense = t.dense * aura,
                    Particles = count, Follow = who.transform
                });
            }

            if (layers >= 2)
            {
                Layer(who, worn, 1, "aura_ring", at, 0.8f + 0.25f * aura, new FxStyle
                {
                    Tone = tone, Loop = true, Speed = speed * 0.8f, Dense = t.dense * 0.6f,
                    Particles = count / 2, Follow = who.transform
                });
            }

            if (layers >= 3)
            {
                Layer(who, worn, 2, "aura_crown", who.GetCenterPoint() + Vector3.up * 0.4f, 0.7f * look.size, new FxStyle
                {
                    Tone = tone, Loop = true, Speed = speed * 0.7f, Dense = t.dense * 0.5f,
                    Particles = count / 2, Lights = lights, LightRange = a.lightRange,
                    LightPower = a.lightPower, Follow = who.transform
                });
            }

            // the stance's own look, at the body, in front of a guard, or beside
            // the hand of an open charge
            if (stance != null && stance.look.Length > 0 && stance.kind != "pulse")
            {
                Vector3 handAt = who.GetCenterPoint();
                if (stance.front > 0f)
                {
                    handAt += who.transform.forward * 0.9f; // the guard's hand is FORWARD
                }
                else if (cast && stance.open > 0f)
                {
                    handAt += who.transform.forward * 0.4f + who.transform.right * 0.35f;
                }
                Layer(who, worn, StanceSlot, stance.look, handAt, stance.front > 0f ? 0.8f : 1f,
                    new FxStyle
                    {
                        Tone = tone, Loop = true, Speed = held ? 0.6f : 1.4f, Dense = 1f,
                        Particles = a.particles, Lights = Mathf.Min(1, Tiers.Lights(Mathf.Max(tier, 3), level)),
                        LightRange = a.lightRange, LightPower = a.lightPower,
                        Follow = who.transform
                    });
            }

            int flare = Tiers.PackedFlare(packed);
            // On a wearer's first draw the current counter is only recorded. That way a player
            // coming into view does not fire a flare left over from an earlier cast.
            if (worn.Flare < 0)
            {
                worn.Flare = flare;
            }
            else if (flare != worn.Flare)
            {
                worn.Flare = flare;
                if (!faint) // the faint weave shows no flare
                {
                    MeginFx.Show("flare", at, who.transform.rotation, size * 1.2f,
                        a.flare, 1, new FxStyle
                        {
                            Tone = tone, Speed = 1.2f, Particles = a.particles,
                            Lights = lights, LightRange = a.lightRange, LightPower = a.lightPower,
                            Follow = who.transform
                        });
                }
            }
        }

        private static void Layer(Player who, Worn worn, int slot, string look, Vector3 at, float scale, FxStyle style)
        {
            if (Time.time < worn.Next[slot])
            {
                return;
            }

            float refresh = Mathf.Max(2f, Growth.Aura.refresh);

            GameObject current = worn.Layers[slot];
            // An effect with more than refresh plus 1 second of life left is only moved into
            // place. Closer to its 600-second end it is spawned again before it runs out.
            if (current != null && Time.time + refresh + 1f < worn.Ends[slot])
            {
                current.transform.SetPositionAndRotation(at, who.transform.rotation);
                worn.Next[slot] = Time.time + refresh;
                return;
            }

            GameObject fx = MeginFx.Show(look, at, who.transform.rotation, scale, Kept, 1, style);
            // If the spawn is refused, the old layer is kept and the next attempt waits 2 seconds,
            // so effects are not requested every sweep.
            if (fx == null)
            {
                worn.Next[slot] = Time.time + Retry;
                return;
            }

            worn.Layers[slot] = fx;
            worn.Ends[slot] = Time.time + Kept;
            worn.Next[slot] = Time.time + refresh;
            if (current != null)
            {
                // The old effect gets half a second to overlap the new one, so the swap shows no
                // gap.
                UnityEngine.Object.Destroy(current, 0.5f);
            }
        }

        // full worn clear: every upkeep layer of this wearer
        private static void Strip(Worn worn)
        {
            for (int i = 0; i < worn.Layers.Length; i++)
            {
                MeginFx.Drop(ref worn.Layers[i]);
                worn.Next[i] = 0f;
                worn.Ends[i] = 0f;
            }
        }

        internal static void Clear()
        {
            if (All.Count == 0)
            {
                return;
            }
            foreach (Worn worn in All.Values)
            {
                Strip(worn);
            }

            All.Clear();
        }

        // Forget everything this class draws and has published (logout, death).
        internal static void Forget()
        {
            Clear();
            // Setting this to -1 makes sure the next Publish writes, because no packed value can
            // equal -1 together with a valid player.
            _published = -1;
            _publishedFor = null;
            _flare = 0;
            _next = 0f;
        }

        private sealed class Worn
        {
            internal bool Seen;
            internal int Signature = -1;
            internal int Flare = -1;
            internal readonly GameObject[] Layers = new GameObject[Slots];
            internal readonly float[] Next = new float[Slots];
            internal readonly float[] Ends = new float[Slots];
        }
    }
}
