/*
 * Discovers devices through a central registry reached over a ReliableSocket. The constructor
 * builds a ServerDevice standing for the registry and makes this object its message handler's
 * client. StartDiscovery opens the socket once, and on connect the registry device is marked
 * connected and register() announces the local device. Every outgoing call is a BMInvoke wrapped
 * in a channel-3 packet carrying the local device's identity, and the ReturnMethod names it sets
 * match methods here. Non-ACK packets from the socket go to the ServerDevice. slotId is static and
 * shared by all instances.
 */
using System;
using System.Timers;

using ObtaNo;
using ObtaNo.IO;
using ObtaNo.Devices;

namespace ObtaNo.Discovery {
	public class SocketDiscoveryService : AbstractDiscoveryService, ISocketListener {
		
		public static BMAddress RegistryServiceAddress = new BMAddress("203.0.113.20",8088, 8088);
		public static string RegistryServiceHost = "registry.example";
		
		private ReliableSocket socket;
		public BMDevice localDevice;
		
		protected ServerDevice serverDevice;

		/// <summary>
		/// register always sends slot 1, while update sends this value. onHostConnected overwrites
		/// it when the registry reports the local device.
		/// </summary>
		public static short slotId = 1;
		
		public SocketDiscoveryService(BMDevice device) {
			localDevice = device;
			Random rand = new Random();
			// Names the registry device "server" plus a random double below 20,000,000, for
			// example server1234567.891.
			serverDevice = new ServerDevice("server"+rand.NextDouble()*20000000);
			serverDevice.CreateChannels(RegistryServiceAddress);
			
			// Links the handler back here, so the onRegisterSuccess, onUpdateSuccess and
			// onRemoveSuccess names set on outgoing invokes refer to this object's methods.
			serverDevice.MessageHandler.Client = this;
			
			logger.Debug("created the service");
		}
		
		public override void StartDiscovery() {
			base.StartDiscovery();			
			// The null check stops repeated starts from opening a second socket. StopDiscovery
			// clears the field, so a later start reconnects.
			if(socket == null){
				socket = new ReliableSocket();
				socket.AddListener(this);
				socket.ConnectSocket(RegistryServiceHost, RegistryServiceAddress);
			}
		}
		
		/// <summary>
		/// Sends registry.setVisible with the flag and a constant true. socket must already exist,
		/// so call this only after StartDiscovery.
		/// </summary>
		public void SetHostVisible(bool visible) {
			BMInvoke invoke = new BMInvoke(0, "registry.setVisible", new object[] {visible, true});
			
			Packet packet = new Packet();
			packet.Channel = 3;
			packet.DeviceId = localDevice.GetDeviceId();
			packet.DeviceName = localDevice.GetDeviceName();
			packet.DeviceType = localDevice.GetDeviceType();
			packet.Message = invoke;
			
			socket.SendOnSocket(packet, RegistryServiceAddress);
		}
        
        public override void StopDiscovery ()
        {
            logger.Debug ("STOPPING DISCOVERY");
			base.StopDiscovery ();
			if(socket != null){
				socket.Dispose();
				socket = null;
			}
        }
		/// <summary>
		/// Replaces the base class's timer check with no work.
		/// </summary>
		protected override void CheckAlive(System.Object sender, ElapsedEventArgs e) {
			//no op
		}
		
		public void ProcessPacket(Packet packet) {
			logger.Debug("Processing packet on registry socket");
			// ACK packets stop here. Every other packet goes to the registry device for dispatch.
			if(packet.PacketType != PacketType.ACK){
				serverDevice.ProcessPacket(packet);
			}
		}

        public void SocketConnected(BMSocket socket, bool connected)
        {
			// On connect, marks the registry device connected and registers straight away, so
			// registration needs no separate call.
			serverDevice.UpdateConnectionState(ConnectionState.CONNECTED);
			register();
        }
		
		
		public void showSlotId() {
			BMConnection.getInstance().ShowSlotId(slotId);
		}
		
		// =========================================
		// ========= REGISTRY CALL UPDATES =========
		// =========================================
		public void update() {
			if(localDevice != null) {
				BMRegistryInfo clientInfo = new BMRegistryInfo();
				clientInfo.address = new BMAddress("192.168.0.1", 9049, 0);
				clientInfo.appID = SettingsManager.UID;
				clientInfo.device = localDevice;
				clientInfo.slotID = slotId;
				clientInfo.currentPlayers = (short)BMConnection.ControllerDevices.Count;
				// Counts are cast to short, so values above 32767 wrap.
				clientInfo.maxPlayers = (short)BMConnection.getInstance().DevicesAllowed;

				BMInvoke invoke = new BMInvoke(0, "registry.update", new object[] {clientInfo});
				invoke.ReturnMethod = "onUpdateSuccess";
				Packet packet = new Packet();
				packet.Channel = 3;
				packet.DeviceId = localDevice.GetDeviceId();
				packet.DeviceName = localDevice.GetDeviceName();
				packet.DeviceType = localDevice.GetDeviceType();
				packet.Message = invoke;
				
				try {
					// Serialization is tried here only so that failures get logged. The packet is
					// sent even if ToStream throws.
					packet.ToStream();
				} catch(Exception e) {
					logger.Error(e.Message+" "+e.StackTrace);	
				}
				
				socket.SendOnSocket(packet, RegistryServiceAddress);
			}
		}
		
		
		// =========================================
		// ========== REGISTRY CALL REGISTER =======
		// =========================================
		public void register() {
			// Same as update except for the fixed slot 1, the registry.register call, its
			// onRegisterSuccess return and debug-level failure logging.
			if(localDevice != null) {
				BMRegistryInfo clientInfo = new BMRegistryInfo();
				clientInfo.address = new BMAddress("192.168.0.1", 9049, 0);
				clientInfo.appID = SettingsManager.UID;
				clientInfo.device = localDevice;
				clientInfo.slotID = 1;
				clientInfo.currentPlayers = (short)BMConnection.ControllerDevices.Count;
				clientInfo.maxPlayers = (short)BMConnection.getInstance().DevicesAllowed;

				BMInvoke invoke = new BMInvoke(0, "registry.register", new object[] {clientInfo});
				invoke.ReturnMethod = "onRegisterSuccess";
				Packet packet = new Packet();
				packet.Channel = 3;
				packet.DeviceId = localDevice.GetDeviceId();
				packet.DeviceName = localDevice.GetDeviceName();
				packet.DeviceType = localDevice.GetDeviceType();
				packet.Message = invoke;
				
				try {
					packet.ToStream();
				} catch(Exception e) {
					logger.Debug(e.Message+" "+e.StackTrace);	
				}
				
				socket.SendOnSocket(packet, RegistryServiceAddress);
			}
		}
		
		/// <summary>
		/// Ignores devices that are already connected. A stored device that is not connected is
		/// reused as is, while an unknown one gets the registry-supplied address and new channels.
		/// Either way it is marked available, stored and announced through HandleDeviceAdded.
		/// </summary>
		public void deviceConnectRequested(BMRegistryInfo clientInfo) {
			BMDevice device = clientInfo.device;
			BMDevice storedDevice = DeviceStore.GetInstance().GetDevice(device.GetDeviceId());
			if(storedDevice != null && storedDevice.GetConnectionState() == ConnectionState.CONNECTED){
				logger.Debug("Not connecting currently connected device: " + storedDevice.GetDeviceName());
				return;
			}
			if(storedDevice != null){
				device = storedDevice;
			} else {
				device.SetAddress(clientInfo.address);
				device.CreateChannels(clientInfo.address);
			}
			device.UpdateConnectionState(ConnectionState.AVAILABLE);
			DeviceStore.GetInstance().AddDevice(device);
			HandleDeviceAdded(device);
		}
		
		// =========================================
		// ======= REGISTRY RETURN CALLS ===========
		// =========================================
		public void onHostConnected(BMRegistryInfo hostInfo) {
			logger.Debug("Host connected: " + hostInfo.device.GetDeviceId()+ " " + localDevice.GetDeviceId());
			// Only the entry for this local device changes slotId, and later update() calls report
			// the new value.
			if(hostInfo.device.GetDeviceId() == localDevice.GetDeviceId()) {
				slotId = hostInfo.slotID;
			}
		}
		
		public void onHostUpdate(BMRegistryInfo hostInfo) {
			logger.Debug("Updated host info");
		}
		
		public void onUpdateSuccess(Boolean registrationSuccess) {
			logger.Debug(registrationSuccess + ": update with registry server");
		}
		
		public void onRegisterSuccess(Boolean registrationSuccess) {
			logger.Debug(registrationSuccess + ": registered with registry server");
		}
		
		public void onRemoveSuccess(Boolean registrationSuccess) {
			logger.Debug("REMOVED SUCCESSFULLY WITH SOCKET SERVER");
		}
		
		/// <summary>
		/// Asks the registry to drop the local device by id. Unlike update and register, it skips
		/// the ToStream check.
		/// </summary>
		public void remove() {
			if(localDevice != null) {
				BMInvoke invoke = new BMInvoke(0, "registry.remove", new object[] {localDevice.GetDeviceId()});
				invoke.ReturnMethod = "onRemoveSuccess";
				Packet packet = new Packet();
				packet.Channel = 3;
				packet.DeviceId = localDevice.GetDeviceId();
				packet.DeviceName = localDevice.GetDeviceName();
				packet.DeviceType = localDevice.GetDeviceType();
				packet.Message = invoke;
				
				socket.SendOnSocket(packet, RegistryServiceAddress);
			}
		}
		
		/// <summary>
		/// Only logs. socket stays assigned, so StartDiscovery won't reconnect until StopDiscovery
		/// clears it.
		/// </summary>
		public void SocketFailed(BMSocketException e) {
			logger.Debug("FAILED TO CONNECT TO THE SOCKET SERVER");
		}
		
	}
	
}
