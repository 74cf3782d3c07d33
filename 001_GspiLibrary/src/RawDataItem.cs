namespace GspiLibrary
{
    /// <summary>
    /// Represents a raw data entry of a detector loop
    /// </summary>
    public class RawDataItem
    {
        /// <summary>
        /// Gets or sets the time.
        /// </summary>
        public ushort Time { get; set; }

        /// <summary>
        /// Gets or sets the frequency.
        /// </summary>
        public uint Frequency { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RawDataItem"/> class.
        /// </summary>
        public RawDataItem()
        {
        }
    }
}
