namespace GspiLibrary
{
    using System.Collections.ObjectModel;
    using System.Globalization;

    /// <summary>
    /// Represents the peripheral type data of a card
    /// </summary>
    public class PeripheralTypeDataItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PeripheralTypeDataItem"/> class.
        /// </summary>
        public PeripheralTypeDataItem()
        {
            this.ExtensionTypeCodes = new Collection<byte>();
        }

        /// <summary>
        /// Gets or sets the protocol compatibility number.
        /// </summary>
        public byte ProtocolCompatibilityNumber { get; set; }

        /// <summary>
        /// Gets or sets the firmware number.
        /// </summary>
        public string FirmwareNumber { get; set; }

        /// <summary>
        /// Gets or sets the firmware part number.
        /// </summary>
        public string FirmwarePartNumber { get; set; }

        /// <summary>
        /// Gets or sets the hardware part number.
        /// </summary>
        public string HardwarePartNumber { get; set; }

        /// <summary>
        /// Gets the firmware version based on the firmware number.
        /// </summary>
        public string FirmwareVersion
        {
            get
            {
                // FirmwareNumber is used as it is, so a null number gives an empty first part, for
                // example ".1.2.3.4".
                return string.Format(
                    "{0}.{1}.{2}.{3}.{4}",
                    this.FirmwareNumber,
                    this.MajorReleaseNumber.ToString("D", CultureInfo.InvariantCulture),
                    this.MinorReleaseNumber.ToString("D", CultureInfo.InvariantCulture),
                    this.FeatureNumber.ToString("D", CultureInfo.InvariantCulture),
                    this.BuildNumber.ToString("D", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Gets the firmware version based on the firmware part number.
        /// </summary>
        public string FirmwareFullVersion
        {
            get
            {
                return string.Format(
                    "{0}-{1}.{2}.{3}.{4}",
                    this.FirmwarePartNumber,
                    this.MajorReleaseNumber.ToString("D", CultureInfo.InvariantCulture),
                    this.MinorReleaseNumber.ToString("D", CultureInfo.InvariantCulture),
                    this.FeatureNumber.ToString("D", CultureInfo.InvariantCulture),
                    this.BuildNumber.ToString("D", CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Gets or sets the major release number.
        /// </summary>
        public byte MajorReleaseNumber { get; set; }

        /// <summary>
        /// Gets or sets the minor release number.
        /// </summary>
        public byte MinorReleaseNumber { get; set; }

        /// <summary>
        /// Gets or sets the feature number.
        /// </summary>
        public byte FeatureNumber { get; set; }

        /// <summary>
        /// Gets or sets the build number.
        /// </summary>
        public byte BuildNumber { get; set; }

        /// <summary>
        /// Gets or sets the hardware ID.
        /// </summary>
        public uint HardwareId { get; set; }

        /// <summary>
        /// Gets the extension type codes.
        /// </summary>
        public Collection<byte> ExtensionTypeCodes { get; private set; }
    }
}
