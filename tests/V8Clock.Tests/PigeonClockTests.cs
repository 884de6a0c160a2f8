using Xunit;

namespace V8Clock.Tests
{
    public class PigeonClockTests
    {
        private const string Fail = "{\"result\":\"fail\"}";

        private readonly PigeonClock clock = new PigeonClock();

        [Fact]
        public void OpenPortOnMissingPortFailsAndJobsFail()
        {
            Assert.False(clock.OpenPort("/dev/no-such-clock"));
            Assert.Equal(Fail, clock.GetPigeonCount());
        }
    }
}
