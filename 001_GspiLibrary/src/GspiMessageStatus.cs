namespace GspiLibrary
{
    /// <summary>
    /// An enumeration representing the status of a GSPI message
    /// </summary>
    public enum GspiMessageStatus
    {
        /// <summary>
        /// The operation was successful
        /// </summary>
        Success = 0,

        /// <summary>
        /// The operation was not acknowledged
        /// </summary>
        NotAcknowledged = 1,

        /// <summary>
        /// A parse error
        /// </summary>
        ParseError = 2,

        /// <summary>
        /// An invalid response
        /// </summary>
        InvalidResponse = 3,

        /// <summary>
        /// General other errors
        /// </summary>
        OtherErrors = 4,

        /// <summary>
        /// Operation timeout
        /// </summary>
        Timeout = 5,

        /// <summary>
        /// The CRC failed
        /// </summary>
        CrcFailed = 6,

        /// <summary>
        /// Indicates a problem with the format of messages
        /// </summary>
        BadFormat = 7,

        /// <summary>
        /// Indicates there were problems perhaps with a specific format type message.
        /// This may include external extensions.
        /// </summary>
        MessageErrors = 8,

        /// <summary>
        /// A write IO error occured
        /// </summary>
        WriteIOError = 9,

        /// <summary>
        /// A read IO error occurred
        /// </summary>
        ReadIOError = 10,

        /// <summary>
        /// The port is not open
        /// </summary>
        PortNotOpen = 11,

        /// <summary>
        /// The serial stream cannot be read
        /// </summary>
        StreamCannotBeRead = 12,

        /// <summary>
        /// An unknown exception occured.
        /// </summary>
        UnknownException = 13,

        /// <summary>
        /// A problem occured with the serial IO read/write
        /// </summary>
        IOErrors = 14
    }
}
