/*
 * Checks how IOExtensionMessage reads I/O extension replies: port information becomes per-bit
 * directions, and port-state replies become current states plus decoded events. It also checks how
 * event timestamps take a high byte from rollover events, and how TypeExtensions packs a BitArray
 * into bytes. ParsePortStates writes into a PortInformationCollection supplied by the caller, so
 * the ports have to be described before states are parsed.
 */
using System;
using System.Collections;
using System.Linq;
using GspiLibrary;
using TypeExtensions;
using Xunit;

namespace GspiLibrary.Tests
{
    public class IOMessageTests
    {
        /// <summary>
        /// Same helper as for the generic tests, but under the I/O extension id: card address 1,
        /// with a chosen message type and payload.
        /// </summary>
        private static GspiMessage IOMessage(byte messageType, params byte[] payload)
        {
            return TestSupport.Message(IOExtensionMessage.ExtensionTypeId, messageType, payload);
        }

        [Fact]
        public void PortInformationGivesFourBytesPerPort()
        {
            // Port 1: inputs 0x0F, outputs 0x03, direction 0x03; port 2: outputs and direction 0xF0.
            var ports = IOExtensionMessage.ParsePortInformation(IOMessage(0x11, 1, 0x0F, 0x03, 0x03, 2, 0x00, 0xF0, 0xF0)).ToList();

            Assert.Equal(new byte[] { 1, 2 }, ports.Select(p => p.PortId));
            const PortDirection O = PortDirection.Output, I = PortDirection.Input, N = PortDirection.NotAvailable;
            // Where the direction and output bits are both set, the bit is an output (port 1 bits
            // 0-1, port 2 bits 4-7). Where only the input bit is set, it is an input (port 1 bits
            // 2-3). Anything else is not available. InputAvailable mirrors the input byte and
            // OutputAvailable the output byte.
            Assert.Equal(new[] { O, O, I, I, N, N, N, N }, ports[0].Bits.Select(b => b.Direction).ToArray());
            Assert.Equal(new[] { true, true, true, true, false, false, false, false }, ports[0].Bits.Select(b => b.InputAvailable));
            Assert.Equal(new[] { N, N, N, N, O, O, O, O }, ports[1].Bits.Select(b => b.Direction).ToArray());
            Assert.Equal(new[] { false, false, false, false, true, true, true, true }, ports[1].Bits.Select(b => b.OutputAvailable));
        }

        [Fact]
        public void BitsBeyondWholeBytesFillLastByteFromItsLowBit()
        {
            // Ten bits fill one whole byte with two left over; bit 0 is each byte's low bit, so
            // the first eight give 0x81 and the leftover false, true fill the second byte from its
            // low end as 0x02.
            var bits = new BitArray(new[] { true, false, false, false, false, false, false, true, false, true });

            Assert.Equal(new byte[] { 0x81, 0x02 }, bits.ToByteArray());
        }

        [Fact]
        public void PortStatesSetKnownPortsAndDecodeEvents()
        {
            // Both ports start with an unknown state; only port 1 gets a state from the reply, so
            // port 2 must stay null.
            var ports = new PortInformationCollection(new[] { new PortInformation(1, 0xFF, 0x00, 0x00), new PortInformation(2, 0xFF, 0x00, 0x00) });
            // Event byte: type in bits 7-6, port in bits 4-3, bit in bits 2-0.
            var message = IOMessage(0x14, 2, 5,
                1, 0x05, 9, 0xFF,
                0x0A, 0x10, 0x57, 0x20, 0x80, 0x02, 0xD9, 1, 0xC1, 0);

            // The leading 2 and 5 count two port records and five event pairs; event 0x0A splits
            // into type 0, port 1, bit 2 with timestamp byte 0x10, and 0x57 into type 1, port 2,
            // bit 7 at 0x20.
            IOExtensionMessage.ParsePortStates(message, ports);

            Assert.Equal((byte?)0x05, ports.Ports.First().CurrentState);
            Assert.Null(ports.Ports.Last().CurrentState);
            Assert.Equal(
                new[] { "BitOff 1 2 16", "BitOn 2 7 32", "Rollover 0 0 2", "EventReceived 3 1 0", "EventReceivedInactive 0 1 0" },
                ports.Events.Select(e => string.Join(" ", e.EventType, e.PortId, e.BitId, e.Timestamp)));
        }

        /// <summary>
        /// A port-state message type under the generic extension is refused as a status error, and
        /// a port-information type under the I/O extension as a format error.
        /// </summary>
        [Theory]
        [InlineData(GenericExtensionMessage.ExtensionTypeId, 0x14, typeof(GspiMessageStatusException))]
        [InlineData(IOExtensionMessage.ExtensionTypeId, 0x11, typeof(GspiDataFormatException))]
        public void PortStatesRejectOtherReplies(byte extension, byte messageType, Type exception)
        {
            var ports = new PortInformationCollection(new PortInformation[0]);

            Assert.Throws(exception, () => IOExtensionMessage.ParsePortStates(TestSupport.Message(extension, messageType, 0, 0), ports));
        }

        [Fact]
        public void EventTimestampsJoinHighByteFromRolloverAndRestartAfterReset()
        {
            var types = new[]
            {
                PortEventType.BitOn, PortEventType.Overflow, PortEventType.BitOn, PortEventType.Rollover, PortEventType.BitOff,
                PortEventType.EventLogReset, PortEventType.Rollover, PortEventType.EventReceived
            };
            var lowBytes = new uint[] { 0x10, 0x77, 0x05, 0x02, 0x30, 0x77, 0x03, 0x00 };
            var events = types.Select((t, i) => new PortEvent { EventType = t, Timestamp = lowBytes[i] }).ToList();

            // Starting from high byte 0x01, BitOn 0x10 becomes 0x0110. Overflow is zeroed, and the
            // next BitOn 0x05 stays 0x0005. Rollover 0x02 sets high byte 2 and reads 0x0200, so
            // BitOff 0x30 gives 0x0230. EventLogReset is zeroed, then Rollover 0x03 makes 0x0300,
            // which EventReceived 0x00 keeps. The last high byte, 3, is returned.
            var high = IOExtensionMessage.CalculateEventTimestamps(events, 0x01);

            Assert.Equal(new uint[] { 0x0110, 0, 0x0005, 0x0200, 0x0230, 0, 0x0300, 0x0300 }, events.Select(e => e.Timestamp));
            Assert.Equal(3, high);
        }
    }
}
