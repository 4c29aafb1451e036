namespace RoundsLanRejoin
{
    /// <summary>
    /// The Room custom-property keys we use, and nothing else. Kept in one place so the
    /// names cannot drift between the host that writes them and the client that reads
    /// them back.
    /// </summary>
    internal static class MatchKeys
    {
        /// <summary>Bool: the host was in a match.</summary>
        internal const string InMatch = "rejoin.inmatch";
        /// <summary>Int: the game's own levelID, or -1 for none. Sent as a real number
        /// and never as a string.</summary>
        internal const string LevelId = "rejoin.level";
    }
}
