using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace GspiLibrary
{
    /// <summary>
    /// This class is used to abstract a single Serial GSPI device.
    /// </summary>
    public class SerialGSPI : GspiBase, IGSPI, IDisposable
    {
        /// <summary>
        /// Flag for an object that has been disposed
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// SerialPort object that will physically communicate with a Serial GSPI device.
        /// </summary>
        private SerialPort port;

        /// <summary>
        /// Stream object
        /// </summary>
        private Stream portBaseStream;

        /// <summary>
        /// The syncObject is used to lock out connection thread access to port and data members while 
        /// sending and receiving data.
        /// </summary>
        private Object syncObject = new Object();

        /// <summary>
        /// Initializes a new instance of the <see cref="SerialGSPI"/> class.
        /// </summary>
        /// <param name="comPort">The com port identifier.</param>
        /// <param name="baudRate"></param>
        /// <param name="parity"></param>
        /// <param name="dataBits"></param>
        /// <param name="stopBits"></param>
        /// <param name="handshake"></param>
        /// <param name="readTimeout"></param>
        public SerialGSPI(string comPort, int baudRate, Parity parity, int dataBits, StopBits stopBits, Handshake handshake, int readTimeout)
        {
            // Assign the serial port properties
            port = new SerialPort(comPort);
            port.BaudRate = baudRate;
            port.Parity = parity;
            port.DataBits = dataBits;
            port.StopBits = stopBits;
            port.Handshake = handshake;

            // Assign any other property attributes
            GspiBase.ReadTimeout = readTimeout;
        }

        #region Public Methods

        /// <summary>
        /// Gets the name of the port used to communicate with the device
        /// </summary>
        public string AddressDescription
        {
            get { return port.PortName; }
        }

        /// <summary>
        /// Attempts to connect to the Serial GSPI device.
        /// </summary>
        /// <returns>ConnectionStatus.Success or a coresponding ConnectionStatus failure code</returns>
        public ConnectionStatus Connect()
        {
            lock (syncObject)
            {
                try
                {
                    port.Open();
                    // The base stream is cached so Disconnect can still close it after the port
                    // stops reporting IsOpen.
                    portBaseStream = port.BaseStream;
                }
                catch (InvalidOperationException)
                {
                    // SerialPort.Open throws InvalidOperationException when this port object is
                    // already open.
                    return ConnectionStatus.PortAlreadyOpen;
                }
                catch (UnauthorizedAccessException)
                {
                    // UnauthorizedAccessException means access was denied, such as another handle
                    // holding the port.
                    return ConnectionStatus.PortInUse;
                }
                catch (IOException)
                {
                    // IOException means the named port could not be opened, for example because it
                    // is absent.
                    return ConnectionStatus.PortNoLongerExists;
                }
                
                // Raised only after a successful open, while the lock is still held.
                OnConnected(new EventArgs());
                return ConnectionStatus.Success;
            }
        }

        /// <summary>
        /// Disconnects the GSPI device
        /// </summary>
        public void Disconnect()
        {
            lock (syncObject)
            {
                if (port != null)
                {
                    if (port.IsOpen)
                    {
                        try
                        {
                            port.Close();
                        }
                        catch (UnauthorizedAccessException ux)
                        {
                            GspiDebug.WriteException("Disconnect - IsOpen access", ux.Message);
                        }
                        catch (ObjectDisposedException ox)
                        {
                            GspiDebug.WriteException("Disconnect - IsOpen disposed", ox.Message);
                        }
                    }
                    else{
                        try
                        {
                            if(portBaseStream != null){
                                portBaseStream.Close();
                            }
                        }
                        catch (UnauthorizedAccessException ux)
                        {
                            GspiDebug.WriteException("Disconnect - else path access", ux.Message);
                        }
                        catch (ObjectDisposedException ox)
                        {
                            GspiDebug.WriteException("Disconnect - else path disposed", ox.Message);
                        }
                    }
                }

                // Always raised, even when the port was null or already closed.
                OnDisconnected(new EventArgs());
            }
        }

        /// <summary>
        /// Interrogates the device by sending it a message and then waiting
        /// for a response.  The wait is limited by the configured read timeout
        /// in the event the device is not attached or working appropriately.
        /// </summary>
        /// <param name="message">The message to send the device</param>
        /// <returns>
        /// The GSPi device response
        /// </returns>
        public GspiResponse InterrogateDevice(GspiMessage message)
        {
            lock (syncObject)
            {
                // We are constructing a byte array to send over the serial port.
                byte[] sendMessageBytes = message.ToBytes();

                // A closed port is reported as a status rather than an exception, and listeners
                // are told the link is down.
                if (port == null || !port.IsOpen)
                {
                    OnDisconnected(new EventArgs());
                    return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.PortNotOpen };
                }

                try
                {
                    WriteData(sendMessageBytes);
                    GspiDebug.WriteDebugMessageSent(message);
                }
                catch (IOException)
                {
                    // Disconnect takes syncObject again on this thread. Monitor locks are
                    // reentrant, so this does not deadlock.
                    Disconnect();
                    return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.WriteIOError };
                }
                catch (TimeoutException)
                {
                    // A timeout keeps the port open, so the caller may retry. Only IO errors
                    // disconnect.
                    return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.Timeout };
                }

                try
                {
                    return GspiBase.ReadResponse(port.BaseStream);
                }
                catch (TimeoutException)
                {
                    return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.Timeout };
                }
                catch (IOException)
                {
                    Disconnect();
                    return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.ReadIOError };
                }
            }
        }

        /// <summary>
        /// Writes data to a physical or virtual port.
        /// </summary>
        /// <param name="buffer">The buffer to write.</param>
        public void WriteData(byte[] buffer)
        {
            if (port.IsOpen && port.BaseStream.CanWrite)
            {
                // Stale bytes left from an earlier exchange are drained before writing so they are
                // not read back as the reply to this message. The 50 ms timeout is what ends the
                // drain: when nothing arrives, Read throws TimeoutException.
                byte[] dumpBuffer = new byte[255];
                port.ReadTimeout = 50;

                try{
                    int dumpCount;
                    while ((dumpCount = port.Read(dumpBuffer, 0, 255)) != 0)
                    {
                        StringBuilder builder = new StringBuilder();
                        for (int index = 0; index < dumpCount; index++)
                        {
                            builder.AppendFormat("{0:X2}", dumpBuffer[index]);
                        }

                        // Dumped bytes are logged as uppercase hex with no separators. For
                        // example, 0x01 and 0xAB become "01AB".
                        GspiLibrary.GspiDebug.WriteDebugGeneral(string.Format(CultureInfo.InvariantCulture, "Serial: Data exists in buffer before write: {0:X}", builder));
                    }

                }
                catch(TimeoutException){
                    // No data exists in the buffer
                }

                port.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Reads data from a physical or virtual port.
        /// </summary>
        /// <returns>A byte array containing the data read</returns>
        public byte[] ReadData()
        {
            if (port.IsOpen && port.BaseStream.CanRead)
            {
                // Restores the configured timeout, because WriteData leaves the port at 50 ms.
                port.ReadTimeout = GspiBase.ReadTimeout;

                List<byte> messageResponse = new List<Byte>();

                int bytesRead = 1;
                // A reply has no length here. Reading stops only when no byte arrives within
                // ReadTimeout, so every call waits at least that long after the last byte.
                while (bytesRead > 0)
                {
                    try
                    {
                        // Rechecked for every byte so that a port closed mid-read ends the loop
                        // and returns what was gathered so far.
                        if (!port.IsOpen || !port.BaseStream.CanRead)
                        {
                            break;
                        }

                        byte[] responseByte = new byte[1];
                        bytesRead = port.BaseStream.Read(responseByte, 0, 1);

                        messageResponse.AddRange(responseByte);
                    }
                    catch (TimeoutException ex)
                    {
                        GspiDebug.WriteException("Timeout Reading Serial Data", ex);
                        break;
                    }
                }

                // Empty when the timeout hits before any byte arrives. The method returns null
                // instead only when the port is closed or unreadable on entry.
                return messageResponse.ToArray();
            }

            return null;
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Used to dispose of all of the resources that are currently allocated to this
        /// object
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the specified disposing.
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> [disposing].</param>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (port != null)
                        port.Dispose();
                }

                // After disposal, Disconnect skips the port and InterrogateDevice reports
                // PortNotOpen.
                port = null;

                disposed = true;
            }
        }

        #endregion
    }
}
