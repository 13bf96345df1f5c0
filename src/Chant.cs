using HarmonyLib;
using System.Linq;
using UnityEngine;
using MidgardPlus.Api;

namespace MidgardPlus.Lodge
{
    // The spoken powers spend a short breath before they strike. The chant is announced and watched, and a touch
    // interrupts it, fizzling the cast and spending part of the Megin.
    internal static class Chant
    {
        /// <summary>
        /// Only one chant is held at a time, and Begin replaces any chant already running.
        /// </summary>
        private static Live _live;
        private static float _until;

        internal static bool Busy => _live != null;

        internal static void Begin(Player player, Live live)
        {
            _live = live;
            // Measured in game time, so the two seconds end against Time.time in Tick.
            _until = Time.time + 2f;
            Caster.Say(player, TextApi.T("lodge_cast_chant", Caster.NameOf(live.Def)));
            Looks.Play(CastSettings.ChantSound != null && CastSettings.ChantSound.Value ? "chant_loud" : "chant", live.Def.element, player.transform.position, player.transform.forward, false);
            // while the chant holds the caster gathers inward; everyone sees it rising into the strike itself
            PowerFx.Gather(player, MeginFx.Tone(live.Own), 2f);
            // Mathf.Max(1.05f, 2f) is always 2, so this sends forward scaled by 2.
            LodgeNet.SendLook("fx.gather", live.Def.element, player.transform.position, player.transform.forward * Mathf.Max(1.05f, 2f));
        }

        // The chant played out in full: the power looses.
        internal static void Tick(Player player)
        {
            if (_live == null) return;
            // Ending the chant here charges no Megin and starts no cooldown.
            if (player == null || player.IsDead() || !Lodge.On) { _live = null; return; }   // called off, not interrupted
            if (Time.time < _until) return;
            Live live = _live;
            // Cleared before Loose, so a later Tick cannot loose the same power again.
            _live = null;
            Caster.Loose(player, live, true);
        }

        // A touch broke the chant: the power fizzles and part of the Megin is lost.
        internal static void Hit(Player player)
        {
            if (_live == null || player == null) return;
            Live live = _live;
            _live = null;
            // Capped at the Megin held: a loss of 25 with 10 Megin left spends 10.
            float loss = Mathf.Min(Lodge.Megin, OathRules.ChantLoss(live.Cost));
            if (loss > 0f) Lodge.SpendMegin(loss);
            // Even a broken chant puts the slot on a two second cooldown.
            Cooldowns.Start(player, live.Slot, 2f);
            Caster.Say(player, TextApi.T("lodge_cast_chant_broken", Mathf.RoundToInt(loss)));
        }

        internal static void Forget()
        {
            _live = null;
        }
    }
}
