using System;

namespace MidgardPlus.Lodge
{
    // The spending rules as plain functions; nothing here reads the game or the UI, so
    // they are testable as a contract.
    public static class Budget
    {
        // --- rules ---------------------------------------------------------------------

        public const int CoinPerPoint = 100;
        /// <summary>
        /// Clean cuts names to this length and Problem rejects any name Clean would change.
        /// </summary>
        public const int NameLength = 24;
        /// <summary>
        /// Doubles as the base budget in Allowed and as the largest refund a power can get.
        /// </summary>
        public const int RefundCeiling = 10;
        public const int MasterBonus = 5;
        public const string Off = "off";
        public const string BadRank = "rank";
        public const string BadSlot = "slot";
        public const string OverBudget = "budget";
        public const string BadShape = "shape";
        public const string BadFamily = "family";
        public const string BadMod = "mod";
        public const string BadOath = "oath";
        public const string OathClash = "oath_clash";
        public const string BadTrigger = "trigger";
        public const string BadElement = "element";
        public const string BadName = "name";
        public const string Wait = "wait";
        public const string Coin = "coin";
        public const string Fight = "fight";
        public const string Level = "level";
        public const string Trial = "trial";
        public const string NeedMaster = "master";
        public const string Open = "all";

        // --- costs ---------------------------------------------------------------------

        public static string FamilyOf(Affinity affinity)
        {
            switch (affinity)
            {
                case Affinity.Styrkr: return "styrkr";
                case Affinity.Hamr: return "hamr";
                case Affinity.Skot: return "skot";
                case Affinity.Smid: return "smid";
                case Affinity.Stjorn: return "stjorn";
                case Affinity.Odr: return "odr";
                default: return "";
            }
        }

        /// <summary>
        /// The ring order sets the prices: neighbours in this array, the first and last included,
        /// are one step apart.
        /// </summary>
        private static readonly string[] Ring = { "styrkr", "hamr", "smid", "odr", "stjorn", "skot" };

        // A family's price in percent: your own 75, a neighbour's on the ring 100, two
        // steps 125, across the ring 150. Odr pays 100 for its own and 90 for the others,
        // and nobody else can take Odr's. The open family costs 100 to anyone who has chosen.
        public static int FamilyPercent(Affinity own, string family)
        {
            if (family == Open)
            {
                // The open family is free (0, refused) only to someone without a family.
                return own != Affinity.None ? CoinPerPoint : 0;
            }

            int a = Array.IndexOf(Ring, family ?? "");
            int b = Array.IndexOf(Ring, FamilyOf(own));
            if (a < 0 || b < 0)
            {
                // 0 always means the family cannot be taken; Problem turns it into BadFamily.
                return 0;
            }

            if (own == Affinity.Odr)
            {
                return family == "odr" ? CoinPerPoint : 90;
            }

            if (family == "odr")
            {
                return 0; // Odr's family is Odr's alone.
            }

            int steps = Math.Abs(b - a);
            // Steps run both ways round the ring: styrkr to skot is 5 apart in the array but one
            // step round.
            steps = Math.Min(steps, Ring.Length - steps);
            switch (steps)
            {
                case 0: return 75;
                case 1: return CoinPerPoint;
                case 2: return 125;
                default: return 150;
            }
        }

        public static float FamilyFactor(Affinity own, string family)
        {
            return FamilyPercent(own, family) / 100f;
        }

        // One life's budget: ten points at the start, one more for every five megin, up
        // to megin 100.
        public static int Allowed(int meginLevel)
        {
            // Megin is clamped to 0..100 (the clamp reuses CoinPerPoint's 100): megin 37 gives 10
            // + 7 = 17, and megin 250 gives 10 + 20 = 30.
            return RefundCeiling + Math.Max(0, Math.Min(CoinPerPoint, meginLevel)) / 5;
        }

        // Power slots: one from megin 1, a second from 20, a third from 45, a fourth from 70.
        public static int Slots(int meginLevel)
        {
            if (meginLevel >= 70)
            {
                return 4;
            }

            if (meginLevel >= 45)
            {
                return 3;
            }

            if (meginLevel >= 20)
            {
                return 2;
            }

            return meginLevel >= 1 ? 1 : 0;
        }

        // How many oaths a power may carry: Odr swears four, the others three.
        public static int OathLimit(Affinity own)
        {
            return own == Affinity.Odr ? 4 : 3;
        }

        public static int ElementCost(string element, Affinity own)
        {
            ElementInfo info = Catalog.Element(element);
            if (info == null)
            {
                return 0;
            }

            return own == Affinity.Hamr ? info.hamr : info.cost;
        }

        public static int ModCost(PowerDef def)
        {
            int total = 0;
            if (def == null || def.mods == null)
            {
                return 0;
            }

            foreach (PartRank part in def.mods)
            {
                ModInfo info = part == null ? null : Catalog.Mod(part.id);
                if (info != null)
                {
                    // Each mod costs per rank, counted at least 1 and at most its rank limit; rank
                    // 0 still pays one rank.
                    total += info.cost * Math.Max(1, Math.Min(info.ranks, part.rank));
                }
            }

            return total;
        }

        // What the shape, the element, the trigger and the mods cost, before the
        // family's price.
        public static int Parts(PowerDef def, Affinity own)
        {
            if (def == null)
            {
                return 0;
            }

            ShapeInfo shape = Catalog.Shape(def.shape);
            TriggerInfo trigger = Catalog.Trigger(def.trigger);
            return (shape == null ? 0 : shape.cost) + ElementCost(def.element, own)
                + (trigger == null ? 0 : trigger.cost) + ModCost(def);
        }

        public static int Gross(PowerDef def, Affinity own)
        {
            if (def == null)
            {
                return 0;
            }

            ShapeInfo shape = Catalog.Shape(def.shape);
            int percent = shape == null ? 0 : FamilyPercent(own, shape.family);
            // A missing or refused shape family is priced at 100% here; Problem rejects such a
            // power separately.
            if (percent <= 0)
            {
                percent = CoinPerPoint;
            }

            // Rounds up: parts 7 at 125% give (875 + 99) / 100 = 9.
            return (Parts(def, own) * percent + 99) / CoinPerPoint;
        }

        public static int OathSum(PowerDef def)
        {
            int sum = 0;
            if (def == null || def.oaths == null)
            {
                return 0;
            }

            foreach (string id in def.oaths)
            {
                OathInfo info = Catalog.Oath(id);
                if (info != null)
                {
                    sum += info.refund;
                }
            }

            return sum;
        }

        // A power is fully sworn when its oaths' refunds reach what the shape asks.
        public static bool FullOath(PowerDef def)
        {
            ShapeInfo shape = def == null ? null : Catalog.Shape(def.shape);
            // A missing shape, or one asking no oath, counts as fully sworn.
            return shape == null || shape.oath <= 0 || OathSum(def) >= shape.oath;
        }

        // A power not fully sworn works at the shape's weak strength, kept between 0.1
        // and 1.
        public static float Strength(PowerDef def)
        {
            ShapeInfo shape = def == null ? null : Catalog.Shape(def.shape);
            if (shape == null || FullOath(def))
            {
                return 1f;
            }

            return Math.Max(0.1f, Math.Min(1f, shape.weak));
        }

        public static int RefundCap(PowerDef def, Affinity own)
        {
            // The refund is at most half the gross, rounded down, and never above 10: gross 13
            // allows at most 6.
            return Math.Min(Gross(def, own) / 2, RefundCeiling);
        }

        public static int Refund(PowerDef def, Affinity own)
        {
            return Math.Min(OathSum(def), RefundCap(def, own));
        }

        public static int Cost(PowerDef def, Affinity own)
        {
            // Never negative, since the refund is at most half the gross.
            return Gross(def, own) - Refund(def, own);
        }

        public static bool Check(PowerDef def, Affinity own, int meginLevel, int slotsOpen, out string reason)
        {
            return Check(def, own, meginLevel, slotsOpen, 0, out reason);
        }

        // The bonus adds to the budget and opens the master shapes.
        public static bool Check(PowerDef def, Affinity own, int meginLevel, int slotsOpen, int bonus, out string reason)
        {
            reason = Problem(def, own, meginLevel, slotsOpen, bonus);
            return reason.Length == 0;
        }

        public static string Problem(PowerDef def, Affinity own, int meginLevel, int slotsOpen, int bonus)
        {
            // Without a definition or a catalog the answer is BadSlot, not a separate reason.
            if (def == null || !Catalog.Ready)
            {
                return BadSlot;
            }

            // A power needs a chosen family and at least megin 1.
            if (own == Affinity.None || FamilyOf(own).Length == 0 || meginLevel < 1)
            {
                return BadRank;
            }

            // The slot must be below both the open slots and those the megin grants.
            if (def.slot < 0 || def.slot >= Math.Min(slotsOpen, Slots(meginLevel)))
            {
                return BadSlot;
            }

            if (Catalog.Trigger(def.trigger) == null)
            {
                return BadTrigger;
            }

            ShapeInfo shape = Catalog.Shape(def.shape);
            if (shape == null || !shape.v1)
            {
                return BadShape;
            }

            // The family test comes before the master test, so a foreign master shape reports
            // BadFamily.
            if (FamilyPercent(own, shape.family) <= 0)
            {
                return BadFamily;
            }

            if (shape.master && bonus <= 0)
            {
                return NeedMaster;
            }

            if (Catalog.Element(def.element) == null)
            {
                return BadElement;
            }

            // A shape without an element of its own takes megin.
            if (shape.element == "none" && def.element != "megin")
            {
                return BadElement;
            }

            // A shape that needs an element cannot take megin.
            if (shape.element == "need" && def.element == "megin")
            {
                return BadElement;
            }

            string modrule = ModProblem(def, shape);
            if (modrule.Length > 0)
            {
                return modrule;
            }

            string testrule = OathProblem(def, shape, own);
            if (testrule.Length > 0)
            {
                return testrule;
            }

            // The name must already be clean.
            if ((def.name ?? "") != Clean(def.name))
            {
                return BadName;
            }

            // A negative bonus is treated as 0 and never lowers the budget.
            return Cost(def, own) > Allowed(meginLevel) + Math.Max(0, bonus) ? OverBudget : "";
        }

        // Each mod once, allowed by the shape, within its ranks.
        private static string ModProblem(PowerDef def, ShapeInfo shape)
        {
            if (def.mods == null)
            {
                return "";
            }

            System.Collections.Generic.HashSet<string> seen =
                new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            foreach (PartRank part in def.mods)
            {
                ModInfo info = part == null ? null : Catalog.Mod(part.id);
                // seen.Add fails on a repeat id, so the same mod twice is refused.
                if (info == null || !seen.Add(info.id) || !shape.mods.Contains(info.id)
                    || part.rank < 1 || part.rank > info.ranks)
                {
                    return BadMod;
                }
            }

            return "";
        }

        // The oaths: within the family's limit, each once and binding the shape, none
        // excluding another; a weapon argument only where an oath asks for one.
        private static string OathProblem(PowerDef def, ShapeInfo shape, Affinity own)
        {
            bool hasArg = false;
            System.Collections.Generic.HashSet<string> bindings =
                new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
            if (def.oaths != null)
            {
                // The count is checked before the ids, so too many oaths report BadOath even if
                // some are unknown.
                if (def.oaths.Count > OathLimit(own))
                {
                    return BadOath;
                }

                foreach (string id in def.oaths)
                {
                    OathInfo info = Catalog.Oath(id);
                    if (info == null || !bindings.Add(info.id)
                        || !Binds(info, shape, def.trigger))
                    {
                        return BadOath;
                    }

                    hasArg = hasArg || info.arg;
                }

                // Oaths that exclude each other cannot be sworn together.
                foreach (string id in def.oaths)
                {
                    foreach (string exclusion in Catalog.Oath(id).excludes)
                    {
                        if (bindings.Contains(exclusion))
                        {
                            return OathClash;
                        }
                    }
                }
            }

            string arg = def.arg ?? "";
            // With an arg oath the argument must name a weapon; without one it must be empty.
            if (hasArg ? !Catalog.Weapon(arg) : arg.Length > 0)
            {
                return BadOath;
            }

            return "";
        }

        // Whether an oath can bind a shape under the given trigger.
        public static bool Binds(OathInfo oath, ShapeInfo shape, string trigger)
        {
            if (oath == null || shape == null)
            {
                return false;
            }
            // An oath listing a trigger among its triggers cannot bind under that trigger.
            return (oath.needs != "pvp" || shape.pvp) && (oath.needs != "strikes" || shape.strikes)
                && !oath.triggers.Contains(trigger ?? "");
        }

        // A self-made name loses markup and control characters, double spaces and the
        // edges, and is cut to NameLength.
        public static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            System.Text.StringBuilder text = new System.Text.StringBuilder();
            bool markup = false;
            // Text from '<' to the next '>' is dropped; an unclosed '<' drops everything after it.
            foreach (char c in name)
            {
                if (c == '<')
                {
                    markup = true;
                }
                else if (c == '>')
                {
                    markup = false;
                }
                else if (!markup && !char.IsControl(c) && !char.IsSurrogate(c))
                {
                    text.Append(c);
                }
            }

            string clean = text.ToString().Trim();
            // Repeated until no double space is left, since one Replace of three spaces leaves
            // two.
            while (clean.Contains("  "))
            {
                clean = clean.Replace("  ", " ");
            }

            // The second Trim takes off a space left at the cut.
            return clean.Length <= NameLength ? clean : clean.Substring(0, NameLength).Trim();
        }
    }
}
