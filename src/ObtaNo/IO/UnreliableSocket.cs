/*
 * Implements a UDP socket on top of AbstractSocket's send and receive queues. SendOnSocket sends
 * to the joined multicast group once ConnectMulticast has been called, and to the address's
 * unreliable endpoint otherwise. Receiving is an asynchronous loop: BeginWaitingForData starts one
 * BeginReceiveFrom, and each ReceiveData completion parses receiveBuffer into a packet, queues it
 * and starts the next receive until closing is set. BindSocket has to run before receiving, since
 * it sets epSender, the endpoint passed to every receive call.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Threading;
using System.Timers;

using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	public class UnreliableSocket : AbstractSocket
	{
		#region Instance Variables

		private static ILogger log = LoggerFactory.GetLogger("UnreliableSocket");

		// a socket count
		private static int UNRELIABLE_SOCKET_COUNT = 0;

		// local thread for listening to unreliable socket
		private Thread thread;

		// local endpoint
		private IPEndPoint ep;
		// sender endpoint
		private EndPoint epSender;

		/// <summary>
		/// Multicast group set by ConnectMulticast; it is read only when isMulticast is true.
		/// </summary>
		protected BMAddress groupAddress;

		protected bool isMulticast = false;

		private bool receiving = false;

		#endregion

		/// <summary>
		/// Constructor for the call
		/// </summary>
		public UnreliableSocket() : base(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
		{
		}

		public UnreliableSocket(AddressFamily family, SocketType socketType, ProtocolType protocolType) : base(family, socketType, protocolType)
		{
		}

		#region Methods

		/// <summary>
		/// Sets closing first so that a ReceiveData completion still in flight does not start
		/// another receive. The base Dispose then clears the listeners and queues and closes the
		/// socket.
		/// </summary>
		public override void Dispose()
		{
			closing = true;

			if (thread != null && thread.IsAlive)
				thread.Join(1); // give it 1 milli to finish what it's doing

			log.Debug("Unreliable Thread WAS Terminated CLEANLY");
			base.Dispose();
		}

		public override void BeginWaitingForData()
		{
			// The connection's socket is shared by each device's MultiSocket, which calls this again:
			// one receive at a time, since they all fill the same receiveBuffer.
			if (receiving)
				return;
			receiving = true;
			base.BeginWaitingForData();

			// start receiving
			BeginReceiveFrom (receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref epSender, new AsyncCallback (ReceiveData), epSender);
		}

		/// <summary>
		/// Each completion either stops or starts exactly one new receive, so at most one receive
		/// is ever pending on receiveBuffer.
		/// </summary>
		private void ReceiveData(IAsyncResult iar)
		{
			int recv = 0;

			try 
			{
				// Complete the BeginReceiveFrom() call. This function grabs the number of bytes read
				recv = EndReceiveFrom (iar, ref epSender);
			} 
			catch (SocketException se) 
			{
				log.Error("Unreliable socket FAILURE: " + se);
				if (!closing)
					BeginReceiveFrom (receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref epSender, new AsyncCallback (ReceiveData), epSender);
				return;
			} 
			catch (ObjectDisposedException)
			{
				// A disposed socket ends the receive loop without starting another receive.
				return;
			}
			catch (SecurityException)
			{
				if (!closing)
					BeginReceiveFrom (receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref epSender, new AsyncCallback (ReceiveData), epSender);

				return;
			}

			// The packet is parsed from the whole receiveBuffer, not just the first recv bytes. A
			// parse failure yields null, which OnPacketReceived drops.
			if (recv > 0) 
			{
				try 
				{
					OnPacketReceived(GetPacketFromBuffer());
				} 
				catch (Exception e) 
				{
					log.Error("FAILED TO GET PACKET FROM BUFFER: " + e);
				}
			} 
			else 
			{
				// A zero-byte datagram only clears the connected flag; the receive is still
				// restarted below.
				connected = false;
				log.Error("RECEIVED 0 BYTES ON SOCKET: " + base.SocketType + " " + this);
			}
			
			if (!closing)
				// reset to get next receive
				BeginReceiveFrom (receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, ref epSender, new AsyncCallback (ReceiveData), epSender);
		}

		/// <summary>
		/// Replaces AbstractSocket's Init without calling it, so this socket skips the 5 ms receive
		/// timeout and the linger setting and only starts the queue threads.
		/// </summary>
		protected override void Init() 
		{
			SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress, 1);
			StartQueueReaders();
		}

		/// <summary>
		/// Only the first UDPNetConnection listener is told of the failure; the loop returns after
		/// it.
		/// </summary>
		protected void ThrowSocketError(string msg, SocketException se) 
		{
			// sync on listeners reference, since in might change
			lock(listeners.SyncRoot) 
			{
				foreach (ISocketListener listener in listeners) 
				{
					if (listener is UDPNetConnection) 
					{
						listener.SocketFailed(new BMSocketException(BMSocketException.SOCKET_FAILED, msg, se));
						return;
					}
				}
			}
		}

		#region Receiving
		#endregion	

		#region Sending

		public override void BindSocket(BMAddress address)
		{
				try 
				{
					// Later calls return early, so a socket shared by several callers stays bound
					// to the first port requested.
					if (IsBound)
					{
						return;
					}
					log.Debug("attempting to bind: " + IPAddress.Any.ToString() + " " + address.UnreliableEndPoint.Port);
					// Listens on all local interfaces at the unreliable port. Each EndReceiveFrom
					// overwrites epSender with the sender's address.
					ep = new IPEndPoint(IPAddress.Any, address.UnreliableEndPoint.Port);
					epSender = ep;
					Bind(ep);
				}
				catch (SocketException se) 
				{
					log.Error("Problem Binding Socket (" + se.ErrorCode + ") - " + se.Message);
						ThrowSocketError("Problem Binding Socket", se);
				}
		}

		#endregion

		public override void SendOnSocket(Packet packet, BMAddress address)
		{
			try 
			{
				if (isMulticast) 
				{
					Send(packet.ToStream().Buffer);
				} 
				else 
				{
					SendTo(packet.ToStream().Buffer, address.UnreliableEndPoint);
				}
			} 
			catch (SocketException se) 
			{
				log.Error("Problem Sending Data " + se.ErrorCode + " -- " + se.Message + " -- " + this);
				ThrowSocketError("Problem Sending Data", se);
			} 
			catch (Exception e) 
			{
				log.Error("Problem Sending Data " + e.Message);
			}
		}

		#region Multicast Methods

		/// <summary>
		/// A TTL of 1 keeps multicast datagrams on the local subnet. isMulticast must be set before
		/// ConnectSocket for the socket to connect to the group.
		/// </summary>
		public void ConnectMulticast(BMAddress groupAddress) 
		{
			this.groupAddress = groupAddress;
			isMulticast = true;

			SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 1);
			SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(groupAddress.address, System.Net.IPAddress.Any));
		}

		#endregion

		/// <summary>
		/// Raises connected, and the listener notification, in every case, but only multicast mode
		/// actually connects the socket. That connection is what lets SendOnSocket use plain Send.
		/// </summary>
		public override void ConnectSocket(BMAddress address)
		{
			SetConnected(true);

			if (isMulticast) 
			{
				base.Connect(new IPEndPoint(groupAddress.address, groupAddress.unreliablePort));
			}
		}

		public override void WaitForData() {
		}
	
		#endregion
	}
}
