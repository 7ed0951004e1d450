/*
 * Keeps one DeviceLabel per device in the shared DeviceStore, matching them by device id on every
 * OnGUI call. Awake copies the inspector art into static fields of DeviceLabel and BMInfoBox, so
 * the art must already be set when the component wakes; later changes to these fields do not reach
 * the labels. When a new device appears, the list becomes visible and the connection shows a
 * notification. hide() clears visibility until the next new device. Labels are stacked from top
 * down, each Draw returning the y where the next label starts.
 */
using System.Collections.Generic;
using UnityEngine;
using ObtaNo;
using ObtaNo.Devices;

/// <summary>
/// The list of devices under the logo: one DeviceLabel per device in the store. It shows itself
/// when a new device appears, and hands the label and info box art to those classes.
/// </summary>
public class BMDevicesAvailable : MonoBehaviour
{
	public static BMDevicesAvailable Instance;
	
	public Texture2D labelBackground, labelTrayBackground, connectedIcon, disconnectedIcon, connectButton, disconnectButton, cancelButton;
	public Texture2D infoBoxFullScreenBG, infoBoxBackground, infoBoxCloseButton;
	public float top = 20f;
	
	protected Dictionary<string, DeviceLabel> labels = new Dictionary<string, DeviceLabel>();
	protected bool visible = false;
	
	protected void Awake()
	{
		Instance = this;
		DeviceLabel.deviceList = new List<DeviceLabel>();
		DeviceLabel.bg = labelBackground;
		DeviceLabel.dropBG = labelTrayBackground;
		DeviceLabel.connectedIcon = connectedIcon;
		DeviceLabel.disconnectedIcon = disconnectedIcon;
		DeviceLabel.connectButton = connectButton;
		DeviceLabel.disconnectButton = disconnectButton;
		DeviceLabel.cancelButton = cancelButton;
		BMInfoBox.FullScreenBG = infoBoxFullScreenBG;
		BMInfoBox.background = infoBoxBackground;
		BMInfoBox.closeButton = infoBoxCloseButton;
	}
	
	public void hide()
	{
		visible = false;
	}
	
	protected void OnGUI()
	{
		// A lower GUI depth draws in front, so BMSlotDisplay at -1002 appears over this list.
		GUI.depth = -999;
		List<BMDevice> devices = DeviceStore.GetInstance().ToList();
		bool added = false;
		foreach (BMDevice device in devices) {
			if (!labels.ContainsKey(device.GetDeviceId())) {
				DeviceLabel label = new GameObject("DeviceLabel").AddComponent<DeviceLabel>();
				label.Init(device.GetDeviceId());
				DeviceLabel.deviceList.Add(label);
				labels[device.GetDeviceId()] = label;
				added = true;
			}
		}
		// Keys are copied first because entries are removed from the dictionary inside the loop.
		foreach (string id in new List<string>(labels.Keys)) {
			if (!devices.Exists(d => d.GetDeviceId() == id)) {
				labels[id].Remove();
				labels.Remove(id);
			}
		}
		if (added) {
			visible = true;
			BMConnection.getInstance().ShowNotification();
		}
		if (visible) {
			BMConnection connection = BMConnection.getInstance();
			// With DevicesAllowed 2 and two controllers connected, 2 < 2 is false and every label
			// is drawn without the option to connect.
			bool canConnect = BMConnection.ControllerDevices.Count < connection.DevicesAllowed;
			float y = top;
			foreach (DeviceLabel label in new List<DeviceLabel>(DeviceLabel.deviceList)) {
				y = label.Draw(y, canConnect);
			}
		}
	}
}
