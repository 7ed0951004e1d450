/*
 * Draws one row of a device list with Unity's immediate-mode GUI and lets the user open a tray
 * under the row to connect or disconnect that device. Each Draw call paints the row at an eased
 * position and returns the top edge for the next row. Fades and the tray height are animated by
 * BMiTween value tweens, which call OnUpdateAlpha and OnUpdateHeight by name. Init must bind the
 * device before the first Draw. The static selectedID is shared by every label, so opening one
 * tray closes any other open tray on that label's next Draw. Remove fades the row out, then drops
 * it from the shared deviceList and destroys its GameObject.
 */
using UnityEngine;
using System.Collections.Generic;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.IO;

public class DeviceLabel : MonoBehaviour {
	public static int padding = 0;
	/// <summary>
	/// Current tray height, driven by the "height" tween. 0 means the tray is closed.
	/// </summary>
	private float height;
	private float buttonHeight = 55;
	
	public BMDevice device;
	
	public static Texture2D bg;
	public static Texture2D dropBG;
	public static Texture2D connectedIcon;
	public static Texture2D disconnectedIcon;
	public static Texture2D connectButton;
	public static Texture2D disconnectButton;
	public static Texture2D cancelButton;
	
	public static List<DeviceLabel> deviceList;
	/// <summary>
	/// Device id of the one label whose tray may stay open. Every other selected label closes
	/// itself when it sees a different id here.
	/// </summary>
	public static string selectedID;
	protected bool selected = false;
	/// <summary>
	/// Top edge used by the previous Draw call, kept so the row can ease toward a new position.
	/// </summary>
	protected float lastTop = 0;
	/// <summary>
	/// True from the click that opens the tray until the open tween completes and calls
	/// OnCompleteHeight.
	/// </summary>
	public bool isOpening = false;
	
	/// <summary>
	/// Full row height is the 55-pixel header plus the tray, e.g. 55 + 0 when closed and 55 +
	/// dropBG.height when fully open. The setter changes only the tray part.
	/// </summary>
	public float Height {
		get {
			return (buttonHeight) + height;
		}
		set {
			height = value;
		}
	}

	public float alpha = 0;
	/// <summary>
	/// Real time of the last Connect or Disconnect press. It blocks further presses for one second.
	/// </summary>
	float lastClick = 0;
	public void Init (string deviceID) {
		alpha = 0f;
		height = 0;
		lastClick = 0;
		device = DeviceStore.GetInstance().GetDevice(deviceID);
		// Fades alpha from 0 to 1 over half a second in real time. The tray buttons respond only
		// once alpha reaches exactly 1.
		BMiTween.ValueTo(gameObject, BMiTween.Hash(
			"from", alpha,
			"to", 1,
			"onupdate", "OnUpdateAlpha",
			"name", "alpha",
			"time", .5f,
			"ignoretimescale", true,
			"easetype", BMiTween.EaseType.easeOutSine
		));
	}

	
	public void Remove() {
		// Fades out from the current alpha, so a row still fading in reverses smoothly.
		// OnCompleteAlpha then removes and destroys the label.
		BMiTween.ValueTo(gameObject, BMiTween.Hash(
			"from", alpha,
			"to", 0,
			"oncomplete", "OnCompleteAlpha",
			"onupdate", "OnUpdateAlpha",
			"name", "alpha",
			"time", .25f,
			"ignoretimescale", true,
			"easetype", BMiTween.EaseType.easeOutSine
		));
	}
	
	protected void closeTray() {
		selected = false;
		// Stops any running "height" tween first so that an opening tween and this closing tween
		// do not both write height.
		BMiTween.Stop(gameObject, "height");
		BMiTween.ValueTo(gameObject, BMiTween.Hash(
			"from", height,
			"to", 0,
			"onupdate", "OnUpdateHeight",
			"name", "height",
			"time", .25f,
			"ignoretimescale", true,
			"easetype", BMiTween.EaseType.easeOutSine
		));
	}
	
	protected void DrawTray(bool isConnected, bool canConnect) {
		// Clicks are ignored while the row is fading in or out.
		bool clickable = alpha == 1;
		
		float scale = 1.18f; // 30/25.42f;
		
		// The group starts 12 pixels above the bottom of the header so the tray tucks under it.
		// Its height follows the tween and clips the contents. The contents are anchored to the
		// group's bottom, so they slide down as the tray opens.
		GUI.BeginGroup(new Rect(20, (buttonHeight) - 12, 270, height));
			GUI.DrawTexture(new Rect(0, height - 55, 270, 55), dropBG);

			// Cancel is checked before the one-second guard below, so it is never rate-limited.
			if(GUI.Button(new Rect(20, height - 37 * scale - 6, 83 * scale, 37 * scale), cancelButton, "label") && clickable) {
				closeTray();
			}

			// For example, after Connect is pressed at 10.0 s, Connect and Disconnect ignore
			// clicks until after 11.0 s.
			clickable = clickable && Time.realtimeSinceStartup > lastClick + 1;
			
			if(isConnected) {
				if(GUI.Button(new Rect(106, height - disconnectButton.height * scale - 6, disconnectButton.width * scale, disconnectButton.height * scale), disconnectButton, "label") && clickable) {
					BMConnection.getInstance().DisconnectDevice(device);
					closeTray();
					lastClick = Time.realtimeSinceStartup;
				}
			} else {
				// Connect also needs canConnect from the caller. Disconnect does not.
				if(GUI.Button(new Rect(106, height - connectButton.height * scale - 6, connectButton.width * scale, connectButton.height * scale), connectButton, "label") && clickable && canConnect) {
					BMConnection.getInstance().ConnectDevice(device);
					closeTray();
					lastClick = Time.realtimeSinceStartup;
				}
			}
		GUI.EndGroup();
	}
	
	public float Draw(float top, bool canConnect) {
		// When the row has to move up, it covers 40% of the remaining gap per call, e.g. lastTop
		// 200 and top 100 gives 160, then 136. When the row moves down, it jumps straight to top.
		float ret = top;
		if (lastTop > ret) {
			ret = lastTop - ((lastTop - ret) * 0.4f);
		}
		
		Texture2D icon = disconnectedIcon;
		
		bool connected = false;
		if(device.GetConnectionState() == ConnectionState.CONNECTED) {
			icon = connectedIcon;
			connected = true;
		}
		
		// A device that is still connecting is shown as connected, so its tray offers Disconnect.
		if(device.GetConnectionState() == ConnectionState.CONNECTING) {
			icon = connectedIcon;
			connected = true;
		}
		
		
		GUI.BeginGroup(new Rect(20, ret, 332, Height));

		// The tray is drawn only while it is open or animating.
		if(height > 0) {
			DrawTray(connected, canConnect);
		}
		
		//Close open tray if it is not this one
		if(selected && selectedID != device.GetDeviceId()) {
			// closeTray clears selected, so this runs once after another label is chosen.
			closeTray();
		}
		
		// The header toggles the tray. The first click claims selectedID and tweens height up to
		// dropBG.height, and a second click closes it.
		if(GUI.Button(new Rect(0, 0, 332, 55),  bg, "label") == true) {
			if(!selected) {
				isOpening = true;
				selected = true;
				selectedID = device.GetDeviceId();
				BMiTween.Stop(gameObject, "height");
				BMiTween.ValueTo(gameObject, BMiTween.Hash(
					"from", height,
					"to", dropBG.height,
					"oncomplete", "OnCompleteHeight",
					"onupdate", "OnUpdateHeight",
					"name", "height",
					"time", .25f,
					"ignoretimescale", true,
					"easetype", BMiTween.EaseType.easeOutSine
				));
			} else {
				closeTray();
			}
		}
		
		GUI.DrawTexture(new Rect(6, 4, icon.width, icon.height), icon);
		GUI.Label(new Rect(54, 18, 300, 55), device.GetDeviceName());
		
		GUI.EndGroup();
		
		// The returned value includes the tray height, so rows below are pushed down while a tray
		// is open.
		lastTop = ret;
		return ret + Height;
	}	
	
	public void OnCompleteHeight () {
		isOpening = false;
	}
	
	public void OnUpdateHeight(float amt) {
		height = amt;
	}
	
	public void OnUpdateAlpha(float amt) {
		alpha = amt;
	}
	
	public void OnCompleteAlpha() {
		// Runs when the fade-out from Remove finishes.
		deviceList.Remove(this);
		Destroy(gameObject);
	}
}
