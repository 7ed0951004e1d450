/*
 * A base class for network transports. Subclasses implement connect, disconnect and packet sending
 * and processing. This class stamps outgoing packets with the local device's id, name and type,
 * and KillDevice removes a device from the shared store and disposes it. CheckAlive is a liveness
 * sweep that mirrors the discovery service's check but hands stale devices to DeviceManager. The
 * static disposing flag, shared by every instance, turns that sweep into a no-op.
 */
using System.Threading;
using ObtaNo.Discovery;
using ObtaNo.Devices;
using System;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO {
	public abstract class AbstractNetConnection : INetConnection {
		
		/// <summary>
		/// Taken from the DeviceStore singleton at construction, so this store is the same one
		/// other users of GetInstance see.
		/// </summary>
		protected IDeviceStore deviceStore = DeviceStore.GetInstance();
		
		private static ILogger logger = LoggerFactory.GetLogger("AbstractConnection");		
		
		System.Threading.Timer checkAliveTimer;
		
		/// <summary>
		/// Static, so setting it for one connection stops the sweep for all connections.
		/// </summary>
		public static bool disposing = false;
		protected BMDevice localDevice;

		public AbstractNetConnection() {
		}
		
		protected abstract void CreateInterface();
		public abstract void ConnectDevice(BMDevice device);
		public abstract void DisconnectDevice(BMDevice device);
		public abstract void ProcessPacket(Packet packet);
		public abstract void SendPacket(Packet packet, BMAddress address);
		public abstract void SendPacket(Packet packet, BMDevice device);
		public abstract void SendPacketToAllDevices(Packet packet);		
		
		private void StartAliveTimer() {
			checkAliveTimer = new System.Threading.Timer(
			            new System.Threading.TimerCallback(CheckAlive), null, 
			            1000, SettingsManager.ALIVE_TIMER_FREQ);
		}
		
		protected void WriteLocalHeaders(Packet packet) {
			// Without a local device, the packet keeps whatever header values it already had.
			if(localDevice != null) {
                packet.DeviceId    = localDevice.GetDeviceId();
                packet.DeviceName  = localDevice.GetDeviceName();
                packet.DeviceType  = localDevice.GetDeviceType();
			}
		}

		private void CheckAlive(object stateInfo) {
			if(disposing) {return;}

			long liveTime = System.DateTime.Now.Ticks;

			if (deviceStore.Size() > 0) {
				foreach(BMDevice device in deviceStore.ToList()) {
					//It is possible that devices disconnect while we are doing this loop
					if(device.GetActive()) {
						long timeAlive = liveTime - device.GetAlive().Ticks;
						System.TimeSpan timeAliveSpan = new System.TimeSpan(timeAlive);
				
						// Uses the SettingsManager limits directly, not properties that a subclass
						// could override.
						int timer = (device.GetConnectionState() == ConnectionState.CONNECTED) ? SettingsManager.MAX_KEEPALIVE_TIMER : SettingsManager.MAX_ALIVE_TIMER;

						if((timeAliveSpan.Ticks / TimeSpan.TicksPerMillisecond) > timer) {

							//If not close enough to actual connection time, then the time out may actually be jsut for 
							if(device.GetConnectionState() == ConnectionState.CONNECTED) {
								long sinceConnectedTime = liveTime - device.GetConnectionTime().Ticks;						
								System.TimeSpan  sinceConnectedSpan = new System.TimeSpan(sinceConnectedTime);
								// A device connected less than 2000 ms ago is given a grace period, as in
								// UnityAbstractDiscoveryService.
								if((sinceConnectedSpan.Ticks / TimeSpan.TicksPerMillisecond) < 2000) {
									continue;
								}
							}

			                logger.Debug("No ping received for {0}ms", timeAliveSpan.Ticks / TimeSpan.TicksPerMillisecond);
							// Stale devices go through DeviceManager rather than this instance's
							// KillDevice.
							DeviceManager.GetInstance().KillDevice(device);
							break;
						}
					}
				}
			}
		}
		
		public virtual void KillDevice(BMDevice device) {
			logger.Debug("Killing {0} - {1}", device.GetDeviceType(), device.GetDeviceId());
			// The device is removed from the store before it is disposed.
			deviceStore.RemoveDevice(device);
			device.Dispose();
		}
		
		public virtual void Dispose() {
			// The timer exists only if StartAliveTimer ran. Otherwise this does nothing.
			if(checkAliveTimer != null)  {
				checkAliveTimer.Dispose();
			}
		}
		
		
		
		public virtual void HandleServerError(string msg) {
			
		}
	}
}
