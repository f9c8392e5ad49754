using Xunit;

namespace ELRONEX.Core.Networking.Tests
{
    public class IPHelperTests
    {
        [Fact]
        public void UpAdapterIsConnectedAndUnknownNameIsNot()
        {
            Assert.True(new IPHelper("lo").IsConnected());
            Assert.False(new IPHelper("no-such-adapter").IsConnected());
        }
    }
}
