namespace GspiLibrary
{
    using System;

    /// <summary>
    /// Represents a single bit of an I/O port.
    /// </summary>
    public class PortBit
    {
        /// <summary>
        /// The direction of the bit
        /// </summary>
        private PortDirection direction;

        /// <summary>
        /// A value indicating whether events are collected for the bit
        /// </summary>
        private bool eventsCollected;

        /// <summary>
        /// Initializes a new instance of the <see cref="PortBit"/> class.
        /// </summary>
        /// <param name="index">The bit index.</param>
        /// <param name="inputAvailable">True if input mode is available.</param>
        /// <param name="outputAvailable">True if output mode is available.</param>
        /// <param name="eventsCollected">True if events are collected.</param>
        /// <param name="direction">The direction of the bit.</param>
        internal PortBit(int index, bool inputAvailable, bool outputAvailable, bool eventsCollected, PortDirection direction)
        {
            // The fields are set in a fixed order. EventsCollected is set while direction still
            // has its default value of Input, so its output check cannot fail. The Direction
            // setter then checks the events that were passed in and the availability flags.
            Index = index;
            InputAvailable = inputAvailable;
            OutputAvailable = outputAvailable;
            EventsCollected = eventsCollected;
            this.Direction = direction;
        }

        /// <summary>
        /// Gets the bit index.
        /// </summary>
        /// <value>The index.</value>
        public int Index { get; private set; }

        /// <summary>
        /// Gets or sets the state of the bit. Null if the state is unknown.
        /// </summary>
        /// <value>The state.</value>
        public bool? Active { get; set; }

        /// <summary>
        /// Gets a value indicating whether input mode is available.
        /// </summary>
        public bool InputAvailable { get; private set; }

        /// <summary>
        /// Gets a value indicating whether output mode is available.
        /// </summary>
        public bool OutputAvailable { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether events are collected.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If events are requested while the bit is set for output.</exception>
        public bool EventsCollected
        {
            get
            {
                return this.eventsCollected;
            }

            set
            {
                // Events and Output cannot both be on. This check and the one in the Direction
                // setter hold that rule whichever of the two is set first.
                if (this.Direction == PortDirection.Output && value)
                {
                    throw new InvalidOperationException("Events cannot be collected when Output is required.");
                }

                this.eventsCollected = value;
            }
        }

        /// <summary>
        /// Gets or sets the direction of the bit.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">If the direction is not allowed for the bit.</exception>
        public PortDirection Direction
        {
            get
            {
                return this.direction;
            }

            set
            {
                if (EventsCollected && value == PortDirection.Output)
                {
                    throw new InvalidOperationException("Events cannot be collected when Output is required.");
                }

                // NotAvailable is always accepted, even when the bit has no available mode.
                if (!InputAvailable && value == PortDirection.Input)
                {
                    throw new InvalidOperationException("Input mode is not available.");
                }

                if (!OutputAvailable && value == PortDirection.Output)
                {
                    throw new InvalidOperationException("Output mode is not available.");
                }

                this.direction = value;
            }
        }
    }
}
