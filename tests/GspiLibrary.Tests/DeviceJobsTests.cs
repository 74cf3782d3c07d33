using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using DeviceStandIn;
using GspiLibrary;
using TypeExtensions;
using Xunit;

namespace GspiLibrary.Tests
{
    /// <summary>
    /// Starts the detector card's stand-in (stubs/DeviceStandIn) on a free port for each test and links to it
    /// the way the configurator does: <c>new SimGSPI(IPAddress.Loopback, port, timeout)</c>.
    /// </summary>
    public abstract class StandInLink : IDisposable
    {
        /// <summary>
        /// Every request goes to this card address.
        /// </summary>
        internal const byte Card = 1;
        /// <summary>
        /// Read timeout handed to each link, in the library's milliseconds.
        /// </summary>
        internal const int ReadTimeout = 1000;
        /// <summary>
        /// The schema's elements live in this XML namespace; lookups without it find nothing.
        /// </summary>
        internal static readonly XNamespace Ns = "SLD4";
        internal static readonly XDocument Schema = XDocument.Load(CardStandIn.DefaultSchemaPath);
        internal readonly CardStandIn StandIn = new CardStandIn(CardStandIn.DefaultSchemaPath);
        internal readonly SimGSPI Link;

        protected StandInLink()
        {
            // Port 0 lets the system pick a free port, and StandIn.Port only holds the real one
            // after Start, so the link must be created after this call.
            this.StandIn.Start(0);
            this.Link = new SimGSPI(IPAddress.Loopback, this.StandIn.Port, ReadTimeout);
        }

        public void Dispose()
        {
            this.Link.Dispose();
            this.StandIn.Stop();
        }

        /// <summary>
        /// An item as the stand-in's schema names it.
        /// </summary>
        internal static Item SchemaItem(string name, Type type = null)
        {
            // Single throws if the name is missing or appears twice in the schema.
            var e = Schema.Root.Element(Ns + "items").Elements(Ns + "item").Single(i => (string)i.Attribute("name") == name);
            // Drops the id's first two characters and parses the rest as hex; for example "601234"
            // gives 0x601234.
            var id = Convert.ToInt32(((string)e.Attribute("id")).Substring(2), 16);
            // The byte cast keeps bits 16 to 23 as the extension and the ushort cast keeps the low
            // 16 bits, so 0x601234 gives ExtId 0x60 and ItemId 0x1234.
            return new Item { ExtId = (byte)(id >> 16), ItemId = (ushort)id, Size = (int)e.Attribute("size"), ItemType = type, Title = name };
        }

        internal DetectorModule<SLD4ExtensionMessage> Connect()
        {
            // Asserting here makes a failed link fail the test at once rather than in a later
            // request.
            Assert.Equal(ConnectionStatus.Success, this.Link.Connect());
            return new DetectorModule<SLD4ExtensionMessage>(this.Link);
        }
    }

    public class DeviceJobsTests : StandInLink
    {
        [Fact]
        public void SimLink_ConnectAndDisconnect_RaiseTheirEvents()
        {
            var raised = new List<string>();
            this.Link.Connected += (s, e) => raised.Add("connected");
            this.Link.Disconnected += (s, e) => raised.Add("disconnected");

            Assert.Equal(ConnectionStatus.Success, this.Link.Connect());
            this.Link.Disconnect();

            Assert.Equal(new[] { "connected", "disconnected" }, raised);
        }

        [Fact]
        public void SimLink_ConnectWhereNothingListens_GivesSocketError()
        {
            // Binding to port 0 and stopping again yields a port number with nothing listening on
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using (var link = new SimGSPI(IPAddress.Loopback, freePort, ReadTimeout))
            {
                Assert.Equal(ConnectionStatus.SocketError, link.Connect());
            }
        }

        [Fact]
        public void GetPeripheralData_IdentifiesTheCardAsItsSchemaSays()
        {
            var data = this.Connect().GetPeripheralData(Card);

            Assert.Equal((string)Schema.Root.Attribute("partNumber"), data.HardwarePartNumber);
            Assert.Equal((string)Schema.Root.Attribute("firmware"), data.FirmwareFullVersion);
        }

        [Fact]
        public void SetItems_ThenGetItems_ReadsTheValueBack_AndAnUnknownIdIsRejected()
        {
            var card = this.Connect();
            var holdTime = SchemaItem("HoldTime");
            // Written big-endian, so 42 becomes the bytes 0x00 0x2A.
            holdTime.Value.AddRange(BigEndianBitConverter.GetBytes((ushort)42));
            // An extension and item id the schema does not define.
            var unknown = new Item { ExtId = 0x66, ItemId = 0x7777, Size = 1 };
            unknown.Value.Add(1);

            // SetItems returns the items the card refused; only the unknown instance comes back,
            // so the HoldTime write was accepted.
            Assert.Same(unknown, Assert.Single(card.SetItems(Card, new[] { holdTime, unknown })));

            // The types given here decide which managed item ConvertToManagedItems builds, such as
            // ushort to UnsignedNumericItem and decimal to DecimalItem.
            var read = card.GetItems(Card, new[]
            {
                SchemaItem("HoldTime", typeof(ushort)), SchemaItem("Offset", typeof(sbyte)), SchemaItem("Threshold", typeof(decimal)),
                SchemaItem("Mode", typeof(short)), SchemaItem("HardwarePartNumber", typeof(string))
            });
            read[3].IsBoolOrEnum = true; // GetItems takes type, size and title from the request, not this flag
            var values = GenericExtensionMessage.ConvertToManagedItems(read).ToList();
            Assert.Equal(42u, ((UnsignedNumericItem)values[0]).Value);
            Assert.Equal(-5, ((SignedNumericItem)values[1]).Value);
            Assert.Equal(0.5m, ((DecimalItem)values[2]).Value);
            Assert.Equal(1, ((EnumItem)values[3]).Value);
            Assert.Equal("HW-0001", ((StringItem)values[4]).Value);
            // An item the card rejects reads back as null.
            Assert.Null(card.GetItem(Card, unknown));
        }

        [Fact]
        public void GetStatusCodes_ListsTheCardsStatuses_WithTheirAdditionalData()
        {
            var card = this.Connect();
            // Erasing the loop log must be acknowledged before the statuses are read.
            Assert.True(card.EraseBulkData(Card, LoopAreaCode.LoopLog));

            var codes = card.GetStatusCodes(Card).ToList();

            // Each status is formatted as extension, code and additional data; "60:01:" has no
            // additional data, and the list must hold exactly these two in this order.
            Assert.Equal(new[] { "60:01:", "60:10:81-02" }, codes.Select(c => string.Format("{0:X2}:{1:X2}:{2}", c.Extension, c.Code, BitConverter.ToString(c.AdditionalData.ToArray()))));
        }

        [Fact]
        public void ReadData_OfTheSystemLog_ParsesItsRecords()
        {
            var card = this.Connect();
            var holdTime = SchemaItem("HoldTime");
            holdTime.Value.AddRange(BigEndianBitConverter.GetBytes((ushort)42));
            // The accepted write adds the configuration record the log check expects.
            Assert.Empty(card.SetItems(Card, new[] { holdTime }));

            var data = card.ReadData(Card, LoopAreaCode.SystemLog);
            // Both times come back as four big-endian bytes and are passed to the parser along
            // with the log data.
            var times = card.GetItems(Card, new[] { SchemaItem("LifeTime"), SchemaItem("UpTime") });
            var log = GenericExtensionMessage.ParseUploadedDataForLog(data, Card, Log.System,
                BigEndianBitConverter.ToUInt32(times[0].Value.ToBytes(), 0), BigEndianBitConverter.ToUInt32(times[1].Value.ToBytes(), 0));

            // The start and the configuration write; the block's zero padding is no record.
            Assert.Equal(new byte[] { 0x01, 0x04 }, log.Select(l => l.GspiStatusCode));
            // Every record must carry extension 0x60, be active and be reliable.
            Assert.All(log, l => Assert.True(l.GspiExtension == 0x60 && l.EventActive == 1 && l.IsReliable));
        }

        [Fact]
        public void ResetRestoreAndErase_AreAcknowledged_DefaultsComeBack_AndTheLogIsEmptied()
        {
            var card = this.Connect();
            var holdTime = SchemaItem("HoldTime");
            holdTime.Value.AddRange(BigEndianBitConverter.GetBytes((ushort)42));
            Assert.Empty(card.SetItems(Card, new[] { holdTime }));

            Assert.True(card.ResetDevice(Card));
            Assert.True(card.RestoreFactoryDefaults(Card));
            // After the restore, HoldTime reads the schema default 300 (bytes 0x01 0x2C) rather
            // than the 42 written earlier.
            Assert.Equal(BigEndianBitConverter.GetBytes((ushort)300), card.GetItem(Card, SchemaItem("HoldTime")).Value);
            Assert.True(card.EraseBulkData(Card, LoopAreaCode.SystemLog));
            // Once erased, the system log reads back with no bytes at all.
            Assert.Empty(card.ReadData(Card, LoopAreaCode.SystemLog));
            // Erasing the item schema area is not acknowledged, so the call gives false.
            Assert.False(card.EraseBulkData(Card, LoopAreaCode.ItemSchemaArea));
        }

        [Fact]
        public void RebootToProgramMode_IsAcknowledged()
        {
            Assert.True(this.Connect().RebootToProgramMode());
        }

        [Fact]
        public void SimulatedVehicles_AreCaptured_UntilAcknowledged()
        {
            var card = this.Connect();
            var simulated = new[]
            {
                new SLD4VehicleItem { LoopId = LoopId.Loop1, Timestamp = 1000, PrimaryOccupiedTime = 300, SpeedMps = 12.5m, Length = 4.5m, Classification = 2, DataPeakDeviation = 777 },
                new SLD4VehicleItem { LoopId = LoopId.Loop2, Timestamp = 2500, PrimaryOccupiedTime = 200, SpeedMps = 20m, Length = 12m, Classification = 5, DataPeakDeviation = 9 }
            };
            var itemIds = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 11, 12, 129, 130, 131, 132, 133 };
            Assert.True(card.SimulateVehicles(Card, simulated));

            // Anonymous objects compare field by field, so each captured vehicle must match its
            // simulated one in order.
            var captured = card.GetCapturedVehicles(Card, 5, false, false, DateTime.Now, 1000, itemIds).Cast<SLD4VehicleItem>().ToList();
            Assert.Equal(
                simulated.Select(v => new { v.LoopId, v.Timestamp, v.PrimaryOccupiedTime, v.SpeedMps, v.Length, v.Classification, v.DataPeakDeviation }),
                captured.Select(v => new { v.LoopId, v.Timestamp, v.PrimaryOccupiedTime, v.SpeedMps, v.Length, v.Classification, v.DataPeakDeviation }));

            // The same acknowledge bit asks again for the same vehicles; they leave once acknowledged.
            Assert.Equal(2, card.GetCapturedVehicles(Card, 5, false, false, DateTime.Now, 1000, itemIds).Count());
            Assert.True(card.AcknowledgeReceivedVehicles(Card));
            // After the acknowledge, a request with the acknowledge flag set finds no vehicles.
            Assert.Empty(card.GetCapturedVehicles(Card, 5, false, true, DateTime.Now, 1000, itemIds));
        }

        [Fact]
        public void GetRawData_GivesTheSamplesAskedFor()
        {
            // Asks for 8 samples from loop 1 and checks only their count.
            var samples = this.Connect().GetRawData(Card, (byte)LoopId.Loop1, 8).ToList();

            Assert.Equal(8, samples.Count);
        }

        [Fact]
        public void IOPorts_ConfigureSetAndRead_StatesAndEvents()
        {
            // Called for its success assertion; the IOModule below wraps the same link.
            this.Connect();
            var io = new IOModule(this.Link);
            var ports = io.GetPorts(Card);
            var port0 = ports.Ports.First();
            // The card has two ports, ids 0 and 1.
            Assert.Equal(new byte[] { 0, 1 }, ports.Ports.Select(p => p.PortId));
            Assert.Equal(PortDirection.Output, port0.Bits[4].Direction);
            // Configuring the ports as they were read must be acknowledged.
            Assert.True(io.ConfigurePorts(Card, ports.Ports));

            port0.Bits[4].Active = true;
            Assert.True(io.SetPortStates(Card, ports.Ports));
            var states = io.GetPortStates(Card, false, false, 10, ports);

            // Only bit 4 is active, so the state is 1 << 4 = 0x10.
            Assert.Equal((byte?)0x10, states.Ports.First().CurrentState);
            var events = states.Events.ToList();
            // A rollover event comes before the bit-on event of port 0, bit 4.
            Assert.Equal(new[] { PortEventType.Rollover, PortEventType.BitOn }, events.Select(e => e.EventType).ToArray());
            Assert.Equal(new { PortId = (byte)0, BitId = (ushort)4 }, new { events[1].PortId, events[1].BitId });
            // The rollover's timestamp, cut to a byte, is kept before CalculateEventTimestamps
            // changes the events.
            var high = (byte)events[0].Timestamp;
            IOExtensionMessage.CalculateEventTimestamps(events, 0);
            // After the calculation, the bit-on event's timestamp above its low 8 bits equals the
            // rollover's byte.
            Assert.Equal(high, events[1].Timestamp >> 8);

            Assert.True(io.AcknowledgeEvents(Card));
            // Acknowledged events are not reported again.
            Assert.Empty(io.GetPortStates(Card, false, false, 10, ports).Events);

            // The states to set and each bit's availability go through the copy of the caller's ports.
            port0.Bits[5].Active = true;
            var set = io.GetAndSetPortStates(Card, false, false, 0, ports);
            // Bits 4 and 5 are now active, giving 0x10 | 0x20 = 0x30.
            Assert.Equal((byte?)0x30, set.Ports.First().CurrentState);
            // The last port's bit 0 comes back as available for output.
            Assert.True(set.Ports.Last().Bits[0].OutputAvailable);
        }
    }

    public class ItemSchemaAreaTests : StandInLink
    {
        [Fact]
        public void ReadData_OfAnAreaTheCardLacks_Throws()
        {
            var card = this.Connect();

            // Reading an area the card does not have surfaces as an IOException.
            Assert.Throws<IOException>(() => card.ReadData(Card, LoopAreaCode.PersistentData));
        }
    }

    public class SerialLinkTests
    {
        /// <summary>
        /// Mono (6.8) opens a serial port only when the device answers the modem-line ioctl; a Linux pty
        /// (kernel 5.13 and later) refuses it, and <see cref="SerialGSPI.Connect"/> reports that refusal.
        /// </summary>
        [Fact]
        public void SerialLink_ThroughASocatPtyPair()
        {
            // A random folder under the temp path holds the two pty links.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var cardEnd = Path.Combine(folder, "card");
            var hostEnd = Path.Combine(folder, "host");
            var standIn = new CardStandIn(CardStandIn.DefaultSchemaPath);
            // Two raw ptys without echo, linked at the given paths, so bytes pass through
            // unchanged.
            var arguments = string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", cardEnd, hostEnd);
            using (var socat = Process.Start(new ProcessStartInfo("socat", arguments) { UseShellExecute = false }))
            {
                try
                {
                    // Waits up to 100 × 50 ms = 5 s for both links to appear, and goes on even if
                    // they have not.
                    for (var wait = 0; wait < 100 && !(File.Exists(cardEnd) && File.Exists(hostEnd)); wait++)
                    {
                        Thread.Sleep(50);
                    }

                    standIn.Start(cardEnd);
                    // 9600 baud, 8 data bits, no parity, one stop bit, no handshake.
                    using (var serial = new SerialGSPI(hostEnd, 9600, Parity.None, 8, StopBits.One, Handshake.None, StandInLink.ReadTimeout))
                    {
                        var disconnected = 0;
                        serial.Disconnected += (s, e) => disconnected++;
                        // Either outcome is accepted: success leads to a firmware check, and any
                        // other status must be the pty's refusal.
                        var status = serial.Connect();
                        if (status == ConnectionStatus.Success)
                        {
                            var data = new GenericModule(serial).GetPeripheralData(StandInLink.Card);
                            Assert.Equal((string)StandInLink.Schema.Root.Attribute("firmware"), data.FirmwareFullVersion);
                        }
                        else
                        {
                            Assert.Equal(ConnectionStatus.PortNoLongerExists, status);
                            // A request on the unopened port reports PortNotOpen rather than
                            // throwing.
                            Assert.Equal(GspiMessageStatus.PortNotOpen, serial.InterrogateDevice(new GenericExtensionMessage(StandInLink.Card)).ResponseStatus);
                        }

                        serial.Disconnect();
                        // Disconnected must have been raised at least once, whichever branch ran.
                        Assert.True(disconnected > 0);
                    }
                }
                finally
                {
                    // Runs even when an assertion fails, so socat is not left running and the
                    // links are removed with the recursive delete.
                    standIn.Stop();
                    socat.Kill();
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
