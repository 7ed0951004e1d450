/*
 * Android touch device whose constructors both set its logger and device type, and which sends
 * vibrate and system-sound commands as fixed message strings.
 */
using System;

using ObtaNo.Util.Logging;

namespace ObtaNo.Devices
{
	public class Android : TouchDevice
	{
		public Android()
		{ 
			Init();
		}
		
		public Android(String deviceName, String deviceId)
			: base(deviceName, deviceId)
		{ 
			Init();
		}
		
		/// <summary>
		/// Virtual and called from constructors, so an override runs before a subclass's own
		/// constructor body.
		/// </summary>
		protected virtual void Init() { 
			logger = LoggerFactory.GetLogger("Android");
			deviceType = DeviceType.Android;
		}
		
		
		public void Vibrate() {
			SendMessage(VIBRATE_MESSAGE);
		}
		
		public void PlaySystemSound() {
			SendMessage(SYSTEM_SOUND_MESSAGE);	
		}
		
		
		private static String VIBRATE_MESSAGE = "vibrate";
		private static String SYSTEM_SOUND_MESSAGE = "playSystemSound";
	}
}
