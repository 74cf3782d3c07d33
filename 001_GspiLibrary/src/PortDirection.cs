namespace GspiLibrary
{
    /// <summary>
    /// An enumeration used to specify the direction of an I/O port
    /// </summary>
    public enum PortDirection
    {
        /// <summary>
        /// Bit is configured as an input
        /// </summary>
        Input = 0,

        /// <summary>
        /// Bit is configured as an output
        /// </summary>
        Output = 1,

        /// <summary>
        /// This direction is not available on this hardware
        /// </summary>
        NotAvailable = 2
    }
}
