/*
 * Parses bounded JSON text into Dictionary, List, string, long, double, bool and null values in
 * one recursive-descent pass over a cursor. Object is the only parsing entry and accepts just one
 * top-level object followed by whitespace. Every size, depth and count limit throws
 * FormatException, so a caller gets either a complete tree or an exception. Quote produces the
 * escaped JSON string form of a text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Expedition.PlayerLauncher.Binding
{
    internal sealed class StrictJson
    {
        private readonly string source;
        private int at;
        /// <summary>
        /// Counts every value in the whole parse, capped at 4096.
        /// </summary>
        private int nodes;
        private StrictJson(string text)
        {
            // Caps the input at 65536 characters and 65536 UTF-8 bytes; the strict encoder throws
            // on unpaired surrogates.
            if (text == null || text.Length > 65536 || new UTF8Encoding(false, true).GetByteCount(text) > 65536) throw new FormatException();
            source = text;
        }
        internal static Dictionary<string, object> Object(string text)
        {
            var p = new StrictJson(text); var v = p.Value(0); p.Space();
            // Trailing text such as "{}x", or a top-level array or number, is rejected.
            if (p.at != text.Length || !(v is Dictionary<string, object>)) throw new FormatException();
            return (Dictionary<string, object>)v;
        }
        /// <summary>
        /// Only the four JSON whitespace characters are skipped.
        /// </summary>
        private void Space() { while (at < source.Length && (source[at] == ' ' || source[at] == '\t' || source[at] == '\r' || source[at] == '\n')) at++; }
        private bool Take(char c) { if (at < source.Length && source[at] == c) { at++; return true; } return false; }
        private void Want(char c) { if (!Take(c)) throw new FormatException(); }
        private object Value(int depth)
        {
            // The top-level value has depth 0, so a value nested inside more than 12 containers is
            // rejected.
            if (depth > 12 || ++nodes > 4096) throw new FormatException(); Space();
            if (at >= source.Length) throw new FormatException(); char c = source[at];
            if (c == '"') return ReadString();
            // Keys compare ordinally; a duplicate key, a key over 128 characters or a 257th member
            // throws.
            if (Take('{')) { var obj = new Dictionary<string, object>(StringComparer.Ordinal); Space(); if (Take('}')) return obj; while (true) { Space(); string key = ReadString(); if (key.Length > 128 || obj.Count >= 256 || obj.ContainsKey(key)) throw new FormatException(); Space(); Want(':'); obj.Add(key, Value(depth + 1)); Space(); if (Take('}')) return obj; Want(','); } }
            // At most 2048 elements. A trailing comma such as "[1,]" fails because the next Value
            // sees ']' and Number rejects it.
            if (Take('[')) { var arr = new List<object>(); Space(); if (Take(']')) return arr; while (true) { if (arr.Count >= 2048) throw new FormatException(); arr.Add(Value(depth + 1)); Space(); if (Take(']')) return arr; Want(','); } }
            // Literals match by prefix; extra letters as in "truex" fail at the following
            // separator or end check.
            foreach (string w in new string[] { "true", "false", "null" }) if (at + w.Length <= source.Length && string.CompareOrdinal(source, at, w, 0, w.Length) == 0) { at += w.Length; return w == "null" ? (object)null : w == "true"; }
            return Number();
        }
        private object Number()
        {
            int start = at; Take('-');
            // Leading zeros are rejected: "01" throws, while "0" and "-0" pass.
            if (Take('0')) { if (at < source.Length && source[at] >= '0' && source[at] <= '9') throw new FormatException(); }
            else { int n = at; while (at < source.Length && source[at] >= '0' && source[at] <= '9') at++; if (at == n) throw new FormatException(); }
            bool real = false;
            if (Take('.')) { real = true; int n = at; while (at < source.Length && source[at] >= '0' && source[at] <= '9') at++; if (at == n) throw new FormatException(); }
            if (Take('e') || Take('E')) { real = true; if (!Take('+')) Take('-'); int n = at; while (at < source.Length && source[at] >= '0' && source[at] <= '9') at++; if (at == n) throw new FormatException(); }
            // A numeric token longer than 64 characters is rejected.
            if (at - start > 64) throw new FormatException();
            string raw = source.Substring(start, at - start);
            // Without a fraction or exponent the result is a long, so "1" is long and "1.0" or
            // "1e0" is double; an integer beyond long range throws instead of becoming a double.
            long i; if (!real) { if (!long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out i)) throw new FormatException(); return i; }
            double d; if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d) || double.IsNaN(d) || double.IsInfinity(d)) throw new FormatException(); return d;
        }
        private string ReadString()
        {
            Want('"'); var b = new StringBuilder();
            while (at < source.Length)
            {
                char c = source[at++];
                if (c == '"') { string text = b.ToString(); new UTF8Encoding(false, true).GetByteCount(text); return text; }
                // Raw control characters must appear escaped.
                if (c < ' ') throw new FormatException();
                if (c == '\\')
                {
                    if (at >= source.Length) throw new FormatException(); c = source[at++];
                    switch (c)
                    {
                        case '"': break; case '\\': break; case '/': break;
                        case 'b': c = '\b'; break; case 'f': c = '\f'; break; case 'n': c = '\n'; break; case 'r': c = '\r'; break; case 't': c = '\t'; break;
                        case 'u':
                            if (at + 4 > source.Length) throw new FormatException(); int v = 0;
                            // Exactly four hex digits in either case.
                            for (int i = 0; i < 4; i++) { char h = source[at++]; int x = h >= '0' && h <= '9' ? h - '0' : h >= 'a' && h <= 'f' ? h - 'a' + 10 : h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1; if (x < 0) throw new FormatException(); v = v * 16 + x; }
                            c = (char)v; break;
                        default: throw new FormatException();
                    }
                }
                // A decoded string over 16384 characters is rejected.
                b.Append(c); if (b.Length > 16384) throw new FormatException();
            }
            // Input ended before the closing quote.
            throw new FormatException();
        }
        internal static string Quote(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            new UTF8Encoding(false, true).GetByteCount(text); var b = new StringBuilder("\"");
            foreach (char c in text) { if (c == '"' || c == '\\') { b.Append('\\'); b.Append(c); } else if (c < ' ') b.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture)); else b.Append(c); }
            return b.Append('"').ToString();
        }
    }
}
