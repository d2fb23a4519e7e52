/*
 * Pins the rules of VerseText and VerseWire: recognising the tag, stripping rich text and control
 * characters, the limits a written verse must meet, the stored text form, and the two byte
 * messages for a write and its answer. The expected values fix the limits at 8 lines of 60
 * characters, a total clamped between 60 and 480, author names of 40 characters, and at most 16
 * lines per wire write. Every decoder must return false and a null output when it refuses input,
 * never a partial result.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>What a verse may hold, its stored form, and the two wire messages.</summary>
    public class VerseRulesTests
    {
        [Theory]
        [InlineData("[skald]", true)]
        [InlineData("  [SKALD]\t", true)]
        [InlineData("[skald] hi", false)]
        [InlineData("[skal]", false)]
        [InlineData(null, false)]
        public void TheTagIsTheWholeTrimmedTextInAnyCase(string text, bool tagged)
        {
            // Only the whole text, trimmed and compared without regard to case, counts as the tag;
            // extra words or null do not.
            Assert.Equal(tagged, VerseText.IsTag(text));
        }

        [Theory]
        [InlineData("<b>bold</b> <color=#f00>red</color>", "bold red")]
        [InlineData("3 < 5 and 7 > 2", "3 < 5 and 7 > 2")]
        [InlineData("<si<b>ze=5>big", "big")]
        [InlineData("<size=5><i>x</i></size>", "x")]
        [InlineData("no tag <", "no tag <")]
        public void RichTextNeverSurvives(string text, string plain)
        {
            // In the third case, removing <b> joins <si and ze=5> into a new tag, which must go
            // too; a < and > with spaces between, as in 3 < 5 and 7 > 2, stay as text.
            Assert.Equal(plain, VerseText.StripRichText(text));
        }

        [Fact]
        public void CleaningDropsControlsBeforeTagsSoNoneHidesInATag()
        {
            // Tabs become spaces and the line is trimmed, so \ta\tb\r\n gives a b.
            Assert.Equal("a b", VerseText.CleanLine("\ta\tb\r\n"));
            // The newline inside <si\nze=99> is dropped first, which turns it into a whole tag
            // that is then stripped; stripping first would leave it as text.
            Assert.Equal("x", VerseText.CleanLine("<si\nze=99>x"));
            Assert.Equal("", VerseText.CleanLine(null));
            // Each line is trimmed and stripped, an empty line between others is kept, and the
            // empty and blank lines at the end are dropped.
            Assert.Equal(new[] { "one", "", "three" }, VerseText.Normalize(new[] { " one ", "<b></b>", "three", "", " \t" }));
            // Thirty-nine a's, one more a and three spaces make 43 characters before the b's, so
            // the cut at 40 leaves forty a's.
            Assert.Equal(new string('a', 40), VerseText.CleanAuthor(new string('a', 39) + "a   " + new string('b', 10)));
        }

        [Fact]
        public void ChecksComeInOrderAndTheTotalIsClamped()
        {
            // Nine lines of 61 characters give TooManyLines, not LineTooLong, so the line count is
            // checked first.
            Assert.Equal(WriteResult.TooManyLines, VerseText.Check(Enumerable.Repeat(new string('x', 61), 9).ToArray(), 480));
            Assert.Equal(WriteResult.LineTooLong, VerseText.Check(new[] { new string('x', 61) }, 480));
            // A total of 0 clamps up to 60, so one 60-character line fits and one more character
            // is TooLong; 1000 clamps down to 480, which holds 8 × 60 exactly.
            Assert.Equal(WriteResult.Ok, VerseText.Check(new[] { new string('x', 60) }, 0));
            Assert.Equal(WriteResult.TooLong, VerseText.Check(new[] { new string('x', 60), "y" }, 0));
            Assert.Equal(WriteResult.Ok, VerseText.Check(Enumerable.Repeat(new string('x', 60), 8).ToArray(), 1000));
            // A total within range is used as given: 50 + 51 = 101 is over 100.
            Assert.Equal(WriteResult.TooLong, VerseText.Check(new[] { new string('x', 50), new string('x', 51) }, 100));
            Assert.Equal(60, VerseText.ClampMaxTotal(-5));
            Assert.Equal(480, VerseText.ClampMaxTotal(481));
            Assert.Equal(200, VerseText.ClampMaxTotal(200));
        }

        [Fact]
        public void TheStoredFormRoundTripsCleaned()
        {
            // The author's newline is dropped and the trailing empty line removed, leaving
            // version, id, author and lines joined by \n.
            string stored = VerseText.Encode(new Verse { AuthorId = -42, Author = "Ragn\nhild", Lines = new[] { "<b>one</b>", "", "two", "" } });
            Assert.Equal("v1\n-42\nRagnhild\none\n\ntwo", stored);
            Verse verse;
            Assert.True(VerseText.TryDecode(stored, out verse));
            Assert.Equal(-42, verse.AuthorId);
            Assert.Equal("Ragnhild", verse.Author);
            Assert.Equal(new[] { "one", "", "two" }, verse.Lines);
            // A verse of only blank lines encodes to an empty string, not to a header with no
            // lines.
            Assert.Equal("", VerseText.Encode(new Verse { Lines = new[] { "", " " } }));
        }

        [Fact]
        public void DecodingCutsLongLinesAndIgnoresLinesPastTheEighth()
        {
            // One 70-character line followed by line2 through line10 makes ten lines; the first is
            // cut to 60 and only eight are kept, so the last one kept is line8.
            string stored = "v1\n7\nA\n" + new string('x', 70) + string.Concat(Enumerable.Range(2, 9).Select(i => "\nline" + i));
            Verse verse;
            Assert.True(VerseText.TryDecode(stored, out verse));
            Assert.Equal(8, verse.Lines.Length);
            Assert.Equal(60, verse.Lines[0].Length);
            Assert.Equal("line8", verse.Lines[7]);
        }

        [Theory]
        [InlineData("")]
        [InlineData("v2\n1\nA\nline")]
        [InlineData("v1\n1 2\nA\nline")]
        [InlineData("v1\n1\nA")]
        [InlineData("v1\n1\nA\n\n \n")]
        public void DecodingRefusesWhatIsNotAStoredVerse(string stored)
        {
            Verse verse;
            // Each case breaks one rule (empty text, another version, an id that is not one
            // number, no lines, or only blank lines), and the output must be null.
            Assert.False(VerseText.TryDecode(stored, out verse));
            Assert.Null(verse);
        }

        [Fact]
        public void DecodingRefusesOversizedText()
        {
            Verse verse;
            // The line would otherwise be cut to 60, yet the whole text is refused for its size
            // before that.
            Assert.False(VerseText.TryDecode("v1\n1\nA\n" + new string('x', 16384), out verse));
        }

        [Fact]
        public void AWriteRoundTripsAndKeepsAtMostSixteenLines()
        {
            string[] lines = Enumerable.Range(0, 20).Select(i => "líne " + i).ToArray();
            string[] back;
            // Twenty lines go in and the first 16 come back with their accents intact; a null line
            // comes back as an empty string.
            Assert.True(VerseWire.TryDecodeWrite(VerseWire.EncodeWrite(lines), out back));
            Assert.Equal(lines.Take(16), back);
            Assert.True(VerseWire.TryDecodeWrite(VerseWire.EncodeWrite(new string[] { null }), out back));
            Assert.Equal(new[] { "" }, back);
        }

        [Fact]
        public void ALongLineIsCutWithinItsBytesAndNeverMidCharacter()
        {
            string[] back;
            Assert.True(VerseWire.TryDecodeWrite(VerseWire.EncodeWrite(new[] { "a" + new string('é', 600) }), out back));
            // In UTF-8, a takes one byte and é takes two, so the kept line is 1 + 511 × 2 = 1023
            // bytes and the cut falls between whole characters.
            Assert.Equal("a" + new string('é', 511), back[0]);
            Assert.True(Encoding.UTF8.GetByteCount(back[0]) <= VerseWire.MaxLineBytes);
            // A line of 1025 bytes is refused even when all its bytes are there.
            var tooLong = new byte[4 + 1025];
            tooLong[0] = tooLong[1] = tooLong[2] = 1;
            tooLong[3] = 4;
            Assert.False(VerseWire.TryDecodeWrite(tooLong, out back));
        }

        [Theory]
        [InlineData(new byte[] { 1 })]
        [InlineData(new byte[] { 2, 0 })]
        [InlineData(new byte[] { 1, 17 })]
        [InlineData(new byte[] { 1, 1, 3, 0, (byte)'a' })]
        [InlineData(new byte[] { 1, 1, 1, 0, (byte)'a', 0 })]
        public void AMalformedWriteIsRefused(byte[] data)
        {
            string[] lines;
            // Each array breaks the write format in some way; the decoder must refuse it and leave
            // the lines null.
            Assert.False(VerseWire.TryDecodeWrite(data, out lines));
            Assert.Null(lines);
        }

        [Fact]
        public void AnAnswerRoundTripsAndOnlyAKnownResultIsRead()
        {
            WriteResult result;
            Assert.True(VerseWire.TryDecodeAnswer(VerseWire.EncodeAnswer(WriteResult.Busy), out result));
            Assert.Equal(WriteResult.Busy, result);
            // Arrays that do not hold exactly one known result are refused.
            Assert.False(VerseWire.TryDecodeAnswer(new byte[] { 1, 200 }, out result));
            Assert.False(VerseWire.TryDecodeAnswer(new byte[] { 2, 0 }, out result));
            Assert.False(VerseWire.TryDecodeAnswer(new byte[] { 1, 0, 0 }, out result));
            // After a refused answer the out value is Malformed, so a caller that ignores the
            // return value still sees a failure.
            Assert.Equal(WriteResult.Malformed, result);
        }
    }
}
