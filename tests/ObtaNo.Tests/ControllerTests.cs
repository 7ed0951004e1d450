/*
 * Tests a game scene that talks to simulated phones. Each test starts the game, then connects a
 * phone with Connect, or with Join or Phone where the handshake itself is under test. It drives
 * the phone with text commands and checks what the game drew, what the phone or the registry
 * received, and the shared device stores. Checks that depend on background delivery are wrapped in
 * Until with a condition, so they can pass once that work has happened.
 */
using System;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.Discovery;
using ObtaNo.IO;
using ObtaNo.Util;
using UnityEngine;
using Xunit;
using TouchPhase = ObtaNo.Devices.TouchPhase;

public class ControllerTests : GameScene
{
	/// <summary>
	/// xUnit builds a new instance for each fact, so every test starts its own game.
	/// </summary>
	public ControllerTests()
	{
		StartGame();
	}

	[Fact]
	public void PhoneJoinsAndBecomesTheController()
	{
		Connect("Pixel", "phone1");

		Assert.Equal("phone1", BMConnection.ControllerDevice.GetDeviceId());
		Assert.Same(BMConnection.ControllerDevice, DeviceStore.GetInstance().GetDevice("phone1"));
		Assert.True(Until(() => Drawn("Pixel has connected")));
		// The local device stops being visible once the phone takes the controller place; the quit
		// test checks that it becomes visible again.
		Assert.False(DeviceManager.GetInstance().LocalDevice.GetVisible());
		Assert.True(Until(() => RegistryGot("1 of 1 players")));
	}

	[Fact]
	public void PhoneGetsLayoutAndAssets()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");
		// The status starts as PAUSE so that reading INITIALIZED afterwards proves the event
		// fired.
		BMStatusEvent status = BMStatusEvent.PAUSE;
		TouchDevice statusDevice = null;
		game.BMStatusChange += (s, d) => { status = s; statusDevice = d; };

		phone.Command("xml 480 320");

		// The expected text has the layout's length in brackets before it, so a five-character
		// layout would read "set testXML (5 bytes):" followed by a newline and the layout.
		Assert.True(Until(() => PhoneSaid("phone1", "set testXML (" + HostScene.LAYOUT.Length + " bytes):\n" + HostScene.LAYOUT)));
		Assert.True(Until(() => statusDevice != null));
		Assert.Equal(BMStatusEvent.INITIALIZED, status);
		Assert.Same(BMConnection.ControllerDevice, statusDevice);
		phone.Command("data");
		Assert.True(Until(() => PhoneSaid("phone1", "set images (" + HostScene.ASSET.Length + " bytes):\n" + HostScene.ASSET)));
	}

	[Fact]
	public void TouchesAndTiltReachTheGame()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");
		ITouchManager manager = BMConnection.ControllerDevice.TouchManager;
		// Stays null until channel 2 raises AccelerationReceived.
		AccelerationState tilt = null;
		((AccelerationChannel)BMConnection.ControllerDevice.GetChannel(2)).AccelerationReceived += (sender, e) => tilt = e.AccelerationState;

		phone.Command("touch 1 10 20 Began");
		phone.Command("touch 1 15 25 Moved");
		phone.Command("accel 0.1 0.2 0.3");

		// Waiting for x of 15 means the Moved command was applied, and one touch means the same id
		// 1 was updated rather than added.
		Assert.True(Until(() => manager.touches.Length == 1 && manager.touches[0].position.x == 15));
		Assert.Equal(25, manager.touches[0].position.y);
		Assert.Equal(TouchPhase.Moved, manager.touches[0].phase);
		Assert.True(Until(() => tilt != null));
		// Rounded to five places so that small float rounding in the sent values cannot fail the
		// exact comparison.
		Assert.Equal(new double[] { 0.1, 0.2, 0.3 }, new double[] { Math.Round(tilt.x, 5), Math.Round(tilt.y, 5), Math.Round(tilt.z, 5) });
	}

	[Fact]
	public void TouchLeftOutIsCancelledThenGone()
	{
		// Built directly on a new active GameObject, with no phone involved.
		UnityTouchManager manager = new GameObject().AddComponent<UnityTouchManager>();
		manager.SetTouches(new[] { new TouchState(1, TouchPhase.Moved, new Point(1, 1)), new TouchState(2, TouchPhase.Began, new Point(2, 2)) });

		manager.SetTouches(new[] { new TouchState(2, TouchPhase.Moved, new Point(3, 3)) });

		// Touch 1 is missing from the second set, so it is kept but marked Cancelled; after one
		// frame it is gone and only id 2 remains.
		Assert.Equal(TouchPhase.Cancelled, Array.Find(manager.touches, t => t.touchID == 1).phase);
		EngineLoop.RunFrame();
		Assert.Equal(new[] { 2 }, Array.ConvertAll(manager.touches, t => t.touchID));
	}

	/// <summary>
	/// Set as the game's MessageHandler; the test waits until getCookie receives the stored value.
	/// </summary>
	private class CookieHandler
	{
		public string cookie;

		public void getCookie(string value)
		{
			cookie = value;
		}
	}

	[Fact]
	public void GameCallsArriveOnThePhone()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");
		TouchDevice device = BMConnection.ControllerDevice;
		CookieHandler handler = new CookieHandler();
		game.MessageHandler = handler;
		phone.Command("xml 480 320");
		Assert.True(Until(() => PhoneSaid("phone1", "set testXML")));

		game.Vibrate(device);
		game.SetCookie(device, "score", "12");
		// A 901-character value is refused with an exception, and the phone must never see a
		// setCookie for it.
		Assert.Throws<ArgumentException>(() => game.SetCookie(device, "big", new string('x', 901)));
		game.SetControlMode(device, 2, "tilt");
		((Android)device).Vibrate();
		((Android)device).PlaySystemSound();
		game.GetCookie(device, "score");

		Assert.True(Until(() => handler.cookie == "12"));
		// The second argument names the call that failed in the assertion message.
		foreach (string call in new[] { "vibrate()", "setCookie(score, 12)", "SetControlMode(2, tilt)", "playSystemSound()", "getCookie(score)" })
			Assert.True(PhoneSaid("phone1", "call " + call), call);
		Assert.False(PhoneSaid("phone1", "setCookie(big"));
	}

	[Fact]
	public void PauseAndKillFromThePhone()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");
		// Starts as INITIALIZED so that reading PAUSE proves the event fired.
		BMStatusEvent status = BMStatusEvent.INITIALIZED;
		TouchDevice statusDevice = null;
		game.BMStatusChange += (s, d) => { status = s; statusDevice = d; };

		phone.Command("pause");
		Assert.True(Until(() => statusDevice != null));
		Assert.Equal(BMStatusEvent.PAUSE, status);
		phone.Command("kill");

		Assert.True(Until(() => BMConnection.ControllerDevices.Count == 0 && DeviceStore.GetInstance().Size() == 0));
	}

	[Fact]
	public void PhoneQuitsAndTheGameLetsItGo()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");

		// Quitting reverses what joining did: the controller list and the store empty, and the
		// local device is visible again.
		phone.Quit();

		Assert.True(Until(() => Drawn("Pixel has disconnected"), 1000));
		Assert.Empty(BMConnection.ControllerDevices);
		Assert.Equal(0, DeviceStore.GetInstance().Size());
		Assert.True(DeviceManager.GetInstance().LocalDevice.GetVisible());
	}

	[Fact]
	public void SecondPhoneIsRefusedWhileThePlaceIsTaken()
	{
		Connect("Pixel", "phone1");

		// The second phone only joins, because the single controller place is already taken;
		// phone1 must stay connected.
		Join("Galaxy", "phone2");

		Assert.True(Until(() => RegistryGot("asking") && Drawn("Galaxy has disconnected")));
		Assert.False(PhoneSaid("phone2", "the game connected"));
		Assert.Equal("phone1", BMConnection.ControllerDevice.GetDeviceId());
		Assert.Null(DeviceStore.GetInstance().GetDevice("phone2"));
		Assert.Equal(ConnectionState.CONNECTED, BMConnection.ControllerDevice.GetConnectionState());
	}

	[Fact]
	public void KeepAlivesAreEchoedAndSlowRoundTripsWarn()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");
		int duration = SettingsManager.FLOOD_TIMER_DURATION;
		// The timer setting is static, so it is shortened here and restored in finally to keep
		// other tests unaffected.
		SettingsManager.FLOOD_TIMER_DURATION = 300;
		bool? flooding = null;
		SmartConnection.GetInstance().FloodWarning += f => flooding = f;
		try {
			phone.SendKeepAlive(0.1);
			Assert.True(Until(() => PhoneSaid("phone1", "UDP ECHO")));
			Assert.True(BMConnection.ControllerDevice.GetAlive() <= DateTime.Now);

			DateTime slow = DateTime.Now;
			// One more than MAX_RTT makes the round trip too slow and raises the warning; a fast
			// one after it clears the warning.
			phone.SendKeepAlive(SettingsManager.MAX_RTT + 1);
			Assert.True(Until(() => flooding == true));
			// With the 300 ms timer, the warning should not arrive sooner; 250 leaves 50 ms of
			// slack for timing.
			Assert.True((DateTime.Now - slow).TotalMilliseconds >= 250);
			phone.SendKeepAlive(0.1);
			Assert.True(Until(() => flooding == false));
		} finally {
			SettingsManager.FLOOD_TIMER_DURATION = duration;
		}
	}

	[Fact]
	public void GameDisconnectsThePhone()
	{
		Connect("Pixel", "phone1");

		game.DisconnectDevice(BMConnection.ControllerDevice);

		Assert.True(Until(() => PhoneSaid("phone1", "the game closed the link")));
		Assert.Empty(BMConnection.ControllerDevices);
		Assert.True(Until(() => DeviceStore.GetInstance().Size() == 0));
	}

	[Fact]
	public void HandshakeRequiringANewerGameIsRefused()
	{
		// Made without joining, so the required version can be set before the handshake.
		ControllerPhone phone = Phone("Pixel", "phone1");
		phone.RequiredVersion = new Version(9, 9, 0);

		phone.Join("127.0.0.1", registry.TcpPort, APP);

		Assert.True(Until(() => Drawn("Old Game Version Detected. Contact Game Developer.")));
		Assert.True(Until(() => BMConnection.ControllerDevices.Count == 0 && DeviceStore.GetInstance().Size() == 0));
	}
}
