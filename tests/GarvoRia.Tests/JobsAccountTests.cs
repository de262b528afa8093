using Xunit;

namespace GarvoRia.Tests
{
    public class JobsAccountTests
    {
        [Fact]
        public void A2_TheGameStartsBehindTheSignInGate()
        {
            Gra.Start();
            Assert.True(Gra.Shows("LoginGate/LoginCanvas"), Gra.Do("screen"));
        }
    }
}
