using System;
using System.Timers;
using ObtaNo.Devices;
using ObtaNo.IO;
using UnityEngine;
using ObtaNo.Util.Logging;

namespace ObtaNo.Discovery {
	/// <summary>
	/// A discovery component that periodically removes devices whose last ping is too old. A
	/// System.Timers.Timer started in Awake calls CheckAlive every ALIVE_TIMER_FREQ ms on a
	/// thread-pool thread. CheckAlive scans the shared device store and passes the first stale
	/// device to KillDevice, which only raises DeviceKilled. StartDiscovery and StopDiscovery are
	/// virtual hooks. Dispose calls StopDiscovery and stops the timer.
	/// </summary>
	public class UnityAbstractDiscoveryService : MonoBehaviour, IDiscoveryService {
	
		protected static ILogger logger = ObtaNo.Util.Logging.LoggerFactory.GetLogger("AbstractDiscovery");
	
		public event DiscoveryCompleteEvent DiscoveryComplete;
		public event DeviceKilledEvent DeviceKilled;
		public event DeviceAddedEvent DeviceAdded;
	
		/// <summary>
		/// Staleness limits in milliseconds: keepAliveTimer applies to connected devices and
		/// pingAliveTimer to all others. Subclasses change them through the properties below.
		/// </summary>
		private int keepAliveTimer = SettingsManager.MAX_KEEPALIVE_TIMER;
		private int pingAliveTimer = SettingsManager.MAX_ALIVE_TIMER;
		protected System.Timers.Timer checkAliveTimer;
	
		protected IDeviceStore deviceStore;

		/// <summary>
		/// The alive timer starts on Awake, which the engine calls once per component (unlike the
		/// constructor), before any discovery begins, so CheckAlive can run while the store is
		/// still empty.
		/// </summary>
		protected void Awake() {
			StartAliveTimer();
			deviceStore = DeviceStore.GetInstance();
		}

		public virtual void StartDiscovery() {
		}

		public virtual void StopDiscovery() {
		}	
		
		public void Dispose() {		
			logger.Debug("DISPOSING DISCOVERY SERVICE");
			StopDiscovery();		
			if(checkAliveTimer != null) {
				checkAliveTimer.Stop();
			}
		}

		protected int KeepAliveTimer {
			get {return keepAliveTimer;}
			set {keepAliveTimer = value;}
		}

		protected int PingAliveTimer {
			get {return pingAliveTimer;}
			set {pingAliveTimer = value;}
		}

		protected virtual void StartAliveTimer() {
			checkAliveTimer = new Timer(SettingsManager.ALIVE_TIMER_FREQ);
			// Because no SynchronizingObject is set, Elapsed fires on a pool thread and not on
			// Unity's main thread.
			checkAliveTimer.Elapsed += new ElapsedEventHandler(CheckAlive);
			checkAliveTimer.Start();
		}

		
		protected virtual void CheckAlive(object sender, ElapsedEventArgs e) {
			long liveTime = System.DateTime.Now.Ticks;
			if (deviceStore.Size() > 0) {
				foreach(BMDevice device in deviceStore.ToList()) {
					if (device.GetActive()) {
						long timeAlive = liveTime - device.GetAlive().Ticks;
						System.TimeSpan timeAliveSpan = new System.TimeSpan(timeAlive);
				
						// For example, with a 3000 ms limit, a device last seen 3500 ms ago is
						// stale.
						int timer = (device.GetConnectionState() == ConnectionState.CONNECTED) ? KeepAliveTimer : PingAliveTimer;

						if((timeAliveSpan.Ticks / TimeSpan.TicksPerMillisecond) > timer) {
				
							//If not close enough to actual connection time, then the time out may actually be jsut for 
							if(device.GetConnectionState() == ConnectionState.CONNECTED) {
								long sinceConnectedTime = liveTime - device.GetConnectionTime().Ticks;						
								System.TimeSpan  sinceConnectedSpan = new System.TimeSpan(sinceConnectedTime);
								
								logger.Debug("Time since Connectiong: " + sinceConnectedTime / TimeSpan.TicksPerMillisecond);
								
								// A connected device within 2000 ms of connecting gets a grace
								// period. For example, a device that connected 1500 ms ago is
								// skipped and checked again on the next tick.
								if((sinceConnectedSpan.Ticks / TimeSpan.TicksPerMillisecond) < 2000) {
									continue;
								}
							}
							
			                logger.Debug("No ping received for {0}ms [{1}ms]", timeAliveSpan.Ticks / TimeSpan.TicksPerMillisecond, timer);
							KillDevice(device);
							// Only the first stale device is handled per tick. Any others wait for
							// later ticks.
							break;
						}
					}
				}
			}
		}
		
		public virtual void KillDevice(BMDevice device) {
            logger.Debug("Inside kilLDevice for AbstractDiscv");
			// With no subscriber, nothing removes the device, so it is found stale again on the
			// next tick.
			if (DeviceKilled != null) {
				DeviceKilled(device);
			} else {
			    logger.Debug("No DeviceKilled Found in AbstractDiscoveryService");
			}
		}
	}
}
