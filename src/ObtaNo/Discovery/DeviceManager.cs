/*
 * Tracks discovered devices through one shared manager instance, which Initialize binds to a
 * discovery service. Start, Stop and KillDevice do nothing until Initialize has run. Each
 * discovery batch is reconciled against the device store, and new or revived devices are announced
 * by sending a "DeviceAdded" internal message. HandleInternalMessage turns this instance's own
 * messages into the DeviceAdded event, while the server's add and kill events are forwarded
 * directly. Dispose unhooks everything and clears the shared instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using LitJson;
using ObtaNo.Devices;
using ObtaNo.Util;
using ObtaNo.Util.Logging;


namespace ObtaNo.Discovery {
	public class DeviceManager : BMInternalMessenger {

		static ILogger log = LoggerFactory.GetLogger ("DeviceManager");
		public event DeviceKilledEvent DeviceKilled;
		public event DeviceAddedEvent DeviceAdded;
		protected IDiscoveryService server = null;
		protected System.Timers.Timer timer = null;
		private List<BMDevice> devices = null;
		private BMDevice localDevice=null;
		
		protected ObtaNo.Devices.IDeviceStore deviceStore = null;
		protected static DeviceManager instance; 
		
		/// <summary>
		/// Creates the shared instance lazily; after Dispose clears it, the next call builds a
		/// fresh manager.
		/// </summary>
		public static DeviceManager GetInstance() {
			if(instance == null){
				instance = new DeviceManager();	
			}
			return instance;
		}
		
		
		public BMDevice LocalDevice {get{ return localDevice;} set{localDevice=value;}}
		
		protected List<BMDevice> Devices {get {
					return devices;
				} set {
					devices = value;
				}		
			}
		
		
		public DeviceManager ()
		{
			deviceStore = ObtaNo.Devices.DeviceStore.GetInstance();
			BMMessengerService.getInstance().InternalMessage += HandleInternalMessage;
			BMMessengerService.getInstance().AddMessenger(this);
		}
		
		public DeviceManager Initialize(IDiscoveryService server) {
			this.server = server;
			deviceStore = ObtaNo.Devices.DeviceStore.GetInstance();
			server.DiscoveryComplete += server_DiscoveryComplete;
			log.Debug ("Initialized DeviceManager for " + server + " ");
			this.server.DeviceKilled += server_DeviceKilled;
			this.server.DeviceAdded += server_DeviceAdded;
			return this;
		}
		
		public void KillDevice(BMDevice device){
			if(server!=null){
				server.KillDevice(device);	
			}
		}
		
		private void server_DeviceAdded(BMDevice device){
			if(DeviceAdded !=null){
				DeviceAdded(device);	
			}
		}
		
		private void server_DeviceKilled(BMDevice device){
			if(DeviceKilled != null)
				DeviceKilled(device);
		}
		
		private void server_DiscoveryComplete(List<BMDevice> devices) {
			foreach(BMDevice device in devices){
				// Devices are matched to cached entries by device id; a new id is stored even when
				// nothing listens to DeviceAdded.
				BMDevice cachedDevice = deviceStore.GetDevice(device.GetDeviceId());
				if(cachedDevice==null){
					deviceStore.AddDevice(device);
					if(DeviceAdded !=null){
						// New devices are stamped alive and set AVAILABLE only when DeviceAdded
						// has subscribers.
						device.SetAlive(DateTime.Now);
						device.UpdateConnectionState(IO.ConnectionState.AVAILABLE);
						
						SendInternalMessage("DeviceAdded", device);
					}
				}else{
					if(DeviceAdded !=null){
						cachedDevice.SetAlive(DateTime.Now);	//update the refresh time for the device
						// A cached device is announced again only if it was neither CONNECTED nor
						// AVAILABLE, so devices already in use or already announced don't fire
						// DeviceAdded on every batch.
						if(cachedDevice.GetConnectionState()!= IO.ConnectionState.CONNECTED
							&& cachedDevice.GetConnectionState()!= IO.ConnectionState.AVAILABLE){
							cachedDevice.UpdateConnectionState(IO.ConnectionState.AVAILABLE);
							SendInternalMessage("DeviceAdded", cachedDevice);
						}
					}
				}
			}
			// The stored list holds the incoming objects, not the cached ones updated above.
			this.Devices = devices;
		}


		public void Start() {
			if(server!=null){
				server.StartDiscovery();	
			}
		}
		
		public void Stop() {
			log.Debug("Stopping server if found");
			if(server!=null){
				server.StopDiscovery();	
			}
		}

		public void Dispose() {
			log.Debug("Inside dispose, stopping server");
			Stop();
			log.Debug("server should be stopped");
			if(server!=null){
				server.DiscoveryComplete -= server_DiscoveryComplete;
				server.DeviceKilled -= server_DeviceKilled;
				server.DeviceAdded -= server_DeviceAdded;
				server.Dispose();
			}
			server = null;
			BMMessengerService.getInstance().InternalMessage -= HandleInternalMessage;
			// Clearing the instance lets GetInstance create a new manager with fresh
			// subscriptions.
			instance = null;
		}
		
		public event BMInternalMessageEvent BMInternalMessage;
		
		public void SendInternalMessage(string messageId, params object[] parameters) {
            if (BMInternalMessage != null) {
                BMInternalMessage(this, messageId, parameters);
            }
        }
		
		public void HandleInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters) {
			switch(messageId){
				case "DeviceAdded":
				{
					// Only messages from this instance raise DeviceAdded; a first parameter that
					// is not a BMDevice arrives as null.
					if (sender == this && DeviceAdded != null) {
						DeviceAdded(parameters[0] as BMDevice);
						
					}
					break;
				}
			}
		}
		

	}
}
