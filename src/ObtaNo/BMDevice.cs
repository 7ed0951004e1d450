/*
 * Base state for every device: id, name, type, connection state and the numbered channels it
 * receives on. Each device starts with message channel 3. ProcessPacket routes incoming packets by
 * channel number, and Send hands outgoing packets to the connection, silently doing nothing when
 * none is set. Dispose marks the device inactive, disposes every channel and closes its socket
 * unless the socket is shared. Only the id and the name are serialised, so the type and the
 * channels come from the subclass chosen by the class id and from CreateChannels.
 */
using System;
using System.Collections.Generic;
using ObtaNo.IO;
using ObtaNo.Util.Logging;

namespace ObtaNo
{
	/// <summary>
	/// Base of every device. Written as its id and name; the class id tells the subclass.
	/// </summary>
	public class BMDevice : BMExternalisable
	{
		protected ILogger logger = LoggerFactory.GetLogger("BMDevice");
		protected DeviceType deviceType;
		protected string deviceId;
		protected string deviceName;

		public MessageChannel MessageHandler;

		/// <summary>
		/// Keyed by channel number; adding a second channel with the same number replaces the first
		/// without disposing it.
		/// </summary>
		private Dictionary<int, NetChannel> channels = new Dictionary<int, NetChannel>();
		private ConnectionState connectionState = ConnectionState.NOT_CONNECTED;
		private DateTime connectionTime;
		/// <summary>
		/// Starts at construction time and changes only through SetAlive.
		/// </summary>
		private DateTime alive = DateTime.Now;
		private bool active = true;
		private bool visible = true;
		private BMAddress address;
		private INetConnection connection;
		private BMSocket socket;

		public BMDevice()
		{
			MessageHandler = new MessageChannel(3);
			AddChannel(MessageHandler);
		}

		/// <summary>
		/// The chained this() call runs first, so the message channel exists before the name and id
		/// are set.
		/// </summary>
		public BMDevice(string name, string id) : this()
		{
			deviceName = name;
			deviceId = id;
		}

		public string GetDeviceId() { return deviceId; }

		public string GetDeviceName() { return deviceName; }

		public DeviceType GetDeviceType() { return deviceType; }

		public ConnectionState GetConnectionState() { return connectionState; }

		public void UpdateConnectionState(ConnectionState state)
		{
			// The time is taken only on the change into CONNECTED, so repeated CONNECTED updates
			// keep the first connection time.
			if (state == ConnectionState.CONNECTED && connectionState != ConnectionState.CONNECTED) {
				connectionTime = DateTime.Now;
			}
			connectionState = state;
		}

		public DateTime GetConnectionTime() { return connectionTime; }

		public BMAddress GetAddress() { return address; }

		public void SetAddress(BMAddress address) { this.address = address; }

		/// <summary>
		/// Subclasses add their channels after the address is set.
		/// </summary>
		public virtual void CreateChannels(BMAddress address)
		{
			SetAddress(address);
		}

		public void SetAlive(DateTime time) { alive = time; }

		public DateTime GetAlive() { return alive; }

		public bool GetActive() { return active; }

		public void SetConnection(INetConnection connection) { this.connection = connection; }

		public INetConnection GetConnection() { return connection; }

		public void SetSocket(BMSocket socket) { this.socket = socket; }

		public BMSocket GetSocket() { return socket; }

		public void SetVisible(bool visible) { this.visible = visible; }

		public bool GetVisible() { return visible; }

		public void AddChannel(NetChannel channel)
		{
			channel.Device = this;
			channels[channel.Channel] = channel;
		}

		public NetChannel GetChannel(int channel)
		{
			NetChannel found;
			// TryGetValue leaves found as null for an unknown number, which ProcessPacket relies
			// on.
			channels.TryGetValue(channel, out found);
			return found;
		}

		/// <summary>
		/// Hands the packet to the channel of its number; packets for a channel the device lacks are
		/// dropped.
		/// </summary>
		public void ProcessPacket(Packet packet)
		{
			NetChannel channel = GetChannel(packet.Channel);
			if (channel != null) {
				channel.ReadRawPacket(packet, this);
			} else {
				logger.Warn("No channel {0} on {1}", packet.Channel, deviceName);
			}
		}

		public void Send(Packet packet)
		{
			Send(packet, this);
		}

		public void Send(Packet packet, BMDevice toDevice)
		{
			if (connection != null) {
				connection.SendPacket(packet, toDevice);
			}
		}

		public void SendToAddress(Packet packet, BMAddress address)
		{
			if (connection != null) {
				connection.SendPacket(packet, address);
			}
		}

		/// <summary>
		/// Calls the method of that name on this device through its message channel.
		/// </summary>
		public void SendMessage(string message)
		{
			MessageHandler.Call(this, message);
		}

		public void Dispose()
		{
			active = false;
			foreach (NetChannel channel in channels.Values) {
				channel.Dispose();
			}
			// A shared socket is not disposed here, only the device's own socket.
			if (socket != null && !socket.isSharedConnection()) {
				socket.Dispose();
			}
		}

		public void WriteExternal(BMStream output)
		{
			// Fields must stay in this order, because ReadExternal reads them back in the same
			// order.
			output.WriteUTF(deviceId);
			output.WriteUTF(deviceName);
		}

		public void ReadExternal(BMStream input)
		{
			deviceId = input.ReadUTF();
			deviceName = input.ReadUTF();
		}

		public override string ToString()
		{
			// For example, "iPhone Pad (7)".
			return deviceType + " " + deviceName + " (" + deviceId + ")";
		}
	}
}
