namespace PeldeBex.Skald
{
    /// <summary>
    /// The outcome of a verse write. Sent as one byte, so the values are bytes and Ok stays first.
    /// </summary>
    public enum WriteResult : byte
    {
        Ok,
        Off,
        NotOwner,
        NotTagged,
        Ward,
        NotNear,
        TooManyLines,
        LineTooLong,
        TooLong,
        Busy,
        Malformed,
    }
}
