/*
 * Parses JSON text into plain objects: objects become ordinal-keyed dictionaries, arrays become
 * lists, numbers become doubles, and strings, booleans and null keep their kind. Parse drives a
 * recursive descent through Value, Object, Array and String, which share one cursor passed by
 * reference. Malformed input surfaces as an exception that Parse turns into a null result. The
 * typed readers then pull fields out of a parsed object, each returning the caller's fallback when
 * the map is null, the key is missing or the value has the wrong kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Lodge {
    /// <summary>A minimal JSON reader for the catalog.</summary>
    internal static class MiniJson {
        /// <summary>
        /// Characters a number may contain. Value takes the longest run of them and lets
        /// double.Parse decide validity, so 1e3 gives 1000 while 1-2 throws and fails the whole
        /// parse.
        /// </summary>
        private const string Digits = "+-0123456789.eE";

        internal static object Parse(string text) {
            if (string.IsNullOrEmpty(text)) {
                return null;
            }
            int at = 0;
            // Each failure the parsers raise is caught here, so callers only ever see null. A
            // document that is literally null also gives null, so the two cannot be told apart.
            try {
                object value = Value(text, ref at, 0);
                Blank(text, ref at);
                // Anything other than whitespace after the first value makes the result null, so
                // "{} x" fails.
                return at == text.Length ? value : null;
            } catch (FormatException) {
                return null;
            } catch (IndexOutOfRangeException) {
                return null;
            } catch (ArgumentOutOfRangeException) {
                return null;
            } catch (OverflowException) {
                return null;
            }
        }

        /// <summary>
        /// Returns null for anything that is not a parsed object, and the readers below treat a
        /// null map as one with no keys.
        /// </summary>
        internal static Dictionary<string, object> Map(object value) {
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// Returns the parsed list itself when present, otherwise a new empty list, so callers can
        /// loop without checks; a value of another kind counts as missing.
        /// </summary>
        internal static List<object> Rows(Dictionary<string, object> map, string key) {
            object value;
            if (map != null && map.TryGetValue(key, out value) && value is List<object>) {
                return (List<object>)value;
            }
            return new List<object>();
        }

        /// <summary>
        /// Only a real JSON string qualifies; a number or null under the key yields the fallback.
        /// </summary>
        internal static string Text(Dictionary<string, object> map, string key, string fallback) {
            object value;
            return map != null && map.TryGetValue(key, out value) && value is string
                ? (string)value
                : fallback;
        }

        /// <summary>
        /// Numbers are stored as double and narrowed to float here, so any precision beyond float
        /// is lost.
        /// </summary>
        internal static float Number(Dictionary<string, object> map, string key, float fallback) {
            object value;
            return map != null && map.TryGetValue(key, out value) && value is double
                ? (float)(double)value
                : fallback;
        }

        /// <summary>
        /// Math.Round by default rounds halves to the even neighbour, so 2.5 gives 2, 3.5 gives 4
        /// and 2.4 gives 2.
        /// </summary>
        internal static int Whole(Dictionary<string, object> map, string key, int fallback) {
            object value;
            return map != null && map.TryGetValue(key, out value) && value is double
                ? (int)Math.Round((double)value)
                : fallback;
        }

        /// <summary>
        /// Accepts only the literals true and false; numbers or strings under the key give the
        /// fallback.
        /// </summary>
        internal static bool Flag(Dictionary<string, object> map, string key, bool fallback) {
            object value;
            return map != null && map.TryGetValue(key, out value) && value is bool
                ? (bool)value
                : fallback;
        }

        /// <summary>
        /// Items that are not strings are skipped, so ["a", 1, "b"] gives a and b.
        /// </summary>
        internal static List<string> Texts(Dictionary<string, object> map, string key) {
            List<string> result = new List<string>();
            foreach (object entry in Rows(map, key)) {
                if (entry is string) {
                    result.Add((string)entry);
                }
            }
            return result;
        }

        private static void Blank(string text, ref int at) {
            while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        }

        private static object Value(string text, ref int at, int depth) {
            // Depth counts nesting from zero at the top value. A value more than 32 levels deep
            // fails the parse, which bounds the recursion.
            if (depth > 32) {
                throw new FormatException();
            }
            Blank(text, ref at);
            if (at >= text.Length) {
                throw new FormatException();
            }
            char c = text[at];
            if (c == '{') {
                return Object(text, ref at, depth);
            }
            if (c == '[') {
                return Array(text, ref at, depth);
            }
            if (c == '"') {
                return String(text, ref at);
            }
            // Word advances the cursor only on a match, so a failed check leaves it in place for
            // the next test.
            if (Word(text, ref at, "true")) {
                return true;
            }
            if (Word(text, ref at, "false")) {
                return false;
            }
            if (Word(text, ref at, "null")) {
                return null;
            }
            // Anything not matched so far must start a number; if no number character is here, the
            // input is invalid.
            int start = at;
            while (at < text.Length && Digits.IndexOf(text[at]) >= 0) at++;
            if (at == start) {
                throw new FormatException();
            }
            // InvariantCulture keeps '.' as the decimal point whatever the machine's locale.
            return double.Parse(text.Substring(start, at - start), NumberStyles.Float,
                CultureInfo.InvariantCulture);
        }

        private static bool Word(string text, ref int at, string word) {
            // A literal cut short at the end of the input compares unequal here instead of reading
            // past the end.
            if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) {
                return false;
            }
            at += word.Length;
            return true;
        }

        private static Dictionary<string, object> Object(string text, ref int at, int depth) {
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            // Steps past the opening brace, which Value has already checked.
            at++;
            Blank(text, ref at);
            // Reading text[at] at the end of input throws IndexOutOfRangeException, which Parse
            // catches, so an unclosed object fails the parse.
            if (text[at] == '}') {
                at++;
                return result;
            }
            while (true) {
                Blank(text, ref at);
                // After a comma a key must follow, so a trailing comma such as {"a":1,} is
                // rejected.
                if (text[at] != '"') {
                    throw new FormatException();
                }
                string name = String(text, ref at);
                Blank(text, ref at);
                if (text[at] != ':') {
                    throw new FormatException();
                }
                at++;
                // A repeated key keeps its last value because the indexer overwrites; member
                // values are parsed one level deeper.
                result[name] = Value(text, ref at, depth + 1);
                Blank(text, ref at);
                // Anything but a comma ends the member list, and the closing brace must then be
                // the next character.
                if (text[at] != ',') {
                    break;
                }
                at++;
            }
            if (text[at] == '}') {
                at++;
                return result;
            }
            throw new FormatException();
        }

        private static List<object> Array(string text, ref int at, int depth) {
            List<object> result = new List<object>();
            at++;
            Blank(text, ref at);
            if (text[at] == ']') {
                at++;
                return result;
            }
            while (true) {
                // After a comma another value must follow, so a trailing comma fails because ']'
                // cannot start a value.
                result.Add(Value(text, ref at, depth + 1));
                Blank(text, ref at);
                if (text[at] != ',') {
                    break;
                }
                at++;
            }
            if (text[at] == ']') {
                at++;
                return result;
            }
            throw new FormatException();
        }

        /// <summary>
        /// Called with the cursor on the opening quote; returns with it just past the closing
        /// quote.
        /// </summary>
        private static string String(string text, ref int at) {
            StringBuilder builder = new StringBuilder();
            at++;
            while (true) {
                // Running past the end without a closing quote throws IndexOutOfRangeException,
                // which Parse turns into null.
                char c = text[at++];
                if (c == '"') {
                    return builder.ToString();
                }
                if (c != '\\') {
                    builder.Append(c);
                    continue;
                }
                char next = text[at++];
                switch (next) {
                    case 'n': builder.Append('\n'); break;
                    case 't': builder.Append('\t'); break;
                    case 'r': builder.Append('\r'); break;
                    case 'b': builder.Append('\b'); break;
                    case 'f': builder.Append('\f'); break;
                    case 'u':
                        builder.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    // Any other escaped character is kept as it stands, which covers \", \\ and
                    // \/.
                    default: builder.Append(next); break;
                }
            }
        }
    }
}
