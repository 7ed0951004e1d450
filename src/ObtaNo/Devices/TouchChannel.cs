using ObtaNo.IO;

namespace ObtaNo.Devices
{
	/// <summary>
	/// Unreliable channel whose packets carry every current touch; they go to the device's touch
	/// manager when one is set.
	/// </summary>
	public class TouchChannel : NetChannel
	{
		public TouchChannel(int channel) : base(channel)
		{
			reliability = ConnectionReliability.UNRELIABLE;
			Connect();
		}

		public override void ReadPacket(Packet packet)
		{
			TouchList touches = packet.Message as TouchList;
			ITouchManager manager = ((TouchDevice)Device).TouchManager;
			if (touches != null && manager != null) {
				manager.SetTouches(touches.ToArray());
			}
		}
	}
}
