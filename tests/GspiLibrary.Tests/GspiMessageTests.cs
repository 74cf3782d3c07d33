using GspiLibrary;
using Xunit;

namespace GspiLibrary.Tests
{
    public class GspiMessageTests
    {
        [Fact]
        public void Smoke()
        {
            var m = new GenericExtensionMessage(1);
            Assert.Equal(0x55, m.ToBytes()[0]);
        }
    }
}
