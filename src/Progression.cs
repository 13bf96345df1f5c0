/*
 * Judges one oath step at a time against a player's LodgeState, and reacts on the client when the
 * answer arrives. Apply sends prefixed kinds to stance learning or master naming. Plain kinds move
 * the rank one step: ring 0→1, wake 1→2, rank 2→3 and 3→4, while omen sets affinity once at rank 2
 * or above. Rank steps are gated by QuestNet when quests are on, otherwise by Trials.Passed on the
 * proof. Hook subscribes OnSworn to Oathline.Sworn, and that handler shows messages and does the
 * client-side follow-up for each kind. ProgressModule wires all of this at plugin start and tears
 * the per-world state down at world end.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // The oathbook. Steps, not whole states: a client sends the kind
    // of oath it wants, and the judgement decides. Rank climbs one
    // step at a time and affinity is set exactly once.

    public static class Progression
    {
        public const string KindRing = "ring";
        public const string KindWake = "wake";
        public const string KindOmen = "omen";
        public const string KindRank = "rank";
        public const string KindMaster = "master:";

        private static bool _hooked;

        // Judges one oath and, when every trial passes, writes the
        // change into this player's book. Returns false with a
        // reason code otherwise.

        public static bool Apply(LodgeState state, string kind, long playerId, string salt,
            int[] proof, long nowTicks, out string reason)
        {
            // Success leaves the reason empty, so callers can rely on an empty string meaning no
            // failure.
            reason = "";
            if (state == null || !Lodge.On)
            {
                reason = "off";
                return false;
            }
            if (kind != null && kind.StartsWith("stance:", StringComparison.Ordinal))
            {
                // Megin is read from the proof's megin slot, or taken as 0 when the proof is null
                // or too short.
                int megin = proof != null && proof.Length > Trials.ProofMegin ? proof[Trials.ProofMegin] : 0;
                return StanceRules.Learn(state, playerId, megin, kind.Substring("stance:".Length), out reason);
            }
            if (kind != null && kind.StartsWith(KindMaster, StringComparison.Ordinal))
            {
                int megin = proof != null && proof.Length > Trials.ProofMegin ? proof[Trials.ProofMegin] : 0;
                // Order of checks: rank 4, then megin 100, then a slot of 0..3. "master:2" sets
                // slot 2, while "master:4" or "master:x" fails with "slot". Each later success
                // overwrites the slot.
                if (state.rank < 4)
                {
                    reason = KindRank;
                    return false;
                }
                if (megin < 100)
                {
                    reason = "level";
                    return false;
                }
                if (!int.TryParse(kind.Substring(KindMaster.Length), out int slot) || slot < 0 || slot >= 4)
                {
                    reason = "slot";
                    return false;
                }
                state.master = slot;
                return true;
            }
            // A null kind lands in default and fails with "rank".
            switch (kind)
            {
                case KindRing:
                    if (state.rank != 0) { reason = KindRank; return false; }
                    // Only ring leaves the switch. Its trial check and the write to rank 1 follow
                    // below.
                    break;
                case KindWake:
                    if (state.rank == 1) { state.rank = 2; return true; }
                    reason = KindRank;
                    return false;
                case KindOmen:
                    // Requiring an empty affinity is what keeps the omen to a single draw. When
                    // the setting is unbound, the rare chance falls back to 5.
                    if (state.rank < 2 || state.aff != (int)Affinity.None) { reason = KindRank; return false; }
                    state.aff = (int)Omen.Draw(playerId, salt, LodgeSettings.RareChance != null ? LodgeSettings.RareChance.Value : 5);
                    return true;
                case KindRank:
                    if (state.rank == 2)
                    {
                        // With quests on, RankStep decides alone: a non-empty reason rejects the
                        // step, and Trials is not consulted.
                        if (QuestSettings.On)
                        {
                            reason = QuestNet.RankStep(playerId, 3, ProofMegin(proof));
                            if (reason.Length > 0)
                            {
                                return false;
                            }
                        }
                        else if (!Trials.Passed("drengr", proof, out reason))
                        {
                            return false;
                        }
                        state.rank = 3;
                        return true;
                    }
                    if (state.rank == 3)
                    {
                        if (QuestSettings.On)
                        {
                            reason = QuestNet.RankStep(playerId, 4, ProofMegin(proof));
                            if (reason.Length > 0) { return false; }
                        }
                        else if (!Trials.Passed("meistari", proof, out reason)) { return false; }
                        state.rank = 4;
                        return true;
                    }
                    reason = KindRank;
                    return false;
                default:
                    reason = KindRank;
                    return false;
            }

            if (QuestSettings.On)
            {
                // With quests on, the ring passes when trial mode is None or the quest exam is
                // already passed.
                if (!Trials.None && !QuestNet.ExamPassed(playerId))
                {
                    reason = "trial";
                    return false;
                }
            }
            else if (!Trials.Passed(KindRing, proof, out reason))
            {
                return false;
            }
            // Records the time sworn, then notes the first deeds, bounty and boss trials in the
            // book.
            state.rank = 1;
            state.swornAt = nowTicks;
            Note(state, Trials.Deeds1);
            Note(state, Trials.Hunt1);
            Note(state, Trials.Boss1);
            return true;
        }

        private static int ProofMegin(int[] proof)
        {
            // The same short-proof guard as the inline reads above, shared by both rank steps.
            return proof == null || proof.Length <= Trials.ProofMegin ? 0 : proof[Trials.ProofMegin];
        }

        public static string RankName(Rank rank)
        {
            return TextApi.T("lodgew_rank_" + ((int)rank).ToString());
        }

        public static string AffinityName(Affinity affinity)
        {
            return TextApi.T("lodgew_aff_" + Omen.Id(affinity));
        }

        public static string Reason(string code)
        {
            // An empty code shows the text for the rank reason.
            return TextApi.T("lodgew_reason_" + (string.IsNullOrEmpty(code) ? KindRank : code));
        }

        internal static void Hook()
        {
            if (_hooked)
            {
                return;
            }
            // Set before subscribing, so repeated Hook calls never add the handler twice.
            _hooked = true;
            Oathline.Sworn += OnSworn;
        }

        // The door's way in; the answer is heard by OnSworn below.

        internal static void Ask(string kind)
        {
            Oathline.Swear(kind);
        }

        private static void OnSworn(string kind, bool ok, string reason)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            if (!ok)
            {
                player.Message(MessageHud.MessageType.Center, Reason(reason));
                return;
            }
            // Reads the current state after success. The master message needs its slot.
            LodgeState state = Lodge.State(player);
            if (kind.StartsWith("stance:", StringComparison.Ordinal))
            {
                player.Message(MessageHud.MessageType.Center,
                    TextApi.T("lodge_stance_learned", TextApi.T("lodge_stance_" + kind.Substring("stance:".Length) + "_name")));
            }
            else if (kind.StartsWith(KindMaster, StringComparison.Ordinal))
            {
                // The stored slot is 0-based and shown 1-based.
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_master_named", state.master + 1));
            }
            else if (kind == KindRing)
            {
                LodgeItems.EnsureRing(player);
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_sworn_ring"));
            }
            else if (kind == KindWake)
            {
                // Waking raises the megin skill to at least 1, fills megin to its maximum and
                // saves.
                if (player.GetSkills().GetSkillLevel(Lodge.MeginSkill) < 1f)
                {
                    Lodge.SetMeginLevel(player, 1);
                }
                state.megin = Lodge.MeginMax(player);
                Lodge.SaveState(player);
                player.Message(MessageHud.MessageType.Center, TextApi.T("lodgew_sworn_wake"));
            }
            else if (kind == KindOmen)
            {
                LodgeItems.TakeTwig(player);
                // The omen answer reads the affinity now held by the player.
                MimirWell.Answer(player, Lodge.AffinityOf(player));
            }
            else if (kind == KindRank)
            {
                player.Message(MessageHud.MessageType.Center,
                    TextApi.T("lodgew_sworn_rank", RankName(Lodge.RankOf(player))));
            }
        }

        private static void Note(LodgeState state, string id)
        {
            // Keeps each trial id in the list at most once.
            if (!state.trials.Contains(id))
            {
                state.trials.Add(id);
            }
        }
    }

    internal sealed class ProgressModule : ILodgeModule
    {
        public int Order => 20;

        public void Init(BaseUnityPlugin plugin)
        {
            // Settings and MeginFlow are set up even while the Lodge is asleep. The hooks and the
            // per-frame step are added only when it is awake.
            LodgeSettings.Bind(plugin);
            MeginFlow.Register();
            if (Lodge.Asleep)
            {
                return;
            }
            Trials.Hook();
            Progression.Hook();
            Hamskipti.Hook();
            Leidir.Hook();
            MeginDeath.Hook();
            Plugin.Frame += MeginBook.Step;
        }

        public void WorldStart()
        {
            // Binding waits for a world, then runs once.
            Oathline.Bind();
        }

        public void WorldEnd()
        {
            // Closes the book and resets the quest journal first. The player, possibly null, goes
            // to Keep before Forget, and then the trial, hamskipti and leidir watches are reset.
            MeginBook.Close();
            QuestJournal.Reset();
            Lodge.Keep(Player.m_localPlayer);
            Lodge.Forget();
            Trials.Reset();
            Hamskipti.Reset();
            Leidir.Reset();
        }
    }
}
