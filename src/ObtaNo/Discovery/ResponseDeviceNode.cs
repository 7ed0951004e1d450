namespace ObtaNo.Discovery
{
	/// <summary>
	/// One phone of the web registry's list; type is the DeviceType as a number in a string.
	/// </summary>
	public class ResponseDeviceNode
	{
		public string name;
		public string id;
		public string type;
		public string localAddress;
		public int unreliablePort;
		public int reliablePort;
	}
}
