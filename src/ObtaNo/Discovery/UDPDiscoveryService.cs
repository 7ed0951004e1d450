using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

using ObtaNo;
using ObtaNo.Discovery;
using ObtaNo.Devices;
using ObtaNo.Util;
using ObtaNo.Util.Logging;
using ObtaNo.IO;

namespace ObtaNo.Discovery {
	/// <summary>
	/// this discovery service uses udp (datagram) sockets to do discovery
	/// </summary>
	public class UDPDiscoveryService : AbstractDiscoveryService, ISocketListener, IDiscoveryService, BMInternalMessenger {

		private Timer pingListTimer;
		protected int unreliableSocket;
		protected int reliableSocket;
		protected BMAddress broadcastAddress;
		private BMBroadcastSocket broadcastSocket;

		private static ILogger log = LoggerFactory.GetLogger ("UDPDiscoveryService");

		public UDPDiscoveryService (int unreliableSocket, int reliableSocket) :
		this (unreliableSocket, reliableSocket, false)
		{
		}

		protected void Init() {
			BMMessengerService.getInstance ().InternalMessage += new BMInternalMessageEvent (HandleInternalMessage);
			BMMessengerService.getInstance ().AddMessenger (this);
		}

		public UDPDiscoveryService (int unreliableSocket, int reliableSocket, bool sendPings) {
			Init ();

			this.unreliableSocket = unreliableSocket;
			this.reliableSocket = reliableSocket;

			// we need to make a datagram packet with a broadcast target
			broadcastAddress = new BMAddress(IPAddress.Broadcast, reliableSocket, unreliableSocket);

			if(sendPings) StartPingTimer();
		}

		public void StartPingTimer() {
			if(pingListTimer != null) pingListTimer.Dispose ();
			pingListTimer = new Timer (new TimerCallback (SendPings), null, SettingsManager.PING_TIMER_FREQ, SettingsManager.PING_TIMER_FREQ);
		}

		public void SendPings(object stateinfo) {
			BMDevice localDevice = DeviceManager.GetInstance ().LocalDevice;
			
			// if there is no local device or the local device is not visible do not continue
			if (localDevice == null || !localDevice.GetVisible()) return;

			// build a new packet
			Packet p = new Packet ();
			p.PacketType = PacketType.PING;
			p.DeviceType = localDevice.GetDeviceType ();
			p.Channel = 0;
			p.DeviceId = localDevice.GetDeviceId ();
			p.DeviceName = localDevice.GetDeviceName ();
			p.Message = new PingMessage(SettingsManager.UID, new BMAddress("0.0.0.0", 9051, 9050));

			// make sure the socket is bound and send the packet
			if (broadcastSocket != null) broadcastSocket.Send(p, broadcastAddress);
		}


		public void ProcessPacket(Packet packet) {
			// see if that device is already in the device store
			BMDevice device = DeviceStore.GetInstance().GetDevice(packet.DeviceType, packet.DeviceId);
			if (device != null && device.GetConnectionState() == ConnectionState.DISCONNECTED) return;

			switch (packet.PacketType) {
				case PacketType.PING:
					PingReceived (packet);
					break;
			}
		}

		protected void PingReceived(Packet packet) {
			PingMessage receivedMessage = (PingMessage)packet.Message;
			string receivedUID = receivedMessage.UID;
			
			//if the UID is not the same as us, return without adding the device. basic security check
			if (receivedUID != SettingsManager.UID && (!SettingsManager.isSeriouslyFunControlled || receivedUID != SettingsManager.SFCUID)) {
				return;
			}

			IDeviceStore store = DeviceStore.GetInstance ();
			string devicetId = packet.DeviceId;

			BMDevice device = null;
			
			// see if that device is already in the device store
			if (!store.ContainsDevice(devicetId)) {
				// if not then create a new BMDevice and add it to the list.
				DeviceType type = packet.DeviceType;
				device = DeviceFactory.GetFactory (type).NewDevice (packet.DeviceName, devicetId);
				device.CreateChannels(receivedMessage.deviceAddress);
				store.AddDevice(device);
				log.Debug ("adding the device: " + device.GetDeviceId ());
				device.UpdateConnectionState (ConnectionState.AVAILABLE);
				device.SetAlive (packet.Received);
				dh(this, "DeviceAdded", new object[] { device });
			} else {
				device = store.GetDevice(devicetId);
			}
			if (device.GetConnectionState () != ConnectionState.CONNECTED)
				device.SetAlive (packet.Received);

		}

		public void SocketConnected(BMSocket socket, bool connected) {
		}

		/// <summary>
		/// called if there is a socket exeception
		/// </summary>
		public void SocketFailed(BMSocketException e) {
		}

		#region delegates

		private DiscoveryCompleteEvent dg;
		public event DiscoveryCompleteEvent DiscoveryComplete {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { dg += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { dg -= value; }
		}

		private DeviceAddedEvent df;
		public event DeviceAddedEvent DeviceAdded {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { df += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { df -= value; }
		}

		#endregion

		#region start/stop

		/// <summary>
		/// Starts the UDP discovery service
		/// </summary>
		public override void StartDiscovery() {
			broadcastSocket = new BMBroadcastSocket ();
			broadcastSocket.AddListener (this);
			broadcastSocket.BindSocket (new BMAddress (IPAddress.Any, unreliableSocket, reliableSocket));
			broadcastSocket.BeginWaitingForData ();

			// check if we need to start the ping
			if(SettingsManager.isSeriouslyFunControlled) StartPingTimer ();

			base.StartDiscovery ();
		}

		/// <summary>
		/// stops the UDP discovery service
		/// </summary>
		public override void StopDiscovery() {
			// stop the receiving thread
			if(broadcastSocket != null) broadcastSocket.Dispose ();
			broadcastSocket = null;
			base.StopDiscovery ();
			
			// stop the broadcast timer
			if(pingListTimer != null) pingListTimer.Dispose ();
			pingListTimer = null;
		}

		#endregion

		#region internal messenger functions

		private BMInternalMessageEvent dh;
		public event BMInternalMessageEvent BMInternalMessage
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { dh += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { dh -= value; }
		}

		/// <summary>
		/// required function to receive internal messages
		/// </summary>
		/// <param name='sender'>
		/// Sender.
		/// </param>
		/// <param name='messageId'>
		/// Message identifier.
		/// </param>
		/// <param name='parameters'>
		/// Parameters.
		/// </param>
		public void HandleInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters) {
			if (sender == this && messageId == "DeviceAdded") {
				if (df != null) df (parameters[0] as BMDevice);
			}
		}

		#endregion
	}
}
