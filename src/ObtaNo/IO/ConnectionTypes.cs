namespace ObtaNo.IO
{
	public enum PacketType { DATA, ACK, PING, KEEP_ALIVE, ECHO }

	public enum ConnectionReliability { UNRELIABLE, RELIABLE_ORDERED }

	/// <summary>
	/// In this order: NetChannel.Connect compares states with &lt;.
	/// </summary>
	public enum ConnectionState { NOT_CONNECTED, AVAILABLE, CONNECTING, CONNECTED, DISCONNECTED }
}
