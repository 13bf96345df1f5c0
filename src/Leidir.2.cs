using System;
using System.Globalization;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Megin paths of the Lodge: choosing a path, raising its stats and
    /// taking its perks. Each request is checked locally first and then sent
    /// to the server, which decides; the stats of the chosen path are applied
    /// to the local hero.
    /// </summary>
    public static class Leidir
    {
        // Health share below which the hero counts as wounded, Megin share from which it counts as full.
        private const float WoundedShare = 0.5f;
        private const float FullShare = 0.9f;

        private static bool _hooked;
        private static float _busyUntil;
        private static Harmony _harmony;

        public static bool On
        {
            get { return Lodge.On && LodgeSettings.PathsOn != null && LodgeSettings.PathsOn.Value; }
        }

        /// <summary>
        /// Unscaled time, so the eight-second lock still runs out while the game is paused or
        /// slowed.
        /// </summary>
        internal static bool Busy { get { return Time.unscaledTime < _busyUntil; } }

        public static int CoinBase
        {
            get { return LodgeSettings.PathCoin != null ? Mathf.Clamp(LodgeSettings.PathCoin.Value, 0, 5000) : 300; }
        }

        public static int Burn
        {
            get { return LodgeSettings.PathBurn != null ? Mathf.Clamp(LodgeSettings.PathBurn.Value, 0, 6) : 3; }
        }

        // The wait between two path changes in seconds: real days, or scaled
        // by the in-game day length on a local host, the same as Hamskipti.
        public static double WaitSeconds()
        {
            int days = LodgeSettings.PathWait != null ? Mathf.Clamp(LodgeSettings.PathWait.Value, 0, 30) : 3;
            if (!(ZNet.instance != null && ZNet.instance.IsServer() && !ZNet.instance.IsDedicated()))
            {
                // The long cast keeps the product exact; the value is returned as double seconds.
                return days * (long)86400;
            }
            double day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800;
            // The same scaling as Hamskipti: with a 1800-second day, 3 days give about 15428.6
            // seconds.
            return days * 2.857142857142857 * day;
        }

        // The state of the local hero when the paths are on and a valid path
        // is chosen at the needed rank, otherwise null.
        internal static LodgeState Live(Player player)
        {
            if (!On || player == null || player != Player.m_localPlayer)
            {
                return null;
            }
            LodgeState state = Lodge.State(player);
            // A path id that Growth cannot resolve counts as no path, so no bonus is applied.
            if (state.rank < Growth.PathRank || Growth.Path(state.path) == null)
            {
                return null;
            }
            return state;
        }

        // The hero's current moment as bits: 1 wounded, 2 full of Megin, 4 night.
        internal static int Moment(Player player)
        {
            if (player == null)
            {
                return 0;
            }
            int bits = 0;
            float max = player.GetMaxHealth();
            if (max > 0 && player.GetHealth() < max * WoundedShare)
            {
                bits |= 1;
            }
            float megin = Lodge.MeginMax(player);
            // The Megin check is skipped when the pool maximum is 0 or less, so a hero without
            // Megin is never counted as full.
            if (megin > 0 && Lodge.Megin >= megin * FullShare)
            {
                bits |= 2;
            }
            if (EnvMan.instance != null && EnvMan.IsNight())
            {
                bits |= 4;
            }
            return bits;
        }

        // The extra Megin pool of the local hero's path.
        internal static float Pool(Player player)
        {
            LodgeState state = Live(player);
            return state != null ? PathRules.Stat(state, "megin") : 0;
        }

        // The Megin regeneration factor of the local hero's path, one without a path.
        internal static float Regen(Player player)
        {
            LodgeState state = Live(player);
            return state != null ? PathRules.RegenFactor(state, Moment(player)) : 1f;
        }

        // A stance tuned by the local hero's path, unchanged without one.
        internal static StanceInfo Tune(StanceInfo stance)
        {
            LodgeState state = Live(Player.m_localPlayer);
            return state != null ? PathRules.Tune(stance, state) : stance;
        }

        // The number of contracts done, zero when the quests are off or not ready.
        internal static int Contracts()
        {
            if (!QuestSettings.On || !QuestNet.Ready || QuestNet.View == null)
            {
                return 0;
            }
            return Math.Max(0, QuestNet.View.done);
        }

        // The local check of a request on a copy of the state: empty when it
        // may be sent, otherwise the reason code.
        internal static string Check(Player player, string op, string arg, out int fee)
        {
            fee = 0;
            if (player == null || !On)
            {
                return "off";
            }
            if (!LodgeNet.Ready)
            {
                return "unready";
            }
            // Goes through JSON to make a copy, so Sift and the rule checks can change the copy
            // without touching the live state.
            LodgeState state = Lodge.Parse(Wire.ToJson(Lodge.State(player)));
            int level = LodgeNet.Level(player);
            int contracts = Contracts();
            // Sift must run before the op checks so they see the state cut to the current level
            // and contracts.
            PathRules.Sift(state, level, contracts);
            switch (op)
            {
                case "choose":
                    return PathRules.Choose(state, arg, LodgeNet.Coins(player), DateTime.UtcNow.Ticks, CoinBase, WaitSeconds(), Burn, out fee);
                case "perk":
                    return PathRules.Take(state, arg, level, contracts);
                case "stat":
                    return PathRules.Raise(state, arg, level, contracts);
                default:
                    // An unknown op is refused with the "path" reason and is never sent.
                    return "path";
            }
        }

        // What the menu asks: a quick local verdict first, then the request.
        internal static void Ask(string op, string arg)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Busy)
            {
                return;
            }
            // The fee is left out here; the server reports the real fee in OnPathed.
            string wrong = Check(player, op, arg, out _);
            if (wrong.Length > 0)
            {
                player.Message(MessageHud.MessageType.Center, Reason(wrong));
                return;
            }
            // Further requests are ignored until the answer arrives or eight seconds pass;
            // OnPathed clears the lock at once.
            _busyUntil = Time.unscaledTime + 8f;
            LodgeNet.SendPath(op, arg);
        }

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            LodgeNet.Pathed += OnPathed;
            try
            {
                _harmony = new Harmony("midgardplus.lodge.paths");
                // Only the LeidStats patches are applied; if the patching fails, paths still work
                // but give no stat bonuses.
                _harmony.PatchAll(typeof(LeidStats));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("The steps of the Megin paths cannot reach health, stamina, eitr, carry weight or weapon damage in this game build: " + e.Message);
            }
        }

        internal static void Reset()
        {
            _busyUntil = 0;
        }

        private static void OnPathed(string op, string arg, bool ok, string reason, int fee)
        {
            // The lock is cleared before anything else, even with no local player, so the menu
            // never stays stuck.
            _busyUntil = 0;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            TalkMenu.RefreshPaths();
            if (!ok)
            {
                player.Message(MessageHud.MessageType.Center, Reason(reason));
                return;
            }
            LodgeState state = Lodge.State(player);
            if (op == "choose")
            {
                player.Message(MessageHud.MessageType.Center,
                    fee > 0 ? TextApi.T("lodge_path_changed", PathName(arg), fee) : TextApi.T("lodge_path_chosen", PathName(arg)));
                Plugin.Log.LogInfo("Megin path: now " + arg + ", change " + state.pathChanges + ", " + fee + " coin paid, "
                    + state.burned + " point(s) lost in all.");
                return;
            }
            if (op == "perk")
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_path_perk_taken", PerkName(arg)));
                return;
            }
            if (op == "stat")
            {
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_path_stat_raised", StatName(arg), PathRules.StatRank(state.stats, arg)));
            }
        }

        public static string Reason(string code)
        {
            string id = code ?? "";
            if (id == "wait")
            {
                // At least a minute is shown.
                Player player = Player.m_localPlayer;
                double left = player != null ? PathRules.WaitLeft(Lodge.State(player), DateTime.UtcNow.Ticks, WaitSeconds()) : 0d;
                // Falls back to a one-minute floor when the time left has already run out or no
                // player is present.
                return TextApi.T("lodge_path_reason_wait", Hamskipti.WaitText(Math.Max(60d, left)));
            }
            if (id == "rank" || id == "coin" || id == "path" || id == "stat" || id == "same" || id == "off" || id == "top"
                || id == "order" || id == "known" || id == "points")
            {
                // Every listed code gets the path rank name as its argument, whether or not its
                // text uses it; unknown codes read as unready.
                return TextApi.T("lodge_path_reason_" + id, Progression.RankName((Rank)Mathf.Clamp(Growth.PathRank, 0, 4)));
            }
            return TextApi.T("lodge_path_reason_unready");
        }

        // The display names of paths, perks and stats from their ids.
        public static string PathName(string id) { return Glossary.Path(id); }
        public static string PerkName(string id) { return Glossary.Named("lodge_perk_" + id + "_name"); }
        public static string StatName(string kind) { return TextApi.T("lodge_pstat_" + kind); }

        // One stat line in plain words for the entry screen.
        public static string StatStep(StatLine line, int ranks)
        {
            if (line == null)
            {
                return "";
            }
            float step = line.per * Math.Max(0, ranks);
            // These four stats are shares, so they are shown as percent: a per of 0.05 over 3
            // ranks reads 15. The others are whole points.
            string amount = line.id == "regen" || line.id == "melee" || line.id == "ranged" || line.id == "elemental"
                ? Mathf.RoundToInt(step * 100f).ToString(CultureInfo.InvariantCulture)
                : Mathf.RoundToInt(step).ToString(CultureInfo.InvariantCulture);
            return TextApi.T("lodge_pstat_" + line.id + "_step", amount);
        }
    }

    // The path stats applied to the local hero: health, stamina and eitr from
    // food, carry weight, and the damage of the hero's own weapon blows.
    [HarmonyPatch]
    internal static class LeidStats
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static void Vitals(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            LodgeState state = Leidir.Live(__instance);
            if (state == null)
            {
                return;
            }
            // Adds to the food totals, so the bonus shows up wherever the game reads max health,
            // stamina and eitr from food.
            hp += PathRules.Stat(state, "health");
            stamina += PathRules.Stat(state, "stamina");
            eitr += PathRules.Stat(state, "eitr");
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        private static void Carry(Player __instance, ref float __result)
        {
            LodgeState state = Leidir.Live(__instance);
            if (state != null)
            {
                __result += PathRules.Stat(state, "carry");
            }
        }

        // Blows of the local hero with a skill that the Lodge did not tag
        // itself get the melee or ranged and the elemental multipliers,
        // reduced against players by the PvP share.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        private static void Weapon(Character __instance, HitData hit)
        {
            // Blows with no skill, such as falls or environment damage, are left alone.
            if (hit == null || __instance == null || hit.m_skill == Skills.SkillType.None)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Only the local hero's own blows count; blows against the hero and blows the Lodge
            // already tagged are left alone, so multipliers do not stack twice.
            if (player == null || __instance == player || hit.m_attacker.IsNone() || hit.m_attacker != player.GetZDOID()
                || Blows.Tagged(hit))
            {
                return;
            }
            LodgeState state = Leidir.Live(player);
            if (state == null)
            {
                return;
            }
            // Against players both multipliers are scaled by the PvP share; against creatures they
            // apply in full.
            float pvp = __instance.IsPlayer() ? PvpMaths.Share(PvpSettings.PvpSynergy, 0f, 100f) : 1f;
            float melee = PathRules.Stat(state, hit.m_ranged ? "ranged" : "melee") * pvp;
            float elements = PathRules.Stat(state, "elemental") * pvp;
            // A prefix, so the multipliers act before the game applies resistances and armour.
            if (melee > 0)
            {
                hit.m_damage.m_blunt *= 1f + melee;
                hit.m_damage.m_slash *= 1f + melee;
                hit.m_damage.m_pierce *= 1f + melee;
            }
            if (elements > 0)
            {
                hit.m_damage.m_fire *= 1f + elements;
                hit.m_damage.m_frost *= 1f + elements;
                hit.m_damage.m_lightning *= 1f + elements;
                hit.m_damage.m_poison *= 1f + elements;
                hit.m_damage.m_spirit *= 1f + elements;
            }
        }
    }
}
