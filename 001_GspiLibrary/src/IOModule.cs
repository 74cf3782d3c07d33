namespace GspiLibrary
{
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A class representing the IO extension of the GSPI interface
    /// </summary>
    public class IOModule : GenericModule
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IOModule"/> class.
        /// </summary>
        /// <param name="connection">A reference to the GSPI interface</param>
        public IOModule(IGSPI connection)
            : base(connection)
        {
        }

        /// <summary>
        /// Retrieve the ports belonging to an I/O card
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <returns>A collection of <see cref="PortInformation"/></returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public PortInformationCollection GetPorts(byte cardAddress)
        {
            // The message is built for one card address, and its body is filled by the Create call
            // before it is sent.
            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            message.CreateGetPorts();
            // InterrogateDevice returns only after a reply, a timeout or an error has been turned
            // into a status; a failure is never returned as data.
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            IEnumerable<PortInformation> data = null;

            // Only a successful status is parsed. Every other status is rethrown as it is, so a
            // caller can tell a timeout from a CRC failure.
            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                data = IOExtensionMessage.ParsePortInformation(response.GspiMessage);

                // A null from the parser means the reply was not in the expected shape, so it is
                // reported as a parse error and never as an empty port list.
                if (data == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return new PortInformationCollection(data);
        }

        /// <summary>
        /// Configure I/O ports using <see cref="PortInformationCollection"/> as the source and
        /// destination.
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <param name="ports">Ports to modify in the form of <see cref="PortInformationCollection"/>.</param>
        /// <returns>True, if configuration was successful.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public bool ConfigurePorts(byte cardAddress, IEnumerable<PortInformation> ports)
        {
            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            // The ports are read at this point to build the request, so later changes to them have
            // no effect on what was sent.
            message.CreateConfigurePorts(ports);
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            // The shared acknowledgement handler turns the reply into the true or false result, or
            // raises an exception for a failed status.
            return HandleAcknowledgementResponse(response);
        }

        /// <summary>
        /// Get the state of port bits for the specified I/O card. Response contains
        /// bit states and events for <see cref="PortInformationCollection"/> provided.
        /// If 'maxEvents' is set to zero no event information is requested and all
        /// port contain zero events.
        /// <para>
        /// Hardware will always reply with an event list if 'maxEvents' is greater than
        /// zero.
        /// </para>
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <param name="resetEventLog">True to reset the event log, otherwise false.</param>
        /// <param name="acknowledgeEvents">True to acknowledge events, otherwise false.</param>
        /// <param name="maxEvents">The maximum number of events to return. Must be between 0 and 255 inclusively.</param>
        /// <param name="portInfo">The I/O ports to request. Must not be null and must have at least 1 port.</param>
        /// <returns>The response data from hardware</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public PortInformationCollection GetPortStates(byte cardAddress, bool resetEventLog, bool acknowledgeEvents, byte maxEvents, PortInformationCollection portInfo)
        {
            // The caller's collection is cloned so that parsing fills in a new copy, and the
            // caller's ports and states stay as they were.
            PortInformationCollection ports = portInfo.Clone() as PortInformationCollection;

            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            // Only the port IDs are sent. The reply is matched back against the cloned ports when
            // it is parsed.
            message.CreateGetPortStates(resetEventLog, acknowledgeEvents, maxEvents, ports.Ports.Select(p => p.PortId).ToArray());
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                // The states and events are written into the clone in place, so the clone passed
                // here is the same object that is returned.
                IOExtensionMessage.ParsePortStates(response.GspiMessage, ports);
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return ports;
        }

        /// <summary>
        /// Set the state of port bits for the specified I/O card. The bit settings for all ports provided
        /// are made in a single message.
        /// <para>
        /// Only modifying active ports is allowed. 
        /// </para>
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <param name="ports">The port states to set in the form of <see cref="PortInformationCollection"/></param>
        /// <returns>True, if all states were set otherwise false.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public bool SetPortStates(byte cardAddress, IEnumerable<PortInformation> ports)
        {
            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            message.CreateSetPortStates(ports);
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            return HandleAcknowledgementResponse(response);
        }

        /// <summary>
        /// This function both sets the state of bits as configured and requests the state of bits for the specified I/O card. 
        /// <para>Only modifying active ports is allowed.</para>
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <param name="resetEventLog">True to reset the event log, otherwise false.</param>
        /// <param name="acknowledgeEvents">True to acknowledge events, otherwise false.</param>
        /// <param name="maxEvents">The maximum number of events to return. Must be between 0 and 255 inclusively.</param>
        /// <param name="portInfo">The I/O ports to request in the form of <see cref="PortInformationCollection"/>. Must not be null.</param>
        /// <returns>The response data from hardware</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public PortInformationCollection GetAndSetPortStates(byte cardAddress, bool resetEventLog, bool acknowledgeEvents, byte maxEvents, PortInformationCollection portInfo)
        {
            // The caller's collection is cloned before use. The clone carries each bit's
            // availability, direction, event setting and state over.
            PortInformationCollection ports = portInfo.Clone() as PortInformationCollection;

            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            // The set part of the request comes from the clone's bits, which hold the states set on
            // the original ports.
            message.CreateGetAndSetPortStates(resetEventLog, acknowledgeEvents, maxEvents, ports.Ports);
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                // The reply is parsed into the same clone that supplied the values to set, so the
                // returned states replace the requested ones.
                IOExtensionMessage.ParsePortStates(response.GspiMessage, ports);
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return ports;
        }

        /// <summary>
        /// Reset the event log.
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <returns>True, if the log has been reset.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public bool ResetEventLog(byte cardAddress)
        {
            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            message.CreateResetEventLog();
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            // The whole event log of the card is reset, not the log of a single port.
            return HandleAcknowledgementResponse(response);
        }

        /// <summary>
        /// Acknowledge events for the entire card.
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <returns>True, if events have been acknowledged.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public bool AcknowledgeEvents(byte cardAddress)
        {
            IOExtensionMessage message = new IOExtensionMessage(cardAddress);
            message.CreateAcknowledgeEvents();
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            return HandleAcknowledgementResponse(response);
        }
    }
}
