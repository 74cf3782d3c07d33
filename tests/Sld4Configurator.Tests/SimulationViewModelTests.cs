using System.Linq;
using GspiLibrary;
using Xunit;

namespace Sld4Configurator.Tests
{
    public class SimulationViewModelTests
    {
        // The vehicle's card combo selects the entry that equals the vehicle's CardAddress: connected,
        // the list reaches the highest card a vehicle uses; disconnected, it offers cards 1 to 31.
        [Theory]
        [InlineData(true, 3)]
        [InlineData(false, 31)]
        public void CardListHoldsEachVehiclesCardAsTheComboComparesIt(bool connected, int lastCard)
        {
            SharedInfo.SharedBindings = new SharedBindings { IsConnected = connected };
            SharedInfo.NumberOfCards = 2;
            var model = new SimulationViewModel();
            model.Vehicles.Add(new VehicleItemViewModel(new SLD4VehicleItem { CardAddress = 3 }));

            object[] cards = model.CardAddresses.Cast<object>().ToArray();

            Assert.Equal(lastCard, cards.Length);
            Assert.Contains((object)model.Vehicles[0].CardAddress, cards);
        }
    }
}
