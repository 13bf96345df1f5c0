/*
 * Keeps, for each of the four slots, the mastery rank at the start of a use and the Megin paid,
 * sends use reports, and applies a combo's effect once a use is reported back. Cast records the
 * cast and either sends the use at once or leaves it for Struck. Used then compares ranks for the
 * rank-up message and runs any named combo. Reset and Forget return the stored ranks to -1.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // Combos. A power that strikes only counts its mastery use once it has struck.
    internal static class Combos
    {
        // power rank as of the start of THIS use, so the rank-up flare appears on the strike that crossed the threshold
        private static readonly int[] Ranks = { -1, -1, -1, -1 };
        // what was paid for the in-flight cast of each slot, so refund can return the Megin
        private static readonly float[] Paid = new float[4];

        internal static void Cast(Player player, Live live, bool struck)
        {
            // The arrays hold four slots, so any other slot is ignored.
            if (player == null || live == null || live.Slot < 0 || live.Slot >= 4) return;
            Paid[live.Slot] = live.Cost;
            // Seeded only while -1, so the rank from before this use stays until Used compares
            // against it.
            if (Ranks[live.Slot] < 0) Ranks[live.Slot] = live.Built.Mastery;
            // A power that does not strike reports true at once; a striking power that has not yet
            // hit sends false and waits for Struck.
            live.UseSent = struck || !live.Sworn.strikes;
            LodgeNet.SendUse(live.Slot, live.UseSent);
        }

        // the power has struck: send its use once
        internal static void Struck(Live live)
        {
            // Casts already marked as sent are skipped, so each cast sends true at most once.
            if (live == null || !live.Loosed || live.UseSent || live.Slot < 0 || live.Slot >= 4) return;
            live.UseSent = true;
            LodgeNet.SendUse(live.Slot, true);
        }

        internal static void Used(int slot, int uses, string combo)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Lodge.On || slot < 0 || slot >= 4) return;
            PowerDef def = Caster.Find(player, slot);
            if (def != null)
            {
                int rank = Validation.MasteryRank(Lodge.State(player), def, LodgeNet.Level(player));
                // With a stored rank of 1 and a new rank of 2, the message shows rank 2 and the
                // aura flares; a stored -1 never flares.
                if (Ranks[slot] >= 0 && rank > Ranks[slot])
                {
                    player.Message(MessageHud.MessageType.Center, TextApi.T("lodge_mastery_up", Caster.NameOf(def), TextApi.T("lodge_mastery_rank_" + rank)));
                    Aura.Flare();
                }
                // Stored even when unchanged, so the next comparison starts from the current rank.
                Ranks[slot] = rank;
            }
            // A null, empty or unknown combo name runs nothing.
            ComboInfo found = string.IsNullOrEmpty(combo) ? null : Growth.Combo(combo);
            if (found != null) Run(player, slot, found);
        }

        // A combo's effect.
        private static void Run(Player player, int slot, ComboInfo combo)
        {
            switch (combo.effect)
            {
                case "refund":
                    LodgeState refundSelf = Lodge.State(player);
                    // With 30 paid and a share of 0.5, 15 Megin returns, capped at the maximum;
                    // the share is clamped to 0 to 1.
                    refundSelf.megin = Mathf.Min(Lodge.MeginMax(player), refundSelf.megin + Paid[slot] * Mathf.Clamp01(combo.share));
                    break;
                case "quick":
                    Cooldowns.Cut(player, slot, Mathf.Clamp01(combo.share));
                    break;
                case "burst":
                    // A negative coefficient gives zero damage.
                    float might = PowerRules.Might(LodgeNet.Level(player)) * Mathf.Max(0f, combo.coef);
                    var element = Blows.ElementOf(combo.element);
                    // PVP opt-in, the same gate the caster applies for someone aiming an attack elsewhere
                    bool pvp = PvpModule.Guarded && PvpSettings.Harm && player.IsPVPEnabled();
                    CastSpec spec = new CastSpec
                    {
                        Id = "lodge.combo." + combo.id,
                        Kind = CastKind.Area, Aim = CastAim.Around,
                        Prefab = PowerFx.Calmed(PowerApi.DefaultPrefab(CastKind.Area, element)),
                        Element = element,
                        Damage = might, Radius = Mathf.Max(1f, combo.radius),
                        Scale = FxApi.Big(0.7f, 1f), Push = 10f, Stagger = 1f, Skill = Lodge.MeginSkill,
                        HitPlayers = pvp
                    };
                    PowerApi.Cast(player, spec, null, Vector3.zero);
                    break;
                default:
                    // An unknown effect returns before the effects and the message.
                    return;
            }
            CastFx.Combo(player, combo);
            Spectacle.Combo(player, combo);
            Caster.Say(player, TextApi.T("lodge_combo_done", Glossary.Combo(combo.id), TextApi.T("lodge_combo_" + combo.id + "_desc")));
        }

        internal static void Reset(int slot)
        {
            // The next Cast on this slot seeds the rank again.
            if (slot >= 0 && slot < Ranks.Length) Ranks[slot] = -1;
        }

        internal static void Forget()
        {
            for (int i = 0; i < Ranks.Length; i++) { Ranks[i] = -1; Paid[i] = 0f; }
        }
    }
}
