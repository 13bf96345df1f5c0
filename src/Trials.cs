/*
 * Builds a fixed-length integer proof of the local player's standing and judges oath thresholds on
 * that array alone, so a proof taken here can be judged anywhere. The trial mode setting picks
 * None, Simple or full. Simple, or a disabled saga book, swaps deeds for lifetime kills, bounties
 * for trophy count and boss replays for boss trophies. A per-frame watch tracks nearby living
 * bosses and deaths, and the replay event uses it to grant boss trials. Lines turns a proof into
 * rows of met or unmet thresholds for display.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // The trials the three oaths lean on: boss fights, deeds,
    // bounties, trophies and megin.

    public static class Trials
    {
        public const string Boss1 = "boss_1";
        public const string Boss2 = "boss_2";
        public const string Boss3 = "boss_3";
        public const string Deeds1 = "deeds_1";
        public const string Hunt1 = "bounty_1";

        /// <summary>
        /// Slot indices into the proof array. ProofLength must stay above the highest index, 9, and
        /// Passed rejects any shorter array.
        /// </summary>
        public const int ProofLength = 10;
        public const int ProofMode = 0;
        public const int ProofDeedsSimple = 1;
        public const int ProofDeeds = 2;
        public const int ProofHuntSimple = 3;
        public const int ProofHunt = 4;
        public const int ProofBossSimple = 5;
        public const int ProofBoss1 = 6;
        public const int ProofBoss2 = 7;
        public const int ProofMegin = 8;
        public const int ProofBoss3 = 9;

        public const int RingDeeds = 5;
        public const int RingKills = 50;
        public const int RingBounties = 3;
        public const int RingTrophies = 3;

        public const int DrengrMegin = 45;
        public const int DrengrDeeds = 25;
        public const int DrengrKills = 400;
        public const int DrengrBounties = 15;
        public const int DrengrTrophies = 12;
        public const int DrengrBossTier = 3;

        public const int MeistariMegin = 100;
        public const int MeistariDeeds = 50;
        public const int MeistariKills = 1500;
        public const int MeistariBossTier = 5;

        /// <summary>
        /// Minimum replay-boss tiers, compared against Tier results in OnReplayBoss.
        /// </summary>
        public const int ReplaySwamp = 2;
        public const int ReplayLate = 6;

        private static bool _hooked;
        private static bool _inFight;
        /// <summary>
        /// Set when the player is dead during a tracked fight. It voids the next replay grant.
        /// </summary>
        private static bool _diedInFight;
        private static float _fightSeen;
        private static float _next;

        public static bool InFight => _inFight;
        /// <summary>
        /// True only for the exact string "None". An unbound setting counts as neither None nor
        /// Simple.
        /// </summary>
        public static bool None => LodgeSettings.TrialMode != null && LodgeSettings.TrialMode.Value == "None";

        // Re-judged on every read, so a changed config takes effect on
        // the next oath.

        public static bool DeedsSimple => Simple || !SagaApi.BookOn || !SagaApi.DeedsOn;
        public static bool HuntSimple => Simple || !SagaApi.BookOn || !SagaApi.BountiesOn;
        public static bool BossSimple => Simple || !SagaApi.BookOn;
        private static bool Simple => LodgeSettings.TrialMode != null && LodgeSettings.TrialMode.Value == "Simple";

        public static int[] Proof(Player player)
        {
            int[] proof = new int[ProofLength];
            if (player == null)
            {
                return proof;
            }
            LodgeState state = Lodge.State(player);
            // 0 in None mode, 1 otherwise. Passed and Lines read this slot first.
            proof[ProofMode] = None ? 0 : 1;
            proof[ProofDeedsSimple] = DeedsSimple ? 1 : 0;
            proof[ProofDeeds] = DeedsSimple ? Kills() : SagaApi.DeedsEarned(player);
            proof[ProofHuntSimple] = HuntSimple ? 1 : 0;
            proof[ProofHunt] = HuntSimple ? TrophyCount(player) : SagaApi.BountiesDone(player);
            proof[ProofBossSimple] = BossSimple ? 1 : 0;
            // The trophy tier is computed only in boss-simple mode. A player whose highest boss
            // trophy is TrophyBonemass gets tier 2: Boss1 1, Boss2 0 (needs 3), Boss3 0.
            int tier = BossSimple ? TrophyTier(player) : -1;
            proof[ProofBoss1] = BossSimple ? tier >= 0 ? 1 : 0 : state.trials.Contains(Boss1) ? 1 : 0;
            proof[ProofBoss2] = BossSimple ? tier >= 3 ? 1 : 0 : state.trials.Contains(Boss2) ? 1 : 0;
            proof[ProofBoss3] = BossSimple ? tier >= 5 ? 1 : 0 : state.trials.Contains(Boss3) ? 1 : 0;
            // Megin level is recorded in every mode. The rank oaths still check it in None mode.
            proof[ProofMegin] = Lodge.MeginLevel(player);
            return proof;
        }

        // The oaths, judged on the proof alone. The first failed
        // trial gives the reason.

        public static bool Passed(string kind, int[] proof, out string reason)
        {
            reason = "";
            if (proof == null || proof.Length < ProofLength)
            {
                // A null or short proof fails with "trial" for every kind.
                reason = "trial";
                return false;
            }
            bool deedsSimple = proof[ProofDeedsSimple] != 0;
            bool huntSimple = proof[ProofHuntSimple] != 0;
            switch (kind)
            {
                case "ring":
                    // In None mode the ring passes unchecked. Drengr and meistari still check
                    // megin first, so "level" is reported before "trial".
                    if (proof[ProofMode] == 0)
                    {
                        return true;
                    }
                    // In simple deeds mode 50 kills are needed, in full mode 5 deeds. With 49
                    // kills, this fails with "trial".
                    if (proof[ProofDeeds] < (deedsSimple ? RingKills : RingDeeds) ||
                        proof[ProofHunt] < (huntSimple ? RingTrophies : RingBounties) ||
                        proof[ProofBoss1] == 0)
                    {
                        reason = "trial";
                        return false;
                    }
                    return true;
                case "drengr":
                    if (proof[ProofMegin] < DrengrMegin) { reason = "level"; return false; }
                    if (proof[ProofMode] == 0) { return true; }
                    if (proof[ProofDeeds] < (deedsSimple ? DrengrKills : DrengrDeeds) ||
                        proof[ProofHunt] < (huntSimple ? DrengrTrophies : DrengrBounties) ||
                        proof[ProofBoss2] == 0)
                    {
                        reason = "trial";
                        return false;
                    }
                    return true;
                case "meistari":
                    if (proof[ProofMegin] < MeistariMegin) { reason = "level"; return false; }
                    if (proof[ProofMode] == 0) { return true; }
                    // Meistari has no hunt threshold.
                    if (proof[ProofDeeds] < (deedsSimple ? MeistariKills : MeistariDeeds) ||
                        proof[ProofBoss3] == 0)
                    {
                        reason = "trial";
                        return false;
                    }
                    return true;
                default:
                    // Unknown kinds pass.
                    return true;
            }
        }

        // One line per threshold for the panel and the gate, as the
        // current proof stands.

        public static List<KeyValuePair<string, bool>> Lines(Player player, string kind)
        {
            List<KeyValuePair<string, bool>> lines = new List<KeyValuePair<string, bool>>();
            int[] proof = Proof(player);
            // In None mode the ring shows one line stating that no trial is needed.
            if (proof[ProofMode] == 0 && kind == "ring")
            {
                lines.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_trial_none"), true));
                return lines;
            }
            bool deedsSimple = proof[ProofDeedsSimple] != 0;
            bool huntSimple = proof[ProofHuntSimple] != 0;
            bool swap = proof[ProofBossSimple] != 0;
            // Any kind other than ring or drengr is treated as meistari here, for deeds and for
            // the boss slot. A hunt need of 0 drops the hunt line.
            int needDeeds = kind == "ring"
                ? deedsSimple ? RingKills : RingDeeds
                : kind == "drengr"
                    ? deedsSimple ? DrengrKills : DrengrDeeds
                    : deedsSimple ? MeistariKills : MeistariDeeds;
            int needHunt = kind == "ring"
                ? huntSimple ? RingTrophies : RingBounties
                : kind == "drengr"
                    ? huntSimple ? DrengrTrophies : DrengrBounties
                    : 0;
            int needMegin = kind == "drengr" ? DrengrMegin : kind == "meistari" ? MeistariMegin : 0;
            if (needMegin > 0)
            {
                lines.Add(new KeyValuePair<string, bool>(TextApi.T("lodgew_trial_megin", proof[ProofMegin], needMegin), proof[ProofMegin] >= needMegin));
            }
            // In None mode only the megin line, if any, is shown.
            if (proof[ProofMode] == 0)
            {
                return lines;
            }
            // The shown count is capped at the need, so 73 kills against 50 reads 50 of 50.
            lines.Add(new KeyValuePair<string, bool>(TextApi.T(deedsSimple ? "lodgew_trial_kills" : "lodgew_trial_deeds",
                Mathf.Min(proof[ProofDeeds], needDeeds), needDeeds), proof[ProofDeeds] >= needDeeds));
            if (needHunt > 0)
            {
                lines.Add(new KeyValuePair<string, bool>(TextApi.T(huntSimple ? "lodgew_trial_trophies" : "lodgew_trial_bounties",
                    Mathf.Min(proof[ProofHunt], needHunt), needHunt), proof[ProofHunt] >= needHunt));
            }
            int bossSlot = kind == "ring" ? ProofBoss1 : kind == "drengr" ? ProofBoss2 : ProofBoss3;
            string line = (swap ? "lodgew_trial_boss_trophy_" : "lodgew_trial_boss_replay_") +
                (kind == "ring" ? "1" : kind == "drengr" ? "2" : "3");
            lines.Add(new KeyValuePair<string, bool>(TextApi.T(line), proof[bossSlot] != 0));
            return lines;
        }

        // Where a boss key stands on the seven tiers the trials are
        // measured in; -1 for a key this module does not know.

        public static int Tier(string bossKey)
        {
            if (string.IsNullOrEmpty(bossKey))
            {
                return -1;
            }
            string key = bossKey.ToLowerInvariant();
            // Scans from the top tier down, so a key matching words from several tiers gets the
            // highest one. "DragonQueen" matches "queen" at tier 5 before "dragon" at 3. Matching
            // is by substring on the lowercased key.
            for (int i = BossWords.Length - 1; i >= 0; i--)
            {
                foreach (string word in BossWords[i])
                {
                    if (key.Contains(word))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        // The fight watch: a living boss within reach, and the fight
        // held for twenty seconds after it leaves. Dying in the fight
        // voids the replay that ends it.

        internal static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;
            SagaApi.ReplayBossFelled += OnReplayBoss;
            Plugin.Frame += Watch;
        }

        /// <summary>
        /// Clears the fight watch, so a fight from one world never carries into the next.
        /// </summary>
        internal static void Reset()
        {
            _inFight = false;
            _diedInFight = false;
            _fightSeen = 0f;
            _next = 0f;
        }

        private static void Watch(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On)
            {
                return;
            }
            // Death is checked every frame, ahead of the one-second throttle, so a brief death
            // during a fight is not missed.
            if (_inFight && player.IsDead())
            {
                _diedInFight = true;
            }
            if (Time.time < _next)
            {
                return;
            }
            // Bosses are scanned at most once per second of scaled time.
            _next = Time.time + 1f;
            bool near = false;
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character != null && character.IsBoss() && !character.IsDead() &&
                    Vector3.Distance(character.transform.position, player.transform.position) < 90f)
                {
                    near = true;
                    break;
                }
            }
            if (near)
            {
                if (!_inFight)
                {
                    _inFight = true;
                    // Entering a fight while already dead counts as dying in it.
                    _diedInFight = player.IsDead();
                }
                _fightSeen = Time.time;
            }
            else if (_inFight && Time.time - _fightSeen > 20f)
            {
                _inFight = false;
            }
        }

        private static void OnReplayBoss(string bossKey)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On || string.IsNullOrEmpty(bossKey))
            {
                return;
            }
            // Dying in the fight, or being dead when the boss falls, grants nothing and clears
            // both flags.
            if (_diedInFight || player.IsDead())
            {
                _inFight = false;
                _diedInFight = false;
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_trial_boss_died"));
                return;
            }
            _inFight = false;
            int tier = Tier(bossKey);
            int best = Tier(SagaApi.HighestBossFelled());
            LodgeState state = Lodge.State(player);
            bool granted = false;
            // Any replay boss grants Boss1, even one whose key Tier does not know (-1).
            granted |= Pass(state, Boss1);
            // && binds tighter than ||. Tier 6 or higher always qualifies, and tier 2 or higher
            // does once the highest felled boss is at tier 3 or above. A tier-2 replay with best 3
            // gives Boss2, but Boss3 needs best 5.
            if (tier >= ReplayLate || tier >= ReplaySwamp && best >= DrengrBossTier)
            {
                granted |= Pass(state, Boss2);
            }
            if (tier >= ReplayLate || tier >= ReplaySwamp && best >= MeistariBossTier)
            {
                granted |= Pass(state, Boss3);
            }
            // Saves only when a new trial was added.
            if (granted)
            {
                Lodge.SaveState(player);
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_trial_boss_done"));
            }
        }

        private static bool Pass(LodgeState state, string id)
        {
            if (state.trials.Contains(id))
            {
                return false;
            }
            state.trials.Add(id);
            return true;
        }

        // The profile's lifetime total of enemy kills.

        private static int Kills()
        {
            try
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                if (profile == null)
                {
                    return 0;
                }
                float total = 0f;
                // Sums the enemy kills from every stats entry on the profile and rounds the total.
                // A missing game, a missing profile or any exception gives 0.
                foreach (PlayerProfile.PlayerStats stats in profile.m_playerStats)
                {
                    if (stats != null && stats.m_stats.TryGetValue(PlayerStatType.EnemyKills, out float given))
                    {
                        total += given;
                    }
                }
                return Mathf.RoundToInt(total);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private static int TrophyCount(Player player)
        {
            return player.GetTrophies().Count;
        }

        private static int TrophyTier(Player player)
        {
            List<string> trophies = player.GetTrophies();
            // Gives the index of the highest boss trophy held, or -1 when the player has none.
            for (int i = BossTrophies.Length - 1; i >= 0; i--)
            {
                if (trophies.Contains(BossTrophies[i]))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The index is the tier, 0..6. Tier reads it from the highest index down.
        /// </summary>
        private static readonly string[][] BossWords =
        {
            new[] { "eikthyr", "mosskin" },
            new[] { "gdking", "gd_king", "elder" },
            new[] { "bonemass", "vordr", "gravejarl" },
            new[] { "dragon", "moder" },
            new[] { "goblinking", "yagluth" },
            new[] { "queen" },
            new[] { "fader", "redone" }
        };

        /// <summary>
        /// The index lines up with the BossWords tiers, so the thresholds 3 and 5 in Proof mean the
        /// same tiers in both modes.
        /// </summary>
        private static readonly string[] BossTrophies =
        {
            "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen",
            "TrophyGoblinKing", "TrophySeekerQueen", "TrophyFader"
        };
    }
}
