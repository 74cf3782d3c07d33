using System.Net;
using DeviceStandIn;
using GspiLibrary;
using Xunit;

// Tests set SharedInfo's static link and bindings, so they must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sld4Configurator.Tests
{
    public class ConfigPageViewModelTests
    {
        [Fact]
        public void AConnectedCardWithNoSchemaLoadedIsAMismatch()
        {
            var standIn = new CardStandIn(CardStandIn.DefaultSchemaPath);
            standIn.Start(0);
            var link = new SimGSPI(IPAddress.Loopback, standIn.Port, 1000);
            try
            {
                Assert.Equal(ConnectionStatus.Success, link.Connect());
                SharedInfo.Gspi = link;
                SharedInfo.CardAddress = 1;
                // SharedInfo is filled before the view model is built. No schema has been loaded,
                // so the connected card cannot match one.
                SharedInfo.SharedBindings = new SharedBindings { IsConnected = true };

                Assert.False(new ConfigPageViewModel().CurrentDeviceSchemaMatch);
            }
            finally
            {
                link.Dispose();
                standIn.Stop();
            }
        }
    }
}
