// Stand-in for the detector card: starts the card's stand-in from the command line.
using System;
using System.Globalization;
using System.Threading;
using GspiLibrary;

namespace DeviceStandIn
{
    /// <summary>
    /// Stand-in for the detector card. Usage: <c>DeviceStandIn.exe [port | device path]</c>; it listens on
    /// 127.0.0.1 (port 50010 by default) or serves a serial device path such as one end of a socat pty pair.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The library's read timeout also bounds the stand-in's reads of a request's frame.
            GspiBase.ReadTimeout = 1000;
            // The library's log goes to the stand-in's own folder.
            GspiDebug.LogDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var card = new CardStandIn(CardStandIn.DefaultSchemaPath);
            var where = args.Length > 0 ? args[0] : "50010";
            int port;
            if (int.TryParse(where, NumberStyles.None, CultureInfo.InvariantCulture, out port))
            {
                card.Start(port);
                Console.WriteLine("Detector card stand-in listening on 127.0.0.1:" + card.Port.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                card.Start(where);
                Console.WriteLine("Detector card stand-in serving " + where);
            }

            Thread.Sleep(Timeout.Infinite);
        }
    }
}
