using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    // While a stance is up it drains megin every second, and when megin runs out it lets go.
    //
    // There can be no more than one up. Choosing another lets the first go the moment the second
    // comes up. A pulse holds nothing: it is paid once and answers at once.
    public static class Stances
    {
        /// <summary>
        /// A draining stance needs megin for this many seconds of drain before it can be taken up.
        /// For example, a drain of 5 per second needs 10 megin.
        /// </summary>
        private const float DrainFloor = 2f;

        // the realtime mark at which each stance may be taken up again
        private static readonly Dictionary<string, float> ReadyAt =
            new Dictionary<string, float>();

        static StanceInfo _active;
        static readonly List<Character> Sensed = new List<Character>();
        private static float _until;
        private static float _openUntil;
        private static float _openShare;
        /// <summary>
        /// This starts well in the past so the first stance of a session is not refused by the
        /// switch delay.
        /// </summary>
        private static float _changedAt = -10f;
        private static float _senseUntil;
        private static readonly StanceGate Gate = new StanceGate();

        /// <summary>
        /// This is null while no stance is held. Pulses never set it.
        /// </summary>
        internal static StanceInfo Active
        {
            get { return _active; }
        }

        /// <summary>
        /// The order is 1-based, so 0 means no stance is held. KeyOf relies on this when it picks a
        /// key slot.
        /// </summary>
        internal static int ActiveOrder
        {
            get { return _active == null ? 0 : _active.order; }
        }

        // the farsight is still up
        internal static bool Sensing
        {
            get { return Time.time < _senseUntil; }
        }

        internal static bool Hidden
        {
            get { return _active != null && _active.hidden; }
        }

        // How legible the carrier remains while a hiding stance is up, never below a tenth.
        internal static float StealthShare
        {
            // A stealth of 0 or below would read as 0.1, and anything above 1 reads as 1.
            get
            {
                return _active == null
                    ? 1f
                    : Mathf.Clamp(_active.stealth, 0.1f, 1f);
            }
        }

        // whether this character is left open, after a spent charge or while an open stance is held
        internal static bool Open
        {
            // This is true either while the timed opening from a spent charge runs, or for as long
            // as a stance with an open share is held.
            get { return Time.time < _openUntil || (_active != null && _active.open > 0f); }
        }

        // One entry per stance.
        public static void Hlif() { Toggle("hlif"); }
        public static void Modr() { Toggle("modr"); }
        public static void Hljod() { Toggle("hljod"); }
        public static void Sjon() { Toggle("sjon"); }
        public static void Skjaldborg() { Toggle("skjaldborg"); }
        public static void Ofrefli() { Toggle("ofrefli"); }

        internal static string NameOf(StanceInfo stance)
        {
            return stance == null ? "" : TextApi.T("lodge_stance_" + stance.id + "_name");
        }

        // seconds until this stance may be taken up again, 0 once it is free
        internal static float CooldownLeft(string id)
        {
            float ready;
            // A null id is looked up as "" so the dictionary never throws. A stance that has never
            // been started has no cooldown.
            if (!ReadyAt.TryGetValue(id ?? "", out ready)) return 0f;

            // This uses realtime, so pausing or slowing the game clock does not shorten the wait.
            float left = ready - Time.realtimeSinceStartup;
            return left > 0f ? left : 0f;
        }

        /// <summary>
        /// This returns true when a stance is entered, left or pulsed, and false when nothing
        /// changed. A refusal returns whatever Caster.Refuse gives back.
        /// </summary>
        public static bool Toggle(string id)
        {
            Player player = Player.m_localPlayer;
            if (!Lodge.On || !CastModule.Watching || player == null
                || player.IsDead() || player.IsTeleporting() || player.InCutscene())
            {
                return false;
            }

            // The stance is tuned on every toggle, so its figures are read afresh each time.
            StanceInfo stance = Leidir.Tune(Growth.Stance(id));
            if (stance == null || Lodge.RankOf(player) < Rank.Veidimadr) return false;

            if (!LodgeNet.Ready)
            {
                return Caster.Refuse(player, true, TextApi.T("lodge_cast_unapproved"), true);
            }

            // an unknown stance takes nothing up
            if (!StanceRules.Usable(Lodge.State(player), LodgeNet.Level(player), stance.id))
            {
                return Caster.Refuse(player, true, TextApi.T("lodge_stance_unknown", NameOf(stance)), true);
            }
            // nothing is taken up while a chant or an ultimate is under way
            if (Chant.Busy || Ultimate.Busy) return false;

            // the one already in hand is let go rather than refused
            if (_active != null && _active.id == stance.id)
            {
                // Leaving a charge stance by hand only costs the switch delay. Its full cooldown
                // starts only through Spent.
                Leave(player, stance.kind == "charge" ? Growth.StanceSwitch : stance.cooldown);
                Caster.Say(player, TextApi.T("lodge_stance_left", NameOf(stance)));
                return true;
            }

            // a new stance may not follow the last change too closely
            bool exchanging = Time.time - _changedAt < Growth.StanceSwitch && Time.time >= _changedAt;
            if (exchanging) return false;

            // realtime rather than the game clock, for the same reason as the spells'
            float left = CooldownLeft(stance.id);
            if (left > 0f)
            {
                return Caster.Refuse(player, true, TextApi.T("lodge_cast_wait", NameOf(stance),
                    Mathf.CeilToInt(left)), true);
            }

            // a pulse takes no hold; it is paid once and answers once
            if (stance.kind == "pulse")
            {
                if (!Lodge.SpendMegin(stance.cost))
                {
                    return Caster.Refuse(player, true, TextApi.T("lodge_cast_no_megin",
                        Mathf.CeilToInt(stance.cost)), true);
                }
                // A pulse starts its cooldown before it takes effect. The cooldown holds even if
                // Sense stops partway.
                Start(player, stance.id, stance.cooldown);
                // Sensing breaks a held hiding stance unless the player's affinity is Odr.
                if (Hidden && Lodge.AffinityOf(player) != Affinity.Odr)
                {
                    Leave(player, _active.cooldown);
                }
                Sense(player, stance);
                return true;
            }

            // a guarding stance cannot be taken up while the carrier is left open
            if ((stance.guard > 0f || stance.front > 0f) && Time.time < _openUntil)
            {
                return Caster.Refuse(player, true, TextApi.T("lodge_stance_open"), true);
            }

            // a draining stance needs megin for at least twice its drain
            if (stance.drain > 0f && Lodge.Megin < stance.drain * DrainFloor)
            {
                return Caster.Refuse(player, true, TextApi.T("lodge_cast_no_megin",
                    Mathf.CeilToInt(stance.drain * DrainFloor)), true);
            }

            // The old stance is let go here, only after every check has passed. A refused switch
            // therefore keeps the old stance up.
            if (_active != null)
            {
                // A charge stance left for another costs only the switch delay, the same as
                // leaving it by hand.
                Leave(player, _active.kind == "charge" ? Growth.StanceSwitch : _active.cooldown);
            }

            Enter(player, stance);
            return true;
        }

        private static void Enter(Player player, StanceInfo stance)
        {
            _active = stance;
            _changedAt = Time.time;
            // A time of 0 or less means the stance never runs out by time. Only drain or leaving
            // ends it.
            _until = stance.time > 0f ? Time.time + stance.time : float.MaxValue;
            Gate.Enter(player.GetInstanceID(), stance.noCast, Time.time);
            // Megin regeneration is scaled by the stance while it is held, between none and full.
            // Leave and Quit set it back to 1.
            Lodge.RegenScale = Mathf.Clamp(stance.regen, 0f, 1f);

            // the stance shows on the player for as long as it is held
            Statuses.Grant(player, Statuses.OfStance(stance.order),
                stance.hidden ? stance.stealth : 1f, Statuses.Endless);

            if (stance.open > 0f)
            {
                // the carrier stays open while the stance is held
                _openShare = stance.open;
                // The Endless length matches the stance mark, so the open mark lasts as long as
                // the stance is held.
                Statuses.Grant(player, Statuses.Open, stance.open, Statuses.Endless);
            }

            Caster.Say(player, TextApi.T("lodge_stance_entered", NameOf(stance)));
            Aura.Touch();
        }

        // lets the stance go and starts its cooldown
        private static void Leave(Player player, float cooldown)
        {
            // This is taken before _active is cleared because the cooldown and status drop need
            // the old stance.
            var held = _active;
            if (held == null) return;

            _active = null;
            Gate.Clear();
            _changedAt = Time.time;
            _until = 0f;
            Lodge.RegenScale = 1f;
            Statuses.Drop(player, Statuses.OfStance(held.order));
            // Open is kept while a spent charge's timed opening still runs, so that opening
            // keeps showing.
            if (held.open > 0f && Time.time >= _openUntil)
            {
                // the opening left after a spent charge shows on its own and outlives this
                Statuses.Drop(player, Statuses.Open);
            }
            // The cooldown starts when the stance ends, not when it was entered.
            Start(player, held.id, cooldown);
            Aura.Touch();
        }

        private static void Start(Player player, string id, float seconds)
        {
            // in PvP the cooldown follows the PvP settings
            bool pvp = PvpSettings.Harm && player != null && player.IsPVPEnabled();
            // A cooled value of 0 or less writes nothing, so any earlier ready mark is left as it
            // was.
            float cooled = PvpMaths.Cooldown(seconds, pvp, PvpSettings.Cooldowns);
            if (cooled > 0f) ReadyAt[id] = Time.realtimeSinceStartup + cooled;
        }

        internal static void Tick(Player player, float dt)
        {
            if (_active == null)
            {
                // the mark is taken down if a stance were dropped without going through Clear()
                if (Gate.Held) Gate.Clear();
                return;
            }

            // with the mod switched off the stance is let go
            if (!Lodge.On)
            {
                // Quit clears everything without starting a cooldown.
                Quit(player);
                return;
            }

            if (Stale(player)) return;

            if (_active.drain > 0f)
            {
                var state = Lodge.State(player);
                // Drain is per second, so it is scaled by the frame time and never drops megin
                // below 0.
                state.megin = Mathf.Max(0f, state.megin - _active.drain * dt);
                // Regeneration stays paused for at least a quarter second on every tick with
                // drain, so a held stance never regains what it drains.
                Lodge.RegenPause = Mathf.Max(Lodge.RegenPause, 0.25f);

                // A stance that drains the last megin ends with its full cooldown.
                if (state.megin <= 0f)
                {
                    string faded = NameOf(_active);
                    Leave(player, _active.cooldown);
                    Caster.Say(player, TextApi.T("lodge_stance_spent", faded));
                    return;
                }
            }

            // Time only ends the stance once it is strictly past _until. A stance with no time
            // limit has _until at float.MaxValue and so never ends here.
            if (Time.time > _until)
            {
                string faded = NameOf(_active);
                Leave(player, _active.cooldown);
                Caster.Say(player, TextApi.T("lodge_stance_faded", faded));
            }
        }

        // Judges whether the stance in hand has been lost to something other than letting it go:
        // the player gone or replaced, dead, the stance's status effect missing, or its time up.
        private static bool Stale(Player player)
        {
            if (_active == null) return false;

            bool wired = player != null;
            string reason = Gate.Stale(wired,
                wired ? player.GetInstanceID() : 0,
                wired && player.IsDead(),
                wired && Statuses.Has(player, Statuses.OfStance(_active.order)),
                Time.time, _until);
            // An empty reason means the stance still stands.
            if (reason.Length == 0) return false;

            string id = _active.id;
            // only a stance that ran out of time, or whose mark went away, is reported to the player
            bool ran = reason == "time ran out" || reason == "status effect gone";

            // with the player gone or replaced there is no body to take the marks off
            Quit(reason == "player gone" || reason == "another character" ? null : player);
            Plugin.Log.LogInfo("Stance " + id + " dropped: " + reason + ".");

            if (ran && player != null && !player.IsDead())
            {
                Caster.Say(player, TextApi.T("lodge_stance_faded",
                    TextApi.T("lodge_stance_" + id + "_name")));
            }
            return true;
        }

        // the stance does not outlast the player it belongs to
        internal static void Gone()
        {
            // This also runs when only the gate mark is left, so it is cleared as well.
            if (_active == null && !Gate.Held) return;

            Plugin.Log.LogInfo("Stance " + (_active != null ? _active.id : "?")
                + " dropped: player gone.");
            Quit(null);
        }

        internal static void Died(Player player)
        {
            if (_active == null && !Gate.Held) return;

            Plugin.Log.LogInfo("Stance " + (_active != null ? _active.id : "?")
                + " dropped: death.");
            Quit(player);
        }

        // the reason casting is blocked by the held stance right now, or "" where nothing blocks it
        internal static string Blocks(Player player)
        {
            if (_active == null || !_active.noCast) return "";
            // A stance found stale has already been dropped by Stale, so nothing blocks casting.
            if (Stale(player)) return "";

            bool shown = player != null && Statuses.Has(player, Statuses.OfStance(_active.order));
            // If the gate disagrees with what the player shows, the stance is dropped rather than
            // blocking the cast.
            if (!Gate.Blocks(player != null ? player.GetInstanceID() : 0, shown))
            {
                Plugin.Log.LogInfo("Stance " + _active.id
                    + " dropped: not shown on the player when casting.");
                Quit(player);
                return "";
            }

            string name = NameOf(_active);
            string key = KeyOf(_active);
            return key.Length > 0
                ? TextApi.T("lodge_stance_hidden_cast", name, key)
                : TextApi.T("lodge_stance_hidden_cast_nokey", name);
        }

        private static string KeyOf(StanceInfo stance)
        {
            // Key slots are 0-based while orders start at 1. Order 3 uses slot 2.
            int slot = stance.order - 1;
            if (slot < 0 || slot >= CastSettings.StanceKeys.Length
                || CastSettings.StanceKeys[slot] == null)
            {
                return "";
            }

            var key = CastSettings.StanceKeys[slot].Value;
            // An unbound key gives "", which picks the message without a key.
            return key.MainKey == KeyCode.None ? "" : key.ToString();
        }

        // Called as the cast is built. Only a charge stance shapes it: the spell is boosted and its
        // cost scaled.
        internal static void Shape(Live live)
        {
            // Master shapes are never boosted or cost-scaled.
            if (live == null || _active == null || _active.kind != "charge"
                || live.Shape == null || live.Shape.master)
            {
                return;
            }

            float boost = StanceRules.Boost(_active);
            // Cost and damage are scaled together, so a boost always comes with its cost factor.
            live.Cost *= StanceRules.CostTimes(_active);
            live.Built.Damage *= boost;
            if (live.Built.Damage <= 0f)
            {
                // with no damage figure, the amount carries the work
                live.Built.Amount *= boost;
            }
            // This marks the cast so that Spent can tell it was this stance's charge.
            live.Charged = _active.id;
        }

        // When the charge it seals is let go, the stance goes with it.
        internal static void Spent(Player player, Live live)
        {
            // This only acts on the cast charged by the stance still held. Other casts pass
            // through.
            if (live == null || string.IsNullOrEmpty(live.Charged)
                || _active == null || _active.id != live.Charged)
            {
                return;
            }

            // the carrier is left open for a time after the charge has struck
            var stance = _active;
            // The opening needs both a share and a time. Without a time, no timed opening follows.
            if (stance.open > 0f && stance.openTime > 0f)
            {
                _openShare = stance.open;
                _openUntil = Time.time + stance.openTime;
                Statuses.Grant(player, Statuses.Open, stance.open, stance.openTime);
            }
            // This Leave sees _openUntil already in the future, so Open is not dropped.
            Leave(player, stance.cooldown);
        }

        internal static void Incoming(Player me, HitData hit)
        {
            // Hits with no damage are left untouched.
            if (me == null || hit == null || !Lodge.On || hit.GetTotalDamage() <= 0f) return;

            float share = 1f;

            if (_active != null && _active.kind == "hold")
            {
                if (_active.guard > 0f || _active.front > 0f || _active.rear > 0f)
                {
                    var source = hit.GetAttacker();
                    // against a player the guard is scaled by the PvP setting
                    float taxed = source != null && source.IsPlayer()
                        ? Mathf.Min(1f, PvpMaths.Share(PvpSettings.Scale, 10f, 200f))
                        : 1f;

                    Vector3 from = source != null
                        ? source.transform.position - me.transform.position
                        : -hit.m_dir;
                    from.y = 0f;
                    Vector3 facing = me.transform.forward;
                    facing.y = 0f;
                    // Angles are measured on the ground plane. If either vector is near zero, the
                    // hit counts as coming from straight ahead, at 0 degrees.
                    float angle = facing.sqrMagnitude > 0.0001f && from.sqrMagnitude > 0.0001f
                        ? Vector3.Angle(facing, from)
                        : 0f;
                    share *= StanceRules.Taken(_active, angle, taxed);
                }
            }

            // while open, what lands hits harder
            if (Open) share *= 1f + Mathf.Clamp(_openShare, 0f, 1f);

            // Here the guard and the opening are multiplied together. For example, a guard factor
            // of 0.5 and an opening of 1.3 give 0.65 in a single modifier.
            if (!Mathf.Approximately(share, 1f)) hit.ApplyModifier(share);
        }

        // Briefly marks the creatures nearest the player and reports the other players within reach,
        // with their affinity, tier and stance. A hidden player shows only within the hiding range.
        private static void Sense(Player player, StanceInfo stance)
        {
            // The farsight lasts at least one second even for a stance with no time.
            _senseUntil = Time.time + Mathf.Max(1f, stance.time);

            Color tone = MeginFx.Tone(Lodge.AffinityOf(player));
            Vector3 where = player.transform.position;
            MeginFx.Show("sense", where, Quaternion.identity, 1.6f, 3f, 1, new FxStyle
            {
                Tone = tone,
                Particles = 48
            });

            LodgeNet.SendLook("fx.sense", "megin", where, player.transform.forward,
                CastFx.Marks(Tiers.Of(LodgeNet.Level(player)), 0, false, 0));

            // creatures within range, nearest first
            Sensed.Clear();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c == player || c.IsPlayer() || c.IsDead()) continue;
                if (Vector3.Distance(c.transform.position, where) > stance.range) continue;
                Sensed.Add(c);
            }
            Sensed.Sort((a, b) =>
                (a.transform.position - where).sqrMagnitude.CompareTo(
                    (b.transform.position - where).sqrMagnitude));

            // At effect level 0, only half the marks are shown, and at least one. For example, 6
            // marks become 3.
            int seen = Mathf.Min(Sensed.Count, MeginFx.Level == 0
                ? Mathf.Max(1, Growth.SenseMarks / 2)
                : Growth.SenseMarks);
            for (int i = 0; i < seen; i++)
            {
                Character c = Sensed[i];
                MeginFx.Show("sense_mark", c.GetCenterPoint() + Vector3.up * 1.2f,
                    Quaternion.identity, 1f, stance.time, 0, new FxStyle
                    {
                        Tone = tone,
                        Loop = true,
                        Particles = 12,
                        Follow = c.transform
                    });
            }

            // the other players within reach, as one line each
            var line = new StringBuilder(TextApi.T("lodge_stance_sense_read", Sensed.Count));
            StanceInfo hide = Growth.Stance("hljod");
            // If the hiding stance is missing, 8 is used as the range.
            float cover = hide != null ? hide.range : 8f;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p == null || p == player) continue;

                float dist = Vector3.Distance(p.transform.position, where);
                if (dist > Growth.SenseFar) continue;
                // A player without readable aura data is left out of the report.
                if (!Aura.Read(p, out int affinity, out int packed)) continue;

                StanceInfo held = Growth.StanceAt(Tiers.PackedStance(packed));
                // A player in a hiding stance only shows within the hiding range, not the full
                // sense reach.
                if (held != null && held.hidden && dist > cover) continue;

                line.Append('\n').Append(TextApi.T("lodge_stance_sense_player", p.GetPlayerName(),
                    Progression.AffinityName((Affinity)affinity),
                    TextApi.T(Tiers.Key(Tiers.PackedTier(packed))),
                    held != null ? NameOf(held) : TextApi.T("lodge_stance_none")));
            }

            // The list is emptied so it keeps no references to characters between pulses.
            Sensed.Clear();

            player.Message(MessageHud.MessageType.TopLeft, line.ToString());
        }

        private static void Quit(Player player)
        {
            // Marks are only dropped when a player is given. State is cleared either way.
            if (_active != null && player != null)
            {
                Statuses.Drop(player, Statuses.OfStance(_active.order));
                Statuses.Drop(player, Statuses.Open);
            }

            _active = null;
            Gate.Clear();
            _until = 0f;
            // Unlike Leave, this also ends a spent charge's opening and starts no cooldown.
            _openUntil = 0f;
            Lodge.RegenScale = 1f;
            Aura.Touch();
        }

        // a new session must not believe a stance still stands that never ran out
        internal static void Forget()
        {
            _active = null;
            Gate.Clear();
            _until = 0f;
            _openUntil = 0f;
            _senseUntil = 0f;
            _changedAt = -10f;
            // Cooldowns are wiped too, so a new session starts with every stance ready.
            ReadyAt.Clear();
            Lodge.RegenScale = 1f;
        }
    }

    // Caps the local player's stealth target while a hiding stance is held.
    [HarmonyPatch]
    internal static class StanceWatch
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "UpdateStealth")]
        static void Stealth(Player __instance, ref float ___m_stealthFactorTarget)
        {
            // Only the local player is capped. Other players' stealth is left to their own
            // clients.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            if (!Stances.Hidden || !Lodge.On) return;

            // This only lowers the target, so a stealth already below the share is kept.
            ___m_stealthFactorTarget = Mathf.Min(___m_stealthFactorTarget, Stances.StealthShare);
        }
    }

    // The stance must not outlast the character standing in it.
    [HarmonyPatch]
    internal static class StanceDeath
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), "OnDeath")]
        static void Fallen(Player __instance)
        {
            try
            {
                if (__instance != null && __instance == Player.m_localPlayer)
                {
                    Stances.Died(__instance);
                }
            }
            catch (Exception ex)
            {
                // a fault on the way down must not undo the death itself
                Plugin.Log.LogWarning("Could not drop the stance on death: " + ex.Message);
            }
        }
    }

}
