using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace MidgardPlus.Lodge
{
    /// <summary>
    /// Words translated in JSON files built into the Lodge.
    /// Adding a language is a matter of adding a file; this reads which ones are there.
    ///
    /// English is the reference. Where a language has no word for something yet, the English
    /// one shows, and where English has none either, a blank.
    /// </summary>
    public static class Words
    {
        /// <summary>
        /// Resource names are the default namespace, the folder, then the file; only this prefix
        /// marks a translation file.
        /// </summary>
        private const string ResourcePrefix = "MidgardPlusLodge.Translations.";
        private const char Quote = '"', Slash = '\\';

        /// <summary>
        /// Null until the first lookup, and again after Forget; every read goes through All so it
        /// fills lazily.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _all;

        /// <summary>Languages there are words for, reference first.</summary>
        public static readonly string[] Languages =
            { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };

        /// <summary>One word, in the language's own. Falls back to English, then to blank.</summary>
        public static string In(string language, string key)
        {
            var all = All();
            // A key missing from the asked language falls through to English, and a missing
            // English key gives an empty string rather than null.
            if (all.TryGetValue(language, out var own) && own.TryGetValue(key, out var word)) return word;
            return all.TryGetValue("English", out var reference) && reference.TryGetValue(key, out var fallback)
                ? fallback
                : "";
        }

        /// <summary>True if this custom word is written in that language.</summary>
        public static bool Has(string language, string key) =>
            All().TryGetValue(language, out var own) && own.ContainsKey(key);

        /// <summary>Drops the words read so far, so the next lookup reads them again.</summary>
        internal static void Forget() => _all = null;

        private static Dictionary<string, Dictionary<string, string>> All()
        {
            if (_all != null) return _all;

            // Language names match whatever case the caller uses, while keys inside a language
            // stay case-sensitive.
            _all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var assembly = Assembly.GetExecutingAssembly();
            foreach (var name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(ResourcePrefix, StringComparison.Ordinal)) continue;
                if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) continue;

                // MidgardPlusLodge.Translations.<Language>.json
                var rest = name.Substring(ResourcePrefix.Length);
                var split = rest.IndexOf('.');
                // A name with no dot after the prefix, or one starting with a dot, names no
                // language and is skipped.
                if (split <= 0) continue;

                var language = rest.Substring(0, split);
                // Two files for the same language merge into one table; a later key overwrites an
                // earlier one.
                if (!_all.TryGetValue(language, out var into))
                {
                    into = new Dictionary<string, string>(StringComparer.Ordinal);
                    _all[language] = into;
                }

                // A broken file only logs; the language stays with whatever keys were read before
                // the failure.
                try
                {
                    using (var stream = assembly.GetManifestResourceStream(name))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        Read(reader.ReadToEnd(), into);
                }
                catch (Exception error)
                {
                    Plugin.Log.LogWarning($"Could not read {name}: {error.Message}");
                }
            }
            return _all;
        }

        /// <summary>Flat JSON: "key": "text", strings only, nothing nested.</summary>
        private static void Read(string json, Dictionary<string, string> into)
        {
            // Scans for quoted strings in pairs, ignoring braces, commas and whitespace, so any
            // non-string value would shift the pairing.
            int at = 0;
            while (true)
            {
                var key = Quoted(json, ref at);
                if (key == null) break;

                while (at < json.Length && json[at] != ':') at++;

                var value = Quoted(json, ref at);
                // A key with no value after it is dropped rather than stored as blank.
                if (value == null) break;

                into[key] = value;
            }
        }

        /// <summary>The next quoted run, closing quote moved past. Null at the end.</summary>
        private static string Quoted(string json, ref int at)
        {
            while (at < json.Length && json[at] != Quote) at++;
            if (at >= json.Length) return null;
            // Steps past the opening quote so the run starts on its first character.
            at++;

            var text = new StringBuilder();
            while (at < json.Length && json[at] != Quote)
            {
                var c = json[at++];
                // A backslash as the very last character is kept as itself.
                if (c != Slash || at >= json.Length) { text.Append(c); continue; }

                var escape = json[at++];
                switch (escape)
                {
                    case 'n': text.Append('\n'); break;
                    // Carriage returns are dropped so line breaks come out as a single newline.
                    case 'r': break;
                    case 't': text.Append('\t'); break;
                    case 'u':
                        // An escape with fewer than four hex digits leaves nothing and carries on
                        // from the character after the u.
                        if (at + 4 <= json.Length && int.TryParse(
                            json.Substring(at, 4),
                            NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture,
                            out var code))
                        {
                            text.Append((char)code);
                            at += 4;
                        }
                        break;
                    // Any other escape keeps the escaped character, so an escaped quote or
                    // backslash comes through as itself.
                    default: text.Append(escape); break;
                }
            }
            // Steps past the closing quote; on an unclosed run this leaves the position past the
            // end, so the next search stops.
            at++;
            return text.ToString();
        }
    }
}
