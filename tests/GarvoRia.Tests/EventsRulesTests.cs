using GarvoRia.Events;
using Xunit;

namespace GarvoRia.Tests
{
    public class StartGridTests
    {
        [Theory]
        [InlineData(0, 2, -0.6f)]
        [InlineData(0, 6, -2.6f)]
        [InlineData(9, 6, 2.6f)]
        public void Slot_CentresGridAndNarrowsPastFive(int slot, int count, float x)
            => Assert.Equal(x, StartGrid.Slot(slot, count), 4);

        [Theory]
        [InlineData(5, 7, 5L)]
        [InlineData(0, 7, 1_000_000_007L)]
        [InlineData(0, 0, 1_000_000_000L)]
        public void Key_UserIdElseShiftedSession(int user, int session, long key)
            => Assert.Equal(key, StartGrid.Key(user, session));

        [Fact]
        public void Rank_CountsSmallerKeys()
        {
            Assert.Equal(0, StartGrid.Rank(5, null));
            Assert.Equal(2, StartGrid.Rank(5, new long[] { 1, 5, 3, 9 }));
        }

        [Theory]
        [InlineData(90f, 0f, 279f)]
        [InlineData(0f, 100f, 263.5f)]
        [InlineData(200f, 0f, 465f)]
        [InlineData(0f, 3f, 0f)]
        public void FlywheelRpm_GearedCadenceWithFallbackAndCap(float cad, float p, float rpm)
            => Assert.Equal(rpm, StartGrid.FlywheelRpm(cad, p), 3);
    }

    public class EventMathTests
    {
        const long Start = 1_000_000_000_000L;

        [Theory]
        [InlineData(-900_001L, WaveState.Upcoming)]
        [InlineData(-900_000L, WaveState.Grid)]
        [InlineData(0L, WaveState.Racing)]
        [InlineData(5_400_000L, WaveState.Closed)]
        public void StateAt_FollowsGridAndCutoffWindows(long rel, WaveState st)
            => Assert.Equal(st, EventMath.StateAt(Start + rel, Start, 900, 5400));

        [Theory]
        [InlineData(-900_001L, "upcoming")]
        [InlineData(3_600_000L, "live")]
        [InlineData(9_000_000L, "done")]
        public void PhaseAt_SpansAllWaves(long rel, string phase)
            => Assert.Equal(phase, EventMath.PhaseAt(Start + rel, new[] { 0L, Start, Start + 3_600_000L }, 900, 5400));

        [Theory]
        [InlineData(-900_000L, true)]
        [InlineData(120_000L, true)]
        [InlineData(120_001L, false)]
        public void LineOpen_FromGridOpenToLateJoin(long rel, bool open)
            => Assert.Equal(open, EventMath.LineOpen(Start + rel, Start, 900, 120));

        [Fact]
        public void NextWaveIndex_SkipsMissingAndPassedWaves()
        {
            var starts = new[] { 0L, Start, Start + 600_000L };
            Assert.Equal(1, EventMath.NextWaveIndex(Start + 120_000L, starts, 120));
            Assert.Equal(2, EventMath.NextWaveIndex(Start + 120_001L, starts, 120));
            Assert.Equal(-1, EventMath.NextWaveIndex(Start + 720_001L, starts, 120));
        }
    }
}
