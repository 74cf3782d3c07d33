/*
 * Reads framed GSPI messages from a stream and turns them into GspiResponse results, and raises
 * Connected and Disconnected events. ReadResponse calls ReadFrame, which skips bytes until the
 * 0x55 start byte, then reads the length byte, the body and two CRC bytes into a 259-byte buffer;
 * ProcessFrame splits that body into address, extension, message type and payload and checks the
 * CRC. The static ReadTimeout is copied onto the stream before each frame, so one setting applies
 * to every derived class. Event handlers run on the SyncObject's dispatcher thread whenever
 * SyncObject is set.
 */
using System;
using System.IO;
using System.Windows.Threading;
using GspiLibrary;
using System.Linq;
using System.Globalization;
namespace GspiLibrary
{
    /// <summary>
    /// GspiBase is abstract class refers to the base calss for Gspi communication
    /// </summary>
    public abstract class GspiBase
    {
        #region Constructor
        protected GspiBase() { }


        #endregion

        #region Variables Defination
        /// <summary>
        /// Two bytes are enough for both uses of the scratch buffer: single-byte reads of the start
        /// and length bytes, and the two CRC bytes.
        /// </summary>
        private const int BufferSize = 2;
        /// <summary>
        /// The length byte is at most 255, so the largest frame is 1 start + 1 length + 255 body +
        /// 2 CRC = 259 bytes.
        /// </summary>
        private const int FrameBufferSize = 259;
        #endregion

        #region Event Defination


        /// <summary>
        /// Raised through OnConnected and OnDisconnected, which move the call to the SyncObject's
        /// dispatcher thread when needed.
        /// </summary>
        public event EventHandler Connected;
        public event EventHandler Disconnected;


        #endregion

        #region Side Effect Free Properties
        /// <summary>
        /// Read time out for Read operation in milliseconds
        /// </summary>
        public static int ReadTimeout { get; set; }
        //Allow datacontext for threading
        public DispatcherObject SyncObject { get; set; }

        #endregion

        #region Side Effect Methods
        /// <summary>
        /// A stream that cannot be read gives a StreamCannotBeRead status, but timeouts and
        /// EndOfStreamException thrown inside ReadFrame are not caught here and reach the caller.
        /// </summary>
        protected static GspiResponse ReadResponse(Stream stream)
        {

            if (stream.CanRead)
            {


                    var frameBuffer = ReadFrame(stream);


                return ProcessFrame(frameBuffer);

            }
            return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.StreamCannotBeRead };

        }

        /// <summary>
        /// Frame format: 0x55, then a length byte N, then N body bytes (address, extension, type
        /// and payload), then 2 CRC bytes. Read blocks until the start byte arrives or the stream
        /// times out; a stream that ends before the frame does throws EndOfStreamException.
        /// </summary>
        protected static byte[] ReadFrame(Stream stream)
        {

            if (stream.CanRead)
            {

                        var tempBuffer = new byte[BufferSize];
                        byte[] payloadBuffer = null;
                        var frameBuffer = new byte[FrameBufferSize];
                        var idx = 0;
                        var bodyLength = 0;
                        // Setting ReadTimeout throws InvalidOperationException on a stream that
                        // does not support timeouts.
                        stream.ReadTimeout = ReadTimeout;


                        const byte gspiStartByte = 0x55;
                        do
                        {
                            // tempBuffer starts as zeros, so nothing is logged before the first
                            // read; after that each byte that is not 0x55 is logged as it is
                            // skipped, except 0x00.
                            if (tempBuffer[0] != 0)
                            {
                                GspiDebug.WriteDebugUnhandledReceive("Byte not handled: " + String.Format(CultureInfo.InvariantCulture, "{0:X}", tempBuffer[0]));
                            }
                            // A read of no bytes means the stream has ended.
                            if (stream.Read(tempBuffer, 0, 1) == 0)
                            {
                                throw new EndOfStreamException();
                            }
                        } while (tempBuffer[0] != gspiStartByte);
                        // Once the start byte is found, it is stored at index 0 and the length
                        // byte at index 1, the positions ProcessFrame reads them from.
                        frameBuffer[idx++] = tempBuffer[0];

                        if (stream.Read(tempBuffer, 0, 1) == 0)
                        {
                            throw new EndOfStreamException();
                        }
                        bodyLength = frameBuffer[idx++] = tempBuffer[0];

                        // A length byte of 0 gives an empty body; the frame is still read and
                        // ProcessFrame then rejects it as BadFormat.
                        payloadBuffer = new byte[bodyLength];
                        int totalRead = 0;
                        int currentRead = 0;
                        int remaining = bodyLength;

                        // Stream.Read may return fewer bytes than asked for, so the loop keeps
                        // reading at the current offset until the whole body is in.
                        while (totalRead < bodyLength)
                        {
                            currentRead = stream.Read(payloadBuffer, totalRead, remaining);
                            if (currentRead == 0)
                            {
                                throw new EndOfStreamException();
                            }
                            totalRead += currentRead;
                            if (totalRead < bodyLength)
                            {
                                remaining -= currentRead;
                            }
                        }

                        Array.Copy(payloadBuffer, 0, frameBuffer, idx, bodyLength);
                        idx += bodyLength;

                        // The same partial-read loop is reused for the two CRC bytes.
                        totalRead = 0; currentRead = 0; remaining = BufferSize;
                        while (totalRead < BufferSize)
                        {
                            currentRead = stream.Read(tempBuffer, totalRead, remaining);
                            if (currentRead == 0)
                            {
                                throw new EndOfStreamException();
                            }
                            totalRead += currentRead;
                            if (totalRead < BufferSize)
                            {
                                remaining -= currentRead;
                            }
                        }
                        Array.Copy(tempBuffer, 0, frameBuffer, idx, BufferSize);

                        // The buffer is always 259 bytes long, with zeros after the CRC; callers
                        // must use the length byte at index 1, not the array length.
                        return frameBuffer;
                
            }
            // Only reached when the stream cannot be read; ReadResponse checks CanRead first and
            // returns a status instead.
            return new byte[0];

        }

        /// <summary>
        /// Indexes follow ReadFrame's layout: the length byte at 1, then address, extension and
        /// type at 2 to 4, the payload, and the two CRC bytes straight after the payload.
        /// </summary>
        private static GspiResponse ProcessFrame(byte[] frameBuffer)
        {
            var frameIndex = 1;
            var bodyLength = frameBuffer[frameIndex++];

            // The body must hold at least the address, extension and message type bytes.
            if (bodyLength < 3)
            {
                return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.BadFormat };
            }
            else
            {
                // Example: a length byte of 5 gives 2 payload bytes at indices 5 and 6, and the
                // CRC bytes at 7 and 8.
                var payloadLength = bodyLength - 3;
                var epm = new GspiMessage
                {
                    Address = frameBuffer[frameIndex++],
                    Extension = frameBuffer[frameIndex++],
                    MessageType = frameBuffer[frameIndex++]
                };



                //extract the message content from message buffer
                for (var i = frameIndex; frameIndex < i + payloadLength; frameIndex++)
                {
                    epm.Payload.Add(frameBuffer[frameIndex]);
                }

                // Both CRC bytes go to CheckCrc on the built message; only a passing check returns
                // the message, otherwise the message is dropped and CrcFailed is returned.
                if (epm.CheckCrc(frameBuffer[frameIndex++], frameBuffer[frameIndex]))
                {
                    GspiDebug.WriteDebugMessageReceived(epm);
                    return new GspiResponse { GspiMessage = epm, ResponseStatus = GspiMessageStatus.Success };
                }
                
                return new GspiResponse { GspiMessage = null, ResponseStatus = GspiMessageStatus.CrcFailed };
            }
    
        }
        #endregion

        #region Event Methods
        /// <summary>
        /// Matches the signature of OnConnected and OnDisconnected so the dispatcher can call them
        /// again with the same EventArgs.
        /// </summary>
        delegate void OnEventDelegate(EventArgs e);
        /// <summary>
        /// With no SyncObject, or when called on its thread, handlers run at once; otherwise the
        /// method calls itself again on the dispatcher thread, where CheckAccess passes.
        /// </summary>
        protected void OnConnected(EventArgs e)
        {
            if (Connected != null)
            {
                if ((SyncObject == null) || SyncObject.CheckAccess())
                {
                    Connected(this, e);
                }
                else
                {
                    // Dispatcher.Invoke is synchronous, so the calling thread waits until every
                    // handler has finished.
                    SyncObject.Dispatcher.Invoke(new OnEventDelegate(OnConnected), new object[] { e });
                }
            }
        }

        protected void OnDisconnected(EventArgs e)
        {
            if (Disconnected != null)
            {
                if ((SyncObject == null) || SyncObject.CheckAccess())
                {
                    Disconnected(this, e);
                }
                else
                {
                    SyncObject.Dispatcher.Invoke(new OnEventDelegate(OnDisconnected), new object[] { e });
                }
            }
        }
        #endregion

    }
}
