/*
 * Carries out a spell cast by its kind. The effects are strikes along the look or around a point,
 * projectiles sent through the power pipeline, coroutines that keep striking or healing for the
 * spell's time, heals and changes on the caster or friends, and a ward that soaks incoming blows.
 * Run dispatches on spell.kind, and each handler returns whether the cast went off and reports a
 * count through hits. Handlers share static scratch lists, so each one clears a list, fills it,
 * copies out what it needs and clears it again. Rune, ward and grasp state live in static fields
 * that Forget resets, and refusals from the handlers' own checks leave a localization key in
 * Problem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// How each kind of spell is cast.
    /// </summary>
    internal static class SpellCasts
    {
        /// <summary>
        /// Seconds between the checks a waiting rune makes for a body near it; the same
        /// WaitForSeconds object is reused on every beat.
        /// </summary>
        private const float RuneBeat = 0.25f;
        /// <summary>
        /// Fraction of the spell's reach that sets a rune off. A reach of 5 gives a trigger radius
        /// of 3, though the burst that follows still covers the full 5.
        /// </summary>
        private const float RuneTrip = 0.6f;
        /// <summary>
        /// A rune stops waiting once the caster is more than this far from it.
        /// </summary>
        private const float RuneFar = 70f;
        /// <summary>
        /// Projectile speed for bolts of every element except lightning, which flies at 48.
        /// </summary>
        private const float BoltSpeed = 32f;
        /// <summary>
        /// Half the width of the stream around the look line; each body's own radius is added to
        /// it.
        /// </summary>
        private const float StreamWide = 0.9f;
        /// <summary>
        /// Seconds the ward stays up after each cast, so the ward lapses unless it is cast again
        /// within this time.
        /// </summary>
        private const float WardHold = 0.45f;
        /// <summary>
        /// Seconds between heal ticks in Lingering and Growing; each tick's heal is multiplied by
        /// it, so rates are per second.
        /// </summary>
        private const float LifeStep = 1f;
        /// <summary>
        /// A grasped item closer than this to its resting point is stopped instead of pulled.
        /// </summary>
        private const float GraspNear = 1.2f;

        /// <summary>
        /// Filled by range queries. Every user copies the result out and clears the list at once,
        /// so the next query, including one run from a coroutine, starts from an empty list.
        /// </summary>
        private static readonly List<Character> Found = new List<Character>();
        /// <summary>
        /// The copy of Found that is walked while striking, so the list being iterated is never the
        /// one a range query is filling.
        /// </summary>
        private static readonly List<Character> Struck = new List<Character>();
        /// <summary>
        /// Hurt players gathered by Chant before any of them is healed.
        /// </summary>
        private static readonly List<Player> Friends = new List<Player>();
        /// <summary>
        /// Holds spell id and reason pairs that were already logged, so each failure is warned
        /// about only once until Forget clears the set.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();

        /// <summary>Set by the summoning that hands a companion over, read once it has gone.</summary>
        internal static Character Called { get; private set; }

        /// <summary>Why the last cast was refused, as a localization key.</summary>
        internal static string Problem = "";
        /// <summary>
        /// Points of a drawn arc, from the hand through each body; cleared after every draw.
        /// </summary>
        private static readonly List<Vector3> Points = new List<Vector3>();
        /// <summary>
        /// Bodies the current chain has already struck, so no leap goes back to one of them.
        /// </summary>
        private static readonly List<Character> Chained = new List<Character>();
        /// <summary>
        /// Friends found by KinNear for Wave; Wave copies them out before its coroutine starts.
        /// </summary>
        private static readonly List<Character> Kin = new List<Character>();

        /// <summary>
        /// The status effects Cleanse tries to remove, given as the SEMan hashes for poison,
        /// burning and frost.
        /// </summary>
        private static readonly int[] Cures = { SEMan.s_statusEffectPoison, SEMan.s_statusEffectBurning, SEMan.s_statusEffectFrost };

        /// <summary>
        /// How many ailments the last successful Cleanse removed; a refused cleanse leaves the old
        /// value in place.
        /// </summary>
        internal static int Cured { get; private set; }

        /// <summary>Drops the waiting rune, the warnings already given and the ward.</summary>
        internal static void Forget()
        {
            // Bumping the generation ends any waiting rune coroutine at its next beat, because its
            // stored number no longer matches.
            _rune++;
            Drop();
            Told.Clear();
            // A zero expiry makes WardLeft report nothing and makes Absorb let every hit through.
            _wardUntil = 0f;
            _wardPool = 0f;
        }

        /// <returns>true when the spell was cast.</returns>
        internal static bool Run(Player player, SpellInfo spell, float power, bool dual, int hand, float stagger, out int hits)
        {
            // Starts at zero for the handlers that report no count.
            hits = 0;
            // Unknown kinds return false without setting Problem. A cloak cast returns true and
            // does nothing here.
            switch (spell.kind)
            {
                case "stream": return Stream(player, spell, power, dual, hand, out hits);
                case "bolt": return Bolt(player, spell, power, dual, stagger);
                case "rune": return Rune(player, spell, power, dual, stagger);
                case "mend": return Mend(player, power);
                case "ward": return Ward(player, spell, power, dual);
                case "chant": return Chant(player, spell, power, dual, out hits);
                case "globe": return Globe(player, spell, power, dual, hand, stagger);
                case "chain": return Chain(player, spell, power, hand, out hits);
                case "march": return March(player, spell, power, dual);
                case "nova": return Nova(player, spell, power, dual, stagger, out hits);
                case "storm": return Storm(player, spell, power, dual);
                case "cloak": return true;
                case "cleanse": return Cleanse(player, spell);
                case "healbolt": return HealBolt(player, spell, power, hand, out hits);
                case "sunbeam": return Sunbeam(player, spell, power, hand, out hits);
                case "wave": return Wave(player, spell, power, dual, out hits);
                case "grove": return Grove(player, spell, power, dual);
                // These three share Mind; what each one does comes from the spell handed to
                // SpellEffects.Give.
                case "frenzy":
                case "calm":
                case "flee": return Mind(player, spell, dual, hand, out hits);
                case "hide":
                case "hush": return Veil(player, spell, dual, out hits);
                case "summon": return Summon(player, spell, dual, out hits);
                case "conjure": return Conjure(player, spell, dual, out hits);
                case "banish": return Banish(player, spell, power, hand, out hits);
                // These go to Change, which handles sight, grasp and bind itself and gives the
                // rest as changes on the caster.
                case "breath":
                case "bind":
                case "skin":
                case "light":
                case "sight":
                case "grasp":
                case "feather": return Change(player, spell, power, dual, hand, out hits);
                default: return false;
            }
        }

        private static bool HitPlayers(Player player)
        {
            // Players can be struck only when PvpModule.Guarded, PvpSettings.Harm and the caster's
            // own PVP flag are all true. The result is passed on to every range query and Hit call
            // below.
            return PvpModule.Guarded && PvpSettings.Harm && player.IsPVPEnabled();
        }

        private static HitData.DamageType ElementOf(SpellInfo spell)
        {
            // A missing or unknown element falls back to Blunt damage.
            switch (spell.element)
            {
                case "fire": return HitData.DamageType.Fire;
                case "frost": return HitData.DamageType.Frost;
                case "lightning": return HitData.DamageType.Lightning;
                case "spirit": return HitData.DamageType.Spirit;
                default: return HitData.DamageType.Blunt;
            }
        }

        internal static Color ToneOf(SpellInfo spell)
        {
            // The spell's colour with alpha always at 1; it is used for every glow, ring and arc.
            return new Color(spell.r, spell.g, spell.b, 1f);
        }

        /// <summary>
        /// One stroke on one body, if the power allows the caster to hit it.
        /// </summary>
        private static bool Hit(Player me, Character target, float damage, HitData.DamageType element,
                                float push, float stagger, Vector3 dir, bool hitPlayers)
        {
            // Null, dead or self targets are neither struck nor counted.
            if (me == null || target == null || target == me || target.IsDead()) return false;
            // PowerApi decides whether this caster may hit this target under the current PvP rule.
            if (!PowerApi.CanHit(me, target, hitPlayers)) return false;

            HitData data = new HitData();
            // Negative damage is clamped to zero before Blows.Bite turns it into the damage of the
            // given element.
            data.m_damage = Blows.Bite(element, Mathf.Max(0f, damage));
            data.m_pushForce = push;
            data.m_staggerMultiplier = stagger;
            // No skill is named and none is raised by spell hits.
            data.m_skill = Skills.SkillType.None;
            data.m_skillRaiseAmount = 0f;
            data.m_dodgeable = true;
            data.m_blockable = true;
            data.m_hitType = HitData.HitType.PlayerHit;
            data.m_point = target.GetCenterPoint();
            // A direction of near zero length, such as a body standing at the burst centre, falls
            // back to the caster's facing.
            data.m_dir = dir.sqrMagnitude > 0.001f ? dir.normalized : me.transform.forward;
            data.SetAttacker(me);
            target.Damage(data);
            // True means the damage was sent; since the hit is dodgeable and blockable, it may
            // still be avoided.
            return true;
        }

        /// <summary>True when the power answered the cast at once; otherwise says why it did not, once.</summary>
        private static bool Fired(SpellInfo spell, CastResult result)
        {
            // A result that fired needs no message.
            if (result != null && result.Fired) return true;
            // A missing result reads as "no answer", and a null reason becomes empty.
            string why = result == null ? "no answer" : (result.Problem ?? "");
            // Only the menu reason maps to a localization key; any other reason leaves Problem as
            // it was.
            if (why == "a menu is open") Problem = "lodge_cast_fail_menu";
            // HashSet.Add returns false for a repeat, so the same spell and reason pair is logged
            // once only.
            if (Told.Add(spell.id + "|" + why))
            {
                Plugin.Log.LogWarning("The spell " + spell.id + " did not fire: " + why);
            }
            return false;
        }

        /// <summary>
        /// A beam of the spell's colour along the look, stopped by the first solid it meets.
        /// Every body along it is struck, and the beam is drawn up to the nearest one struck.
        /// </summary>
        private static bool Stream(Player player, SpellInfo spell, float power, bool dual, int hand, out int hits)
        {
            hits = 0;
            // A dual cast reaches a quarter further, so a range of 20 becomes 25.
            float range = spell.range * (dual ? 1.25f : 1f);
            Vector3 eye = player.GetEyePoint();
            Vector3 look = player.GetLookDir();
            RaycastHit hit;
            // Solids stop the beam, the vehicle layer and triggers do not. The range is floored at
            // 1, so a wall right at the eye still leaves a one-unit beam.
            if (Physics.Raycast(eye, look, out hit, range,
                                Blows.Solid & ~LayerMask.GetMask("vehicle"),
                                QueryTriggerInteraction.Ignore))
            {
                range = Mathf.Max(1f, hit.distance);
            }

            bool hitPlayers = HitPlayers(player);
            HitData.DamageType element = ElementOf(spell);

            Found.Clear();
            // One sphere is centred halfway along the beam and made wide enough to cover all of
            // it. With a range of 10, the centre is 5 ahead and the radius is 5 + 0.9 + 1 = 6.9.
            Character.GetCharactersInRange(eye + look * (range * 0.5f), range * 0.5f + StreamWide + 1f, Found);
            Struck.Clear();
            Struck.AddRange(Found);
            Found.Clear();

            float reach = range;
            foreach (Character into in Struck)
            {
                if (into == null || into == player || into.IsDead()) continue;
                // Each body is projected onto the look line: along is its distance forward.
                Vector3 there = into.GetCenterPoint() - eye;
                float along = Vector3.Dot(there, look);
                // Bodies behind the eye, or past the end of the beam by more than their radius,
                // are skipped.
                if (along < 0f || along > range + into.GetRadius()) continue;
                // The perpendicular miss must be within the width plus the body's radius. A body
                // 1.5 off the line with a radius of 0.5 is outside 0.9 + 0.5 and is skipped.
                if ((there - look * along).magnitude > StreamWide + into.GetRadius()) continue;
                if (Hit(player, into, power, element, 0f, 1f, look, hitPlayers))
                {
                    hits++;
                    // Every body along the beam is struck, but the drawn beam shrinks to 0.3 past
                    // the nearest struck body, never shorter than 1.5.
                    reach = Mathf.Min(reach, Mathf.Max(1.5f, along + 0.3f));
                }
            }
            Struck.Clear();
            SpellGlow.Stream(player, hand, spell, reach);
            // A dual cast also draws the same beam from the other hand; 1 - hand swaps 0 and 1.
            if (dual) SpellGlow.Stream(player, 1 - hand, spell, reach);
            // A stream counts as cast even when nothing was struck.
            return true;
        }

        /// <summary>
        /// A projectile cast through the power pipeline, with a trail of the spell's colour.
        /// </summary>
        private static bool Bolt(Player player, SpellInfo spell, float power, bool dual, float stagger)
        {
            HitData.DamageType element = ElementOf(spell);
            // Damage is the power clamped at zero. Lightning bolts fly at 48, and dual casts are
            // drawn larger.
            CastSpec spec = new CastSpec
            {
                Id = "lodge.spell." + spell.id,
                Kind = CastKind.Projectile,
                Aim = CastAim.Look,
                Prefab = PowerFx.ShotPrefab(spell.kind, spell.element, element, CastKind.Projectile),
                Element = element,
                Damage = Mathf.Max(0f, power),
                Count = 1,
                Speed = spell.element == "lightning" ? 48f : BoltSpeed,
                Range = spell.range,
                Scale = dual ? 1.15f : 0.9f,
                Push = spell.push,
                Stagger = stagger,
                Skill = Skills.SkillType.None,
                HitPlayers = HitPlayers(player)
            };
            // When the cast does not fire, no trail is drawn and the cast counts as refused.
            if (!Fired(spell, PowerApi.Cast(player, spec))) return false;
            SpellGlow.Trail(player, ToneOf(spell));
            return true;
        }

        /// <summary>Strikes the bodies around a point once and shows flames there.</summary>
        private static int Burst(Player player, SpellInfo spell, float power, bool dual,
                                 float stagger, Vector3 at, bool wide = false)
        {
            // The burst radius comes from SpellRules.Reach, not from the rune's smaller trigger
            // radius.
            float reach = SpellRules.Reach(spell, dual);
            bool hitPlayers = HitPlayers(player);
            HitData.DamageType element = ElementOf(spell);
            Blows.InRange(player, at, reach, hitPlayers, Found);
            Struck.Clear();
            Struck.AddRange(Found);
            Found.Clear();

            int hits = 0;
            foreach (Character into in Struck)
            {
                if (into == null) continue;
                // The push direction is flat and points outward from the burst centre.
                Vector3 dir = into.transform.position - at;
                dir.y = 0f;
                if (Hit(player, into, power, element, spell.push, stagger, dir, hitPlayers)) hits++;
            }
            Struck.Clear();
            // The last argument is the opposite of wide, so Nova draws its flames differently from
            // globe and rune bursts.
            SpellGlow.Flames(at, reach, ToneOf(spell), !wide);
            return hits;
        }

        /// <summary>Where the aimed body stands, else the point the caster aims at.</summary>
        private static Vector3 Ground(Player player, float range)
        {
            // An aimed body wins over the aim point, so ground spells land at its feet.
            Character into = Blows.Aimed(player, range, HitPlayers(player));
            return into != null ? into.transform.position : Blows.AimPoint(player, range);
        }

        /// <summary>
        /// A rune on the ground that bursts when something steps close, while it lasts.
        /// </summary>
        private static bool Rune(Player player, SpellInfo spell, float power, bool dual, float stagger)
        {
            Vector3 at = Ground(player, spell.range);
            // A rune may not be placed inside a protected area; such a cast is refused with its
            // own key.
            if (!PrivateArea.CheckAccess(at, 0f, false, true))
            {
                Problem = "lodge_cast_ward";
                return false;
            }
            _rune++;                            // a new rune takes the old one's place at once
            Drop();
            float reach = SpellRules.Reach(spell, dual);
            // The trigger radius is reach × 0.6, and the visual is drawn at that size.
            _runeLook = SpellGlow.Rune(at, reach * RuneTrip, ToneOf(spell));
            // The coroutine keeps the current generation number and stops as soon as a newer rune
            // replaces it.
            MidgardApi.Run(Wait(player, spell, power, dual, stagger, at, reach * RuneTrip, _rune));
            return true;
        }

        /// <summary>
        /// Generation counter for runes, bumped by each new rune and by Forget.
        /// </summary>
        private static int _rune;
        /// <summary>
        /// The visual of the newest rune only; Drop destroys it.
        /// </summary>
        private static GameObject _runeLook;

        /// <summary>Another rune cast takes the old one's place; the flame goes out with it.</summary>
        private static void Drop()
        {
            // Nulling the field after destroying it keeps a later Drop from destroying the object
            // a second time.
            if (_runeLook != null)
            {
                UnityEngine.Object.Destroy(_runeLook);
                _runeLook = null;
            }
        }

        private static IEnumerator Wait(Player player, SpellInfo spell, float power, bool dual,
                                        float stagger, Vector3 at, float trip, int mine)
        {
            // A rune waits at least 5 seconds, even when the spell's time is shorter.
            float until = UnityEngine.Time.time + Mathf.Max(5f, spell.time);
            WaitForSeconds wait = new WaitForSeconds(RuneBeat);
            // The PvP rule is read once, when the rune is laid, and kept for its whole wait.
            bool hitPlayers = HitPlayers(player);
            while (mine == _rune && UnityEngine.Time.time < until)
            {
                yield return wait;
                // The generation is checked again after the wait, since a newer rune may have been
                // cast during it.
                if (mine != _rune) yield break;
                // The rune stops waiting when the caster is gone, dead, no longer the local player
                // or more than 70 away, or when spellcraft is off.
                if (player == null || player != Player.m_localPlayer || player.IsDead() ||
                    !Spellcraft.On || Vector3.Distance(player.transform.position, at) > RuneFar) break;
                Blows.InRange(player, at, trip, hitPlayers, Found);
                // Any body in the trigger radius that the caster may strike sets the rune off; it
                // bursts once and stops.
                bool treader = Found.Count > 0;
                Found.Clear();
                if (treader)
                {
                    Burst(player, spell, power, dual, stagger, at, wide: false);
                    break;
                }
            }
            // The visual is removed only if no newer rune has taken over, so a newer rune's visual
            // is left in place.
            if (mine == _rune) Drop();
        }

        /// <summary>Heals the caster when hurt.</summary>
        private static bool Mend(Player player, float power)
        {
            // Being within 0.5 of full health counts as unhurt; such a cast is refused without
            // setting Problem.
            if (player.GetHealth() >= player.GetMaxHealth() - 0.5f) return false;
            player.Heal(power, true);
            // The caster gets stamina back in proportion to the power spent.
            Respite(player, power);
            return true;
        }

        // The one ward the caster holds: a fresh cast tops the pool up, never stacks two.
        private static float _wardUntil;
        /// <summary>
        /// Damage the ward can still soak; it is consumed by Absorb and refilled by Ward.
        /// </summary>
        private static float _wardPool;
        private static float _wardMost;             // the power of the last cast down - what the glow is scaled to

        /// <summary>What is left of the ward, for looking at - nil once it has lapsed.</summary>
        internal static float WardLeft
        {
            // An expired ward reads as zero even while the pool is not empty.
            get { return Time.time < _wardUntil ? _wardPool : 0f; }
        }

        /// <summary>The aura, and the pool that absorbs the blows the caster takes.</summary>
        private static bool Ward(Player player, SpellInfo spell, float power, bool dual)
        {
            // Fresh means the ward had lapsed. It is passed to SpellRules.WardUp so a lapsed pool
            // can be treated differently from a live one.
            bool fresh = Time.time >= _wardUntil;
            _wardMost = power;
            _wardPool = SpellRules.WardUp(_wardPool, power, fresh);
            // Each cast pushes the expiry to 0.45 seconds from now.
            _wardUntil = Time.time + WardHold;
            // The glow is filled by pool ÷ last power, clamped to 0–1: a pool of 10 after a cast
            // of 20 shows half full. The floor of 1 avoids division by zero.
            SpellGlow.Ward(player, ToneOf(spell), Mathf.Clamp01(_wardPool / Mathf.Max(1f, _wardMost)));
            return true;
        }

        /// <summary>
        /// Takes a blow that is about to land on the caster, if the ward is still up.
        /// Called from the damage path; safe to call at any time.
        /// </summary>
        internal static void Absorb(Character me, HitData hit)
        {
            // Blows pass untouched when the ward has lapsed or the pool is empty.
            if (Time.time >= _wardUntil || _wardPool <= 0f) return;
            Character attacker = hit.GetAttacker();
            // Hits with no attacker, and hits from the caster himself, are not soaked.
            if (attacker == null || attacker == me) return;
            float damage = hit.GetTotalDamage();
            if (damage <= 0f) return;
            // The pool is reduced in place through ref.
            float taken = SpellRules.Absorb(ref _wardPool, damage);
            // The hit is scaled by taken ÷ damage, so taken is the part that still reaches the
            // caster. A blow of 40 with 10 taken keeps a quarter of its damage.
            hit.ApplyModifier(Mathf.Clamp01(taken / damage));
            // A blow that was soaked in full also loses its push and stagger.
            if (taken <= 0f)
            {
                hit.m_pushForce = 0f;
                hit.m_staggerMultiplier = 0f;
            }
        }

        /// <summary>
        /// Heals every hurt player in reach that the caster may not hit, the caster included.
        /// </summary>
        private static bool Chant(Player player, SpellInfo spell, float power, bool dual, out int hits)
        {
            hits = 0;
            float reach = SpellRules.Reach(spell, dual);
            Friends.Clear();
            // Every player is checked, not only those near the caster.
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other.IsDead()) continue;
                // Players within 0.5 of full health are skipped.
                if (other.GetHealth() >= other.GetMaxHealth() - 0.5f) continue;
                // The distance check skips the caster, so a hurt caster is always healed.
                if (other != player && Vector3.Distance(other.transform.position, player.transform.position) > reach) continue;
                if (other != player && PowerApi.CanHit(player, other, true)) continue;     // not a friend
                Friends.Add(other);
            }
            if (Friends.Count == 0)
            {
                // With nobody hurt, the cast is refused and no mana or effect is spent here.
                Problem = "lodge_spell_no_hurt";
                return false;
            }
            foreach (Player hurt in Friends) hurt.Heal(power, true);
            hits = Friends.Count;
            Friends.Clear();
            // Stamina comes back once, for one heal's worth of power, however many players were
            // healed.
            Respite(player, power);
            SpellGlow.Ring(player.transform.position, reach, ToneOf(spell));
            return true;
        }

        /// <summary>Where the caster's gaze meets a solid, up to the given range.</summary>
        private static Vector3 AimHit(Player player, float range)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 look = player.GetLookDir();
            RaycastHit hit;
            // Unlike the stream, this ray is stopped by vehicles as well.
            if (Physics.Raycast(eye, look, out hit, range, Blows.Solid, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            // If nothing solid is hit, the point is at full range along the look.
            return eye + look * range;
        }

        /// <summary>Where a hand is, to fire from: the arm the wand is carried in (0 right).</summary>
        private static Vector3 HandAt(Player player, int hand)
        {
            VisEquipment vis = player.GetComponent<VisEquipment>();
            // Hand 0 is the right hand and any other value the left; with no VisEquipment or hand
            // bone, the body's centre is used.
            Transform at = vis != null ? (hand == 0 ? vis.m_rightHand : vis.m_leftHand) : null;
            return at != null ? at.position : player.GetCenterPoint();
        }

        /// <summary>The way the caster is facing, along the ground.</summary>
        private static Vector3 Flat(Player player)
        {
            Vector3 look = player.GetLookDir();
            look.y = 0f;
            // When looking almost straight up or down, the flat look is too short to normalize and
            // the body's facing is used instead.
            return look.sqrMagnitude > 0.001f ? look.normalized : player.transform.forward;
        }

        /// <summary>
        /// A ball flown from the hand to the aimed body (or to where the look ends), bursting there.
        /// </summary>
        private static bool Globe(Player player, SpellInfo spell, float power, bool dual, int hand, float stagger)
        {
            Character aimed = Blows.Aimed(player, spell.range, HitPlayers(player));
            // The target point is fixed at cast time; a body that moves off it is not followed.
            Vector3 to = aimed != null ? aimed.GetCenterPoint() : AimHit(player, spell.range);
            // The burst runs when the ball arrives, and only if the caster is still alive by then.
            SpellGlow.Fly(HandAt(player, hand), to, GlobeSpeed, ToneOf(spell), delegate
            {
                if (player != null && !player.IsDead()) Burst(player, spell, power, dual, stagger, to);
            });
            // Globe reports success before the burst, so its hits are never counted.
            return true;
        }

        /// <summary>
        /// A spark that strikes the aimed body, then leaps, weaker each time, to the nearest
        /// body not yet struck, up to the spell's number of leaps.
        /// </summary>
        private static bool Chain(Player player, SpellInfo spell, float power, int hand, out int hits)
        {
            hits = 0;
            bool hitPlayers = HitPlayers(player);
            HitData.DamageType element = ElementOf(spell);

            Points.Clear();
            Chained.Clear();
            // The arc starts at the casting hand.
            Points.Add(HandAt(player, hand));
            Character first = Blows.Aimed(player, spell.range, hitPlayers);
            // With no aimed body, the arc is drawn to where the look ends and nothing is struck.
            if (first == null) Points.Add(AimHit(player, spell.range));
            float charge = power;
            // The loop runs while Chained.Count <= jumps, so at most jumps + 1 bodies are struck:
            // jumps of 2 strike up to 3.
            for (Character into = first; into != null && Chained.Count <= spell.jumps; )
            {
                Vector3 center = into.GetCenterPoint();
                Points.Add(center);
                Chained.Add(into);
                // The strike's direction runs from the previous arc point, which sits just before
                // the centre that was added.
                if (Hit(player, into, charge, element, 0f, 1f, center - Points[Points.Count - 2], hitPlayers)) hits++;
                // Each leap loses 30 percent: 100, then 70, then 49.
                charge *= 0.7f;

                Character next = null;
                float nearest = float.MaxValue;
                // Candidates for the next leap are searched within spell.jump of the body just
                // struck.
                Blows.InRange(player, center, spell.jump, hitPlayers, Found);
                foreach (Character near in Found)
                {
                    if (Chained.Contains(near)) continue;
                    float d = Vector3.Distance(near.GetCenterPoint(), center);
                    // The nearest unstruck candidate is picked; if there is none, the chain ends.
                    if (d < nearest) { nearest = d; next = near; }
                }
                Found.Clear();
                into = next;
            }
            // The whole chain is drawn at once, after every strike has been made.
            SpellGlow.Arcs(Points, ToneOf(spell));
            Points.Clear();
            Chained.Clear();
            return true;
        }

        /// <summary>
        /// Speed of the globe's ball in flight.
        /// </summary>
        private const float GlobeSpeed = 22f;

        /// <summary>
        /// A cloud stepping out ahead of the caster for a few seconds, burning what comes in it.
        /// </summary>
        private static bool March(Player player, SpellInfo spell, float power, bool dual)
        {
            Vector3 way = Flat(player);
            // The cloud starts 1.5 ahead of the caster, set down on the floor.
            Vector3 at = Blows.Floor(player.transform.position + way * 1.5f);
            MidgardApi.Run(Marching(player, spell, power, SpellRules.Reach(spell, dual), at, way));
            return true;
        }

        /// <summary>
        /// Seconds between the cloud's steps and strikes.
        /// </summary>
        private const float MarchStep = 0.25f;

        private static IEnumerator Marching(Player player, SpellInfo spell, float power, float reach, Vector3 at, Vector3 way)
        {
            // The cloud's visual lasts 1.5 seconds longer than the march itself.
            GameObject cloud = SpellGlow.Cloud(at, reach, ToneOf(spell), spell.time + 1.5f);
            bool hitPlayers = HitPlayers(player);
            HitData.DamageType element = ElementOf(spell);
            WaitForSeconds wait = new WaitForSeconds(MarchStep);
            float gone = 0f;
            // The first step happens before any wait, so a time of 4 gives 16 ticks.
            while (gone < spell.time)
            {
                if (player == null || player.IsDead() || !Spellcraft.On) break;
                // Each tick moves the cloud speed × 0.25 along the flat facing, kept on the floor;
                // a speed of 4 moves it 1 unit per tick.
                at = Blows.Floor(at + way * (spell.speed * MarchStep));
                if (cloud != null) cloud.transform.position = at + Vector3.up * 0.3f;
                Blows.InRange(player, at, reach, hitPlayers, Found);
                Struck.Clear();
                Struck.AddRange(Found);
                Found.Clear();
                foreach (Character into in Struck)
                {
                    // Each tick deals power × 0.25, so power is damage per second to each body
                    // inside.
                    Hit(player, into, power * MarchStep, element, 0f, 1f, way, hitPlayers);
                }
                Struck.Clear();
                yield return wait;
                gone += MarchStep;
            }
            // The cloud is quieted whether the march ran its full time or stopped early.
            SpellGlow.Quiet(cloud);
        }

        private static bool Nova(Player player, SpellInfo spell, float power, bool dual, float stagger, out int hits)
        {
            // A burst centred on the caster's feet with the wide flag set; its hit count is
            // returned.
            hits = Burst(player, spell, power, dual, stagger, player.transform.position, true);
            return true;
        }

        private static bool Storm(Player player, SpellInfo spell, float power, bool dual)
        {
            Vector3 at = Ground(player, spell.range);
            // Storms, like runes, are refused inside protected areas.
            if (!PrivateArea.CheckAccess(at, 0f, false, true))
            {
                Problem = "lodge_cast_ward";
                return false;
            }
            MidgardApi.Run(Storming(player, spell, power, SpellRules.Reach(spell, dual), at));
            return true;
        }

        private const float StormStep = 0.5f;

        private static IEnumerator Storming(Player player, SpellInfo spell, float power, float reach, Vector3 at)
        {
            // The snowfall is drawn for the spell's full time, even if the strikes stop early.
            SpellGlow.Snowfall(at, reach, ToneOf(spell), spell.time);
            bool hitPlayers = HitPlayers(player);
            HitData.DamageType element = ElementOf(spell);
            WaitForSeconds wait = new WaitForSeconds(StormStep);
            // The first strike comes after a wait. A time of 3 gives six strikes, at 0.5 through
            // 3.0 seconds.
            for (float gone = 0f; gone < spell.time; gone += StormStep)
            {
                yield return wait;
                // Stopping here leaves the snowfall visual running for its time.
                if (player == null || player.IsDead() || !Spellcraft.On) yield break;
                Blows.InRange(player, at, reach, hitPlayers, Found);
                Struck.Clear();
                Struck.AddRange(Found);
                Found.Clear();
                foreach (Character into in Struck)
                {
                    Vector3 dir = into.transform.position - at;
                    dir.y = 0f;
                    // Each strike deals power × 0.5, so power is damage per second.
                    Hit(player, into, power * StormStep, element, 0f, 1f, dir, hitPlayers);
                }
                Struck.Clear();
            }
        }

        // --- strikes every body within the spell's radius around the caster.

        internal static int Mantle(Player player, SpellInfo spell, float power)
        {
            // Unlike Burst, this uses spell.radius instead of SpellRules.Reach, gives no push or
            // stagger and draws nothing; it only returns the number struck.
            bool hitPlayers = HitPlayers(player);
            HitData.DamageType element = ElementOf(spell);
            Vector3 mid = player.transform.position;
            Blows.InRange(player, mid, spell.radius, hitPlayers, Found);
            Struck.Clear();
            Struck.AddRange(Found);
            Found.Clear();
            int hits = 0;
            foreach (Character into in Struck)
            {
                Vector3 dir = into.transform.position - mid;
                dir.y = 0f;
                if (Hit(player, into, power, element, 0f, 1f, dir, hitPlayers)) hits++;
            }
            Struck.Clear();
            return hits;
        }

        // --- friends: the caster, players he may not hit, and tamed bodies he may not hit.

        private static bool Friend(Player me, Character who)
        {
            // Null and dead bodies are never friends, and the caster always is.
            if (who == null || who.IsDead()) return false;
            if (who == me) return true;
            // A player counts as a friend when the caster could not hit him even with player hits
            // allowed.
            if (who is Player) return !PowerApi.CanHit(me, who, true);
            // Any other body must be tamed and not hittable by the caster.
            return who.IsTamed() && !PowerApi.CanHit(me, who, false);
        }

        private static bool Hurt(Character who)
        {
            // The same 0.5 margin as elsewhere, so a body at max − 0.4 counts as unhurt.
            return who.GetHealth() < who.GetMaxHealth() - 0.5f;
        }

        /// <summary>Those of the caster's kind in reach, the caster included when he stands in it.</summary>
        private static void KinNear(Player me, Vector3 at, float radius, List<Character> into)
        {
            // The output list is cleared first, so callers may pass a list that still holds
            // earlier results.
            into.Clear();
            Found.Clear();
            Character.GetCharactersInRange(at, radius, Found);
            foreach (Character body in Found)
            {
                if (Friend(me, body)) into.Add(body);
            }
            Found.Clear();
            // The caster is added if he stands within the radius and the query did not already
            // return him; Contains keeps him from being added twice.
            if (!into.Contains(me) && Vector3.Distance(me.transform.position, at) <= radius) into.Add(me);
        }

        /// <summary>The friend of the caster in front of him, or none.</summary>
        private static Character AimedFriend(Player me, float range)
        {
            Vector3 eye = me.GetEyePoint();
            Vector3 look = me.GetLookDir();
            // Line of sight is blocked by solids but not by vehicles.
            int eyes = Blows.Solid & ~LayerMask.GetMask("vehicle");
            Character into = null;
            float cost = float.MaxValue;
            // Every character is scanned, not only those near the caster.
            foreach (Character body in Character.GetAllCharacters())
            {
                if (body == me || !Friend(me, body)) continue;
                Vector3 there = Blows.BodyPoint(body, eye, look) - eye;
                float dist = there.magnitude;
                // Bodies closer than 0.5 are skipped.
                if (dist > range || dist < 0.5f) continue;
                float angle = Vector3.Angle(look, there);
                // Off is the sideways miss at the body's distance. The angle is capped at 89° so
                // the sine never reaches 1 and the value stays small.
                float off = Mathf.Sin(Mathf.Min(angle, 89f) * Mathf.Deg2Rad) * dist;
                if (angle > 30f) continue;
                // Within 10° a body always passes. Beyond that, the miss must be within its radius
                // + 1: at 8 away and 20°, off is about 2.7, which misses a body of radius 0.5.
                if (angle > 10f && off > body.GetRadius() + 1f) continue;
                // The ray stops 0.6 short of the body so its own collider does not count as a
                // wall. Bodies within 1.5 are not checked at all.
                if (dist > 1.5f && Physics.Raycast(eye, there / dist, dist - 0.6f, eyes,
                                                   QueryTriggerInteraction.Ignore)) continue;
                // The angle weighs most, and each 10 units of distance costs as much as one
                // degree.
                float aim = angle + dist * 0.1f;
                if (aim < cost) { cost = aim; into = body; }
            }
            return into;
        }

        /// <summary>What a heal gives back to the caster - a fraction of what it gave out, as stamina.</summary>
        private static void Respite(Player player, float healed)
        {
            // The fraction comes from the caster's spell state: at 0.2, a heal of 50 gives back 10
            // stamina.
            float give = SpellRules.Respite(Spellcraft.State(player));
            if (give > 0f && healed > 0f && player != null && !player.IsDead()) player.AddStamina(healed * give);
        }

        // --- the poisoning, the flames, the chill, taken off the caster.

        /// <returns>true when ailments went out of him</returns>
        private static bool Cleanse(Player player, SpellInfo spell)
        {
            SEMan man = player.GetSEMan();
            int gone = 0;
            foreach (int ailment in Cures)
            {
                // Only an ailment that was present and actually removed is counted.
                if (man.HaveStatusEffect(ailment) && man.RemoveStatusEffect(ailment)) gone++;
            }
            if (gone == 0)
            {
                Problem = "lodge_spell_no_cleanse";
                return false;
            }
            // Cured is written only when something was removed.
            Cured = gone;
            SpellGlow.Ring(player.transform.position, 1.5f, ToneOf(spell));
            return true;
        }

        // --- a heal flown from the hand to a hurt friend.

        private static bool HealBolt(Player player, SpellInfo spell, float power, int hand, out int hits)
        {
            hits = 0;
            Character friend = AimedFriend(player, spell.range);
            // The aimed friend must be hurt at cast time; otherwise the cast is refused.
            if (friend == null || !Hurt(friend))
            {
                Problem = "lodge_spell_no_friend";
                return false;
            }
            // The hit is counted at cast time, although the heal lands only when the bolt arrives.
            hits = 1;
            SpellGlow.Fly(HandAt(player, hand), friend.GetCenterPoint(), 30f, ToneOf(spell), delegate
            {
                // If the friend dies or is gone before the bolt arrives, nothing is healed and no
                // stamina is given.
                if (friend == null || friend.IsDead()) return;
                friend.Heal(power, true);
                SpellGlow.Ring(friend.transform.position, 1.2f, ToneOf(spell));
                Respite(player, power);
            });
            return true;
        }

        /// <summary>
        /// The sunbeam: a bolt that sears what is undead - and only what is undead.
        /// Nothing else is hurt by it.
        /// </summary>
        private static bool Sunbeam(Player player, SpellInfo spell, float power, int hand, out int hits)
        {
            hits = 0;
            bool hitPlayers = HitPlayers(player);
            // The beam aims under the caster's PvP rule, so it may aim at a player, but such a
            // target is never struck.
            Character aimed = Blows.Aimed(player, spell.range, hitPlayers);
            Vector3 to = aimed != null ? aimed.GetCenterPoint() : AimHit(player, spell.range);
            Vector3 from = HandAt(player, hand);
            // Undeadness is decided at cast time, and the hit is counted at once.
            bool undead = aimed != null && Undead(aimed);
            if (undead) hits = 1;
            // The beam always flies; only an undead target is struck on arrival, with spirit
            // damage.
            SpellGlow.Fly(from, to, BeamSpeed, ToneOf(spell), delegate
            {
                if (undead && player != null && aimed != null && !aimed.IsDead())
                {
                    Hit(player, aimed, power, HitData.DamageType.Spirit, 0f, 1f, to - from, hitPlayers);
                }
            });
            return true;
        }

        /// <summary>What the sunbeam is given to lay low - undead monsters, by the game's own faction.</summary>
        internal static bool Undead(Character who)
        {
            // Players are excluded even if their faction reads undead.
            return who != null && !who.IsPlayer() && who.GetFaction() == Character.Faction.Undead;
        }

        /// <summary>
        /// Heals the hurt friends in reach at once, then a little each second for the spell's time.
        /// </summary>
        private static bool Wave(Player player, SpellInfo spell, float power, bool dual, out int hits)
        {
            hits = 0;
            float reach = SpellRules.Reach(spell, dual);
            KinNear(player, player.transform.position, reach, Kin);
            bool any = false;
            // Any one hurt friend in reach is enough to go on.
            foreach (Character body in Kin) any |= Hurt(body);
            if (!any)
            {
                Kin.Clear();
                Problem = "lodge_spell_no_hurt";
                return false;
            }
            // Kin is shared, so the coroutine gets its own copy of the friends found.
            List<Character> held = new List<Character>(Kin);
            Kin.Clear();
            foreach (Character body in held)
            {
                if (Hurt(body))
                {
                    // Only those hurt right now get the first heal, but all of them stay in the
                    // list for the later ticks.
                    body.Heal(power, true);
                    hits++;
                }
            }
            Respite(player, power);
            SpellGlow.Ring(player.transform.position, reach, ToneOf(spell));
            // A dual cast multiplies the per-second regen by 2.2: a regen of 3 becomes 6.6.
            MidgardApi.Run(Lingering(held, spell.regen * (dual ? 2.2f : 1f), spell.time));
            return true;
        }

        private static IEnumerator Lingering(List<Character> held, float each, float time)
        {
            WaitForSeconds beat = new WaitForSeconds(LifeStep);
            float gone = 0f;
            while (gone < time)
            {
                // The first tick comes after one second; a time of 5 gives five ticks.
                yield return beat;
                if (!Spellcraft.On) yield break;
                foreach (Character body in held)
                {
                    // Each tick heals only the bodies that are still alive and still hurt.
                    if (body != null && !body.IsDead() && Hurt(body)) body.Heal(each * LifeStep, false);
                }
                gone += LifeStep;
            }
        }

        private static bool Grove(Player player, SpellInfo spell, float power, bool dual)
        {
            // The grove stays where the caster stood when casting; it does not follow him.
            Vector3 at = Blows.Floor(player.transform.position);
            float reach = SpellRules.Reach(spell, dual);
            SpellGlow.Garden(at, reach, ToneOf(spell), spell.time);
            MidgardApi.Run(Growing(player, spell, power, reach, at));
            return true;
        }

        private static IEnumerator Growing(Player player, SpellInfo spell, float power, float reach, Vector3 at)
        {
            WaitForSeconds beat = new WaitForSeconds(LifeStep);
            // Each grove has its own list, so groves that overlap do not disturb each other.
            List<Character> inside = new List<Character>();
            float gone = 0f;
            while (gone < spell.time)
            {
                yield return beat;
                // The caster's death does not end the grove; only his absence or spellcraft being
                // turned off does.
                if (player == null || !Spellcraft.On) yield break;
                // Friends are looked up again each beat, so anyone who walks in later is healed
                // too.
                KinNear(player, at, reach, inside);
                foreach (Character body in inside)
                {
                    // Each tick heals power × 1, so power is a heal per second.
                    if (Hurt(body)) body.Heal(power * LifeStep, false);
                }
                inside.Clear();
                gone += LifeStep;
            }
        }

        /// <summary>Calls a companion for the spell's time.</summary>
        private static bool Summon(Player player, SpellInfo spell, bool dual, out int hits)
        {
            hits = 0;
            SpellState state = Spellcraft.State(player);
            // Called keeps what SpellSummons.Call returned; null means the summoning was refused.
            Called = SpellSummons.Call(player, spell, SpellRules.Lasts(state, spell, dual),
                                       SpellRules.Summons(state));
            if (Called == null)
            {
                Problem = "lodge_spell_no_summon";
                return false;
            }
            hits = 1;
            return true;
        }

        /// <summary>Conjures an item for the spell's time; a refusal gives its reason.</summary>
        private static bool Conjure(Player player, SpellInfo spell, bool dual, out int hits)
        {
            hits = 0;
            SpellState state = Spellcraft.State(player);
            // An empty answer means the item was conjured; any other answer is the refusal key.
            string refused = SpellConjured.Conjure(player, spell, SpellRules.Lasts(state, spell, dual),
                                                   SpellRules.Keen(state, spell.school));
            if (refused.Length > 0)
            {
                Problem = refused;
                return false;
            }
            hits = 1;
            SpellGlow.Ring(player.transform.position, 1f, ToneOf(spell));
            return true;
        }

        /// <summary>
        /// Banish: first off the companions the caster called, else an aimed spirit takes the stroke.
        /// </summary>
        private static bool Banish(Player player, SpellInfo spell, float power, int hand, out int hits)
        {
            // When the caster has called companions, dismissing them is the whole cast, and the
            // count is reported as hits.
            hits = SpellSummons.Banish(player);
            if (hits > 0) return true;

            Character spirit = Blows.Aimed(player, spell.range, HitPlayers(player));
            // The aimed body must pass SpellSummons.Spirit for this caster's id, or the cast is
            // refused.
            if (spirit == null || !SpellSummons.Spirit(spirit, player.GetPlayerID()))
            {
                Problem = "lodge_spell_no_banish";
                return false;
            }

            Vector3 from = HandAt(player, hand);
            Vector3 to = spirit.GetCenterPoint();
            // The arc is drawn even if Hit declined the strike; hits then stays 0.
            if (Hit(player, spirit, power, HitData.DamageType.Spirit, 0f, 1f, to - from, HitPlayers(player)))
            {
                hits = 1;
            }
            Points.Clear();
            Points.Add(from);
            Points.Add(to);
            SpellGlow.Arcs(Points, ToneOf(spell));
            Points.Clear();
            return true;
        }

        /// <summary>The body last swayed by an aimed mind spell, so it may be shown.</summary>
        internal static Character Swayed { get; private set; }

        // --- mind spells: every body in the radius that gives way, or the one aimed at.

        private static bool Mind(Player player, SpellInfo spell, bool dual, int hand, out int hits)
        {
            hits = 0;
            SpellState state = Spellcraft.State(player);
            // The strength cap and the duration both come from the caster's spell state.
            float cap = SpellRules.MindCap(state, spell, dual);
            float until = SpellRules.Lasts(state, spell, dual);

            // A spell with a radius sways everyone around the caster; one without a radius works
            // on a single aimed body.
            if (spell.radius > 0f)
            {
                // A fresh list is made here, so the shared scratch lists are untouched.
                List<Character> near = new List<Character>();
                Character.GetCharactersInRange(player.transform.position, spell.radius, near);
                foreach (Character body in near)
                {
                    // Tamed bodies are skipped. Players are not filtered here; SpellRules.Sways is
                    // told whether the body is a player.
                    if (body == null || body.IsDead() || body.IsTamed()) continue;
                    if (!SpellRules.Sways(body.GetMaxHealth(), cap, body.IsBoss(), body.IsPlayer())) continue;
                    // Mind effects are given with zero power; only the duration matters.
                    SpellEffects.Give(body, spell, 0f, until);
                    hits++;
                }
                if (hits == 0)
                {
                    Problem = "lodge_spell_none_swayed";
                    return false;
                }
                SpellGlow.Ring(player.transform.position, spell.radius, ToneOf(spell));
                return true;
            }

            // Aiming ignores the PvP rule and never picks players.
            Character into = Blows.Aimed(player, spell.range, false);
            if (into == null || into.IsPlayer())
            {
                Problem = "lodge_spell_no_bind";
                return false;
            }
            // Bosses are refused with their own key before the strength check runs.
            if (into.IsBoss())
            {
                Problem = "lodge_spell_illusion_boss";
                return false;
            }
            if (!SpellRules.Sways(into.GetMaxHealth(), cap, into.IsBoss(), into.IsPlayer()))
            {
                Problem = "lodge_spell_too_strong";
                return false;
            }
            SpellEffects.Give(into, spell, 0f, until);
            // Only the aimed branch records the swayed body; area casts leave Swayed as it was.
            Swayed = into;
            hits = 1;

            Points.Clear();
            Points.Add(HandAt(player, hand));
            Points.Add(into.GetCenterPoint());
            SpellGlow.Arcs(Points, ToneOf(spell));
            Points.Clear();
            return true;
        }

        // --- hiding or hushing the caster for the spell's time.

        private static bool Veil(Player player, SpellInfo spell, bool dual, out int hits)
        {
            hits = 0;
            // A null result from SpellEffects.Give means the change was refused.
            if (SpellEffects.Give(player, spell, 0f, SpellRules.Lasts(Spellcraft.State(player), spell, dual)) == null)
            {
                Problem = "lodge_spell_no_change";
                return false;
            }
            hits = 1;
            SpellGlow.Ring(player.transform.position, 1.2f, ToneOf(spell));
            return true;
        }

        /// <summary>The item last laid hold of by the grasp, so it may be shown in hand.</summary>
        internal static ItemDrop Grasped { get; private set; }
        /// <summary>
        /// Time of the last successful grasp; Held reuses the item only shortly after it.
        /// </summary>
        private static float _graspedAt;

        /// <summary>
        /// The spells that change the caster for a while, plus sight, grasp and bind, which
        /// act on what is around him instead.
        /// </summary>
        private static bool Change(Player player, SpellInfo spell, float power, bool dual, int hand, out int hits)
        {
            hits = 0;
            switch (spell.kind)
            {
                case "sight":
                    // Sight always succeeds, and its count is whatever Reveal reports.
                    hits = SpellGlow.Reveal(player, spell.radius, ToneOf(spell));
                    return true;
                case "grasp":
                    return Grasp(player, spell, hand, out hits);
                case "bind":
                    return Bind(player, spell, hand, out hits);
            }

            // Breath is refused when SpellEffects reports that it is not ready.
            if (spell.kind == "breath" && !SpellEffects.BreathReady)
            {
                Problem = "lodge_spell_breath_none";
                return false;
            }
            // One skin at a time: a new one takes the place of any other.
            if (spell.kind == "skin")
            {
                // Every other skin spell in the book is dropped by id before the new skin is
                // given.
                foreach (SpellInfo other in SpellBook.Spells)
                {
                    if (other.kind == "skin" && other.id != spell.id) SpellEffects.Drop(player, other.id);
                }
            }
            float until = SpellRules.Lasts(Spellcraft.State(player), spell, dual);
            // The duration comes from the caster's spell state and dual; a null result means
            // refused.
            if (SpellEffects.Give(player, spell, power, until) == null)
            {
                Problem = "lodge_spell_no_change";
                return false;
            }
            hits = 1;
            SpellGlow.Ring(player.transform.position, 1.2f, ToneOf(spell));
            return true;
        }

        /// <summary>
        /// Lays hold of a loose item - the one already in hand, or the one the caster is
        /// facing - and draws it to rest a step before him.
        /// </summary>
        private static bool Grasp(Player player, SpellInfo spell, int hand, out int hits)
        {
            hits = 0;
            // The item already in hand is preferred, so repeated casts keep pulling the same item.
            ItemDrop held = Held(player, spell.range) ?? Looked(player, spell.range);
            if (held == null)
            {
                // A failed grasp forgets the held item.
                Grasped = null;
                Problem = "lodge_spell_no_item";
                return false;
            }

            Grasped = held;
            _graspedAt = Time.time;
            hits = 1;
            // The resting point is 0.9 ahead along the flat facing and 0.5 up from the caster's
            // feet.
            Vector3 at = player.transform.position + Flat(player) * 0.9f + Vector3.up * 0.5f;
            Vector3 pull = at - held.transform.position;

            // Claim the item so this client's pull is the one that counts.
            ZNetView view = held.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && !view.IsOwner()) view.ClaimOwnership();

            Rigidbody body = held.GetComponent<Rigidbody>();
            if (body != null)
            {
                // Within 1.2 the item is stopped. Beyond that it moves at min(speed, distance ÷
                // 0.3) plus a small lift: 6 away at speed 10 gives 10, while 2 away gives about
                // 6.7.
                body.velocity = pull.magnitude < GraspNear
                    ? Vector3.zero
                    : (pull.normalized * Mathf.Min(spell.speed, pull.magnitude / 0.3f)) + Vector3.up * 0.5f;
            }
            // The thread is drawn to where the item was before the new velocity moves it.
            SpellGlow.Thread(HandAt(player, hand), held.transform.position, ToneOf(spell));
            return true;
        }

        /// <summary>The thing he is already carrying, still there and still within reach.</summary>
        private static ItemDrop Held(Player player, float range)
        {
            ItemDrop held = Grasped;
            const float Hold = 0.6f;        // how long a grasp outlives its casting to be reused
            if (held == null || !held.gameObject.activeInHierarchy) return null;
            // An item is reused only within 0.6 seconds of the last grasp.
            if (Time.time - _graspedAt > Hold) return null;
            // An item that has drifted more than range + 2 from the caster is let go.
            if (Vector3.Distance(held.transform.position, player.transform.position) > range + 2f) return null;
            return held;
        }

        /// <summary>
        /// A reflected handle to ItemDrop's static s_instances list; it is null if the field cannot
        /// be found.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DropList =
            AccessTools.Field(typeof(ItemDrop), "s_instances");

        /// <summary>The nearest loose item in a cone before the caster (within 12°), out to the spell's reach.</summary>
        private static ItemDrop Looked(Player player, float range)
        {
            // Without the field, or if its value is not a List of ItemDrop, nothing can be looked
            // at.
            if (DropList == null || !(DropList.GetValue(null) is List<ItemDrop> instances)) return null;

            Vector3 eye = player.GetEyePoint();
            Vector3 look = player.GetLookDir();
            // Other items and vehicles do not block the line of sight.
            int layers = Blows.Solid & ~LayerMask.GetMask("vehicle", "item");
            ItemDrop best = null;
            // The limit starts at 12° and tightens to each better match, so the winner is the item
            // closest to the look line, not the closest in distance.
            float aim = 12f;

            foreach (ItemDrop item in instances)
            {
                if (item == null || !item.gameObject.activeInHierarchy) continue;
                if (item.transform.parent != null) continue;        // somebody is already carrying it
                Vector3 there = item.transform.position - eye;
                float dist = there.magnitude;
                if (dist > range || dist < 0.3f) continue;
                float off = Vector3.Angle(look, there);
                if (off > aim) continue;
                // The ray stops 0.4 short of the item, and items within 1.5 are not checked.
                if (dist > 1.5f && Physics.Raycast(eye, there / dist, dist - 0.4f, layers,
                                                   QueryTriggerInteraction.Ignore)) continue;
                aim = off;
                best = item;
            }
            return best;
        }

        /// <summary>
        /// Flight speed of the sunbeam.
        /// </summary>
        private const float BeamSpeed = 30f;

        /// <summary>
        /// Binds the body the caster is facing for the spell's time; refused on players and bosses.
        /// </summary>
        private static bool Bind(Player player, SpellInfo spell, int hand, out int hits)
        {
            hits = 0;
            // Aiming ignores the PvP rule and never picks players.
            Character into = Blows.Aimed(player, spell.range, false);
            if (into == null || into.IsPlayer())
            {
                Problem = "lodge_spell_no_bind";
                return false;
            }
            if (into.IsBoss())
            {
                Problem = "lodge_spell_bind_boss";
                return false;
            }
            // The bind is given the spell's own power and time, not the cast power or the caster's
            // scaled duration.
            SpellEffects.Give(into, spell, spell.power, spell.time);
            hits = 1;

            Points.Clear();
            Points.Add(HandAt(player, hand));
            Points.Add(into.GetCenterPoint());
            SpellGlow.Arcs(Points, ToneOf(spell));
            Points.Clear();
            // The ring is sized to the body, radius + 0.5, kept between 1 and 3: a radius of 0.3
            // gives a ring of 1.
            SpellGlow.Ring(into.transform.position, Mathf.Clamp(into.GetRadius() + 0.5f, 1f, 3f), ToneOf(spell));
            return true;
        }
    }
}
