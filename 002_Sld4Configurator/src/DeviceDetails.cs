namespace Sld4Configurator
{
    /// <summary>
    /// Identity of the connected card and the ids of the schema items read on its behalf.
    /// </summary>
    public class DeviceDetails
    {
        public string PartNumber { get; set; }

        public string HardwarePartNumber { get; set; }

        public string FirmwareFullVersion { get; set; }

        public string Description { get; set; }

        public byte LifetimeExtensionId { get; set; }

        public ushort LifetimeItemId { get; set; }

        public byte UptimeExtensionId { get; set; }

        public ushort UptimeItemId { get; set; }

        public byte LinkCardsExtensionId { get; set; }

        public ushort LinkCardsItemId { get; set; }

        public byte EventTimeExtensionId { get; set; }

        public ushort EventTimeItemId { get; set; }
    }
}
