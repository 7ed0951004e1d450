/*
 * Checks what the SDK draws when it has no registry, with the scene built from an empty app id.
 * Devices are put straight into the DeviceStore or ControllerDevices. Each check runs a frame and
 * looks at the records of what that frame drew: the logo and its states, its bounce when a device
 * appears, the info box, stacked popups and the log box.
 */
using System.Collections.Generic;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.IO;
using ObtaNo.Util.Logging;
using UnityEngine;
using Xunit;

/// <summary>
/// What the SDK draws with no registry: the example scene without an app id.
/// </summary>
public class ScreenTests : Scene
{
	private BMConnection game;

	public ScreenTests()
	{
		game = HostScene.Build("");
	}

	/// <summary>
	/// Stores a device in the given state, with no phone behind it.
	/// </summary>
	private static Android Phone(string name, string id, ConnectionState state)
	{
		Android device = new Android(name, id);
		device.UpdateConnectionState(state);
		DeviceStore.GetInstance().AddDevice(device);
		return device;
	}

	[Fact]
	public void LogoShowsTheStateMovesAndHides()
	{
		EngineLoop.RunFrame();
		// By default the logo sits at x 10, y 543. Setting the position to (50, 100) moves it to x
		// 50, y 453, which is 90 above the default.
		Assert.Equal(new Rect(10, 543, 117, 47).ToString(), Find("bmLogo").Rect.ToString());
		game.SetLogoPosition(new Vector2(50, 100));
		EngineLoop.RunFrame();
		Assert.Equal(new Rect(50, 453, 117, 47).ToString(), Find("bmLogo").Rect.ToString());

		Android phone = Phone("Pixel", "phone1", ConnectionState.AVAILABLE);
		EngineLoop.RunFrame();
		// The logo's texture follows the state: bmLogoWithDevice for an available device,
		// bmLogoWithConnection for a controller, bmLogoError for a fatal error.
		Assert.NotNull(Find("bmLogoWithDevice"));
		BMConnection.ControllerDevices.Add(phone);
		EngineLoop.RunFrame();
		Assert.NotNull(Find("bmLogoWithConnection"));
		game.hasFatalError = true;
		EngineLoop.RunFrame();
		Assert.NotNull(Find("bmLogoError"));
		// A hidden logo draws neither the logo nor its color layer.
		game.SetLogoVisible(false);
		EngineLoop.RunFrame();
		Assert.Null(Find("bmLogoError"));
		Assert.Null(Find("bmLogoColor"));
	}

	[Fact]
	public void NewDeviceBouncesTheLogoThreeTimesOnce()
	{
		List<float> heights = new List<float>();
		Phone("Pixel", "phone1", ConnectionState.AVAILABLE);
		// Each frame skips 0.3 seconds, and the height is recorded only while the logo shows a
		// device; otherwise 0 is recorded.
		for (int frame = 0; frame < 200; frame++) {
			if (frame == 10)
				Phone("Galaxy", "phone2", ConnectionState.AVAILABLE);
			EngineLoop.RunFrame();
			EngineLoop.Skip(0.3f);
			heights.Add(Find("bmLogo") == null ? Find("bmLogoWithDevice").Rect.y : 0);
		}

		// The last frame in which the logo is off its rest height of 543.
		int lastMoved = heights.FindLastIndex(y => System.Math.Abs(y - 543) > 0.5f);
		int bounces = 0;
		// A landing counts when the logo is at 543 for two frames after being elsewhere; heights
		// 530, 543, 543 make one.
		for (int i = 1; i < heights.Count; i++)
			if (heights[i] == 543 && heights[i - 1] == 543 && i > 1 && heights[i - 2] != 543)
				bounces++;
		// Movement stops 75 to 85 frames after the second phone arrives at frame 10.
		Assert.InRange(lastMoved, 85, 95);
		Assert.Equal(3, bounces);
	}

	[Fact]
	public void LogoOpensTheInfoBoxWhichClosesAndLinksToTheApp()
	{
		Phone("Pixel", "phone1", ConnectionState.AVAILABLE);
		EngineLoop.RunFrame();
		Assert.NotNull(Find("Pixel"));
		game.hasFatalError = true;
		EngineLoop.RunFrame();

		// Clicking the error logo opens the info box, and two one-second steps let it open fully.
		ClickOn("bmLogoError");
		EngineLoop.Skip(1);
		EngineLoop.RunFrame();
		EngineLoop.Skip(1);
		EngineLoop.RunFrame();

		Assert.NotNull(Find("infoBoxBackground"));
		Assert.Null(Find("Pixel"));
		Rect box = Find("infoBoxBackground").Rect;
		// A click 100 right of the box's left edge and 360 below its top opens the app's link.
		EngineLoop.Click(box.x + 100, box.y + 360);
		EngineLoop.RunFrame();
		Assert.Equal("http://www.controllerapp.example/getApp", Application.lastOpenedURL);
		ClickOn("infoBoxCloseButton");
		EngineLoop.RunFrame();
		Assert.Null(Find("infoBoxBackground"));
		// Closing the box also clears the fatal error.
		Assert.False(game.hasFatalError);
	}

	[Fact]
	public void PopupsStackFadeStayAndGo()
	{
		// Twelve popups are shown but eight boxes are drawn. The first sits at 400, and the second
		// at 335, 65 above it.
		BMPopupNotification.startPositionY = 400;
		BMNotification.Show("first");
		BMNotification.Show("broken", BMNotificationType.ERROR);
		for (int i = 0; i < 10; i++)
			BMNotification.Show("more " + i);
		EngineLoop.RunFrame();
		EngineLoop.RunFrame();

		Assert.Equal(8, EngineLoop.LastFrame.FindAll(r => r.Kind == "Box").Count);
		Assert.Equal(400, Find("first").Rect.y);
		Assert.Equal(335, Find("broken").Rect.y);
		// A new popup is still fading in; after 1.1 seconds it is fully opaque.
		Assert.True(Find("first").Color.a < 1);
		EngineLoop.Skip(1.1f);
		EngineLoop.RunFrame();
		Assert.Equal(1, Find("first").Color.a);
		// Later the normal popup fades out and is gone, while the error popup stays opaque.
		EngineLoop.Skip(3);
		EngineLoop.RunFrame();
		EngineLoop.RunFrame();
		Assert.Equal(1, Find("broken").Color.a);
		Assert.True(Find("first").Color.a < 1);
		EngineLoop.Skip(1.1f);
		EngineLoop.RunFrame();
		EngineLoop.RunFrame();
		Assert.Null(Find("first"));
		Assert.Equal(1, Find("broken").Color.a);
		EngineLoop.Skip(1.1f);
		EngineLoop.RunFrame();
		// Once the first popup is gone, the error popup moves down to 400.
		Assert.Equal(400, Find("broken").Rect.y);
		EngineLoop.Skip(4);
		EngineLoop.RunFrame();
		EngineLoop.Skip(1.1f);
		EngineLoop.RunFrame();
		EngineLoop.RunFrame();
		Assert.Null(Find("broken"));
	}

	[Fact]
	public void LogBoxShowsTheInGameLog()
	{
		InGameLogger log = new InGameLogger();
		// The log box shows this logger's text; the last line of the test puts a UnityLogger back.
		SetStatic(typeof(BMConnection), "logger", log);
		log.Info("hello from the game");
		game.DebugMode = true;
		game.showLog = true;

		EngineLoop.RunFrame();

		Assert.NotNull(Find("Log Output"));
		Assert.Contains("hello from the game", EngineLoop.LastFrame.Find(r => r.Kind == "TextArea").Text);
		SetStatic(typeof(BMConnection), "logger", new UnityLogger());
	}
}
