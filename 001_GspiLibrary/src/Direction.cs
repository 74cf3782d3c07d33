namespace GspiLibrary
{
    /// <summary>
    /// An enumeration for direction of travel
    /// </summary>
    public enum Direction
    {
        /// <summary>
        /// Direction of travel is undetermined
        /// </summary>
        Undetermined = 0,

        /// <summary>
        /// Direction of travel is normal
        /// </summary>
        Normal = 1,

        /// <summary>
        /// Direction of travel is reverse
        /// </summary>
        Reverse = 2
    }
}
