namespace GspiLibrary
{
    /// <summary>
    /// These are special codes for sld4 vehicle items.
    /// </summary>
    public enum SLD4VehicleItemId
    {
        /// <summary>
        /// Contains the peak deviation value
        /// </summary>
        DataPeakDev = 0x81,

        /// <summary>
        /// Contains the start value of the data buffer
        /// </summary>
        DataBuffStart = 0x82,

        /// <summary>
        /// Contains the sample value of the data buffer
        /// </summary>
        DataBuffSample = 0x83,

        /// <summary>
        /// Contains the contains the data buffer
        /// </summary>
        DataBuffer = 0x84,

        /// <summary>
        /// Contains the threshold
        /// </summary>
        DataThreshold = 0x85
    }
}
