using System;
using BepInEx;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Hamskipti: changing the affinity of a character of rank two or more to
    /// another common one. Each change costs coin, doubling with every change
    /// up to a cap, needs a wait since the last one, costs a share of the
    /// Megin levels and clears all oath powers. No change during a fight or a
    /// trial; the server has the last word.
    /// </summary>
    public static class Hamskipti
    {
        public const int FeeCap = 8000;
        public const string Coins = "$item_coins";
        public const string AffSame = "aff_same";
        public const string AffBad = "aff_bad";

        private static bool _hooked;
        /// <summary>
        /// Starts far in the past so Block does not report a fight right after loading.
        /// </summary>
        private static float _lastFight = -999f;
        private static float _lastHealth;

        internal static Affinity Chosen = Affinity.None;

        public static bool Allowed
        {
            get { return Lodge.On && LodgeSettings.HamskiptiOn != null && LodgeSettings.HamskiptiOn.Value; }
        }

        /// <summary>The coin for a change after the given number of changes: the base fee doubled per change, capped at FeeCap.</summary>
        public static int Fee(int changes)
        {
            // The base fee is limited to 0 to 5000, or 500 without the setting. It is kept as a
            // long so doubling cannot overflow before the cap is applied.
            long fee = LodgeSettings.HamskiptiCoin != null ? Mathf.Clamp(LodgeSettings.HamskiptiCoin.Value, 0, 5000) : 500;
            // At most 16 doublings, and the loop stops once the cap is reached. With base 500,
            // changes 0, 1, 2, 3, 4 give 500, 1000, 2000, 4000 and 8000, and more changes stay at
            // 8000. A base of 0 stays 0.
            for (int i = 0; i < Mathf.Clamp(changes, 0, 16) && fee < FeeCap; i++)
            {
                fee *= 2;
            }
            return (int)System.Math.Min(fee, FeeCap);
        }

        /// <summary>The wait between two changes in seconds: real days, or scaled by the in-game day length on a local host.</summary>
        public static double WaitSeconds()
        {
            int days = LodgeSettings.HamskiptiWait != null ? Mathf.Clamp(LodgeSettings.HamskiptiWait.Value, 0, 60) : 7;
            // Only a local host, a server that is not dedicated, uses in-game days; clients and
            // dedicated servers use real days.
            if (!(ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated()))
            {
                return days * 86400d;
            }
            double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d;
            // Each configured day counts as 2.857 in-game days. With the 1800-second fallback, 2
            // days give 2 * 2.857 * 1800 = 10285.7 seconds, about 2.9 hours.
            return days * 2.857142857142857 * day;
        }

        /// <summary>How long until the next change, zero when ready or never changed at all.</summary>
        public static double WaitLeftSeconds(LodgeState state, long nowTicks)
        {
            // A state with no change yet, or with no time recorded, never waits.
            if (state == null || state.changes <= 0 || state.changedAt <= 0)
            {
                return 0;
            }
            // A clock behind the recorded time counts as no time passed, not as negative time.
            double passed = new TimeSpan(Math.Max(0, nowTicks - state.changedAt)).TotalSeconds;
            return Math.Max(0, WaitSeconds() - passed);
        }

        /// <summary>The Megin level left after the loss in percent, never below one.</summary>
        public static int LevelAfter(int level)
        {
            int loss = LodgeSettings.HamskiptiLoss != null ? Mathf.Clamp(LodgeSettings.HamskiptiLoss.Value, 0, 100) : 50;
            // The level is first taken as at least 1 and the result is floored, then kept at 1 or
            // more. With loss 50, level 7 gives floor(3.5) = 3, and loss 100 still leaves 1.
            return Mathf.Max(1, Mathf.FloorToInt(Mathf.Max(1, level) * (100 - loss) / 100f));
        }

        /// <summary>Checks a change against the state and writes it: the new affinity, the change count and time, no master, no paid slots. The fee is handled elsewhere.</summary>
        public static bool Apply(LodgeState state, Affinity to, long nowTicks, out string reason)
        {
            reason = "";
            if (state == null || !Allowed)
            {
                reason = "off";
                return false;
            }
            if (state.rank < 2 || state.aff == 0)
            {
                reason = "rank";
                return false;
            }
            if (!Omen.Common(to))
            {
                reason = AffBad;
                return false;
            }
            if ((int)to == state.aff)
            {
                reason = AffSame;
                return false;
            }
            if (WaitLeftSeconds(state, nowTicks) > 0)
            {
                reason = "wait";
                return false;
            }
            // Only the state changes here; coin, levels and powers are taken in Shed once the
            // server confirms.
            state.aff = (int)to;
            state.changes++;
            state.changedAt = nowTicks;
            state.master = -1;
            state.paidSlots = 0;
            return true;
        }

        /// <summary>The wait in plain words: days, hours or minutes.</summary>
        public static string WaitText(double seconds)
        {
            if (seconds >= 86400)
            {
                return TextApi.T("lodgew_wait_days", Mathf.CeilToInt((float)(seconds / 86400)));
            }
            if (seconds >= 3600)
            {
                return TextApi.T("lodgew_wait_hours", Mathf.CeilToInt((float)(seconds / 3600)));
            }
            // Counts round up, and minutes show at least 1, so a few seconds left still read as
            // one minute.
            return TextApi.T("lodgew_wait_minutes", Mathf.Max(1, Mathf.CeilToInt((float)(seconds / 60))));
        }

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            Oathline.Changed += OnChanged;
            MidgardPlus.Api.PowerApi.Triggered += OnTriggered;
            Plugin.Frame += Watch;
        }

        internal static void Reset()
        {
            Chosen = Affinity.None;
            _lastFight = -999f;
            _lastHealth = 0;
        }

        /// <summary>The local check before asking the server: rank, affinity, wait, fight or trial, and coin.</summary>
        internal static bool CanAsk(Player player, Affinity to, out string reason)
        {
            reason = "";
            LodgeState state = Lodge.State(player);
            if (!Allowed)
            {
                reason = "off";
                return false;
            }
            if (state.rank < 2 || state.aff == 0)
            {
                reason = "rank";
                return false;
            }
            if (!Omen.Common(to))
            {
                reason = AffBad;
                return false;
            }
            if ((int)to == state.aff)
            {
                reason = AffSame;
                return false;
            }
            if (WaitLeftSeconds(state, DateTime.UtcNow.Ticks) > 0)
            {
                reason = "wait";
                return false;
            }
            string block = Block();
            // PvP being on blocks a change the same way as a recent fight.
            if (player.IsPVPEnabled() || block == "fight")
            {
                reason = "fight";
                return false;
            }
            if (block.Length > 0)
            {
                reason = "in_trial";
                return false;
            }
            // Asks for the fee at the current count; after Apply, Shed charges the fee for changes
            // - 1, the same amount.
            if (player.GetInventory().CountItems(Coins) < Fee(state.changes))
            {
                reason = "coin";
                return false;
            }
            return true;
        }

        internal static void Ask(Player player, Affinity to)
        {
            if (!CanAsk(player, to, out string blocked))
            {
                player.Message(MessageHud.MessageType.Center, Progression.Reason(blocked));
                return;
            }
            Oathline.Change(to);
        }

        /// <summary>Why a change is blocked right now: a recent fight, an active contract of list "e" or a running trial; empty if none.</summary>
        internal static string Block()
        {
            // Any hit, kill, parry, block or damage taken in the last 30 seconds blocks a change.
            if (Time.time - _lastFight < 30f) return "fight";
            if (QuestSettings.On && QuestNet.Ready)
            {
                // A running contract from list "e" counts as a trial.
                if (QuestNet.View.jobs.Exists(job => QuestRules.ListOf(job.key) == "e")) return "trial";
            }
            return Trials.InFight ? "trial" : "";
        }

        /// <summary>Applies the cost of a done change: Megin levels, coin, oath powers and the twig, then answers the well for the new affinity.</summary>
        private static void Shed(Player player)
        {
            LodgeState state = Lodge.State(player);
            int before = Lodge.MeginLevel(player);
            bool remote = Oathline.Remote;
            // A remote result trusts the server's count of levels lost. A local one uses the
            // configured share.
            int after = remote
                ? Mathf.Max(1, before - Mathf.Max(0, Oathline.ServerLevelsLost))
                : LevelAfter(before);
            // The real loss is taken from what SetMeginLevel returns, so it may differ from before
            // - after.
            int removed = before - Lodge.SetMeginLevel(player, after);
            Lodge.SavePowers(player, new PowerSet());
            // Never takes more coin than the player holds. If the coin is short, the change still
            // stands and the smaller amount is taken.
            int removedCoin = Mathf.Min(remote ? Mathf.Max(0, Oathline.ServerCoin) : Fee(Mathf.Max(0, state.changes - 1)),
                player.GetInventory().CountItems(Coins));
            if (removedCoin > 0)
            {
                player.GetInventory().RemoveItem(Coins, removedCoin);
            }
            LodgeItems.TakeTwig(player);
            Chosen = Affinity.None;
            Affinity now = Lodge.AffinityOf(player);
            MimirWell.Answer(player, now);
            player.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodgew_ham_done", Progression.AffinityName(now), removed, removedCoin), 0, null);
            Plugin.Log.LogInfo("Hamskipti: affinity is now " + Omen.Id(now) + ", " + removed + " Megin level(s) lost, " + removedCoin + " coin paid, all oath powers unsworn.");
        }

        private static void OnChanged(bool ok, string reason)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (ok)
            {
                Shed(player);
                return;
            }
            player.Message(MessageHud.MessageType.Center, Progression.Reason(reason));
        }

        /// <summary>Own hits, kills, parries and blocks count as fighting.</summary>
        private static void OnTriggered(Player player, ItemDrop.ItemData item, string trigger, Character target, Vector3 point)
        {
            if (player == Player.m_localPlayer && (trigger == "hit" || trigger == "kill" || trigger == "parry" || trigger == "block"))
            {
                _lastFight = Time.time;
            }
        }

        /// <summary>Taking damage counts as fighting too.</summary>
        private static void Watch(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            float health = player.GetHealth();
            // The 0.5 margin ignores tiny drops. Healing only raises the baseline and does not
            // count as a fight.
            if (health < _lastHealth - 0.5f)
            {
                _lastFight = Time.time;
            }
            _lastHealth = health;
        }
    }
}
