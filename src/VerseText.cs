using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PeldeBex.Skald
{
    /// <summary>
    /// What a verse sign says, and the rules a verse must follow, in one place.
    /// <para>
    /// The stored form is a small block: a format tag, the author's id, the author's name,
    /// then the lines.
    /// </para>
    /// </summary>
    public static class VerseText
    {
        public const string Tag = "[skald]";

        public const int MaxLines = 8;
        public const int MaxLineChars = 60;
        /// <summary>
        /// 480 is eight full lines of 60; the minimum equals one full line.
        /// </summary>
        public const int MaxTotalChars = 480;
        public const int MinTotalChars = 60;
        public const int MaxAuthorChars = 40;
        public const string Format = "v1";
        public const string EmptyHint = "(an empty verse sign)";

        /// <summary>The whole text, trimmed, not merely contained.</summary>
        public static bool IsTag(string signText)
        {
            // Text shorter than the tag cannot match even before trimming.
            if (signText == null || signText.Length < Tag.Length) return false;
            // Trimmed by index without allocating: "  [SKALD] " matches, "[skald] hi" does not.
            int a = 0, b = signText.Length;
            while (a < b && char.IsWhiteSpace(signText[a])) a++;
            while (b > a && char.IsWhiteSpace(signText[b - 1])) b--;
            return b - a == Tag.Length
                && string.Compare(signText, a, Tag, 0, Tag.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>
        /// Rich text written on a sign must never become a word: no colour, no size, no
        /// underline, no emphasis, and no way to smuggle another line in.
        /// </summary>
        public static string StripRichText(string text)
        {
            // Text without '<' cannot hold a tag and is returned as is, with null turned into
            // empty.
            if (string.IsNullOrEmpty(text) || text.IndexOf('<') < 0) return text ?? "";

            // Nested tags (<size=5><b>) and tags broken by line width ("<si" + "ze=5>") do not
            // fit a single regular expression, so remove the inner-most first and repeat.
            string current = text;
            // At most 16 passes; a pass that removes nothing ends the loop early.
            for (int pass = 0; pass < 16; pass++)
            {
                var sb = new StringBuilder(current.Length);
                bool changed = false;
                for (int i = 0; i < current.Length; i++)
                {
                    char c = current[i];
                    // Only '<' followed by a letter, '/', '#' or '=' opens a tag, so "3 < 5" is
                    // kept.
                    if (c == '<' && i + 1 < current.Length && StartsTag(current[i + 1]))
                    {
                        int end = -1;
                        for (int j = i + 1; j < current.Length; j++)
                        {
                            // A second '<' before any '>' means this one is not a tag; the inner
                            // one is tried next. "<si<b>ze=5>" loses "<b>" in the first pass and
                            // "<size=5>" in the second.
                            if (current[j] == '<') break;
                            if (current[j] == '>') { end = j; break; }
                        }
                        if (end > 0) { i = end; changed = true; continue; }
                    }
                    sb.Append(c);
                }
                current = sb.ToString();
                if (!changed) break;
            }
            return current;
        }

        private static bool StartsTag(char c)
        {
            return char.IsLetter(c) || c == '/' || c == '#' || c == '=';
        }

        /// <summary>
        /// Rich text removed and spaces tidied. A tab becomes a space and any other control
        /// character is dropped.
        /// </summary>
        public static string CleanLine(string line)
        {
            if (string.IsNullOrEmpty(line)) return "";
            var sb = new StringBuilder(line.Length);
            // Control characters go before rich text is stripped, so a newline inside a tag cannot
            // hide it: "<si\nze=5>" becomes "<size=5>" and is removed.
            foreach (char raw in line)
            {
                char c = raw;
                if (c == '\t') c = ' ';
                else if (char.IsControl(c)) continue;
                sb.Append(c);
            }
            // Trimmed last, so spaces left at either end where a tag was removed go too.
            return StripRichText(sb.ToString()).Trim();
        }

        /// <summary>
        /// Cleans every line and drops trailing blank ones; blank lines between others stay. Line
        /// count and length are not limited here.
        /// </summary>
        public static string[] Normalize(IList<string> lines)
        {
            var all = new List<string>();
            if (lines != null) foreach (var l in lines) all.Add(CleanLine(l));
            while (all.Count > 0 && all[all.Count - 1].Length == 0) all.RemoveAt(all.Count - 1);
            return all.ToArray();
        }

        public static int TotalChars(IList<string> lines)
        {
            int n = 0;
            if (lines != null) foreach (var l in lines) n += l == null ? 0 : l.Length;
            return n;
        }

        /// <summary>The first rule the lines break, checked in a fixed order.</summary>
        public static WriteResult Check(IList<string> lines, int maxTotal)
        {
            // A null list counts as nothing to refuse.
            if (lines == null) return WriteResult.Ok;
            if (lines.Count > MaxLines) return WriteResult.TooManyLines;
            foreach (var line in lines)
                if (line != null && line.Length > MaxLineChars) return WriteResult.LineTooLong;
            // The configured total is clamped first, so a setting outside 60..480 cannot lift the
            // limit past 480 or drop it below 60.
            if (TotalChars(lines) > ClampMaxTotal(maxTotal)) return WriteResult.TooLong;
            return WriteResult.Ok;
        }

        public static int ClampMaxTotal(int value)
        {
            // For example, 0 becomes 60 and 1000 becomes 480.
            if (value < MinTotalChars) return MinTotalChars;
            if (value > MaxTotalChars) return MaxTotalChars;
            return value;
        }

        public static string CleanAuthor(string name)
        {
            string a = CleanLine(name);
            // Cut to 40 characters, then spaces the cut left at the end are removed.
            if (a.Length > MaxAuthorChars) a = a.Substring(0, MaxAuthorChars).TrimEnd();
            return a;
        }

        public static string Encode(Verse verse)
        {
            if (verse == null) return "";
            var lines = Normalize(verse.Lines);
            // A verse with no text encodes to an empty string.
            if (lines.Length == 0) return "";
            var sb = new StringBuilder();
            // Layout: "v1", the author id, the author name, then one line each. CleanLine drops
            // control characters, so no field can carry its own newline and shift the rest.
            sb.Append(Format).Append('\n');
            sb.Append(verse.AuthorId.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append(CleanAuthor(verse.Author));
            foreach (var line in lines) sb.Append('\n').Append(line);
            return sb.ToString();
        }

        /// <summary>Strict: text that does not look exactly like a stored verse is refused.</summary>
        public static bool TryDecode(string stored, out Verse verse)
        {
            verse = null;
            // Oversized text is refused before Split makes one string per line.
            if (string.IsNullOrEmpty(stored) || stored.Length > 16384) return false;
            var p = stored.Split('\n');
            // At least four parts: format, id, author and one line.
            if (p.Length < 4 || p[0] != Format) return false;
            // Only an optional sign and digits; spaces or separators make the id invalid.
            if (!long.TryParse(p[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long id)) return false;

            var lines = new List<string>();
            // Lines past the eighth are ignored, and each kept line is cut to 60 characters.
            for (int i = 3; i < p.Length && lines.Count < MaxLines; i++)
            {
                var line = CleanLine(p[i]);
                if (line.Length > MaxLineChars) line = line.Substring(0, MaxLineChars);
                lines.Add(line);
            }
            var finalLines = Normalize(lines);
            // Stored text holding only blank lines is not a verse.
            if (finalLines.Length == 0) return false;

            verse = new Verse { AuthorId = id, Author = CleanAuthor(p[2]), Lines = finalLines };
            return true;
        }

        /// <summary>The first non-empty line.</summary>
        public static string FirstLine(Verse verse)
        {
            if (verse == null) return "";
            foreach (var l in verse.Lines)
                if (!string.IsNullOrEmpty(l)) return l;
            return "";
        }

        /// <summary>The whole verse and its author.</summary>
        public static string HoverBlock(Verse verse)
        {
            if (verse == null || verse.IsEmpty) return EmptyHint;
            var sb = new StringBuilder();
            // Each line ends with a newline, so the author line follows the last one.
            foreach (var l in verse.Lines) sb.Append(l).Append('\n');
            sb.Append("by ").Append(string.IsNullOrEmpty(verse.Author) ? "someone" : verse.Author);
            return sb.ToString();
        }

        /// <summary>Only the author, for a verse that is hidden.</summary>
        public static string HiddenBlock(Verse verse)
        {
            return "A verse by " + (verse == null || string.IsNullOrEmpty(verse.Author) ? "someone" : verse.Author)
                   + ", hidden by your settings";
        }

        /// <summary>A plain English sentence for each write result.</summary>
        public static string ResultMessage(WriteResult result)
        {
            switch (result)
            {
                case WriteResult.Ok:           return "The verse is written.";
                case WriteResult.Ward:         return "A ward protects this sign. The verse was not written.";
                case WriteResult.TooManyLines: return "A verse has at most " + MaxLines + " lines.";
                case WriteResult.LineTooLong:  return "A line has at most " + MaxLineChars + " characters.";
                case WriteResult.TooLong:      return "The verse is longer than this server allows.";
                case WriteResult.NotTagged:    return "This sign no longer says [skald].";
                case WriteResult.NotNear:      return "You are too far from the sign.";
                case WriteResult.NotOwner:     return "The sign changed hands. Try again.";
                case WriteResult.Off:          return "Skald is switched off on this server.";
                case WriteResult.Busy:         return "Too many verses at once. Wait a moment.";
                // Also covers Malformed and any value not listed.
                default:                       return "The verse could not be read.";
            }
        }
    }
}
