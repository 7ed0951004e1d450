/*
 * A phone of the iPhone kind. Both constructors call Init, which sets its logger name and device
 * type.
 */
using System;

using ObtaNo.Util.Logging;

namespace ObtaNo.Devices
{
	public class iPhone : TouchDevice
	{
		public iPhone()
		{ 
			Init();
		}
		
		public iPhone(String deviceName, String deviceId)
			: base(deviceName, deviceId)
		{ 
			Init();
		}
		
		protected virtual void Init() { 
			logger = LoggerFactory.GetLogger("iPhone");
			deviceType = DeviceType.iPhone;
		}
	}
}
