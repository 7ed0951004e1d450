using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	/// <summary>
	/// TCP socket that frames each packet with a length prefix. The first frame received is treated
	/// as a handshake.
	/// </summary>
	public class ReliableSocket : UnreliableSocket
	{
		#region Instance Variables

		private static ILogger log = LoggerFactory.GetLogger("ReliableSocket");
		protected NetworkStream stream;
		private Thread thread;
		protected BMAddress remoteAddress;
		private bool receivedHandshake = false;

		#endregion

        #region Public Constructors
		/// <summary>
		/// Constructor for the call
		/// </summary>
		public ReliableSocket() : base(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
		{
			log.Debug("CREATED RELIABLE SOCKET");
		}

		#endregion

        #region Public Methods
		public override bool isSharedConnection() 
		{
			return false;
		}

		public override bool GetConnected()
		{
			return connected;
		}
        #endregion
               
        #region Protected Methods
		protected override void Init() 
		{
			// UnreliableSocket.Init does not run the base setup, so linger is set again here.
			base.Init();
			
			// Disable the LINGER socket option
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(false, 0));
	
			// Disable Nagles mechanism by sending it out immediately
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.NoDelay, 1);
			StartQueueReaders();
		}
		
		public override void BindSocket(BMAddress address)
		{
			try 
			{
			} 
			catch (SocketException se) 
			{
				log.Error("Problem Binding Reliable Socket (" + se.ErrorCode + ") - " + se.Message);
			}
		}
        #endregion

        #region Public Methods
        /// <summary>
        /// Connects to a remote host at a given port using the host e.g. "localhost"
        /// </summary>
        /// <param name="host">Host e.g. "localhost"</param>
        /// <param name="address">Port to connect on</param>
		public void ConnectSocket(string host, BMAddress address)
		{
			try 
			{
				// remoteAddress must be set before SetConnected, because SocketConnected sends the
				// handshake to it.
				this.remoteAddress = address;
				// Connect resolves the host name itself; only the port is taken from the address.
				Connect(host, address.reliablePort);
				log.Debug("reliable: " + address.address + " " + address.reliablePort);

				// Pass the socket handle to the NetworkStream object so we can do BeginReceive calls on it later
				stream = new NetworkStream(this, false);

				// it's connected we we're connected
				SetConnected(true);


				// wait for data
				thread = new Thread(new ThreadStart(WaitForData));
				// A foreground thread, so it keeps the process alive until its read loop ends.
				thread.Start();
			} 
			catch (SocketException se) 
			{
				log.Error("Problem Connecting Reliable Socket (" + se.ErrorCode + ") - " + se.Message);
			}

		}

		/// <summary>
		/// Connects using a remote address
		/// </summary>
		/// <param name="address">Address to connect to</param>
		public override void ConnectSocket(BMAddress address)
		{
			try 
			{
				this.remoteAddress = address;
				Connect(address.ReliableEndPoint);
				log.Debug("reliable: " + address.address + " " + address.reliablePort);

				// Pass the socket handle to the NetworkStream object so we can do BeginReceive calls on it later
				stream = new NetworkStream(this, false);

				// it's connected we we're connected
				SetConnected(true);

				// wait for data
				thread = new Thread(new ThreadStart(WaitForData));
				thread.Start();
			} 
			catch (SocketException se) 
			{
				log.Error("Problem Connecting Reliable Socket (" + se.ErrorCode + ") - " + se.Message);
			}
		}

		private bool ReadHandshake() 
		{
			// make a copy of the buffer before reading
			byte[] copy = new byte[receiveBuffer.Length];
			// Any exception while parsing counts as an invalid handshake.
			Array.Copy(receiveBuffer, copy, receiveBuffer.Length);

			// read buffer from stream
			try 
			{
				BMStream stream = new BMStream(copy);
				Handshake handshake = new Handshake();
				handshake.ParseHandshake(stream);
				
				return handshake.isValid();

			} 
			catch (Exception e) 
			{
				log.Error("Got an error on handshake: " + e.Message);
			}

			return false;
		}
        
		/// <summary>
		/// Overridable method for when the socket is connected
		/// </summary>
		/// <param name="connected"></param>
		protected override void SocketConnected(bool connected)
		{
			// Once we've connected, writing a "Handshake" to the remote end point will validate this connection
			Handshake handshake = new Handshake();
			// Sent before the listeners are told, and on every state change, including a change to
			// disconnected.
			SendTo(handshake.WriteHandshake().Buffer, remoteAddress.ReliableEndPoint); 
			base.SocketConnected(connected);
		}

		public override void BeginWaitingForData()
		{
		}
		
		protected void AcceptConnection(IAsyncResult Asyn)
		{
			log.Debug("Trying to accept Connection");
			try 
			{
				// Complete the connection
				EndConnect( Asyn );
				
				// set the connected flag to true
				SetConnected(true);

				// A background thread here, unlike the read threads started by ConnectSocket.
				Thread t = new Thread(new ThreadStart(this.WaitForData));  
				t.IsBackground = true; 

				// alert listeners that it's connected
				foreach (ISocketListener listener in listeners) 
				{
					listener.SocketConnected(this, true);
				}

				t.Start();
			}
			catch (SocketException se) 
			{
				log.Error("Problem accepting socket connection (" + se.ErrorCode + ") - " + se.Message);
			}

		}

		public override void SendOnSocket(Packet packet, BMAddress address)
		{
			try 
			{
				if (isMulticast) 
				{
					Send(packet.ToStream().Trim().Buffer);
				} 
				else 
				{
					SendTo(packet.ToStream().Trim().Buffer, address.ReliableEndPoint);
				}
			} 
			catch (SocketException se) 
			{
				log.Error("Problem Sending Data " + se.ErrorCode + " -- " + se.Message + " -- " + this);
				// Socket errors are reported to the first UDPNetConnection listener; other errors
				// are only logged.
				ThrowSocketError("Problem Sending Data", se);
			} 
			catch (Exception e) 
			{
				log.Error("Problem Sending Data " + e.Message);
			}
		}

        /// <summary>
        /// Overridable method for waiting for data
        /// </summary>
		public override void WaitForData() {
			// Reads frames of a 4-byte length followed by that many payload bytes, until the
			// stream ends, a read fails or the handshake is rejected.
			int bytesRead = 0;

			try 
			{
				while (!closing && connected) 
				{	
					try
					{
						// first read off the "raw" wrapper
						BMStream wrapper = new BMStream(4);
						bytesRead = stream.Read(wrapper.Buffer, 0, 4);

						// A stream read may return fewer bytes than asked for, so the prefix is
						// completed in a loop; 0 means the peer closed.
						while (bytesRead > 0 && bytesRead < 4)
						{
							// read the rest of the bytes
							int read = stream.Read(wrapper.Buffer, bytesRead, 4 - bytesRead);
							if (read == 0)
								break;
							bytesRead += read;
						}

						// we should have read all 4 bytes by now
						if (bytesRead == 4)
						{
							// read the packet size
							int packetSize = wrapper.ReadInt();
						
							bytesRead = 0; // reset total bytes read

							// A size of zero or less leaves bytesRead at 0, which ends the loop
							// below as a disconnect.
							if (packetSize > 0)
							{
								// grow the packet buffer only as data actually arrives
								MemoryStream packetData = new MemoryStream();
								// Reads at most one buffer's worth at a time, and the payload
								// grows only as bytes arrive. A size of 3000 with a 1024-byte
								// buffer reads 1024, 1024, then 952.
								byte[] chunk = new byte[Math.Min(packetSize, Math.Max(RECEIVE_BUFFER_SIZE, 1))];

								while (bytesRead < packetSize)
								{
									int read = stream.Read(chunk, 0, Math.Min(chunk.Length, packetSize - bytesRead));

									// check to make sure we have not dc'd
									if (read == 0)
									{
										// A connection closed mid-frame discards the partial
										// payload and is treated as a disconnect.
										bytesRead = 0;
										break;
									}

									packetData.Write(chunk, 0, read);

									// set the current total bytes read
									bytesRead += read;
								}

								// The buffer is replaced with exactly the payload, so its length
								// equals the frame size for the parse that follows.
								receiveBuffer = packetData.ToArray();
							}
						}
						else
						{
							// we have no bytes
							log.Debug("trying to read bytes: " + bytesRead);
							bytesRead = -1;
						}
					}
					catch (Exception e)
					{
						log.Error("Problem reading from NetworkStream " + e.Message);
						connected = false;
						bytesRead = 0;
					}

					if (bytesRead > 0) 
					{
						if (receivedHandshake) {
							Packet packet = GetPacketFromBuffer();
							OnPacketReceived(packet);
						} else {
							bool valid = ReadHandshake();
							// Set even when validation fails, so only the first frame is ever
							// parsed as a handshake.
							receivedHandshake = true;
							if (!valid) {
								log.Debug("NOT VALID HANDSHAKE - KILLING");
								connected = false;
							} else {
								log.Debug("Parsed the handshake");
							}
						}
					} 
					else 
					{ 
						// socket is closed
						log.Debug("No bytes were read");
						connected = false;
					}
					
					// Yields between frames.
					Thread.Sleep(1);
				} // end while

				log.Debug("Killing Reliable Read Thread");
			} 
			catch (SocketException se) 
			{
				log.Debug("Problem reading from NetworkStream (" + se.ErrorCode + ") - " + se.Message);
				connected = false;
			}
			finally
			{
				// set the DC status
				connected = false;

				// close the stream
				stream.Close();

				log.Debug("Closed reliable thread successfully");
			}
		}
        #endregion
	}
}
