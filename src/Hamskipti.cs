/*
 * Decides and carries out a character's change of affinity. CanAsk checks every rule for the local
 * player, and Ask either shows the refusal or hands the change to Oathline. When Oathline reports
 * success, OnChanged runs Shed, which lowers the Megin level, takes the coin, clears the oath
 * powers and resets Chosen. Apply holds only the rules that depend on the state, and records the
 * change in that state. _lastFight is written by the trigger handler and the per-frame health
 * watch and read by Block, so Hook must have run for fights to be noticed at all.
 */
using System;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
// A character's change of affinity: a coin fee that doubles with each
// change, a wait between changes, and a share of Megin levels lost.
public static class Hamskipti
{
    /// <summary>
    /// The upper bound of Fee, whatever the base fee or the change count.
    /// </summary>
    public const int FeeCap = 8000;
    public const string Coins = "$item_coins";
    public const string AffSame = "aff_same";
    public const string AffBad = "aff_bad";

    /// <summary>
    /// Set by Hook so the three handlers are subscribed only once. A second subscription would run
    /// Shed twice for one change.
    /// </summary>
    private static bool _hooked;
    private static float _lastHealth;
    /// <summary>
    /// Starts far in the past, so Block sees no fight until a combat trigger or a health drop sets
    /// it.
    /// </summary>
    private static float _lastFight = -999f;
    internal static Affinity Chosen = Affinity.None;

    public static bool Allowed
    {
        get { return Lodge.On && LodgeSettings.HamskiptiOn != null && LodgeSettings.HamskiptiOn.Value; }
    }

    /// <summary>
    /// The base fee (0–5000, or 500 without a setting) is doubled once per earlier change, at most
    /// 16 times, and doubling stops once the cap is reached. With a base of 500, 2 changes give
    /// 2000 and 4 or more give 8000. A base of 0 stays 0.
    /// </summary>
    public static int Fee(int changes)
    {
        long fee = LodgeSettings.HamskiptiCoin != null ? Mathf.Clamp(LodgeSettings.HamskiptiCoin.Value, 0, 5000) : 500;
        int doublings = Mathf.Clamp(changes, 0, 16);
        for (int i = 0; i < doublings && fee < FeeCap; i++) fee *= 2;
        return (int)Math.Min(fee, FeeCap);
    }

    // Real days, except on a host that plays its own world: there a day
    // is counted in game days.
    public static double WaitSeconds()
    {
        int days = LodgeSettings.HamskiptiWait != null ? Mathf.Clamp(LodgeSettings.HamskiptiWait.Value, 0, 60) : 7;
        bool localHost = ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();
        // On a client or a dedicated server the wait is the day count in real seconds. On a local
        // host it is the day count times a fixed factor times the game's day length, which falls
        // back to 1800 s when no environment exists.
        if (!localHost) return days * 86400d;
        double dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d;
        return days * 2.857142857142857 * dayLength;
    }

    public static double WaitLeftSeconds(LodgeState state, long nowTicks)
    {
        // No wait applies before the first change or without a recorded time. Ticks are 100 ns
        // units, and a clock that runs backward counts as no time passed.
        if (state == null || state.changes <= 0 || state.changedAt <= 0L) return 0d;
        double since = new TimeSpan(Math.Max(0L, nowTicks - state.changedAt)).TotalSeconds;
        return Math.Max(0d, WaitSeconds() - since);
    }

    public static int LevelAfter(int level)
    {
        int loss = LodgeSettings.HamskiptiLoss != null ? Mathf.Clamp(LodgeSettings.HamskiptiLoss.Value, 0, 100) : 50;
        // Keeps (100 − loss)% of the level, rounded down and never below 1. With a loss of 50,
        // level 7 gives 3. Level 0 counts as 1 and still yields 1.
        return Mathf.Max(1, Mathf.FloorToInt(Mathf.Max(1, level) * (100 - loss) / 100f));
    }

    /// <summary>
    /// The checks run in a fixed order, so the first one that fails names the reason. On success
    /// the change count and time are recorded, and master and paidSlots are set to -1 and 0.
    /// </summary>
    public static bool Apply(LodgeState state, Affinity to, long nowTicks, out string reason)
    {
        reason = "";
        if (state == null || !Allowed) { reason = "off"; return false; }
        if (state.rank < 2 || state.aff == 0) { reason = "rank"; return false; }
        if (!Omen.Common(to)) { reason = AffBad; return false; }
        if ((int)to == state.aff) { reason = AffSame; return false; }
        if (WaitLeftSeconds(state, nowTicks) > 0d) { reason = "wait"; return false; }
        state.aff = (int)to;
        state.changes++;
        state.changedAt = nowTicks;
        state.master = -1;
        state.paidSlots = 0;
        return true;
    }

    public static string WaitText(double seconds)
    {
        // Rounds up, so 90000 s shows 2 days and 30 s shows 1 minute. The minute case never shows
        // 0, even for 0 seconds.
        if (seconds >= 86400d)
            return TextApi.T("lodgew_wait_days", Mathf.CeilToInt((float)(seconds / 86400d)));
        if (seconds >= 3600d)
            return TextApi.T("lodgew_wait_hours", Mathf.CeilToInt((float)(seconds / 3600d)));
        return TextApi.T("lodgew_wait_minutes", Mathf.Max(1, Mathf.CeilToInt((float)(seconds / 60d))));
    }

    internal static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        Oathline.Changed += OnChanged;
        PowerApi.Triggered += OnTriggered;
        Plugin.Frame += Watch;
    }

    internal static void Reset()
    {
        Chosen = Affinity.None;
        _lastFight = -999f;
        // With 0, the first Watch frame cannot read a drop, since health is never below -0.5.
        _lastHealth = 0f;
    }

    /// <summary>
    /// Runs the same state rules as Apply against the current time, then checks for a fight or PvP,
    /// then treats any other block as a trial, and finally checks that the coins cover the fee for
    /// the next change.
    /// </summary>
    internal static bool CanAsk(Player player, Affinity to, out string reason)
    {
        reason = "";
        LodgeState state = Lodge.State(player);
        if (!Allowed) { reason = "off"; return false; }
        if (state.rank < 2 || state.aff == 0) { reason = "rank"; return false; }
        if (!Omen.Common(to)) { reason = AffBad; return false; }
        if ((int)to == state.aff) { reason = AffSame; return false; }
        if (WaitLeftSeconds(state, DateTime.UtcNow.Ticks) > 0d) { reason = "wait"; return false; }
        string block = Block();
        if (player.IsPVPEnabled() || block == "fight") { reason = "fight"; return false; }
        if (block.Length > 0) { reason = "in_trial"; return false; }
        if (player.GetInventory().CountItems(Coins) < Fee(state.changes)) { reason = "coin"; return false; }
        return true;
    }

    internal static void Ask(Player player, Affinity to)
    {
        string reason;
        if (!CanAsk(player, to, out reason))
        {
            player.Message(MessageHud.MessageType.Center, Progression.Reason(reason));
            return;
        }
        // The change itself happens elsewhere, and its outcome comes back through OnChanged.
        Oathline.Change(to);
    }

    // Why a change may not happen now: a recent fight, or a trial under way.
    internal static string Block()
    {
        if (Time.time - _lastFight < 30f) return "fight";
        // Only a quest job whose list is "e" counts here, and only while quests are on and synced.
        if (QuestSettings.On && QuestNet.Ready && QuestNet.View.jobs.Exists((job) => QuestRules.ListOf(job.key) == "e"))
            return "trial";
        return Trials.InFight ? "trial" : "";
    }

    private static void Shed(Player player)
    {
        LodgeState state = Lodge.State(player);
        int before = Lodge.MeginLevel(player);
        bool remote = Oathline.Remote;
        // A remote change takes the levels lost from the server, never dropping below level 1;
        // otherwise LevelAfter decides. Lost is measured from what SetMeginLevel reports, not from
        // the target.
        int target = remote ? Mathf.Max(1, before - Mathf.Max(0, Oathline.ServerLevelsLost)) : LevelAfter(before);
        int lost = before - Lodge.SetMeginLevel(player, target);
        Lodge.SavePowers(player, new PowerSet());
        // changes − 1 gives the fee for one change fewer, which is the amount CanAsk required when
        // the count was one lower. What is taken never exceeds the coins held.
        int paid = Mathf.Min(remote ? Mathf.Max(0, Oathline.ServerCoin) : Fee(Mathf.Max(0, state.changes - 1)),
            player.GetInventory().CountItems(Coins));
        if (paid > 0) player.GetInventory().RemoveItem(Coins, paid);
        LodgeItems.TakeTwig(player);
        Chosen = Affinity.None;
        Affinity now = Lodge.AffinityOf(player);
        MimirWell.Answer(player, now);
        player.Message(MessageHud.MessageType.TopLeft, TextApi.T("lodgew_ham_done", Progression.AffinityName(now), lost, paid));
        Plugin.Log.LogInfo("Hamskipti: affinity is now " + Omen.Id(now) + ", " + lost + " Megin level(s) lost, " + paid + " coin paid, all oath powers unsworn.");
    }

    private static void OnChanged(bool ok, string reason)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ok)
        {
            Shed(player);
            return;
        }
        player.Message(MessageHud.MessageType.Center, Progression.Reason(reason));
    }

    private static void OnTriggered(Player player, ItemDrop.ItemData item, string trigger, Character target, Vector3 point)
    {
        if (player != Player.m_localPlayer) return;
        // Only the local player's own combat triggers stamp the time from which Block measures its
        // 30 seconds.
        if (trigger == "hit" || trigger == "kill" || trigger == "parry" || trigger == "block")
            _lastFight = Time.time;
    }

    // Health lost counts as a fight.
    private static void Watch(float dt)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        float health = player.GetHealth();
        // A drop of more than 0.5 since the previous frame counts as a fight; smaller changes and
        // healing do not.
        if (health < _lastHealth - 0.5f) _lastFight = Time.time;
        _lastHealth = health;
    }
}
}
