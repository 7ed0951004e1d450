using System;

namespace ObtaNo.Devices
{
	/// <summary>
	/// Stands for the registry server: its message channel takes the registry's calls.
	/// </summary>
	public class ServerDevice : BMDevice
	{
		public ServerDevice()
		{
			deviceType = DeviceType.Server;
		}

		public ServerDevice(String deviceId) : base("Server", deviceId)
		{
			deviceType = DeviceType.Server;
		}
	}
}
