using System;

namespace MidgardPlus.Lodge
{
    // A short plainer meaning kept beside a name. Every lookup falls back to the name alone when
    // the gloss is missing, for a language catalogue that has not reached one key yet.
    public static class Glossary
    {
        /// <summary>
        /// Supplied from outside. While it is unset, Look returns the key itself and Has reports
        /// nothing as known.
        /// </summary>
        public static Func<string, string> Text;

        public static Func<string, bool> Known;

        /// <summary>
        /// Example: "lodge_shape_fire.bolt_name" becomes "lodge_shape_fire_bolt_name". Null or
        /// empty gives empty.
        /// </summary>
        public static string Key(string key)
        {
            // Localisation keys hold no dot, so dots fold to underscores.
            return string.IsNullOrEmpty(key) ? "" : key.Replace('.', '_');
        }

        public static string ShapeKey(string shapeId, string part)
        {
            return Key("lodge_shape_" + shapeId + "_" + part);
        }

        // The gloss key that goes with a name key. A stance name takes its short text; a tier takes
        // the meaning of its numeral; anything else takes its own gloss.
        public static string GlossKey(string nameKey)
        {
            if (string.IsNullOrEmpty(nameKey))
            {
                return "";
            }

            // Examples: "lodge_stance_wolf_name" gives "lodge_stance_wolf_short", "lodge_tier_3"
            // gives "lodge_tier_meaning_3", and "lodge_oath_x_name" gives "lodge_oath_x_gloss".
            nameKey = Key(nameKey);
            if (nameKey.StartsWith("lodge_stance_", StringComparison.Ordinal) && nameKey.EndsWith("_name", StringComparison.Ordinal))
            {
                return nameKey.Substring(0, nameKey.Length - "_name".Length) + "_short";
            }

            int tier;
            // A tier suffix that is not a whole number, such as "lodge_tier_x", falls through to
            // the general rule.
            if (nameKey.StartsWith("lodge_tier_", StringComparison.Ordinal) && int.TryParse(nameKey.Substring("lodge_tier_".Length), out tier))
            {
                return "lodge_tier_meaning_" + tier.ToString();
            }

            return nameKey.EndsWith("_name", StringComparison.Ordinal) ? nameKey.Substring(0, nameKey.Length - "_name".Length) + "_gloss" : nameKey + "_gloss";
        }

        // A name followed by its gloss, unless there is no gloss or the name already carries it.
        public static string Join(string name, string gloss)
        {
            name = name ?? "";
            if (string.IsNullOrEmpty(gloss) || name.Length == 0)
            {
                return name;
            }

            string text = gloss.Trim();
            // Containment ignores case, so "Fire Bolt" with the gloss "bolt" is returned
            // unchanged.
            if (text.Length == 0 || name.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return name;
            }

            return name + " (" + text + ")";
        }

        // The name with its gloss on a line of its own, or the name alone when the gloss adds nothing.
        public static string Under(string name, string gloss)
        {
            string joined = Join(name, gloss);
            // Comparing with the bare name tells whether Join added the gloss. Only then is the
            // gloss put on its own line.
            return joined == (name ?? "") ? joined : name + "\n" + gloss.Trim();
        }

        // The gloss a name carries, or nothing when none stands in the catalogue.
        public static string GlossOf(string nameKey)
        {
            string key = GlossKey(nameKey);

            // Has is checked first because Look returns the key itself while Text is unset, which
            // would show a raw key as the gloss.
            return key.Length > 0 && Has(key) ? Look(key) : "";
        }

        public static string Named(string nameKey)
        {
            return Join(Look(nameKey), GlossOf(nameKey));
        }

        public static string NamedUnder(string nameKey)
        {
            return Under(Look(nameKey), GlossOf(nameKey));
        }

        public static string Shape(string shapeId)
        {
            return Named(ShapeKey(shapeId, "name"));
        }

        public static string Stance(string stanceId)
        {
            return Named("lodge_stance_" + stanceId + "_name");
        }

        public static string Affinity(string family)
        {
            return Named("lodgew_aff_" + family);
        }

        public static string Oath(string oathId)
        {
            return Named("lodge_oath_" + oathId + "_name");
        }

        public static string Combo(string comboId)
        {
            return Named("lodge_combo_" + comboId + "_name");
        }

        public static string Path(string pathId)
        {
            return Named("lodge_path_" + pathId + "_name");
        }

        public static string Tier(int tier)
        {
            return Named("lodge_tier_" + tier.ToString());
        }

        public static string ArtTier(string tierId)
        {
            // A null or empty tier id is shown as the "plain" tier.
            return Named("lodge_art_tier_" + (string.IsNullOrEmpty(tierId) ? "plain" : tierId) + "_name");
        }

        public static string Master(string masterId)
        {
            return Named("lodge_art_master_" + masterId + "_name");
        }

        private static bool Has(string key)
        {
            Func<string, bool> known = Known;

            // A throwing delegate counts as not known rather than breaking the label.
            try
            {
                return known != null && known(Key(key));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Look(string key)
        {
            Func<string, string> lookup = Text;

            // If the lookup throws, the key itself is shown.
            try
            {
                return lookup == null ? key ?? "" : lookup(Key(key)) ?? "";
            }
            catch (Exception)
            {
                return key ?? "";
            }
        }
    }
}
