namespace ObtaNo.IO
{
	/// <summary>
	/// A packet paired with the address it is to be sent to
	/// </summary>
	public class AddressedPacket
	{
		/// <summary>
		/// Pairs a queued packet with its destination so the send thread can route it later.
		/// </summary>
		public Packet Packet;
		public BMAddress Address;

		public AddressedPacket(Packet packet, BMAddress address)
		{
			this.Packet = packet;
			Address = address;
		}
	}
}
