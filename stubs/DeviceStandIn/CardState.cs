// Stand-in for the detector card: what it holds and how it answers each request.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using GspiLibrary;
using TypeExtensions;
using Types = GspiLibrary.GenericExtensionMessage.GenericMessageTypes;

namespace DeviceStandIn
{
    /// <summary>
    /// Stand-in for the detector card. Its items come from its schema file; LifeTime and UpTime (seconds)
    /// and EventTime (milliseconds) come from its clock. What happens to it (start 0x01, reset 0x02, factory
    /// restore 0x03, configuration write 0x04, area erased 0x10) is raised as a status of extension 0x60
    /// and written to its system log; each simulated vehicle is written to its loop log.
    /// </summary>
    public class CardState
    {
        private const byte Generic = GenericExtensionMessage.ExtensionTypeId;
        private const byte IO = IOExtensionMessage.ExtensionTypeId;
        private const byte Loop = LoopExtensionMessage.ExtensionTypeId;
        private const byte ConfigArea = 0x02;
        private const byte SystemLogArea = 0x81;
        private const byte LoopLogArea = 0x82;
        private const byte ItemSchemaArea = 0x84;
        private const int MaxPayload = 252;
        private const int BlockSize = UploadReplyBlockItem.UploadBlockSize;

        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly Dictionary<int, SchemaItem> items = new Dictionary<int, SchemaItem>();
        private readonly Dictionary<byte, List<byte>> areas = new Dictionary<byte, List<byte>>();
        private readonly List<byte[]> statuses = new List<byte[]>();
        private readonly List<byte[]> vehicles = new List<byte[]>();
        private readonly Dictionary<byte, uint[]> loops = new Dictionary<byte, uint[]>();
        private readonly List<byte[]> portEvents = new List<byte[]>();
        private readonly string firmware;
        private byte[] upload;
        private long upSince;
        private int vehiclesSent;
        private bool vehicleToggle;
        private int eventsSent;
        private int eventTimeHigh = -1;

        // Port id, inputs available, outputs available, outputs in use, events bitmap, state.
        private readonly byte[][] ports = { new byte[] { 0, 0x0F, 0xF0, 0xF0, 0, 0 }, new byte[] { 1, 0xFF, 0xFF, 0, 0, 0 } };

        /// <summary>
        /// Reads the card's items and their defaults from the schema file.
        /// </summary>
        public CardState(string schemaPath)
        {
            XNamespace ns = "SLD4";
            var schema = XDocument.Load(schemaPath);
            this.firmware = schema.Root.Attribute("firmware").Value;
            foreach (var e in schema.Root.Element(ns + "items").Elements(ns + "item"))
            {
                var id = Convert.ToInt32(e.Attribute("id").Value.Substring(2), 16);
                this.items[id] = new SchemaItem(e.Attribute("name").Value, e.Attribute("type").Value,
                    int.Parse(e.Attribute("size").Value, CultureInfo.InvariantCulture), (string)e.Element(ns + "default") ?? "0");
            }

            this.areas[ConfigArea] = new List<byte>();
            this.areas[SystemLogArea] = new List<byte>();
            this.areas[LoopLogArea] = new List<byte>();
            this.areas[ItemSchemaArea] = new List<byte>(Encoding.ASCII.GetBytes(File.ReadAllText(schemaPath)));
            this.Happened(0x01);
        }

        private uint Milliseconds
        {
            get { return (uint)this.clock.ElapsedMilliseconds; }
        }

        private uint LifeTime
        {
            get { return BigEndianBitConverter.ToUInt32(this.Named("LifeTime").Default, 0) + (uint)(this.clock.ElapsedMilliseconds / 1000); }
        }

        /// <summary>
        /// Answers the raw text line the card understands: <c>reboot b</c> is acknowledged with <c>1</c>.
        /// </summary>
        public string AnswerText(string line)
        {
            return line == "reboot b" ? "1\r\n" : string.Empty;
        }

        /// <summary>
        /// Answers one request from the state it holds; a request it cannot serve is not acknowledged.
        /// </summary>
        public GspiMessage Answer(GspiMessage request)
        {
            lock (this)
            {
                var p = request.Payload.ToBytes();
                var reply = new GspiMessage { Address = request.Address, Extension = request.Extension };
                try
                {
                    return this.AnswerGeneric(request.MessageType, p, reply) ?? this.AnswerLoop(request.MessageType, p, reply)
                        ?? this.AnswerIO(request.MessageType, p, reply) ?? Acknowledge(reply, false);
                }
                catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException)
                {
                    // A request too short for its type.
                    return Acknowledge(reply, false);
                }
            }
        }

        private static GspiMessage Acknowledge(GspiMessage reply, bool acknowledged)
        {
            reply.Extension = Generic;
            reply.MessageType = acknowledged ? Types.Acknowledge : Types.NotAcknowledge;
            reply.Payload.Clear();
            return reply;
        }

        private static GspiMessage Reply(GspiMessage reply, byte type, IEnumerable<byte> payload)
        {
            reply.MessageType = type;
            reply.Payload.AddRange(payload);
            return reply;
        }

        private static byte[] Bytes(uint value)
        {
            return BigEndianBitConverter.GetBytes(value);
        }

        private GspiMessage AnswerGeneric(byte type, byte[] p, GspiMessage reply)
        {
            if (reply.Extension != Generic)
            {
                return null;
            }

            switch (type)
            {
                case Types.RequestPeripheralTypeData:
                    // Compatibility number, 5 firmware characters, release word, hardware id, extensions served.
                    var release = this.firmware.Substring(this.firmware.LastIndexOf('-') + 1).Split('.').Select(v => byte.Parse(v, CultureInfo.InvariantCulture));
                    return Reply(reply, Types.PeripheralTypeData, new byte[] { 1 }.Concat(Encoding.ASCII.GetBytes(this.firmware.PadRight(5).Substring(0, 5)))
                        .Concat(release).Concat(Bytes(1)).Concat(new[] { Generic, IO, Loop, SLD4ExtensionMessage.ExtensionTypeId }));
                case Types.GetItems:
                    for (var i = 0; i + 3 <= p.Length; i += 3)
                    {
                        SchemaItem item;
                        if (this.items.TryGetValue((p[i] << 16) | (p[i + 1] << 8) | p[i + 2], out item))
                        {
                            var value = this.ValueOf(item);
                            reply.Payload.AddRange(p.Skip(i).Take(3).Concat(new[] { (byte)value.Length }).Concat(value));
                        }
                    }

                    return Reply(reply, Types.Items, new byte[0]);
                case Types.SetItems:
                    for (var i = 0; i + 4 <= p.Length; i += 4 + p[i + 3])
                    {
                        SchemaItem item;
                        var value = p.Skip(i + 4).Take(p[i + 3]).ToArray();
                        if (this.items.TryGetValue((p[i] << 16) | (p[i + 1] << 8) | p[i + 2], out item)
                            && (value.Length == item.Size || (item.Type == "STRING" && value.Length <= item.Size)))
                        {
                            item.Value = value;
                            reply.Payload.AddRange(p.Skip(i).Take(4 + value.Length));
                        }
                    }

                    if (reply.Payload.Count > 0)
                    {
                        this.Happened(0x04);
                    }

                    return Reply(reply, Types.Items, new byte[0]);
                case Types.StatusRequest:
                    return Reply(reply, Types.StatusReply, this.statuses.SelectMany(s => s));
                case Types.StartUpload:
                    List<byte> area;
                    this.upload = this.areas.TryGetValue(p[0], out area) ? area.ToArray() : null;
                    var status = this.upload == null ? UploadStatus.UnableToUploadRequestedArea : UploadStatus.UploadOpened;
                    var blocks = this.upload == null ? 0 : (this.upload.Length + BlockSize - 1) / BlockSize;
                    return Reply(reply, Types.UploadStatusReply, new[] { (byte)status }.Concat(BigEndianBitConverter.GetBytes((ushort)blocks)));
                case Types.GetData:
                    var block = BigEndianBitConverter.ToUInt16(p, 0);
                    if (this.upload == null || block * BlockSize >= this.upload.Length)
                    {
                        var refusal = this.upload == null ? UploadStatus.UploadSessionNotOpen : UploadStatus.BlockCannotBeProcessed;
                        return Reply(reply, Types.UploadStatusReply, new byte[] { (byte)refusal, 0, 0 });
                    }

                    var data = this.upload.Skip(block * BlockSize).Take(BlockSize);
                    return Reply(reply, Types.UploadReplyBlock, p.Take(2).Concat(data).Concat(new byte[BlockSize - data.Count()]));
                case Types.CloseUpload:
                    this.upload = null;
                    return Reply(reply, Types.UploadStatusReply, new byte[] { (byte)UploadStatus.UploadClosed, 0, 0 });
                case Types.Reset:
                    this.upSince = this.clock.ElapsedMilliseconds;
                    this.statuses.Clear();
                    this.Happened(0x02);
                    return Acknowledge(reply, true);
                case Types.RevertToFactorySettings:
                    foreach (var item in this.items.Values)
                    {
                        item.Value = item.Default;
                    }

                    this.Happened(0x03);
                    return Acknowledge(reply, true);
                case Types.EraseBulkData:
                    if (p[0] == ItemSchemaArea || !this.areas.ContainsKey(p[0]))
                    {
                        return null;
                    }

                    // The erased area is told in two 7-bit halves, high half first with bit 7 set.
                    this.Happened(0x10, (byte)(0x80 | (p[0] >> 7)), (byte)(p[0] & 0x7F));
                    this.areas[p[0]].Clear();
                    return Acknowledge(reply, true);
            }

            return null;
        }

        private GspiMessage AnswerLoop(byte type, byte[] p, GspiMessage reply)
        {
            if (reply.Extension != Loop)
            {
                return null;
            }

            switch (type)
            {
                case 0x14: // SimulateVehicles: loop id, timestamp, length, then id/size/value items per vehicle
                    for (var i = 0; i + 6 <= p.Length; i += 6 + p[i + 5])
                    {
                        var vehicle = p.Skip(i).Take(6 + p[i + 5]).ToArray();
                        this.vehicles.Add(vehicle);
                        this.loops[p[i]] = new[] { BigEndianBitConverter.ToUInt32(vehicle, 1), this.VehicleValue(vehicle, (byte)VehicleItemId.PrimaryOccupancy) };
                        this.Log(LoopLogArea, SLD4ExtensionMessage.ExtensionTypeId, 0x01, p[i]);
                    }

                    return Acknowledge(reply, true);
                case 0x10: // RequestVehicleData: flags, max events, item ids
                    if ((p[0] & 0x80) != 0)
                    {
                        this.vehicles.Clear();
                        this.vehiclesSent = 0;
                    }

                    // The acknowledge bit toggles: a new value acknowledges the vehicles sent last.
                    if (((p[0] & 0x40) != 0) != this.vehicleToggle)
                    {
                        this.AcknowledgeVehicles();
                    }

                    this.vehicleToggle = (p[0] & 0x40) != 0;
                    reply.Payload.AddRange(Bytes(this.Milliseconds));
                    this.vehiclesSent = 0;
                    foreach (var vehicle in this.vehicles.Take(p[1]))
                    {
                        var wanted = new List<byte>();
                        for (var i = 6; i + 2 <= vehicle.Length; i += 2 + vehicle[i + 1])
                        {
                            if (p.Skip(2).Contains(vehicle[i]))
                            {
                                wanted.AddRange(vehicle.Skip(i).Take(2 + vehicle[i + 1]));
                            }
                        }

                        if (reply.Payload.Count + 6 + wanted.Count > MaxPayload)
                        {
                            break;
                        }

                        reply.Payload.AddRange(vehicle.Take(5).Concat(new[] { (byte)wanted.Count }).Concat(wanted));
                        this.vehiclesSent++;
                    }

                    return Reply(reply, 0x11, new byte[0]); // VehicleData: card time, then each vehicle
                case 0x12: // AcknowledgeEvents
                    this.AcknowledgeVehicles();
                    return Acknowledge(reply, true);
                case 0x15: // RequestRawData: loop id, max entries; samples 10 ms apart up to now
                    var now = this.Milliseconds;
                    var count = Math.Min((int)p[1], (MaxPayload - 5) / 6);
                    uint[] loop;
                    this.loops.TryGetValue(p[0], out loop);
                    reply.Payload.AddRange(new[] { p[0] }.Concat(Bytes(now)));
                    for (var k = count - 1; k >= 0; k--)
                    {
                        var time = now - (uint)(10 * k);
                        var occupied = loop != null && time - loop[0] < loop[1];
                        reply.Payload.AddRange(BigEndianBitConverter.GetBytes((ushort)time).Concat(Bytes((uint)(40000 + (1000 * p[0]) + (occupied ? 400 : 0)))));
                    }

                    return Reply(reply, 0x16, new byte[0]); // RawData: loop id, card time, then time and frequency
            }

            return null;
        }

        private GspiMessage AnswerIO(byte type, byte[] p, GspiMessage reply)
        {
            if (reply.Extension != IO)
            {
                return null;
            }

            switch (type)
            {
                case 0x10: // GetPorts
                    return Reply(reply, 0x11, this.ports.SelectMany(port => port.Take(4))); // PortInformation
                case 0x12: // ConfigurePorts: id, inputs, outputs, events bitmap per port
                    for (var i = 0; i + 4 <= p.Length; i += 4)
                    {
                        var port = this.ports.FirstOrDefault(q => q[0] == p[i]);
                        if (port == null)
                        {
                            return null;
                        }

                        port[3] = (byte)(p[i + 2] & port[2]);
                        port[4] = p[i + 3];
                    }

                    return Acknowledge(reply, true);
                case 0x13: // GetPortStates: flags, max events, port ids
                    return this.PortStates(p[0], p[1], p.Skip(2), reply);
                case 0x15: // SetPortStates: id, output bits per port
                    this.SetPorts(p);
                    return Acknowledge(reply, true);
                case 0x16: // GetAndSetPortStates: flags, max events, id and output bits per port
                    this.SetPorts(p.Skip(2).ToArray());
                    return this.PortStates(p[0], p[1], p.Skip(2).Where((b, i) => i % 2 == 0), reply);
                case 0x17: // ResetEventLog
                    this.portEvents.Clear();
                    this.eventsSent = 0;
                    return Acknowledge(reply, true);
                case 0x18: // AcknowledgeEvents
                    this.portEvents.RemoveRange(0, this.eventsSent);
                    this.eventsSent = 0;
                    return Acknowledge(reply, true);
            }

            return null;
        }

        /// <summary>
        /// PortStates: port count, event count, each port's id and bit states, then the events not yet
        /// acknowledged (flag 0x80 resets the event log first, flag 0x40 acknowledges the events sent last).
        /// </summary>
        private GspiMessage PortStates(byte flags, byte maxEvents, IEnumerable<byte> portIds, GspiMessage reply)
        {
            if ((flags & 0x80) != 0)
            {
                this.portEvents.Clear();
                this.eventsSent = 0;
            }

            if ((flags & 0x40) != 0)
            {
                this.portEvents.RemoveRange(0, this.eventsSent);
            }

            var chosen = this.ports.Where(port => !portIds.Any() || portIds.Contains(port[0])).ToList();
            this.eventsSent = Math.Min(Math.Min(maxEvents, this.portEvents.Count), (MaxPayload - 2 - (2 * chosen.Count)) / 2);
            reply.Payload.AddRange(new[] { (byte)chosen.Count, (byte)this.eventsSent });
            reply.Payload.AddRange(chosen.SelectMany(port => new[] { port[0], port[5] }));
            return Reply(reply, 0x14, this.portEvents.Take(this.eventsSent).SelectMany(e => e));
        }

        /// <summary>
        /// Sets the output bits of each port and logs an event for each bit that changed; an event keeps the
        /// low byte of its 16-bit millisecond time, after a rollover event whenever the high byte changes.
        /// </summary>
        private void SetPorts(byte[] p)
        {
            for (var i = 0; i + 2 <= p.Length; i += 2)
            {
                var port = this.ports.FirstOrDefault(q => q[0] == p[i]);
                if (port == null)
                {
                    continue;
                }

                var state = (byte)((port[5] & ~port[3]) | (p[i + 1] & port[3]));
                var time = (ushort)this.Milliseconds;
                for (var bit = 0; bit < 8; bit++)
                {
                    if (((state ^ port[5]) & (1 << bit)) != 0)
                    {
                        if (time >> 8 != this.eventTimeHigh)
                        {
                            this.eventTimeHigh = time >> 8;
                            this.portEvents.Add(new[] { (byte)(2 << 6), (byte)this.eventTimeHigh });
                        }

                        this.portEvents.Add(new[] { (byte)((((state >> bit) & 1) << 6) | (port[0] << 3) | bit), (byte)time });
                    }
                }

                port[5] = state;
            }
        }

        private void AcknowledgeVehicles()
        {
            this.vehicles.RemoveRange(0, this.vehiclesSent);
            this.vehiclesSent = 0;
        }

        private uint VehicleValue(byte[] vehicle, byte itemId)
        {
            for (var i = 6; i + 2 <= vehicle.Length; i += 2 + vehicle[i + 1])
            {
                if (vehicle[i] == itemId && vehicle[i + 1] == 4)
                {
                    return BigEndianBitConverter.ToUInt32(vehicle, i + 2);
                }
            }

            return 0;
        }

        private SchemaItem Named(string name)
        {
            return this.items.Values.First(i => i.Name == name);
        }

        private byte[] ValueOf(SchemaItem item)
        {
            switch (item.Name)
            {
                case "LifeTime":
                    return Bytes(this.LifeTime);
                case "UpTime":
                    return Bytes((uint)((this.clock.ElapsedMilliseconds - this.upSince) / 1000));
                case "EventTime":
                    return Bytes(this.Milliseconds);
                default:
                    return item.Value;
            }
        }

        /// <summary>
        /// Raises a status of extension 0x60 (replacing one with the same code) and writes it to the system log.
        /// </summary>
        private void Happened(byte code, params byte[] data)
        {
            this.statuses.RemoveAll(s => (s[1] & 0x7F) == code);
            this.statuses.Add(new[] { Generic, (byte)(code | (data.Length > 0 ? 0x80 : 0)) }.Concat(data).ToArray());
            this.Log(SystemLogArea, Generic, code, data);
        }

        /// <summary>
        /// Writes a 16-byte log record: lifetime in seconds (machine byte order, as the library reads it),
        /// event details (0x80: active), extension, status code and 9 bytes of additional data.
        /// </summary>
        private void Log(byte area, byte extension, byte code, params byte[] data)
        {
            var log = this.areas[area];
            log.AddRange(BitConverter.GetBytes(this.LifeTime).Concat(new byte[] { 0x80, extension, code }).Concat(data).Concat(new byte[9 - data.Length]));
            if (log.Count > 64 * 16)
            {
                log.RemoveRange(0, 16);
            }
        }

        /// <summary>
        /// Stand-in for the detector card: one item of its schema, with its value in wire form.
        /// </summary>
        private sealed class SchemaItem
        {
            public SchemaItem(string name, string type, int size, string defaultText)
            {
                this.Name = name;
                this.Type = type;
                this.Size = size;
                if (type == "FLOAT")
                {
                    this.Default = BigEndianBitConverter.GetBytes(decimal.Parse(defaultText, CultureInfo.InvariantCulture));
                }
                else if (new[] { "UINT", "SINT", "ENUM", "BOOL" }.Contains(type))
                {
                    var value = long.Parse(defaultText, CultureInfo.InvariantCulture);
                    this.Default = size == 1 ? new[] { (byte)value } : size == 2 ? BigEndianBitConverter.GetBytes((ushort)value) : Bytes((uint)value);
                }
                else
                {
                    this.Default = Encoding.ASCII.GetBytes(defaultText);
                }

                this.Value = this.Default;
            }

            public string Name { get; private set; }

            public string Type { get; private set; }

            public int Size { get; private set; }

            public byte[] Default { get; private set; }

            public byte[] Value { get; set; }
        }
    }
}
