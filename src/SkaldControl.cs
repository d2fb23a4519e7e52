using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.Skald
{
    /// <summary>The Skald's public surface. Other code reads or drives the subsystem here.</summary>
    public static class SkaldControl
    {
        /// <summary>The ZDO key of the verse. "" before the mod comes up.</summary>
        public static string VerseKey { get { return Plugin.Mod == null ? "" : Plugin.Mod.ZdoKey("verse"); } }

        public static bool Active { get { return Plugin.Active; } }

        /// <summary>Whether the master switch is on.</summary>
        public static bool SkaldOn { get { return Plugin.SkaldOn; } }

        /// <summary>Whether its pieces were found.</summary>
        public static bool SignsReady { get { return Plugin.SignsReady; } }

        /// <summary>
        /// Zero until the config is loaded.
        /// </summary>
        public static int MaxVerseLength { get { return Plugin.Cfg == null ? 0 : Plugin.Cfg.MaxVerseLength.Value; } }

        /// <summary>The lines a sign carries. Empty for a sign that has never been written.</summary>
        public static string[] VerseOf(Sign sign)
        {
            Verse v = sign != null ? SignVerses.Read(sign) : null;
            // A copy, so a caller editing the array cannot change the verse that was read.
            return v == null ? new string[0] : (string[])v.Lines.Clone();
        }

        /// <summary>The author's name. Empty for an unwritten sign.</summary>
        public static string AuthorOf(Sign sign)
        {
            Verse v = sign != null ? SignVerses.Read(sign) : null;
            return v == null ? "" : v.Author;
        }

        /// <summary>The author's user id. 0 for an unwritten sign.</summary>
        public static long AuthorIdOf(Sign sign)
        {
            Verse v = sign != null ? SignVerses.Read(sign) : null;
            return v == null ? 0L : v.AuthorId;
        }

        /// <summary>What the sign's ZDO holds.</summary>
        public static string RawOf(Sign sign) { return SignVerses.RawVerse(SignVerses.ZdoOf(sign)); }

        /// <summary>Whether the sign's face is shown.</summary>
        public static bool FaceShown(Sign sign) { return SignVerses.FaceShown(sign); }

        /// <summary>Write through the net gate exactly as the editor and the paste both do. Test only.</summary>
        public static string Submit(Sign sign, string[] lines)
        {
            bool sent;
            WriteResult r = Net.Submit(sign, lines, out sent);
            // The result is returned as text so a test can compare it directly.
            return "result=" + r + " sent=" + sent;
        }

        /// <summary>Send lines past the net gate's checks. Test only.</summary>
        public static bool SendUnchecked(Sign sign, string[] lines)
        {
            return Net.SendUncheckedForTest(sign, lines);
        }

        /// <summary>The net gate's counters. Diagnostic.</summary>
        public static string NetState()
        {
            return "applied=" + Net.WritesApplied + " refused=" + Net.WritesRefused
                + " lastRefusal=" + Net.LastRefusal + " answers=" + Net.AnswersReceived
                + " lastAnswer=" + Net.LastAnswer + " fallback=" + Net.FallbackWrites
                + " pending=" + Net.PendingCount;
        }

        public static string LastMessage { get { return Net.LastMessage; } }

        public static bool EditorOpen { get { return VerseEditor.IsOpen; } }
        public static int EditorFocus { get { return VerseEditor.Focused; } }
        public static bool EditorFieldFocused { get { return VerseEditor.FieldFocused; } }
        public static int EditorLineCount { get { return VerseEditor.LineCount; } }
        public static int EditorCharacterLimit { get { return VerseEditor.CharacterLimit; } }

        /// <summary>The editor's lines right now.</summary>
        public static string[] EditorLines { get { return VerseEditor.Lines; } }

        public static bool OpenEditor(Sign sign) { return VerseEditor.Open(sign); }
        public static void CloseEditor(bool save) { VerseEditor.Close(save); }
        public static void SetEditorLine(int index, string text) { VerseEditor.SetLine(index, text); }

        /// <summary>Every line spoken since the last reset, as "signId|lineIndex|text|shown".</summary>
        public static List<string> SpokenLines { get { return new List<string>(Speaker.SpokenLog); } }

        public static long Speaking { get { return Speaker.Speaking; } }
        public static long SignId(Sign sign) { return Speaker.IdOf(sign); }
        public static bool IsArmed(Sign sign) { return Speaker.IsArmed(Speaker.IdOf(sign)); }
        public static double LastStartOf(Sign sign) { return Speaker.LastStart(Speaker.IdOf(sign)); }

        /// <summary>Why speaking is currently held, or "" when it is not.</summary>
        public static string BlockedReason { get { return Speaker.BlockedReason; } }

        public static int SoundsPlayed { get { return Speaker.SoundsPlayed; } }

        public static void ResetSpeaking() { Speaker.ResetForTest(); }
        /// <summary>
        /// Clears the editor, speaker, verse cache and net gate so nothing from the world that
        /// ended carries into the next one.
        /// </summary>
        internal static void WorldEnded()
        {
            VerseEditor.Destroy();
            Speaker.Reset();
            SignVerses.Reset();
            Net.Reset();
        }
        /// <summary>
        /// Runs every frame. The net gate ticks even before the sign pieces are found, but the
        /// editor and speaker wait for them.
        /// </summary>
        internal static void Tick()
        {
            // Any exception is logged and dropped, so one bad tick does not stop later ticks.
            try
            {
                Net.Tick(Time.unscaledTime);
                if (!Plugin.SignsReady) return;
                VerseEditor.Tick();
                Speaker.Tick();
            }
            catch (Exception ex) { Core.Log.Debug("Skald tick failed: " + ex.Message); }
        }
    }
}
