using System;
using System.Collections.Generic;

namespace PeldeBex.Skald
{
    /// <summary>What the speaker can currently see of one sign.</summary>
    public struct Sighting
    {
        public long Id;
        public float Distance;
        public bool Visible;
        public string[] Lines;

        public Sighting(long id, float distance, bool visible, string[] lines)
        {
            Id = id;
            Distance = distance;
            Visible = visible;
            Lines = lines;
        }
    }

    /// <summary>
    /// Decides which nearby sign speaks and when. When a player comes close enough
    /// to hear a visible sign, it speaks its lines one after another. A sign speaks
    /// again only after the player has backed off past its rearm distance and its
    /// cooldown has run out.
    ///
    /// Pure logic, so the rules are tested without a world.
    /// </summary>
    public sealed class SpeakScheduler
    {
        /// <summary>How close a sign must be to start speaking.</summary>
        public const float HearDistance = 8f;

        /// <summary>Backed off past this before a sign is armed again, so it cannot speak on a threshold.</summary>
        public const float RearmDistance = 20f;

        /// <summary>Past this the line stops. A player who wanders away mid-sentence is not still being spoken to.</summary>
        public const float CullDistance = 22f;

        /// <summary>
        /// Measured from the start of a sign's last speech.
        /// </summary>
        public const double DefaultCooldownSeconds = 60;
        /// <summary>
        /// Quiet time after a sign finishes before any sign may start. A Stopped sign leaves no
        /// gap.
        /// </summary>
        public const double GapSeconds = 1.5;

        /// <summary>A sign that has not been seen for this long is forgotten, so a busy world cannot grow the table without bound.</summary>
        public const double ForgetAfterSeconds = 600;

        /// <summary>
        /// Once this many signs are tracked, a new sign triggers a hard prune.
        /// </summary>
        public const int MaxTracked = 512;

        readonly Dictionary<long, SignState> _signs = new Dictionary<long, SignState>();
        readonly List<SpeakEvent> _events = new List<SpeakEvent>();
        /// <summary>
        /// Zero means no sign is speaking.
        /// </summary>
        long _speaking;
        string[] _lines;
        int _line;
        double _lineEndsAt;
        double _quietUntil = double.NegativeInfinity;

        public double CooldownSeconds { get; set; } = DefaultCooldownSeconds;

        public long Speaking { get { return _speaking; } }
        public int SpeakingLine { get { return _speaking == 0 ? -1 : _line; } }

        /// <summary>How many signs are being tracked. Exposed so a test can prove the table does not grow.</summary>
        public int Tracked { get { return _signs.Count; } }

        /// <summary>How long a line shows: longer for longer lines, between 2.5 and 5 seconds.</summary>
        public static float LineSeconds(string text)
        {
            // A blank line shows for 1.2 seconds. Otherwise, for example, 30 characters give 2 +
            // 1.5 = 3.5 s, 10 or fewer give 2.5 s, and 60 or more give 5 s.
            if (string.IsNullOrEmpty(text)) return 1.2f;
            float s = 2.0f + 0.05f * text.Length;
            return s < 2.5f ? 2.5f : (s > 5.0f ? 5.0f : s);
        }

        /// <summary>Whether a sign may speak once in reach. True for a sign not being tracked.</summary>
        public bool IsArmed(long id)
        {
            return !_signs.TryGetValue(id, out SignState s) || s.Armed;
        }

        public double LastStart(long id)
        {
            return _signs.TryGetValue(id, out SignState s) ? s.LastStart : double.NegativeInfinity;
        }

        /// <summary>Forgets every sign and stops speaking.</summary>
        public void Reset()
        {
            _signs.Clear();
            _speaking = 0;
            _lines = null;
            _line = 0;
            _quietUntil = double.NegativeInfinity;
        }

        /// <summary>
        /// One poll of the world. Returns the events to carry out, in order, and is
        /// empty on most polls. Sounds are the caller's so this file can be tested
        /// without a game there to play them.
        ///
        /// blocked is for while the player is in combat, dead or on a menu: no sign
        /// starts speaking, and a sign that is speaking stops.
        /// </summary>
        public List<SpeakEvent> Tick(double now, IList<Sighting> sightings, bool blocked, bool enabled)
        {
            // The same list is reused, so the caller must use the events before the next Tick.
            _events.Clear();

            int count = sightings == null ? 0 : sightings.Count;
            for (int i = 0; i < count; i++)
            {
                Sighting s = sightings[i];
                if (!_signs.TryGetValue(s.Id, out SignState st))
                {
                    if (_signs.Count >= MaxTracked) Prune(now, hard: true);
                    st = new SignState();
                    _signs[s.Id] = st;
                }
                st.LastSeen = now;
                // Only a sighting beyond 20 metres rearms a sign. A sign that is not reported
                // keeps its state until it is forgotten.
                if (s.Distance > RearmDistance) st.Armed = true;
            }

            // A soft prune forgets only signs unseen for ForgetAfterSeconds.
            Prune(now, hard: false);

            // While a sign speaks, no other sign can start.
            if (_speaking != 0)
            {
                ContinueSpeaking(now, sightings, blocked, enabled);
                return _events;
            }

            if (!enabled || blocked || now < _quietUntil) return _events;

            // Nearest first, so it is the sign in front of the player that speaks,
            // not whichever sign the loop met first.
            int best = -1;
            for (int i = 0; i < count; i++)
            {
                Sighting s = sightings[i];
                if (s.Lines == null || s.Lines.Length == 0) continue;
                if (!s.Visible) continue;
                if (s.Distance > HearDistance) continue;
                // A NaN distance passes the range test above, because every comparison with NaN is
                // false, so it is rejected here.
                if (float.IsNaN(s.Distance)) continue;

                // Present because the first loop added every sighting.
                SignState st = _signs[s.Id];
                if (!st.Armed) continue;
                // A sign that has never started has LastStart at negative infinity, so it always
                // passes this test.
                if (now - st.LastStart < CooldownSeconds) continue;

                // Equal distances go to the lower id, so the choice does not depend on list order.
                if (best < 0 || s.Distance < sightings[best].Distance
                    || (s.Distance == sightings[best].Distance && s.Id < sightings[best].Id))
                    best = i;
            }

            if (best < 0) return _events;

            Sighting chosen = sightings[best];
            SignState won = _signs[chosen.Id];
            won.Armed = false;
            // Kept so an interruption can undo this start (see ContinueSpeaking).
            won.PreviousStart = won.LastStart;
            won.LastStart = now;

            _speaking = chosen.Id;
            // A copy, so a later change to the sighting's array cannot alter a verse already under
            // way.
            _lines = (string[])chosen.Lines.Clone();
            _line = 0;
            EmitLine(now);
            return _events;
        }

        void ContinueSpeaking(double now, IList<Sighting> sightings, bool blocked, bool enabled)
        {
            bool found = false;
            Sighting talking = default;
            if (sightings != null)
            {
                for (int i = 0; i < sightings.Count; i++)
                {
                    // The first sighting with the speaking id is the one used.
                    if (sightings[i].Id == _speaking) { talking = sightings[i]; found = true; break; }
                }
            }

            // An interruption takes the sign off the line it is midway through. It is
            // ready to speak again at once, instead of having to wait out a cooldown
            // for an interruption it had no say in.
            if (!enabled || blocked)
            {
                if (_signs.TryGetValue(_speaking, out SignState st)) { st.Armed = true; st.LastStart = st.PreviousStart; }
                Stop();
                return;
            }

            // A player strolling past still gets to read the line. Past the cull
            // distance it stops rather than following someone around the world.
            if (!found || talking.Distance > CullDistance || talking.Lines == null || talking.Lines.Length == 0)
            {
                Stop();
                return;
            }

            // The next line waits until the current one's time is up.
            if (now < _lineEndsAt) return;

            _line++;
            if (_line >= _lines.Length)
            {
                // Index is the line count, one past the last line.
                _events.Add(new SpeakEvent { Kind = SpeakKind.Finished, SignId = _speaking, Index = _lines.Length });
                _speaking = 0;
                _lines = null;
                _quietUntil = now + GapSeconds;
                return;
            }

            EmitLine(now);
        }

        void EmitLine(double now)
        {
            string text = _lines[_line] ?? "";
            float seconds = LineSeconds(text);
            _lineEndsAt = now + seconds;
            _events.Add(new SpeakEvent { Kind = SpeakKind.Line, SignId = _speaking, Index = _line, Text = text, Duration = seconds });
        }

        void Stop()
        {
            _events.Add(new SpeakEvent { Kind = SpeakKind.Stopped, SignId = _speaking, Index = _line });
            _speaking = 0;
            _lines = null;
            // No gap after a stop, so another sign in reach may start on the next poll.
            _quietUntil = double.NegativeInfinity;
        }

        void Prune(double now, bool hard)
        {
            List<long> drop = null;
            foreach (KeyValuePair<long, SignState> kv in _signs)
            {
                // The speaking sign is never dropped, so ContinueSpeaking can still restore it. Nor
                // is a sign already seen in this poll, because Tick reads it again after a hard prune.
                if (kv.Key == _speaking || kv.Value.LastSeen == now) continue;
                if (now - kv.Value.LastSeen > ForgetAfterSeconds
                    || (hard && now - kv.Value.LastStart >= CooldownSeconds && kv.Value.Armed))
                {
                    if (drop == null) drop = new List<long>();
                    drop.Add(kv.Key);
                }
            }
            if (drop != null) foreach (long id in drop) _signs.Remove(id);
            // If nothing could be dropped, every sign not yet seen in this poll is forgotten,
            // including the cooldowns.
            if (hard && _signs.Count >= MaxTracked)
                foreach (long id in new List<long>(_signs.Keys)) if (_signs[id].LastSeen != now) _signs.Remove(id);
        }

        /// <summary>
        /// A new sign starts armed and with no previous start.
        /// </summary>
        sealed class SignState
        {
            public double LastSeen;
            public bool Armed = true;
            public double LastStart = double.NegativeInfinity;
            public double PreviousStart = double.NegativeInfinity;
        }
    }
}
