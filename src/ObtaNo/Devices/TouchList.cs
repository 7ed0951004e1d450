using System.Collections.Generic;
using ObtaNo.IO;

namespace ObtaNo.Devices
{
	/// <summary>
	/// Every current touch of a phone, sent as one message on the touch channel.
	/// </summary>
	public class TouchList : BMExternalisable
	{
		private TouchState[] list;

		public TouchList()
		{
		}

		public TouchList(TouchState[] list)
		{
			this.list = list;
		}

		public TouchState[] ToArray()
		{
			return list;
		}

		public void ReadExternal(BMStream stream)
		{
			int length = stream.ReadInt();
			List<TouchState> items = new List<TouchState>();
			for (int i = 0; i < length; ++i) {
				items.Add((TouchState)stream.ReadObject());
			}
			list = items.ToArray();
		}

		public void WriteExternal(BMStream stream)
		{
			stream.WriteInt(list.Length);
			foreach (TouchState touch in list) {
				stream.WriteObject(touch);
			}
		}
	}
}
