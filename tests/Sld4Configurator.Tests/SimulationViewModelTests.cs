using Xunit;

namespace Sld4Configurator.Tests
{
    public class SimulationViewModelTests
    {
        [Fact]
        public void EditedVehicleListCanBeSimulatedOnlyWithinItsLimits()
        {
            SharedInfo.NumberOfCards = 1;
            var model = new SimulationViewModel();
            Assert.False(model.SimulationValid);

            var vehicle = model.AddItem(0);
            Assert.False(model.SimulationValid);
            vehicle.PrimaryOccupiedTime = "100";
            vehicle.PrecedingGap = "20000";
            Assert.True(model.SimulationValid);

            // The copy goes above the original; the card's gaps then add up past 30000.
            model.InsertDuplicate(0);
            Assert.NotSame(vehicle, model.Vehicles[0]);
            Assert.Same(vehicle, model.Vehicles[1]);
            Assert.False(model.SimulationValid);
            model.Vehicles[0].PrecedingGap = "1000";
            Assert.True(model.SimulationValid);

            model.SwapItems(0, 1);
            Assert.Same(vehicle, model.Vehicles[0]);
            Assert.Equal("1000", model.Vehicles[1].PrecedingGap);

            model.Vehicles[1].CardAddress = 2;
            Assert.False(model.SimulationValid);
            model.Vehicles[1].CardAddress = 1;
            model.Vehicles[1].PrimaryOccupiedTime = "x";
            Assert.False(model.SimulationValid);
        }
    }
}
