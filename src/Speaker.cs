using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeldeBex.Skald
{
    /// <summary>
    /// Finds verse signs near the player, tells the pure scheduler what can be seen,
    /// and acts on what it decides: show a line, play the sound, stop.
    /// The rules live in SpeakScheduler. This class is the part that needs a running game.
    /// </summary>
    internal static class Speaker
    {
        /// <summary>Seconds between polls of the world, not between lines.</summary>
        public const float Interval = 0.25f;

        /// <summary>The outer distance at which a sign is measured.</summary>
        public const float LookDistance = 40f;

        public const int MaxLog = 200;

        static readonly SpeakScheduler Scheduler = new SpeakScheduler();
        static readonly List<Sighting> Seen = new List<Sighting>();
        static readonly Dictionary<long, Sign> ById = new Dictionary<long, Sign>();
        static float _next;
        static string _missingSound;
        static string _foundName;
        static GameObject _foundSound;
        static int _mask = -1;

        internal static readonly List<string> SpokenLog = new List<string>();
        internal static string BlockedReason { get; private set; } = "";

        /// <summary>Count of lines whose bubble was drawn.</summary>
        internal static int LinesShown { get; private set; }

        internal static long Speaking { get { return Scheduler.Speaking; } }

        internal static int SoundsPlayed { get; private set; }

        /// <summary>A sign's id, taken from its ZDO id.</summary>
        public static long IdOf(ZDOID uid)
        {
            // Folds the two parts of the ZDO id into one number, the ID in the low 32 bits, for
            // example UserID 2 and ID 5 give 2 * 2^32 + 5 = 8589934597. Zero means "no sign"
            // throughout.
            return (uid.UserID << 32) + uid.ID;
        }

        public static long IdOf(Sign sign)
        {
            ZDO zdo = SignVerses.ZdoOf(sign);
            return zdo == null ? 0L : IdOf(zdo.m_uid);
        }

        public static void Reset()
        {
            Scheduler.Reset();
            // Reset puts the cooldown back to the default of 60 seconds.
            Scheduler.CooldownSeconds = SpeakScheduler.DefaultCooldownSeconds;
            Seen.Clear();
            ById.Clear();
            SpokenLog.Clear();
            LinesShown = 0;
            SoundsPlayed = 0;
            BlockedReason = "";
        }

        /// <summary>
        /// Unlike Reset, this keeps the cooldown, the sound count and the sign tables.
        /// </summary>
        internal static void ResetForTest()
        {
            // Before the scheduler is reset, while it still knows which sign is speaking.
            if (Scheduler.Speaking != 0 && ById.TryGetValue(Scheduler.Speaking, out Sign talking))
                Clear(talking);

            Scheduler.Reset();
            SpokenLog.Clear();
            LinesShown = 0;
        }

        /// <summary>Test only: whether a sign is free to speak again.</summary>
        internal static bool IsArmed(long id) { return Scheduler.IsArmed(id); }

        /// <summary>Test only.</summary>
        internal static double LastStart(long id) { return Scheduler.LastStart(id); }

        public static void Tick()
        {
            float now = Time.unscaledTime;
            // Unscaled time, so the speaker polls at most four times a second and keeps running
            // when game time is slowed or paused.
            if (now < _next) return;
            _next = now + Interval;

            Player player = Player.m_localPlayer;
            if (player == null) return;

            bool enabled = Plugin.SkaldOn && Plugin.Cfg.Speak.Value;
            BlockedReason = Blocked(player);

            // Both tables are rebuilt on every poll. A sign that is no longer listed counts as
            // gone, and the scheduler stops it.
            Seen.Clear();
            ById.Clear();
            Vector3 origin = player.transform.position;

            // With nothing turned on and nothing speaking there is no reason to read the signs.
            bool none = !enabled && Scheduler.Speaking == 0;
            // Even when nothing is read, the scheduler still ticks with an empty list so its
            // timers and pruning keep moving.
            if (!none)
            {
                foreach (Sign sign in SignVerses.All())
                {
                    if (!sign.m_isViewable) continue;
                    if (!VerseText.IsTag(sign.m_currentText)) continue;

                    float distance = Vector3.Distance(origin, sign.transform.position);
                    if (distance > LookDistance) continue;

                    Verse verse = SignVerses.Read(sign);
                    if (verse == null || SignVerses.HiddenByMe(verse)) continue;

                    long id = IdOf(sign);
                    if (id == 0) continue;

                    // The line of sight is cast only for signs within 9 metres, just past the
                    // scheduler's 8 metre hearing range, so far signs cost no raycast.
                    bool visible = distance <= 9f && CanSee(player, sign);
                    Seen.Add(new Sighting(id, distance, visible, SignVerses.ShownLines(sign)));
                    ById[id] = sign;
                }
            }

            List<SpeakEvent> events;
            // Any non-empty reason counts as blocked.
            try { events = Scheduler.Tick(now, Seen, BlockedReason.Length > 0, enabled); }
            catch (Exception ex)
            {
                Core.Log.Debug("The speaker stumbled: " + ex.Message);
                // A failed tick carries out no events this poll. The scheduler's state is left as
                // the failed call left it.
                return;
            }

            foreach (SpeakEvent e in events)
            {
                // A Stopped event can name a sign that was not listed this poll. Then there is
                // nothing to clear.
                ById.TryGetValue(e.SignId, out Sign sign);

                switch (e.Kind)
                {
                    case SpeakKind.Line:
                        // A blank line still takes up time in the scheduler, but it shows no
                        // bubble and plays no sound.
                        if (sign != null && !string.IsNullOrEmpty(e.Text))
                            Say(sign, e);
                        break;
                    case SpeakKind.Stopped:
                        // The line times out on its own; clearing early only tidies up.
                        if (sign != null) Clear(sign);
                        break;
                }
            }
        }

        static string Blocked(Player player)
        {
            try
            {
                // The checks run in order and the first match gives the reason.
                if (player.IsDead()) return "dead";
                if (player.IsTargeted() || player.IsSensed()) return "combat";
                if (MusicMan.instance != null && MusicMan.instance.m_combatTimer > 0) return "combat";
                if (TextInput.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible())
                    return "typing";
                if (Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen()
                    || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible())
                    return "menu";
                if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return "menu";
            }
            catch (Exception)
            {
                // Never speak on an answer we could not get.
                return "unknown";
            }
            return "";
        }

        static bool CanSee(Player player, Sign sign)
        {
            // Cached on first use; -1 means it has not been built yet.
            if (_mask == -1) _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 eye = player.GetEyePoint();
            Vector3 centre = SignVerses.Center(sign);
            if (!Physics.Linecast(eye, centre, out RaycastHit hit, _mask, QueryTriggerInteraction.Ignore))
                return true;
            // Hitting the sign itself is not occlusion.
            return hit.collider != null && hit.collider.GetComponentInParent<Sign>() == sign;
        }

        static void Say(Sign sign, SpeakEvent e)
        {
            bool drawn = false;
            try
            {
                Chat chat = Chat.instance;
                if (chat != null)
                {
                    // The offset is relative to the sign, putting the line a little above its centre.
                    Vector3 above = SignVerses.Center(sign) - sign.transform.position + Vector3.up * 1.2f;
                    chat.SetNpcText(sign.gameObject, above, SpeakScheduler.CullDistance, e.Duration, "", e.Text, false);

                    // The call reports nothing, so check that the bubble is there.
                    Chat.NpcText bubble = chat.FindNpcText(sign.gameObject);
                    if (bubble != null && bubble.m_textField != null)
                    {
                        bubble.m_textField.text = e.Text;
                        drawn = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Core.Log.Debug("Could not show a line: " + ex.Message);
            }

            if (drawn) LinesShown++;
            // The sound plays even when the bubble could not be drawn.
            PlaySound(sign);

            // The log keeps at most 200 entries, dropping the oldest first.
            if (SpokenLog.Count >= MaxLog) SpokenLog.RemoveAt(0);
            SpokenLog.Add(e.SignId + "|" + e.Index + "|" + e.Text + "|" + drawn);
        }

        static void Clear(Sign sign)
        {
            try { if (Chat.instance != null && sign != null) Chat.instance.ClearNpcText(sign.gameObject); }
            catch (Exception) { }
        }

        static GameObject FindSound(string name)
        {
            // Only a hit is cached. A missing sound is searched for again on every line.
            if (_foundName == name && _foundSound != null) return _foundSound;

            GameObject found = ZNetScene.instance.GetPrefab(name);

            if (found == null)
            {
                // Only a root object outside any scene is a loaded asset, not a live clone.
                foreach (ZSFX clip in Resources.FindObjectsOfTypeAll<ZSFX>())
                {
                    if (clip == null) continue;
                    GameObject go = clip.gameObject;
                    if (go.name == name && go.transform.parent == null && !go.scene.IsValid())
                    {
                        found = go;
                        break;
                    }
                }
            }

            _foundName = name;
            _foundSound = found;
            return found;
        }

        /// <summary>
        /// Plays the configured sound at the sign, or the game's item select effect
        /// when that sound is not loaded.
        /// </summary>
        static void PlaySound(Sign sign)
        {
            string want = (Plugin.Cfg.Sound.Value ?? "").Trim();
            if (want.Length == 0 || ZNetScene.instance == null) return;

            GameObject prefab = FindSound(want);
            if (prefab == null)
            {
                // Warns once for each distinct missing name, not once per line.
                if (_missingSound != want)
                {
                    _missingSound = want;
                    Core.Log.Warning("Verses.Sound names '" + want + "', which is not loaded in this game. "
                        + "Lines are spoken with the game's item select sound.");
                }

                if (Hud.instance != null && Hud.instance.m_selectItemEffect != null
                    && Hud.instance.m_selectItemEffect.HasEffects())
                {
                    Hud.instance.m_selectItemEffect.Create(SignVerses.Center(sign),
                        Quaternion.identity, null, 1f, -1, default);
                    SoundsPlayed++;
                }
                return;
            }

            GameObject clip = null;
            try
            {
                // Keeps the clone's ZNetView from initialising as a networked object. The finally
                // block turns the flag off even if Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                clip = UnityEngine.Object.Instantiate(prefab, SignVerses.Center(sign), Quaternion.identity);
            }
            catch (Exception ex)
            {
                Core.Log.Debug("Could not play the line sound: " + ex.Message);
            }
            finally { ZNetView.m_forceDisableInit = false; }

            if (clip != null)
            {
                SoundsPlayed++;
                // The clone removes itself after 10 seconds.
                UnityEngine.Object.Destroy(clip, 10f);
            }
        }
    }
}
