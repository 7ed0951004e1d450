using System;
using ObtaNo.IO;

namespace ObtaNo.Devices
{
	/// <summary>
	/// A phone: besides the message channel it has the touch channel (1) and the acceleration
	/// channel (2).
	/// </summary>
	public class TouchDevice : BMDevice
	{
		public ITouchManager TouchManager;

		public TouchDevice()
		{
		}

		public TouchDevice(String deviceName, String deviceId) : base(deviceName, deviceId)
		{
		}

		public override void CreateChannels(BMAddress address)
		{
			base.CreateChannels(address);
			AddChannel(new TouchChannel(1));
			AddChannel(new AccelerationChannel(2));
		}
	}
}
