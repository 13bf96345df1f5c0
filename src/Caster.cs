using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>Casting: the four keys, one working loosed at a time per seat.</summary>
    public static class Caster
    {
        /// <summary>Every seat the power keys may be sworn to.</summary>
        public const int Slots = 4;

        // A refusal is worth its words once, not once per frame.
        private static readonly string[] BlockedNow = new string[Slots];
        /// <summary>
        /// When each seat's cached refusal was made.
        /// </summary>
        private static readonly float[] BlockedAt = new float[Slots];
        /// <summary>
        /// Marks a seat whose working is running, so a press made during it is dropped.
        /// </summary>
        private static readonly bool[] Loosing = new bool[Slots];
        private static string _said = "";
        private static float _saidAt;
        private const float BlockedEvery = 0.5f;
        private const float SayEvery = 1.5f;
        private const float NameRange = 30f;
        // The quiet refusals say their words seldom
        private static string _quiet = "";
        /// <summary>
        /// Starts far in the past, so the first quiet refusal always speaks.
        /// </summary>
        private static float _quietAt = -100f;
        private const float QuietEvery = 12f;

        // ---------------------------------------------------------------- answers the UI reads

        /// <summary>How long the seat wants yet, or 0.</summary>
        public static float CooldownLeft(int slot) => Cooldowns.Left(Player.m_localPlayer, slot);

        /// <summary>What stands between the seat and a working, cached for the instant, "" where the way is clear.</summary>
        public static string Blocked(int slot)
        {
            var player = Player.m_localPlayer;
            if (player == null || slot < 0 || slot >= Slots || !Lodge.On) return "";
            // A cached answer lasts half a second. A stamp later than the clock counts as stale.
            if (BlockedNow[slot] != null && Time.time - BlockedAt[slot] < BlockedEvery
                && Time.time >= BlockedAt[slot])
                return BlockedNow[slot];

            var def = Find(player, slot);
            // An empty seat reports nothing in the way.
            var reason = def == null ? "" : OathChecks.Unmet(player, def, slot);
            BlockedNow[slot] = reason;
            BlockedAt[slot] = Time.time;
            return reason;
        }

        // seat keys ------------------------------------------------------

        /// <summary>Let the working on a seat go, pressed: the power sworn to press.</summary>
        public static bool Cast(int slot)
        {
            if (NextStep.KeyFree(slot)) NextStep.CastWithoutKey(slot);
            return Try(slot, "key", null, Vector3.zero, true);
        }

        public static void Power1() => Cast(0);
        public static void Power2() => Cast(1);
        public static void Power3() => Cast(2);
        public static void Power4() => Cast(3);

        // the working, by its words --------------------------------------

        /// <summary>The power standing on a seat, by its slot.</summary>
        internal static PowerDef Find(Player player, int slot)
        {
            var powers = Lodge.Powers(player);
            if (powers == null || powers.slots == null) return null;
            // A seat without a shape counts as empty. With duplicates, the first def for the slot
            // wins.
            foreach (var def in powers.slots)
                if (def != null && def.slot == slot
                    && !string.IsNullOrEmpty(def.shape)) return def;
            return null;
        }

        /// <summary>The power's name, or its word for one.</summary>
        internal static string NameOf(PowerDef def)
        {
            return !string.IsNullOrEmpty(def?.name) ? def.name : TextApi.T("lodge_cast_power");
        }

        /// <summary>The road shared by a slot's key and the other triggers.</summary>
        internal static bool Try(int slot, string trigger, Character target, Vector3 point, bool loud)
        {
            var player = Player.m_localPlayer;
            // Dead, teleporting or in a cutscene: refused without a word.
            if (!Lodge.On || player == null || player.IsDead() || player.IsTeleporting()
                || player.InCutscene())
                return false;
            if (!CastModule.Watching)
                return Refuse(player, loud, TextApi.T("lodge_cast_off"), true);
            if (Lodge.RankOf(player) < Rank.Veidimadr)
                return Refuse(player, loud, TextApi.T("lodge_cast_asleep"), true);
            if (slot < 0 || slot >= Slots || slot >= Lodge.SlotsOpen(player))
                return Refuse(player, loud, TextApi.T("lodge_cast_closed"), true);
            var def = Find(player, slot);
            if (def == null) return Refuse(player, loud, TextApi.T("lodge_cast_empty"), true);
            // A blank trigger means the key.
            if ((string.IsNullOrEmpty(def.trigger) ? "key" : def.trigger) != trigger)
                return Refuse(player, loud, TextApi.T("lodge_cast_own_time", NameOf(def)), true);
            if (!LodgeNet.Approved(slot))
            {
                // Not served yet is not broken: the words are asked again before the power is refused
                if (!LodgeNet.Ready)
                {
                    LodgeNet.SendHello();
                    return Refuse(player, loud, TextApi.T("lodge_cast_not_ready"), true);
                }
                var refused = LodgeNet.Refusal(slot);
                return Refuse(player, loud, refused.Length > 0
                    ? TextApi.T("lodge_cast_refused", BuilderPanel.Reason(refused))
                    : TextApi.T("lodge_cast_unapproved"), true);
            }

            var shape = Catalog.Shape(def.shape);
            // The catalogue says which shapes have bodies; the builders can say more than that
            if (shape == null || !shape.v1 || !Shapes.Knows(shape))
                return Refuse(player, loud, TextApi.T("lodge_cast_later"), true);
            if (Loosing[slot]) return false; // a working is already going on this seat
            if (Chant.Busy || Ultimate.Busy)
                return Refuse(player, loud,
                    TextApi.T(Chant.Busy ? "lodge_cast_busy_chant" : "lodge_cast_busy"), true);
            var why = Stances.Blocks(player);
            if (why.Length > 0)
                return Refuse(player, loud, why, true);

            // A cooling seat refuses with quiet off, so only a loud try speaks of the wait.
            var left = Cooldowns.Left(player, slot);
            if (left > 0f)
                return Refuse(player, loud,
                    TextApi.T("lodge_cast_wait", NameOf(def), Mathf.CeilToInt(left)), false);

            var unmet = OathChecks.Unmet(player, def, slot);
            if (unmet.Length > 0)
            {
                // The broken oath is reported before the refusal's words.
                ArtOaths.Broke(player, def, slot, loud);
                return Refuse(player, loud, OathChecks.Words(unmet, def), true);
            }

            // The cost is known only once the working is built, so the megin test comes after
            // Make. The 0.001 margin stops rounding from refusing an exact balance. The topic
            // keeps one refusal even as the numbers change.
            var live = Make(player, slot, def, shape, trigger, target, point);
            // Never half a working
            if (Lodge.Megin + 0.001f < live.Cost)
                return Refuse(player, loud,
                    TextApi.T("lodge_cast_no_megin_have", Mathf.CeilToInt(live.Cost),
                        Mathf.FloorToInt(Lodge.Megin)), true,
                    "lodge_cast_no_megin_have");
            var problem = Shapes.Ready(player, live);
            if (problem.Length > 0) return Refuse(player, loud, TextApi.T(problem), true);

            // A seat that asks the words first is worked by Chant
            if (OathRules.Has(def.oaths, "spoken"))
            {
                // A spoken seat hands off to Chant and counts as started. Nothing is spent here.
                Chant.Begin(player, live);
                return true;
            }
            return Loose(player, live, loud);
        }

        // ---------------------------------------------------------------- built working

        /// <summary>Works out a power for a seat: what it resolves to, its tier, cost and element.</summary>
        internal static Live Make(Player player, int slot, PowerDef def, ShapeInfo shape, string trigger,
            Character target, Vector3 point)
        {
            var own = Lodge.AffinityOf(player);
            var level = LodgeNet.Level(player);
            var state = Lodge.State(player);
            var built = PowerRules.Resolve(def, own, level, Validation.MasteryRank(state, def, level),
                Leidir.Live(player), Leidir.Moment(player));
            var tier = Tiers.Of(level);
            var info = Tiers.Info(tier);
            // Size stays between 0.5 and 2, and is 1 where the tier has no entry.
            var live = new Live
            {
                Sworn = shape,
                Tier = tier,
                Master = Validation.Bonus(state, slot, level) > 0,
                Size = info != null ? Mathf.Clamp(info.size, 0.5f, 2f) : 1f,
                Slot = slot,
                Def = def,
                Shape = shape,
                Built = built,
                Own = own,
                Trigger = trigger,
                Target = target,
                Point = point,
                Cost = Mathf.Max(0f, built.MeginCost),
                Element = Blows.ElementOf(def.element),
                Single = OathRules.Has(def.oaths, "single")
            };
            // Players are harmed only when the shape allows it, the guard is up, the vows allow
            // harm and the caster has PvP on.
            live.HitPlayers = shape.pvp && PvpModule.Guarded
                && OathRules.HarmsPlayers(def.oaths, PvpSettings.Harm) && player.IsPVPEnabled();
            // Stances and runes adjust the working after its base fields are set, so they see
            // HitPlayers.
            Stances.Shape(live);
            OathRunes.Shape(player, live);
            return live;
        }

        /// <summary>Lets a built power on the shape loose: checks, spends, signs, tells and is heard.</summary>
        internal static bool Loose(Player player, Live live, bool loud)
        {
            if (player == null || player.IsDead() || live == null) return false;
            // Megin is tested again at the moment of loosing, since it may have changed since the
            // working was made.
            if (Lodge.Megin + 0.001f < live.Cost)
                return Refuse(player, loud,
                    TextApi.T("lodge_cast_no_megin", Mathf.CeilToInt(live.Cost)), true);
            var blood = OathRules.Has(live.Def.oaths, "blood");
            // A blood vow the caster cannot afford always speaks its refusal.
            if (blood && !OathRules.BloodAffordable(player.GetHealth(), player.GetMaxHealth()))
                return Refuse(player, true,
                    OathChecks.Words("blood", live.Def), true);
            if (Loosing[live.Slot]) return false; // a second strike from the same working would double the bite
            // Cleared so a shape's earlier problem cannot explain this failure.
            Shapes.Problem = "";
            bool ok;
            // Whatever the shape does, the strikes it lands land under this
            // making, which is what the newly owes are tallied from
            var prev = HitWatch.Enter(live);
            // The finally block restores the hit watch and frees the seat even when the shape
            // throws.
            Loosing[live.Slot] = true;
            try { ok = Shapes.Run(player, live); }
            catch (Exception e)
            {
                // A throw counts as a fizzle: nothing is spent and no cooldown starts.
                ok = false;
                Plugin.Log.LogWarning("The power " + live.Shape.id + " could not be cast: " + e.Message);
            }
            finally
            {
                HitWatch.Leave(prev);
                Loosing[live.Slot] = false;
            }
            if (!ok)
            {
                var fizzled = Shapes.Problem;
                Shapes.Problem = "";
                return Refuse(player, loud, TextApi.T(fizzled.Length > 0 ? fizzled : "lodge_cast_failed"), true);
            }
            // Points checked, spent once
            if (!Lodge.SpendMegin(live.Cost))
                Lodge.SpendMegin(Mathf.Max(0f, Lodge.Megin));
            // The blood price never takes health below 1.
            if (blood)
                player.SetHealth(Mathf.Max(
                    1f, player.GetHealth() - OathRules.BloodPrice(player.GetMaxHealth())));
            var harm = PvpSettings.Harm && player.IsPVPEnabled();
            Cooldowns.Start(player, live.Slot, PvpMaths.Cooldown(live.Built.Cooldown, harm, PvpSettings.Cooldowns));
            // A free cast clears the cooldown just started, so Start must come first.
            if (Signatures.TakeFree(live.Slot)) Cooldowns.Clear(player, live.Slot);
            var xp = OathRules.CastXp(live.Cost, live.Runes);
            // Where nothing the pact carries met a soul, the working takes all there is;
            // where the pact carries, it keeps a quarter and owes the rest back
            if (live.Struck > 0 || !live.Shape.strikes)
            {
                Lodge.RaiseMegin(xp, false);
            }
            else
            {
                // With xp of 40, 10 is raised now and 30 is owed.
                Lodge.RaiseMegin(xp * 0.25f, false);
                live.Owed = xp * 0.75f;
                live.OwedUntil = Time.time + HitWatch.OwedSeconds(live);
            }
            OathChecks.After(player, live);
            // Drops the cached refusal, so the seat is read afresh.
            BlockedNow[live.Slot] = null;
            Announce(player, live);
            Stances.Spent(player, live);
            Echo.Remember(live);
            CastFx.Cast(player, live);
            // Loosed is set after the effects and before combos hear of it.
            live.Loosed = true;
            Combos.Cast(player, live, live.Struck > 0);
            return true;
        }

        /// <summary>Tells the players near the caster the name of the power just loosed.</summary>
        private static void Announce(Player player, Live live)
        {
            if (PvpSettings.ShowNames == null || !PvpSettings.ShowNames.Value) return;
            // Nothing to say when the power was sworn without a name
            if (string.IsNullOrEmpty(live.Def.name)) return;
            var words = player.GetPlayerName() + ": " + live.Def.name;
            // Only other players strictly within 30 m hear the name.
            foreach (var other in Player.GetAllPlayers())
                if (other != null && other != player
                    && Vector3.Distance(other.transform.position, player.transform.position) < NameRange)
                    other.Message(MessageHud.MessageType.TopLeft, words, 0, null, false);
        }

        /// <summary>Refuses a casting: quietly also says why, where one will be borne.</summary>
        internal static bool Refuse(Player player, bool loud, string words, bool quiet = true, string topic = null)
        {
            // The same refusal keyed twice speaks once, not as often
            var say = topic ?? words;
            // A loud refusal goes through Say: centre screen, repeated at most every 1.5 s. A
            // quiet one goes top left, repeated at most every 12 s per topic.
            if (loud) Say(player, words);
            else if (quiet && player != null && !string.IsNullOrEmpty(words))
            {
                // The quiet refusals say their words seldom and no more
                if (say != _quiet || Time.time - _quietAt > QuietEvery || Time.time < _quietAt)
                {
                    // An earlier refusal of another topic is forgotten, so A, B, A speaks all
                    // three times.
                    _quiet = say;
                    _quietAt = Time.time;
                    player.Message(MessageHud.MessageType.TopLeft, words, 0, null, false);
                }
            }
            // Always false, so callers can return the refusal directly.
            return false;
        }

        /// <summary>Tells a casting reason once, not on every press while one still holds.</summary>
        internal static void Say(Player player, string words)
        {
            if (player == null || string.IsNullOrEmpty(words)) return;
            // A stamp later than the clock counts as stale, so the words are said.
            if (words == _said && Time.time - _saidAt < SayEvery && Time.time >= _saidAt) return;
            _said = words;
            _saidAt = Time.time;
            player.Message(MessageHud.MessageType.Center, words, 0, null, false);
        }

        /// <summary>Dropped at the end of a world, so a late press at the next one cannot be greeted by last one's marks.</summary>
        internal static void Forget()
        {
            // Loosing is not cleared here.
            for (var slot = 0; slot < Slots; slot++)
            {
                BlockedNow[slot] = null;
                BlockedAt[slot] = 0f;
            }
            _said = "";
            _quiet = "";
            _quietAt = -100f;
        }
    }
}
