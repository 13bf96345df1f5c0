using System;
using System.Collections.Generic;
using System.Globalization;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// The Builder v2 workshop, in pure logic: the wheel efficiency, the
    /// hexagon geometry, the cost pips, the search, the filters, the lock
    /// states and cycling.
    /// <para>
    /// No Jotunn/Valheim references.
    /// </para>
    /// </summary>
    public static class BuilderV2Rules
    {
        // the empty family and state 0 stand for "all" of their filter
        public const string FamilyAll = "";
        public const string FamilyBase = "base";

        public const int StateAll = 0;
        public const int StateOpen = 1;
        public const int StateLocked = 2;

        public static int Efficiency(Affinity own, string affinity)
        {
            return WheelRules.Plain(own, affinity);
        }

        public static int Steps(string from, string to)
        {
            return WheelRules.Steps(from, to);
        }

        /// <summary>
        /// The i-th point of the pointy-top hexagon, radius given in local
        /// units, starting north and going clockwise.
        /// </summary>
        public static float[] HexPoint(int index, float radius)
        {
            // Angles fall by 60 degrees from 90, so points go clockwise with y up. With radius
            // 100, index 1 gives (86.603, 50). Any index wraps through the same six points.
            double degrees = 90.0 - 60.0 * index;      // N, NE, SE, S, SW, NW
            double radians = degrees * System.Math.PI / 180.0;
            // Rounding to three places turns tiny values like cos(90°)*r into exactly 0.
            return new[] {
                (float)System.Math.Round(System.Math.Cos(radians) * radius, 3),
                (float)System.Math.Round(System.Math.Sin(radians) * radius, 3),
            };
        }

        /// <summary>The tier pip count, 1..5.</summary>
        public static int Pips(int tier)
        {
            // Out-of-range tiers are clamped: 0 or less gives 1 pip, 7 gives 5.
            return System.Math.Max(1, System.Math.Min(5, tier));
        }

        public static string Roman(int tier)
        {
            // Roman goes through Pips, so it never yields anything beyond I..V.
            switch (Pips(tier))
            {
                case 1: return "I";
                case 2: return "II";
                case 3: return "III";
                case 4: return "IV";
                default: return "V";
            }
        }

        /// <summary>
        /// A panel's share in the mixed bar, 0..1. points <= 0 means "vast
        /// beyond any budget": the panel takes the whole bar.
        /// </summary>
        public static float Share(int cost, int points)
        {
            // Cost 30 of 120 points gives 0.25, cost 200 gives 1, and a negative cost gives 0.
            if (points <= 0)
                return cost > 0 ? 1f : 0f;
            return System.Math.Max(0f, System.Math.Min(1f, (float)cost / points));
        }

        // the icon each kind of effect shows
        static readonly Dictionary<string, string> KindIcons = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "projectile", "bolt" },
            { "volley", "volley" },
            { "beam", "lance" },
            { "aoe_burst", "nova" },
            { "mark_trigger", "mark" },
            { "summon_beast", "thrall" },
            { "summon_double", "echo" },
            { "control_creature", "thrall" },
            { "control_object", "pull" },
            { "buff_self", "ironhide" },
            { "buff_ally", "aurora" },
            { "heal", "mend" },
            { "shield", "bulwark" },
            { "stealth", "mist" },
            { "teleport_blink", "slip" },
            { "teleport_mark", "rush" },
            { "pocket_space", "bifrost" },
            { "counter_store", "foresight" },
            { "cleanse", "aurora" },
            { "sense_reveal", "foresight" },
            { "steal_power", "hush" },
            { "transform_self", "skin" },
            { "trap_zone", "snare" },
            { "chain_bind", "fetter" },
            { "melee_strike", "strike" },
            { "conjure_weapon", "blades" },
            { "stance", "coat" },
        };

        public static string IconFor(string kind)
        {
            string icon;
            // A null or unknown kind gets no icon. Several kinds share one icon.
            return kind != null && KindIcons.TryGetValue(kind, out icon) ? icon : "";
        }

        /// <summary>The part of a name before its colon, trimmed; the whole
        /// name when it has none.</summary>
        public static string ShortFamily(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            int colon = name.IndexOf(':');
            // The colon must come after the first char, so ":x" stays whole. "Fire : Burst" gives
            // "Fire".
            return (colon > 0 ? name.Substring(0, colon) : name).Trim();
        }

        // ------------------------------------------------------------------
        // the search folds diacritics, so "vlastr" finds "vlástr"
        // ------------------------------------------------------------------

        const string Accented = "áàâäãåāąéèêëēęíìîïīóòôöõōőǫúùûüūűůýÿçćčñńłšśžźżё";
        const string Bare     = "aaaaaaaaeeeeeeiiiiioooooooouuuuuuuyycccnnlsszzzе";

        public static string Fold(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var b = new System.Text.StringBuilder(text.Length + 4);
            // Lowercasing first lets uppercase accented letters reach the lowercase table.
            string low = text.ToLowerInvariant();
            for (int i = 0; i < low.Length; i++)
            {
                char c = low[i];
                switch (c)
                {
                    // Letters that fold to more than one char, or that must win over the table,
                    // are handled before the lookup.
                    case 'ð': b.Append('d'); continue;
                    case 'þ': b.Append("th"); continue;
                    case 'æ': b.Append("ae"); continue;
                    case 'œ': b.Append("oe"); continue;
                    case 'ø': case 'ǫ': b.Append('o'); continue;
                    case 'ß': b.Append("ss"); continue;
                }
                int at = Accented.IndexOf(c);
                b.Append(at >= 0 ? Bare[at] : c);
            }
            return b.ToString();
        }

        /// <summary>
        /// Whether a shape element token ("any", "none", "need", or a concrete
        /// element) holds a concrete element. 'megin' alone has no element.
        /// </summary>
        public static bool ElementFits(string shapeElement, string element)
        {
            // A null token counts as "any". Past the switch, shapeElement is non-null, so
            // comparing it equals comparing want.
            string want = shapeElement ?? "any";
            switch (want)
            {
                case "any":  return true;
                case "none": return element == "megin";
                case "need": return element != "megin";
                default:     return shapeElement == element;
            }
        }

        /// <summary>Whether one card survives a filter; a null filter keeps all.</summary>
        public static bool Matches(CardEntry entry, CardFilter filter)
        {
            if (entry == null) return false;
            if (filter == null) return true;

            // The conditional binds looser than &&, so this reads: the "base" family drops every
            // art card; otherwise a non-empty family must match exactly, and the empty family
            // keeps all. Every filter string field must be non-null, since its Length is read
            // directly.
            if (filter.family == FamilyBase ? entry.art : filter.family.Length > 0 && entry.family != filter.family)
                return false;
            if (filter.tier > 0 && entry.tier != filter.tier) return false;
            if (filter.state == StateOpen && entry.Locked) return false;
            if (filter.state == StateLocked && !entry.Locked) return false;
            if (filter.teacher.Length > 0 && entry.teacher != filter.teacher) return false;

            // arts match their own element; shapes read any/none/need
            if (filter.element.Length > 0)
            {
                // Arts compare their own element exactly; shapes go through the any/none/need
                // token.
                bool fits = entry.art ? entry.element == filter.element
                                      : ElementFits(entry.shapeElement, filter.element);
                if (!fits) return false;
            }

            // `all` cards pass any pick's filter except odr's
            if (filter.affinity.Length > 0 && entry.affinity != filter.affinity
                && !(entry.affinity == "all" && filter.affinity != BuilderV2Rules.LockOdr))
                return false;

            if (filter.text.Length > 0)
            {
                // The filter text is folded here, but entry.folded is compared as it stands, so it
                // must already be folded. Every space-separated word has to appear somewhere in
                // it, in any order; "vlastr bolt" needs both.
                string text = Fold(filter.text);
                foreach (string word in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    if (entry.folded.IndexOf(word, StringComparison.Ordinal) < 0)
                        return false;
            }
            return true;
        }

        /// <summary>The entries shown, in their given order.</summary>
        public static List<CardEntry> Shown(IEnumerable<CardEntry> entries, CardFilter filter)
        {
            var kept = new List<CardEntry>();
            if (entries == null) return kept;
            foreach (var entry in entries)
                if (Matches(entry, filter)) kept.Add(entry);
            return kept;
        }

        // ------------------------------------------------------------------
        // locks: why a card is locked, the message the hover shows
        // ------------------------------------------------------------------

        /// <summary>
        /// The boss names a boss lock's number counts through, in order.
        /// </summary>
        public static readonly string[] BossTokens = {
            "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
            "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader",
        };

        // the message names, shared with the workshop that renders them
        public const string LockOff      = "off";
        /// <summary>
        /// This value is also compared as an affinity and a shape family ("odr"), both here and in
        /// Matches, so changing it changes those checks too.
        /// </summary>
        public const string LockOdr      = "odr";
        public const string LockClosed   = "closed";
        public const string LockBurned   = "burned";
        public const string LockSpent    = "spent";
        public const string LockRank     = "rank";
        public const string LockBoss     = "boss";
        public const string LockMaster   = "master";
        public const string LockLearn    = "learn";
        public const string LockMasterwork = "masterwork";
        public const string LockStance   = "stance";

        /// <summary>
        /// Why one art card reads locked, and -- for rank, boss and master --
        /// which number: "" taught, else "off", "stance", "odr", "closed",
        /// "burned", "spent", "rank", "boss", "master" or "learn", checked in
        /// that order.
        /// </summary>
        public static string ArtLock(ArtInfo art, LodgeState state, Affinity own,
            int bosses, out string arg)
        {
            arg = "";
            // A null or dead art is "off" before anything else is checked.
            if (art == null || !ArtRules.Live(art)) return LockOff;
            // stances get no workshop card
            if (art.technique) return LockStance;
            // The odr check comes before the efficiency check, so non-Odr owners see "odr" rather
            // than "closed".
            if (art.affinity == BuilderV2Rules.LockOdr && own != Affinity.Odr) return LockOdr;
            if (Efficiency(own, art.affinity) <= 0) return LockClosed;
            // learned: a burned entry is told before a spent one
            bool learned = state != null && state.arts != null && state.arts.Contains(art.id);
            if (learned)
            {
                if (state.artBurned != null && state.artBurned.Contains(art.id)) return LockBurned;
                if (state.artSpent != null && state.artSpent.Contains(art.id)) return LockSpent;
                // Only this path returns "", meaning taught and usable.
                return "";
            }
            // a spent entry is named before any rank number
            if (state != null && state.artSpent != null && state.artSpent.Contains(art.id)) return LockSpent;
            // A null state counts as rank 0.
            if ((state != null ? state.rank : 0) < art.rank)
            {
                arg = art.rank.ToString(CultureInfo.InvariantCulture);
                return LockRank;
            }
            if (bosses < art.bosses)
            {
                // The number is clamped to 1..BossTokens.Length, so art.bosses of 9 reads "7".
                arg = Math.Max(1, Math.Min(BossTokens.Length, art.bosses))
                    .ToString(CultureInfo.InvariantCulture);
                return LockBoss;
            }
            // An empty teacher or "lodge" means the lodge teaches it; any other teacher becomes
            // the arg.
            if (!string.IsNullOrEmpty(art.teacher) && art.teacher != "lodge")
            {
                arg = art.teacher;
                return LockMaster;
            }
            return LockLearn;
        }

        /// <summary>
        /// Why one shape card reads locked: "off", "odr", "closed", "rank",
        /// "boss" or "masterwork", rank before boss like the arts; "" when open.
        /// </summary>
        public static string ShapeLock(ShapeInfo shape, Affinity own,
            int rank, int bosses, int bonus, out string arg)
        {
            arg = "";
            if (shape == null) return LockOff;
            if (shape.family == BuilderV2Rules.LockOdr && own != Affinity.Odr) return LockOdr;
            // A sole shape is closed to every owner whose own family differs, even when its
            // percent is positive.
            if (Budget.FamilyPercent(own, shape.family) <= 0
                || (shape.sole && Budget.FamilyOf(own) != shape.family))
                return LockClosed;
            if (rank < shape.rank)
            {
                arg = shape.rank.ToString(CultureInfo.InvariantCulture);
                return LockRank;
            }
            if (shape.bosses > 0 && bosses < shape.bosses)
            {
                arg = Math.Max(1, Math.Min(BossTokens.Length, shape.bosses))
                    .ToString(CultureInfo.InvariantCulture);
                return LockBoss;
            }
            // A master shape opens only with a positive bonus, after rank and boss have passed.
            if (shape.master && bonus <= 0) return LockMasterwork;
            return "";
        }

        /// <summary>The index after value in a wrapping cycle of count.</summary>
        public static int Next(int value, int count)
        {
            if (count <= 0) return 0;
            // A value of -1 (not found) or count-1 both lead to 0. A value already past the end
            // also wraps to 0.
            int next = value + 1;
            return next < count ? next : 0;
        }

        /// <summary>The filter value after the current one, wrapping
        /// ("all" first); an unknown value is "all".</summary>
        public static string NextOf(IList<string> options, string current)
        {
            if (options == null || options.Count == 0) return "";
            // An unknown current gives index -1, so the first option comes next. With options ["",
            // "a", "b"] and current "b", the result is "".
            int at = options.IndexOf(current ?? "");
            return options[BuilderV2Rules.Next(at, options.Count)];
        }

        /// <summary>The wheel order around the hexagon, from point 0 (north).</summary>
        public static readonly string[] Wheel = { "styrkr", "hamr", "smid", "odr", "stjorn", "skot" };
    }
}
