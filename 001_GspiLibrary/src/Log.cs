namespace GspiLibrary
{
    /// <summary>
    /// Defines log types for the detector extension.
    /// </summary>
    public enum Log
    {
        /// <summary>
        /// System log type
        /// </summary>
        System = 0,

        /// <summary>
        /// Loop log type
        /// </summary>
        Loop = 1
    }
}
