/*
 * Splits a byte stream into UTF-8 lines and hands each decoded line to a callback, skipping one
 * leading byte-order mark and accepting LF, CR or CRLF endings. The stream is disposed when
 * reading ends, and invalid UTF-8 or an oversized line stops reading with an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace ExpeditionMapOverlay
{
    internal static class Utf8JsonLines
    {
        internal const int MaximumLineLength = 16 * 1024;
        internal static void Read(Stream stream, Action<string> receive)
        {
            using (stream)
            {
                List<byte> line = new List<byte>();
                // Strict decoder: invalid byte sequences throw instead of becoming replacement
                // characters.
                UTF8Encoding utf8 = new UTF8Encoding(false, true);
                bool afterCarriageReturn = false;
                Action deliver = () =>
                {
                    string text = utf8.GetString(line.ToArray());
                    // Two caps apply: 65536 raw bytes while collecting, and 16 × 1024 decoded
                    // characters at delivery.
                    if (text.Length > MaximumLineLength) throw new FormatException("stdin-frame-too-large");
                    receive(text);
                    line.Clear();
                };
                Action<byte> append = value =>
                {
                    // An LF right after a CR is swallowed, so CRLF ends one line; "a\r\n\nb"
                    // yields "a", "" and "b".
                    if (afterCarriageReturn && value == 10) { afterCarriageReturn = false; return; }
                    afterCarriageReturn = false;
                    if (value == 10 || value == 13) { deliver(); afterCarriageReturn = value == 13; return; }
                    if (line.Count >= 65536) throw new FormatException("stdin-frame-too-large");
                    line.Add(value);
                };
                byte[] block = new byte[4096];
                bool checkBom = true;
                int bomMatched = 0;
                int count;
                while ((count = stream.Read(block, 0, block.Length)) > 0)
                    for (int index = 0; index < count; index += 1)
                    {
                        byte value = block[index];
                        // Only the stream's first bytes are tested against EF BB BF; if the match
                        // breaks, the bytes already matched are replayed before the current one,
                        // so EF 41 becomes EF then 41.
                        if (checkBom)
                        {
                            if (bomMatched == 0 && value == 0xEF) { bomMatched = 1; continue; }
                            if (bomMatched == 1 && value == 0xBB) { bomMatched = 2; continue; }
                            if (bomMatched == 2 && value == 0xBF) { bomMatched = 0; checkBom = false; continue; }
                            checkBom = false;
                            if (bomMatched > 0) append(0xEF);
                            if (bomMatched > 1) append(0xBB);
                            bomMatched = 0;
                        }
                        append(value);
                    }
                // A stream ending mid-prefix, such as just EF BB, still passes those bytes on.
                if (bomMatched > 0) append(0xEF);
                if (bomMatched > 1) append(0xBB);
                // A final unterminated line is still delivered; an empty remainder is not.
                if (line.Count > 0) deliver();
            }
        }
    }
}
