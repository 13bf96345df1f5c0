/*
 * Keeps the fixed catalogue of art kind names, their listing order, and a table that gives each
 * name one of three owning chunks and the modifiers it may take. Lookups use ordinal comparison,
 * so case matters and "Heal" is not a known kind. Known, Owner and Mods accept null or unknown
 * names and return false, "" or an empty list instead of throwing. Order and Table must hold the
 * same 27 names, because OwnedBy indexes Table with every entry of Order.
 */
using System;
using System.Collections.Generic;

namespace MidgardPlus.Lodge
{
    // The whole list of Megin art kinds, by name. Three chunks own the kinds
    // between them, and each kind names the modifiers it may take.
    //
    // The order is the order the finished book lists them in.
    public static class ArtKinds
    {
        /// <summary>
        /// These three values are the only Owner strings the table uses, and OwnedBy matches a
        /// chunk against them with plain string equality.
        /// </summary>
        public const string ChunkB = "B"; // offence
        public const string ChunkC = "C";
        public const string ChunkD = "D";

        /// <summary>
        /// All and OwnedBy follow this order, and KindRegistry.Missing walks it too, so a name
        /// added here also needs a row in Table.
        /// </summary>
        private static readonly string[] Order =
        {
            "projectile", "volley", "beam", "aoe_burst", "melee_strike", "mark_trigger",
            "trap_zone", "chain_bind", "teleport_blink", "teleport_mark",
            "conjure_weapon",
            "summon_beast", "summon_double", "control_creature", "control_object",
            "pocket_space", "transform_self", "steal_power",
            "buff_self", "buff_ally", "heal", "shield", "stealth", "sense_reveal",
            "counter_store", "cleanse", "stance"
        };

        // Row gives the owner and the modifiers a kind may take.
        private sealed class Row { internal string Owner; internal string[] Mods; }

        /// <summary>
        /// Kinds with no modifiers get an empty array rather than null, so Mods never hands back
        /// null for a known kind.
        /// </summary>
        private static readonly Dictionary<string, Row> Table = new Dictionary<string, Row>(StringComparer.Ordinal)
        {
            { "projectile",      new Row { Owner = ChunkB, Mods = new[] { "far","swift","heavy","seeking","twin" } } },
            { "volley",          new Row { Owner = ChunkB, Mods = new[] { "wide","twin","swift" } } },
            { "beam",            new Row { Owner = ChunkB, Mods = new[] { "far" } } },
            { "aoe_burst",       new Row { Owner = ChunkB, Mods = new[] { "wide","mighty" } } },
            { "melee_strike",    new Row { Owner = ChunkB, Mods = new[] { "mighty","heavy" } } },
            { "mark_trigger",    new Row { Owner = ChunkB, Mods = new[] { "lasting" } } },
            { "trap_zone",       new Row { Owner = ChunkB, Mods = new[] { "wide","lasting" } } },
            { "chain_bind",      new Row { Owner = ChunkB, Mods = new[] { "far","lasting" } } },
            { "teleport_blink",  new Row { Owner = ChunkB, Mods = new[] { "far" } } },
            { "teleport_mark",   new Row { Owner = ChunkB, Mods = new[] { "far" } } },
            { "conjure_weapon",  new Row { Owner = ChunkB, Mods = new[] { "lasting" } } },

            { "summon_beast",    new Row { Owner = ChunkC, Mods = new[] { "lasting","twin" } } },
            { "summon_double",   new Row { Owner = ChunkC, Mods = new[] { "lasting" } } },
            { "control_creature",new Row { Owner = ChunkC, Mods = new[] { "lasting" } } },
            { "control_object",  new Row { Owner = ChunkC, Mods = new[] { "lasting","wide" } } },
            { "pocket_space",    new Row { Owner = ChunkC, Mods = new string[0] } },
            { "transform_self",  new Row { Owner = ChunkC, Mods = new[] { "lasting" } } },
            { "steal_power",     new Row { Owner = ChunkC, Mods = new string[0] } },

            { "buff_self",       new Row { Owner = ChunkD, Mods = new[] { "lasting" } } },
            { "buff_ally",       new Row { Owner = ChunkD, Mods = new[] { "wide","lasting" } } },
            { "heal",            new Row { Owner = ChunkD, Mods = new[] { "wide" } } },
            { "shield",          new Row { Owner = ChunkD, Mods = new[] { "lasting" } } },
            { "stealth",         new Row { Owner = ChunkD, Mods = new string[0] } },
            { "sense_reveal",    new Row { Owner = ChunkD, Mods = new[] { "wide","far" } } },
            { "counter_store",   new Row { Owner = ChunkD, Mods = new[] { "lasting" } } },
            { "cleanse",         new Row { Owner = ChunkD, Mods = new[] { "wide" } } },
            { "stance",          new Row { Owner = ChunkD, Mods = new string[0] } }
        };

        /// <summary>
        /// Hands out the Order array itself, typed as a read-only list.
        /// </summary>
        public static IReadOnlyList<string> All => Order;

        /// <summary>
        /// The null check comes first because Dictionary.ContainsKey throws on a null key;
        /// KindRegistry.Register relies on this to turn away unlisted names.
        /// </summary>
        public static bool Known(string kind) => kind != null && Table.ContainsKey(kind);

        /// <summary>
        /// For example, Owner("stance") gives "D", while Owner("Stance") or null gives "".
        /// </summary>
        public static string Owner(string kind) => kind != null && Table.TryGetValue(kind, out var r) ? r.Owner : "";

        /// <summary>
        /// For example, Mods("volley") gives wide, twin and swift, and an unknown kind gets a fresh
        /// empty array.
        /// </summary>
        public static IReadOnlyList<string> Mods(string kind) => kind != null && Table.TryGetValue(kind, out var r) ? r.Mods : new string[0];

        /// <summary>
        /// For example, OwnedBy("C") gives the seven kinds from summon_beast to steal_power in
        /// listing order; a null or unknown chunk gives an empty list.
        /// </summary>
        public static List<string> OwnedBy(string chunk)
        {
            var o = new List<string>();
            // The indexer throws KeyNotFoundException for any name in Order that has no row in
            // Table.
            foreach (var k in Order) if (Table[k].Owner == chunk) o.Add(k);
            return o;
        }
    }
}
