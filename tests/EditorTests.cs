/*
 * Drives the verse editor through the in-world harness. Use waits out any input hold, points the
 * player's hover at the sign and presses E, and Type fills the focused field and fires its submit
 * event as Enter would. Each of these helpers ends with World.Frame so the editor handles the
 * input before a test asserts. The tests then read SkaldControl's editor state, the count label,
 * the message HUD and the verse stored on the sign. They cover saving, moving between lines, the
 * length limits, each way of closing without saving, a ward's refusal, the input hold, and the
 * Shift+E path to the game's own text panel.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>The verse editor: Use opens it, the player types, and Save writes the verse.</summary>
    public class EditorTests : InWorld
    {
        /// <summary>
        /// Reads whatever the EventSystem has selected, so it throws when nothing is selected and
        /// fails when the selection has no TMP_InputField.
        /// </summary>
        private static TMP_InputField Focused
        {
            get { return EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>(); }
        }

        private static T Named<T>(string name) where T : Component
        {
            // FindObjectsOfTypeAll also returns inactive objects, and Single throws unless exactly
            // one component of that type carries the name.
            return Resources.FindObjectsOfTypeAll<T>().Single(c => c.name == name);
        }

        private void Use()
        {
            // A close holds the player's input for two more frames.
            World.Wait(0.15f);
            // Setting the hovered object directly makes the E press act on the sign without aiming
            // the camera at it.
            World.Player.m_hovering = Sign.gameObject;
            World.Press(KeyCode.E);
            World.Frame();
        }

        // Types into the focused line, then Enter.
        private void Type(string line)
        {
            TMP_InputField field = Focused;
            field.text = line;
            field.onSubmit.Invoke(field.text);
            World.Frame();
        }

        [Fact]
        public void UsingTheSignOpensItsVerseAndSaveWritesTheChange()
        {
            Write("old first", "old second");
            Use();
            Assert.True(SkaldControl.EditorOpen && SkaldControl.EditorFieldFocused);
            Assert.False(TextInput.IsVisible());
            // The editor always shows eight lines and pads the stored two-line verse with empty
            // strings.
            Assert.Equal(new[] { "old first", "old second", "", "", "", "", "", "" }, SkaldControl.EditorLines);
            // 19 is the 9 characters of "old first" plus the 10 of "old second"; 480 is the limit
            // shown at the current setting.
            Assert.Equal("19 / 480", Named<TextMeshProUGUI>("Count").text);

            Type("new first");
            Assert.Equal(1, SkaldControl.EditorFocus);
            Assert.Equal("19 / 480", Named<TextMeshProUGUI>("Count").text);
            Named<Button>("SaveButton").onClick.Invoke();
            Assert.False(SkaldControl.EditorOpen);
            Assert.Equal("The verse is written.", MessageHud.instance.m_shown.Last());
            // The six empty lines after the last text are not stored, so the saved verse has two
            // lines.
            Assert.Equal(new[] { "new first", "old second" }, SkaldControl.VerseOf(Sign));
            Assert.Equal("Ragnhild", SkaldControl.AuthorOf(Sign));
            Assert.Equal("new first", Sign.m_textWidget.text);

            // Unchanged, it is not sent again.
            Use();
            Named<Button>("SaveButton").onClick.Invoke();
            // The counter holds only the first Write and the first save, so saving an unchanged
            // verse added nothing.
            Assert.StartsWith("applied=2 ", SkaldControl.NetState());
        }

        [Fact]
        public void TabMovesRoundTheLinesAndEnterOnTheLastSaves()
        {
            var red = new Color(1f, 0.45f, 0.35f);
            // A limit of 10 is below the floor, so the count shows a limit of 60.
            Plugin.Cfg.MaxVerseLength.Value = 10;
            Use();
            TextMeshProUGUI count = Named<TextMeshProUGUI>("Count");
            ZInput.m_keysHeld.Add(KeyCode.LeftShift);
            World.Press(KeyCode.Tab);
            Assert.Equal(7, SkaldControl.EditorFocus);
            // A line takes 60 characters at most; the count shows the limit clamped to 60..480.
            Focused.text = new string('x', 70);
            // The 70 characters are cut to 60, which exactly meets the limit, so the count is not
            // red.
            Assert.Equal("60 / 60", count.text);
            Assert.NotEqual(red, count.color);
            SkaldControl.SetEditorLine(0, "y");
            Assert.Equal(red, count.color);

            ZInput.m_keysHeld.Clear();
            World.Press(KeyCode.Tab);
            Assert.Equal(0, SkaldControl.EditorFocus);
            World.Press(KeyCode.Tab);
            World.Press(KeyCode.Tab);
            Assert.Equal(2, SkaldControl.EditorFocus);
            for (int i = 2; i < 8; i++) Type(i == 7 ? "the end" : "");
            Assert.False(SkaldControl.EditorOpen);
            // Empty lines between text are kept, unlike the trailing empty lines in the first
            // test.
            Assert.Equal(new[] { "y", "", "", "", "", "", "", "the end" }, SkaldControl.VerseOf(Sign));
        }

        [Fact]
        public void EscapeCancelAndWalkingAwaySaveNothing()
        {
            Use();
            Type("never kept");
            World.Press(KeyCode.Escape);
            Assert.False(SkaldControl.EditorOpen);

            Use();
            Type("never kept");
            Named<Button>("CancelButton").onClick.Invoke();
            Assert.False(SkaldControl.EditorOpen);

            Assert.True(SkaldControl.OpenEditor(Sign));
            // Moving the player away closes the editor on the next frame, and nothing is saved.
            World.Player.transform.position = new Vector3(0f, 0f, -7.1f);
            World.Frame();
            Assert.False(SkaldControl.EditorOpen);

            Assert.True(SkaldControl.OpenEditor(Sign));
            // A player at zero health also has the editor closed on the next frame.
            World.Player.m_health = 0f;
            World.Frame();
            Assert.False(SkaldControl.EditorOpen);
            // None of the four exits stored a verse or showed a message.
            Assert.Empty(SkaldControl.VerseOf(Sign));
            Assert.Empty(MessageHud.instance.m_shown);
        }

        [Fact]
        public void AWardThePlayerIsNotPermittedInRefusesTheVerse()
        {
            World.PlaceWard(Sign.transform.position, 99);
            Assert.True(SkaldControl.OpenEditor(Sign));
            SkaldControl.SetEditorLine(0, "warded");
            // CloseEditor(true) is the save path, which the ward refuses.
            SkaldControl.CloseEditor(true);
            Assert.Equal("A ward protects this sign. The verse was not written.", MessageHud.instance.m_shown.Last());
            Assert.Empty(SkaldControl.VerseOf(Sign));
        }

        [Fact]
        public void InputIsHeldWhileOpenAndTwoFramesAfter()
        {
            Use();
            // The player takes no input while the editor is open, and for two frames after it
            // closes; on the third frame input returns.
            Assert.False(World.Player.TakeInput());
            SkaldControl.CloseEditor(false);
            World.Frame();
            World.Frame();
            Assert.False(World.Player.TakeInput());
            World.Frame();
            Assert.True(World.Player.TakeInput());
        }

        [Fact]
        public void AltUseKeepsTheGamesSignTextPanel()
        {
            // Holding Shift turns Use into the game's alternate action, so the game's own panel
            // opens.
            ZInput.m_keysHeld.Add(KeyCode.LeftShift);
            Use();
            Assert.False(SkaldControl.EditorOpen);
            Assert.True(TextInput.IsVisible());
            // The game's panel edits the raw sign text, which is just the tag.
            Assert.Equal("[skald]", Focused.text);
            Type("Plain words");
            // The sign now holds plain text without the tag, so the next Use opens the game's
            // panel; typing "[skald]" there restores the tag before Skald is switched off.
            Assert.Equal("Plain words", Sign.m_textWidget.text);

            // Use on a sign that is not a verse sign, or with Skald off, is the game's too.
            ZInput.m_keysHeld.Clear();
            Use();
            Assert.True(TextInput.IsVisible() && !SkaldControl.EditorOpen);
            Type("[skald]");
            Plugin.Cfg.SkaldOn.Value = false;
            Use();
            Assert.True(TextInput.IsVisible() && !SkaldControl.EditorOpen);
        }
    }
}
