/*
 * Tests of the library's framing: a message built by GenericExtensionMessage.ToBytes must equal a
 * fixed frame and parse back through FrameReader.Read. Further cases damage a payload byte, cut
 * the stream short at each stage of a frame, or give a body too short to hold its header, and each
 * checks the status or exception that results.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using GspiLibrary;
using Xunit;

namespace GspiLibrary.Tests
{
    public class FrameTests
    {
        // 0x55, length 6, address 3, extension 0x60, type 0x29, payload 1 2 3, then CRC-16/CCITT
        // (0x1021, start 0xFFFF) over the length byte and body, high byte first.
        private static readonly byte[] Frame = { 0x55, 0x06, 0x03, 0x60, 0x29, 0x01, 0x02, 0x03, 0x22, 0xDF };

        private static GspiMessage CreateMessage()
        {
            // The constructor argument becomes the address byte 3; the extension 0x60 is not set
            // here, so it comes from the message class.
            var message = new GenericExtensionMessage(3) { MessageType = 0x29 };
            message.Payload.Add(1);
            message.Payload.Add(2);
            message.Payload.Add(3);
            return message;
        }

        [Fact]
        public void ToBytesFrameReadsBackAsSameMessage()
        {
            var frame = CreateMessage().ToBytes();
            Assert.Equal(Frame, frame);

            var response = FrameReader.Read(frame);

            Assert.Equal(GspiMessageStatus.Success, response.ResponseStatus);
            var message = response.GspiMessage;
            Assert.Equal(new byte[] { 3, 0x60, 0x29 }, new[] { message.Address, message.Extension, message.MessageType });
            Assert.Equal(new byte[] { 1, 2, 3 }, message.Payload);
        }

        [Fact]
        public void DamagedFrameGivesCrcFailed()
        {
            var frame = CreateMessage().ToBytes();
            // Flips the low bit of the payload byte 0x03 at index 7, so the CRC no longer matches.
            frame[7] ^= 0x01;

            var response = FrameReader.Read(frame);

            Assert.Equal(GspiMessageStatus.CrcFailed, response.ResponseStatus);
            Assert.Null(response.GspiMessage);
        }

        // The stream ends while hunting the start byte, before the length, in the body, in the CRC.
        [Theory]
        [InlineData(new byte[] { 0x00 })]
        [InlineData(new byte[] { 0x55 })]
        [InlineData(new byte[] { 0x55, 0x06, 0x03, 0x60 })]
        [InlineData(new byte[] { 0x55, 0x02, 0x01, 0x60, 0x00 })]
        public void StreamEndingInsideFrameThrowsEndOfStream(byte[] cut)
        {
            // Runs on a task so a reader that blocked instead of throwing would fail the test
            // after the 5-second wait rather than hang it.
            var read = Task.Run(() => FrameReader.Read(cut));

            // Wait wraps the reader's exception in an AggregateException.
            var thrown = Assert.Throws<AggregateException>(() => read.Wait(5000));
            Assert.IsType<EndOfStreamException>(thrown.InnerException);
        }

        [Fact]
        public void BodyShorterThanThreeBytesGivesBadFormat()
        {
            // The length byte 2 leaves a body of only address and extension, short of the three
            // bytes that address, extension and type need.
            var response = FrameReader.Read(new byte[] { 0x55, 0x02, 0x01, 0x60, 0x00, 0x00 });

            Assert.Equal(GspiMessageStatus.BadFormat, response.ResponseStatus);
            Assert.Null(response.GspiMessage);
        }
    }
}
