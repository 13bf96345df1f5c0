// Stand-in for Valheim's Localization (the game's assembly, not available here), written for this project:
// the word list of the chosen language. Localize replaces each "$token" that has a word with it and
// leaves the others as they are; mods add words (Jotunn's LocalizationManager through AddWord).
using System.Collections.Generic;
using System.Text;

/// <summary>The game's translations.</summary>
public class Localization
{
    private static Localization s_instance;

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private string m_language = "English";

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds or replaces the word for the token (given without its "$").</summary>
    public void AddWord(string key, string text)
    {
        m_translations[key.TrimStart('$')] = text;
    }

    /// <summary>The text with every known "$token" replaced by its word.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0)
        {
            return text;
        }
        var result = new StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_' || text[end] == '-'))
                {
                    end++;
                }
                string token = text.Substring(i + 1, end - i - 1);
                if (token.Length > 0 && m_translations.TryGetValue(token, out string word))
                {
                    result.Append(word);
                    i = end;
                    continue;
                }
            }
            result.Append(text[i]);
            i++;
        }
        return result.ToString();
    }
}
