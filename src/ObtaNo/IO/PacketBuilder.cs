/*
 * Builds bare ACK packets carrying only a device id and channel, with no message object.
 */
namespace ObtaNo.IO
{
	public sealed class PacketBuilder
	{
		public static Packet BuildAckPacket(string deviceId, int channel) {
			Packet ackPacket = new Packet();
			ackPacket.PacketType = PacketType.ACK;
			ackPacket.DeviceId = deviceId;
			ackPacket.Channel = channel;
			return ackPacket;
		}
	}
}
