/*
 * Holds global tuning values and version rules as static fields, plus one live instance that owns
 * the device store and a list of listener objects. Each construction replaces the static Instance,
 * and Dispose clears the store and resets Instance to null. ConnectionChanged maps a device's new
 * connection state to an event method name. It then calls that method by reflection on each
 * registered listener, so listeners need no shared interface, only a method of that name that
 * takes the device.
 */
using System;
using System.Collections;
using System.Reflection;

using ObtaNo.Devices;
using ObtaNo.IO;

using ObtaNo.Util.Logging;

namespace ObtaNo {
	public sealed class SettingsManager {
		
		// set before running
		public static string UID = "DEFAULT_APPLICATION";
		
		// advanced constants
		public static int WRITE_BUFFER_SIZE = 1024;
		public static int READ_BUFFER_SIZE = 1024;
		public static string DEVELOPER_KEY = "";
		public static int ALIVE_TIMER_FREQ = 200;
		public static int MAX_ALIVE_TIMER = 4000;
		public static int MAX_KEEPALIVE_TIMER = 2000;
		public static int PING_TIMER_FREQ = 1000;
		public static int KEEP_ALIVE_TIMER_FREQ = 200;
		public static int MIN_TCP_PORTRANGE = 9055;
		public static int MAX_TCP_PORTRANGE = 10455;

		public static int READ_RECEIVE_QUEUE_RATE = 2;
		/// <summary>
		/// Copied once during type initialization. Changing READ_RECEIVE_QUEUE_RATE later leaves
		/// this value as it was.
		/// </summary>
		public static int READ_SEND_QUEUE_RATE = READ_RECEIVE_QUEUE_RATE;
		
		public static double MAX_RTT = 0.7;
		
		public static int FLOOD_TIMER_DURATION = 2000;
	
		private static ILogger log = LoggerFactory.GetLogger("ObtaNo");
		
		public static readonly Version VERSION = new Version(0, 9, 0);
		private static Version _required = new Version(0, 9, 0);
		public static Version REQUIRED_VERSION {
			get { return _required; }
			private set { 
				_required = value;
			}
		}
		public static void SetRequiredVersion(Version v) {
			// The requirement can only rise. Asking for 0.8.0 while 0.9.0 is set logs an error and
			// keeps 0.9.0, while an equal or higher version is accepted.
			if (v.CompareTo(REQUIRED_VERSION) < 0) {
				log.Error ("Your minimum version must be greater than {0}", REQUIRED_VERSION);
			} else
				REQUIRED_VERSION = v;
		}
		public static readonly Version LIB_MIN_VERSION = new Version (0, 9, 0);
		
		//flag for seriously fun controller
		public static bool isSeriouslyFunControlled = false;
		internal static string SFCUID = "YOUR_APP_ID";
		
		public static string GetVersion() {
			// ToString(3) yields major.minor.build, for example 0.9.0.
			return VERSION.ToString(3);
		}

		public SettingsManager (IDeviceStore deviceStore) {
			// Each new SettingsManager becomes the static Instance, replacing any earlier one.
			instance = this;
			this.deviceStore = deviceStore;
			listeners = new ArrayList();
		}
		
		public void AddListener(object listener) {
			lock(listeners.SyncRoot) listeners.Add(listener);
		}
		
		public void RemoveListener(Object listener) {
			lock(listeners.SyncRoot) {
				if(listeners.Contains(listener)) {
					listeners.Remove(listener);
				}
			}
		}
		
		protected void UpdateListeners(Object target, String method, Object[] args) {
			try {
				// Failures are logged and swallowed, including a listener that lacks the method.
				// The remaining listeners still get called.
				target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args);
			} catch (Exception e) {
				log.Error("Error Invoking method on Listener - {0}", e.Message);
			}
		}
		
        public void ConnectionChanged(INetConnection connection, BMDevice device, ConnectionState fromState, ConnectionState toState) {
			log.Info("Device of type {0} has changed connection state from to {1} to {2}", device, fromState, toState);
            String eventString = "";
            // Only CONNECTED, DISCONNECTED and AVAILABLE produce an event. Other states are logged
            // and go no further.
            switch(toState) {
        	case ConnectionState.CONNECTED:
				eventString = "OnDeviceConnected";
                break;
        	case ConnectionState.DISCONNECTED:
                eventString = "OnDeviceDisconnected";
                break;
        	case ConnectionState.AVAILABLE:
				eventString = "OnDeviceAvailable";
				break;
        	default:
                break;
            }

            if(eventString != "") {
				// Listeners are called on a copy of the list, so a listener may add or remove
				// listeners during the callback.
				lock(listeners.SyncRoot) { 
                	foreach(object obj in listeners.ToArray()) {
                    	Object[] args = new Object[] { device } ;
                    	UpdateListeners(obj, eventString, args);
                	}
				}
            }
        }

		public void ConnectDevice(BMDevice device) {
			log.Debug("Connecting device {0}", device.GetDeviceType());
		}		
		
		

		public void Dispose() {
			// Clears the store before dropping Instance. Instance then reads null until another
			// SettingsManager is constructed.
			if(deviceStore != null)
			{
				deviceStore.Clear();
			}
            instance = null;
		}

		public IDeviceStore GetDeviceStore() {
			return deviceStore;
		}
		
		public static SettingsManager Instance {
			get {
				return instance;
			}
		}
		
		private IDeviceStore deviceStore;
		
        public ArrayList listeners;
        
        private static SettingsManager instance;
	}
}
