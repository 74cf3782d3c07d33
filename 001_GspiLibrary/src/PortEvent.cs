namespace GspiLibrary
{
    /// <summary>
    /// Represents a port event in returned port state resposne messages.
    /// </summary>
    public class PortEvent
    {
        /// <summary>
        /// Gets or sets the type of the event.
        /// </summary>
        /// <value>The type of the event.</value>
        public PortEventType EventType { get; set; }

        /// <summary>
        /// Gets or sets the port identifier.
        /// </summary>
        /// <value>The port identifier.</value>
        public byte PortId { get; set; }

        /// <summary>
        /// Gets or sets the bit identifier.
        /// </summary>
        /// <value>The bit identifier.</value>
        public ushort BitId { get; set; }

        /// <summary>
        /// Gets or sets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public uint Timestamp { get; set; }
    }
}
