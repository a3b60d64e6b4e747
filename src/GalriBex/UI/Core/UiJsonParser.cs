/*
 * Turns JSON text into a tree of UiJsonValue nodes and offers lenient typed reads over that tree.
 * UiJson.Parse starts a shared index at zero. ParseValue looks at the first non-whitespace
 * character and hands off to the object, array, string, literal or number reader, and each reader
 * advances the same ref index past what it consumed. Lookups on missing keys, out-of-range indexes
 * or the wrong kind resolve to the shared Null node instead of throwing, so reads can be chained.
 * Malformed input is tolerated: an unterminated container returns what was read so far, and any
 * text after the first value is ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalriBex.UI.Core
{
    public sealed class UiJsonValue
    {
        public enum ValueKind { Null, Object, Array, String, Number, Bool }

        /// <summary>
        /// One shared instance stands for every absent result and for the JSON null literal; its
        /// Kind is Null because that is the enum's first member.
        /// </summary>
        public static readonly UiJsonValue Null = new UiJsonValue();
        /// <summary>
        /// Only the field that matches Kind carries data; the other fields keep their defaults.
        /// </summary>
        public ValueKind Kind;
        public Dictionary<string, UiJsonValue> Object;
        public List<UiJsonValue> Array;
        public string String;
        public double Number;
        public bool Bool;

        public UiJsonValue this[string key]
        {
            get
            {
                // Reading a key on anything that isn't an object, or a key that isn't present,
                // yields Null, so value["a"]["b"] never throws.
                if (Kind != ValueKind.Object || Object == null) return Null;
                return Object.TryGetValue(key, out UiJsonValue v) ? v : Null;
            }
        }

        public UiJsonValue this[int index]
        {
            // A negative index, an index at or past Count, or a non-array yields Null.
            get { return Kind == ValueKind.Array && Array != null && index >= 0 && index < Array.Count ? Array[index] : Null; }
        }

        public int Count => Kind == ValueKind.Array && Array != null ? Array.Count : 0;
        public bool Exists => Kind != ValueKind.Null;

        /// <summary>
        /// Numbers are formatted with the invariant culture (2.5 gives "2.5") and bools in
        /// lowercase; objects, arrays and null return the fallback.
        /// </summary>
        public string AsString(string fallback = "") => Kind == ValueKind.String ? String : Kind == ValueKind.Number ? Number.ToString(CultureInfo.InvariantCulture) : Kind == ValueKind.Bool ? (Bool ? "true" : "false") : fallback;
        /// <summary>
        /// Numbers are rounded with Math.Round's default to-even rule, so 2.5 gives 2 and 3.5 gives
        /// 4; strings must be plain integers, so "7" gives 7 but "7.0" gives the fallback.
        /// </summary>
        public int AsInt(int fallback = 0) => Kind == ValueKind.Number ? (int)Math.Round(Number) : Kind == ValueKind.String && int.TryParse(String, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : fallback;
        public float AsFloat(float fallback = 0f) => Kind == ValueKind.Number ? (float)Number : Kind == ValueKind.String && float.TryParse(String, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        /// <summary>
        /// Any nonzero number is true; a string is true only for "true" in any case, and every
        /// other string is false rather than the fallback.
        /// </summary>
        public bool AsBool(bool fallback = false) => Kind == ValueKind.Bool ? Bool : Kind == ValueKind.Number ? Number != 0d : Kind == ValueKind.String ? string.Equals(String, "true", StringComparison.OrdinalIgnoreCase) : fallback;

        public TEnum AsEnum<TEnum>(TEnum fallback) where TEnum : struct
        {
            if (Kind == ValueKind.Number)
            {
                // The number is rounded to an int and accepted only if it matches a defined
                // member, so 1.6 maps to the member with value 2 if one exists.
                object candidate = (int)Math.Round(Number);
                return Enum.IsDefined(typeof(TEnum), candidate) ? (TEnum)Enum.ToObject(typeof(TEnum), candidate) : fallback;
            }
            // Strings go through a case-insensitive Enum.TryParse; other kinds return the
            // fallback.
            return Kind == ValueKind.String && Enum.TryParse(String, true, out TEnum e) ? e : fallback;
        }

        /// <summary>
        /// Yields nothing for non-arrays, so it can be used in foreach without a kind check.
        /// </summary>
        public IEnumerable<UiJsonValue> Items()
        {
            if (Kind != ValueKind.Array || Array == null) yield break;
            foreach (UiJsonValue value in Array) yield return value;
        }
    }

    public static class UiJson
    {
        public static UiJsonValue Parse(string text)
        {
            // A null or empty string parses to the shared Null node.
            if (string.IsNullOrEmpty(text)) return UiJsonValue.Null;
            int i = 0;
            UiJsonValue value = ParseValue(text, ref i);
            return value ?? UiJsonValue.Null;
        }

        private static UiJsonValue ParseValue(string text, ref int i)
        {
            SkipWhitespace(text, ref i);
            // Running out of input where a value is expected yields Null without moving the index.
            if (i >= text.Length) return UiJsonValue.Null;
            switch (text[i])
            {
                case '{': return ParseObject(text, ref i);
                case '[': return ParseArray(text, ref i);
                case '"': return new UiJsonValue { Kind = UiJsonValue.ValueKind.String, String = ParseString(text, ref i) };
                // Literals are recognized by their first letter only, and the index jumps a fixed
                // length (4 for true, 5 for false, 4 for null) without checking the other letters.
                case 't': i += 4; return new UiJsonValue { Kind = UiJsonValue.ValueKind.Bool, Bool = true };
                case 'f': i += 5; return new UiJsonValue { Kind = UiJsonValue.ValueKind.Bool, Bool = false };
                case 'n': i += 4; return UiJsonValue.Null;
                // Any other character is treated as the start of a number.
                default: return ParseNumber(text, ref i);
            }
        }

        private static UiJsonValue ParseObject(string text, ref int i)
        {
            // Keys compare ordinally, and a repeated key overwrites the earlier value.
            UiJsonValue value = new UiJsonValue { Kind = UiJsonValue.ValueKind.Object, Object = new Dictionary<string, UiJsonValue>(StringComparer.Ordinal) };
            i++;
            while (i < text.Length)
            {
                SkipWhitespace(text, ref i);
                if (i < text.Length && text[i] == '}') { i++; return value; }
                // Commas are skipped rather than required, so members without commas between them
                // still parse.
                if (i < text.Length && text[i] == ',') { i++; continue; }
                // A key that doesn't start with a quote stops the loop, and the object is returned
                // with the members read so far.
                if (i >= text.Length || text[i] != '"') break;
                string key = ParseString(text, ref i);
                SkipWhitespace(text, ref i);
                // The colon is optional; if it is missing, the value is read straight after the
                // key.
                if (i < text.Length && text[i] == ':') i++;
                value.Object[key] = ParseValue(text, ref i);
            }
            return value;
        }

        private static UiJsonValue ParseArray(string text, ref int i)
        {
            UiJsonValue value = new UiJsonValue { Kind = UiJsonValue.ValueKind.Array, Array = new List<UiJsonValue>() };
            i++;
            while (i < text.Length)
            {
                SkipWhitespace(text, ref i);
                if (i < text.Length && text[i] == ']') { i++; return value; }
                if (i < text.Length && text[i] == ',') { i++; continue; }
                int start = i;
                value.Array.Add(ParseValue(text, ref i));
                // If ParseValue consumed nothing, the loop would spin forever. For "[x]",
                // ParseNumber reads zero characters and adds a 0, the index stays put, and the
                // loop stops here.
                if (i == start) break;
            }
            return value;
        }

        private static string ParseString(string text, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            // Skips the opening quote; the caller guarantees the index sits on it. A string with
            // no closing quote runs to the end of the text.
            i++;
            while (i < text.Length)
            {
                char c = text[i++];
                if (c == '"') break;
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                // A backslash as the very last character is dropped.
                if (i >= text.Length) break;
                char escape = text[i++];
                switch (escape)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        // Exactly four hex digits become one UTF-16 char, so a surrogate pair
                        // arrives as two escapes appended in turn. Non-hex digits make
                        // Convert.ToInt32 throw out of Parse, and fewer than four remaining chars
                        // drop the escape.
                        if (i + 4 <= text.Length)
                        {
                            sb.Append((char)Convert.ToInt32(text.Substring(i, 4), 16));
                            i += 4;
                        }
                        break;
                    // Unknown escapes keep the escaped character, so \q becomes q.
                    default: sb.Append(escape); break;
                }
            }
            return sb.ToString();
        }

        private static UiJsonValue ParseNumber(string text, ref int i)
        {
            int start = i;
            while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '-' || text[i] == '+' || text[i] == '.' || text[i] == 'e' || text[i] == 'E')) i++;
            double.TryParse(text.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double value);
            return new UiJsonValue { Kind = UiJsonValue.ValueKind.Number, Number = value };
        }

        /// <summary>
        /// char.IsWhiteSpace accepts more characters than JSON whitespace, for example non-breaking
        /// spaces.
        /// </summary>
        private static void SkipWhitespace(string text, ref int i)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
        }
    }
}
