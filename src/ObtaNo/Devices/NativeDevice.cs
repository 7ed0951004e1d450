/*
 * A phone of the Native kind. Both constructors call Init, which sets the logger name and the
 * device type.
 */
using System;

using ObtaNo.Util.Logging;

namespace ObtaNo.Devices
{
	public class NativeDevice : TouchDevice
	{
		public NativeDevice()
		{ 
			Init();
		}
		
		public NativeDevice(String deviceName, String deviceId)
			: base(deviceName, deviceId)
		{ 
			Init();
		}
		
		protected virtual void Init() { 
			logger = LoggerFactory.GetLogger("NativeDevice");
			deviceType = DeviceType.Native;
		}
	}
}
