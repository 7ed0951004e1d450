/*
 * A phone of the Palm kind. Both constructors call Init, which sets the logger name and the device
 * type.
 */
using System;

using ObtaNo.Util.Logging;

namespace ObtaNo.Devices
{
	public class PalmDevice : TouchDevice
	{
		public PalmDevice()
		{ 
			Init();
		}
		
		public PalmDevice(String deviceName, String deviceId)
			: base(deviceName, deviceId)
		{ 
			Init();
		}
		
		protected virtual void Init() { 
			logger = LoggerFactory.GetLogger("PalmDevice");
			deviceType = DeviceType.Palm;
		}
	}
}
