using System.Collections;

namespace RoundsLanRejoin
{
    /// <summary>
    /// What a LAN match was like at the last moment we knew about it.
    ///
    /// It is written down as Room custom properties so the host carries it
    /// through every roster change, and clients copy it down. The host's live
    /// PhotonNetwork.CurrentRoom is gone the instant our own connection drops, so this
    /// snapshot is the rejoining host's only record of the match it was in.
    ///
    /// Pure on purpose: it can be built by hand without going near Photon.
    /// </summary>
    internal sealed class MatchSnapshot
    {
        internal string RoomName;
        internal bool InMatch;
        /// <summary>-1 when the host had no level loaded.</summary>
        internal int LevelId = -1;

        internal bool HasLevel { get { return LevelId >= 0; } }
        internal bool HasMatchState { get { return InMatch || HasLevel; } }

        internal static MatchSnapshot ForRoom(string roomName)
        {
            return new MatchSnapshot { RoomName = roomName };
        }

        /// <summary>Reads our properties back out. Anything we do not recognise
        /// or cannot parse leaves the snapshot exactly where the caller seeded it.</summary>
        internal static MatchSnapshot FromProperties(string roomName, IDictionary properties)
        {
            // Every path starts from ForRoom, so a missing key leaves InMatch false and LevelId
            // -1.
            var snapshot = ForRoom(roomName);
            if (properties == null) return snapshot;

            object inMatch = Lookup(properties, MatchKeys.InMatch);
            // Accepts a real bool or anything whose text parses as one, such as "True". Any other
            // value leaves InMatch false.
            if (inMatch is bool) snapshot.InMatch = (bool)inMatch;
            else if (inMatch != null)
            {
                bool parsed;
                if (bool.TryParse(inMatch.ToString(), out parsed)) snapshot.InMatch = parsed;
            }

            object level = Lookup(properties, MatchKeys.LevelId);
            int levelId = -1;
            // Accepts int, byte or short, or text that parses as an int. Unparseable text gives
            // -1.
            if (level is int) levelId = (int)level;
            else if (level is byte) levelId = (byte)level;
            else if (level is short) levelId = (short)level;
            else if (level != null)
            {
                int parsed;
                levelId = int.TryParse(level.ToString(), out parsed) ? parsed : -1;
            }
            // Any negative value collapses to -1, for example -5 becomes -1. That keeps HasLevel a
            // plain sign test.
            snapshot.LevelId = levelId < 0 ? -1 : levelId;

            return snapshot;
        }

        private static object Lookup(IDictionary d, string key)
        {
            // A missing key, or a dictionary that throws, both read as null and so keep the seeded
            // default.
            try { return d.Contains(key) ? d[key] : null; }
            catch { return null; }
        }

        /// <summary>The hashtable the host publishes. Null values are not allowed
        /// in Photon custom properties, and -1 is how we say "no level".</summary>
        internal static Hashtable ToProperties(bool inMatch, int levelId)
        {
            // Negative levels are written as -1 here too, so the writer and the reader agree on
            // one "no level" value.
            return new Hashtable
            {
                { MatchKeys.InMatch, inMatch },
                { MatchKeys.LevelId, levelId < 0 ? -1 : levelId },
            };
        }
    }
}
