namespace GspiLibrary
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;

	/// <summary>
	/// Represents a TCP socket based connection.
	/// </summary>
	public class SimGSPI : GspiBase, IGSPI, IDisposable
	{
		private bool disposed = false;
		private Socket clientSocket;
		private NetworkStream stream;
		private object syncObject = new object();
		private IPAddress simIP = IPAddress.Loopback;
		private int simPort = 50010;

		/// <summary>
		/// SimGSPI Constructor.
		/// </summary>
		/// <param name="ip">  IP Address</param>
		/// <param name="port">Port</param>
		/// <param name="readTimeout">Read timeout</param>
		public SimGSPI(
			IPAddress ip,
			int port,
			int readTimeout)
		{
			this.simIP = ip;
			this.simPort = port;
			ReadTimeout = readTimeout;
		}

		/// <summary>
		/// Address description string.
		/// </summary>
		public string AddressDescription
		{
			get
			{
				return this.simIP.ToString();
			}
		}

		/// <summary>
		/// Connect to the simulator using TCP socket.
		/// </summary>
		/// <returns> Connection status.</returns>
		public ConnectionStatus Connect()
		{
			lock (this.syncObject)
			{
				try
				{
					// InterNetwork sockets take IPv4 addresses only.
					this.clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					this.clientSocket.Connect(this.simIP, this.simPort);
					this.clientSocket.Blocking = true;
					// The stream owns the socket, so disposing the stream also closes the socket.
					this.stream = new NetworkStream(this.clientSocket, FileAccess.ReadWrite, true);
				}
				catch (SocketException)
				{
					this.clientSocket.Close();
					return ConnectionStatus.SocketError;
				}

				// Raised only after the connect succeeded and the stream exists.
				this.OnConnected(new EventArgs());
				return ConnectionStatus.Success;
			}
		}

		/// <summary>
		/// Disconnect the TCP socket.
		/// </summary>
		public void Disconnect()
		{
			lock (this.syncObject)
			{
				if (this.clientSocket != null)
				{
					this.clientSocket.Close();
				}

				// Raised even when no socket was ever created.
				this.OnDisconnected(new EventArgs());
			}
		}

		/// <summary>
		/// Sends data to the simulator in the form of an GSPI Message, and returns a response in the form of a GSPI
		/// </summary>
		/// <param name="message">Request Message</param>
		/// <returns>Response</returns>
		public GspiResponse InterrogateDevice(GspiMessage message)
		{
			lock (this.syncObject)
			{
				// Serialized outside the try, so exceptions from ToBytes reach the caller.
				byte[] buffer = message.ToBytes();

				try
				{
					this.WriteData(buffer);
					this.stream.Flush();

					GspiDebug.WriteDebugMessageSent(message);
				}
				catch (IOException)
				{
					// After a failed write no read is attempted.
					return new GspiResponse()
					{
						ResponseStatus = GspiMessageStatus.WriteIOError,
						GspiMessage = null
					};
				}

				// allow slow sim communication to forward the message to the hardware and receive a response
				System.Threading.Thread.Sleep(150);

				try
				{
					return ReadResponse(this.stream);
				}
				catch (IOException e)
				{
					if (e.InnerException is SocketException)
					{
						if ((e.InnerException as SocketException).SocketErrorCode == SocketError.ConnectionReset ||
							(e.InnerException as SocketException).SocketErrorCode == SocketError.ConnectionAborted)
						{
							// The lock is held here, but Monitor locks are re-entrant, so
							// Disconnect taking the same lock does not deadlock.
							this.Disconnect();

							// return a dummy telegraph, found to be the most lower-impact way to signal an exception (critical issue) to driver layer
							return new GspiResponse()
							{
								ResponseStatus = GspiMessageStatus.UnknownException,
								GspiMessage = null
							};
						}

						// TimedOut and WouldBlock both report Timeout and leave the connection
						// open. Reset, aborted and any other error disconnect.
						if ((e.InnerException as SocketException).SocketErrorCode == SocketError.TimedOut)
						{
							return new GspiResponse()
							{
								ResponseStatus = GspiMessageStatus.Timeout,
								GspiMessage = null
							};
						}

						if ((e.InnerException as SocketException).SocketErrorCode == SocketError.WouldBlock)
						{
							return new GspiResponse()
							{
								ResponseStatus = GspiMessageStatus.Timeout,
								GspiMessage = null
							};
						}
						else
						{
							this.Disconnect();
							GspiDebug.WriteException("SimInterrogateRead", e.Message);
							return new GspiResponse()
							{
								ResponseStatus = GspiMessageStatus.UnknownException,
								GspiMessage = null
							};
						}
					}
					else
					{
						this.Disconnect();
						GspiDebug.WriteException("SimInterrogateRead", e.Message);
						return new GspiResponse()
						{
							ResponseStatus = GspiMessageStatus.UnknownException,
							GspiMessage = null
						};
					}
				}
			}
		}

		/// <summary>
		/// Writes Data to the communications stream.
		/// </summary>
		/// <param name="buffer">Data to write.</param>
		public void WriteData(byte[] buffer)
		{
			// Drains leftover bytes first, logging each chunk, so stale data is not taken as the
			// reply to this request. The loop ends when Read returns 0 on a closed connection or
			// throws IOException once the 100 ms timeout passes with nothing to read.
			this.stream.ReadTimeout = 100;
			byte[] junk = new byte[255];
			try
			{
				int count;
				while ((count = this.stream.Read(junk, 0, 255)) != 0)
				{
					// read past data to catch via log
					StringBuilder sb = new StringBuilder();
					for (int index = 0; index < count; index++)
					{
						// Each byte becomes two hex digits, so bytes 0x0A and 0xFF log as "0AFF".
						sb.AppendFormat("{0:X2}", junk[index]);
					}

					GspiDebug.WriteDebugGeneral(string.Format(
						CultureInfo.InvariantCulture, "Serial: Data exists in buffer before write: {0:X}", sb));
				}
			}
			catch (IOException)
			{
				// thrown after read timeout while consuming data
			}

			this.stream.Write(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Read Data from the communications stream.
		/// </summary>
		/// <returns>Data read.</returns>
		public byte[] ReadData()
		{
			// note that a read call can return 0 or x bytes where x <= length of byte array passed.
			if (this.stream != null && this.stream.CanRead)
			{
				// NetworkStream reports the read timeout that ends the reply as an IOException; don't discard what
				// we have so far - dump this part of the functionality to calling code so
				// we don't lose any data
				List<byte> inByte = new List<byte>();
				int recount = 1;
				while (recount > 0)
				{
					try
					{
						byte[] buf = new byte[1];
						// Reads one byte at a time. Read returns 0 only when the remote side has
						// closed, which ends the loop.
						recount = this.stream.Read(buf, 0, 1);
						if (recount > 0)
						{
							inByte.AddRange(buf);
						}
					}
					catch (IOException e)
					{
						GspiDebug.WriteException("Timeout Reading Sim Data", e);
						break;
					}
				}

				return inByte.ToArray();
			}

			// Null means there is no readable stream, as distinct from an empty array, which means
			// nothing arrived.
			return null;
		}

		/// <summary>
		/// Implements IDisposable.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// implements IDisposable.
		/// </summary>
		/// <param name="disposing">
		/// flag
		/// </param>
		private void Dispose(bool disposing)
		{
			// Check to see if Dispose has already been called.
			if (!this.disposed)
			{
				// If disposing equals true, dispose all managed
				// and unmanaged resources.
				if (disposing)
				{
					if (this.stream != null)
					{
						this.stream.Dispose();
					}

					if (this.clientSocket != null)
					{
						this.clientSocket.Close();
					}
				}

				// Both fields are cleared even when disposing is false. The disposed flag makes
				// later calls no-ops.
				this.stream = null;
				this.clientSocket = null;

				this.disposed = true;
			}
		}
	}
}
