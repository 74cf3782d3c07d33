/*
 * Tests the simulation view model: the card list it offers for the vehicles' card combo, and
 * whether an edited vehicle list stays valid through adding, duplicating, swapping and editing
 * entries. Each test sets the static SharedInfo values before it builds the model.
 */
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
            // These values are static, so they are set again here in case another test changed
            // them.
            SharedInfo.SharedBindings = new SharedBindings { IsConnected = connected };
            SharedInfo.NumberOfCards = 2;
            var model = new SimulationViewModel();
            model.Vehicles.Add(new VehicleItemViewModel(new SLD4VehicleItem { CardAddress = 3 }));

            object[] cards = model.CardAddresses.Cast<object>().ToArray();

            Assert.Equal(lastCard, cards.Length);
            // Contains on boxed objects compares with Equals, so the entry must have the same type
            // as CardAddress, not just the same number.
            Assert.Contains((object)model.Vehicles[0].CardAddress, cards);
        }

        [Fact]
        public void EditedVehicleListCanBeSimulatedOnlyWithinItsLimits()
        {
            SharedInfo.SharedBindings = new SharedBindings();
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
            // Gaps on card 1 are now 1000 + 20000 = 21000, within 30000.
            model.Vehicles[0].PrecedingGap = "1000";
            Assert.True(model.SimulationValid);

            model.SwapItems(0, 1);
            Assert.Same(vehicle, model.Vehicles[0]);
            // Swapping moves the items themselves, so the copy's 1000 gap moves with it.
            Assert.Equal("1000", model.Vehicles[1].PrecedingGap);

            // NumberOfCards is 1, so card 2 makes the list invalid.
            model.Vehicles[1].CardAddress = 2;
            Assert.False(model.SimulationValid);
            model.Vehicles[1].CardAddress = 1;
            model.Vehicles[1].PrimaryOccupiedTime = "x";
            Assert.False(model.SimulationValid);
        }
    }
}
