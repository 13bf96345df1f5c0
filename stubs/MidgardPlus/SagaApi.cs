// Stand-in for the MidgardPlus main mod's SagaApi (the main mod is not available here): the Saga
// Book's deeds, bounties and replayed bosses, turned on in midgardplus.cfg, counted per character
// and raised as events when the book records them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Api
{
    /// <summary>What the Saga Book knows of a character's deeds, bounties and bosses.</summary>
    public static class SagaApi
    {
        /// <summary>The game's boss keys, from the first boss to the last.</summary>
        public static readonly string[] Bosses =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader"
        };

        /// <summary>A bounty was done: its id and tier.</summary>
        public static event Action<string, int> BountyDone;

        /// <summary>A boss was felled again in a replay: its key.</summary>
        public static event Action<string> ReplayBossFelled;

        private static readonly HashSet<string> Replayed = new HashSet<string>();

        public static bool BookOn { get { return Switch("Saga book", false, "The Saga Book records deeds, bounties and replayed bosses."); } }

        public static bool DeedsOn { get { return Switch("Deeds", true, "While the Saga Book is on, it counts deeds."); } }

        public static bool BountiesOn { get { return Switch("Bounties", true, "While the Saga Book is on, it counts bounties."); } }

        /// <summary>Deeds the character has earned.</summary>
        public static int DeedsEarned(Player player)
        {
            return Count(player, "midgardplus_deeds");
        }

        /// <summary>Bounties the character has done.</summary>
        public static int BountiesDone(Player player)
        {
            return Count(player, "midgardplus_bounties");
        }

        /// <summary>The key of the last boss felled in this world, by its global key or a replay; "" for none.</summary>
        public static string HighestBossFelled()
        {
            for (int i = Bosses.Length - 1; i >= 0; i--)
            {
                if (Replayed.Contains(Bosses[i]) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Bosses[i])))
                {
                    return Bosses[i];
                }
            }
            return "";
        }

        /// <summary>Records a deed earned by the character.</summary>
        public static void EarnDeed(Player player, int deeds = 1)
        {
            Add(player, "midgardplus_deeds", deeds);
        }

        /// <summary>Records a bounty done by the character and tells the listeners.</summary>
        public static void DoBounty(Player player, string id, int tier)
        {
            Add(player, "midgardplus_bounties", 1);
            BountyDone?.Invoke(id, tier);
        }

        /// <summary>Records a boss felled again in a replay and tells the listeners.</summary>
        public static void FellReplayBoss(string bossKey)
        {
            Replayed.Add(bossKey);
            ReplayBossFelled?.Invoke(bossKey);
        }

        private static bool Switch(string key, bool fallback, string about)
        {
            return MidgardConfig.Entry("Saga Book", key, fallback, about).Value;
        }

        private static int Count(Player player, string key)
        {
            return int.TryParse(PlayerDataApi.Get(player, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
        }

        private static void Add(Player player, string key, int more)
        {
            PlayerDataApi.Set(player, key, (Count(player, key) + more).ToString(CultureInfo.InvariantCulture));
        }
    }
}
