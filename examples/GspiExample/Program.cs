/*
 * Parses an optional address and port, opens a simulator link with a timeout argument of 1000, and
 * returns 1 if connecting fails. Otherwise it wraps the link in a GenericModule and, for the card
 * at address 1, prints its peripheral data, each status code and the system log. The log entries
 * are dated from two time counters read from the card. It disconnects and returns 0 at the end.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using GspiLibrary;

namespace GspiExample
{
    /// <summary>
    /// Connects to a card's simulator link, identifies the card and prints its status codes and system log.
    /// Usage: <c>GspiExample.exe [address] [port]</c>, 127.0.0.1 50010 by default.
    /// </summary>
    public static class Program
    {
        private const byte CardAddress = 1;

        public static int Main(string[] args)
        {
            // IPAddress.Parse and int.Parse throw on malformed arguments, so bad input ends the
            // program with an exception instead of an exit code.
            var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            var port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 50010;
            // The using block disposes the link on every exit, including the early return 1 and
            // any exception.
            using (var link = new SimGSPI(address, port, 1000))
            {
                var status = link.Connect();
                if (status != ConnectionStatus.Success)
                {
                    Console.WriteLine("Cannot connect to {0}:{1}: {2}", address, port, status);
                    return 1;
                }

                var card = new GenericModule(link);
                var data = card.GetPeripheralData(CardAddress);
                Console.WriteLine("Card: hardware {0}, firmware {1}", data.HardwarePartNumber, data.FirmwareFullVersion);

                foreach (var code in card.GetStatusCodes(CardAddress))
                {
                    // AdditionalData is copied to an array so BitConverter.ToString prints it as
                    // hyphen-separated hex pairs, such as 01-A0.
                    Console.WriteLine("Status: extension 0x{0:X2}, code 0x{1:X2}, data {2}", code.Extension, code.Code, BitConverter.ToString(code.AdditionalData.ToArray()));
                }

                var log = card.ReadData(CardAddress, LoopAreaCode.SystemLog);
                // The results are read back by position, so the order of this array must match the
                // indexes 0 and 1 used below.
                var times = card.GetItems(CardAddress, new[] { TimeItem(0x0201), TimeItem(0x0202) });
                var lifetime = BigEndianBitConverter.ToUInt32(times[0].Value.ToArray(), 0);
                var uptime = BigEndianBitConverter.ToUInt32(times[1].Value.ToArray(), 0);
                // The parser receives lifetime and uptime to estimate each entry's time, and any
                // entry not flagged IsReliable is printed with an "(estimated)" suffix.
                foreach (var entry in GenericExtensionMessage.ParseUploadedDataForLog(log, CardAddress, Log.System, lifetime, uptime))
                {
                    Console.WriteLine("Log: {0:yyyy-MM-dd HH:mm:ss} extension 0x{1:X2}, code 0x{2:X2}{3}", entry.EstimatedTime, entry.GspiExtension, entry.GspiStatusCode, entry.IsReliable ? string.Empty : " (estimated)");
                }

                link.Disconnect();
                return 0;
            }
        }

        /// <summary>
        /// LifeTime (0x660201) and UpTime (0x660202), in seconds, as the stand-in's schema names them.
        /// </summary>
        private static Item TimeItem(ushort itemId)
        {
            // Size 4 matches the uint type and the four bytes decoded big-endian from offset 0 in
            // Main.
            return new Item { ExtId = SLD4ExtensionMessage.ExtensionTypeId, ItemId = itemId, ItemType = typeof(uint), Size = 4 };
        }
    }
}
