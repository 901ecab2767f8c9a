/*
 * Turns dictionaries, lists, strings, numbers and bools into JSON text, and parses JSON text back
 * into the same kinds of objects. Write hands the value to Append, which calls itself for each
 * nested dictionary entry or list item. Parse reads through ParseValue, and the helpers beneath it
 * all move one shared cursor index passed by ref. Malformed input throws FormatException. Parsed
 * numbers always come back as double, never as an integer type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace ZalraLor
{
    /// <summary>
    /// A small JSON writer and reader, enough for the messages this mod sends
    /// and receives.
    /// </summary>
    internal static class Json
    {
        public static string Write(object value)
        {
            var sb = new StringBuilder();
            Append(sb, value);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            switch (v)
            {
                // This case must stay ahead of the IEnumerable case, because a string is also
                // enumerable and would otherwise be written as an array of characters.
                case string s: AppendString(sb, s); return;
                case bool b: sb.Append(b ? "true" : "false"); return;
                // The invariant culture keeps integers as plain digits with an ASCII minus sign,
                // whatever the machine's locale.
                case int _: case long _: case short _: case byte _: case uint _: case ulong _:
                    sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return;
                case float _: case double _: case decimal _:
                    // A float is widened to double before printing, so 0.1f is written as
                    // 0.10000000149011612 by the round-trip "R" format.
                    double d = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                    // NaN and infinity are not JSON; null keeps the message valid.
                    sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null"
                        : d.ToString("R", CultureInfo.InvariantCulture));
                    return;
                // Only IDictionary<string, object> matches here. A Dictionary<string, int> is not
                // one, so it falls to the list case below.
                case IDictionary<string, object> map:
                    sb.Append('{'); bool first = true;
                    foreach (KeyValuePair<string, object> kv in map)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        AppendString(sb, kv.Key); sb.Append(':'); Append(sb, kv.Value);
                    }
                    sb.Append('}'); return;
                case IEnumerable list:
                    sb.Append('['); bool firstItem = true;
                    foreach (object o in list)
                    {
                        if (!firstItem) sb.Append(',');
                        firstItem = false;
                        Append(sb, o);
                    }
                    sb.Append(']'); return;
                // Any other type, such as an enum or a char, is written as its ToString() text in
                // quotes.
                default:
                    AppendString(sb, v.ToString());
                    return;
            }
        }

        /// <summary>object Parse() with Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, double, bool, null.</summary>
        public static object Parse(string text)
        {
            int i = 0;
            // The cursor i starts at 0, and every helper below advances it past what it consumed.
            object v = ParseValue(text, ref i);
            SkipSpace(text, ref i);
            // Surrounding whitespace is allowed, but anything else after the first value is
            // rejected, so "{}x" throws.
            if (i != text.Length) throw new FormatException("Extra text after JSON");
            return v;
        }

        private static void SkipSpace(string t, ref int i)
        {
            while (i < t.Length && char.IsWhiteSpace(t[i])) i++;
        }

        private static object ParseValue(string t, ref int i)
        {
            SkipSpace(t, ref i);
            if (i >= t.Length) throw new FormatException("Unexpected end of JSON");
            char c = t[i];

            if (c == '{')
            {
                var map = new Dictionary<string, object>();
                i++; SkipSpace(t, ref i);
                // The empty object is handled here because the loop below always expects a key
                // first.
                if (i < t.Length && t[i] == '}') { i++; return map; }
                while (true)
                {
                    SkipSpace(t, ref i);
                    string key = ParseString(t, ref i);
                    SkipSpace(t, ref i); Expect(t, ref i, ':');
                    object val = ParseValue(t, ref i);
                    // If a key is repeated, the later value replaces the earlier one.
                    map[key] = val;
                    SkipSpace(t, ref i);
                    // After a comma the loop demands another key, so a trailing comma such as
                    // {"a":1,} throws in ParseString.
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, '}'); return map;
                }
            }

            if (c == '[')
            {
                var list = new List<object>();
                i++; SkipSpace(t, ref i);
                if (i < t.Length && t[i] == ']') { i++; return list; }
                while (true)
                {
                    list.Add(ParseValue(t, ref i));
                    SkipSpace(t, ref i);
                    // A trailing comma such as [1,] fails as well, because ParseValue then meets
                    // ']' and finds no value there.
                    if (i < t.Length && t[i] == ',') { i++; continue; }
                    Expect(t, ref i, ']'); return list;
                }
            }

            if (c == '"') return ParseString(t, ref i);
            // The match is ordinal and case-sensitive, so True or NULL are not recognised and fall
            // to the number scan, which throws.
            if (Word(t, ref i, "true")) return true;
            if (Word(t, ref i, "false")) return false;
            if (Word(t, ref i, "null")) return null;

            // The scan takes any run of sign, digit, dot and exponent characters, and double.Parse
            // decides whether it is valid. For example, "12.5e1" gives 125, while "1.2.3" throws.
            int start = i;
            while (i < t.Length && "+-0123456789.eE".IndexOf(t[i]) >= 0) i++;
            if (start == i) throw new FormatException("Unexpected character in JSON");
            return double.Parse(t.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Word(string t, ref int i, string w)
        {
            if (string.CompareOrdinal(t, i, w, 0, w.Length) != 0) return false;
            i += w.Length; return true;
        }

        private static void Expect(string t, ref int i, char c)
        {
            if (i >= t.Length || t[i] != c) throw new FormatException("Expected '" + c + "' in JSON");
            i++;
        }

        private static string ParseString(string t, ref int i)
        {
            Expect(t, ref i, '"');
            var sb = new StringBuilder();
            while (true)
            {
                if (i >= t.Length) throw new FormatException("Unfinished string in JSON");
                char c = t[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }

                if (i >= t.Length) throw new FormatException("Unfinished string in JSON");
                char e = t[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > t.Length) throw new FormatException("Bad escape in JSON");
                        sb.Append((char)int.Parse(t.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    // Escapes not listed above keep the character that follows the backslash. This
                    // covers \" and \\ and \/, but also turns \q into q.
                    default: sb.Append(e); break;
                }
            }
        }

        private static void AppendString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
