/*
 * Drives the device tray and the confirmation dialog through frames of the engine loop, with the
 * game registered and phones added straight to the DeviceStore as AVAILABLE instead of joining
 * through the registry. Each test clicks on what the last frame drew, found by its text or
 * texture, and waits with Until on the device's state or the phone's log. Settle runs between
 * clicks so that tweens have finished and the rects ClickOn aims at are final.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.Discovery;
using ObtaNo.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// The device list, the confirmation, server errors and Reconnect, with the game registered and
/// phones that listen but have not asked to join.
/// </summary>
public class DeviceListTests : GameScene
{
	public DeviceListTests()
	{
		StartGame();
	}

	/// <summary>
	/// Makes a listening phone and an Android device pointed at that phone's UDP and TCP ports on
	/// loopback, then marks the device AVAILABLE and stores it, so the tray lists it without the
	/// phone asking to join.
	/// </summary>
	private Android Available(string name, string id)
	{
		ControllerPhone phone = Phone(name, id);
		Android device = new Android(name, id);
		device.CreateChannels(new BMAddress(IPAddress.Loopback, phone.UdpPort, phone.TcpPort));
		device.UpdateConnectionState(ConnectionState.AVAILABLE);
		DeviceStore.GetInstance().AddDevice(device);
		return device;
	}

	/// <summary>
	/// Lets the tweens of the list finish.
	/// </summary>
	private static void Settle()
	{
		// Skips 1.2 seconds in two steps of 0.6, each followed by a frame that applies it.
		for (int i = 0; i < 2; i++) {
			EngineLoop.Skip(0.6f);
			EngineLoop.RunFrame();
		}
	}

	[Fact]
	public void TrayConnectsDisconnectsAndCancels()
	{
		Android pixel = Available("Pixel", "phone1");
		Available("Galaxy", "phone2");
		EngineLoop.RunFrame();
		Settle();
		Assert.Equal(2, All("labelBackground").Count);
		// Rows are drawn 55 pixels apart: the second row's y is the first row's y plus 55.
		Assert.Equal(All("Pixel")[0].Rect.y + 55, All("Galaxy")[0].Rect.y);
		Assert.Equal(2, All("disconnectedIcon").Count);

		ClickOn("labelBackground");
		Settle();
		ClickOn("connectButton");
		// Opening Pixel's row and pressing connect makes Pixel CONNECTED and the game's controller
		// device.
		Assert.True(Until(() => pixel.GetConnectionState() == ConnectionState.CONNECTED && BMConnection.ControllerDevice == pixel));
		Assert.True(Until(() => PhoneSaid("phone1", "the game connected")));
		ClickOn("labelBackground");
		EngineLoop.Skip(0.3f);
		EngineLoop.RunFrame();
		Assert.Single(All("connectedIcon"));
		// Only 0.3 seconds have passed since the row was opened, and this click leaves Pixel
		// CONNECTED.
		ClickOn("disconnectButton");
		Assert.Equal(ConnectionState.CONNECTED, pixel.GetConnectionState());

		// Index 1 is Galaxy's row, the second one drawn; Galaxy is not connected, so its row has
		// no disconnect button.
		ClickOn("labelBackground", 1);
		Settle();
		Assert.Empty(All("disconnectButton"));
		ClickOn("connectButton");
		// 300 ms of frames bring no connect message to Galaxy, so the connect is still pending
		// when cancel is pressed.
		Frames(300);
		Assert.False(PhoneSaid("phone2", "the game connected"));
		ClickOn("cancelButton");
		Settle();
		Assert.Empty(All("cancelButton"));

		// Index 0 is Pixel again; after Settle, disconnect closes the link and leaves no
		// controllers.
		ClickOn("labelBackground");
		Settle();
		ClickOn("disconnectButton");
		Assert.True(Until(() => PhoneSaid("phone1", "the game closed the link")));
		Assert.Empty(BMConnection.ControllerDevices);
	}

	[Fact]
	public void ConfirmationConnectsOrDisconnectsOnceConfirmed()
	{
		Android pixel = Available("Pixel", "phone1");

		// Two confirmations are asked for, but only the first one, for Pixel, is drawn.
		BMConfirmation.CreateConfirmation(pixel);
		BMConfirmation.CreateConfirmation(Available("Galaxy", "phone2"));
		EngineLoop.RunFrame();
		Assert.Single(All("Confirmation"));
		Assert.Single(All("Are you sure you wish to connect Pixel?"));
		ClickOn("Confirm");
		Assert.True(Until(() => pixel.GetConnectionState() == ConnectionState.CONNECTED));
		EngineLoop.RunFrame();
		Assert.Empty(All("Confirmation"));

		// For a device that is already CONNECTED, the same call asks about disconnecting. Cancel
		// closes the dialog and keeps the state.
		BMConfirmation.CreateConfirmation(pixel);
		EngineLoop.RunFrame();
		Assert.Single(All("Are you sure you wish to disconnect Pixel?"));
		ClickOn("Cancel");
		EngineLoop.RunFrame();
		Assert.Empty(All("Confirmation"));
		Assert.Equal(ConnectionState.CONNECTED, pixel.GetConnectionState());
		BMConfirmation.CreateConfirmation(pixel);
		EngineLoop.RunFrame();
		ClickOn("Confirm");
		Assert.True(Until(() => PhoneSaid("phone1", "the game closed the link")));
	}

	[Fact]
	public void ServerErrorsReleaseControllersOrNot()
	{
		ControllerPhone phone = Connect("Pixel", "phone1");
		TouchDevice pixel = BMConnection.ControllerDevice;
		List<int> heard = new List<int>();
		game.ServerError += e => heard.Add(e.type);
		SmartConnection connection = SmartConnection.GetInstance();
		BMSocketException bound = new BMSocketException(BMSocketException.SOCKET_FAILED, "bound", new SocketException(10048));

		// ACK_TIMEOUT and this first bound failure reach ServerError as ACK_TIMEOUT and
		// SOCKET_ERROR, but neither sets a fatal error or drops the controller.
		connection.HandleServerError(ObtaNoException.ACK_TIMEOUT, "Acks have timed out");
		connection.SocketFailed(bound);
		Assert.False(game.hasFatalError);
		Assert.Same(pixel, BMConnection.ControllerDevice);

		// A plain message is fatal. The first message sets fatalErrorMsg and the second does not
		// replace it. Both are heard, and the controller drops to DISCONNECTED.
		connection.HandleServerError("first");
		connection.HandleServerError("second");
		Assert.True(game.hasFatalError);
		Assert.Equal("first", BMConnection.fatalErrorMsg);
		Assert.Empty(BMConnection.ControllerDevices);
		Assert.Equal(ConnectionState.DISCONNECTED, pixel.GetConnectionState());
		// After 1.5 seconds the dropped device is AVAILABLE again.
		EngineLoop.Skip(1.5f);
		EngineLoop.RunFrame();
		Assert.Equal(ConnectionState.AVAILABLE, pixel.GetConnectionState());

		game.hasFatalError = false;
		// The same bound failure, once hasFatalError is cleared, is fatal and sets a message of
		// its own.
		connection.SocketFailed(bound);
		Assert.True(game.hasFatalError, Log);
		Assert.StartsWith("This connection is already bound.", BMConnection.fatalErrorMsg);
		// Five calls give five events, in call order.
		Assert.Equal(new[] { ObtaNoException.ACK_TIMEOUT, ObtaNoException.SOCKET_ERROR, ObtaNoException.FATAL_ERROR, ObtaNoException.FATAL_ERROR, ObtaNoException.SOCKET_ERROR }, heard);
	}

	[Fact]
	public void ReconnectSetsUpAFreshConnectionFiveSecondsLater()
	{
		Connect("Pixel", "phone1");
		// Reconnect clears the controllers at once, but the new connection is set up only after 5
		// seconds, which is why 5.1 seconds are skipped.
		game.Reconnect();
		Assert.Empty(BMConnection.ControllerDevices);
		EngineLoop.Skip(5.1f);
		EngineLoop.RunFrame();

		Connect("Galaxy", "phone2");
		game.Vibrate(BMConnection.ControllerDevice);
		Assert.True(Until(() => PhoneSaid("phone2", "call vibrate()")), Log);
		Assert.Equal("Galaxy", Assert.Single(BMConnection.ControllerDevices).GetDeviceName());
		// The registry is never told of two players for one slot, so the old Pixel is not counted.
		Assert.False(RegistryGot("2 of 1 players"));

		DeviceManager.GetInstance().KillDevice(BMConnection.ControllerDevice);
		Assert.True(Until(() => PhoneSaid("phone2", "the game closed the link")));
	}
}
