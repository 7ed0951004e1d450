using System;
using System.Text;

namespace ObtaNo.IO
{
	/// <summary>
	/// Summary description for Invocation Parameter
	/// </summary>
	public class BMParameter : BMExternalisable
	{
		#region Instance Variables

		/// <summary>
		/// The value of this object
		/// </summary>
		private object val;

		#endregion
		
		/// <summary>
		/// Constructor 
		/// </summary>
		public BMParameter()
		{
			// no-op
		}

		/// <summary>
		/// Constructor
		/// 
		/// Stores the given object as a BMParameter
		/// </summary>
		/// <param name="val">An object to be packaged for sending</param>
		public BMParameter(Object val)
		{
			this.val = val;
		}

		#region Externalisable Methods

		/// <summary>
		/// Reads the following object from the stream and serializes it into an object
		/// </summary>
		/// <param name="stream">The stream containing object data</param>
		public void ReadExternal(BMStream stream) {		
			// The type tag always comes first. An unknown tag reads no value and leaves val as it
			// was, null for a new instance.
			string type = stream.ReadUTF();
			// i=Int, I=UInt, s=Short, S=UShort, f=Float, d=Double, B=Boolean, *=String, @=Object
			switch (type) {
				case "i":
					val = stream.ReadInt();
					break;
				case "I":
					val = stream.ReadUnsignedInt();
					break;
				case "s":
					val = stream.ReadShort();
					break;
				case "S":
					val = stream.ReadUnsignedShort();
					break;
				case "f":
					val = stream.ReadFloat();
					break;
				case "d":
					val = stream.ReadDouble();
					break;
				case "B":
					val = stream.ReadBoolean();
					break;
				case "*":				
					val = stream.ReadUTF();
					break;
				case "@":
					val = stream.ReadObject();
					break;
			}
		}

		/// <summary>
		/// Writes the current object to the stream for sending
		/// </summary>
		/// <param name="stream">A stream that will contain the object data</param>
		public void WriteExternal(BMStream stream) {
			// val must not be null here: GetType throws before anything is written.
			Type type = val.GetType();
			string encoding = BMRegistry.GetEncodingForType(type.Name);
			stream.WriteUTF(encoding);

			// Externalisable values are written whole after the tag; everything else goes through
			// the switch below.
			if (val is BMExternalisable) {
				// write as object
				stream.WriteObject(val);
			} else {
				// write primitives here
				byte[] bytes = null;

				// BitConverter writes in the machine's byte order, so the reading side must decode
				// in the same layout. A type not listed here writes only its tag.
				switch (type.Name) {
					case "Int16":
						bytes = BitConverter.GetBytes((Int16)val);
						break;
					case "UInt16":
						bytes = BitConverter.GetBytes((UInt16)val);
						break;
					case "Int32":
						bytes = BitConverter.GetBytes((int)val);
						break;
					case "UInt32":
						bytes = BitConverter.GetBytes((uint)val);
						break;
					case "Single":
						bytes = BitConverter.GetBytes((Single)val);
						break;
					case "Double":
						bytes = BitConverter.GetBytes((Double)val);
						break;
					case "Boolean":
						// BitConverter writes a Boolean as a single byte.
						bytes = BitConverter.GetBytes((Boolean)val);
						break;
					case "String":
						byte[] sbytes = new UTF8Encoding().GetBytes((String)val);
						// The length is written as 16 bits. Strings over 32767 UTF-8 bytes wrap to
						// a negative length, because the cast is unchecked.
						stream.WriteShort((Int16)sbytes.Length);
						stream.WriteBytes(sbytes);
						break;
				}

				if (bytes != null) {
					stream.WriteBytes(bytes);			
				}
			}

		}

		#endregion

		#region Properties

		public Object Value {
			get {return val;}
			set {val = value;}
		}

		#endregion
	}
}
