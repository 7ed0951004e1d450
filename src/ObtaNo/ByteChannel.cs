using System;
using ObtaNo;
using ObtaNo.IO;
namespace ObtaNo {
	/// <summary>
	/// A send-only channel on id 5 using reliable ordered delivery. Incoming packets are not read
	/// here, and ReadPacket throws.
	/// </summary>
	public class ByteChannel:NetChannel {
		public ByteChannel() : base(5) {
			reliability = ConnectionReliability.RELIABLE_ORDERED;
		}
		
		public override void ReadPacket (Packet packet)
        {
            throw new NotSupportedException();
        }
		
		/// <summary>
		/// sends the bytes to host. they will be chunked into reliablepackets and sent. 
		/// each packet containes the bytes for the array and where in the array this chunk is.
		/// </summary>
		/// <param name="toDevice">
		/// To device.
		/// </param>
		/// <param name="setId">
		/// Set identifier.
		/// </param>
		/// <param name="bytes">
		/// Bytes.
		/// </param>
		/// <param name="chunkSize">
		/// Chunk size.
		/// </param>
		public void SendBytes (BMDevice toDevice, string setId, byte[] bytes, int chunkSize) {
			
			// break up the array into chunkSize sets
			for(int i=0;i<bytes.Length;i+=chunkSize) {
				// The last chunk may be short. For 10 bytes with chunkSize 4, the offsets are 0, 4
				// and 8 with sizes 4, 4 and 2. An empty array sends nothing. chunkSize must be
				// above zero or the loop never advances.
				int chunkCount = Math.Min(bytes.Length-i, chunkSize);
				byte[] chunk = new byte[chunkCount];
				Array.Copy(bytes, i, chunk, 0, chunkCount);

				// make a new packet with the bytes not the values...cause there is metadata
				Packet p = new Packet();
				p.PacketType = PacketType.DATA;
				p.Channel = Channel;
				// Each chunk carries the set id, its offset, its length and the total length, so
				// the receiver can place it within the whole array.
				p.Message = new BMByteChunk(setId, i, chunkCount, bytes.Length, chunk);

				this.SendPacket(p, toDevice);
			}

		}
	}

}
