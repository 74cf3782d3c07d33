using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TypeExtensions;

namespace GspiLibrary
{
    /// <summary>
    /// Provides support for processing IO (TIU/8PIO) modules. 
    /// </summary>
    public class IOExtensionMessage : GspiMessage
    {
        /// <summary>
        /// The unique extension Id used to specify a IO (TIU/8PIO) modules extension type.
        /// </summary>
        public const byte ExtensionTypeId = 99;

        /// <summary>
        /// Provides access to specific message types.
        /// </summary>
        private static class IOMessageTypes
        {
            public const byte GetPorts = 0x10;
            public const byte PortInformation = 0x11;
            public const byte ConfigurePorts = 0x12;
            public const byte GetPortStates = 0x13;
            public const byte PortStates = 0x14;
            public const byte SetPortStates = 0x15;
            public const byte GetAndSetPortStates = 0x16;
            public const byte ResetEventLog = 0x17;
            public const byte AcknowledgeEvents = 0x18;
        }

        /// <summary>
        /// Creates a new instance of IO <see cref="GspiMessage"/>.
        /// </summary>
        /// <param name="cardAddress">The address of the device this message is directed at.</param>
        public IOExtensionMessage(byte cardAddress)
        {
            Address = cardAddress;
            Extension = ExtensionTypeId;
        }

        /// <summary>
        /// Clears the current message and configures the message as a request for
        /// port information.
        /// </summary>
        public void CreateGetPorts()
        {
            MessageType = IOMessageTypes.GetPorts;
        }

        /// <summary>
        /// Creates a message to configure the port in terms of number of input and output bits.
        /// </summary>
        /// <param name="ports">An enumeration of <see cref="PortInformation"/> to be encoded as part of the message.</param>
        /// <remarks>
        /// The PortInformation object is used to specify inputs, outputs and events.
        /// </remarks>
        public void CreateConfigurePorts(IEnumerable<PortInformation> ports)
        {
            MessageType = IOMessageTypes.ConfigurePorts;
            foreach (var port in ports)
            {
                Payload.Add(port.PortId);
                Payload.Add(port.RequiredInputs);
                Payload.Add(port.RequiredOutputs);
                Payload.Add(port.EventBitmap);
            }
        }

        /// <summary>
        /// Clears the current message and configures the message as a request for
        /// port state information.
        /// </summary>
        /// <param name="resetEventLog">Indicates if the device should attempt to reset the event log (bit timestamps will be 0).</param>
        /// <param name="acknowledgeEvents">Indicates if the device should acknowledge the events.</param>
        /// <param name="maxEvents">Indicates the maximum number of events to acknowledge.</param>
        /// <param name="portIds">The ports to get state information about.  If null, informaton is returned about all ports.</param>
        public void CreateGetPortStates(bool resetEventLog, bool acknowledgeEvents, byte maxEvents, params byte[] portIds)
        {
            MessageType = IOMessageTypes.GetPortStates;

            // Eight flags become one byte; index 6 and 7 land in the two top bits through
            // ToByteArray, so acknowledge is 0x40 and reset is 0x80.
            var filler = Enumerable.Range(0, 8).Select(i => false).ToArray();
            filler[6] = acknowledgeEvents;
            filler[7] = resetEventLog;
           
            var fillerbit = new BitArray(filler);
            var flags = fillerbit.ToByteArray();
            Payload.Add(flags[0]);
            Payload.Add(maxEvents);
            if (portIds != null)
            {
                // Null port ids send no ids, which the parameter notes as a request for every
                // port.
                Payload.AddRange(portIds);
            }
        }

        /// <summary>
        /// Clears the current message and configures the message as a request for
        /// setting port states. 
        /// </summary>
        /// <param name="ports">A collection of <see cref="PortInformation"/> to encode in the message.</param>
        public void CreateSetPortStates(IEnumerable<PortInformation> ports)
        {
            MessageType = IOMessageTypes.SetPortStates;

            AddPortStatesToPayload(ports);
        }

        /// <summary>
        /// A common method to add bit and port information and active states to the outgoing message payload.
        /// </summary>
        /// <param name="ports">The ports to encode.</param>
        private void AddPortStatesToPayload(IEnumerable<PortInformation> ports)
        {
            foreach (var port in ports)
            {
                Payload.Add(port.PortId);
                //will be a bitmap of any output bits that need to be high
                var outputBits = port.Bits.Select(p => p.Direction == PortDirection.Output && (p.Active ?? false)).ToArray();
                // Only the first byte is sent, so a port is limited to eight bits.
                byte output = new BitArray(outputBits).ToByteArray()[0];
                Payload.Add(output);
            }
        }

        /// <summary>
        /// Clears the current message and configures the message as a request for
        /// setting port states and receiving current state.
        /// </summary>
        /// <param name="resetEventLog">Indicates if the device should attempt to reset the event log (bit timestamps will be 0).</param>
        /// <param name="acknowledgeEvents">Indicates if the device should acknowledge the events.</param>
        /// <param name="maxEvents">Indicates the maximum number of events to acknowledge.</param>
        /// <param name="ports">A collection of <see cref="PortInformation"/> to encode in the message.</param>
        public void CreateGetAndSetPortStates(bool resetEventLog, bool acknowledgeEvents, byte maxEvents, IEnumerable<PortInformation> ports)
        {
            MessageType = IOMessageTypes.GetAndSetPortStates;

            var filler = Enumerable.Range(0, 8).Select(i => false).ToArray();
            filler[6] = acknowledgeEvents;
            filler[7] = resetEventLog;

            // Same flag layout as the port states request: acknowledge 0x40, reset 0x80.
            var fillerbit = new BitArray(filler);
            var flags = fillerbit.ToByteArray();
            Payload.Add(flags[0]);
            Payload.Add(maxEvents);
            AddPortStatesToPayload(ports);
        }

        /// <summary>
        /// Clears the current message and configures the message as a request to reset
        /// the event log on the device.
        /// </summary>
        public void CreateResetEventLog()
        {
            MessageType = IOMessageTypes.ResetEventLog;
        }

        /// <summary>
        /// Clears the current message and configures the message as an acknowledgement that events were received. 
        /// </summary>
        public void CreateAcknowledgeEvents()
        {
            MessageType = IOMessageTypes.AcknowledgeEvents;
        }

        /// <summary>
        /// Parses a <see cref="GspiMessage"/> for a list of <see cref="PortInformation"/>.
        /// </summary>
        /// <param name="message">The message to parse.</param>
        /// <returns>An <see cref="IEnumerable{T}"/> of type <see cref="PortInformation"/>; otherwise, null if
        /// the message was not as expected (or was properly addressed).</returns>
        public static IEnumerable<PortInformation> ParsePortInformation(GspiMessage message)
        {
            var portInfo = new List<PortInformation>();
            if (message.Extension == ExtensionTypeId && message.MessageType == IOMessageTypes.PortInformation)
            {
                var payload = message.Payload.ToArray();
                // Each port is four bytes: id, inputs, outputs, event bitmap; a payload length not
                // a multiple of four runs past the end.
                for (int i = 0; i < payload.Length; i += 4)
                {
                    portInfo.Add(
                        new PortInformation(
                            payload[i],
                            payload[i + 1],
                            payload[i + 2],
                            payload[i + 3]));
                }
            }
            else
            {
                GspiDebug.WriteDebugGeneral("PortInformation message was not returned.");
                return null;
            }

            return portInfo;
        }

        /// <summary>
        /// Parses the device responses to a <see cref="CreateGetPortStates"/> or <see cref="CreateGetAndSetPortStates"/> message, provided
        /// it was successfully acknowledged over the device.
        /// </summary>
        /// <param name="message">The device message response to parse.</param>
        /// <param name="portInfo">The port information to update with the latest messages.</param>
        public static void ParsePortStates(GspiMessage message, PortInformationCollection portInfo)
        {
            if (message.Extension == ExtensionTypeId && message.MessageType == IOMessageTypes.PortStates)
            {
                var payload = message.Payload.ToArray();
                //parse normal port states first...
                byte portStates = payload[0];
                byte eventStates = payload[1];
                for (int i = 2; i < 2 + portStates*2; i = i + 2)
                {
                    var portId = payload[i];
                    var portData = payload[i+1];
                    // Unknown port ids are skipped; two ports with the same id make
                    // SingleOrDefault throw.
                    var port = portInfo.Ports.SingleOrDefault(p => p.PortId == portId);
                    if (port != null)
                    {
                        port.CurrentState = portData;
                    }
                }

                //handle event states
                int eventStart = 2 + portStates * 2;
                var loopEvents = new List<PortEvent>();
                for (int i = eventStart; i < eventStart + eventStates*2; i = i + 2)
                {
                    var bitId = payload[i];
                    var eventState = payload[i + 1];
                    PortEventType portEvent;
                    int test = bitId >> 6;//the left two bits hold the event type indicator
                    ushort eventData = 0;
                    // Type 3 is a plain event; its second byte is the on/off state, not a time
                    // value, so no timestamp is kept.
                    if (test == 3)
                    {
                        portEvent = eventState == 1 ? PortEventType.EventReceived : PortEventType.EventReceivedInactive;
                        eventData = 0;
                    }
                    else
                    {
                        // Other types carry the low timestamp byte, which CalculateEventTimestamps
                        // later joins to a high byte.
                        portEvent = (PortEventType)test;
                        eventData = eventState;
                    }

                    loopEvents.Add(new PortEvent
                    {
                        EventType = portEvent,
                        PortId = (byte)((bitId & 0x18) >> 3),
                        BitId = (ushort) (bitId & 0x07),
                        Timestamp = eventData
                    });
                }

                // The event list is replaced, not merged, on every parsed reply.
                portInfo.Events = loopEvents;
            }
            else if (message.Extension == GenericExtensionMessage.ExtensionTypeId && message.MessageType == GenericExtensionMessage.GenericMessageTypes.NotAcknowledge)
            {
                GspiDebug.WriteDebugGeneral("PortStates message was not acknowledged.");
                throw new GspiMessageStatusException("Message was not acknowledged", GspiMessageStatus.NotAcknowledged);
            }
            else
            {
                GspiDebug.WriteDebugGeneral("PortStates message was not returned.");
                throw new GspiDataFormatException("Unexpected Message Type recieved while getting Port States");
            }
        }

        /// <summary>
        /// Parse a collection of <see cref="PortEvent"/>s to encode an applicable for timestamp into the message.
        /// </summary>
        /// <param name="events">The collection of <see cref="PortEvent"/> to encode.</param>
        /// <param name="startingSignificantTimestamp">The encoded bits for the event to be used as the high order bits for the timestamp.</param>
        /// <returns>The bits of the last event in the queue.</returns>
        public static byte CalculateEventTimestamps(IEnumerable<PortEvent> events, byte startingSignificantTimestamp)
        {
            // Events are rewritten in order, so the order of the sequence matters.
            var count = events.Count();
            var previousTimestamp = startingSignificantTimestamp;
            foreach (var current in events)
            {
                uint timestamp = 0;
                switch (current.EventType)
                {
                    case PortEventType.Overflow:
                    case PortEventType.EventLogReset:
                        // Overflow and log reset clear the high byte, so following events start
                        // again from 0.
                        previousTimestamp = 0;
                        timestamp = 0;
                        break;
                    case PortEventType.Rollover:
                        // A rollover carries the new high byte; later events use it, e.g. high
                        // 0x02 and low 0x10 give 0x0210.
                        previousTimestamp = (byte) current.Timestamp;
                        timestamp = BigEndianBitConverter.ToUInt16(new[] { previousTimestamp, (byte)0 }, 0);
                        break;
                    default:
                        timestamp = BigEndianBitConverter.ToUInt16(new[] { previousTimestamp, (byte)current.Timestamp }, 0);
                        break;
                }

                current.Timestamp = timestamp;
            }

            // Pass the returned high byte into the next call so timestamps stay continuous across
            // replies.
            return previousTimestamp;
        }
    }
}
