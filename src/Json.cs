/*
 * Parses JSON text into a tree of plain .NET values: objects become ordinal-keyed
 * Dictionary<string, object>, arrays become List<object>, numbers become double, and strings,
 * bools and null map directly. Parse starts the recursive descent at Value, and every reader
 * shares one cursor passed by ref, advancing it past exactly what it consumed. Any reader signals
 * bad input by throwing, and Parse turns that into a position-tagged reason. The Object, Array,
 * Number, Has, Field and Scalar helpers read the resulting tree with fallbacks instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CustomSong;

/// <summary>A small JSON reader. No external dependency.</summary>
internal static class Json
{
    /// <summary>
    /// A null result means failure only when reason is set, because the literal input "null" also
    /// returns null with reason left null.
    /// </summary>
    internal static object? Parse(string text, out string? reason)
    {
        reason = null;
        var at = 0;
        try
        {
            var value = Value(text, ref at);
            Space(text, ref at);
            // For "1 2", Value stops at 1 and Space moves to 2, short of length 3, so this reports
            // "at 2: trailing text".
            if (at != text.Length) throw new FormatException("trailing text");
            return value;
        }
        catch (Exception e)
        {
            // The cursor is read here after the throw, so the reported position is where reading
            // stopped, including for failures raised by int.Parse or double.Parse.
            reason = $"at {at}: {e.Message}";
            return null;
        }
    }

    internal static Dictionary<string, object>? Object(object? value) => value as Dictionary<string, object>;

    internal static List<object>? Array(object? value) => value as List<object>;

    /// <summary>
    /// Only a stored double counts, so a key holding the string "3" yields the fallback; Scalar is
    /// the reader that accepts numeric strings.
    /// </summary>
    internal static double Number(Dictionary<string, object>? map, string key, double fallback = 0) =>
        map != null && map.TryGetValue(key, out var value) && value is double number ? number : fallback;

    internal static bool Has(Dictionary<string, object>? map, string key) => map != null && map.ContainsKey(key);

    internal static object? Field(Dictionary<string, object>? map, string key) =>
        map != null && map.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// For example, "2.5" gives 2.5, while a bool, null or unparsable text gives 0.
    /// </summary>
    internal static double Scalar(object? value) => value switch
    {
        double number => number,
        string text => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0,
        _ => 0
    };

    private static object? Value(string text, ref int at)
    {
        Space(text, ref at);
        if (at >= text.Length) throw new FormatException("unexpected end");
        // The first non-space character picks the reader; anything unlisted goes to Number, which
        // throws if it finds no number characters.
        switch (text[at])
        {
            case '{': return Map(text, ref at);
            case '[': return List(text, ref at);
            case '"': return String(text, ref at);
            case 't': Word(text, ref at, "true"); return true;
            case 'f': Word(text, ref at, "false"); return false;
            case 'n': Word(text, ref at, "null"); return null;
            default: return Number(text, ref at);
        }
    }

    private static Dictionary<string, object> Map(string text, ref int at)
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        at++;
        Space(text, ref at);
        if (at < text.Length && text[at] == '}') { at++; return result; }
        while (true)
        {
            Space(text, ref at);
            // A trailing comma, as in {"a":1,}, fails here with "expected a string", because the
            // next character is '}'.
            var key = String(text, ref at);
            Space(text, ref at);
            if (at >= text.Length || text[at] != ':') throw new FormatException("expected ':'");
            at++;
            // A duplicate key overwrites the earlier value, and a JSON null is stored as a null
            // entry.
            result[key] = Value(text, ref at)!;
            Space(text, ref at);
            if (at >= text.Length) throw new FormatException("unterminated object");
            if (text[at] == ',') { at++; continue; }
            if (text[at] == '}') { at++; return result; }
            throw new FormatException("expected ',' or '}'");
        }
    }

    private static List<object> List(string text, ref int at)
    {
        var result = new List<object>();
        at++;
        Space(text, ref at);
        if (at < text.Length && text[at] == ']') { at++; return result; }
        while (true)
        {
            // In [1,] the value after the comma starts at ']', so Number throws "expected a
            // number".
            result.Add(Value(text, ref at)!);
            Space(text, ref at);
            if (at >= text.Length) throw new FormatException("unterminated array");
            if (text[at] == ',') { at++; continue; }
            if (text[at] == ']') { at++; return result; }
            throw new FormatException("expected ',' or ']'");
        }
    }

    private static string String(string text, ref int at)
    {
        if (at >= text.Length || text[at] != '"') throw new FormatException("expected a string");
        at++;
        var result = new StringBuilder();
        while (true)
        {
            if (at >= text.Length) throw new FormatException("unterminated string");
            var c = text[at++];
            if (c == '"') return result.ToString();
            if (c != '\\') { result.Append(c); continue; }
            if (at >= text.Length) throw new FormatException("unterminated escape");
            c = text[at++];
            switch (c)
            {
                case 'n': result.Append('\n'); break;
                case 't': result.Append('\t'); break;
                case 'r': result.Append('\r'); break;
                case 'b': result.Append('\b'); break;
                case 'f': result.Append('\f'); break;
                case 'u':
                    if (at + 4 > text.Length) throw new FormatException("bad \\u escape");
                    result.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                    at += 4;
                    break;
                default:
                    // Escaped quote, backslash, slash and any other character are all kept as the
                    // character itself.
                    result.Append(c);
                    break;
            }
        }
    }

    private static double Number(string text, ref int at)
    {
        var start = at;
        while (at < text.Length && (char.IsDigit(text[at]) || "+-.eE".IndexOf(text[at]) >= 0)) at++;
        if (at == start) throw new FormatException("expected a number");
        // The scan accepts any run of digits and +-.eE, so a token like 1-2 is taken whole and
        // then rejected by double.Parse.
        return double.Parse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private static void Word(string text, ref int at, string word)
    {
        // Only the word's length is compared, so "nulls" matches "null" here and the leftover 's'
        // fails in the caller.
        if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) throw new FormatException("expected " + word);
        at += word.Length;
    }

    /// <summary>
    /// char.IsWhiteSpace accepts more than the four JSON whitespace characters.
    /// </summary>
    private static void Space(string text, ref int at)
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
    }
}
