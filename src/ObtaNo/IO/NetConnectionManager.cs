/*
 * Keeps a list of INetConnection transports and forwards connect and disconnect requests to the
 * connection that each device reports through GetConnection. AddConnection adds a transport only
 * if it is not already in the list.
 */
using System;
using System.Threading;
using ObtaNo.Discovery;
using ObtaNo.Devices;
using ObtaNo.IO;
using ObtaNo.Util.Logging;
namespace ObtaNo.IO {
	public class NetConnectionManager : INetConnection { 
		
		public event DeviceConnectionStateEvent DeviceStateChange;
		
		private static ILogger logger = LoggerFactory.GetLogger("ConnectionManager");			
		
		private System.Collections.Generic.List<INetConnection> connections = new System.Collections.Generic.List<INetConnection>();
	
		System.Threading.Timer checkAliveTimer;
		
		IDeviceStore deviceStore;
		
		public static bool disposing = false;
		
		public NetConnectionManager() {
		}

		public void ProcessPacket(Packet packet) {
			
		}
		
		public void SendPacket(Packet packet, BMAddress address) {
				
		}
		
		public void SendPacketToAllDevices(Packet packet) {
		}

		public void ConnectDevice(BMDevice device) {			
			// The transport used depends only on the device, not on the connections list.
			device.GetConnection().ConnectDevice(device);
		}
		
		public void DisconnectDevice(BMDevice device) {
			//Delegate the call down to the proper connection class
			device.GetConnection().DisconnectDevice(device);
		}
		
		public void AddConnection(INetConnection connection) {
			// Duplicates are detected by Contains, which uses the connection's Equals.
			if(!connections.Contains(connection)) {
				connections.Add(connection);
			}		
		}
		
		public void HandleServerError(string msg) {
			
		}
		
		public void SendPacket(Packet packet, BMDevice toDevice) {
		}
	}
}
