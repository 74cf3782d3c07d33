namespace GspiLibrary
{
    /// <summary>
    /// An enumeration for connection errors when trying to connect to GSPI interface
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// Connection was successful
        /// </summary>
        Success = 0,

        /// <summary>
        /// No connection established
        /// </summary>
        NoConnectionEstablished = 1,

        /// <summary>
        /// The serial port is already open
        /// </summary>
        PortAlreadyOpen = 2,

        /// <summary>
        /// The port is in use by another application
        /// </summary>
        PortInUse = 3,

        /// <summary>
        /// The port no longer exists
        /// </summary>
        PortNoLongerExists = 4,

        /// <summary>
        /// There was a socket error
        /// </summary>
        SocketError = 5,

        /// <summary>
        /// An unknown exception occured.
        /// </summary>
        UnknownException = 6
    }
}
