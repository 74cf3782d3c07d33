namespace GspiLibrary
{
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Linq;
    using TypeExtensions;

    /// <summary>
    /// Represents information about an I/O port on a card.
    /// </summary>
    /// <remarks>
    /// <para>
    /// I/O card ports can handle multiple bit states represented here as <see cref="PortBit"/>.
    /// Each bit state can either receive or transmit depending on 
    /// its mode. Setting up port states therefore is quite complicated and care
    /// needs to be taken when the ports are configured.
    /// </para>
    /// <para>
    /// Rules for configuration can be looked up in the hardware manual of the top level card e.g. fphio, rdsm etc.
    /// Below are some things <b>not</b> to do:
    /// <list type="bullet">
    /// <item>Set output and event reporting at same time.</item>
    /// <item>Set input without any events specified for odd bits.</item>
    /// <item>Try to set input on even bit when odd bit is required for output.</item>
    /// <item>Try and set aux output on click port.</item>
    /// </list>
    /// </para>
    /// </remarks>
    public class PortInformation
    {
        /// <summary>
        /// The current mask for the port
        /// </summary>
        private BitArray currentState;

        /// <summary>
        /// Initializes a new instance of the <see cref="PortInformation"/> class.
        /// </summary>
        /// <param name="portId">The port ID.</param>
        /// <param name="inputBitmap">The input bitmap.</param>
        /// <param name="outputBitmap">The output bitmap.</param>
        /// <param name="currentDirection">The current direction.</param>
        public PortInformation(byte portId, byte inputBitmap, byte outputBitmap, byte currentDirection)
        {
            // Every byte expands to exactly eight bits, least significant bit first, so Bits
            // always holds eight entries, index 0 to 7.
            PortId = portId;
            BitArray inputBits = new BitArray(new byte[] { inputBitmap });
            BitArray outputBits = new BitArray(new byte[] { outputBitmap });
            BitArray directionBits = new BitArray(new byte[] { currentDirection });

            Bits = new Collection<PortBit>();

            for (int i = 0; i < inputBits.Length; i++)
            {
                PortDirection direction;

                // Direction wins over availability: a bit set in currentDirection is Output even
                // if it can also be an input. For example, input 0x0F with direction 0x03 makes
                // bits 0 and 1 Output, bits 2 and 3 Input, and bits 4 to 7 NotAvailable.
                if (directionBits[i])
                {
                    direction = PortDirection.Output;
                }
                else if (inputBits[i])
                {
                    direction = PortDirection.Input;
                }
                else
                {
                    direction = PortDirection.NotAvailable;
                }

                // Events start as off. Active is left null, which means the state is unknown until
                // one is read or set.
                Bits.Add(new PortBit(i, inputBits[i], outputBits[i], false, direction));
            }
        }

        /// <summary>
        /// Gets the port ID.
        /// </summary>
        /// <value>The port ID.</value>
        public byte PortId { get; private set; }

        /// <summary>
        /// Gets or sets the current state of the port.
        /// <para>
        /// Passing a null value to this property will set all bits to null state.
        /// </para>
        /// </summary>
        /// <value>The current state.</value>
        public byte? CurrentState
        {
            get
            {
                // When no bit has a known state, the whole port state is reported as null and not
                // as zero.
                if (Bits.All(p => p.Active == null))
                {
                    return null;
                }

                // Bits whose state is unknown count as 0 when the byte is built. Bit 0 is the
                // least significant bit, so Active on bits 0 and 2 gives 5.
                return new BitArray(Bits.Select(p => p.Active ?? false).ToArray()).ToByteArray()[0];
            }

            set
            {
                // The converted bits are kept in a field so the loop below can index into them.
                this.currentState = value.HasValue ? new BitArray(new byte[] { value.Value }) : null;

                for (int i = 0; i < Bits.Count; i++)
                {
                    PortBit bit = Bits[i];
                    // A null value sets every bit back to unknown, not to off.
                    bit.Active = value.HasValue ? this.currentState[i] : (bool?)null;
                }
            }
        }

        /// <summary>
        /// Gets the bits available to the port in the form of a collection of <see cref="PortBit"/>.
        /// </summary>
        /// <value>
        /// The bits.
        /// </value>
        public Collection<PortBit> Bits { get; private set; }

        /// <summary>
        /// Gets the event bitmap in the form of a byte. For example, a value of 170 would mean that
        /// event reporting is set for bits 1,3,5,7
        /// </summary>
        /// <value>
        /// The event bitmap.
        /// </value>
        public byte EventBitmap
        {
            get
            {
                // Bit i of the result comes from Bits[i], so this depends on Bits holding exactly
                // eight entries in index order.
                bool[] bits = this.Bits.Select(p => p.EventsCollected).ToArray();
                return new BitArray(bits).ToByteArray()[0];
            }
        }

        /// <summary>
        /// Gets the direction bitmap in the form of a byte. For example, a value of 240 would mean that bits
        /// 4-7 are set for output mode.
        /// </summary>
        /// <value>
        /// The direction bitmap.
        /// </value>
        public byte DirectionBitmap
        {
            get
            {
                // Only Output counts as set, so Input and NotAvailable both give 0 here.
                bool[] bits = this.Bits.Select(p => p.Direction == PortDirection.Output ? true : false).ToArray();
                return new BitArray(bits).ToByteArray()[0];
            }
        }

        /// <summary>
        /// Gets the required inputs as byte array, for example, a value of 170 would mean that
        /// bits 1,3,5,7 are set for input.
        /// </summary>
        /// <value>
        /// The required inputs.
        /// </value>
        public byte RequiredInputs
        {
            get
            {
                // RequiredInputs reflects the current direction of each bit, not the input
                // availability passed to the constructor. A bit now set to Output reads 0 here
                // even if it can also be an input.
                var directions = this.Bits.Select(p => p.Direction);
                bool[] bits = directions.Select(d => d == PortDirection.Input ? true : false).ToArray();
                return new BitArray(bits).ToByteArray()[0];
            }
        }

        /// <summary>
        /// Gets the required outputs as byte array, for example, a value of 170 would mean that
        /// bits 1,3,5,7 are set for output.
        /// </summary>
        /// <value>
        /// The required outputs.
        /// </value>
        public byte RequiredOutputs
        {
            get
            {
                var directions = this.Bits.Select(p => p.Direction);
                bool[] bits = directions.Select(d => d == PortDirection.Output ? true : false).ToArray();
                return new BitArray(bits).ToByteArray()[0];
            }
        }
    }
}
