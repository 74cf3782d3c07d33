namespace GspiLibrary
{
    /// <summary>
    /// These are status item codes for the IO extension of GSPI
    /// </summary>
    public static class IOStatusCodes
    {
        /// <summary>
        /// The event log has been overflowed, and may not contain all events that have been received
        /// </summary>
        public const byte EventLogOverflow = 1;

        /// <summary>
        /// Detector master has detected a fault in their data
        /// In variable vehicle detector systems, the master will attach status code 02 to vehicle events whose data passed
        /// sanity check/consistency in the master, but were later determined to be corrupt.
        /// </summary>
        public const byte DetectorMasterFaultData = 2;
    }
}
