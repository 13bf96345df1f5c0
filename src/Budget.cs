/*
 * Prices a player's power build and decides whether it is allowed, working only from its arguments
 * and lookups into Catalog, ArtRules, Packs and ShapeGate. Parts sums the shape, element, trigger
 * and mod prices. Gross scales that sum by FamilyPercent, and Cost subtracts an oath Refund capped
 * at half the gross and at RefundCeiling. Problem runs its checks in a fixed order and returns the
 * first failing reason code, or "" when the build passes; Check wraps that result as a bool.
 * Problem also rejects any name that Clean would change.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MidgardPlus.Lodge
{
    // The refund policy and the build checks, pure values in and out.
    public static class Budget
    {
        // The longest name a power keeps.
        public const int NameLength = 24;

        // The most coin an oath can refund.
        public const int RefundCeiling = 10;

        public const int MasterBonus = 5;

        /// <summary>
        /// The percent that means full price; it is also the level cap in Allowed and the divisor
        /// that turns percent-scaled parts back into coin.
        /// </summary>
        public const int CoinPerPoint = 100;

        // ---- why a build does not take -------------------------------------------

        public const string Off = "off";
        /// <summary>
        /// Reason codes from Problem; a caller sees only the code of the first check that failed.
        /// </summary>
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

        // ---- when a power reports ----------------------------------------------

        public const string Wait = "wait";
        public const string Coin = "coin";
        public const string Fight = "fight";
        public const string Level = "level";
        public const string Trial = "trial";

        // ---- what a shape withholds until the player earns it --------------------

        public const string NeedMaster = "master";
        /// <summary>
        /// NeedBoss and NeedMaster also come back from Problem, when ShapeGate is not reached or a
        /// master shape is built with no bonus. Open is a family value that every affinity except
        /// None builds at full price.
        /// </summary>
        public const string NeedBoss = "boss";
        public const string Open = "all";

        // The families in ring order; neighbours build cheaper than far ones.
        static readonly string[] Ring = { "styrkr", "hamr", "smid", "odr", "stjorn", "skot" };

        // The family name of an affinity, "" if it has none.
        public static string FamilyOf(Affinity affinity)
        {
            // Affinity.None and any unlisted value give "", which FamilyPercent and Problem treat
            // as having no family.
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

        // The percent a family builds at, per the affinity's family price table.
        public static int FamilyPercent(Affinity own, string family)
        {
            if (family == Open)
            {
                return own == Affinity.None ? 0 : CoinPerPoint;
            }

            // An unknown family, or an affinity outside the ring, gives 0; Problem reports that as
            // BadFamily, while Gross falls back to full price.
            int target = Array.IndexOf(Ring, family ?? "");
            int owner = Array.IndexOf(Ring, FamilyOf(own));
            if (target < 0 || owner < 0)
            {
                return 0;
            }

            // Odr builds every ring family at 90 percent and its own at full price; no other
            // affinity can build odr at all.
            if (own == Affinity.Odr)
            {
                return family == "odr" ? CoinPerPoint : 90;
            }
            if (family == "odr")
            {
                return 0;
            }

            // Distance wraps around the six-entry ring. For Styrkr (index 0) building "stjorn"
            // (index 4), 4 becomes min(4, 2) = 2, so 125; building "skot" (index 5) gives distance
            // 1, so 100; its own family gives 75.
            int distance = Math.Abs(owner - target);
            distance = Math.Min(distance, Ring.Length - distance);
            switch (distance)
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

        // The budget a Megin level allows: the ceiling, plus a coin per five
        // levels up to level 100.
        public static int Allowed(int meginLevel)
        {
            // The level is clamped to 0..100 before dividing: level 37 allows 10 + 7 = 17, level 0
            // allows 10, and any level of 100 or more allows 30.
            return RefundCeiling + Math.Max(0, Math.Min(CoinPerPoint, meginLevel)) / 5;
        }

        // The slots a Megin level opens.
        public static int Slots(int meginLevel)
        {
            // Level 0 opens 0 slots, 1 to 19 open one, 20 open two, 45 open three, and 70 or more
            // open four.
            if (meginLevel >= 70) return 4;
            if (meginLevel >= 45) return 3;
            if (meginLevel >= 20) return 2;
            return meginLevel >= 1 ? 1 : 0;
        }

        // The most oaths a build accepts on a shape.
        public static int OathLimit(Affinity own)
        {
            return own == Affinity.Odr ? 4 : 3;
        }

        public static int ElementCost(string element, Affinity own)
        {
            // Hamr pays the element's hamr price and every other affinity its cost; an unknown
            // element costs 0 here and is refused in Problem.
            ElementInfo info = Catalog.Element(element);
            if (info == null)
            {
                return 0;
            }
            return own == Affinity.Hamr ? info.hamr : info.cost;
        }

        public static int ModCost(PowerDef def)
        {
            if (def == null || def.mods == null)
            {
                return 0;
            }
            int parts = 0;
            // Null entries and unknown mods add nothing. The rank is clamped to 1..mod.ranks, so a
            // mod costing 2 with 3 ranks, asked at rank 5, adds 2 * 3 = 6.
            foreach (PartRank rank in def.mods)
            {
                ModInfo mod = rank != null ? Catalog.Mod(rank.id) : null;
                if (mod != null)
                {
                    parts += mod.cost * Math.Max(1, Math.Min(mod.ranks, rank.rank));
                }
            }
            return parts;
        }

        public static int Parts(PowerDef def, Affinity own)
        {
            if (def == null)
            {
                return 0;
            }
            ShapeInfo shape = Catalog.Shape(def.shape);
            TriggerInfo trigger = Catalog.Trigger(def.trigger);
            // A missing shape or trigger adds 0 rather than failing.
            return (shape != null ? shape.cost : 0)
                + ElementCost(def.element, own)
                + (trigger != null ? trigger.cost : 0)
                + ModCost(def);
        }

        // The gross cost before any refund: the pieces priced at the affinity's
        // access percent, rounded up to a whole coin.
        public static int Gross(PowerDef def, Affinity own)
        {
            if (def == null)
            {
                return 0;
            }
            ShapeInfo shape = Catalog.Shape(def.shape);
            // The division rounds up: 7 parts at 125 percent give (875 + 99) / 100 = 9. A missing
            // shape, or a percent of 0, prices at 100.
            int percent = shape != null ? FamilyPercent(own, shape.family) : 0;
            if (percent <= 0)
            {
                percent = CoinPerPoint;
            }
            return (Parts(def, own) * percent + CoinPerPoint - 1) / CoinPerPoint;
        }

        public static int OathSum(PowerDef def)
        {
            if (def == null || def.oaths == null)
            {
                return 0;
            }
            // Adds the refund of each known oath, skips unknown ids, then adds ArtRules.Synergy
            // for the whole build; the total is not capped here.
            int refund = 0;
            foreach (string id in def.oaths)
            {
                OathInfo oath = Catalog.Oath(id);
                if (oath != null)
                {
                    refund += oath.refund;
                }
            }
            return refund + ArtRules.Synergy(def);
        }

        // Whether the oaths give the shape's full margin.
        public static bool FullOath(PowerDef def)
        {
            ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
            // True when there is no shape, or the shape asks no oath margin.
            return shape == null || shape.oath <= 0 || OathSum(def) >= shape.oath;
        }

        // The shape's strength: full, or scaled down on a shortfall.
        public static float Strength(PowerDef def)
        {
            ShapeInfo shape = def != null ? Catalog.Shape(def.shape) : null;
            if (shape == null || FullOath(def))
            {
                return 1f;
            }
            // weak is clamped to 0.1..1, so a shape with weak 0 still keeps a tenth of its
            // strength on a shortfall.
            return Math.Max(0.1f, Math.Min(1f, shape.weak));
        }

        public static int RefundCap(PowerDef def, Affinity own)
        {
            // For example a gross of 9 caps the refund at 4, and no gross can refund more than 10.
            return Math.Min(Gross(def, own) / 2, RefundCeiling);
        }

        public static int Refund(PowerDef def, Affinity own)
        {
            return Math.Min(OathSum(def), RefundCap(def, own));
        }

        public static int Cost(PowerDef def, Affinity own)
        {
            // Continuing that example, oaths summing to 6 refund 4, so the build costs 9 - 4 = 5.
            return Gross(def, own) - Refund(def, own);
        }

        public static bool Check(PowerDef def, Affinity own, int meginLevel, int slotsOpen, out string reason)
        {
            // Same checks with a bonus of 0.
            return Check(def, own, meginLevel, slotsOpen, 0, out reason);
        }

        public static bool Check(PowerDef def, Affinity own, int meginLevel, int slotsOpen, int bonus, out string reason)
        {
            // reason is always assigned, and it is "" on success.
            reason = Problem(def, own, meginLevel, slotsOpen, bonus);
            return reason.Length == 0;
        }

        public static string Problem(PowerDef def, Affinity own, int meginLevel, int slotsOpen, int bonus)
        {
            // 4 is the top index of ArtBook's rank ladder, so this overload passes the shape-rank
            // check for any shape rank up to 4.
            return Problem(def, own, meginLevel, slotsOpen, bonus, 4);
        }

        public static string Problem(PowerDef def, Affinity own, int meginLevel, int slotsOpen, int bonus, int rank)
        {
            // A null def and a Catalog that is not ready both report BadSlot.
            if (def == null || !Catalog.Ready)
            {
                return BadSlot;
            }
            if (own == Affinity.None || FamilyOf(own).Length == 0 || meginLevel < 1)
            {
                return BadRank;
            }
            // The slot must fall under both the slots the caller says are open and the slots the
            // level opens.
            if (def.slot < 0 || def.slot >= Math.Min(slotsOpen, Slots(meginLevel)))
            {
                return BadSlot;
            }
            if (Catalog.Trigger(def.trigger) == null)
            {
                return BadTrigger;
            }

            // Any non-empty reason from ArtRules is returned unchanged, ahead of every shape
            // check.
            string tree = ArtRules.Problem(def, own);
            if (tree.Length > 0)
            {
                return tree;
            }

            ShapeInfo shape = Catalog.Shape(def.shape);
            if (shape == null || !shape.v1 || !Packs.Open(shape.pack) || Packs.Held(shape.id))
            {
                return BadShape;
            }
            if (shape.sole && FamilyOf(own) != shape.family)
            {
                return BadFamily;
            }
            if (rank < shape.rank)
            {
                return BadRank;
            }
            if (!ShapeGate.Reached(shape))
            {
                return NeedBoss;
            }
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
            // A shape's element rule works like this: "none" allows only megin, "need" allows
            // anything but megin, "any" allows any known element, and any other value requires
            // that exact element.
            if (shape.element == "none" && def.element != "megin")
            {
                return BadElement;
            }
            if (shape.element == "need" && def.element == "megin")
            {
                return BadElement;
            }
            if (shape.element != "any" && shape.element != "none"
                && shape.element != "need" && def.element != shape.element)
            {
                return BadElement;
            }

            string modProblem = ModProblem(def, shape);
            if (modProblem.Length > 0)
            {
                return modProblem;
            }

            string oathProblem = OathProblem(def, shape, own);
            if (oathProblem.Length > 0)
            {
                return oathProblem;
            }

            // A null name passes, since it compares "" with Clean's "".
            if ((def.name ?? "") != Clean(def.name))
            {
                return BadName;
            }

            // A negative bonus counts as 0, so it never lowers the budget.
            if (Cost(def, own) > Allowed(meginLevel) + Math.Max(0, bonus))
            {
                return OverBudget;
            }
            return "";
        }

        static string ModProblem(PowerDef def, ShapeInfo shape)
        {
            if (def.mods == null)
            {
                return "";
            }
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (PartRank rank in def.mods)
            {
                ModInfo mod = rank != null ? Catalog.Mod(rank.id) : null;
                // A null entry, an unknown mod, a repeat, a mod the shape does not list, or a rank
                // outside 1..mod.ranks each give BadMod.
                if (mod == null || !seen.Add(mod.id) || !shape.mods.Contains(mod.id)
                    || rank.rank < 1 || rank.rank > mod.ranks)
                {
                    return BadMod;
                }
            }
            return "";
        }

        static string OathProblem(PowerDef def, ShapeInfo shape, Affinity own)
        {
            bool needsArg = false;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            if (def.oaths != null)
            {
                // The oath count is checked before any oath is looked up; Odr may take four and
                // every other affinity three.
                if (def.oaths.Count > OathLimit(own))
                {
                    return BadOath;
                }
                foreach (string oathId in def.oaths)
                {
                    OathInfo oath = Catalog.Oath(oathId);
                    if (oath == null || !Packs.Open(oath.pack) || !seen.Add(oath.id)
                        || !Binds(oath, shape, def.trigger))
                    {
                        return BadOath;
                    }
                    needsArg = needsArg || oath.arg;
                }
                // This second pass runs only after every oath is known to exist, and checks each
                // oath's excludes against the full set, so a clash is caught whichever oath is
                // listed first.
                foreach (string oathId in def.oaths)
                {
                    foreach (string clash in Catalog.Oath(oathId).excludes)
                    {
                        if (seen.Contains(clash))
                        {
                            return OathClash;
                        }
                    }
                }
            }

            string arg = def.arg ?? "";
            // If any oath needs an argument, arg must be a weapon Catalog.Weapon accepts;
            // otherwise, including when there are no oaths, arg must be empty.
            if (needsArg ? !Catalog.Weapon(arg) : arg.Length > 0)
            {
                return BadOath;
            }
            return "";
        }

        // Whether an oath's condition holds with a shape and trigger picked.
        public static bool Binds(OathInfo oath, ShapeInfo shape, string trigger)
        {
            if (oath == null || shape == null)
            {
                return false;
            }
            if (oath.needs == "pvp" && !shape.pvp)
            {
                return false;
            }
            if (oath.needs == "strikes" && !shape.strikes)
            {
                return false;
            }
            // oath.triggers lists the triggers the oath refuses: it binds only when the build's
            // trigger, with null read as "", is not among them.
            return !oath.triggers.Contains(trigger ?? "");
        }

        // The player's name cleaned up: control characters, surrogates and tags
        // out, spaces folded and trimmed, and the result cut to NameLength.
        public static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }

            var kept = new StringBuilder();
            bool inTag = false;
            foreach (char c in name)
            {
                // Everything from '<' to the next '>' is dropped, and an unclosed '<' drops the
                // rest of the name. So "<b>Hi</b>  there\t" becomes "Hi  there" before trimming
                // and folding.
                if (c == '<')
                {
                    inTag = true;
                    continue;
                }
                if (c == '>')
                {
                    inTag = false;
                    continue;
                }
                // Dropping surrogates removes every character outside the Basic Multilingual
                // Plane, both halves of each pair.
                if (inTag || char.IsControl(c) || char.IsSurrogate(c))
                {
                    continue;
                }
                kept.Append(c);
            }

            string text = kept.ToString().Trim();
            // Folds repeatedly until no double space remains, so any run of spaces ends up as one.
            while (text.Contains("  "))
            {
                text = text.Replace("  ", " ");
            }
            if (text.Length > NameLength)
            {
                // Trims again after cutting, so the result can be shorter than NameLength when the
                // cut lands on a space.
                text = text.Substring(0, NameLength).Trim();
            }
            return text;
        }
    }
}
