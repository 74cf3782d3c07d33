/*
 * Maps each vehicle data item to a fixed integer code, covering speed in three units, size,
 * occupancy, gap, class and travel time.
 */
namespace GspiLibrary
{
    /// <summary>
    /// Gspi item identifiers for vehicle data
    /// </summary>
    public enum VehicleItemId {
        /// <summary>
        /// Zero is reserved for an item that is not used.
        /// </summary>
        NotUsed             = 0,
        Direction           = 1,
        PrecedingGap        = 2,
        PrimaryOccupancy    = 3,
        SecondaryOccupancy  = 4,
        SpeedMps            = 5,
        SpeedKph            = 6,
        SpeedMph            = 7,
        Length              = 8,
        Width               = 9,
        Height              = 10,
        Class               = 11,
        TravelTime          = 12,
        OverflowCount       = 13
    }
}
