// Stand-in for the MidgardPlus main mod's TextApi (the main mod is not available here): the words
// of add-ons, read from their embedded "<prefix><Language>.json" files (flat objects of key to
// text), answered in the game's language with English, then the key itself, to fall back on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace MidgardPlus.Api
{
    /// <summary>Translated words of add-ons, and the game tokens that show them.</summary>
    public static class TextApi
    {
        // The files are hand-written, so a comment or a trailing comma does not spoil them.
        private static readonly JsonDocumentOptions Lenient = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true
        };

        private static readonly Dictionary<string, Dictionary<string, string>> Tables =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads every embedded resource of the assembly whose name starts with the prefix and
        /// ends in ".json"; the part after the prefix up to the next dot names the language.
        /// </summary>
        public static void AddTranslations(Assembly assembly, string prefix)
        {
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string language = name.Substring(prefix.Length);
                language = language.Substring(0, language.IndexOf('.'));
                if (language.Length == 0)
                {
                    continue;
                }
                if (!Tables.TryGetValue(language, out Dictionary<string, string> table))
                {
                    Tables[language] = table = new Dictionary<string, string>(StringComparer.Ordinal);
                }
                try
                {
                    using (Stream stream = assembly.GetManifestResourceStream(name))
                    using (JsonDocument json = JsonDocument.Parse(stream, Lenient))
                    {
                        foreach (JsonProperty word in json.RootElement.EnumerateObject())
                        {
                            if (word.Value.ValueKind == JsonValueKind.String)
                            {
                                table[word.Name] = word.Value.GetString();
                            }
                        }
                    }
                    // The game's own localisation learns them too, so "$key" tokens show the words.
                    string tongue = language;
                    Jotunn.Managers.LocalizationManager.Instance.GetLocalization().AddTranslation(ref tongue, new Dictionary<string, string>(table));
                }
                catch (Exception ex)
                {
                    MidgardApi.Log.LogWarning("Could not read the words in " + name + ": " + ex.Message);
                }
            }
        }

        /// <summary>The language the game shows.</summary>
        public static string Current()
        {
            string language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null;
            return string.IsNullOrEmpty(language) ? "English" : language;
        }

        /// <summary>
        /// The key's text in the current language, else in English, else the key itself; format
        /// arguments fill its {0}, {1}... places.
        /// </summary>
        public static string T(this string key, params object[] args)
        {
            if (string.IsNullOrEmpty(key))
            {
                return "";
            }
            string bare = key.TrimStart('$');
            string text = Find(Current(), bare) ?? Find("English", bare) ?? bare;
            if (args == null || args.Length == 0)
            {
                return text;
            }
            try
            {
                return string.Format(CultureInfo.InvariantCulture, text, args);
            }
            catch (FormatException)
            {
                return text;
            }
        }

        /// <summary>The game token ("$key") that the game's localisation turns into the key's text.</summary>
        public static string Token(this string key)
        {
            return string.IsNullOrEmpty(key) || key[0] == '$' ? key ?? "" : "$" + key;
        }

        private static string Find(string language, string key)
        {
            return Tables.TryGetValue(language, out Dictionary<string, string> table) && table.TryGetValue(key, out string text) ? text : null;
        }
    }
}
