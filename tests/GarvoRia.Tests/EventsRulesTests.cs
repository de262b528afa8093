/*
 * Pins the start-grid rules to fixed inputs and expected outputs: a slot's position across the
 * grid, the key built from a user id or a session, a key's rank among others, and the flywheel
 * speed derived from cadence and power.
 */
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
            // Only 1 and 3 are below 5, so the equal key 5 is not counted and the rank is 2.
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
}
