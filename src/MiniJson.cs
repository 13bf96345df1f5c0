/*
 * Turns JSON text into plain objects by recursive descent and reads typed fields from them. Parse
 * builds a tree of Dictionary<string, object> for objects, List<object> for arrays, and string,
 * double, bool or null for leaves. One cursor is passed by reference through the readers, each of
 * which leaves it just past what it consumed. The typed accessors then read that tree and return a
 * fallback when a key is absent or holds another type, so Catalog needs no casts of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Lodge
{
    // Just the shape the catalogue file has, read in the invariant culture so a decimal never turns
    // on the client's culture. A file that will not read is refused as a whole, so the catalogue
    // never loads half written and whatever was loaded before stands.
    internal static class MiniJson
    {
        /// <summary>
        /// Every character a number may contain. Value takes the longest run of these and leaves
        /// checking the run to double.Parse.
        /// </summary>
        private const string Digits = "+-0123456789.eE";

        internal static object Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            int at = 0;

            try
            {
                object value = Value(text, ref at, 0);

                Blank(text, ref at);

                // Text after the first value fails the whole parse, so {}x gives null.
                return at == text.Length ? value : null;
            }
            catch (FormatException)
            {
                return null;
            }
            catch (IndexOutOfRangeException)
            {
                // Running past the end inside an unclosed object, array or string throws an index
                // exception, which is refused here.
                return null;
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
            catch (OverflowException)
            {
                return null;
            }
        }

        internal static Dictionary<string, object> Map(object value)
        {
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// A missing key or a non-array value gives a new empty list, so callers can loop without
        /// checks.
        /// </summary>
        internal static List<object> Rows(Dictionary<string, object> map, string key)
        {
            object value;

            if (map != null && map.TryGetValue(key, out value) && value is List<object> list)
            {
                return list;
            }

            return new List<object>();
        }

        internal static string Text(Dictionary<string, object> map, string key, string fallback)
        {
            object value;

            return map != null && map.TryGetValue(key, out value) && value is string text ? text : fallback;
        }

        internal static float Number(Dictionary<string, object> map, string key, float fallback = 0f)
        {
            object value;

            // Every JSON number is a double, narrowed here to float. A string or bool under the
            // key gives the fallback.
            return map != null && map.TryGetValue(key, out value) && value is double number ? (float)number : fallback;
        }

        internal static int Whole(Dictionary<string, object> map, string key, int fallback = 0)
        {
            object value;

            // Rounds with Math.Round's default ties-to-even, so 2.5 reads as 2 and 3.5 as 4. A
            // non-number gives the fallback.
            return map != null && map.TryGetValue(key, out value) && value is double number ? (int)Math.Round(number) : fallback;
        }

        internal static bool Flag(Dictionary<string, object> map, string key, bool fallback = false)
        {
            object value;

            // Only a JSON true or false counts, so the string "true" or the number 1 gives the
            // fallback.
            return map != null && map.TryGetValue(key, out value) && value is bool flag ? flag : fallback;
        }

        internal static List<string> Texts(Dictionary<string, object> map, string key)
        {
            List<string> list = new List<string>();

            foreach (object row in Rows(map, key))
            {
                // Items that are not strings are skipped, so ["a", 1] gives just a.
                string text = row as string;
                if (text != null)
                {
                    list.Add(text);
                }
            }

            return list;
        }

        private static void Blank(string text, ref int at)
        {
            // char.IsWhiteSpace accepts more than the four JSON whitespace characters, such as a
            // non-breaking space.
            while (at < text.Length && char.IsWhiteSpace(text[at]))
            {
                at++;
            }
        }

        private static object Value(string text, ref int at, int depth)
        {
            // A value more than 32 levels below the root is refused before recursion goes deeper.
            if (depth > 32)
            {
                throw new FormatException();
            }

            Blank(text, ref at);

            if (at >= text.Length)
            {
                throw new FormatException();
            }

            char mark = text[at];

            if (mark == '{') return Object(text, ref at, depth);
            if (mark == '[') return Array(text, ref at, depth);
            if (mark == '"') return String(text, ref at);
            // Word matches a prefix only, so truex reads as true and the leftover x then fails the
            // enclosing container or Parse.
            if (Word(text, ref at, "true")) return true;
            if (Word(text, ref at, "false")) return false;
            if (Word(text, ref at, "null")) return null;

            // A run such as 1-2 is taken whole and then rejected by double.Parse, which fails the
            // parse.
            int split = at;
            while (at < text.Length && Digits.IndexOf(text[at]) >= 0)
            {
                at++;
            }

            if (at == split)
            {
                // A character that starts no value, such as a stray comma or closing bracket, ends
                // here.
                throw new FormatException();
            }

            return double.Parse(text.Substring(split, at - split), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Word(string text, ref int at, string word)
        {
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0)
            {
                return false;
            }

            at += word.Length;

            return true;
        }

        private static Dictionary<string, object> Object(string text, ref int at, int depth)
        {
            Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);

            at++;
            Blank(text, ref at);

            if (text[at] == '}')
            {
                at++;

                return map;
            }

            for (; ; )
            {
                Blank(text, ref at);

                // Keys must be quoted, which also refuses a trailing comma before the closing
                // brace.
                if (text[at] != '"')
                {
                    throw new FormatException();
                }

                string key = String(text, ref at);

                Blank(text, ref at);

                if (text[at] != ':')
                {
                    throw new FormatException();
                }

                at++;

                // A repeated key keeps its last value.
                map[key] = Value(text, ref at, depth + 1);

                Blank(text, ref at);

                // Anything other than a comma ends the members, and the closing brace is then
                // required.
                if (text[at] != ',')
                {
                    break;
                }

                at++;
            }

            if (text[at] != '}')
            {
                throw new FormatException();
            }

            at++;

            return map;
        }

        private static List<object> Array(string text, ref int at, int depth)
        {
            List<object> list = new List<object>();

            at++;
            Blank(text, ref at);

            if (text[at] == ']')
            {
                at++;

                return list;
            }

            for (; ; )
            {
                // A trailing comma brings Value to the closing bracket, which starts no value and
                // so fails.
                list.Add(Value(text, ref at, depth + 1));

                Blank(text, ref at);

                if (text[at] != ',')
                {
                    break;
                }

                at++;
            }

            if (text[at] != ']')
            {
                throw new FormatException();
            }

            at++;

            return list;
        }

        private static string String(string text, ref int at)
        {
            StringBuilder sb = new StringBuilder();

            at++;

            for (; ; )
            {
                // An unclosed string runs off the end and throws, which Parse turns into null.
                char c = text[at++];

                if (c == '"')
                {
                    return sb.ToString();
                }

                if (c != '\\')
                {
                    sb.Append(c);

                    continue;
                }

                char escaped = text[at++];

                switch (escaped)
                {
                    case 'n': sb.Append('\n'); continue;
                    case 't': sb.Append('\t'); continue;
                    case 'r': sb.Append('\r'); continue;
                    case 'b': sb.Append('\b'); continue;
                    case 'f': sb.Append('\f'); continue;
                    case 'u':
                        // Exactly four hex digits make one UTF-16 char, so a character outside the
                        // basic plane arrives as two escapes that join in the builder.
                        sb.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        continue;
                }

                // Any other escaped character stands for itself, which covers \", \\ and \/.
                sb.Append(escaped);
            }
        }
    }
}
