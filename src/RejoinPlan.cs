namespace RoundsLanRejoin
{
    internal enum RejoinAction { None, Rejoin, GiveUp }

    /// <summary>
    /// The decisions, separated out so they can be tested without a running game.
    /// Everything that touches Photon, Unity or the scene stays elsewhere.
    /// </summary>
    internal static class RejoinPlan
    {
        // Disconnect cause values that do not count as a network drop.
        internal const int CauseNone = 0;        // graceful
        internal const int CauseByClientLogic = 13; // asked for by the client itself

        /// <summary>Only a drop the game did not ask for is worth rejoining.</summary>
        internal static bool IsNetworkDrop(int disconnectCause)
        {
            // Every other cause, including values not listed here, counts as a drop and can
            // trigger a rejoin.
            return disconnectCause != CauseNone && disconnectCause != CauseByClientLogic;
        }

        /// <summary>
        /// What to do about one disconnect.
        ///
        /// <paramref name="maxAttempts"/> is the number of tries allowed - 0 or less
        /// means never rejoin.
        /// </summary>
        internal static RejoinAction Next(bool enabled, bool networkDrop, bool haveRoom,
                                          int attempts, int maxAttempts)
        {
            // The None checks come before the attempt limit. A disabled, graceful or room-less
            // disconnect therefore never reports GiveUp, even with attempts used up.
            if (!enabled) return RejoinAction.None;
            if (!networkDrop) return RejoinAction.None;
            if (!haveRoom) return RejoinAction.None;       // never been in a match
            if (maxAttempts <= 0) return RejoinAction.None;
            // With maxAttempts 3, attempts 0, 1 and 2 give Rejoin and 3 or more give GiveUp.
            if (attempts >= maxAttempts) return RejoinAction.GiveUp;
            return RejoinAction.Rejoin;
        }

        /// <summary>
        /// Whether to bring the level back up once we are in the room again.
        /// </summary>
        internal static bool ShouldLoadLevel(bool haveLevel)
        {
            return haveLevel;
        }

        /// <summary>
        /// The room we should be back in.
        ///
        /// The saved name is preferred over anything typed, so that losing the same
        /// rejoin twice in a row still points us at the same room.
        ///
        /// What the UI typed is only a fallback for a player who never actually
        /// reached a room.
        /// </summary>
        internal static string RoomToJoin(string saved, string typed)
        {
            // The saved name is returned as stored. Only the typed name is trimmed.
            if (!string.IsNullOrEmpty(saved)) return saved;
            // Typed text made only of spaces passes the check and comes back as an empty string,
            // not null.
            if (!string.IsNullOrEmpty(typed)) return typed.Trim();
            return null;
        }
    }
}
