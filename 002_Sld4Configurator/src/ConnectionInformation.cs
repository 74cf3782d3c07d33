/*
 * Holds the fixed serial-port settings as static read-only values, with the bootloader's parity
 * kept apart as a string.
 */
using System.IO.Ports;

namespace Sld4Configurator
{
    /// <summary>
    /// Contains connection settings
    /// </summary>
    public static class ConnectionInformation
    {
        /// <summary>
        /// Together with the fields below this gives 115200 baud, 8 data bits, no parity, one stop
        /// bit and no handshake.
        /// </summary>
        public static readonly int BaudRate = 115200;
        public static readonly int Timeout = 3000;
        public static readonly Parity Parity = Parity.None;
        public static readonly int DataBits = 8;
        public static readonly StopBits StopBits = StopBits.One;
        public static readonly Handshake Handshake = Handshake.None;
        // even parity is needed in bootloader
        public static readonly string BootLoaderParity = "EVEN";
    }
}
