using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using PeldeBex.Core;

namespace PeldeBex.Skald
{
    /// <summary>
    /// A sign's verse, read from its ZDO and cached against that ZDO's bytes.
    /// Signs are tracked in a set rather than found by a scene scan.
    /// </summary>
    internal static class SignVerses
    {
        // The ZDO key of a sign's verse.
        private static int _verseHash;
        public static int VerseHash
        {
            get
            {
                // Lazily built once: Plugin.Mod only exists after Awake.
                if (_verseHash == 0) _verseHash = Plugin.Mod.ZdoKey("verse").GetStableHashCode();
                return _verseHash;
            }
        }

        // Per-sign caches: the label and hover read the verse often.
        private sealed class State
        {
            public string Raw;          // The bytes the caches were decoded from
            public Verse Verse;
            public bool Filter;         // CensorShittyWords was allowed this last look
            public string[] FilteredLines;
            // Whether the label currently shows the verse's first line.
            public bool FaceShown;
        }

        /// <summary>
        /// Tied to the Sign object, so a sign's caches go with it and are never removed by hand.
        /// </summary>
        private static readonly ConditionalWeakTable<Sign, State> States =
            new ConditionalWeakTable<Sign, State>();

        private static readonly HashSet<Sign> Known = new HashSet<Sign>();
        private static readonly List<Sign> Dead = new List<Sign>();

        public static void Track(Sign sign)
        {
            if (sign != null) Known.Add(sign);
        }

        public static void Reset()
        {
            Known.Clear();
        }

        public static IEnumerable<Sign> All()
        {
            Dead.Clear();
            foreach (Sign sign in Known)
            {
                if (sign == null) { Dead.Add(sign); continue; }
                yield return sign;
            }
            // Destroyed signs compare equal to null and are dropped here, after enumeration,
            // because the set cannot change while being enumerated. This runs only when the caller
            // enumerates to the end.
            for (int i = 0; i < Dead.Count; i++) Known.Remove(Dead[i]);
        }

        public static ZDO ZdoOf(Sign sign)
        {
            if (sign == null || sign.m_nview == null || !sign.m_nview.IsValid()) return null;
            return sign.m_nview.GetZDO();
        }

        /// <summary>The stored sign text, as the game's own panel would read it.</summary>
        public static string StoredText(Sign sign)
        {
            ZDO zdo = ZdoOf(sign);
            // Falls back to the sign's default text, as the game does.
            return zdo == null ? null : zdo.GetString(ZDOVars.s_text, sign.m_defaultText);
        }

        public static bool IsVerseSign(Sign sign)
        {
            return sign != null && VerseText.IsTag(StoredText(sign));
        }

        /// <summary>The verse bytes as stored, without decoding (for the wire).</summary>
        public static string RawVerse(ZDO zdo)
        {
            return zdo == null ? "" : zdo.GetString(VerseHash, "");
        }

        public static Verse Read(Sign sign)
        {
            ZDO zdo = ZdoOf(sign);
            if (zdo == null) return null;
            State st = States.GetOrCreateValue(sign);
            string raw = RawVerse(zdo);
            // Decoded again only when the stored string changes. A failed decode caches null until
            // then.
            if (!string.Equals(raw, st.Raw, StringComparison.Ordinal))
            {
                st.Raw = raw;
                Verse verse;
                st.Verse = VerseText.TryDecode(raw, out verse) ? verse : null;
                // Filtered lines belong to the old verse, so they are dropped with it.
                st.FilteredLines = null;
            }
            return st.Verse;
        }

        public static bool IsMine(Verse verse)
        {
            Player me = Player.m_localPlayer;
            return verse != null && me != null && verse.AuthorId == me.GetPlayerID();
        }

        /// <summary>Whether "Yours only" takes this verse from this player.</summary>
        public static bool HiddenByMe(Verse verse)
        {
            return verse != null && Plugin.Cfg.OnlyMine.Value && !IsMine(verse);
        }

        /// <summary>
        /// The lines as this machine's player sees them: run through the
        /// game's word filter when the sign asks for it, then cleaned.
        /// Cached until the verse or the filter setting changes.
        /// </summary>
        public static string[] ShownLines(Sign sign)
        {
            Verse verse = Read(sign);
            if (verse == null) return null;
            State st = States.GetOrCreateValue(sign);
            // Unfiltered lines are the cached array itself, so callers must not change them.
            if (!st.Filter) return verse.Lines;
            if (st.FilteredLines == null)
            {
                string[] lines = new string[verse.Lines.Length];
                for (int i = 0; i < lines.Length; i++)
                {
                    string filtered = verse.Lines[i];
                    // A filter that throws leaves the line as written.
                    try { CensorShittyWords.Filter(verse.Lines[i], out filtered); }
                    catch (Exception) { filtered = verse.Lines[i]; }
                    lines[i] = VerseText.CleanLine(filtered);
                }
                st.FilteredLines = lines;
            }
            return st.FilteredLines;
        }

        /// <summary>Whether the sign is wearing its own one-line face this frame.</summary>
        public static bool FaceShown(Sign sign)
        {
            State st;
            return sign != null && States.TryGetValue(sign, out st) && st.FaceShown;
        }

        /// <summary>
        /// Called after the game has decided what the label shows: on a
        /// verse sign the label shows the verse's first line instead, or a
        /// note that the verse is empty. A verse hidden by "Yours only", or
        /// one with no first line, leaves the game's text in place.
        /// </summary>
        public static void AfterPermission(Sign sign, bool filter)
        {
            State st = States.GetOrCreateValue(sign);
            // A change in the filter choice discards the filtered lines, so ShownLines builds them
            // again.
            if (st.Filter != filter)
            {
                st.Filter = filter;
                st.FilteredLines = null;
            }

            string face = null;
            // Tests m_currentText, the text the game chose to show, not the stored text.
            if (Plugin.SkaldOn
                && sign.m_isViewable
                && sign.m_textWidget != null
                && VerseText.IsTag(sign.m_currentText))
            {
                Verse verse = Read(sign);
                if (verse == null)
                {
                    face = VerseText.EmptyHint;
                }
                else if (!HiddenByMe(verse))
                {
                    string first = VerseText.FirstLine(new Verse { Lines = ShownLines(sign) });
                    // An empty first line leaves the game's text in place.
                    if (first.Length > 0) face = first;
                }
            }
            if (face == null)
            {
                st.FaceShown = false;
                return;
            }

            st.FaceShown = true;
            sign.m_textWidget.text = face;
        }

        /// <summary>
        /// The hover hint for a pointed-at, viewable sign: the game's own
        /// hover when this is not a verse sign, otherwise the verse's lines
        /// followed by the game's hover after its first line and the
        /// "Sign text" key hint.
        /// </summary>
        public static string Hover(Sign sign, string gameHover)
        {
            if (!Plugin.SkaldOn || !sign.m_isViewable || !VerseText.IsTag(sign.m_currentText))
            {
                return gameHover;
            }

            Verse verse = Read(sign);
            string block;
            if (verse == null)
            {
                block = VerseText.EmptyHint;
            }
            else if (HiddenByMe(verse))
            {
                block = VerseText.HiddenBlock(verse);
            }
            else
            {
                block = VerseText.HoverBlock(new Verse { Author = verse.Author, Lines = ShownLines(sign) });
            }

            // The game's first line is replaced by the verse block, and everything from its first
            // newline on is kept. "Sign\n[E] Read" gives block + "\n[E] Read" + the key hint. With
            // no newline, only the block is returned.
            int newline = gameHover == null ? -1 : gameHover.IndexOf('\n');
            if (newline < 0)
            {
                return block;
            }
            string gameHints = gameHover.Substring(newline);

            return block + gameHints + Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>]") + " Sign text";
        }

        /// <summary>
        /// Forces a sign to display its current ZDO text again; the game only
        /// does that when UpdateText is called.
        /// </summary>
        public static void Refresh(Sign sign)
        {
            try
            {
                // Failures are logged and dropped, so a failed redraw never undoes a write that
                // already succeeded.
                if (sign != null && ZdoOf(sign) != null) sign.UpdateText();
            }
            catch (Exception e)
            {
                Log.Debug("Could not refresh a sign: " + e.Message);
            }
        }

        /// <summary>The loaded sign with this ZDO id, if this machine has it.</summary>
        public static Sign FindLoaded(ZDOID id)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject go = scene != null ? scene.FindInstance(id) : null;
            return go != null ? go.GetComponent<Sign>() : null;
        }

        /// <summary>Where the crosshair ray meets the sign, roughly: the middle of its collider.</summary>
        public static Vector3 Center(Sign sign)
        {
            Collider col = sign.GetComponentInChildren<Collider>();
            // Falls back to one unit above the pivot when the sign has no collider.
            return col != null ? col.bounds.center : sign.transform.position + Vector3.up;
        }
    }
}
