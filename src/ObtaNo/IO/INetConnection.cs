/*
 * Declares what a connection offers: attaching and detaching devices, processing packets, sending
 * them to an address, one device or every device, and reporting server errors, with three callback
 * delegate types.
 */
namespace ObtaNo.IO
{
	public interface INetConnection
	{
		void ConnectDevice(BMDevice device);
		void DisconnectDevice(BMDevice device);
		void ProcessPacket(Packet packet);
		void SendPacket(Packet packet, BMAddress address);
		void SendPacket(Packet packet, BMDevice device);
		void SendPacketToAllDevices(Packet packet);
		void HandleServerError(string msg);
	}

	public delegate void DeviceConnectionStateEvent(INetConnection connection, BMDevice device, ConnectionState fromState, ConnectionState toState);

	public delegate void ServerErrorEvent(ObtaNoException exception);

	public delegate void FloodWarningEvent(bool flooding);
}
