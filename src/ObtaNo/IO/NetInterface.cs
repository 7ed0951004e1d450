/*
 * Base for a socket-backed network interface. SendTo runs the overridable WriteHeader and then
 * hands the packet to the socket. ProcessPacket forwards received packets to the assigned
 * connection, only logging when none is set. CreateSocket, WriteHeader and SocketFailed are empty
 * hooks for subclasses.
 */
using System;
using ObtaNo.Util;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	public abstract class NetInterface:ISocketListener, IDisposable
	{
		private static ILogger log = LoggerFactory.GetLogger("BMNetInterface");
	    public static int CURRENT_SEND_PORT = 9051;
		public static int CURRENT_RECEIVE_PORT = 9050;
		protected BMSocket socket;
		protected BMAddress localAddress;
		private INetConnection connection;

		public NetInterface ()
		{
		}
		
		public NetInterface(BMAddress localAddress)
		{
			this.localAddress = localAddress;
		}
		
		/// <summary>
		/// Both counters are static and shared by the whole process; each read returns the current
		/// port and then bumps it, so the first two send-port reads give 9051 and then 9052.
		/// </summary>
		public static int NextAvailableSendPort {
			get { return CURRENT_SEND_PORT++; }
		}
		
		public static int NextAvailableReceivePort {
			get { return CURRENT_RECEIVE_PORT++; }
		}
		
		public virtual void CreateSocket(BMAddress localAddress){
		}
		
		public virtual void ProcessPacket (Packet packet)
		{
			if (connection != null) {
				connection.ProcessPacket (packet);
			} else {
				log.Debug ("CONNECTION IS NULL");
			}
		}

		public void SocketConnected (BMSocket socket, bool connected)
		{
		}
		
		
		
		public virtual void SendTo(Packet packet, BMAddress address){
		    WriteHeader(packet);
			socket.Send(packet, address);
		}

		protected virtual void WriteHeader (Packet packet)
		{
		}	

		public virtual void Dispose ()
		{
			if(socket != null)
			{
				socket.Dispose();
			}
		}
		
		public INetConnection Connection{
		    set{ connection = value;}
		}
		
		
		public virtual void SocketFailed(BMSocketException e){
			
		}
		
		public BMAddress GetLocalAddress(){
			return localAddress;
		}
	}
}
