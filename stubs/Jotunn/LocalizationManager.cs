// Stand-in for Jotunn's LocalizationManager and CustomLocalization (the Jotunn modding library, not
// available here): words per language that plug-ins add; those of the game's language (with English
// where it has none) become words of the game's Localization.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    /// <summary>Hands out the plug-ins' word list.</summary>
    public class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get { return _instance ?? (_instance = new LocalizationManager()); } }

        public CustomLocalization GetLocalization()
        {
            return _localization;
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>Words by language, then by token.</summary>
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (string.IsNullOrEmpty(language) || words == null) return;
            if (!_words.TryGetValue(language, out Dictionary<string, string> table)) _words[language] = table = new Dictionary<string, string>();
            string shown = Localization.instance.GetSelectedLanguage();
            _words.TryGetValue(shown, out Dictionary<string, string> own);
            foreach (KeyValuePair<string, string> word in words)
            {
                table[word.Key] = word.Value;
                // English stands in for a word the shown language lacks.
                if (language == shown || (language == "English" && (own == null || !own.ContainsKey(word.Key))))
                {
                    Localization.instance.AddWord(word.Key, word.Value);
                }
            }
        }
    }
}
