/*
 * Unit tests, without a game world, of the write rate limit and the choice of speaking sign. Time
 * is passed in as a number, so every case is exact. RateLimiter keeps a bucket of writes for each
 * key within a bounded table. SpeakScheduler gets the time and the visible signs on each Tick and
 * returns line, finished and stopped events. Its third argument interrupts a speaking sign and its
 * fourth allows speaking at all.
 */
using System.Collections.Generic;
using Xunit;

namespace PeldeBex.Skald.Tests
{
    /// <summary>The rate limit of verse writes, and which sign speaks when.</summary>
    public class SchedulingTests
    {
        [Fact]
        public void FourTakesAtOnceThenOneEveryTwoSeconds()
        {
            // Four writes at once, refilling half a write each second.
            var limit = new RateLimiter(4, 0.5);
            for (int i = 0; i < 4; i++) Assert.True(limit.TryTake(7, 10));
            Assert.False(limit.TryTake(7, 10));
            // Buckets are kept per key, so key 8 is unaffected by key 7.
            Assert.True(limit.TryTake(8, 10));
            // From time 10 a whole write refills only at 12, so 11.9 is refused and 12 passes.
            Assert.False(limit.TryTake(7, 11.9));
            Assert.True(limit.TryTake(7, 12));
            // A time before the last take gives no writes back.
            Assert.False(limit.TryTake(7, 5));
            limit.Forget(7);
            // Forget drops the key, so it starts again with a full bucket.
            Assert.True(limit.TryTake(7, 12));
        }

        [Fact]
        public void TheKeptPeersStayWithinTheBound()
        {
            var limit = new RateLimiter(1, 0.5);
            // Every key uses its only write at time 0 and is left empty.
            for (int i = 0; i < RateLimiter.MaxKeys; i++) limit.TryTake(i, 0);
            // All of them busy: the bound holds at the cost of their tokens.
            Assert.True(limit.TryTake(-1, 0));
            // Making room for the new key cleared every other key from the table.
            Assert.Equal(1, limit.Count);
            for (int i = 0; i < RateLimiter.MaxKeys - 1; i++) limit.TryTake(i, 0);
            // Refilled peers are dropped first; a busy one keeps its empty bucket.
            limit.TryTake(-2, 1);
            Assert.True(limit.Count <= 2);
            // Key -2 used its only write at time 1 just above, so a second take at the same time
            // fails.
            Assert.False(limit.TryTake(-2, 1));
        }

        private static readonly string[] Lines = { "one", "two" };

        /// <summary>
        /// Builds the list a Tick takes from any number of sightings.
        /// </summary>
        private static List<Sighting> Seen(params Sighting[] sightings) { return new List<Sighting>(sightings); }

        /// <summary>
        /// A sighting with the given id and distance, visible by default, whose sign has the two
        /// lines "one" and "two".
        /// </summary>
        private static Sighting At(long id, float distance, bool visible = true) { return new Sighting(id, distance, visible, Lines); }

        [Fact]
        public void TheNearestVisibleSignInHearingSpeaksItsLinesInTurn()
        {
            var s = new SpeakScheduler();
            // None of these speaks: one is at 8.5 m, one is not visible, and one has no distance.
            Assert.Empty(s.Tick(0, Seen(At(1, 8.5f), At(2, 3f, false), At(3, float.NaN)), false, true));
            // At equal distances the lower id wins, and sign 6 is nearer but not visible.
            List<SpeakEvent> e = s.Tick(0, Seen(At(5, 6f), At(4, 6f), At(6, 2f, false)), false, true);
            Assert.Equal(SpeakKind.Line, e[0].Kind);
            Assert.Equal(4, e[0].SignId);
            Assert.Equal("one", e[0].Text);
            Assert.Equal(SpeakScheduler.LineSeconds("one"), e[0].Duration);
            Assert.Empty(s.Tick(2, Seen(At(4, 6f)), false, true));
            // The second line starts at 2.5, after the first line and a gap.
            Assert.Equal("two", s.Tick(2.5, Seen(At(4, 6f)), false, true)[0].Text);
            // Sign 5 is nearer but does not cut in; sign 4 finishes, and Index holds the number of
            // lines it said.
            e = s.Tick(5, Seen(At(4, 6f), At(5, 1f)), false, true);
            Assert.Equal(SpeakKind.Finished, e[0].Kind);
            Assert.Equal(2, e[0].Index);
            // The gap after a finished sign, then the next one.
            Assert.Empty(s.Tick(6, Seen(At(5, 1f)), false, true));
            // After the gap that follows a finished sign, the nearer sign 5 starts.
            Assert.Equal(5, s.Tick(6.5, Seen(At(5, 1f)), false, true)[0].SignId);
        }

        [Fact]
        public void ASignSpeaksAgainOnlyRearmedPastTwentyMetresAndAfterItsCooldown()
        {
            var s = new SpeakScheduler();
            s.Tick(0, Seen(At(1, 3f)), false, true);
            s.Tick(10, Seen(At(1, 3f)), false, true);
            // The sign finishes and is disarmed, so at 100 s it still stays quiet.
            Assert.Equal(SpeakKind.Finished, s.Tick(20, Seen(At(1, 3f)), false, true)[0].Kind);
            Assert.False(s.IsArmed(1));
            Assert.Empty(s.Tick(100, Seen(At(1, 3f)), false, true));
            s.Tick(101, Seen(At(1, 19f)), false, true);
            Assert.False(s.IsArmed(1));
            // Moving to 19 m does not rearm it; 21 m, past 20, does.
            s.Tick(102, Seen(At(1, 21f)), false, true);
            Assert.True(s.IsArmed(1));
            Assert.Single(s.Tick(103, Seen(At(1, 3f)), false, true));

            // Rearmed, but within 60 s of the last start.
            s.Tick(110, Seen(At(1, 25f)), false, true);
            Assert.Empty(s.Tick(150, Seen(At(1, 3f)), false, true));
            Assert.Equal(103, s.LastStart(1));
            // 150 is within 60 s of the start at 103; 163 is exactly 60 s after it and speaks.
            Assert.Single(s.Tick(163, Seen(At(1, 3f)), false, true));
        }

        [Fact]
        public void WalkingPastTheCullDistanceStopsTheLine()
        {
            var s = new SpeakScheduler();
            s.Tick(0, Seen(At(1, 3f)), false, true);
            // At 21 m the line goes on; at 23 m it stops.
            Assert.Empty(s.Tick(0.5, Seen(At(1, 21f)), false, true));
            List<SpeakEvent> e = s.Tick(1, Seen(At(1, 23f)), false, true);
            Assert.Equal(SpeakKind.Stopped, e[0].Kind);
            Assert.Equal(0, s.Speaking);
            // No gap after a stop, but the sign itself waits out its cooldown.
            Assert.Equal(0, s.LastStart(1));
            // The last start at 0 stays, so at 1.2 the sign waits out its cooldown.
            Assert.Empty(s.Tick(1.2, Seen(At(1, 3f)), false, true));
        }

        [Fact]
        public void AnInterruptionStopsTheSignAndLeavesItReadyAtOnce()
        {
            var s = new SpeakScheduler();
            s.Tick(0, Seen(At(1, 3f)), false, true);
            // An interruption stops the line, rearms the sign and clears its last start, so only
            // the interruption itself holds it back.
            Assert.Equal(SpeakKind.Stopped, s.Tick(1, Seen(At(1, 3f)), true, true)[0].Kind);
            Assert.True(s.IsArmed(1));
            Assert.Equal(double.NegativeInfinity, s.LastStart(1));
            Assert.Empty(s.Tick(2, Seen(At(1, 3f)), true, true));
            // With the fourth argument false nothing starts, and at 586 a speaking sign stops.
            Assert.Empty(s.Tick(2, Seen(At(1, 3f)), false, false));
            Assert.Equal(SpeakKind.Line, s.Tick(2, Seen(At(1, 3f)), false, true)[0].Kind);
            Assert.Equal(SpeakKind.Stopped, s.Tick(3, Seen(At(1, 3f)), false, false)[0].Kind);
        }

        [Fact]
        public void AFullTableKeepsTheSignsAlreadySeenInThePoll()
        {
            var s = new SpeakScheduler();
            var far = new List<Sighting>();
            // Fills the table with far signs that never speak.
            for (int i = 1; i <= SpeakScheduler.MaxTracked; i++) far.Add(At(i, 30f));
            s.Tick(0, far, false, true);
            // A new sign after a known one fills the table mid-poll; the known one still speaks.
            Assert.Equal(1, s.Tick(1, Seen(At(1, 3f), At(9999, 30f)), false, true)[0].SignId);
        }
    }
}
