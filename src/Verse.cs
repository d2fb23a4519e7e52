namespace PeldeBex.Skald
{
    /// <summary>A verse as the sign stores it: who wrote it, and its lines in order.</summary>
    public sealed class Verse
    {
        public string Author = "";
        public long AuthorId;
        public string[] Lines = new string[0];

        /// <summary>
        /// Also true when Lines has no entries; null and empty lines both count as blank.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                foreach (var line in Lines) if (!string.IsNullOrEmpty(line)) return false;
                return true;
            }
        }
    }
}
