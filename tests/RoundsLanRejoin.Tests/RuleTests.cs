using System.Collections;
using Xunit;

namespace RoundsLanRejoin.Tests
{
    // The rules that the jobs rest on, through src/ itself.
    public class RuleTests
    {
        [Fact]
        public void Next_DecidesBetweenNothingRejoinAndGivingUp()
        {
            // Only the fifth-argument-zero and first-argument-false rows prove their own rule:
            // with a zero fifth argument, or a false first argument even at 3 of 3, the result is
            // None rather than GiveUp. With all three flags true, a fourth argument below the
            // fifth (2 of 3) gives Rejoin, and reaching it (3 of 3) gives GiveUp.
            Assert.Equal(RejoinAction.None, RejoinPlan.Next(true, false, true, 0, 3));
            Assert.Equal(RejoinAction.None, RejoinPlan.Next(true, true, false, 0, 3));
            Assert.Equal(RejoinAction.None, RejoinPlan.Next(true, true, true, 0, 0));
            Assert.Equal(RejoinAction.None, RejoinPlan.Next(false, true, true, 3, 3));
            Assert.Equal(RejoinAction.Rejoin, RejoinPlan.Next(true, true, true, 2, 3));
            Assert.Equal(RejoinAction.GiveUp, RejoinPlan.Next(true, true, true, 3, 3));
        }

        [Fact]
        public void IsNetworkDrop_AllButAGracefulOrAskedForDisconnect()
        {
            // Codes 0 and 13 are not counted as drops, while 4 is.
            Assert.False(RejoinPlan.IsNetworkDrop(0));
            Assert.False(RejoinPlan.IsNetworkDrop(13));
            Assert.True(RejoinPlan.IsNetworkDrop(4));
        }

        [Fact]
        public void RoomToJoin_PrefersTheSavedRoomThenTheTrimmedTypedOne()
        {
            // A non-null saved room wins over the typed text; with a null saved room, " typed "
            // comes back trimmed, and empty text gives null.
            Assert.Equal("lan", RejoinPlan.RoomToJoin("lan", "other"));
            Assert.Equal("typed", RejoinPlan.RoomToJoin(null, " typed "));
            Assert.Null(RejoinPlan.RoomToJoin(null, ""));
        }

        [Fact]
        public void MatchSnapshot_RoundTripsAndWritesOneNoLevelValue()
        {
            var snap = MatchSnapshot.FromProperties("lan", MatchSnapshot.ToProperties(true, 7));
            Assert.True(snap.InMatch);
            Assert.Equal(7, snap.LevelId);
            Assert.Equal("lan", snap.RoomName);
            // Writing with false and a negative level stores -1 under the level key.
            Assert.Equal(-1, MatchSnapshot.ToProperties(false, -5)[MatchKeys.LevelId]);
        }

        [Fact]
        public void FromProperties_ReadsWhatARoomMayHold()
        {
            Assert.True(InMatch(true));
            // A bool true and the string "True" both read as in-match, but "yes" does not.
            Assert.True(InMatch("True"));
            Assert.False(InMatch("yes"));
            Assert.Equal(7, Level(7));
            // Byte, short and numeric-string values read as the same level; a non-numeric string
            // or a negative number reads as -1.
            Assert.Equal(7, Level((byte)7));
            Assert.Equal(7, Level((short)7));
            Assert.Equal(7, Level("7"));
            Assert.Equal(-1, Level("seven"));
            Assert.Equal(-1, Level(-5));
            // An empty table reads as not in a match with no level, and a null table has no match
            // state at all.
            var empty = MatchSnapshot.FromProperties("lan", new Hashtable());
            Assert.False(empty.InMatch);
            Assert.False(empty.HasLevel);
            Assert.False(MatchSnapshot.FromProperties("lan", null).HasMatchState);
        }

        /// <summary>
        /// Builds a room table holding only the in-match key, so nothing else can affect the read.
        /// </summary>
        private static bool InMatch(object value)
        {
            return MatchSnapshot.FromProperties("lan", new Hashtable { { MatchKeys.InMatch, value } }).InMatch;
        }

        /// <summary>
        /// Same single-key approach for the level id.
        /// </summary>
        private static int Level(object value)
        {
            return MatchSnapshot.FromProperties("lan", new Hashtable { { MatchKeys.LevelId, value } }).LevelId;
        }
    }
}
