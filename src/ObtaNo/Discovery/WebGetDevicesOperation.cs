/*
 * Fetches this app's device list from the web registry in one blocking HTTP GET. Each JSON entry
 * becomes a device of its numbered kind, with channels at the given address and its state set to
 * AVAILABLE. Any failure, whether in the request, the JSON, a type number or an address, is logged
 * and reported as a null list rather than a partial one.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using LitJson;
using ObtaNo.Devices;
using ObtaNo.IO;
using ObtaNo.Util.Logging;

namespace ObtaNo.Discovery
{
	/// <summary>
	/// Asks the web registry for the phones of this app and raises DiscoveryComplete with them, or
	/// with null when the list cannot be had.
	/// </summary>
	public class WebGetDevicesOperation : IDiscoveryOperation
	{
		private static ILogger log = LoggerFactory.GetLogger("WebGetDevicesOperation");
		private static HttpClient client = new HttpClient();
		private string url;

		public event DiscoveryCompleteEvent DiscoveryComplete;

		public WebGetDevicesOperation(string url)
		{
			this.url = url;
		}

		public void Execute()
		{
			List<BMDevice> devices = null;
			try {
				// .Result blocks the calling thread until the body arrives; the app id is escaped
				// before it goes into the query.
				string body = client.GetStringAsync(url + "?action=list&app=" + Uri.EscapeDataString(SettingsManager.UID)).Result;
				devices = new List<BMDevice>();
				foreach (ResponseDeviceNode node in JsonMapper.ToObject<ResponseDeviceNode[]>(body)) {
					BMDevice device = DeviceFactory.GetFactory((DeviceType)int.Parse(node.type)).NewDevice(node.name, node.id);
					device.CreateChannels(new BMAddress(IPAddress.Parse(node.localAddress), node.unreliablePort, node.reliablePort));
					device.UpdateConnectionState(ConnectionState.AVAILABLE);
					devices.Add(device);
				}
			} catch (Exception e) {
				log.Error("Could not get the devices from {0}: {1}", url, e.Message);
				// Resets the list so that entries built before the failure are not reported.
				devices = null;
			}
			if (DiscoveryComplete != null) {
				DiscoveryComplete(devices);
			}
		}
	}
}
