namespace GspiLibrary
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Class representing the Detector extension of the GSPI protocol.
    /// </summary>
    /// <typeparam name="TMessage">A type that derives from <see cref="GspiLibrary.LoopExtensionMessage"/></typeparam>
    public class DetectorModule<TMessage> : GenericModule where TMessage : LoopExtensionMessage, new()
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DetectorModule&lt;TMessage&gt;"/> class.
        /// </summary>
        /// <param name="connection">A reference to a communication interface.</param>
        public DetectorModule(IGSPI connection)
            : base(connection)
        {
        }

        /// <summary>
        /// Request vehicle data from the specified card address.
        /// </summary>
        /// <param name="cardAddress">The destination card address</param>
        /// <param name="maxEvents">The maximum number of events to request</param>
        /// <param name="resetVehicleBuffer">If set to 'true' the vehicle buffer will be reset.</param>
        /// <param name="acknowledgeEvents">If set to 'true' events will be acknowledged.</param>
        /// <param name="timeOfRequest">The time the request was sent.</param>
        /// <param name="pollingPeriod">The polling period.</param>
        /// <param name="itemsBitmask">A bitmask representing some or all of the vehicle data items.</param>
        /// <returns>A collection of <see cref="VehicleItem"/></returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public IEnumerable<VehicleItem> GetCapturedVehicles(byte cardAddress, byte maxEvents, bool resetVehicleBuffer, bool acknowledgeEvents, DateTime timeOfRequest, int pollingPeriod, params byte[] itemsBitmask)
        {
            // The new() constraint on TMessage lets each detector variant provide its own message
            // format while this module stays generic.
            TMessage message = new TMessage();
            // The address must be set before the Create call, because the message has no
            // constructor that takes it.
            message.Address = cardAddress;
            // itemsBitmask is passed through unchanged; which vehicle items it selects is up to
            // the message type.
            message.CreateMessageRequestVehicleData(resetVehicleBuffer, acknowledgeEvents, maxEvents, itemsBitmask);
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            IEnumerable<VehicleItem> data = null;

            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                // The request time and polling period are passed to the parser so it can give each
                // vehicle a time; the reply alone does not supply them.
                data = message.ParseVehicleDataMessage(response.GspiMessage, cardAddress, timeOfRequest, pollingPeriod);

                // A null from the parser means the reply could not be read. It is reported as a
                // parse error and never as an empty list.
                if (data == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return data;
        }

        /// <summary>
        /// Acknowledges any vehicles received by marking them as received.
        /// </summary>
        /// <param name="cardAddress">A reference to the card's address</param>
        /// <returns>True, if received vehicles have been acknowledged.</returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public bool AcknowledgeReceivedVehicles(byte cardAddress)
        {
            TMessage message = new TMessage();
            message.Address = cardAddress;
            message.CreateMessageAcknowledgeVehiclesReceived();
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            return HandleAcknowledgementResponse(response);
        }

        /// <summary>
        /// Simulate the reception of a vehicle detection event.
        /// </summary>
        /// <param name="cardAddress">The card address to send the simulation to.</param>
        /// <param name="vehiclesToSimulate">A collection of items that describe a particular vehicle.</param>
        /// <returns>True, if the vehicle has been simulated.</returns>
        public bool SimulateVehicles(byte cardAddress, IEnumerable<VehicleItem> vehiclesToSimulate)
        {
            TMessage message = new TMessage();
            message.Address = cardAddress;
            // Every vehicle in the collection goes into a single message, so one acknowledgement
            // covers all of them.
            message.CreateSimulateVehiclesMessage(vehiclesToSimulate);
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            return HandleAcknowledgementResponse(response);
        }

        /// <summary>
        /// Gets raw data from the specified detector card.
        /// </summary>
        /// <param name="cardAddress">The destination card address</param>
        /// <param name="loopId">The loop identifier, must be a value taken from <see cref="LoopId"/>.</param>
        /// <param name="maxEntries">The maximum number of entries the response message can hold.</param>
        /// <returns>A collection of <see cref="RawDataItem"/></returns>
        /// <exception cref="GspiLibrary.GspiMessageStatusException">If request fails for any reason.</exception>
        public IEnumerable<RawDataItem> GetRawData(byte cardAddress, byte loopId, byte maxEntries)
        {
            TMessage message = new TMessage();
            message.Address = cardAddress;
            // loopId is a raw byte and is not checked against LoopId here.
            message.CreateMessageRequestRawData(loopId, maxEntries);
            GspiResponse response = GSPIConnection.InterrogateDevice(message);

            IEnumerable<RawDataItem> data = null;

            if (response.ResponseStatus == GspiMessageStatus.Success)
            {
                // Raw data is parsed by a static parser on the base message type, so it does not
                // depend on TMessage.
                data = LoopExtensionMessage.ParseRawDataItems(response.GspiMessage);

                if (data == null)
                {
                    throw new GspiMessageStatusException(GspiMessageStatus.ParseError);
                }
            }
            else
            {
                throw new GspiMessageStatusException(response.ResponseStatus);
            }

            return data;
        }
    }
}
