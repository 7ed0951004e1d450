// Stand-in for a phone running the controller app: it asks the registry to join an app, accepts
// the game's TCP link, prints the calls and byte sets the game sends, and sends the game calls,
// touches, tilt and keep-alives on typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.IO;
using ObtaNo.Util;

public class ControllerPhone
{
	public Action<string> Log = Console.WriteLine;
	public TouchDevice Device;
	public int TcpPort, UdpPort;
	/// <summary>
	/// The version this phone requires of the game, sent in its handshake.
	/// </summary>
	public Version RequiredVersion = SettingsManager.REQUIRED_VERSION;

	private TcpListener listener;
	private UdpClient udp;
	private StubLink registry, game;
	private IPEndPoint gameEndPoint;
	private Dictionary<string, string> cookies = new Dictionary<string, string>();
	private Dictionary<string, byte[]> partial = new Dictionary<string, byte[]>();
	private Dictionary<string, int> partialCount = new Dictionary<string, int>();
	private Dictionary<int, TouchState> touches = new Dictionary<int, TouchState>();
	private int sequence = 0;

	/// <summary>
	/// Port 0 takes a free port.
	/// </summary>
	public ControllerPhone(string name, string id, int tcpPort, int udpPort)
	{
		Device = new Android(name, id);
		listener = new TcpListener(IPAddress.Loopback, tcpPort);
		listener.Start();
		TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
		udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, udpPort));
		UdpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
		new Thread(Accept) { IsBackground = true }.Start();
		new Thread(ReceiveUdp) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Asks the registry to connect this phone to a game of the app.
	/// </summary>
	public void Join(string registryHost, int registryPort, string appId)
	{
		registry = new StubLink(new TcpClient(registryHost, registryPort));
		registry.Start();
		BMRegistryInfo info = new BMRegistryInfo();
		info.device = Device;
		info.address = new BMAddress(IPAddress.Loopback, UdpPort, TcpPort);
		info.appID = appId;
		registry.Send(StubLink.Call(Device, "registry.connect", info));
		Log("asked to join " + appId);
	}

	private void Accept()
	{
		try {
			while (true) {
				StubLink link = new StubLink(listener.AcceptTcpClient());
				link.RequiredVersion = RequiredVersion;
				link.PacketReceived = FromGame;
				link.Closed = () => Log("the game closed the link");
				game = link;
				link.Start();
				Log("the game connected");
			}
		} catch (SocketException) {
		} catch (ObjectDisposedException) {
		} catch (InvalidOperationException) {
		}
	}

	private void FromGame(Packet packet, BMStream input)
	{
		if (packet.PacketType == PacketType.ACK) {
			gameEndPoint = new IPEndPoint(game.RemoteEndPoint.Address, ((AckPacket)packet.Message).address.unreliablePort);
			Log("ACK from the game");
		} else if (packet.Message is BMInvoke) {
			Called((BMInvoke)packet.Message);
		} else if (packet.Message is BMByteChunk) {
			ChunkReceived(input);
		}
	}

	private void Called(BMInvoke call)
	{
		object[] args = call.Params ?? new object[0];
		Log("call " + call.Method + "(" + string.Join(", ", args) + ")");
		if (call.Method == "setCookie") {
			cookies[(string)args[0]] = (string)args[1];
		} else if (call.Method == "getCookie") {
			string value;
			cookies.TryGetValue((string)args[0], out value);
			game.Send(StubLink.Call(Device, "getCookie", value ?? ""));
		}
	}

	/// <summary>
	/// A byte chunk's message reads nothing itself, so its fields follow in the stream: set id,
	/// start, size, total, then the bytes, which end the packet.
	/// </summary>
	private void ChunkReceived(BMStream input)
	{
		string setId = input.ReadUTF();
		int start = input.ReadInt();
		int size = input.ReadInt();
		int total = input.ReadInt();
		if (!partial.ContainsKey(setId) || start == 0) {
			partial[setId] = new byte[total];
			partialCount[setId] = 0;
		}
		Array.Copy(input.Buffer, input.Buffer.Length - size, partial[setId], start, size);
		partialCount[setId] += size;
		Log("chunk of " + setId + ": " + size + " bytes at " + start + " of " + total);
		if (partialCount[setId] == total) {
			Log("set " + setId + " (" + total + " bytes):\n" + Encoding.UTF8.GetString(partial[setId]));
		}
	}

	private void ReceiveUdp()
	{
		try {
			while (true) {
				IPEndPoint from = null;
				byte[] datagram = udp.Receive(ref from);
				try {
					Log("UDP " + ((Packet)new BMStream(datagram).ReadObject()).PacketType + " from the game");
				} catch (BMStreamException) {
					Log("UDP datagram that is no packet (" + datagram.Length + " bytes)");
				}
			}
		} catch (SocketException) {
		} catch (ObjectDisposedException) {
		}
	}

	private void SendUdp(byte[] bytes)
	{
		if (gameEndPoint == null) {
			Log("not connected to a game");
			return;
		}
		udp.Send(bytes, bytes.Length, gameEndPoint);
	}

	private void SendUdp(int channel, BMExternalisable message)
	{
		Packet packet = StubLink.Make(Device, channel, PacketType.DATA, message);
		packet.Sequence = ++sequence;
		SendUdp(packet.ToStream().Buffer);
	}

	/// <summary>
	/// Packet has no RTT setter, so the keep-alive is written field by field.
	/// </summary>
	public void SendKeepAlive(double rtt)
	{
		BMStream output = new BMStream();
		output.WriteShort(BMRegistry.GetId(typeof(Packet)));
		output.WriteInt(0);
		output.WriteInt(++sequence);
		output.WriteDouble(0);
		output.WriteDouble(rtt);
		output.WriteInt((int)PacketType.KEEP_ALIVE);
		output.WriteInt((int)Device.GetDeviceType());
		output.WriteUTF(Device.GetDeviceId());
		output.WriteUTF(Device.GetDeviceName());
		output.WriteBoolean(true);
		output.WriteObject(new BMAddress(IPAddress.Loopback, UdpPort, TcpPort));
		SendUdp(output.Buffer);
	}

	/// <summary>
	/// Sends every current touch; an Ended or Cancelled touch is sent once more, then dropped.
	/// </summary>
	public void Touch(int id, float x, float y, TouchPhase phase)
	{
		touches[id] = new TouchState(id, phase, new Point(x, y));
		SendUdp(1, new TouchList(new List<TouchState>(touches.Values).ToArray()));
		if (phase == TouchPhase.Ended || phase == TouchPhase.Cancelled) {
			touches.Remove(id);
		}
	}

	public void Command(string line)
	{
		string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) {
			return;
		}
		string id = Device.GetDeviceId();
		switch (words[0]) {
			case "xml":
				game.Send(StubLink.Call(Device, "RequestXML", int.Parse(words[1]), int.Parse(words[2]), id));
				break;
			case "data":
				game.Send(StubLink.Call(Device, "RequestData", id));
				break;
			case "pause":
				game.Send(StubLink.Call(Device, "bmPause"));
				break;
			case "kill":
				game.Send(StubLink.Call(Device, "onKillEvent", id));
				break;
			case "touch":
				Touch(int.Parse(words[1]), Number(words[2]), Number(words[3]), (TouchPhase)Enum.Parse(typeof(TouchPhase), words[4]));
				break;
			case "accel":
				AccelerationState accel = new AccelerationState();
				accel.x = Number(words[1]);
				accel.y = Number(words[2]);
				accel.z = Number(words[3]);
				SendUdp(2, accel);
				break;
			case "keepalive":
				SendKeepAlive(words.Length > 1 ? Number(words[1]) : 0);
				break;
			case "quit":
				Quit();
				break;
			default:
				Log("commands: xml W H, data, pause, kill, touch ID X Y PHASE, accel X Y Z, keepalive [RTT], quit");
				break;
		}
	}

	private static float Number(string word)
	{
		return float.Parse(word, CultureInfo.InvariantCulture);
	}

	public void Quit()
	{
		if (game != null) game.Close();
		if (registry != null) registry.Close();
		listener.Stop();
		udp.Client.Close();
	}
}
