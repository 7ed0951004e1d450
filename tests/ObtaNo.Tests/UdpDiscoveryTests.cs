/*
 * Runs a UDPDiscoveryService on free loopback ports and sends it PING packets the way a phone
 * does, to check which phones are stored, which are announced, and which are killed once their
 * pings stop. The constructor sets the app's UID, turns isSeriouslyFunControlled off and clears
 * the DeviceManager singleton. Dispose stops the service and puts back the flag and the alive
 * timer.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.Discovery;
using ObtaNo.IO;
using Xunit;

public class UdpDiscoveryTests : Scene
{
	private const string APP = "udp-app";
	private int port = FreePort();
	private int aliveTimer = SettingsManager.MAX_ALIVE_TIMER;
	private UDPDiscoveryService service;
	private List<string> added = new List<string>();
	private List<string> killed = new List<string>();

	public UdpDiscoveryTests()
	{
		SettingsManager.UID = APP;
		SettingsManager.isSeriouslyFunControlled = false;
		SetStatic(typeof(DeviceManager), "instance", null);
	}

	public override void Dispose()
	{
		if (service != null)
			service.Dispose();
		SettingsManager.isSeriouslyFunControlled = false;
		SettingsManager.MAX_ALIVE_TIMER = aliveTimer;
		base.Dispose();
	}

	private static int FreePort()
	{
		// Binding port 0 lets the system choose a free port, which is released again when the
		// client is disposed.
		using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
			return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
		}
	}

	/// <summary>
	/// The ping timer starts only with isSeriouslyFunControlled, and LocalDevice is null here, so no
	/// test sends a ping of its own.
	/// </summary>
	private void Start()
	{
		service = new UDPDiscoveryService(port, FreePort());
		service.DeviceAdded += device => added.Add(device.GetDeviceId());
		service.DeviceKilled += device => { lock (killed) killed.Add(device.GetDeviceId()); };
		service.StartDiscovery();
	}

	/// <summary>
	/// A phone's PING, sent as unicast to the service's port on 127.0.0.1 (never a broadcast).
	/// </summary>
	private void Ping(string id, string uid)
	{
		// The PING carries the app UID and the phone's address; the device fields are set on the
		// packet before it is serialised.
		Packet packet = Packet.CreatePacket(PacketType.PING, new PingMessage(uid, new BMAddress(IPAddress.Loopback, 9050, 9051)));
		packet.DeviceType = DeviceType.Android;
		packet.DeviceId = id;
		packet.DeviceName = "Pixel";
		byte[] bytes = packet.ToStream().Buffer;
		using (UdpClient phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) {
			phone.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, port));
		}
	}

	private static bool Stored(string id)
	{
		// Polls for up to 2 seconds until the device is stored and AVAILABLE.
		return SpinWait.SpinUntil(() => {
			BMDevice device = DeviceStore.GetInstance().GetDevice(id);
			return device != null && device.GetConnectionState() == ConnectionState.AVAILABLE;
		}, 2000);
	}

	private object PingTimer()
	{
		return typeof(UDPDiscoveryService).GetField("pingListTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service);
	}

	[Fact]
	public void PingOfTheAppAddsThePhoneOnceOtherUidsAreIgnored()
	{
		Start();
		List<string> announced = new List<string>();
		DeviceManager.GetInstance().Initialize(service).DeviceAdded += device => announced.Add(device.GetDeviceId());
		string sfc = (string)GetStatic(typeof(SettingsManager), "SFCUID");

		// A foreign UID is ignored. The SFC UID is ignored while the flag is off. The repeated
		// phone1 ping does not add it a second time.
		Ping("other", "another-app");
		Ping("early", sfc);
		Ping("phone1", APP);
		Ping("phone1", APP);

		Assert.True(Stored("phone1"));
		// The device is stored at once, but DeviceAdded fires only after frames have run.
		Assert.Empty(added);
		Frames(100);
		Assert.Equal(new[] { "phone1" }, added);
		Assert.Equal(added, announced);
		Assert.Equal(1, DeviceStore.GetInstance().Size());
		// With the flag on, the SFC UID is accepted; the earlier SFC ping was not kept.
		SettingsManager.isSeriouslyFunControlled = true;
		Ping("sfc", sfc);
		Assert.True(Stored("sfc"));
		Assert.False(DeviceStore.GetInstance().ContainsDevice("early"));
	}

	[Fact]
	public void PhoneWhosePingsStopIsKilled()
	{
		// With a 1-second alive timer, pings every 100 ms for 1.5 seconds keep the phone alive;
		// once they stop, it must be killed within 3 seconds.
		SettingsManager.MAX_ALIVE_TIMER = 1000;
		Start();

		for (int i = 0; i < 15; i++) {
			Ping("phone1", APP);
			Thread.Sleep(100);
		}

		Assert.True(Stored("phone1"));
		lock (killed)
			Assert.Empty(killed);
		Assert.True(Until(() => { lock (killed) return killed.Contains("phone1"); }, 3000));
	}

	[Fact]
	public void StopDiscoveryClosesTheSocketAndStopsThePingTimer()
	{
		SettingsManager.isSeriouslyFunControlled = true;
		Start();
		// The ping timer exists only while isSeriouslyFunControlled is set.
		Assert.NotNull(PingTimer());

		service.StopDiscovery();

		Assert.Null(PingTimer());
		// Binding the service's port again works only because its socket has been closed.
		new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Dispose();
	}
}
