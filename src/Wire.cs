/*
 * Turns objects into JSON and back, working only from their public instance fields, plus strings,
 * ints, longs, bools, floats, doubles, enums and List<T>. Writing recurses through Write with a
 * StringBuilder. Reading recurses through Read, and every helper advances one shared cursor passed
 * by ref. Both directions share a per-type cache of field lists, so a class writes its fields in
 * the same order every time. Depth and list length are bounded, fields the target class lacks are
 * skipped, and FromJson demands that the whole text is consumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace MidgardPlus.Lodge;

/// <summary>JSON in the one form Lodge's classes take, written by their public fields and read back into them.</summary>
internal static class Wire
{
  /// <summary>How many levels deep a value may be nested.</summary>
  private const int Deepest = 12;
  /// <summary>The most items a list may hold when read.</summary>
  private const int MostRows = 4096;
  /// <summary>
  /// Any run of these characters is taken as a number, and checking it is left to the parser, so
  /// text like "1-2" is taken whole and then refused there.
  /// </summary>
  private const string Digits = "+-0123456789.eE";
  /// <summary>
  /// Keyed by type and only touched inside the lock in Of, so concurrent callers share one cache.
  /// </summary>
  private static readonly Dictionary<Type, FieldInfo[]> Fields = new();

  // ----- writing ---------------------------------------------------

  internal static string ToJson(object value) => ToJson(value, false);
  internal static string ToJson(object? value, bool pretty)
  {
    // A null value writes as an empty string, which FromJson reads back as null.
    if (value == null) return "";
    StringBuilder text = new();
    Write(text, value, value.GetType(), pretty, 0);
    return text.ToString();
  }

  /// <summary>The object the writing was of, or null where there was no writing or no such object.</summary>
  internal static T? FromJson<T>(string? json) where T : class
  {
    // Null or empty input gives null rather than an exception.
    if (string.IsNullOrEmpty(json)) return null;
    int at = 0;
    try
    {
      object? value = Read(typeof(T), json!, ref at, 0);
      // After the value, only whitespace may remain; anything else makes the whole read fail.
      Blank(json!, ref at);
      return at == json!.Length ? value as T : throw new FormatException();
    }
    catch (Exception ex) when (ex is FormatException or OverflowException or IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidCastException)
    {
      // Only these fault kinds become an ArgumentException, and the original message is dropped;
      // any other exception passes through unchanged.
      throw new ArgumentException("JSON parse error");
    }
  }

  /// <summary>A deep copy, made by writing the object and reading it back.</summary>
  internal static T? Copy<T>(T value) where T : class => value == null ? null : FromJson<T>(ToJson(value));

  /// <summary>
  /// Reflects each type once; later calls return the cached array.
  /// </summary>
  private static FieldInfo[] Of(Type type)
  {
    lock (Fields)
    {
      if (!Fields.TryGetValue(type, out FieldInfo[]? infos))
      {
        infos = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        // Sorting by metadata token gives a stable field order instead of whatever order
        // reflection happens to return.
        Array.Sort(infos, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
        Fields[type] = infos;
      }

      return infos;
    }
  }

  private static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

  /// <summary>
  /// In pretty mode this starts a new line indented four spaces per level; compact output gets
  /// nothing.
  /// </summary>
  private static void Line(StringBuilder text, bool pretty, int depth)
  {
    if (!pretty) return;
    text.Append('\n');
    text.Append(' ', depth * 4);
  }

  private static void Write(StringBuilder text, object value, Type type, bool pretty, int depth)
  {
    // The root is depth 0, so values at depths 0 through 12 write and depth 13 throws.
    if (depth > Deepest) throw new InvalidOperationException("The Lodge data is nested too deep to write.");
    // A null string, as a field or list item, writes as "".
    if (type == typeof(string)) { Quote(text, (string)value ?? ""); return; }
    // Invariant culture keeps the text the same whatever the machine's locale.
    if (type == typeof(int)) { text.Append(((int)value).ToString(CultureInfo.InvariantCulture)); return; }
    if (type == typeof(long)) { text.Append(((long)value).ToString(CultureInfo.InvariantCulture)); return; }
    if (type == typeof(bool)) { text.Append((bool)value ? "true" : "false"); return; }

    // Floats round-trip exactly; a value that is not a number writes as 0.
    if (type == typeof(float))
    {
      float f = (float)value;
      // JSON has no literal for NaN or infinity, and Read refuses them, so 0 is written in their
      // place.
      text.Append(float.IsNaN(f) || float.IsInfinity(f) ? "0" : f.ToString("R", CultureInfo.InvariantCulture));
      return;
    }

    if (type == typeof(double))
    {
      double d = (double)value;
      text.Append(double.IsNaN(d) || double.IsInfinity(d) ? "0" : d.ToString("R", CultureInfo.InvariantCulture));
      return;
    }

    if (type.IsEnum) { text.Append(Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }

    if (IsList(type))
    {
      Type item = type.GetGenericArguments()[0];
      IList? list = value as IList;
      // A null list writes as [], so it reads back as an empty list.
      if (list == null || list.Count == 0) { text.Append("[]"); return; }
      text.Append('[');
      for (int i = 0; i < list.Count; i++)
      {
        if (i > 0) text.Append(',');
        Line(text, pretty, depth + 1);
        // Elements are written by the list's item type, not their runtime type, so fields that
        // only a subclass adds are left out.
        Write(text, list[i], item, pretty, depth + 1);
      }

      Line(text, pretty, depth);
      text.Append(']');
      return;
    }

    // Value types not handled above, such as other structs, are refused.
    if (!type.IsClass) throw new InvalidOperationException("The Lodge cannot write a " + type.Name + ".");

    // A field holding nothing writes the same as a freshly made one.
    value ??= Activator.CreateInstance(type)!;
    FieldInfo[] fields = Of(type);
    text.Append('{');
    for (int i = 0; i < fields.Length; i++)
    {
      if (i > 0) text.Append(',');
      Line(text, pretty, depth + 1);
      Quote(text, fields[i].Name);
      text.Append(pretty ? ": " : ":");
      // Null field values go down this path too, so a string becomes "", a list [] and a class a
      // fresh instance.
      Write(text, fields[i].GetValue(value)!, fields[i].FieldType, pretty, depth + 1);
    }

    Line(text, pretty, depth);
    text.Append('}');
  }

  private static void Quote(StringBuilder text, string value)
  {
    text.Append('"');
    foreach (char c in value)
    {
      switch (c)
      {
        case '"': text.Append("\\\""); break;
        case '\\': text.Append("\\\\"); break;
        case '\n': text.Append("\\n"); break;
        case '\r': text.Append("\\r"); break;
        case '\t': text.Append("\\t"); break;
        default:
          if (c < 32) { text.Append("\\u"); text.Append(((int)c).ToString("x4", CultureInfo.InvariantCulture)); }
          else text.Append(c);
          break;
      }
    }
    text.Append('"');
  }

  // ----- reading ---------------------------------------------------

  private static void Blank(string text, ref int at) { while (at < text.Length && char.IsWhiteSpace(text[at])) at++; }

  /// <summary>
  /// Skips no whitespace, so callers call Peek first; it also checks no word boundary, so "trueX"
  /// matches and the next step must reject the "X".
  /// </summary>
  private static bool Word(string text, ref int at, string word)
  {
    if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) return false;
    at += word.Length;
    return true;
  }

  /// <summary>
  /// Advances past whitespace but not past the character returned; running out of text is a
  /// FormatException.
  /// </summary>
  private static char Peek(string text, ref int at) { Blank(text, ref at); return at < text.Length ? text[at] : throw new FormatException(); }

  private static void Expect(string text, ref int at, char c)
  {
    if (Peek(text, ref at) != c) throw new FormatException();
    at++;
  }

  private static string Number(string text, ref int at)
  {
    Blank(text, ref at);
    int start = at;
    while (at < text.Length && Digits.IndexOf(text[at]) >= 0) at++;
    return at > start ? text.Substring(start, at - start) : throw new FormatException();
  }

  /// <summary>
  /// Plain integers parse directly; otherwise the number is read as a double and truncated, so
  /// "1.9e2" gives 190 and "2.7" gives 2.
  /// </summary>
  private static long Whole(string text, ref int at)
  {
    string digits = Number(text, ref at);
    if (long.TryParse(digits, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long value)) return value;

    // A whole number written with a decimal point or an exponent: truncated, and refused when out of range.
    double whole = double.Parse(digits, NumberStyles.Float, CultureInfo.InvariantCulture);
    return double.IsNaN(whole) || whole > long.MaxValue || whole < long.MinValue ? throw new FormatException() : checked((long)whole);
  }

  /// <summary>
  /// No end-of-text check: an unterminated string runs off the end and throws
  /// IndexOutOfRangeException, which FromJson reports as a parse error.
  /// </summary>
  private static string String(string text, ref int at)
  {
    Expect(text, ref at, '"');
    StringBuilder value = new();
    while (true)
    {
      char c = text[at++];
      if (c == '"') return value.ToString();
      if (c != '\\') { value.Append(c); continue; }
      char slash = text[at++];
      switch (slash)
      {
        case 'n': value.Append('\n'); break;
        case 'r': value.Append('\r'); break;
        case 't': value.Append('\t'); break;
        case 'b': value.Append('\b'); break;
        case 'f': value.Append('\f'); break;
        // Exactly four hex digits must follow; fewer left in the text throws
        // ArgumentOutOfRangeException.
        case 'u': value.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)); at += 4; break;
        case '"': case '\\': case '/': value.Append(slash); break;
        default: throw new FormatException();
      }
    }
  }

  /// <summary>A value of no known field, passed over in whatever shape it is.</summary>
  private static void Skip(string text, ref int at, int depth)
  {
    if (depth > Deepest) throw new FormatException();
    char first = Peek(text, ref at);
    if (first == '"') { String(text, ref at); return; }
    if (first == '{' || first == '[')
    {
      char close = first == '{' ? '}' : ']';
      at++;
      // An empty object or array is consumed here, because the loop below expects at least one
      // member.
      if (Peek(text, ref at) == close) { at++; return; }
      while (true)
      {
        // An object member is a quoted key and a colon before its value; array items have neither.
        if (first == '{') { String(text, ref at); Expect(text, ref at, ':'); }
        Skip(text, ref at, depth + 1);
        char c = Peek(text, ref at);
        at++;
        if (c == close) return;
        if (c != ',') throw new FormatException();
      }
    }
    if (Word(text, ref at, "true") || Word(text, ref at, "false") || Word(text, ref at, "null")) return;
    // Anything that is not a string, container or literal must be a number, or Number throws.
    Number(text, ref at);
  }

  /// <remarks>
  /// A document nested deeper than <see cref="Deepest"/> is refused like any other fault.
  /// </remarks>
  private static object? Read(Type type, string text, ref int at, int depth)
  {
    if (depth > Deepest) throw new FormatException();
    // Peeking first skips whitespace and refuses end of text before any type is considered.
    char first = Peek(text, ref at);
    if (type == typeof(string))
    {
      // A null string reads as empty.
      if (Word(text, ref at, "null")) return "";
      return String(text, ref at);
    }
    // The checked cast refuses values out of int range; for example 3000000000 throws
    // OverflowException.
    if (type == typeof(int)) return checked((int)Whole(text, ref at));
    if (type == typeof(long)) return Whole(text, ref at);
    if (type == typeof(bool)) { if (Word(text, ref at, "true")) return true; if (Word(text, ref at, "false")) return false; throw new FormatException(); }

    // Floats and doubles are read as doubles; a float is clamped to its range.
    if (type == typeof(float) || type == typeof(double))
    {
      double value = double.Parse(Number(text, ref at), NumberStyles.Float, CultureInfo.InvariantCulture);
      if (double.IsNaN(value) || double.IsInfinity(value)) throw new FormatException();
      // A float out of range is clamped, so 1e39 reads as float.MaxValue.
      return type == typeof(double) ? (object)value : (float)Math.Max(float.MinValue, Math.Min(float.MaxValue, value));
    }

    // Enum.ToObject accepts any int, including ones with no named member.
    if (type.IsEnum) return Enum.ToObject(type, checked((int)Whole(text, ref at)));

    if (IsList(type))
    {
      Type item = type.GetGenericArguments()[0];
      IList list = (IList)Activator.CreateInstance(type)!;
      // A null list reads as an empty list, matching how Write writes a null list.
      if (Word(text, ref at, "null")) return list;
      Expect(text, ref at, '[');
      if (Peek(text, ref at) == ']') { at++; return list; }
      while (true)
      {
        // Checked before each element, so a list holds at most 4096 items.
        if (list.Count >= MostRows) throw new FormatException();
        object? element = Read(item, text, ref at, depth + 1);
        // Null elements, such as a class item written as null, are dropped, so later items move
        // up.
        if (element != null) list.Add(element);
        char c = Peek(text, ref at);
        at++;
        if (c == ']') return list;
        if (c != ',') throw new FormatException();
      }
    }

    if (!type.IsClass) throw new FormatException();

    // An object written as null reads as null.
    if (first != '{') { if (Word(text, ref at, "null")) return null; throw new FormatException(); }
    // The type needs a parameterless constructor; fields missing from the text keep the values it
    // gives them.
    object made = Activator.CreateInstance(type)!;
    FieldInfo[] fields = Of(type);
    at++;
    if (Peek(text, ref at) == '}') { at++; return made; }
    while (true)
    {
      string name = String(text, ref at);
      Expect(text, ref at, ':');
      FieldInfo? field = null;
      // Names match exactly and case-sensitively; with a repeated key, the later value wins.
      for (int i = 0; i < fields.Length; i++) if (fields[i].Name == name) { field = fields[i]; break; }
      if (field == null)
      {
        // A field this class does not have, passed over whatever shape it is.
        Skip(text, ref at, depth + 1);
      }
      else
      {
        object? got = Read(field.FieldType, text, ref at, depth + 1);
        // A null read leaves the constructed value in place instead of setting the field to null.
        if (got != null) field.SetValue(made, got);
      }
      char c = Peek(text, ref at);
      at++;
      if (c == '}') return made;
      if (c != ',') throw new FormatException();
    }
  }
}
