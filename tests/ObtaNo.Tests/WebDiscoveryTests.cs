/*
 * Tests discovery through a web registry: a simulated phone joins the registry, then a
 * DeviceManager driven by a WebDiscoveryService or UnityWebDiscoveryService polls it and raises
 * DeviceAdded or DiscoveryComplete. The authentication module's verify call is also tested, both
 * when the registry refuses it and when nothing answers. The fields capture static settings before
 * the constructor body runs, and Dispose restores them after each test. Tests wait with Until for
 * polls that run in the background, then run an engine frame before checking what the handlers
 * collected.
 */
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using ObtaNo;
using ObtaNo.Discovery;
using ObtaNo.IO;
using UnityEngine;
using Xunit;

public class WebDiscoveryTests : GameScene
{
	private ControllerPhone phone;
	/// <summary>
	/// Field initializers run before the constructor body changes UID, so these hold the values
	/// Dispose restores.
	/// </summary>
	private string uid = SettingsManager.UID, webURL = WebDiscoveryService.HostURL, unityURL = UnityWebDiscoveryService.HostURL, verifyURL = ObtaNoAuthenticationModule.VerifyURL;
	private bool sfc = SettingsManager.isSeriouslyFunControlled;
	private string registryHost = SocketDiscoveryService.RegistryServiceHost;
	private BMAddress registryAddress = SocketDiscoveryService.RegistryServiceAddress;

	public WebDiscoveryTests()
	{
		// Clears the private singleton through reflection so each test starts without a
		// DeviceManager left by an earlier one.
		SetStatic(typeof(DeviceManager), "instance", null);
		SettingsManager.UID = APP;
	}

	/// <summary>
	/// A phone asks the registry to join the app; with no game there, the registry only lists it.
	/// </summary>
	private void Join()
	{
		phone = Join("Pixel", "phone1");
		Assert.True(Until(() => RegistryGot("no visible game of app " + APP)));
	}

	/// <summary>
	/// The service polls every 4 s of real time; the test shortens its timer to 1 s (much shorter
	/// polls, each blocking a pool thread on its request, starve the pool of a small machine).
	/// </summary>
	private static void Quicken(WebDiscoveryService service)
	{
		((System.Timers.Timer)typeof(WebDiscoveryService).GetField("timer", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(service)).Interval = 1000;
	}

	[Fact]
	public void WebServiceAddsAListedPhoneOnce()
	{
		Join();
		WebDiscoveryService service = new WebDiscoveryService(WebDiscoveryService.HostURL);
		List<BMDevice> added = new List<BMDevice>();
		DeviceManager manager = DeviceManager.GetInstance().Initialize(service);
		manager.DeviceAdded += added.Add;
		int polls = 0;
		// Waiting for two completed polls shows that the second poll did not announce the same
		// phone again, since added must still hold one device.
		service.DiscoveryComplete += devices => polls++;
		manager.Start();
		Quicken(service);

		Assert.True(Until(() => polls >= 2));
		// The polls finish on timer threads; one engine frame is run before added is read.
		EngineLoop.RunFrame();

		BMDevice device = Assert.Single(added);
		Assert.Equal("Pixel", device.GetDeviceName());
		Assert.Equal("phone1", device.GetDeviceId());
		Assert.Equal(DeviceType.Android, device.GetDeviceType());
		// The phone joined on loopback, so the expected address is loopback with its UDP and TCP
		// ports, compared as strings.
		Assert.Equal(new BMAddress(IPAddress.Loopback, phone.UdpPort, phone.TcpPort).ToString(), device.GetAddress().ToString());

		// Left disconnected in the store, as ReleaseControllingDevices leaves it, it is announced again.
		device.UpdateConnectionState(ConnectionState.DISCONNECTED);
		// The next poll finds the phone still listed but the stored device disconnected, so it
		// announces the same object again and marks it AVAILABLE.
		Assert.True(Until(() => added.Count == 2));
		Assert.Same(device, added[1]);
		Assert.Equal(ConnectionState.AVAILABLE, device.GetConnectionState());
	}

	[Fact]
	public void WebServiceDropsAListItCannotGet()
	{
		Join();
		// Nothing listens on a free port, so every poll's request fails.
		WebDiscoveryService service = new WebDiscoveryService("http://127.0.0.1:" + RegistryServer.FreePort() + "/bmregistry/BMRegistry");
		bool raised = false, added = false;
		service.DiscoveryComplete += devices => raised = true;
		DeviceManager manager = DeviceManager.GetInstance().Initialize(service);
		manager.DeviceAdded += device => added = true;
		manager.Start();
		Quicken(service);

		// Two failure logs prove at least two polls ran; a failed request completes no discovery,
		// so no event fires and the store stays empty.
		Assert.True(Until(() => Regex.Matches(Log, "Could not get the devices").Count >= 2));
		EngineLoop.RunFrame();

		Assert.False(raised);
		Assert.False(added);
		Assert.Equal(0, ObtaNo.Devices.DeviceStore.GetInstance().Size());
	}

	[Fact]
	public void UnityWebServicePollsBothAppsOnItsDurationAndKillRemovesThePhone()
	{
		Join();
		// With this flag set, the Unity service also lists the SFCUID app, as the registry check
		// below confirms.
		SettingsManager.isSeriouslyFunControlled = true;
		UnityWebDiscoveryService service = new GameObject("web").AddComponent<UnityWebDiscoveryService>();
		List<List<BMDevice>> lists = new List<List<BMDevice>>();
		service.DiscoveryComplete += lists.Add;
		DeviceManager.GetInstance().Initialize(service).Start();

		Assert.True(Until(() => lists.Count == 2));
		Assert.True(RegistryGot("action=list&app=" + GetStatic(typeof(SettingsManager), "SFCUID")));
		// The SFCUID app's list comes back empty and APP's list holds phone1.
		Assert.Empty(lists[0]);
		BMDevice device = Assert.Single(lists[1]);
		Assert.Equal("phone1", device.GetDeviceId());
		Assert.Equal(ConnectionState.AVAILABLE, device.GetConnectionState());
		// After 200 frames there is still no third list, so the service waits CheckUpdateDuration
		// between rounds rather than polling every frame.
		Frames(200);
		Assert.Equal(2, lists.Count);

		// KillDevice asks the registry to remove phone1; skipping the duration starts the next
		// round, whose APP list is empty.
		service.KillDevice(device);
		Assert.True(Until(() => RegistryGot("action=remove&app=" + APP + "&id=phone1")));
		EngineLoop.Skip(UnityWebDiscoveryService.CheckUpdateDuration);

		Assert.True(Until(() => lists.Count == 4));
		Assert.Empty(lists[3]);
	}

	[Fact]
	public void HostLearnsTheLicenceRefusal()
	{
		// The registry answers verification of APP with REFUSAL, which the module raises, logs and
		// leaves the app unverified.
		ObtaNoAuthenticationModule module = HostScene.Build(APP).GetComponent<ObtaNoAuthenticationModule>();
		string refusal = null;
		module.AuthenticationErrorEvent += message => refusal = message;

		Assert.True(Until(() => refusal != null));

		Assert.Equal(RegistryServer.REFUSAL, refusal);
		Assert.Contains("Authentication request failed with message: " + RegistryServer.REFUSAL, Log);
		Assert.False(module.IsAppVerified);
	}

	[Fact]
	public void UnreachableLicenceServiceLogsTheError()
	{
		// The failed verify request is only logged and is not raised as AuthenticationErrorEvent;
		// Dispose restores the URL.
		ObtaNoAuthenticationModule.VerifyURL = "http://127.0.0.1:" + RegistryServer.FreePort() + "/registry/verify";
		ObtaNoAuthenticationModule module = new GameObject("auth").AddComponent<ObtaNoAuthenticationModule>();
		module.appID = APP;
		bool refused = false;
		module.AuthenticationErrorEvent += message => refused = true;

		Assert.True(Until(() => Log.Contains("Error in getting data")));

		Assert.False(refused);
	}

	public override void Dispose()
	{
		((DeviceManager)GetStatic(typeof(DeviceManager), "instance"))?.Dispose();
		base.Dispose();
		SettingsManager.UID = uid;
		SettingsManager.isSeriouslyFunControlled = sfc;
		WebDiscoveryService.HostURL = webURL;
		UnityWebDiscoveryService.HostURL = unityURL;
		ObtaNoAuthenticationModule.VerifyURL = verifyURL;
		SocketDiscoveryService.RegistryServiceHost = registryHost;
		SocketDiscoveryService.RegistryServiceAddress = registryAddress;
	}
}
