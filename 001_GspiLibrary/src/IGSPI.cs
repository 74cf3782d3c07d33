namespace GspiLibrary
{
    using System;
    using System.Windows.Threading;

    /// <summary>
    /// Defines properties and methods available to implementors of this interface.
    /// This is how different parts of the class library talk to any source that
    /// is interested in reading/writing data from various sources.
    /// </summary>
    public interface IGSPI
    {
        /// <summary>
        /// An event that tells UI specified by <see cref="SyncObject"/> that the
        /// interface has been connected.
        /// </summary>
        event EventHandler Connected;

        /// <summary>
        /// An event that tells UI specified by <see cref="SyncObject"/> that the
        /// interface has been disconnected.
        /// </summary>
        event EventHandler Disconnected;

        /// <summary>
        /// A threading object that is used for allowing events to be invoked on
        /// UI thread.
        /// </summary>
        DispatcherObject SyncObject { get; set; }

        /// <summary>
        /// Gets a description identifying the communication port.
        /// </summary>
        string AddressDescription { get; }

        /// <summary>
        /// Send data to this object and then wait for reply. Data is always a message
        /// and this method guarantees a response before returning.
        /// </summary>
        /// <param name="message">The request message, must derive from <see cref="GspiMessage"/></param>
        /// <returns><see cref="GspiResponse"/></returns>
        GspiResponse InterrogateDevice(GspiMessage message);

        /// <summary>
        /// Write data to the associated adapter. Data may, or may not have a 
        /// format such as GSPI.
        /// </summary>
        /// <param name="buffer">Data to send.</param>
        void WriteData(byte[] buffer);

        /// <summary>
        /// Read all incoming data from the associated adapter. The 
        /// format of data depends on the context such as GSPI.
        /// </summary>
        /// <returns>An array of data received</returns>
        byte[] ReadData();

        /// <summary>
        /// Connect to the associated adapter.
        /// </summary>
        /// <returns><see cref="ConnectionStatus"/></returns>
        ConnectionStatus Connect();

        /// <summary>
        /// Disconnect from the associated adapter.
        /// </summary>
        void Disconnect();
    }
}
