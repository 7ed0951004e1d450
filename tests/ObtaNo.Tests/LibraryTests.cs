/*
 * Tests SDK parts on their own, with no game or registry: the DNS address helpers and their saved
 * list, server errors with no listener, SettingsManager's listeners and required version, log
 * filtering, and the connection manager. The constructor points PlayerPrefs at a new temporary
 * file and clears DNSUtility's cached list and store. The fields keep the log level, logger and
 * required version as they were before the test, so that Dispose can put back these static values,
 * which later tests share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.IO;
using ObtaNo.Util.Logging;
using UnityEngine;
using Xunit;

public class LibraryTests : Scene
{
	/// <summary>
	/// Values taken before the test changes them; Dispose restores each of them.
	/// </summary>
	private string prefsPath = PlayerPrefs.FilePath;
	private LogLevel level = LoggerFactory.LogLevel;
	private object sdkLogger = GetStatic(typeof(LoggerFactory), "logger");
	private Version required = SettingsManager.REQUIRED_VERSION;

	public LibraryTests()
	{
		// A file of its own for each test instance, so addresses saved by another test are not
		// read back.
		PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "prefs-" + Guid.NewGuid() + ".json");
		// With the cached list cleared, AddressList reads the interfaces and the store again.
		SetStatic(typeof(DNSUtility), "addressList", null);
		DNSUtility.addressStore = null;
	}

	[Fact]
	public void LocalAddressesAndTheirSubDomain()
	{
		IPAddress[] addresses = DNSUtility.AddressList;
		IPAddress[] subDomain = DNSUtility.GetSubDomainAddressList("127.0.0.5");
		Android device = new Android("Pixel", "phone1");

		Assert.NotEmpty(addresses);
		Assert.Equal(addresses[0], DNSUtility.Address);
		Assert.Contains(IPAddress.Loopback, subDomain);
		Assert.All(subDomain, address => Assert.StartsWith("127.0.0.", address.ToString()));
		// An address on none of this machine's networks gives an empty list.
		Assert.Empty(DNSUtility.GetSubDomainAddressList("203.0.113.5"));
		// A new device has no address yet, so it is on no available sub-domain.
		Assert.False(DNSUtility.DeviceOnAvailableSubDomain(device));
		device.SetAddress(new BMAddress(IPAddress.Parse("127.0.0.9"), 1, 2));
		Assert.True(DNSUtility.DeviceOnAvailableSubDomain(device));

		// A phone on the network of one of this machine's interfaces, not only on loopback.
		UnicastIPAddressInformation lan = NetworkInterface.GetAllNetworkInterfaces().SelectMany(n => n.GetIPProperties().UnicastAddresses)
			.FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address));
		// Skipped on a machine that has only loopback.
		if (lan != null) {
			string address = lan.Address.ToString();
			// Keeps the first three octets of the interface address and puts 250 last, so a.b.c.20
			// becomes a.b.c.250.
			device.SetAddress(new BMAddress(IPAddress.Parse(address.Substring(0, address.LastIndexOf('.')) + ".250"), 1, 2));
			Assert.True(DNSUtility.DeviceOnAvailableSubDomain(device));
		}
	}

	[Fact]
	public void ConnectionWithNoErrorListenerTakesServerErrors()
	{
		UDPNetConnection connection = new UDPNetConnection(0, 0);

		// There is no error listener, and both calls return without throwing, which is all this
		// test checks.
		connection.HandleServerError("lost");
		connection.HandleServerError(ObtaNoException.ACK_TIMEOUT, "Acks have timed out");

		connection.Dispose();
	}

	[Fact]
	public void AddressStoreKeepsEachAddressOnceAcrossARestart()
	{
		DNSUtility.addressStore = new UnityDNSAddressStore();
		IPAddress[] seen = DNSUtility.AddressList;
		// A second read after AddressList, so adding the same addresses again must not save them
		// twice.
		DNSUtility.GetIPAddressList();
		IPAddress earlier = IPAddress.Parse("10.9.8.7");
		DNSUtility.addressStore.addAddress(earlier);

		string saved = PlayerPrefs.GetString("DNSAddresses");
		// Each seen address appears exactly once in the saved string, between > and <.
		Assert.All(seen, address => Assert.Single(Regex.Matches(saved, ">" + Regex.Escape(address.ToString()) + "<")));
		// The store cannot remove an address.
		Assert.Throws<NotSupportedException>(() => DNSUtility.addressStore.removeAddress(earlier));

		// The restart: a new store reads what the first one wrote to the file.
		Assert.True(File.Exists(PlayerPrefs.FilePath));
		// With the cached list cleared and a new store, the list is read back from the file the
		// first store wrote.
		SetStatic(typeof(DNSUtility), "addressList", null);
		DNSUtility.addressStore = new UnityDNSAddressStore();
		IPAddress[] restarted = DNSUtility.AddressList;

		// The restarted list holds the seen addresses plus the one added by hand, so its length is
		// one more.
		Assert.Equal(seen.Length + 1, restarted.Length);
		Assert.All(seen, address => Assert.Contains(address, restarted));
		Assert.Contains(earlier, restarted);
	}

	/// <summary>
	/// SettingsManager calls these three methods by name, one for each kind of state change.
	/// </summary>
	public class Listener
	{
		public List<string> Calls = new List<string>();

		public void OnDeviceConnected(BMDevice device) { Calls.Add("connected " + device.GetDeviceId()); }

		public void OnDeviceDisconnected(BMDevice device) { Calls.Add("disconnected " + device.GetDeviceId()); }

		public void OnDeviceAvailable(BMDevice device) { Calls.Add("available " + device.GetDeviceId()); }
	}

	[Fact]
	public void SettingsManagerCallsListenersByStateAndDisposeClearsTheStore()
	{
		DeviceStore store = DeviceStore.GetInstance();
		SettingsManager settings = new SettingsManager(store);
		Listener listener = new Listener();
		settings.AddListener(listener);
		// A listener without those methods: each call made on it is logged as an error instead of
		// ending the loop.
		settings.AddListener(new object());
		Android device = new Android("Pixel", "phone1");
		store.AddDevice(device);

		// Every state is reached from NOT_CONNECTED, and the listener hears three of them.
		foreach (ConnectionState state in Enum.GetValues<ConnectionState>()) {
			settings.ConnectionChanged(null, device, ConnectionState.NOT_CONNECTED, state);
		}

		Assert.Same(settings, SettingsManager.Instance);
		Assert.Equal(new[] { "available phone1", "connected phone1", "disconnected phone1" }, listener.Calls);
		// Three errors, one for each listener call made on the plain object.
		Assert.Equal(3, Regex.Matches(Log, "Error Invoking method on Listener").Count);
		settings.Dispose();
		Assert.Equal(0, store.Size());
		Assert.Null(SettingsManager.Instance);
	}

	[Fact]
	public void RequiredVersionOnlyRises()
	{
		// A version below the current required one is refused and logged, and the required version
		// stays as it was.
		SettingsManager.SetRequiredVersion(new Version(0, 8, 9));
		Assert.Equal(required, SettingsManager.REQUIRED_VERSION);
		Assert.Contains("Your minimum version must be greater than " + required, Log);

		SettingsManager.SetRequiredVersion(new Version(1, 2, 0));
		Assert.Equal(new Version(1, 2, 0), SettingsManager.REQUIRED_VERSION);
	}

	[Fact]
	public void LogLevelFiltersAndCategoryPrefixesNewestLineFirst()
	{
		InGameLogger inGame = new InGameLogger();
		LoggerFactory.SetLogger(inGame);
		ILogger logger = LoggerFactory.GetLogger("Game");
		// At WARN, only warnings and errors are written.
		LoggerFactory.LogLevel = LogLevel.WARN;

		logger.Debug("d");
		logger.Info("i");
		logger.Info("i {0}", 1);
		// The null argument prints as nothing, so "w {0}{1}" with 1 and null gives "w 1".
		logger.Warn("w {0}{1}", 1, null);
		logger.Error("e");

		// The output puts the newest line first, so the error comes before the warning.
		string[] lines = inGame.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
		Assert.Equal(2, lines.Length);
		Assert.Matches("^ERROR:.*: Game : e$", lines[0]);
		Assert.Matches("^WARN:.*: Game : w 1$", lines[1]);
	}

	/// <summary>
	/// Records connects and disconnects by device id; every other member does nothing.
	/// </summary>
	private class Connection : INetConnection
	{
		public List<string> Calls = new List<string>();

		public void ConnectDevice(BMDevice device) { Calls.Add("connect " + device.GetDeviceId()); }

		public void DisconnectDevice(BMDevice device) { Calls.Add("disconnect " + device.GetDeviceId()); }

		public void ProcessPacket(Packet packet) { }

		public void SendPacket(Packet packet, BMAddress address) { }

		public void SendPacket(Packet packet, BMDevice device) { }

		public void SendPacketToAllDevices(Packet packet) { }

		public void HandleServerError(string msg) { }
	}

	[Fact]
	public void ConnectionManagerHandsCallsToTheDevicesOwnConnection()
	{
		NetConnectionManager manager = new NetConnectionManager();
		Connection own = new Connection();
		Android device = new Android("Pixel", "phone1");
		device.SetConnection(own);

		// The device carries its own connection, so the manager passes these calls to it before
		// any connection has been added.
		manager.ConnectDevice(device);
		manager.DisconnectDevice(device);
		// The same connection added twice is kept once; with the second one, there are two.
		manager.AddConnection(own);
		manager.AddConnection(own);
		manager.AddConnection(new Connection());

		Assert.Equal(new[] { "connect phone1", "disconnect phone1" }, own.Calls);
		// Reads the manager's private list by reflection to count it.
		IList connections = (IList)typeof(NetConnectionManager).GetField("connections", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
		Assert.Equal(2, connections.Count);
	}

	public override void Dispose()
	{
		// Deletes the temporary prefs file before putting back the path, then restores each static
		// value the tests change.
		File.Delete(PlayerPrefs.FilePath);
		PlayerPrefs.FilePath = prefsPath;
		SetStatic(typeof(DNSUtility), "addressList", null);
		DNSUtility.addressStore = null;
		LoggerFactory.LogLevel = level;
		SetStatic(typeof(LoggerFactory), "logger", sdkLogger);
		SetStatic(typeof(SettingsManager), "_required", required);
		base.Dispose();
	}
}
