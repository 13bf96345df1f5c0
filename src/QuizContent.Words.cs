/*
 * Looks up translated strings by language and key in JSON files embedded in the assembly, which
 * are loaded into a cached table on the first lookup. All builds that table from the resource
 * names, and Read and Quoted pull quoted strings out of each file as key and value pairs. Forget
 * drops the cache so the next lookup reads the files again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace MidgardPlus.Lodge
{
	public static class Words
	{
		private const string ResourcePrefix = "MidgardPlusLodge.Translations.";

		private const char Quote = '"';

		private const char Slash = '\\';

		private static Dictionary<string, Dictionary<string, string>> _all;

		public static readonly string[] Languages = new[] { "English", "Russian", "Spanish", "Portuguese_Brazilian", "Italian" };

		/// <summary>
		/// Tries the language first, then English, then returns an empty string, so an unknown
		/// language acts like English.
		/// </summary>
		public static string In(string language, string key)
		{
			Dictionary<string, Dictionary<string, string>> dictionary = All();
			if (dictionary.TryGetValue(language, out var value) && value.TryGetValue(key, out var value2))
			{
				return value2;
			}
			if (!dictionary.TryGetValue("English", out var value3) || !value3.TryGetValue(key, out var value4))
			{
				return "";
			}
			return value4;
		}

		/// <summary>
		/// Unlike In, this checks only the named language and never falls back to English.
		/// </summary>
		public static bool Has(string language, string key)
		{
			if (All().TryGetValue(language, out var value))
			{
				return value.ContainsKey(key);
			}
			return false;
		}

		internal static void Forget()
		{
			_all = null;
		}

		private static Dictionary<string, Dictionary<string, string>> All()
		{
			if (_all != null)
			{
				return _all;
			}
			// Language names match regardless of case, while keys inside a language are
			// case-sensitive.
			_all = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
			Assembly executingAssembly = Assembly.GetExecutingAssembly();
			foreach (string item in executingAssembly.GetManifestResourceNames())
			{
				if (!item.StartsWith("MidgardPlusLodge.Translations.", StringComparison.Ordinal) || !item.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				string text = item.Substring("MidgardPlusLodge.Translations.".Length);
				// The language is the text up to the first dot after the prefix, so
				// "MidgardPlusLodge.Translations.Russian.json" gives "Russian"; a name with
				// nothing before that dot is skipped.
				int num = text.IndexOf('.');
				if (num <= 0)
				{
					continue;
				}
				string key = text.Substring(0, num);
				// Files that name the same language merge into one table, and a repeated key keeps
				// the last value read.
				if (!_all.TryGetValue(key, out var value))
				{
					value = (_all[key] = new Dictionary<string, string>(StringComparer.Ordinal));
				}
				try
				{
					using Stream stream = executingAssembly.GetManifestResourceStream(item);
					using StreamReader streamReader = new StreamReader(stream, Encoding.UTF8);
					Read(streamReader.ReadToEnd(), value);
				}
				catch (Exception ex)
				{
					// A file that fails keeps the pairs read before the failure.
					Plugin.Log.LogWarning("Could not read " + item + ": " + ex.Message);
				}
			}
			return _all;
		}

		private static void Read(string json, Dictionary<string, string> into)
		{
			int at = 0;
			while (true)
			{
				// Quoted strings are taken in pairs as key and value; a key with no value after it
				// ends the file.
				string text = Quoted(json, ref at);
				if (text == null)
				{
					break;
				}
				while (at < json.Length && json[at] != ':')
				{
					at++;
				}
				string text2 = Quoted(json, ref at);
				if (text2 == null)
				{
					break;
				}
				into[text] = text2;
			}
		}

		private static string Quoted(string json, ref int at)
		{
			while (at < json.Length && json[at] != '"')
			{
				at++;
			}
			if (at >= json.Length)
			{
				return null;
			}
			at++;
			StringBuilder stringBuilder = new StringBuilder();
			while (at < json.Length && json[at] != '"')
			{
				char c = json[at++];
				// A backslash at the very end of the text is kept as it is.
				if (c != '\\' || at >= json.Length)
				{
					stringBuilder.Append(c);
					continue;
				}
				switch (json[at++])
				{
				case 'n':
					stringBuilder.Append('\n');
					break;
				case 't':
					stringBuilder.Append('\t');
					break;
				// When four hex digits do not follow, nothing is added here and those characters
				// are read as plain text.
				case 'u':
				{
					if (at + 4 > json.Length)
					{
						break;
					}
					if (int.TryParse(json.Substring(at, 4), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var result))
					{
						stringBuilder.Append((char)result);
						at += 4;
					}
					break;
				}
				case 'r':
					break;
				// Other escapes, such as a quote or a backslash, keep the escaped character
				// itself.
				default:
					stringBuilder.Append(json[at - 1]);
					break;
				}
			}
			// With no closing quote this moves past the end, so the next call returns null.
			at++;
			return stringBuilder.ToString();
		}
	}
}
