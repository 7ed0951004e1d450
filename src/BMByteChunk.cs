/*
 * Carries one slice of a larger byte set, tagged with the set id, the slice's start offset, its
 * chunk size and the set's total size, and writes these to a BMStream.
 */
using System;
using ObtaNo.IO;

using ObtaNo.Util.Logging;

public class BMByteChunk : BMExternalisable {

	private int chunkSize;
	private int startByte;
	private int totalSize;
	private string setId;
	private byte[] bytes;
	
	public BMByteChunk():base() { }

	public BMByteChunk(string setId, int startByte, int chunkSize, int totalBytes, byte[] bytes) : this() {
		this.setId = setId;
		this.bytes = bytes;
		this.startByte = startByte;
		this.totalSize = totalBytes;
		this.chunkSize = chunkSize;
	}
	
	/// <summary>
	/// Fields go out in a fixed order: set id as UTF, then start, chunk size and total as ints,
	/// then the raw bytes. A reader must consume them in that order.
	/// </summary>
	public void WriteExternal(BMStream output) {
		output.WriteUTF(setId);
		output.WriteInt(startByte);
		output.WriteInt(chunkSize);
		output.WriteInt(totalSize);
		output.WriteBytes(bytes);
	}
	
	
	
	public void ReadExternal(BMStream input) { }


	public override String ToString() {
		return "ByteChunk: " + setId + " " + startByte + " " + chunkSize + " " + totalSize;
	}
}
