// Stand-in for the detector card: its link, over TCP on 127.0.0.1 or over a serial device path.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GspiLibrary;

namespace DeviceStandIn
{
    /// <summary>
    /// Stand-in for the detector card: reads requests with the library's own frame reader and writes the
    /// answers of its <see cref="CardState"/>. Anything that does not start with 0x55 is read as a text line.
    /// </summary>
    public class CardStandIn : GspiBase
    {
        private const byte StartByte = 0x55;
        private readonly CardState state;
        private TcpListener listener;
        private Stream link;
        private volatile bool running;

        /// <summary>
        /// Creates the stand-in with the state its schema file describes.
        /// </summary>
        public CardStandIn(string schemaPath)
        {
            this.state = new CardState(schemaPath);
        }

        /// <summary>
        /// Gets the schema file copied beside the program.
        /// </summary>
        public static string DefaultSchemaPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceStandIn.mid"); }
        }

        /// <summary>
        /// Gets the TCP port listened on, once started; port 0 asks for a free one.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Listens on 127.0.0.1 and serves one client at a time.
        /// </summary>
        public void Start(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            this.running = true;
            Run(() =>
            {
                while (this.running)
                {
                    TcpClient client;
                    try
                    {
                        client = this.listener.AcceptTcpClient();
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                        // Stopped.
                        return;
                    }

                    using (client)
                    {
                        this.Serve(client.GetStream(), client.GetStream());
                    }
                }
            });
        }

        /// <summary>
        /// Serves a serial device path, such as one end of a socat pty pair.
        /// </summary>
        public void Start(string devicePath)
        {
            // Separate streams for reading and writing: Mono's FileStream shares one buffer between both.
            var input = new FileStream(devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var output = new FileStream(devicePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            this.running = true;
            Run(() =>
            {
                using (input)
                using (output)
                {
                    this.Serve(input, output);
                }
            });
        }

        /// <summary>
        /// Stops listening and closes the link being served.
        /// </summary>
        public void Stop()
        {
            this.running = false;
            if (this.listener != null)
            {
                this.listener.Stop();
            }

            var current = this.link;
            if (current != null)
            {
                current.Dispose();
            }
        }

        private static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A read timeout while waiting for the next request means nothing was sent yet.
        /// </summary>
        private static bool IsTimeout(Exception e)
        {
            var socketError = e.InnerException as SocketException;
            return e is TimeoutException || (socketError != null
                && (socketError.SocketErrorCode == SocketError.TimedOut || socketError.SocketErrorCode == SocketError.WouldBlock));
        }

        private void Serve(Stream stream, Stream output)
        {
            this.link = stream;
            var input = new LinkStream(stream);
            while (this.running)
            {
                try
                {
                    var first = stream.ReadByte();
                    if (first < 0)
                    {
                        return;
                    }

                    byte[] reply;
                    if (first == StartByte)
                    {
                        var request = ReadResponse(input.WithStartByte());
                        if (request.ResponseStatus != GspiMessageStatus.Success)
                        {
                            continue;
                        }

                        reply = this.state.Answer(request.GspiMessage).ToBytes();
                    }
                    else
                    {
                        var line = new StringBuilder();
                        for (var b = first; b >= 0 && b != '\n'; b = stream.ReadByte())
                        {
                            line.Append((char)b);
                        }

                        reply = Encoding.ASCII.GetBytes(this.state.AnswerText(line.ToString().TrimEnd('\r')));
                    }

                    output.Write(reply, 0, reply.Length);
                    output.Flush();
                }
                catch (Exception e) when (IsTimeout(e))
                {
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Stand-in for the detector card: gives the library's frame reader the start byte already read,
        /// then reads on from the link.
        /// </summary>
        private sealed class LinkStream : Stream
        {
            private readonly Stream inner;
            private bool startByte;

            public LinkStream(Stream inner)
            {
                this.inner = inner;
            }

            public override bool CanRead
            {
                get { return true; }
            }

            public override bool CanSeek
            {
                get { return false; }
            }

            public override bool CanWrite
            {
                get { return false; }
            }

            public override long Length
            {
                get { throw new NotSupportedException(); }
            }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            /// <summary>
            /// Passed to the link when it has timeouts; a device file has none.
            /// </summary>
            public override int ReadTimeout
            {
                get { return this.inner.CanTimeout ? this.inner.ReadTimeout : Timeout.Infinite; }
                set { if (this.inner.CanTimeout) this.inner.ReadTimeout = value; }
            }

            public LinkStream WithStartByte()
            {
                this.startByte = true;
                return this;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (!this.startByte)
                {
                    return this.inner.Read(buffer, offset, count);
                }

                this.startByte = false;
                buffer[offset] = StartByte;
                return 1;
            }

            public override void Flush()
            {
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }
    }
}
