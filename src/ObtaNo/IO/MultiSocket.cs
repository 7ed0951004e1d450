using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	/// <summary>
	/// This object will wrap a Unreliable, Reliable, and Unreliable Broadcast Socket
	/// </summary>
	public class MultiSocket : BMSocket, ISocketListener
	{
		#region Instance Variables

		private static ILogger log = LoggerFactory.GetLogger("MultiSocket");
		public static int mid = 0;

		protected Dictionary<ConnectionReliability, BMSocket> sockets = new Dictionary<ConnectionReliability, BMSocket>();
		protected ArrayList listeners = new ArrayList();

		#endregion

		#region Public Constructors

		public MultiSocket()
		{
			sockets.Add(ConnectionReliability.UNRELIABLE, CreateUnreliableSocket());
			CreateSockets();
		}

		/// <summary>
		/// The given unreliable socket may be shared with other MultiSockets. It is only listened
		/// to here, and Dispose leaves it open if it reports shared.
		/// </summary>
		public MultiSocket(BMSocket unreliable)
		{
			// add the unreliable first
			sockets.Add(ConnectionReliability.UNRELIABLE, unreliable);
			unreliable.AddListener(this);
			CreateSockets();
		}

		#endregion

		public void AddListener(ISocketListener listener)
		{
			// sync on listeners reference, since in might change
			lock(listeners.SyncRoot) 
			{
				listeners.Add(listener);
			}
		}

		public virtual bool isSharedConnection() 
		{
			return false;
		}

		public void RemoveListener(ISocketListener listener) 
		{
			// sync on listeners reference, since in might change
			lock(listeners.SyncRoot) 
			{
				listeners.Remove(listener);
			}
		}

		public void ProcessPacket(Packet packet) 
		{
			// sync on listeners reference, since in might change
			lock(listeners.SyncRoot) 
			{
				foreach (ISocketListener listener in listeners) 
				{
					listener.ProcessPacket(packet);
				}
			}
		}

		public virtual void SocketFailed(BMSocketException e) 
		{
		}

		protected void CreateSockets() 
		{
			// Dictionary.Add throws on a duplicate key, so this must run once per instance.
			sockets.Add(ConnectionReliability.RELIABLE_ORDERED, CreateReliableSocket());
		}

		protected BMSocket CreateUnreliableSocket() 
		{
			return RegisterEventListeners(new UnreliableSocket());
		}

		protected BMSocket CreateReliableSocket() 
		{
			return RegisterEventListeners(new ReliableSocket());
		}

		protected BMSocket RegisterEventListeners(BMSocket socket) 
		{
			socket.AddListener(this);
			return socket;
		}

		public void ConnectSocket(BMAddress address) 
		{
			// Connects every inner socket. The unreliable one only marks itself connected unless
			// it is multicast.
			foreach (BMSocket socket in sockets.Values)
			{
				socket.ConnectSocket(address);
			}
		}

		public void BindSocket(BMAddress address) 
		{
			foreach (BMSocket socket in sockets.Values)
			{
				socket.BindSocket(address);
			}
		}

		public void WaitForData() 
		{
		}

		public void BeginWaitingForData()
		{
			// The shared unreliable socket ignores repeated calls, so each MultiSocket may call
			// this.
			foreach (BMSocket socket in sockets.Values)
				socket.BeginWaitingForData();
		}

		public void Send(Packet packet, BMAddress address) 
		{
			// get the proper socket to send on
			BMSocket socket = null;
			
			// Reliabilities without their own socket fall back to the unreliable one.
			if (sockets.TryGetValue(packet.Reliability, out socket))
			{
				socket.Send(packet, address);
			} else { // default to unreliable
				sockets[ConnectionReliability.UNRELIABLE].Send(packet, address);
			}
		}

		public void Dispose()
		{
			foreach (BMSocket socket in sockets.Values)
				if (!socket.isSharedConnection())
					socket.Dispose();
		}

		/// <summary>
		/// True only when every inner socket reports connected.
		/// </summary>
		public bool GetConnected() 
		{
			bool retVal = true;
			
			// check to see if _any_ sockets are disconnected
			foreach (BMSocket socket in sockets.Values)
			{
				if (socket.GetConnected() == false) 
				{
					retVal = false;
					break;
				}
			}

			return retVal;
		}

		public void SocketConnected(BMSocket socket, bool connected)
		{
			// we only want to tell about the reliable socket
			if (socket is ReliableSocket)
			{
				// sync on listeners reference, since in might change
				lock(listeners.SyncRoot) 
				{
					foreach (ISocketListener listener in listeners) 
					{
						listener.SocketConnected(this, connected);
					}
				}
			}
		}
	}
}
