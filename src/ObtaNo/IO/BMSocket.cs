/*
 * Contract for a socket that carries Packets to BMAddresses, and for listeners that receive its
 * packets, its connection changes and its failures.
 */
namespace ObtaNo.IO
{
	public interface BMSocket
	{
		void AddListener(ISocketListener listener);
		void RemoveListener(ISocketListener listener);
		/// <summary>
		/// BMDevice.Dispose leaves a socket open when this returns true.
		/// </summary>
		bool isSharedConnection();
		void ConnectSocket(BMAddress address);
		void BindSocket(BMAddress address);
		void WaitForData();
		void BeginWaitingForData();
		void Send(Packet packet, BMAddress address);
		void Dispose();
		bool GetConnected();
	}

	public interface ISocketListener
	{
		void ProcessPacket(Packet packet);
		void SocketConnected(BMSocket socket, bool connected);
		void SocketFailed(BMSocketException e);
	}
}
