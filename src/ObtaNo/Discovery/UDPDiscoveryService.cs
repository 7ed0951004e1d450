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
		protected int unreliablePort;
		protected int reliablePort;
		protected BMAddress broadcastAddress;
		private BMBroadcastSocket broadcastSocket;

		private static ILogger log = LoggerFactory.GetLogger ("UDPDiscoveryService");

		public UDPDiscoveryService (int unreliablePort, int reliablePort) :
		this (unreliablePort, reliablePort, false)
		{
		}

		/// <summary>
		/// The service subscribes to its own messenger traffic. The DeviceAdded message it posts
		/// comes back through HandleInternalMessage and is raised as the DeviceAdded event there.
		/// </summary>
		protected void Init() {
			BMMessengerService.getInstance ().InternalMessage += new BMInternalMessageEvent (HandleInternalMessage);
			BMMessengerService.getInstance ().AddMessenger (this);
		}

		public UDPDiscoveryService (int unreliablePort, int reliablePort, bool sendPings) {
			Init ();

			this.unreliablePort = unreliablePort;
			this.reliablePort = reliablePort;

			// we need to make a datagram packet with a broadcast target
			broadcastAddress = new BMAddress(IPAddress.Broadcast, reliablePort, unreliablePort);

			if(sendPings) StartPingTimer();
		}

		/// <summary>
		/// Any existing timer is disposed first, so repeated calls never stack timers. The callback
		/// runs on a thread-pool thread, not the Unity main thread.
		/// </summary>
		public void StartPingTimer() {
			if(pingListTimer != null) pingListTimer.Dispose ();
			pingListTimer = new Timer (new TimerCallback (SendPings), null, SettingsManager.PING_TIMER_FREQ, SettingsManager.PING_TIMER_FREQ);
		}

		/// <summary>
		/// Nothing is sent while the socket is null, which covers the time before StartDiscovery
		/// and after StopDiscovery.
		/// </summary>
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
			// Packets from a known device in the DISCONNECTED state are ignored entirely, so pings
			// cannot bring it back. Unknown devices pass through.
			if (device != null && device.GetConnectionState() == ConnectionState.DISCONNECTED) return;

			// Only PING packets are handled. Every other packet type is dropped.
			switch (packet.PacketType) {
				case PacketType.PING:
					PingReceived (packet);
					break;
			}
		}

		protected void PingReceived(Packet packet) {
			PingMessage receivedMessage = (PingMessage)packet.Message;
			// A ping is accepted only if its UID equals ours, or if isSeriouslyFunControlled is
			// set and the UID equals SFCUID. All other pings return before the device store is
			// touched.
			string receivedUID = receivedMessage.UID;
			
			//if the UID is not the same as us, return without adding the device. basic security check
			if (receivedUID != SettingsManager.UID && (!SettingsManager.isSeriouslyFunControlled || receivedUID != SettingsManager.SFCUID)) {
				return;
			}

			IDeviceStore store = DeviceStore.GetInstance ();
			string deviceId = packet.DeviceId;

			BMDevice device = null;
			
			// see if that device is already in the device store
			if (!store.ContainsDevice(deviceId)) {
				// if not then create a new BMDevice and add it to the list.
				DeviceType type = packet.DeviceType;
				device = DeviceFactory.GetFactory (type).NewDevice (packet.DeviceName, deviceId);
				device.CreateChannels(receivedMessage.deviceAddress);
				store.AddDevice(device);
				log.Debug ("adding the device: " + device.GetDeviceId ());
				// A new device starts AVAILABLE, marked alive at receive time. DeviceAdded is then
				// announced through the messenger.
				device.UpdateConnectionState (ConnectionState.AVAILABLE);
				device.SetAlive (packet.Received);
				internalMessage(this, "DeviceAdded", new object[] { device });
			} else {
				device = store.GetDevice(deviceId);
			}
			// Pings refresh liveness only for devices that are not connected.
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

		private DiscoveryCompleteEvent discoveryComplete;
		public event DiscoveryCompleteEvent DiscoveryComplete {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { discoveryComplete += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { discoveryComplete -= value; }
		}

		private DeviceAddedEvent deviceAdded;
		public event DeviceAddedEvent DeviceAdded {
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { deviceAdded += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { deviceAdded -= value; }
		}

		#endregion

		#region start/stop

		/// <summary>
		/// Starts the UDP discovery service
		/// </summary>
		public override void StartDiscovery() {
			// The socket is bound and listening before the ping timer starts, so pings always have
			// a socket to send on.
			broadcastSocket = new BMBroadcastSocket ();
			broadcastSocket.AddListener (this);
			broadcastSocket.BindSocket (new BMAddress (IPAddress.Any, unreliablePort, reliablePort));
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
			// Setting this to null makes SendPings skip sending even if a timer callback is
			// already running.
			broadcastSocket = null;
			base.StopDiscovery ();
			
			// stop the broadcast timer
			if(pingListTimer != null) pingListTimer.Dispose ();
			pingListTimer = null;
		}

		#endregion

		#region internal messenger functions

		private BMInternalMessageEvent internalMessage;
		public event BMInternalMessageEvent BMInternalMessage
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { internalMessage += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { internalMessage -= value; }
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
			// Only DeviceAdded messages this instance sent itself are raised. The same message id
			// from other messengers is ignored.
			if (sender == this && messageId == "DeviceAdded") {
				if (deviceAdded != null) deviceAdded (parameters[0] as BMDevice);
			}
		}

		#endregion
	}
}
