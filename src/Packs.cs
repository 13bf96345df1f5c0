using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Opt-in packs for the Lodge. Open(pack) asks the gate that PackSettings.Bind
    /// wires; with no gate or no pack name everything is open, and a gate that fails
    /// keeps the pack closed. Other files ask with the pack's own name (Contracts,
    /// Chains, Shapes, Oaths, Combos).
    /// </summary>
    public static class Packs
    {
        public const string Contracts = "contracts";
        public const string Chains = "chains";
        public const string Shapes = "shapes";
        public const string Oaths = "oaths";
        public const string Combos = "combos";

        private static readonly HashSet<string> HeldBack = new HashSet<string>(StringComparer.Ordinal)
        {
            "art.reidarslag", "art.lokrum",
            "fylgja_raven",
            "taumr", "vigeldr", "hreinsun", "soleldr",
            "art.andrekstr", "art.bolsvelgr", "art.bolvargr", "art.hendrbergs",
            "art.seigband", "art.bandhlekkr", "art.vefvald", "art.langarmr", "art.blodbruda",
            "art.drekahofud",
        };

        /// <summary>Set by PackSettings.Bind; absent means every pack is open.</summary>
        public static Func<string, bool> Gate;

        /// <summary>True for a held-back step while holding is on.</summary>
        public static bool Held(string id)
        {
            // Ids match by ordinal comparison, and a null or empty id is never held.
            return Holding && !string.IsNullOrEmpty(id) && HeldBack.Contains(id);
        }

        /// <summary>True while steps are held.</summary>
        public static bool Holding = true;

        public static bool Open(string pack)
        {
            // An empty name or no gate yet opens the pack, while a gate that throws keeps it
            // closed.
            if (string.IsNullOrEmpty(pack)) return true;
            // Read once, so a gate swapped out meanwhile cannot turn null before the call.
            var gate = Gate;
            if (gate == null) return true;
            try { return gate(pack); }
            catch (Exception) { return false; }
        }
    }
}
