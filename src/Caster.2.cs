/*
 * Every cast attempt, from a key or from another trigger, goes through Try, which runs its checks
 * in a fixed order and returns false at the first one that fails, routing the reason through
 * Refuse. When all checks pass, Make builds a Live record from the caster's current state. A
 * spoken oath hands that record to Chant; otherwise Loose runs the shape, then charges megin and
 * health, starts the cooldown, pays megin growth and notifies the other systems. Blocked gives the
 * hot-bar menu a per-slot answer cached for half a second. Refuse and Say share throttling state,
 * which Forget clears along with that cache when the world ends.
 */
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // Loosing a power. Every refusal is decided here.
    public static class Caster
    {
        /// <summary>
        /// Sizes the three per-slot arrays below; any slot outside 0 to 3 is turned away before it
        /// can index them.
        /// </summary>
        public const int Slots = 4;

        private static readonly string[] BlockedNow = new string[Slots];
        private static readonly float[] BlockedAt = new float[Slots];
        /// <summary>
        /// True only while a slot's shape is running inside Loose, so a second cast on that slot
        /// from within the run returns false instead of nesting.
        /// </summary>
        private static readonly bool[] Loosing = new bool[Slots];
        /// <summary>
        /// The last centre message and when it was shown, used by Say to drop repeats.
        /// </summary>
        private static string _said = "";
        private const float BlockedEvery = 0.5f;
        private const float SayEvery = 1.5f;
        /// <summary>
        /// Metres within which other players see the cast's name in Announce.
        /// </summary>
        private const float NameRange = 30f;
        private static float _saidAt;

        private static string _quiet = "";
        /// <summary>
        /// Starts far in the past so the very first quiet refusal is always shown.
        /// </summary>
        private static float _quietAt = -100f;
        private const float QuietEvery = 12f;

        // -------------------------------------------------------------
        // Things the hot-bar menu asks while it is drawn.
        // -------------------------------------------------------------

        public static float CooldownLeft(int slot)
        {
            return Cooldowns.Left(Player.m_localPlayer, slot);
        }

        // The slot's answer to "can this be used now", kept for half a
        // second because a menu may ask it four times in a frame. A wrong
        // answer here is only ever one frame out, which is what that buys.
        public static string Blocked(int slot)
        {
            Player player = Player.m_localPlayer;
            // An empty string means nothing blocks the slot.
            if (player == null || slot < 0 || slot >= Slots || !Lodge.On)
                return "";
            // A cached answer is reused only if it is under BlockedEvery old. A stamp later than
            // the clock counts as stale. Example: cached at 10.0, a query at 10.3 reuses it, and
            // one at 10.5 recomputes.
            if (BlockedNow[slot] != null
                && Time.time - BlockedAt[slot] < BlockedEvery
                && Time.time >= BlockedAt[slot])
                return BlockedNow[slot];
            PowerDef def = Find(player, slot);
            // A slot with no power is reported as unblocked; Try is what refuses it.
            string why = def == null ? "" : OathChecks.Unmet(player, def, slot);
            BlockedNow[slot] = why;
            BlockedAt[slot] = Time.time;
            return why;
        }

        // -------------------------------------------------------------
        // What a key press does.
        // -------------------------------------------------------------

        // A key loosed the slot's power. Returns whether anything went.
        public static bool Cast(int slot)
        {
            if (NextStep.KeyFree(slot)) NextStep.CastWithoutKey(slot);
            // Key presses are always loud, with no target and no aim point.
            return Try(slot, "key", null, Vector3.zero, true);
        }

        public static void Power1() { Cast(0); }
        public static void Power2() { Cast(1); }
        public static void Power3() { Cast(2); }
        public static void Power4() { Cast(3); }

        // -------------------------------------------------------------
        // The cast itself.
        // -------------------------------------------------------------

        internal static PowerDef Find(Player player, int slot)
        {
            PowerSet set = Lodge.Powers(player);
            if (set == null || set.slots == null) return null;
            // Returns the first entry for the slot that names a shape; any later entries for the
            // same slot are never reached.
            foreach (PowerDef def in set.slots)
                if (def != null && def.slot == slot
                    && !string.IsNullOrEmpty(def.shape)) return def;
            return null;
        }

        internal static string NameOf(PowerDef def)
        {
            return def != null && !string.IsNullOrEmpty(def.name)
                ? def.name
                : TextApi.T("lodge_cast_power");
        }

        internal static bool Try(int slot, string trigger, Character target,
                                 Vector3 point, bool loud)
        {
            Player player = Player.m_localPlayer;
            // These states fail silently, with no message.
            if (!Lodge.On || player == null || player.IsDead()
                || player.IsTeleporting() || player.InCutscene()) return false;

            // Refuses while the hit watch is not in place, because a cast loosed then would land
            // without its harm.
            if (!CastModule.Watching)
                return Refuse(player, loud, TextApi.T("lodge_cast_off"), true);

            if (Lodge.RankOf(player) < Rank.Acolyte)
                return Refuse(player, loud, TextApi.T("lodge_cast_asleep"), true);

            if (slot < 0 || slot >= Slots || slot >= Lodge.SlotsOpen(player))
                return Refuse(player, loud, TextApi.T("lodge_cast_closed"), true);

            PowerDef def = Find(player, slot);
            if (def == null)
                return Refuse(player, loud, TextApi.T("lodge_cast_empty"), true);

            // A power with no trigger of its own answers only to the key, and any power answers
            // only to its own trigger.
            string earns = string.IsNullOrEmpty(def.trigger)
                ? "key" : def.trigger;
            if (earns != trigger)
                return Refuse(player, loud, TextApi.T("lodge_cast_own_time", NameOf(def)), true);

            // The server must have approved the slot. If it has not answered yet, a hello is sent
            // again and the cast is refused as not ready.
            if (!LodgeNet.Approved(slot))
            {
                if (!LodgeNet.Ready)
                {
                    LodgeNet.SendHello();
                    return Refuse(player, loud, TextApi.T("lodge_cast_not_ready"), true);
                }
                string turned = LodgeNet.Refusal(slot);
                return Refuse(player, loud, turned.Length > 0
                    ? TextApi.T("lodge_cast_refused", BuilderPanel.Reason(turned))
                    : TextApi.T("lodge_cast_unapproved"), true);
            }

            ShapeInfo shape = Catalog.Shape(def.shape);
            if (shape == null || !shape.v1 || !Shapes.Knows(shape))
                return Refuse(player, loud, TextApi.T("lodge_cast_later"), true);

            // A cast already running on this slot is dropped silently.
            if (Loosing[slot]) return false;
            if (Chant.Busy || Ultimate.Busy)
                return Refuse(player, loud,
                              TextApi.T(Chant.Busy ? "lodge_cast_busy_chant" : "lodge_cast_busy"), true);

            string clash = Stances.Blocks(player);
            if (clash.Length > 0) return Refuse(player, loud, clash, true);

            float left = Cooldowns.Left(player, slot);
            // This refusal passes quiet false, so a cast that is not loud shows nothing at all
            // while the slot cools down. Example: 2.3 seconds left reads as 3.
            if (left > 0f)
                return Refuse(player, loud,
                              TextApi.T("lodge_cast_wait", NameOf(def), Mathf.CeilToInt(left)), false);

            string unmet = OathChecks.Unmet(player, def, slot);
            if (unmet.Length > 0)
                return Refuse(player, loud, OathChecks.Words(unmet, def), true);

            Live live = Make(player, slot, def, shape, trigger, target, point);
            // The 0.001 slack lets float drift pass. The cost is rounded up and the current megin
            // down, so a cost of 10.2 with 9.8 megin reads as needing 11 and having 9.
            if (Lodge.Megin + 0.001f < live.Cost)
                return Refuse(player, loud,
                              TextApi.T("lodge_cast_no_megin_have", Mathf.CeilToInt(live.Cost), Mathf.FloorToInt(Lodge.Megin)), true);

            // The shape settles whether it can go at all.
            string blocked = Shapes.Ready(player, live);
            if (blocked.Length > 0)
                return Refuse(player, loud, TextApi.T(blocked), true);

            // A spoken oath returns true once the chant has begun; Loose is not run here.
            if (OathRules.Has(def.oaths, "spoken"))
            {
                Chant.Begin(player, live);
                return true;
            }
            return Loose(player, live, loud);
        }

        // Fit, cost and size settled from the caster as they are now.
        internal static Live Make(Player player, int slot, PowerDef def,
                                  ShapeInfo shape, string trigger,
                                  Character target, Vector3 point)
        {
            Affinity own = Lodge.AffinityOf(player);
            int level = LodgeNet.Level(player);
            LodgeState state = Lodge.State(player);
            // Every input is read from the caster at this moment, so a later level or mastery
            // change does not alter an earlier record.
            Built built = PowerRules.Resolve(def, own, level, Validation.MasteryRank(state, def, level), Leidir.Live(player), Leidir.Moment(player));
            int band = Tiers.Of(level);
            TierInfo info = Tiers.Info(band);
            Live live = new Live {
                Sworn = shape,
                Tier = band,
                Master = Validation.Bonus(state, slot, level) > 0,
                Size = info == null ? 1f : Mathf.Clamp(info.size, 0.5f, 2f),
                Slot = slot,
                Def = def,
                Shape = shape,
                Built = built,
                Own = own,
                Trigger = trigger,
                Target = target,
                Point = point,
                Cost = Mathf.Max(0f, built.MeginCost),
                HitPlayers = shape.pvp && PvpModule.Guarded
                    && OathRules.HarmsPlayers(def.oaths, PvpSettings.Harm)
                    && player.IsPVPEnabled(),
                Element = Blows.ElementOf(def.element),
                Single = OathRules.Has(def.oaths, "single")
            };
            // Stances and runes adjust the finished record, so they see its cost and size after
            // resolution.
            Stances.Shape(live);
            OathRunes.Shape(player, live);
            return live;
        }

        // The loose itself: build, cost the cast in megin, forget the
        // blocked answer, explain it to the crowd, drop the stance that
        // shape broke, and remember it for the next turn.
        internal static bool Loose(Player player, Live live, bool loud)
        {
            if (player == null || player.IsDead() || live == null) return false;
            // Megin is checked again because time can pass between Make and Loose, as with a
            // chant.
            if (Lodge.Megin + 0.001f < live.Cost)
                return Refuse(player, loud, TextApi.T("lodge_cast_no_megin", Mathf.CeilToInt(live.Cost)), true);

            bool bled = OathRules.Has(live.Def.oaths, "blood");
            // A blood oath that the current health cannot afford is always refused aloud.
            if (bled && !OathRules.BloodAffordable(
                    player.GetHealth(), player.GetMaxHealth()))
                return Refuse(player, true,
                              OathChecks.Words("blood", live.Def), true);

            if (Loosing[live.Slot]) return false;
            // Problem is cleared so that only a message set during this run explains a failure.
            Shapes.Problem = "";
            bool fit;
            // Enter returns whatever was open before this cast, and the finally block hands that
            // back. The watch and the slot flag are restored even when the shape throws.
            Live open = HitWatch.Enter(live);
            Loosing[live.Slot] = true;
            try { fit = Shapes.Run(player, live); }
            catch (System.Exception e)
            {
                fit = false;
                Plugin.Log.LogWarning(
                    "The power " + live.Shape.id + " could not be cast: "
                    + e.Message);
            }
            finally { HitWatch.Leave(open); Loosing[live.Slot] = false; }
            // A failed run spends nothing and starts no cooldown.
            if (!fit)
            {
                string brief = Shapes.Problem;
                Shapes.Problem = "";
                return Refuse(player, loud,
                              TextApi.T(brief.Length > 0 ? brief : "lodge_cast_failed"), true);
            }

            // If the full cost cannot be spent, whatever megin remains is spent instead, never
            // less than zero.
            if (!Lodge.SpendMegin(live.Cost)) Lodge.SpendMegin(Mathf.Max(0f, Lodge.Megin));
            if (bled)
                player.SetHealth(Mathf.Max(1f, player.GetHealth()
                                 - OathRules.BloodPrice(player.GetMaxHealth())));

            bool standing = PvpSettings.Harm && player.IsPVPEnabled();
            Cooldowns.Start(player, live.Slot,
                            PvpMaths.Cooldown(live.Built.Cooldown, standing, PvpSettings.Cooldowns));
            float raises = OathRules.CastXp(live.Cost, live.Runes);
            // A shape that does not strike, or that struck during its run, pays its full growth
            // now. Otherwise a quarter is paid now and the rest is held until OwedUntil. Example:
            // 8 growth pays 2 now and holds 6.
            if (live.Struck > 0 || !live.Shape.strikes)
                Lodge.RaiseMegin(raises, false);
            else
            {
                Lodge.RaiseMegin(raises * 0.25f, false);
                live.Owed = raises * 0.75f;
                live.OwedUntil = Time.time + HitWatch.OwedSeconds(live);
            }
            OathChecks.After(player, live);
            // Clears the cached answer so the menu's next query sees the new cooldown.
            BlockedNow[live.Slot] = null;
            Announce(player, live);
            Stances.Spent(player, live);
            Echo.Remember(live);
            CastFx.Cast(player, live);
            // Loosed is set before Combos runs, so Combos sees a completed loose.
            live.Loosed = true;
            Combos.Cast(player, live, live.Struck > 0);
            return true;
        }

        private static void Announce(Player player, Live live)
        {
            // Names are shown only when the setting exists, is on, and the power has a name.
            if (PvpSettings.ShowNames == null || !PvpSettings.ShowNames.Value
                || string.IsNullOrEmpty(live.Def.name)) return;
            string said = player.GetPlayerName() + ": " + live.Def.name;
            foreach (Player other in Player.GetAllPlayers())
            {
                if (other == null || other == player) continue;
                // Players exactly 30 metres away or farther are skipped.
                if (Vector3.Distance(other.transform.position,
                                     player.transform.position) >= NameRange)
                    continue;
                other.Message(MessageHud.MessageType.TopLeft, said, 0, null, false);
            }
        }

        // Why, once, in plain words. `quiet` is for the key: a held button
        // re-presses as it repeats, and the same sentence a second is noise
        // rather than information.
        internal static bool Refuse(Player player, bool loud, string words,
                                    bool quiet = true)
        {
            // A loud refusal goes to the centre through Say. A quiet one goes top-left, and the
            // same words are shown at most once every 12 seconds. Example: a refusal at 5.0
            // repeated at 10.0 stays hidden, and the same words at 18.0 are shown again.
            if (loud) Say(player, words);
            else if (quiet && player != null && !string.IsNullOrEmpty(words)
                     && (words != _quiet
                         || Time.time - _quietAt > QuietEvery
                         || Time.time < _quietAt))
            {
                _quiet = words;
                _quietAt = Time.time;
                player.Message(MessageHud.MessageType.TopLeft, words, 0, null, false);
            }
            return false;
        }

        internal static void Say(Player player, string words)
        {
            if (player == null || string.IsNullOrEmpty(words)) return;
            // The same words within 1.5 seconds are dropped; a stamp later than the clock does not
            // suppress them.
            if (words == _said && Time.time - _saidAt < SayEvery
                && Time.time >= _saidAt) return;
            _said = words;
            _saidAt = Time.time;
            player.Message(MessageHud.MessageType.Center, words, 0, null, false);
        }

        internal static void Forget()
        {
            // Nulls mark every slot as having no cached answer, so the next query recomputes it.
            for (int i = 0; i < Slots; i++) { BlockedNow[i] = null; BlockedAt[i] = 0f; }
            _said = "";
            _quiet = "";
            _quietAt = -100f;
        }
    }
}
