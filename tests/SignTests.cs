/*
 * Checks what a verse sign shows on its label and in its hover as its verse, its text, the game's
 * word filter and the Skald settings change. The label shows the first line of the verse. The
 * hover shows all the lines and the author, then the game's hints, and GameHints holds those
 * hints. Changes stored straight in the ZDO show after the next World.Frame.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>A verse sign's label and hover text, and the public reads of its verse.</summary>
    public class SignTests : InWorld
    {
        private const string GameHints = "\n[<color=yellow><b>E</b></color>] Write\n[<color=yellow><b>LeftShift + E</b></color>] Sign text";

        private string Label { get { return Sign.m_textWidget.text; } }

        [Fact]
        public void AWrittenVerseShowsOnTheLabelAndInTheHover()
        {
            Write("Wind on the water", "a shield by the door");
            Assert.Equal("Wind on the water", Label);
            Assert.Equal("Wind on the water\na shield by the door\nby Ragnhild" + GameHints, Sign.GetHoverText());
            Assert.True(SkaldControl.FaceShown(Sign));
            Assert.Equal(new[] { "Wind on the water", "a shield by the door" }, SkaldControl.VerseOf(Sign));
            Assert.Equal("Ragnhild", SkaldControl.AuthorOf(Sign));
            Assert.Equal(1001, SkaldControl.AuthorIdOf(Sign));
            // The stored string holds a version tag, the author id, the author name and then the
            // lines, each separated by a newline.
            Assert.Equal("v1\n1001\nRagnhild\nWind on the water\na shield by the door", SkaldControl.RawOf(Sign));
        }

        [Fact]
        public void AnEmptyOrChangedSignShowsAtTheNextUpdate()
        {
            Assert.Equal("(an empty verse sign)", Label);
            Assert.Equal("(an empty verse sign)" + GameHints, Sign.GetHoverText());
            Assert.Empty(SkaldControl.VerseOf(Sign));

            Write("first");
            Sign.SetText("Hello");
            Assert.Equal("Hello", Label);
            // With the tag gone the sign shows its own text, and the hover quotes it as the game
            // does.
            Assert.False(SkaldControl.FaceShown(Sign));
            Assert.StartsWith("\"Hello\"\n", Sign.GetHoverText());

            // The tag is matched without regard to case or surrounding spaces, and the stored
            // verse shows again.
            Sign.SetText(" [SKALD] ");
            Assert.Equal("first", Label);
            // A verse that arrives in the ZDO, as from another machine.
            Sign.m_nview.GetZDO().Set(SignVerses.VerseHash, "v1\n5\nOrm\n\nsecond");
            World.Frame();
            Assert.Equal("second", Label);
        }

        [Fact]
        public void FilteredWordsAreHiddenWhereTheGameFilters()
        {
            CensorShittyWords.m_blocked.Add("troll");
            Write("Trolls in the hall", "no troll here");
            // The filter also catches "Trolls" and keeps the letter after the match.
            Assert.Equal("*****s in the hall", Label);
            Assert.StartsWith("*****s in the hall\nno ***** here\nby Ragnhild", Sign.GetHoverText());

            // Once the game stops filtering signs, the verse shows unfiltered.
            CensorShittyWords.m_filterSigns = false;
            World.Frame();
            Assert.Equal("Trolls in the hall", Label);
            Assert.Contains("no troll here", Sign.GetHoverText());
        }

        [Fact]
        public void YoursOnlyHidesTheVersesOfOthers()
        {
            Plugin.Cfg.OnlyMine.Value = true;
            Write("mine");
            Assert.Equal("mine", Label);

            // A verse by another author, with OnlyMine set.
            Sign.m_nview.GetZDO().Set(SignVerses.VerseHash, "v1\n5\nOrm\ntheirs");
            World.Frame();
            // The hidden verse leaves the raw tag on the label, and the hover names only the
            // author.
            Assert.Equal("[skald]", Label);
            Assert.False(SkaldControl.FaceShown(Sign));
            Assert.Equal("A verse by Orm, hidden by your settings" + GameHints, Sign.GetHoverText());
        }

        [Fact]
        public void WithSkaldOffAVerseSignReadsLikeAnySign()
        {
            Write("hidden");
            Plugin.Cfg.SkaldOn.Value = false;
            World.Frame();
            // With Skald off, the sign is shown and quoted like any other sign's text.
            Assert.Equal("[skald]", Label);
            Assert.StartsWith("\"[skald]\"\n", Sign.GetHoverText());
        }
    }
}
