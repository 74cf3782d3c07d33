namespace GspiLibrary
{
    /// <summary>
    /// Defines loop IDs for use with the vehicle detector extension.
    /// </summary>
    public enum LoopId
    {
        /// <summary>
        /// No loop chosen yet
        /// </summary>
        NotSet = 0,

        /// <summary>
        /// Loop 1
        /// </summary>
        Loop1 = 1,

        /// <summary>
        /// Loop 2
        /// </summary>
        Loop2 = 2,

        /// <summary>
        /// Loop 3
        /// </summary>
        Loop3 = 3,

        /// <summary>
        /// Loop 4
        /// </summary>
        Loop4 = 4,

        /// <summary>
        /// Lane 1
        /// </summary>
        Lane1 = 5,

        /// <summary>
        /// Lane 2
        /// </summary>
        Lane2 = 6,

        /// <summary>
        /// Overflow
        /// </summary>
        Overflow = 0xFF
    }
}
