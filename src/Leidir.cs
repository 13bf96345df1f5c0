/*
 * Lets the local player choose a Megin path, take its perks and raise its stats, with each request
 * checked locally and then sent to the server. Check runs the PathRules checks on a JSON copy of
 * the state. Ask sends the request and marks the client busy, and OnPathed clears that mark,
 * refreshes the menu and reports the result. Live gates the read-side helpers Pool, Regen and
 * Tune, which fall back to neutral values when no path is in force. Hook applies the Harmony
 * patches in LeidStats once.
 */
using System;
using System.Globalization;
using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
// ---- Paths of Megin -------------------------------------------------------

// A path a character chooses at its rank, its perks and its stat steps,
// each asked of the server.
public static class Leidir
{
    /// <summary>
    /// Moment sets flag 1 below half health and flag 2 at 90% or more of the Megin maximum.
    /// </summary>
    private const float WoundedShare = 0.5f;
    private const float FullShare = 0.9f;

    private static bool _hooked;
    /// <summary>
    /// Measured in unscaled time, so pausing or slowed time does not stretch the busy window.
    /// </summary>
    private static float _busyUntil;
    private static Harmony _harmony;

    public static bool On
    {
        get { return Lodge.On && LodgeSettings.PathsOn != null && LodgeSettings.PathsOn.Value; }
    }

    internal static bool Busy { get { return Time.unscaledTime < _busyUntil; } }

    public static int CoinBase
    {
        get { return LodgeSettings.PathCoin == null ? 300 : Mathf.Clamp(LodgeSettings.PathCoin.Value, 0, 5000); }
    }

    public static int Burn
    {
        // The points lost on a path change, passed to PathRules.Choose. Ranges 0–6, or 3 without a
        // setting.
        get { return LodgeSettings.PathBurn == null ? 3 : Mathf.Clamp(LodgeSettings.PathBurn.Value, 0, 6); }
    }

    // Real days, except on a host that plays its own world: there a day
    // is counted in game days.
    public static double WaitSeconds()
    {
        // Same rule as the Hamskipti wait, with 0–30 days and 3 by default.
        int days = LodgeSettings.PathWait != null ? Mathf.Clamp(LodgeSettings.PathWait.Value, 0, 30) : 3;
        bool localHost = ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated();
        if (!localHost) return days * 86400d;
        double dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d;
        return days * 2.857142857142857 * dayLength;
    }

    // The local player's state, when a path of theirs is in force.
    internal static LodgeState Live(Player player)
    {
        if (!On || player == null || player != Player.m_localPlayer) return null;
        LodgeState state = Lodge.State(player);
        // Below the path rank, or with a path id that Growth does not know, no path applies.
        if (state.rank < Growth.PathRank || Growth.Path(state.path) == null) return null;
        return state;
    }

    // Flags of the moment: 1 wounded, 2 Megin nearly full, 4 night.
    internal static int Moment(Player player)
    {
        // Flags combine: a player at 40% health at night gives 1 | 4 = 5. A zero maximum leaves
        // its flag unset.
        if (player == null) return 0;
        int flags = 0;
        float maxHealth = player.GetMaxHealth();
        if (maxHealth > 0f && player.GetHealth() < maxHealth * WoundedShare) flags |= 1;
        float meginMax = Lodge.MeginMax(player);
        if (meginMax > 0f && Lodge.Megin >= meginMax * FullShare) flags |= 2;
        if (EnvMan.instance != null && EnvMan.IsNight()) flags |= 4;
        return flags;
    }

    internal static float Pool(Player player)
    {
        LodgeState state = Live(player);
        // With no path in force there is no extra pool, the regen factor is 1, and the stance is
        // returned unchanged.
        return state != null ? PathRules.Stat(state, "megin") : 0f;
    }

    internal static float Regen(Player player)
    {
        LodgeState state = Live(player);
        return state != null ? PathRules.RegenFactor(state, Moment(player)) : 1f;
    }

    internal static StanceInfo Tune(StanceInfo stance)
    {
        LodgeState state = Live(Player.m_localPlayer);
        return state != null ? PathRules.Tune(stance, state) : stance;
    }

    internal static int Contracts()
    {
        if (!QuestSettings.On || !QuestNet.Ready || QuestNet.View == null) return 0;
        // Completed contracts, never negative, and 0 while quests are off or not yet synced.
        return Math.Max(0, QuestNet.View.done);
    }

    // The reason a request would be refused, checked on a copy of the state.
    internal static string Check(Player player, string op, string arg, out int fee)
    {
        fee = 0;
        if (player == null || !On) return "off";
        if (!LodgeNet.Ready) return "unready";
        // The JSON round trip yields a separate state, so anything Sift and the rule calls change
        // lands on the copy, not the live state.
        LodgeState copy = Lodge.Parse(Wire.ToJson(Lodge.State(player)));
        int level = LodgeNet.Level(player);
        int contracts = Contracts();
        PathRules.Sift(copy, level, contracts);
        // An empty result means the request is allowed, and choose also reports the fee it would
        // charge. An unknown op is refused as "path".
        switch (op)
        {
            case "choose":
                return PathRules.Choose(copy, arg, LodgeNet.Coins(player), DateTime.UtcNow.Ticks, CoinBase, WaitSeconds(), Burn, out fee);
            case "perk":
                return PathRules.Take(copy, arg, level, contracts);
            case "stat":
                return PathRules.Raise(copy, arg, level, contracts);
            default:
                return "path";
        }
    }

    internal static void Ask(string op, string arg)
    {
        Player player = Player.m_localPlayer;
        // A request still waiting on the server blocks new ones.
        if (player == null || Busy) return;
        int fee;
        string reason = Check(player, op, arg, out fee);
        if (reason.Length > 0)
        {
            player.Message(MessageHud.MessageType.Center, Reason(reason));
            return;
        }
        // The busy mark lasts 8 s unless OnPathed clears it first, so a reply that never arrives
        // does not lock requests for good.
        _busyUntil = Time.unscaledTime + 8f;
        LodgeNet.SendPath(op, arg);
    }

    internal static void Hook()
    {
        if (_hooked) return;
        _hooked = true;
        LodgeNet.Pathed += OnPathed;
        // A failed patch is only logged, and the path requests themselves still work.
        try
        {
            _harmony = new Harmony("midgardplus.lodge.paths");
            _harmony.PatchAll(typeof(LeidStats));
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("The steps of the Megin paths cannot reach health, stamina, eitr, carry weight or weapon damage in this game build: " + ex.Message);
        }
    }

    internal static void Reset()
    {
        _busyUntil = 0f;
    }

    private static void OnPathed(string op, string arg, bool ok, string reason, int fee)
    {
        _busyUntil = 0f;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // The menu refreshes before the outcome is shown, on failure as well.
        TalkMenu.RefreshPaths();
        if (!ok)
        {
            player.Message(MessageHud.MessageType.Center, Reason(reason));
            return;
        }
        LodgeState state = Lodge.State(player);
        if (op == "choose")
        {
            player.Message(MessageHud.MessageType.Center, fee > 0
                ? TextApi.T("lodge_path_changed", PathName(arg), fee)
                : TextApi.T("lodge_path_chosen", PathName(arg)));
            Plugin.Log.LogInfo("Megin path: now " + arg + ", change " + state.pathChanges + ", " + fee + " coin paid, " + state.burned + " point(s) lost in all.");
        }
        else if (op == "perk")
        {
            player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_path_perk_taken", PerkName(arg)));
        }
        else if (op == "stat")
        {
            player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_path_stat_raised", StatName(arg), PathRules.StatRank(state.stats, arg)));
        }
    }

    public static string Reason(string code)
    {
        switch (code ?? "")
        {
            case "wait":
            {
                Player player = Player.m_localPlayer;
                // The wait is shown as at least 60 s, so a wait that has just run out still reads
                // as one minute.
                double left = player != null ? PathRules.WaitLeft(Lodge.State(player), DateTime.UtcNow.Ticks, WaitSeconds()) : 0d;
                return TextApi.T("lodge_path_reason_wait", Hamskipti.WaitText(Math.Max(60d, left)));
            }
            case "rank":
            case "coin":
            case "path":
            case "stat":
            case "same":
            case "off":
            case "top":
            case "order":
            case "known":
            case "points":
                // Each listed code has its own text and is given the name of the path rank,
                // clamped to ranks 0–4. Any other code reads as unready.
                return TextApi.T("lodge_path_reason_" + code, Progression.RankName((Rank)Mathf.Clamp(Growth.PathRank, 0, 4)));
            default:
                return TextApi.T("lodge_path_reason_unready");
        }
    }

    public static string PathName(string id)
    {
        return Glossary.Path(id);
    }

    public static string PerkName(string id)
    {
        return Glossary.Named("lodge_perk_" + id + "_name");
    }

    public static string StatName(string kind)
    {
        return TextApi.T("lodge_pstat_" + kind);
    }

    // A stat line's gain over the given ranks; factors are shown in percent.
    public static string StatStep(StatLine line, int ranks)
    {
        // Negative ranks count as 0. Factor lines show in percent: 0.05 per rank over 3 ranks
        // gives 0.15, shown as 15. Other lines round the plain sum, so 5 per rank over 2 ranks
        // gives 10.
        if (line == null) return "";
        float total = line.per * Mathf.Max(0, ranks);
        bool percent = line.id == "regen" || line.id == "melee" || line.id == "ranged" || line.id == "elemental";
        string shown = percent
            ? Mathf.RoundToInt(total * 100f).ToString(CultureInfo.InvariantCulture)
            : Mathf.RoundToInt(total).ToString(CultureInfo.InvariantCulture);
        return TextApi.T("lodge_pstat_" + line.id + "_step", shown);
    }
}
}
