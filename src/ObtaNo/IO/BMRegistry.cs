using System;
using ObtaNo.Devices;

namespace ObtaNo.IO
{
	/// <summary>
	/// The class ids of every type that travels on the wire; a device's id tells its subclass.
	/// </summary>
	public static class BMRegistry
	{
		private static readonly Type[] types = {
			null,
			typeof(Packet), typeof(BMInvoke), typeof(BMParameter), typeof(BMAddress),
			typeof(BMAddressList), typeof(PingMessage), typeof(AckPacket), typeof(BMRegistryInfo),
			typeof(AccelerationState), typeof(BMByteChunk), typeof(TouchList), typeof(TouchState),
			typeof(iPhone), typeof(Android), typeof(UnityDevice), typeof(PalmDevice),
			typeof(NativeDevice), typeof(ServerDevice)
		};

		/// <summary>
		/// 0 and unknown ids give null.
		/// </summary>
		public static Type GetType(short id)
		{
			return id > 0 && id < types.Length ? types[id] : null;
		}

		public static short GetId(Type type)
		{
			int id = Array.IndexOf(types, type);
			if (id <= 0) {
				throw new BMStreamException("No class id for " + type.Name);
			}
			return (short)id;
		}

		/// <summary>
		/// The letter BMParameter writes before a value of this type.
		/// </summary>
		public static string GetEncodingForType(string typeName)
		{
			switch (typeName) {
				case "Int32": return "i";
				case "UInt32": return "I";
				case "Int16": return "s";
				case "UInt16": return "S";
				case "Single": return "f";
				case "Double": return "d";
				case "Boolean": return "B";
				case "String": return "*";
			}
			return "@";
		}
	}
}
