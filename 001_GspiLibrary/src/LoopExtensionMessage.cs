using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TypeExtensions;

namespace GspiLibrary
{
    /// <summary>
    /// Provides support for processing the Loop Module (1/2/4) specific messages.
    /// </summary>
    public class LoopExtensionMessage : GspiMessage
    {
        /// <summary>
        /// The unique extension Id used to specify a Loop Module (1/2/4) specific message.
        /// </summary>
        public const byte ExtensionTypeId = 101;

        /// <summary>
        /// Provides reference to specific item IDs managed by the Loop models (1/2/4) modules. 
        /// </summary>
        private static class LoopDetectorManagedItems
        {
            public const byte NumberOfConfiguredLoops = 0x01;
        }

        /// <summary>
        /// Provides reference to specific message types this module is interested in.
        /// </summary>
        private static class LoopDetectorMessageTypes
        {
            public const byte RequestVehicleData = 0x10;
            public const byte VehicleData = 0x11;
            public const byte AcknowledgeEvents = 0x12;
            public const byte ResetVehicleDataBuffer = 0x13;
            public const byte SimulateVehicles = 0x14;
            public const byte RequestRawData = 0x15;
            public const byte RawData = 0x16;
        }

        private const byte ResetVehicleBufferBit = 0x80; //1000 0000
        private const byte AcknowledgeVehicleBit = 0x40; //0100 0000

        /// <summary>
        /// Creates a new <see cref="LoopExtensionMessage"/>.
        /// </summary>
        public LoopExtensionMessage()
        {
            Extension = ExtensionTypeId;
        }

        /// <summary>
        /// Creates a new instance of <see cref="LoopExtensionMessage"/>.
        /// </summary>
        /// <param name="address">The address to set for the message.</param>
        public LoopExtensionMessage(byte address) : this()
        {
            Address = address;
        }

        /// <summary>
        /// Parses the message parameter to create a collection of <see cref="VehicleItem"/>.
        /// </summary>
        /// <param name="message">The message to parse.</param>
        /// <param name="cardAddress">Address of the device that was timed for this message.</param>
        /// <param name="timeOfRequest">The time of the time stamp for the message.</param>
        /// <param name="pollingPeriod">The polling period used to detect timestamp rollover.</param>
        /// <returns>A <see cref="Collection{T}"/> of <see cref="VehicleItem"/>.</returns>
        public Collection<VehicleItem> ParseVehicleDataMessage(GspiMessage message, byte cardAddress, DateTime timeOfRequest, int pollingPeriod)
        {
            // Parsing walks the payload once; every record is read strictly in sequence, so the
            // index must advance exactly by each field's width or all later records misalign.
            var vehicles = new List<VehicleItem>();
            int idx = 0;
            var payload = message.Payload.ToBytes();

            if (message.Extension == ExtensionTypeId && message.MessageType == LoopDetectorMessageTypes.VehicleData)
            {
                // The first four bytes are the device's current millisecond counter at reply time;
                // every vehicle time is computed relative to it.
                uint currentTimestamp = BigEndianBitConverter.ToUInt32(payload, 0);
                idx = 4;

                // Each record is one loop id byte, a four byte value, a one byte item-block
                // length, then that many bytes of id/size/data items.
                while (idx < payload.Length)
                {
                    VehicleItem currentVehicle = CreateNewVehicleItem();
                    currentVehicle.CardAddress = cardAddress;
                    currentVehicle.LoopId = (LoopId)payload[idx++];

                    uint vehicleTimestamp = BigEndianBitConverter.ToUInt32(payload, idx);
                    idx = idx + 4;

                    // For an overflow record the four bytes hold a count of lost vehicles rather
                    // than a timestamp, so there is no device time to convert and the local clock
                    // is used.
                    if (currentVehicle.LoopId == LoopId.Overflow)
                    {
                        currentVehicle.OverflowCount = vehicleTimestamp;
                        currentVehicle.Time = DateTime.Now;
                    }
                    else
                    {
                        currentVehicle.Timestamp = vehicleTimestamp;

                        // Widened to long so the rollover adjustments below can go past uint range
                        // without wrapping.
                        long currentTime = currentTimestamp & 0xFFFFFFFF;

                        // Handle rollover cases
                        if ((currentTime <= pollingPeriod) && (currentVehicle.Timestamp >= (uint.MaxValue - pollingPeriod)))
                        {
                            // The counter wrapped after the vehicle was stamped: e.g. current 50
                            // and vehicle 4294967200 with a 1000 ms period gives 50 + 4294967295 -
                            // 4294967200 = 145 ms ago.
                            currentTime += uint.MaxValue;
                        }
                        else if ((currentVehicle.Timestamp <= pollingPeriod) && (currentTime >= (uint.MaxValue - pollingPeriod)))
                        {
                            // The vehicle stamp wrapped while the current stamp did not;
                            // subtracting keeps the difference small instead of a negative span of
                            // almost 50 days.
                            currentTime -= uint.MaxValue;
                        }

                        // Convert the millisecond timestamp difference to ticks.
                        long ticksToRemove = ((currentTime - currentVehicle.Timestamp) * 10000);
                        // One millisecond is 10000 ticks, so a 145 ms difference moves the time
                        // back 1450000 ticks from the request time.
                        currentVehicle.Time = timeOfRequest - new TimeSpan(ticksToRemove);
                    }

                    // The length byte is relative; adding the current index gives the absolute end
                    // of this vehicle's item block.
                    int endIdx = payload[idx++];
                    endIdx += idx;

                    while (idx < endIdx)
                    {  
                        var vehicleItemId = payload[idx++];
                        var vehicleItemSize = payload[idx++];
                        ParseVehicleDataItem(currentVehicle, vehicleItemId, vehicleItemSize, payload, idx);
                        // Advancing by the declared size, not by what was read, lets unknown item
                        // ids be skipped without losing alignment.
                        idx += vehicleItemSize;
                    }

                    vehicles.Add(currentVehicle);
                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral("VehicleData message was not received after request");
                // A wrong extension or message type yields null rather than an empty collection,
                // so callers must tell the two apart.
                return null;
            }

            return new Collection<VehicleItem>(vehicles);
        }

        /// <summary>
        /// Creates a new instance of <see cref="VehicleItem"/> for the parsing routine.  Allows derived classes to override
        /// what type of <see cref="VehicleItem"/> is created and returned.
        /// </summary>
        /// <returns>A <see cref="VehicleItem"/> for informational purposes.</returns>
        protected virtual VehicleItem CreateNewVehicleItem()
        {
            return new VehicleItem();
        }

        /// <summary>
        /// Parses the <see cref="VehicleItem"/> for item information.
        /// </summary>
        /// <param name="vehicle">The vehicle being updated.</param>
        /// <param name="itemId">The item ID to parse.</param>
        /// <param name="itemSize">The item data size.</param>
        /// <param name="messagePayload">The message payload with information to extract.</param>
        /// <param name="startIndex">The index of the message payload to begin parsing.</param>
        protected virtual void ParseVehicleDataItem(VehicleItem vehicle, byte itemId, byte itemSize, byte[] messagePayload, int startIndex)
        {
            // Ids not matched here are ignored; derived classes call this first and then handle
            // their own ids.
            switch ((VehicleItemId)itemId)
            {
                case VehicleItemId.Direction:
                    vehicle.Direction = (Direction)messagePayload[startIndex];
                    break;
                case VehicleItemId.PrecedingGap:
                    vehicle.PrecedingGap = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    break;
                case VehicleItemId.PrimaryOccupancy:
                    vehicle.PrimaryOccupiedTime = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    break;
                case VehicleItemId.SecondaryOccupancy:
                    vehicle.SecondaryOccupiedTime = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    break;
                case VehicleItemId.SpeedMps:
                    vehicle.SpeedMps = BigEndianBitConverter.ToDecimal(messagePayload, startIndex);
                    break;
                case VehicleItemId.SpeedKph:
                    vehicle.SpeedKph = messagePayload[startIndex];
                    break;
                case VehicleItemId.SpeedMph:
                    vehicle.SpeedMph = messagePayload[startIndex];
                    break;
                case VehicleItemId.Length:
                    vehicle.Length = BigEndianBitConverter.ToDecimal(messagePayload, startIndex);
                    break;
                case VehicleItemId.Width:
                    vehicle.Width = BigEndianBitConverter.ToDecimal(messagePayload, startIndex);
                    break;
                case VehicleItemId.Height:
                    vehicle.Height = BigEndianBitConverter.ToDecimal(messagePayload, startIndex);
                    break;
                case VehicleItemId.Class:
                    vehicle.Classification = messagePayload[startIndex];
                    break;
                case VehicleItemId.TravelTime:
                    vehicle.TravelTime = BigEndianBitConverter.ToUInt16(messagePayload, startIndex);
                    break;
                case VehicleItemId.OverflowCount:
                    vehicle.OverflowCount = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    break;
            }
        }

        /// <summary>
        /// Parses a <see cref="GspiMessage"/> for <see cref="RawDataItem"/>s contained in the message payload.
        /// </summary>
        /// <param name="message">The message to parse.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> of <see cref="RawDataItem"/> if present in the message.</returns>
        public static IEnumerable<RawDataItem> ParseRawDataItems(GspiMessage message)
        {
            var rawData = new List<RawDataItem>();
            if (message.Extension == ExtensionTypeId && message.MessageType == LoopDetectorMessageTypes.RawData)
            {
                // The first five payload bytes are skipped; samples start at index 5 and each is a
                // two byte time followed by a four byte frequency, six bytes in all.
                int idx = 5;
                var payload = message.Payload.ToBytes();

                while (idx < payload.Length)
                {
                    var data = new RawDataItem();
                    data.Time = BigEndianBitConverter.ToUInt16(payload, idx);
                    idx = idx + 2;
                    data.Frequency = BigEndianBitConverter.ToUInt32(payload, idx);
                    idx = idx + 4;
                    rawData.Add(data);
                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral("RawData message was not received after request");
                return null;
            }

            return rawData;
        }

        /// <summary>
        /// Clears the current message and creates a request for vehicle data.
        /// </summary>
        /// <param name="resetVehicleBuffer">Supply a value indicating if the device's vehicle buffer should be reset after this request.</param>
        /// <param name="acknowledgeEvents">Supply a value indicating if the device should acknowledge events in the event buffer.</param>
        /// <param name="maxEvents">The maximum number of events to request.</param>
        /// <param name="itemIds">An array of item Ids to request for a vehicle.</param>
        public void CreateMessageRequestVehicleData(bool resetVehicleBuffer, bool acknowledgeEvents, byte maxEvents, params byte[] itemIds)
        {
            MessageType = LoopDetectorMessageTypes.RequestVehicleData;
            // Both flags share one byte: 0x80 asks for the vehicle buffer reset, 0x40 asks for
            // acknowledgement, so both set gives 0xC0.
            Payload.Add((byte)((resetVehicleBuffer ? ResetVehicleBufferBit : 0) | (acknowledgeEvents ? AcknowledgeVehicleBit : 0)));
            Payload.Add(maxEvents);
            if (itemIds != null)
            {
                // Null or empty item ids still send the flags byte and the max count byte.
                Payload.AddRange(itemIds);
            }
        }

        /// <summary>
        /// Acknowledges receipt of vehicle events.
        /// </summary>
        public void CreateMessageAcknowledgeVehiclesReceived()
        {
            MessageType = LoopDetectorMessageTypes.AcknowledgeEvents; 
        }

        /// <summary>
        /// Creates messages to simulate vehicle events sent to the device.
        /// </summary>
        /// <param name="vehiclesToSimulate">An <see cref="IEnumerable{T}"/> containing <see cref="T:GspiLibrary.VehicleItem"/>.</param>
        public void CreateSimulateVehiclesMessage(IEnumerable<VehicleItem> vehiclesToSimulate)
        {
            MessageType = LoopDetectorMessageTypes.SimulateVehicles;
            // Each vehicle's bytes are appended back to back with no count or separator between
            // them.
            foreach (var vehicle in vehiclesToSimulate)
            {
                var data = vehicle.ToByteArray();
                foreach (var b in data)
                {
                    Payload.Add(b);
                }
            }
        }

        /// <summary>
        /// Clears current message payload and creates a request for raw loop sample data buffer.
        /// </summary>
        /// <param name="loopId">Indicates which loop to request the data from.</param>
        /// <param name="maxEntries">The maximum number of entries that should be returned in the response.</param>
        public void CreateMessageRequestRawData(byte loopId, byte maxEntries)
        {
            MessageType = LoopDetectorMessageTypes.RequestRawData;
            // Bytes are appended to whatever the payload already holds.
            Payload.Add(loopId);
            Payload.Add(maxEntries);
        }
    }
}
