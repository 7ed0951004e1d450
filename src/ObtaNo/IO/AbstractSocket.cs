using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using ObtaNo.Util.Logging;


namespace ObtaNo.IO
{
	/// <summary>
	/// Base for the socket types. Outgoing and received packets pass through two queues, and each
	/// queue is drained by its own thread started from Init.
	/// </summary>
	public abstract class AbstractSocket : Socket, BMSocket
	{
		#region Instance Variables

		public static ILogger log = LoggerFactory.GetLogger("AbstractSocket");
		/// <summary>
		/// Read when each socket is constructed, so changing it affects only sockets created
		/// afterwards. ReliableSocket also uses it as its read chunk size.
		/// </summary>
		public static int RECEIVE_BUFFER_SIZE = 1024;
		public const int readTimeout = 10000;

		protected ArrayList listeners = new ArrayList();
		protected byte[] receiveBuffer = new byte[RECEIVE_BUFFER_SIZE];
		protected bool connected = false;
		// Used for killing thread on close
		protected volatile bool closing = false;
		protected Queue<Packet> receiveQueue = new Queue<Packet>();
		protected Queue<AddressedPacket> sendQueue = new Queue<AddressedPacket>();

		#endregion

		public AbstractSocket (AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType) : base(addressFamily, socketType, protocolType)
		{
			receiveBuffer = new byte[RECEIVE_BUFFER_SIZE];

			// Allow address to be re-used, since bind it called multiple times on different ports
			SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress, 1); 
			// Init is virtual and runs from this constructor, before any derived constructor body,
			// so overrides can rely only on field initializers.
			Init();
		}

		#region Methods


		public virtual void BeginWaitingForData() {
		}

		public virtual bool isSharedConnection() 
		{
			// MultiSocket.Dispose skips sockets that report true here, leaving them open for their
			// other users.
			return true;
		}

		public abstract  void WaitForData();
		public abstract void BindSocket(BMAddress address);
		public abstract void ConnectSocket(BMAddress address);
		
		public void AddListener(ISocketListener listener)
		{
			// sync on listeners reference, since in might change
			lock(listeners.SyncRoot) 
			{
				listeners.Add(listener);
			}
		}

		public void RemoveListener(ISocketListener listener) 
		{
			if (listeners != null) 
			{
				// sync on listeners reference, since in might change
				lock(listeners.SyncRoot) 
				{
					if (listeners.Contains(listener)) 
					{
						listeners.Remove(listener);
					}
				}
			}
		}

		/// <summary>
		/// Initializes and caches possibly setAsyncMode parameters that help out across a connection
		/// 
		/// These settings should be set ONLY ONCE for a socket
		/// </summary>
		protected virtual void Init() 
		{ 
			// Set a 5 millisecond timeout on receiving
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 5);

			// Disable lingering on close
			LingerOption lingerOption = new LingerOption(false, 0);
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, lingerOption);

			// Start up the threads that will read and write off the two queues
			StartQueueReaders();
		}

		/// <summary>
		/// Begins read and write queue read cycle.
		/// </summary>
		protected virtual void StartQueueReaders() 
		{ 
			Thread sendQueueThread = new Thread(processSendQueue);
			sendQueueThread.Start();

			Thread receiveQueueThread = new Thread(processReceiveQueue);
			receiveQueueThread.Start();
		}

		protected virtual void processSendQueue() 
		{
			// Polls rather than waits: the queue is checked every
			// SettingsManager.READ_SEND_QUEUE_RATE milliseconds until Dispose sets closing.
			while (!closing) 
			{
				ReadSendQueue(null);
				Thread.Sleep(SettingsManager.READ_SEND_QUEUE_RATE);
			}
		}

		protected virtual void processReceiveQueue() 
		{
			// ReadReceiveQueue blocks until something is queued. Dispose queues a null so that a
			// blocked reader wakes and then sees closing.
			while (!closing) 
			{
				ReadReceiveQueue(null);
			}
		}

		protected virtual void OnDataSent(IAsyncResult Asyn) 
		{ 
		}

		#region Sending

		public void Send(Packet packet, BMAddress address)
		{
			// queue up the packet to be sent
			lock(sendQueue) 
			{
				if (sendQueue != null) 
				{
					sendQueue.Enqueue(new AddressedPacket(packet, address));
				}
			}
		}
		
		protected virtual void ReadSendQueue(object data) 
		{
			AddressedPacket packet;

			// Sending happens while the lock is held, so callers of Send wait until the whole
			// batch has gone through SendOnSocket.
			lock (sendQueue) 
			{
				if (sendQueue.Count > 0) 
				{
					packet = null;
					
					// go through all waiting packets and send them
					while (sendQueue.Count > 0) 
					{
						packet = sendQueue.Dequeue();
						if (packet != null) 
						{
							SendOnSocket(packet.Packet, packet.Address);
						}
					}
				}
			}
		}

		public abstract void SendOnSocket(Packet packet, BMAddress address);

		#endregion
		
		#region Receiving

		protected virtual void PacketReceived(Packet packet) 
		{
			// sync on listeners reference, since in might change: Dispose clears and drops it while
			// packets wait or one is handled, so the listeners are called from a copy
			ArrayList current = listeners;
			if (current == null) return;
			lock(current.SyncRoot) 
			{
				// The lock is reentrant, so a listener may add or remove listeners from inside
				// ProcessPacket without breaking this loop.
				foreach (ISocketListener listener in current.ToArray()) 
				{
					listener.ProcessPacket(packet);
				}
			}
		}

		public virtual void Dispose()
		{
			// Set first so the queue threads and receive callbacks stop re-arming before the
			// socket is closed.
			closing = true;
			
			// remove all listeners
			if (listeners != null)
			{
				listeners.Clear();
				// From here on listeners is null. AddListener, SocketConnected and the parse-error
				// path lock on it, so they must not run after Dispose.
				listeners = null;
			}

			// notify receive queue that we DC'd
			lock(receiveQueue) 
			{
				receiveQueue.Enqueue(null); // queue some null here
				// Wakes one reader blocked in ReadReceiveQueue. It dequeues the null, skips it,
				// and its loop then sees closing.
				Monitor.Pulse(receiveQueue);
			}
			log.Debug("post receive queue dispose");
			lock(sendQueue) sendQueue.Clear();

			// Shutdown is only attempted on a connected socket, and its errors are ignored so
			// Close always runs.
			if( base.Connected == true ) 
			{
				try 
				{
					base.Shutdown(SocketShutdown.Both);
				} catch (SocketException) {}
			}
			else
			{
				log.Debug("Not calling Shutdown() - Socket was not connected");
			}

			base.Close();
		}

		protected virtual Packet GetPacketFromBuffer() 
		{
			// save the time it was received
			DateTime received = DateTime.Now;
		
			// make a copy of the buffer before reading
			byte[] copy = new byte[receiveBuffer.Length];
			// Parsing a copy means a later receive that refills receiveBuffer cannot change the
			// bytes being read.
			Array.Copy(receiveBuffer, copy, receiveBuffer.Length);

			// read buffer from stream
			try 
			{
				// Every failure returns null. Stream format errors are also reported to listeners
				// as SOCKET_PARSE_ERROR; any other exception is only logged.
				BMStream stream = new BMStream(copy);

				Packet packet = (Packet) stream.ReadObject();
				packet.Received = received;
				return packet;
			} 
			catch (BMStreamException e) 
			{
				log.Error("Failed stream");
				// pass on up to any listeners
				lock(listeners.SyncRoot) 
				{
					foreach (ISocketListener listener in listeners) 
					{
						listener.SocketFailed(new BMSocketException(BMSocketException.SOCKET_PARSE_ERROR, e.Message, null));
					}
				}

				return null;
			} 
			catch (Exception e) 
			{
				log.Error("Problem reading packet from stream \n{0}", e.Message);
			}
			return null;
		}

		protected virtual void OnPacketReceived(Packet packet) {
			lock(receiveQueue) 
			{
				// Null packets from failed parses are dropped here, so within these files only
				// Dispose puts a null on the queue.
				if (receiveQueue != null && packet != null) 
				{
					receiveQueue.Enqueue(packet);
					Monitor.Pulse(receiveQueue);
				}
			}
		}
		
		protected virtual void ReadReceiveQueue(object data) 
		{
			Packet packet = null;

			// The count is rechecked after each wake, so a pulse for a packet another reader
			// already took never dequeues from an empty queue.
			lock(receiveQueue) 
			{
				while (receiveQueue.Count == 0) Monitor.Wait(receiveQueue);
				
				packet = receiveQueue.Dequeue();
			}

			if (packet != null) 
			{
				PacketReceived(packet);
			}
		}

		#endregion
		
		public virtual bool GetConnected()
		{
			return connected;
		}

		protected void SetConnected(bool connected) 
		{
			this.connected = connected;
			// Listeners are told after the flag is stored, so GetConnected already returns the new
			// state inside their callbacks.
			SocketConnected(this.connected);
		}
		
		protected virtual void SocketConnected(bool connected) {
			// sync on listeners reference, since in might change
			lock(listeners.SyncRoot) 
			{
				foreach (ISocketListener listener in listeners) 
				{
					listener.SocketConnected(this, connected);
					log.Debug("socket is connected: " + connected + " " + this);
				}
			}
		}

		#endregion
	}
}
