using TypeExtensions;

namespace GspiLibrary
{
    /// <summary>
    /// Provides support for SLD4 via loop communication.
    /// </summary>
    public class SLD4ExtensionMessage : LoopExtensionMessage
    {
        /// <summary>
        /// The unique extension Id used to specify a SLD4 specific message.
        /// </summary>
        public const byte ExtensionTypeId = 102;

        /// <summary>
        /// Creates a new <see cref="SLD4ExtensionMessage"/>.
        /// </summary>
        public SLD4ExtensionMessage()
        {
        }

        /// <summary>
        /// Creates a new <see cref="SLD4VehicleItem"/> for the parsing routine.
        /// </summary>
        /// <returns>A <see cref="SLD4VehicleItem"/>.</returns>
        protected override VehicleItem CreateNewVehicleItem()
        {
            // Overriding the factory makes the base parser fill SLD4 vehicles, which the item
            // handlers below need for their casts.
            return new SLD4VehicleItem();
        }

        /// <summary>
        /// Parses the <see cref="VehicleItem"/> for item information.
        /// </summary>
        /// <param name="vehicle">The vehicle being updated.</param>
        /// <param name="itemId">The item ID to parse.</param>
        /// <param name="itemSize">The item data size.</param>
        /// <param name="messagePayload">The message payload with information to extract.</param>
        /// <param name="startIndex">The index of the message payload to begin parsing.</param>
        protected override void ParseVehicleDataItem(VehicleItem vehicle, byte itemId, byte itemSize, byte[] messagePayload, int startIndex)
        {
            // Base ids are handled first; an id that falls in both enums is applied by both
            // switches.
            base.ParseVehicleDataItem(vehicle,  itemId, itemSize, messagePayload, startIndex);
            //begin parsing for SLD4 specific items
            switch ((SLD4VehicleItemId)itemId)
            {
                case SLD4VehicleItemId.DataPeakDev:
                    // The cast is checked because the base factory may still be used; plain
                    // vehicles silently skip SLD4 items.
                    var sldVehicle = vehicle as SLD4VehicleItem;
                    if (sldVehicle != null)
                    {
                        sldVehicle.DataPeakDeviation = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    }
                    break;
                case SLD4VehicleItemId.DataBuffStart:
                    var sldVehicleBuff = vehicle as SLD4VehicleItem;
                    if (sldVehicleBuff != null)
                    {
                        sldVehicleBuff.DataBufferStartTimer = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    }
                    break;
                case SLD4VehicleItemId.DataBuffSample:
                    var sldVehicleSample = vehicle as SLD4VehicleItem;
                    if (sldVehicleSample != null)
                    {
                        sldVehicleSample.DataBufferSamplePeriod = messagePayload[startIndex];
                    }
                    break;
                case SLD4VehicleItemId.DataThreshold:
                    var sldVehicleThreshHold = vehicle as SLD4VehicleItem;
                    if (sldVehicleThreshHold != null)
                    {
                        sldVehicleThreshHold.DataThreshold = BigEndianBitConverter.ToUInt32(messagePayload, startIndex);
                    }
                    break;
                // This is the only item whose length comes from the item size byte; every byte of
                // it is appended to the existing buffer.
                case SLD4VehicleItemId.DataBuffer:
                    //use item size..just copy the data directly
                    var sldVehicleBuffer = vehicle as SLD4VehicleItem;
                    if (sldVehicleBuffer != null)
                    {
                        for (int i = startIndex; i < (itemSize + startIndex); i++)
                        {
                            sldVehicleBuffer.DataBuffer.Add(messagePayload[i]);
                        }
                    }
                    break;
            }
        }
    }
}
