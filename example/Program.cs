using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PeldeBex.Skald.Example
{
    /// <summary>
    /// Loads the plug-in as BepInEx does, lets the stand-in game make its world, and plays one
    /// visit to a verse sign: the player writes the verse given on the command line, walks off past
    /// 20 m, comes back within 8 m and listens. Prints what the player would see.
    /// </summary>
    public static class Program
    {
        private static World _world;
        private static string _label;
        private static int _messages;
        private static Chat.NpcText _bubble;
        private static int _sounds;

        public static void Main(string[] args)
        {
            string[] lines = args.Length > 0 ? args : new[] { "The sea is grey at morning,", "the oars are long,", "and the hall is warm." };

            PluginHost.Load(Path.Combine("BepInEx", "config"));
            // A disabled plug-in, or one whose network patches failed, does nothing more.
            if (!SkaldControl.Active) return;

            using (_world = World.Start(true, "Ragnhild"))
            {
                Sign sign = _world.Sign;
                Say("Ragnhild stands before a sign that reads [skald].");
                Watch();

                Say("She uses the sign.");
                Use(sign);
                foreach (string line in lines)
                {
                    TMP_InputField field = EventSystem.current.currentSelectedGameObject.GetComponent<TMP_InputField>();
                    Say("She types: " + line);
                    field.text = line;
                    field.onSubmit.Invoke(field.text);
                    _world.Frame();
                }
                Say("She clicks Save.");
                Click("SaveButton");
                Step(0.5f);

                Say("She walks off 25 m.");
                Walk(new Vector3(0f, 0f, -22f));
                Say("She waits a minute out of earshot.");
                Step(60f);
                Say("She comes back to 5 m from the sign and listens.");
                Walk(new Vector3(0f, 0f, -2f));
                Step(20f);

                Say("She uses the sign once more, reads her verse in the editor, and presses Escape.");
                Use(sign);
                _world.Press(KeyCode.Escape);
                Step(0.5f);
            }
        }

        // Use on the sign, then the editor as it shows: its lines and its count.
        private static void Use(Sign sign)
        {
            _world.Player.m_hovering = sign.gameObject;
            _world.Press(KeyCode.E);
            _world.Frame();
            foreach (TMP_InputField field in Resources.FindObjectsOfTypeAll<TMP_InputField>())
            {
                if (field.gameObject.activeInHierarchy && field.name.StartsWith("Line"))
                    System.Console.WriteLine("Editor " + field.name + ": " + field.text);
            }
            foreach (TextMeshProUGUI text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
            {
                if (text.gameObject.activeInHierarchy && text.name == "Count") System.Console.WriteLine("Editor count: " + text.text);
            }
        }

        private static void Say(string text) { System.Console.WriteLine("-- " + text); }

        private static void Click(string button)
        {
            foreach (Button b in Resources.FindObjectsOfTypeAll<Button>())
            {
                if (b.name == button) b.onClick.Invoke();
            }
        }

        // Four metres a second, a frame at a time.
        private static void Walk(Vector3 to)
        {
            Transform t = _world.Player.transform;
            while (Vector3.Distance(t.position, to) > 0.1f)
            {
                Vector3 d = to - t.position;
                float step = System.Math.Min(d.magnitude, 4f * World.FrameSeconds);
                t.position = t.position + d * (step / d.magnitude);
                _world.Frame();
                Watch();
            }
        }

        private static void Step(float seconds)
        {
            for (float s = 0f; s < seconds; s += World.FrameSeconds)
            {
                _world.Frame();
                Watch();
            }
        }

        /// <summary>Prints what changed on the screen: the label and hover, messages, bubbles, sounds.</summary>
        private static void Watch()
        {
            Sign sign = _world.Sign;
            if (sign.m_textWidget.text != _label)
            {
                _label = sign.m_textWidget.text;
                System.Console.WriteLine("Sign label: " + _label);
                System.Console.WriteLine("Sign hover:\n  " + sign.GetHoverText().Replace("\n", "\n  "));
            }
            List<string> shown = MessageHud.instance.m_shown;
            for (; _messages < shown.Count; _messages++) System.Console.WriteLine("Centre message: " + shown[_messages]);
            Chat.NpcText bubble = Chat.instance.FindNpcText(sign.gameObject);
            if (bubble != null && bubble != _bubble) System.Console.WriteLine("Bubble over the sign: " + bubble.m_textField.text);
            _bubble = bubble;
            for (; _sounds < SkaldControl.SoundsPlayed; _sounds++) System.Console.WriteLine("(a sound plays at the sign)");
        }
    }
}
