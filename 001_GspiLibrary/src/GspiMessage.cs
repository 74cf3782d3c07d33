using System.Collections.ObjectModel;
using TypeExtensions;

namespace GspiLibrary
{
    /// <summary>
    /// A GSPI message: address, extension, message type and payload, framed on the wire as 0x55,
    /// a length byte, the body and a two-byte CRC.
    /// </summary>
    public class GspiMessage
    {
        #region Variables Defination
        /// <summary>
        /// The byte that starts every frame.
        /// </summary>
        private const byte StartByte = 0x55;

        /// <summary>
        /// Address, extension and message type come before the payload in the body.
        /// </summary>
        private const int HeaderLength = 3;
        #endregion

        #region Constructor
        public GspiMessage()
        {
            Payload = new Collection<byte>();
        }
        #endregion

        #region Side Effect Free Properties
        /// <summary>
        /// Gets or sets the card address.
        /// </summary>
        public byte Address { get; set; }

        /// <summary>
        /// Gets or sets the extension the message belongs to.
        /// </summary>
        public byte Extension { get; set; }

        /// <summary>
        /// Gets or sets the message type within the extension.
        /// </summary>
        public byte MessageType { get; set; }

        /// <summary>
        /// Gets the payload; never null.
        /// </summary>
        public Collection<byte> Payload { get; private set; }

        /// <summary>
        /// Gets the frame's length byte: address, extension, type and payload.
        /// </summary>
        public int Length
        {
            get { return HeaderLength + Payload.Count; }
        }
        #endregion

        #region Side Effect Methods
        /// <summary>
        /// Builds the whole frame: 0x55, the length byte, address, extension, type, payload, then
        /// the CRC, high byte first.
        /// </summary>
        /// <returns>The frame's bytes.</returns>
        public byte[] ToBytes()
        {
            var body = FrameBody();
            var frame = new Collection<byte> { StartByte };
            frame.AddRange(body);
            var crc = CalculateCrc(body);
            frame.Add((byte)(crc >> 8));
            frame.Add((byte)(crc & 0xFF));
            return frame.ToBytes();
        }

        /// <summary>
        /// Checks the two CRC bytes received after the body, high byte first.
        /// </summary>
        /// <param name="crcHigh">The first CRC byte received.</param>
        /// <param name="crcLow">The second CRC byte received.</param>
        /// <returns><c>true</c> when they equal this message's CRC.</returns>
        public bool CheckCrc(byte crcHigh, byte crcLow)
        {
            return CalculateCrc(FrameBody()) == ((crcHigh << 8) | crcLow);
        }

        /// <summary>
        /// The length byte followed by the body, the bytes the CRC covers.
        /// </summary>
        private byte[] FrameBody()
        {
            var body = new Collection<byte> { (byte)Length, Address, Extension, MessageType };
            body.AddRange(Payload);
            return body.ToBytes();
        }

        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, initial value 0xFFFF) over the length byte and body.
        /// </summary>
        private static ushort CalculateCrc(byte[] body)
        {
            ushort crc = 0xFFFF;
            foreach (var value in body)
            {
                crc ^= (ushort)(value << 8);
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }
        #endregion
    }
}
