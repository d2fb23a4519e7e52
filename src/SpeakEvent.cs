namespace PeldeBex.Skald
{
    public enum SpeakKind
    {
        /// <summary>A line to show now, for Duration seconds.</summary>
        Line,
        /// <summary>The sign stopped before its last line.</summary>
        Stopped,
        /// <summary>The sign said all its lines.</summary>
        Finished,
    }

    /// <summary>One thing for the speaker to do, as SpeakScheduler.Tick decides it.</summary>
    public struct SpeakEvent
    {
        public SpeakKind Kind;
        public long SignId;
        /// <summary>The line's index; for Finished, the line count.</summary>
        public int Index;
        public string Text;
        public float Duration;
    }
}
