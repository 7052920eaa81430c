// Plugin start: the loader's way (through the example's Host.Boot) starts every part.
using Xunit;

namespace QuameNix.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsEveryPart()
        {
            Boot.Fresh();
            Assert.True(Boot.Said("Arena ready."), Boot.All());
            Assert.False(Boot.Said("failed to start"), Boot.All());
        }
    }
}
