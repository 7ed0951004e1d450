// Part of the registry and phone stand-ins (stubs/Registry, stubs/Controller): one TCP link in the
// SDK's wire format. Each side sends its version handshake first; then every frame is the byte
// count followed by a Packet written with BMStream (handed on with the stream, so a reader can
// go on where a message leaves off).
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using ObtaNo;
using ObtaNo.IO;

public class StubLink
{
	public Action<Packet, BMStream> PacketReceived;
	public Action Closed;
	/// <summary>
	/// The version this side requires of the other, sent in its handshake.
	/// </summary>
	public Version RequiredVersion = SettingsManager.REQUIRED_VERSION;

	private TcpClient client;
	private NetworkStream stream;
	private object sendLock = new object();

	public StubLink(TcpClient client)
	{
		this.client = client;
		client.NoDelay = true;
		stream = client.GetStream();
	}

	public System.Net.IPEndPoint RemoteEndPoint {
		get { return (System.Net.IPEndPoint)client.Client.RemoteEndPoint; }
	}

	public void Start()
	{
		BMStream handshake = new BMStream(12);
		handshake.WriteInt(8);
		handshake.WriteInt(Pack(SettingsManager.VERSION, true));
		handshake.WriteInt(Pack(RequiredVersion, false));
		Write(handshake.Buffer);
		Thread reader = new Thread(Read);
		reader.IsBackground = true;
		reader.Start();
	}

	private static int Pack(Version version, bool withBuild)
	{
		return version.Major << 24 | version.Minor << 16 | (withBuild ? version.Build : 0);
	}

	public void Send(Packet packet)
	{
		Write(packet.ToStream().Trim().Buffer);
	}

	/// <summary>
	/// A DATA packet on the message channel (3) carrying a call.
	/// </summary>
	public static Packet Call(BMDevice from, string method, params object[] parameters)
	{
		return Make(from, 3, PacketType.DATA, new BMInvoke(-1, method, parameters));
	}

	public static Packet Make(BMDevice from, int channel, PacketType type, BMExternalisable message)
	{
		Packet packet = Packet.CreatePacket(type, message);
		packet.Channel = channel;
		packet.DeviceType = from.GetDeviceType();
		packet.DeviceId = from.GetDeviceId();
		packet.DeviceName = from.GetDeviceName();
		return packet;
	}

	private void Write(byte[] bytes)
	{
		try {
			lock (sendLock) {
				stream.Write(bytes, 0, bytes.Length);
			}
		} catch (Exception e) {
			Console.WriteLine("send failed: " + e.Message);
		}
	}

	private void Read()
	{
		try {
			byte[] size = new byte[4];
			bool handshake = true;
			while (true) {
				stream.ReadExactly(size, 0, 4);
				byte[] body = new byte[BitConverter.ToInt32(size, 0)];
				stream.ReadExactly(body, 0, body.Length);
				BMStream input = new BMStream(body);
				if (handshake) {
					handshake = false;
				} else if (PacketReceived != null) {
					PacketReceived((Packet)input.ReadObject(), input);
				}
			}
		} catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException) {
		}
		if (Closed != null) {
			Closed();
		}
	}

	public void Close()
	{
		client.Close();
	}
}
