namespace GspiLibrary
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Represents a collection of <see cref="PortInformation"/> items.
    /// </summary>
    public class PortInformationCollection : ICloneable
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PortInformationCollection"/> class.
        /// </summary>
        /// <param name="portInformation">A collection of <see cref="PortInformation"/></param>
        public PortInformationCollection(IEnumerable<PortInformation> portInformation)
        {
            // The sequence is stored without copying, so a lazy query is evaluated again each time
            // Ports is enumerated.
            Ports = portInformation;
        }

        /// <summary>
        /// Gets or sets the collection of ports in the form of <see cref="PortInformation"/> items.
        /// </summary>
        /// <value>The collection of ports.</value>
        public IEnumerable<PortInformation> Ports { get; set; }

        /// <summary>
        /// Gets or sets the events collected from hardware. Will be null if no events were collected.
        /// </summary>
        /// <value>The collection of events.</value>
        public IEnumerable<PortEvent> Events { get; set; }

        /// <summary>
        /// Create a copy of the current object instance with new port items.
        /// </summary>
        /// <returns>A clone of <see cref="PortInformationCollection"/></returns>
        public object Clone()
        {
            List<PortInformation> list = new List<PortInformation>();

            foreach (var port in Ports)
            {
                // Each bit is copied with its availability, direction, event setting and state.
                var copy = new PortInformation(port.PortId, 0, 0, 0);
                copy.Bits.Clear();
                foreach (var bit in port.Bits)
                {
                    copy.Bits.Add(new PortBit(bit.Index, bit.InputAvailable, bit.OutputAvailable, bit.EventsCollected, bit.Direction) { Active = bit.Active });
                }

                list.Add(copy);
            }

            return new PortInformationCollection(list) { Events = Events };
        }
    }
}
