using System;
using System.IO;
using System.Text;

namespace PeldeBex.Skald
{
    /// <summary>
    /// The write and answer messages, as plain bytes instead of a ZPackage.
    /// </summary>
    public static class VerseWire
    {
        /// <summary>
        /// Both messages start with this byte; any other value is refused on decode.
        /// </summary>
        public const byte Format = 1;

        /// <summary>
        /// Twice MaxLines; EncodeWrite drops lines past 16, and the decoder refuses a larger count.
        /// </summary>
        public const int MaxWireLines = 16;

        /// <summary>A longer line is cut before it is written.</summary>
        public const int MaxLineBytes = 1024;

        /// <summary>
        /// Two header bytes plus 16 lines of a 2-byte length and 1024 bytes: 2 + 16 × 1026 = 16418.
        /// </summary>
        public const int MaxMessageBytes = 16418;

        public static byte[] EncodeWrite(System.Collections.Generic.IList<string> lines)
        {
            int n = lines == null ? 0 : Math.Min(lines.Count, MaxWireLines);
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                // Layout: format byte, line count byte, then for each line a little-endian ushort
                // length and that many UTF-8 bytes.
                w.Write(Format);
                w.Write((byte)n);
                for (int i = 0; i < n; i++)
                {
                    var bytes = Encoding.UTF8.GetBytes(lines[i] ?? "");
                    // Only lines over 1024 bytes go through the slower cut.
                    if (bytes.Length > MaxLineBytes) bytes = Truncate(lines[i]);
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        private static byte[] Truncate(string line)
        {
            // Longest UTF-8 prefix of at most MaxLineBytes bytes, never split mid-character,
            // so the receiver validates the same well-formed string it was handed.
            int take = Math.Min(line.Length, MaxLineBytes);
            // Each step shortens the prefix by one character and encodes it again.
            for (; take > 0; take--)
            {
                // A cut between the two halves of a surrogate pair would leave a lone half, which
                // encodes as a replacement character.
                if (char.IsHighSurrogate(line[take - 1])) continue;
                var bytes = Encoding.UTF8.GetBytes(line.Substring(0, take));
                if (bytes.Length <= MaxLineBytes) return bytes;
            }
            return new byte[0];
        }

        public static bool TryDecodeWrite(byte[] data, out string[] lines)
        {
            lines = null;
            try
            {
                // A header alone needs 2 bytes; anything over the largest valid message is refused
                // before reading.
                if (data == null || data.Length < 2 || data.Length > MaxMessageBytes) return false;
                using (var ms = new MemoryStream(data))
                using (var r = new BinaryReader(ms))
                {
                    if (r.ReadByte() != Format) return false;
                    int count = r.ReadByte();
                    if (count > MaxWireLines) return false;
                    var all = new string[count];
                    for (int i = 0; i < count; i++)
                    {
                        // Lengths are checked against what remains, so a short message returns
                        // false instead of reading past its end.
                        if (ms.Length - ms.Position < 2) return false;
                        int len = r.ReadUInt16();
                        if (len > MaxLineBytes || len > ms.Length - ms.Position) return false;
                        all[i] = Encoding.UTF8.GetString(r.ReadBytes(len));
                    }
                    if (ms.Position != data.Length) return false; // no trailing bytes
                    lines = all;
                    return true;
                }
            }
            catch (Exception) { lines = null; return false; }
        }

        public static byte[] EncodeAnswer(WriteResult result)
        {
            // Two bytes: the format, then the result as a byte.
            return new byte[] { Format, (byte)result };
        }

        public static bool TryDecodeAnswer(byte[] data, out WriteResult result)
        {
            result = WriteResult.Malformed;
            // Exactly two bytes are accepted.
            if (data == null || data.Length != 2 || data[0] != Format) return false;
            if (!Enum.IsDefined(typeof(WriteResult), data[1])) return false;
            result = (WriteResult)data[1];
            return true;
        }
    }
}
