using HarmonyLib;
using MidgardPlus.Api;
using UnityEngine;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The held spirit: one status per spell, registered under its own key with a name and tooltip
    /// from the language lines.
    ///   Surge    — incoming damage is cut to 0.85 of itself, and speed rises by the granted share;
    ///   Cloak    — noise and stealth factor drop to five percent;
    ///   Dance    — fifteen percent more speed;
    ///   Sealed   — the one that lands on creatures: no speed and no jump;
    ///   Ragnarok — a drain of a share of max health a second, floored at one health.
    /// Ember carries no rider of its own.
    /// </summary>
    internal static class SigStatus
    {
        /// <summary>
        /// These are indices into Keys, Words, Made and Hashes, whose order must match them.
        /// </summary>
        internal const int Surge = 0;
        internal const int Ember = 1;
        internal const int Cloak = 2;
        internal const int Sealed = 3;
        internal const int Dance = 4;
        internal const int Ragnarok = 5;
        /// <summary>
        /// Must equal the length of Keys and Words.
        /// </summary>
        internal const int Count = 6;

        internal const float SurgeGuard = 0.15f;            // share of incoming damage taken off
        internal const float DanceSpeed = 0.15f;            // ModifySpeed share
        internal const float CloakShare = 0.05f;            // noise and stealth both
        internal const float RagnarokDrain = 0.015f;        // share of max health a second

        /// <summary>
        /// Each key is hashed for every lookup, so renaming a key changes which status a save or a
        /// peer refers to.
        /// </summary>
        private static readonly string[] Keys = { "MPL_SigSurge", "MPL_SigEmber", "MPL_SigCloak",
            "MPL_SigSealed", "MPL_SigDance", "MPL_SigRagnarok" };
        private static readonly string[] Words = { "surge", "ember", "cloak", "sealed", "dance", "ragnarok" };
        private static readonly SigEffect[] Made = new SigEffect[Count];
        private static readonly int[] Hashes = new int[Count];
        private static bool _added;

        /// <summary>Sealed is the one rider that reaches what the caster cannot.</summary>
        internal static bool OnFoes(int what)
        {
            return what == Sealed;
        }

        internal static void Register()
        {
            for (int k = 0; k < Count; k++)
            {
                // Effects already made are kept, so Register can be called again safely.
                if (Made[k] != null) continue;
                SigEffect e = ScriptableObject.CreateInstance<SigEffect>();
                e.name = Keys[k];
                e.m_name = TextApi.Token("lodge_cast_sig_status_" + Words[k]);
                e.m_tooltip = TextApi.Token("lodge_cast_sig_status_" + Words[k] + "_tip");
                // A placeholder; SetLevel sets the real time when the status is added.
                e.m_ttl = 1f;
                e.What = k;
                Made[k] = e;
                Hashes[k] = Keys[k].GetStableHashCode();
            }
            // The effects go to Jotunn only once; a failure is logged and the remaining statuses
            // are still added.
            if (_added) return;
            _added = true;
            foreach (SigEffect e in Made)
            {
                try { Jotunn.Managers.ItemManager.Instance.AddStatusEffect(
                    new Jotunn.Entities.CustomStatusEffect(e, false)); }
                catch (System.Exception ex) { Plugin.Log.LogWarning(
                    "The Lodge could not add the status " + e.name + ": " + ex.Message); }
            }
        }

        internal static void WorldStart()
        {
            Register();
            // Puts the effects into the world's ObjectDB directly, skipping any already there, so
            // a second world start adds no duplicates.
            if (ObjectDB.instance == null || ObjectDB.instance.m_StatusEffects == null) return;
            foreach (SigEffect e in Made)
                if (!ObjectDB.instance.m_StatusEffects.Contains(e))
                    ObjectDB.instance.m_StatusEffects.Add(e);
        }

        /// <summary>
        /// True only while a status is being granted, so the caster's own statuses pass CanAdd
        /// and nothing else does.
        /// </summary>
        internal static bool Granting;

        /// <summary>Hold a status of this spell's, for however long the life says. Local player only.</summary>
        internal static void Grant(Player player, int what, float share, float seconds)
        {
            // Statuses meant for creatures are refused here and go through Hold instead.
            if (player == null || player != Player.m_localPlayer || what < 0 || what >= Count || OnFoes(what))
                return;
            SEMan se = player.GetSEMan();
            if (se == null) return;
            // The flag lets CanAdd accept this one add; finally clears it even if the add throws.
            Granting = true;
            // The share travels in thousandths: 0.25 is sent as 250, and SetLevel divides it back.
            try { se.AddStatusEffect(Hashes[what], true,
                Mathf.RoundToInt(Mathf.Clamp01(share) * 1000f), seconds); }
            finally { Granting = false; }
        }

        /// <summary>What Sealed does: hold the spirit. A living creature only.</summary>
        internal static void Hold(Character who, int what, float seconds)
        {
            if (who == null || who.IsDead() || !OnFoes(what)) return;
            // Sealed always goes on with a full share of 1000.
            who.GetSEMan()?.AddStatusEffect(Hashes[what], true, 1000, seconds);
        }

        internal static bool Has(Character who, int what)
        {
            if (who == null || what < 0 || what >= Count) return false;
            SEMan se = who.GetSEMan();
            return se != null && se.HaveStatusEffect(Hashes[what]);
        }

        internal static void Drop(Character who, int what)
        {
            // Asking first makes dropping an absent status do nothing.
            if (Has(who, what)) who.GetSEMan().RemoveStatusEffect(Hashes[what], true);
        }
    }
}
