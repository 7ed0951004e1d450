/*
 * The game's own device, of the Unity kind. Only the named constructor switches to a UnityDevice
 * logger; the other constructor keeps the base logger.
 */
using System;

using ObtaNo.Util.Logging;

namespace ObtaNo.Devices
{
	/// <summary>
	/// The game's own device.
	/// </summary>
	public class UnityDevice : BMDevice
	{
		public UnityDevice()
		{
			deviceType = DeviceType.Unity;
		}

		public UnityDevice(String deviceName, String deviceId) : base(deviceName, deviceId)
		{
			logger = LoggerFactory.GetLogger("UnityDevice");
			deviceType = DeviceType.Unity;
		}
	}
}
