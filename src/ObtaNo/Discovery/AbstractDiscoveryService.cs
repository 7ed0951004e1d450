/*
 * Base discovery service that exposes device-added, discovery-complete and device-killed events,
 * and from construction on polls the shared device store on a System.Timers timer to drop devices
 * that have gone quiet. StartDiscovery and StopDiscovery are empty hooks. Dispose calls
 * StopDiscovery, then stops the timer. Events are raised synchronously, so DeviceKilled fires on
 * the timer's thread.
 */
using System;
using ObtaNo.IO;
using System.Collections.Generic;
using ObtaNo.Util;
using UnityEngine;
using System.Timers;
using ObtaNo.Util.Logging;
using ObtaNo.Devices;

namespace ObtaNo.Discovery
{
	public class AbstractDiscoveryService : IDiscoveryService
	{
		public event DiscoveryCompleteEvent DiscoveryComplete;
		public event DeviceKilledEvent DeviceKilled;
		public event DeviceAddedEvent DeviceAdded;
		
		protected static ILogger logger = LoggerFactory.GetLogger ("AbstractDiscovery");

		protected Timer checkAliveTimer;
		protected IDeviceStore deviceStore;
		/// <summary>
		/// Both limits are in milliseconds and are compared in CheckAlive with the time since a
		/// device was last heard from.
		/// </summary>
		private int keepAliveTimer = SettingsManager.MAX_KEEPALIVE_TIMER;
		private int pingAliveTimer = SettingsManager.MAX_ALIVE_TIMER;

		public AbstractDiscoveryService ()
		{
			StartAliveTimer ();
			deviceStore = DeviceStore.GetInstance ();
		}

		public virtual void StartDiscovery()
		{
		}

		public virtual void StopDiscovery()
		{
		}
		
		public virtual void Dispose()
		{
			StopDiscovery();
			
			if(checkAliveTimer != null)
				checkAliveTimer.Stop();
		}

		protected void HandleDeviceAdded (BMDevice device)
		{
			if (DeviceAdded != null)
				DeviceAdded (device);
		}

		protected void HandleDiscoveryComplete (List<BMDevice> devices)
		{
			if (DiscoveryComplete != null)
				DiscoveryComplete (devices);
		}

		protected int KeepAliveTimer{
		    get{ return keepAliveTimer; }
			set{ keepAliveTimer = value; }
		}
		
		protected int PingAliveTimer{
			get{ return pingAliveTimer; }
			set{ pingAliveTimer = value; }
		}
		
		protected virtual void StartAliveTimer() {
			checkAliveTimer = new System.Timers.Timer(SettingsManager.ALIVE_TIMER_FREQ);
			checkAliveTimer.Elapsed += CheckAlive;
			checkAliveTimer.Start();
		}
		
		/// <summary>
		/// Each tick walks the store's list. For each active device it uses the keep-alive limit if
		/// the device is connected, or the ping limit otherwise. A device over its limit is killed,
		/// unless it is connected and its connection is under 2000 ms old. The loop stops after the
		/// first kill, so at most one device is dropped per tick.
		/// </summary>
		protected virtual void CheckAlive(object sender, ElapsedEventArgs e) {
			long currentTime = System.DateTime.Now.Ticks;
			if (deviceStore.Size() > 0) {
				foreach (BMDevice device in deviceStore.ToList()) {
					if (device.GetActive()) {
						long elapsed = currentTime - (device.GetAlive().Ticks);
						TimeSpan elapsedTime = new TimeSpan (elapsed);
						// if we havent heard anything from the server kill it
						int timer = device.GetConnectionState() == ConnectionState.CONNECTED ? KeepAliveTimer : PingAliveTimer;
						// With a 3000 ms limit, a connected device last heard 4000 ms ago is
						// spared if it connected 1500 ms ago, and killed if it connected 10 s ago.
						if (elapsedTime.Ticks / TimeSpan.TicksPerMillisecond > timer) {
							if ( device.GetConnectionState() == ConnectionState.CONNECTED ){
								long elapsedConnection = currentTime - device.GetConnectionTime().Ticks;
								TimeSpan connectionTime = new TimeSpan(elapsedConnection);
								logger.Debug ("Time since Connectiong: " + (elapsedConnection / TimeSpan.TicksPerMillisecond));
								if ( connectionTime.Ticks / TimeSpan.TicksPerMillisecond < 2000 ){
									continue;
								}
							}
							logger.Debug ("No data received for {0}ms [{1}ms]", (elapsedTime.Ticks / TimeSpan.TicksPerMillisecond), timer);
							KillDevice(device);
							break;
						}
					}
				}
			}
		}

		public virtual void KillDevice (BMDevice device)
		{
			if (DeviceKilled != null) {
				DeviceKilled(device);
			}
		}
		
	}
}
