/// <summary>
/// this is mostly for when you want them to confirm a connection with their client. 
/// </summary>

using UnityEngine;
using ObtaNo;
using ObtaNo.IO;

/// <summary>
/// Modal prompt to connect or disconnect one device. CreateConfirmation returns early while a
/// prompt exists. The reference counts as null again once the object is destroyed, so only one
/// prompt can exist at a time.
/// </summary>
public class BMConfirmation : MonoBehaviour {

	protected static BMConfirmation instance;
	protected BMDevice device;

	public static void CreateConfirmation(BMDevice device) {
		// don't do two at a time
		if (BMConfirmation.instance != null) return;

		// create a new game object and make it a confirmation window
		GameObject confirmationGameObject = new GameObject ();
		instance = confirmationGameObject.AddComponent<BMConfirmation> ();
		instance.device = device;
	}

	public void OnGUI () {
		// Lower depth draws in front, so this sits above ordinary GUI. Popups at -1004 still draw
		// over it.
		GUI.depth = -1000;
		drawWindow(0);
	}

	protected void drawWindow(int id) {
		// Draw the confirmation
		GUI.BeginGroup (new Rect (20, 20, 250, 150));
		GUI.Box (new Rect (0, 0, 250, 250), "");
		GUI.Label (new Rect (5, 5, 250, 20), "Confirmation");

		// label for the device
		Rect r = new Rect (80, 38, 170, 60);
		// For any state other than AVAILABLE or CONNECTED, no question text is shown.
		if (device.GetConnectionState () == ConnectionState.AVAILABLE) {
			GUI.Label(r, "Are you sure you wish to connect " + device.GetDeviceName() + "?");
		} else if (device.GetConnectionState () == ConnectionState.CONNECTED) {
			GUI.Label (r, "Are you sure you wish to disconnect " + device.GetDeviceName () + "?");
		}




		// cancel button
		if (GUI.Button (new Rect (10, 110, 120, 20), "Cancel")) {
			GameObject.Destroy (this.gameObject);
		}
		
		// confirm button
		if (GUI.Button (new Rect (130, 110, 120, 20), "Confirm")) {
			// The state is read again at click time. If it changed to something else, Confirm only
			// closes the window.
			if (device.GetConnectionState () == ConnectionState.AVAILABLE)
				BMConnection.getInstance().ConnectDevice(device);
			else if (device.GetConnectionState () == ConnectionState.CONNECTED)
				BMConnection.getInstance().DisconnectDevice(device);

			GameObject.Destroy (this.gameObject);

		}
		GUI.EndGroup ();
	}

}
