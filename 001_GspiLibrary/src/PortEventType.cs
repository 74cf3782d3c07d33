namespace GspiLibrary
{
    /// <summary>
    /// An enumeration representing port bit events
    /// </summary>
    public enum PortEventType
    {
        /// <summary>
        /// State changed from on to off
        /// </summary>
        BitOff = 0,

        /// <summary>
        /// State changed from off to on
        /// </summary>
        BitOn = 1,

        /// <summary>
        /// Time missmatch in event log.
        /// Remainder of event list since beginning or previous rollover time.
        /// </summary>
        Rollover = 2,

        /// <summary>
        /// The event log has overflown
        /// </summary>
        Overflow = 3,

        /// <summary>
        /// The event log was reset
        /// </summary>
        EventLogReset = 4,

        /// <summary>
        /// An event was received while the bit is active
        /// </summary>
        EventReceived = 5,

        /// <summary>
        /// An event was received while the bit is inactive
        /// </summary>
        EventReceivedInactive = 6
    }
}
