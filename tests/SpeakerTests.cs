/*
 * Checks that a nearby verse sign speaks its lines as chat bubbles and plays a sound. Each test
 * runs the world for some time, then reads SkaldControl's log of spoken lines, its count of
 * sounds, the speaking sign's id and the sign's state. It also reads the newest ZSFX object and
 * the chat bubble over the sign. The tests cover the order of lines, each thing that blocks or
 * stops speaking, walls and settings that keep a sign quiet, and a missing sound.
 */
using System;
using System.Linq;
using PeldeBex.Skald.Example;
using UnityEngine;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>Nearby verse signs say their lines as chat bubbles, with a sound.</summary>
    public class SpeakerTests : InWorld
    {
        private string[] Spoken { get { return SkaldControl.SpokenLines.ToArray(); } }

        /// <summary>
        /// One SpokenLines entry: sign id, line index, text and a trailing True.
        /// </summary>
        private string Said(int index, string text) { return SkaldControl.SignId(Sign) + "|" + index + "|" + text + "|True"; }

        /// <summary>The sound played last.</summary>
        private static ZSFX Newest { get { return Resources.FindObjectsOfTypeAll<ZSFX>().Last(); } }

        [Fact]
        public void ANearbySignSaysItsLinesInOrderWithASound()
        {
            Write("Wind on the water", "a shield by the door");
            World.Wait(0.3f);
            Assert.Equal(new[] { Said(0, "Wind on the water") }, Spoken);
            Assert.Equal(SkaldControl.SignId(Sign), SkaldControl.Speaking);
            Assert.False(SkaldControl.IsArmed(Sign));
            // The sign's last start lies within 0.3 s of now.
            Assert.Equal(Time.unscaledTime, SkaldControl.LastStartOf(Sign), 0.3);
            Assert.Equal("Wind on the water", Chat.instance.FindNpcText(Sign.gameObject).m_textField.text);
            Assert.Equal(1, SkaldControl.SoundsPlayed);
            Assert.Equal(World.VerseSound + "(Clone)", Newest.name);
            // The positions are compared as strings, which Vector3.ToString rounds, so small float
            // differences do not fail the test.
            Assert.Equal(new Vector3(0f, 1.5f, 3f).ToString(), Newest.transform.position.ToString());

            // Five seconds on, the second line has started with its own sound; five more and the
            // sign is done.
            World.Wait(5f);
            Assert.Equal(new[] { Said(0, "Wind on the water"), Said(1, "a shield by the door") }, Spoken);
            Assert.Equal(2, SkaldControl.SoundsPlayed);
            World.Wait(5f);
            Assert.Equal(0, SkaldControl.Speaking);
            Assert.Equal(2, Spoken.Length);

            SkaldControl.ResetSpeaking();
            Assert.Empty(Spoken);
        }

        [Fact]
        public void NothingStartsAndASpeakingSignStopsWhileThePlayerIsBusy()
        {
            Write("one", "two");
            var holds = new (string reason, Action on, Action off)[]
            {
                ("dead", () => World.Player.m_health = 0f, () => World.Player.m_health = 100f),
                ("combat", () => World.Player.m_targeted = true, () => World.Player.m_targeted = false),
                ("combat", () => MusicMan.instance.m_combatTimer = 5f, () => MusicMan.instance.m_combatTimer = 0f),
                ("typing", () => Chat.instance.m_focused = true, () => Chat.instance.m_focused = false),
                ("menu", () => Menu.m_visible = true, () => Menu.m_visible = false),
                ("menu", () => TextViewer.instance.m_visible = true, () => TextViewer.instance.m_visible = false),
            };
            // Each hold in turn keeps the sign quiet and reports its reason; several holds share a
            // reason.
            foreach (var hold in holds)
            {
                hold.on();
                World.Wait(0.3f);
                Assert.Equal(hold.reason, SkaldControl.BlockedReason);
                Assert.Empty(Spoken);
                hold.off();
            }

            World.Wait(0.3f);
            Assert.Single(Spoken);
            Menu.m_visible = true;
            World.Wait(0.3f);
            // A menu opening while the sign speaks removes its bubble and stops it.
            Assert.Null(Chat.instance.FindNpcText(Sign.gameObject));
            Assert.Equal(0, SkaldControl.Speaking);
            // Interrupted, it starts again from its first line at once.
            Menu.m_visible = false;
            World.Wait(0.3f);
            Assert.Equal(new[] { Said(0, "one"), Said(0, "one") }, Spoken);
        }

        [Fact]
        public void ASignBehindAWallOrWithSpeakingOffStaysQuiet()
        {
            GameObject wall = World.PlaceWall(new Vector3(0f, 1.5f, 1.5f), new Vector3(4f, 4f, 0.2f));
            Write("behind the wall");
            // The wall between player and sign keeps it quiet.
            World.Wait(1f);
            Plugin.Cfg.Speak.Value = false;
            UnityEngine.Object.Destroy(wall);
            // With Speak off, removing the wall still brings no line.
            World.Wait(1f);
            Plugin.Cfg.Speak.Value = true;
            Plugin.Cfg.OnlyMine.Value = true;
            Sign.m_nview.GetZDO().Set(SignVerses.VerseHash, "v1\n5\nOrm\ntheirs");
            // OnlyMine hides another author's verse from speaking too.
            World.Wait(1f);
            Assert.Empty(Spoken);
            Plugin.Cfg.OnlyMine.Value = false;
            World.Wait(0.3f);
            Assert.Equal(new[] { Said(0, "theirs") }, Spoken);
        }

        [Fact]
        public void AMissingSoundIsReportedOnceAndTheItemSelectSoundPlaysInstead()
        {
            Plugin.Cfg.Sound.Value = "sfx_not_loaded";
            Write("one", "two");
            // The unknown sound is warned about once across both lines, and the fallback sound
            // plays each time.
            string log = Boot.Logged(() => World.Wait(6f));
            Assert.Equal(2, Spoken.Length);
            Assert.Single(log.Split('\n').Where(l => l.Contains(
                "[Warning:PeldeBex Skald] Verses.Sound names 'sfx_not_loaded', which is not loaded in this game.")));
            Assert.Equal("sfx_item_select(Clone)", Newest.name);
            Assert.Equal(2, SkaldControl.SoundsPlayed);

            // An empty Sound plays nothing.
            Plugin.Cfg.Sound.Value = "";
            // ResetSpeaking clears the spoken log so the sign speaks again; with an empty Sound no
            // sound plays, so the count stays 2.
            SkaldControl.ResetSpeaking();
            World.Wait(0.3f);
            Assert.Single(Spoken);
            Assert.Equal(2, SkaldControl.SoundsPlayed);
        }
    }
}
