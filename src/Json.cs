/*
 * Turns JSON text into nested dictionaries, lists, strings, doubles, bools and nulls, and writes
 * such shapes back as compact JSON text. Parse drives a recursive-descent reader (Value, Object,
 * Array, String, NumberAt) that shares one index passed by ref and throws on the malformed input
 * it detects; Parse catches those exceptions and answers null instead. FirstObject digs an object
 * out of surrounding prose, using Closing to match braces. The typed getters each pull one field
 * with a fallback. Write walks a value through Put and PutText, and the reader and the writer
 * share the same nesting limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MidgardPlus.Minds
{
    /// <summary>
    /// A small, strict reader and writer for JSON documents.<para>
    /// It reads into the ordinary .NET shapes - Dictionary<string,object>, List<object>, string,
    /// double, bool - and lets the caller pick the fields out by hand: no reflection, no
    /// generics, nothing to break when a document gains a field.</para></summary>
    public static class Json
    {
        // A fuse against deeply nested input, which would otherwise end the process in a stack overflow.
        private const int Deepest = 48;

        // ------------------------------------------------------------------ read

        public static object Parse(string text)
        {
            // Null and empty both read as no value, which is the same answer malformed text gets.
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            int at = 0;

            try
            {
                object value = Value(text, ref at, 0);
                Blank(text, ref at);

                // Anything left after the value and its trailing whitespace, as in "{} x", rejects
                // the whole text.
                return at == text.Length ? value : null;
            }
            catch (FormatException)
            {
            }
            catch (IndexOutOfRangeException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
            catch (OverflowException)
            {
            }

            return null; // malformed input means no answer, never an exception escaping a worker
        }

        /// <summary>
        /// The first object a text holds.<para>
        /// The whole text if it parses as an object; otherwise the first brace-enclosed object
        /// inside it that does, so an answer wrapped in prose still yields its parameters.</para></summary>
        public static Dictionary<string, object> FirstObject(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // Trimmed so a reply padded with whitespace or newlines still counts as a whole
            // object.
            Dictionary<string, object> whole = Parse(text.Trim()) as Dictionary<string, object>;

            if (whole != null)
            {
                return whole;
            }

            // Every object the text opens, until one reads.
            for (int at = text.IndexOf('{'); at >= 0; at = text.IndexOf('{', at + 1))
            {
                // Every '{' is tried in order, nested ones included, so when an outer object fails
                // to parse an object inside it can still be returned; e.g. "ok: {"a":1} done"
                // fails as a whole, then the brace at index 4 closes at 10 and the substring
                // {"a":1} yields the map.
                int end = Closing(text, at);

                // An unbalanced brace has no closing partner, but a later brace may still have
                // one.
                if (end < 0)
                {
                    continue;
                }

                Dictionary<string, object> map = Parse(text.Substring(at, end - at + 1)) as Dictionary<string, object>;

                if (map != null)
                {
                    return map;
                }
            }

            return null;
        }

        /// <summary>The index of the brace that closes the one at start, strings and all.</summary>
        private static int Closing(string text, int start)
        {
            // Braces are counted only outside string literals, so a '}' inside a quoted value
            // doesn't end the object early; brackets are not tracked at all.
            int depth = 0;
            bool inString = false;

            for (int at = start; at < text.Length; at++)
            {
                char c = text[at];

                if (inString)
                {
                    if (c == '\\')
                    {
                        // Skips the escaped character, so an escaped quote doesn't end the string.
                        at++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }

                    continue;
                }

                if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{')
                {
                    depth++;
                }
                else if (c == '}' && --depth == 0)
                {
                    return at;
                }
            }

            // The text ended before the depth came back to zero.
            return -1;
        }

        public static Dictionary<string, object> Map(object value)
        {
            // A plain cast that gives null for anything but an object, so chained lookups stay
            // null-tolerant.
            return value as Dictionary<string, object>;
        }

        public static Dictionary<string, object> Map(Dictionary<string, object> map, string key)
        {
            object value;

            // A null map, a missing key and a key holding a non-object all give null.
            return map != null && map.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        public static List<object> Rows(Dictionary<string, object> map, string key)
        {
            object value;

            // Missing or non-array values give a fresh empty list so callers can loop without a
            // null check; a present array is the parsed list itself, not a copy.
            return map != null && map.TryGetValue(key, out value) && value is List<object> rows ? rows : new List<object>();
        }

        public static string Text(Dictionary<string, object> map, string key, string fallback = "")
        {
            object value;

            // A key present with JSON null falls back just like a missing key.
            if (map == null || !map.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }

            if (value is string text)
            {
                return text;
            }

            if (value is double number)
            {
                // Parsed numbers are doubles, so a stored 3 comes back as "3" and 0.5 as "0.5",
                // always with a dot whatever the game's culture.
                return number.ToString(CultureInfo.InvariantCulture);
            }

            if (value is bool flag)
            {
                return flag ? "true" : "false";
            }

            // Objects and arrays have no text form and take the fallback.
            return fallback;
        }

        public static double Number(Dictionary<string, object> map, string key, double fallback = 0.0)
        {
            object value;

            if (map == null || !map.TryGetValue(key, out value) || value == null)
            {
                return fallback;
            }

            if (value is double number)
            {
                return number;
            }

            // A number sent as a string, such as "12.5", is also accepted, read in the invariant
            // culture.
            if (value is string text && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>The number rounded to an int; NaN or a value out of range gives the fallback.</summary>
        public static int Whole(Dictionary<string, object> map, string key, int fallback = 0)
        {
            // The int fallback is passed on as a double, so a missing field yields it unchanged
            // after the round trip.
            double number = Number(map, key, fallback);

            // Math.Round sends halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4;
            // infinities fail the range test and take the fallback.
            return double.IsNaN(number) || number > int.MaxValue || number < int.MinValue ? fallback : (int)Math.Round(number);
        }

        public static long Long(Dictionary<string, object> map, string key, long fallback = 0)
        {
            // Goes through Text rather than Number so a string value keeps every digit; a double
            // field works only while its text is plain digits: 1234 parses, but 1.5 or 1E+20 fall
            // back.
            return long.TryParse(Text(map, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : fallback;
        }

        public static bool Flag(Dictionary<string, object> map, string key, bool fallback = false)
        {
            // Only a real JSON boolean counts; the string "true" gives the fallback.
            return map != null && map.TryGetValue(key, out object value) && value is bool flag ? flag : fallback;
        }

        public static List<string> Texts(Dictionary<string, object> map, string key)
        {
            List<string> texts = new List<string>();

            foreach (object item in Rows(map, key))
            {
                // Non-string items are skipped rather than converted, so ["a",1] gives just "a".
                if (item is string text)
                {
                    texts.Add(text);
                }
            }

            return texts;
        }

        // ------------------------------------------------------------------ write

        /// <summary>
        /// The one writer there is, so no caller is left to improvise about escaping.</summary>
        public static string Write(object value)
        {
            StringBuilder into = new StringBuilder();
            // Output is compact, with no whitespace between tokens.
            Put(into, value, 0);
            return into.ToString();
        }

        public static string Quote(string text)
        {
            StringBuilder into = new StringBuilder();
            // A null text is written as an empty quoted string, not as null.
            PutText(into, text ?? "");
            return into.ToString();
        }

        private static void Put(StringBuilder into, object value, int depth)
        {
            // At the nesting limit the rest of that branch is written as null, so a very deep or
            // cyclic structure still ends in valid JSON that Parse reads back, instead of unbounded
            // recursion.
            if (depth >= Deepest)
            {
                into.Append("null");
                return;
            }

            if (value == null)
            {
                into.Append("null");
            }
            else if (value is string text)
            {
                // Strings must be matched before the IEnumerable branch, because a string is also
                // enumerable and would otherwise be written as an array of characters.
                PutText(into, text);
            }
            else if (value is bool flag)
            {
                into.Append(flag ? "true" : "false");
            }
            else if (value is int whole)
            {
                into.Append(whole.ToString(CultureInfo.InvariantCulture));
            }
            else if (value is long big)
            {
                into.Append(big.ToString(CultureInfo.InvariantCulture));
            }
            else if (value is float single)
            {
                // The "R" format gives text that reads back to the same value, and the invariant
                // culture keeps 1.5 from becoming "1,5".
                into.Append(Finite(single).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is double number)
            {
                into.Append(Finite(number).ToString("R", CultureInfo.InvariantCulture));
            }
            else if (value is IDictionary<string, object> map)
            {
                // Dictionaries must be matched before the IEnumerable branch, which would
                // otherwise write them as an array of key-value pairs; keys come out in the
                // dictionary's enumeration order.
                into.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> pair in map)
                {
                    if (!first)
                    {
                        into.Append(',');
                    }

                    first = false;
                    PutText(into, pair.Key);
                    into.Append(':');
                    Put(into, pair.Value, depth + 1);
                }

                into.Append('}');
            }
            else if (value is IDictionary<string, int> counts)
            {
                // A Dictionary<string,int> is not an IDictionary<string,object>, because that
                // generic interface isn't variant, so it needs its own branch; its values go out
                // directly as numbers.
                into.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, int> pair in counts)
                {
                    if (!first)
                    {
                        into.Append(',');
                    }

                    first = false;
                    PutText(into, pair.Key);
                    into.Append(':');
                    into.Append(pair.Value.ToString(CultureInfo.InvariantCulture));
                }

                into.Append('}');
            }
            else if (value is IEnumerable rows)
            {
                into.Append('[');
                bool first = true;
                foreach (object item in rows)
                {
                    if (!first)
                    {
                        into.Append(',');
                    }

                    first = false;
                    Put(into, item, depth + 1);
                }

                into.Append(']');
            }
            else
            {
                // Any other type, an enum or a decimal for instance, is written as its
                // invariant-culture text in quotes.
                PutText(into, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        private static double Finite(double value)
        {
            // JSON has no literal for NaN or infinity, so both are written as 0.
            return double.IsNaN(value) || double.IsInfinity(value) ? 0.0 : value;
        }

        private static void PutText(StringBuilder into, string text)
        {
            into.Append('"');

            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': into.Append("\\\""); break;
                    case '\\': into.Append("\\\\"); break;
                    case '\n': into.Append("\\n"); break;
                    case '\r': into.Append("\\r"); break;
                    case '\t': into.Append("\\t"); break;
                    default:

                        if (c < 32)
                        {
                            into.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            into.Append(c);
                        }

                        break;
                }
            }

            into.Append('"');
        }

        private static object Value(string text, ref int at, int depth)
        {
            if (depth > Deepest)
            {
                // The top value is depth 0 and each object or array adds one, so a value nested
                // deeper than 48 levels makes the parse fail.
                throw new FormatException("too deep");
            }

            Blank(text, ref at);
            // At the end of the text this index throws, which Parse turns into null.
            char head = text[at];

            if (head == '{')
            {
                return Object(text, ref at, depth);
            }

            if (head == '[')
            {
                return Array(text, ref at, depth);
            }

            if (head == '"')
            {
                return String(text, ref at);
            }

            // Only the word itself is matched, so "trueish" reads as true and then fails on the
            // leftover characters.
            if (Starts(text, at, "true"))
            {
                at += 4;
                return true;
            }

            if (Starts(text, at, "false"))
            {
                at += 5;
                return false;
            }

            if (Starts(text, at, "null"))
            {
                at += 4;
                return null;
            }

            // Anything else must be a number; NumberAt throws when not a single number character
            // is found.
            return NumberAt(text, ref at);
        }

        private static Dictionary<string, object> Object(string text, ref int at, int depth)
        {
            // Keys are compared ordinally, so "Name" and "name" are different fields.
            Dictionary<string, object> map = new Dictionary<string, object>(StringComparer.Ordinal);
            at++;
            Blank(text, ref at);

            if (text[at] == '}')
            {
                at++;
                return map;
            }

            while (true)
            {
                Blank(text, ref at);

                // After a comma another key must follow, so a trailing comma as in {"a":1,} fails
                // here.
                if (text[at] != '"')
                {
                    throw new FormatException("key");
                }

                string key = String(text, ref at);
                Blank(text, ref at);

                if (text[at] != ':')
                {
                    throw new FormatException("colon");
                }

                at++;
                // A repeated key keeps the last value read.
                map[key] = Value(text, ref at, depth + 1);
                Blank(text, ref at);

                if (text[at] != ',')
                {
                    break;
                }

                at++;
            }

            if (text[at] != '}')
            {
                throw new FormatException("object");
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

            while (true)
            {
                // A trailing comma as in [1,] fails inside Value, because ']' is not a number
                // character.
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
                throw new FormatException("array");
            }

            at++;
            return list;
        }

        private static string String(string text, ref int at)
        {
            StringBuilder into = new StringBuilder();
            at++;

            while (true)
            {
                // An unterminated string runs off the end and throws; raw control characters
                // between the quotes are kept as they are.
                char c = text[at++];

                if (c == '"')
                {
                    return into.ToString();
                }

                if (c != '\\')
                {
                    into.Append(c);
                    continue;
                }

                char e = text[at++];

                switch (e)
                {
                    case 'n': into.Append('\n'); break;
                    case 'r': into.Append('\r'); break;
                    case 't': into.Append('\t'); break;
                    case 'b': into.Append('\b'); break;
                    case 'f': into.Append('\f'); break;
                    case 'u':
                        into.Append((char)int.Parse(text.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        at += 4;
                        break;
                    // Any other escaped character stands for itself, which covers \", \\ and \/.
                    default: into.Append(e); break;
                }
            }
        }

        private static double NumberAt(string text, ref int at)
        {
            int start = at;

            // Gathers the longest run of number characters and leaves the checking to
            // double.Parse, so "1-2" is taken whole and then rejected.
            while (at < text.Length && "+-0123456789.eE".IndexOf(text[at]) >= 0)
            {
                at++;
            }

            if (at == start)
            {
                throw new FormatException("value");
            }

            return double.Parse(text.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static bool Starts(string text, int at, string word)
        {
            // Compares at most word.Length characters from at; a text that ends sooner doesn't
            // match.
            return string.CompareOrdinal(text, at, word, 0, word.Length) == 0;
        }

        private static void Blank(string text, ref int at)
        {
            // Uses char.IsWhiteSpace, which accepts any Unicode whitespace, not only space, tab
            // and line breaks.
            while (at < text.Length && char.IsWhiteSpace(text[at]))
            {
                at++;
            }
        }
    }
}
