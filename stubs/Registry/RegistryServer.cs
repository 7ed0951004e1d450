// Stand-in for the registry server that games register with and phones ask to join: the TCP
// registry (register, update, setVisible, remove, connect), the HTTP list of phones per app, and
// the licence check, which always refuses.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LitJson;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.Discovery;
using ObtaNo.IO;

public class RegistryServer
{
	public const string REFUSAL = "This application is not registered";

	private class Game
	{
		public StubLink link;
		public BMRegistryInfo info;
		public bool visible = true;
	}

	public int TcpPort, HttpPort;
	public Action<string> Log = Console.WriteLine;

	private TcpListener listener;
	private HttpListener web;
	private List<Game> games = new List<Game>();
	private Dictionary<string, List<ResponseDeviceNode>> phones = new Dictionary<string, List<ResponseDeviceNode>>();
	private ServerDevice self = new ServerDevice("registry");

	/// <summary>
	/// Port 0 takes a free port.
	/// </summary>
	public RegistryServer(int tcpPort, int httpPort)
	{
		listener = new TcpListener(IPAddress.Loopback, tcpPort);
		listener.Start();
		TcpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
		HttpPort = httpPort != 0 ? httpPort : FreePort();
		web = new HttpListener();
		web.Prefixes.Add("http://127.0.0.1:" + HttpPort + "/");
		web.Start();
		new Thread(Accept) { IsBackground = true }.Start();
		new Thread(Serve) { IsBackground = true }.Start();
	}

	/// <summary>
	/// A port of 127.0.0.1 that nothing listens on.
	/// </summary>
	public static int FreePort()
	{
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		int port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return port;
	}

	public void Stop()
	{
		listener.Stop();
		web.Close();
		lock (games) {
			foreach (Game game in games) {
				game.link.Close();
			}
		}
	}

	private void Accept()
	{
		try {
			while (true) {
				StubLink link = new StubLink(listener.AcceptTcpClient());
				link.PacketReceived = (packet, input) => Received(link, packet);
				link.Closed = () => Forget(link);
				link.Start();
			}
		} catch (SocketException) {
		} catch (ObjectDisposedException) {
		} catch (InvalidOperationException) {
		}
	}

	private void Forget(StubLink link)
	{
		lock (games) {
			games.RemoveAll(g => g.link == link);
		}
	}

	private void Received(StubLink link, Packet packet)
	{
		BMInvoke call = packet.Message as BMInvoke;
		if (call == null) {
			return;
		}
		object[] args = call.Params ?? new object[0];
		Log(call.Method + " from " + packet.DeviceName + " (" + packet.DeviceId + ") " + string.Join(", ", Array.ConvertAll(args, Describe)));
		lock (games) {
			switch (call.Method) {
				case "registry.register":
					Register(link, (BMRegistryInfo)args[0]);
					break;
				case "registry.update":
					Game game = games.Find(g => g.link == link);
					if (game != null) {
						game.info.currentPlayers = ((BMRegistryInfo)args[0]).currentPlayers;
						game.info.maxPlayers = ((BMRegistryInfo)args[0]).maxPlayers;
					}
					break;
				case "registry.setVisible":
					games.FindAll(g => g.link == link).ForEach(g => g.visible = (bool)args[0]);
					break;
				case "registry.remove":
					games.RemoveAll(g => g.info.device.GetDeviceId() == (string)args[0]);
					break;
				case "registry.connect":
					Connect((BMRegistryInfo)args[0]);
					break;
			}
		}
		if (call.ReturnMethod != "") {
			link.Send(StubLink.Call(self, call.ReturnMethod, true));
		}
	}

	private static string Describe(object arg)
	{
		BMRegistryInfo info = arg as BMRegistryInfo;
		if (info == null) {
			return "" + arg;
		}
		return info.device.GetDeviceName() + " of app " + info.appID + " at " + info.address + (info.isHost() ? ", " + info.currentPlayers + " of " + info.maxPlayers + " players" : "");
	}

	/// <summary>
	/// The game gets the lowest slot that no other game of its app holds.
	/// </summary>
	private void Register(StubLink link, BMRegistryInfo info)
	{
		short slot = 1;
		while (games.Exists(g => g.info.appID == info.appID && g.info.slotID == slot)) {
			slot++;
		}
		info.slotID = slot;
		games.Add(new Game { link = link, info = info });
		Log("slot " + slot + " for " + info.device.GetDeviceId() + " of app " + info.appID);
		link.Send(StubLink.Call(self, "onHostConnected", info));
		link.Send(StubLink.Call(self, "showSlotId"));
	}

	/// <summary>
	/// The phone is listed for its app, and a visible game of that app is asked to connect to it;
	/// the game itself refuses a phone when its places are taken.
	/// </summary>
	private void Connect(BMRegistryInfo info)
	{
		BMDevice phone = info.device;
		if (!phones.ContainsKey(info.appID)) {
			phones[info.appID] = new List<ResponseDeviceNode>();
		}
		phones[info.appID].RemoveAll(n => n.id == phone.GetDeviceId());
		phones[info.appID].Add(new ResponseDeviceNode {
			name = phone.GetDeviceName(), id = phone.GetDeviceId(), type = ((int)phone.GetDeviceType()).ToString(),
			localAddress = info.address.address.ToString(), unreliablePort = info.address.unreliablePort, reliablePort = info.address.reliablePort
		});
		Game game = games.Find(g => g.info.appID == info.appID && g.visible);
		if (game == null) {
			Log("no visible game of app " + info.appID);
			return;
		}
		Log("asking " + game.info.device.GetDeviceId() + " to connect " + phone.GetDeviceId());
		game.link.Send(StubLink.Call(self, "deviceConnectRequested", info));
	}

	private void Serve()
	{
		try {
			while (true) {
				HttpListenerContext context = web.GetContext();
				try {
					Reply(context);
				} catch (Exception e) {
					// The client left first, or the listener already answered (a POST with no body).
					Log("HTTP reply failed: " + e.Message);
				}
			}
		} catch (HttpListenerException) {
		} catch (ObjectDisposedException) {
		}
	}

	private void Reply(HttpListenerContext context)
	{
		string app = context.Request.QueryString["app"] ?? "";
		string body;
		Log("HTTP " + context.Request.Url.PathAndQuery);
		if (context.Request.Url.AbsolutePath == "/registry/verify") {
			body = "<html><body><h1>" + REFUSAL + "</h1></body></html>";
		} else {
			lock (games) {
				List<ResponseDeviceNode> listed = phones.ContainsKey(app) ? phones[app] : new List<ResponseDeviceNode>();
				if (context.Request.QueryString["action"] == "remove") {
					listed.RemoveAll(n => n.id == context.Request.QueryString["id"]);
				}
				body = JsonMapper.ToJson(listed.ToArray());
			}
		}
		byte[] bytes = Encoding.UTF8.GetBytes(body);
		context.Response.OutputStream.Write(bytes, 0, bytes.Length);
		context.Response.Close();
	}
}
