using HarmonyLib;
using System.Collections.Generic;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// What an oath power does to the local player when it lands.
    ///
    /// A hit is scaled and held under the cap where the struck player's own game applies it, and a
    /// string of hits from one attacker is held under the cap together. Push and stagger are cut
    /// down by the control setting, and after a hit that counts as control the player cannot be
    /// held again for a while.
    /// </summary>
    [HarmonyPatch]
    internal static class VictimGuard
    {
        private struct Burst
        {
            internal float Start;
            internal float Taken;
        }

        /// <summary>
        /// Keyed by attacker, so each attacker's blows form their own burst against the local
        /// player.
        /// </summary>
        private static readonly Dictionary<ZDOID, Burst> Bursts = new Dictionary<ZDOID, Burst>();

        private static float _immuneUntil;

        internal static bool Immune => PvpMaths.Immune(Time.time, _immuneUntil);

        /// <summary>Whether the struck player is inside a ward they may use, for the setting to spare.</summary>
        internal static bool InOwnWard(Player player)
        {
            if (player == null) return false;
            Vector3 at = player.transform.position;
            return PrivateArea.InsideFactionArea(at, Character.Faction.Players)
                && PrivateArea.CheckAccess(at, 0f, false, false);
        }

        /// <summary>
        /// Whether a bind, slow, pull or stagger from a power may be asked of this player at all
        /// right now.
        /// </summary>
        internal static bool ControlAllowed(Player victim) =>
            victim != null && Lodge.On && PvpSettings.Harm
            && victim.IsPVPEnabled() && !Immune
            && (!PvpSettings.Spare || !InOwnWard(victim));

        /// <summary>
        /// Never shortens an immunity already running; a longer hold ends immunity 6 seconds after
        /// it does.
        /// </summary>
        internal static void Held(float seconds) =>
            _immuneUntil = Mathf.Max(_immuneUntil, Time.time + Mathf.Max(0f, seconds) + PvpMaths.ImmuneSeconds);

        internal static void Forget()
        {
            _immuneUntil = 0f;
            Bursts.Clear();
        }

        /// <summary>
        /// Runs before a character takes a hit: spares tamed and player-faction creatures from a
        /// power's hits, and scales a power's hit on the local player.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.High)]
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static bool Incoming(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null) return true;

            var tagged = Blows.Tagged(hit);
            var player = Player.m_localPlayer;

            if (__instance != player)
            {
                // Other characters take tagged hits unless StructureGuard spares them; returning
                // false skips the whole hit.
                return !tagged || !StructureGuard.Spared(__instance, hit);
            }

            // Stances sees every hit on the local player, power or not, before anything here
            // changes it.
            Stances.Incoming(player, hit);
            if (!tagged)
            {
                if (hit.GetTotalDamage() > 0f) Chant.Hit(player);
                return true;
            }

            var attacker = hit.GetAttacker();
            // Power hits from creatures or oneself are left to the game unchanged.
            if (attacker == null || attacker == player || !attacker.IsPlayer()) return true;

            var hunter = !PowerApi.CanHit(attacker, player, true);
            var ward = InOwnWard(player);
            var harm = PvpMaths.MayHarm(
                Lodge.On && PvpSettings.Harm,
                false,
                attacker.IsPVPEnabled(),
                player.IsPVPEnabled(),
                hunter,
                PvpSettings.Spare,
                ward);
            // A hit that may not harm is dropped whole, push and stagger included.
            if (!harm) return false;

            var total = hit.GetTotalDamage();
            var factor = PvpMaths.HitFactor(total, player.GetMaxHealth(), PvpSettings.Scale, PvpSettings.Cap);
            if (total > 0f)
            {
                var who = attacker.GetZDOID();
                // A burst restarts after its window passes, or if the clock went backwards.
                if (!Bursts.TryGetValue(who, out var burst) || Time.time - burst.Start > Growth.BurstWindow
                    || Time.time < burst.Start)
                {
                    burst = new Burst { Start = Time.time };
                }

                var left = PvpMaths.BurstLeft(burst.Taken, player.GetMaxHealth(), PvpSettings.Cap, Growth.BurstFactor);
                var held = Mathf.Min(total * factor, left);
                // Factor is rebuilt so the one ApplyModifier call gives exactly held damage.
                factor = held / total;
                burst.Taken += held;

                // Clearing everything past 32 attackers keeps the table small, at the price of
                // resetting all bursts.
                if (Bursts.Count > 32) Bursts.Clear();
                Bursts[who] = burst;

                // A spent burst zeroes total so the hit can be dropped below unless it still
                // pushes.
                if (held <= 0f) total = 0f;
            }

            hit.ApplyModifier(factor);

            // Control is judged on the hit before it is cut, so a hit cut below the floors still
            // starts immunity.
            var control = PvpMaths.IsControl(hit.m_pushForce, hit.m_staggerMultiplier);
            if (Immune || ward)
            {
                // While immune or in a ward push goes to at most zero and stagger to at most 1, so
                // the hit cannot hold.
                hit.m_pushForce = Mathf.Min(hit.m_pushForce, 0f);
                hit.m_staggerMultiplier = Mathf.Min(hit.m_staggerMultiplier, 1f);
            }
            else
            {
                hit.m_pushForce = PvpMaths.ControlPush(hit.m_pushForce, PvpSettings.Control);
                if (hit.m_staggerMultiplier > 1f)
                {
                    // Stagger of 1 or below is left as it is, and a cut stagger never drops below
                    // 1.
                    hit.m_staggerMultiplier = Mathf.Max(1f, PvpMaths.ControlStagger(hit.m_staggerMultiplier, PvpSettings.Control));
                }

                if (control) Held(0f);
            }

            // A hit with no damage left and no push is dropped so it shows no reaction.
            if (total <= 0f && hit.m_pushForce <= 0f) return false;
            if (total > 0f) Chant.Hit(player);
            return true;
        }
    }
}
