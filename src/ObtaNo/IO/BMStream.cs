/*
 * Reads and writes primitives, UTF-8 strings and registered objects on a byte array. One position
 * serves both directions, so a read made right after writes starts at the end of what was written.
 * Objects go through BMRegistry class ids and their own WriteExternal and ReadExternal. Trim
 * copies the written bytes behind a four-byte count, ready to send.
 */
using System;
using System.Text;

namespace ObtaNo.IO
{
	/// <summary>
	/// A byte buffer with one position for reads and writes. Primitives are in the machine's byte
	/// order, as BitConverter gives them; a write past the end grows the buffer to exactly the bytes
	/// needed.
	/// </summary>
	public class BMStream
	{
		private byte[] buffer;
		private int position = 0;
		/// <summary>
		/// The highest position written so far, or the whole array when the stream is built from
		/// bytes; Trim sends only this many bytes.
		/// </summary>
		private int length = 0;

		/// <summary>
		/// The buffer starts at the size given by the settings, but length stays 0 until something
		/// is written.
		/// </summary>
		public BMStream() : this(SettingsManager.WRITE_BUFFER_SIZE)
		{
		}

		public BMStream(int size)
		{
			buffer = new byte[size];
		}

		public BMStream(byte[] bytes)
		{
			// The caller's array is used as is, so writes to this stream change that array.
			buffer = bytes;
			length = bytes.Length;
		}

		public byte[] Buffer {
			get { return buffer; }
		}

		/// <summary>
		/// One frame for a stream socket: the count of bytes written, then those bytes.
		/// </summary>
		public BMStream Trim()
		{
			// For 10 written bytes this gives a 14-byte stream: the count 10 as an int, then the
			// bytes. The size is exact, so no resize happens.
			BMStream trimmed = new BMStream(length + 4);
			trimmed.WriteInt(length);
			trimmed.WriteBytes(buffer, 0, length);
			return trimmed;
		}

		#region Writing

		public void WriteBytes(byte[] bytes)
		{
			WriteBytes(bytes, 0, bytes.Length);
		}

		private void WriteBytes(byte[] bytes, int offset, int count)
		{
			// The buffer grows to exactly the size needed, so each growing write copies the whole
			// buffer once.
			if (position + count > buffer.Length) {
				Array.Resize(ref buffer, position + count);
			}
			Array.Copy(bytes, offset, buffer, position, count);
			position += count;
			length = Math.Max(length, position);
		}

		public void WriteInt(int value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		public void WriteShort(short value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		public void WriteDouble(double value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		public void WriteBoolean(bool value)
		{
			WriteBytes(BitConverter.GetBytes(value));
		}

		public void WriteUTF(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			// The byte count is cast to short. A string of 40000 bytes is written with the count
			// -25536, and ReadUTF then throws in Take.
			WriteShort((short)bytes.Length);
			WriteBytes(bytes);
		}

		/// <summary>
		/// The class id of the object (0 for null), then the object's own fields.
		/// </summary>
		public void WriteObject(object obj)
		{
			if (obj == null) {
				WriteShort(0);
				return;
			}
			// GetId throws for an unregistered type, and the cast throws for a type that is not
			// BMExternalisable.
			WriteShort(BMRegistry.GetId(obj.GetType()));
			((BMExternalisable)obj).WriteExternal(this);
		}

		#endregion

		#region Reading

		private int Take(int count)
		{
			// Bounds are checked against the array size, not against length, so a pre-sized buffer
			// can be read into bytes never written.
			if (count < 0 || position + count > buffer.Length) {
				throw new BMStreamException("Read of " + count + " bytes at " + position + " passes the end of " + buffer.Length);
			}
			int start = position;
			position += count;
			return start;
		}

		public int ReadInt()
		{
			return BitConverter.ToInt32(buffer, Take(4));
		}

		public uint ReadUnsignedInt()
		{
			return BitConverter.ToUInt32(buffer, Take(4));
		}

		public short ReadShort()
		{
			return BitConverter.ToInt16(buffer, Take(2));
		}

		public ushort ReadUnsignedShort()
		{
			return BitConverter.ToUInt16(buffer, Take(2));
		}

		public long ReadLong()
		{
			return BitConverter.ToInt64(buffer, Take(8));
		}

		public float ReadFloat()
		{
			return BitConverter.ToSingle(buffer, Take(4));
		}

		public double ReadDouble()
		{
			return BitConverter.ToDouble(buffer, Take(8));
		}

		public bool ReadBoolean()
		{
			return BitConverter.ToBoolean(buffer, Take(1));
		}

		public string ReadUTF()
		{
			int count = ReadShort();
			return Encoding.UTF8.GetString(buffer, Take(count), count);
		}

		public object ReadObject()
		{
			return ReadObject(false);
		}

		public object ReadObject(bool logging)
		{
			short id = ReadShort();
			// A class id of 0 marks a null object, as WriteObject writes it.
			if (id == 0) {
				return null;
			}
			Type type = BMRegistry.GetType(id);
			if (type == null) {
				throw new BMStreamException("Unknown class id " + id);
			}
			// Activator needs a parameterless constructor on the registered type; the object then
			// fills its fields from the bytes that follow.
			BMExternalisable obj = (BMExternalisable)Activator.CreateInstance(type);
			obj.ReadExternal(this);
			return obj;
		}

		#endregion
	}
}
