/*
 * Checks SLD4 vehicle-data parsing and loop raw-data parsing, plus two TypeExtensions helpers: the
 * four-byte decimal encoding of BigEndianBitConverter and significant-figure rounding. Vehicle
 * times are worked out from a fixed request time and the device time in the reply, so they can be
 * compared exactly. The overflow record has no device stamp, so its time can only be bounded by
 * clock readings taken around the call.
 */
using System;
using System.Globalization;
using System.Linq;
using GspiLibrary;
using TypeExtensions;
using Xunit;

namespace GspiLibrary.Tests
{
    public class LoopMessageTests
    {
        /// <summary>
        /// A fixed request time lets vehicle Time be compared exactly rather than against the
        /// clock.
        /// </summary>
        private static readonly DateTime RequestTime = new DateTime(2024, 5, 1, 12, 0, 0);

        private static GspiMessage VehicleData(params byte[] payload)
        {
            return TestSupport.Message(LoopExtensionMessage.ExtensionTypeId, 0x11, payload);
        }

        [Fact]
        public void VehicleDataGivesSld4ItemsAndOverflowRecord()
        {
            var message = VehicleData(
                0x00, 0x00, 0x27, 0x10,                         // device time 10000 ms
                0x01, 0x00, 0x00, 0x23, 0x28, 46,               // loop 1, stamped 9000 ms, 46 item bytes
                0x01, 1, 0x01,                                  // direction: normal
                0x02, 4, 0x00, 0x00, 0x01, 0xF4,                // preceding gap 500
                0x05, 4, 0x17, 0xC0, 0x00, 0x00,                // speed 1.5 m/s
                0x70, 3, 0xAA, 0xBB, 0xCC,                      // unknown id, skipped by its size
                0x81, 4, 0x00, 0x00, 0x00, 0x2A,                // peak deviation 42
                0x82, 4, 0x00, 0x00, 0x01, 0x00,                // buffer start 256
                0x83, 1, 0x09,                                  // sample period 9
                0x85, 4, 0x00, 0x00, 0x00, 0x64,                // threshold 100
                0x84, 3, 0x01, 0x02, 0xFF,                      // data buffer
                0xFF, 0x00, 0x00, 0x00, 0x05, 0);               // overflow record: 5 lost
            var before = DateTime.Now;

            // The vehicle is stamped 9000 ms against a device time of 10000 ms, so it is 1000 ms
            // old and its Time is RequestTime minus 1000 ms; card address 4 is copied onto it.
            var vehicles = new SLD4ExtensionMessage().ParseVehicleDataMessage(message, 4, RequestTime, 1000);

            var after = DateTime.Now;
            Assert.Equal(2, vehicles.Count);
            var vehicle = Assert.IsType<SLD4VehicleItem>(vehicles[0]);
            Assert.Equal(4, vehicle.CardAddress);
            Assert.Equal(LoopId.Loop1, vehicle.LoopId);
            Assert.Equal(9000u, vehicle.Timestamp);
            Assert.Equal(RequestTime.AddMilliseconds(-1000), vehicle.Time);
            Assert.Equal(Direction.Normal, vehicle.Direction);
            Assert.Equal(500u, vehicle.PrecedingGap);
            Assert.Equal(1.5m, vehicle.SpeedMps);
            Assert.Equal(42u, vehicle.DataPeakDeviation);
            Assert.Equal(256u, vehicle.DataBufferStartTimer);
            Assert.Equal(9, vehicle.DataBufferSamplePeriod);
            Assert.Equal(100u, vehicle.DataThreshold);
            // Buffer bytes are widened to ints, so 0xFF reads as 255, not -1.
            Assert.Equal(new[] { 1, 2, 255 }, vehicle.DataBuffer);
            vehicle.Width = 2.5m;
            vehicle.Height = 1.5m;
            // Width and Height are set only to check that Clone carries them, along with the data
            // buffer.
            var copy = Assert.IsType<SLD4VehicleItem>(vehicle.Clone());
            Assert.Equal(new { vehicle.Width, vehicle.Height, vehicle.DataBuffer }, new { copy.Width, copy.Height, copy.DataBuffer });
            // A negative speed is left for validation to refuse.
            vehicle.SpeedMps = -1m;
            Assert.False(vehicle.Valid);
            // The 0xFF record after the vehicle's 46 item bytes gives an overflow count of 5 and
            // Timestamp 0, so its Time comes from the clock, between the readings taken around the
            // call.
            var overflow = vehicles[1];
            Assert.Equal(LoopId.Overflow, overflow.LoopId);
            Assert.Equal(5u, overflow.OverflowCount);
            Assert.Equal(0u, overflow.Timestamp);
            Assert.InRange(overflow.Time, before, after);
        }

        [Theory]
        [InlineData(10000L, 9000L, 1000L)]
        [InlineData(1000L, 4294966295L, 2000L)]
        [InlineData(4294967290L, 5L, -10L)]
        public void VehicleTimeHandlesTimestampRollover(long deviceTime, long vehicleTime, long millisecondsAgo)
        {
            // Payload: the device time, a loop byte 0x02, the vehicle timestamp and an item length
            // of 0, so the vehicle carries no items.
            var message = VehicleData(BigEndianBitConverter.GetBytes((uint)deviceTime)
                .Concat(new byte[] { 0x02 }).Concat(BigEndianBitConverter.GetBytes((uint)vehicleTime))
                .Concat(new byte[] { 0 }).ToArray());

            // Rows: 4294966295 is 1000 below uint.MaxValue, and against device time 1000 it counts
            // as 2000 ms old; a vehicle stamped 5 just after device time 4294967290 is 10 ms
            // ahead, so its Time is later than RequestTime.
            var vehicle = Assert.Single(new SLD4ExtensionMessage().ParseVehicleDataMessage(message, 1, RequestTime, 1000));

            Assert.Equal((uint)vehicleTime, vehicle.Timestamp);
            Assert.Equal(RequestTime.AddMilliseconds(-millisecondsAgo), vehicle.Time);
        }

        [Fact]
        public void RawDataSkipsHeaderAndReadsTimeAndFrequency()
        {
            // The first five payload bytes are skipped; each sample is then two bytes of time and
            // four of frequency, big-endian: 01 02 with 0A 0B 0C 0D, then 00 03 with 00 00 00 05.
            var message = TestSupport.Message(LoopExtensionMessage.ExtensionTypeId, 0x16,
                1, 2, 3, 4, 5, 0x01, 0x02, 0x0A, 0x0B, 0x0C, 0x0D, 0x00, 0x03, 0x00, 0x00, 0x00, 0x05);

            var samples = LoopExtensionMessage.ParseRawDataItems(message).ToList();

            Assert.Equal(new[] { 0x0102, 3 }, samples.Select(s => (int)s.Time));
            Assert.Equal(new[] { 0x0A0B0C0Du, 5u }, samples.Select(s => s.Frequency));
        }

        [Theory]
        [InlineData("1.5", 0x17C00000u)]
        [InlineData("-2.25", 0x96900000u)]
        [InlineData("69.444", 0x118AE353u)]
        public void DecimalRoundTripsThroughSignExponentMantissaWord(string text, uint word)
        {
            var value = decimal.Parse(text, CultureInfo.InvariantCulture);
            var bytes = new[] { (byte)(word >> 24), (byte)(word >> 16), (byte)(word >> 8), (byte)word };

            Assert.Equal(bytes, BigEndianBitConverter.GetBytes(value));
            // Decoding starts at offset 1, so the leading 0xEE byte proves the offset is honoured
            // and not ignored.
            Assert.Equal(value, BigEndianBitConverter.ToDecimal(new byte[] { 0xEE }.Concat(bytes).ToArray(), 1));
        }

        // The minus sign is no figure.
        [Theory]
        [InlineData("-12.3456", 4, "-12.35")]
        [InlineData("-1234567", 5, "-1234600")]
        public void NegativeNumbersKeepTheirSignificantFigures(string text, int figures, string rounded)
        {
            // -12.3456 to four figures gives -12.35, and -1234567 to five rounds at the hundreds
            // to -1234600.
            Assert.Equal(decimal.Parse(rounded, CultureInfo.InvariantCulture), decimal.Parse(text, CultureInfo.InvariantCulture).ToSignificantFigures(figures));
        }
    }
}
