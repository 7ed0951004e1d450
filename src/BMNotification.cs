/*
 * Routes notification text through the internal messenger service to the popup display. Show
 * builds one shared instance on first use. That instance registers itself with the service,
 * listens to the service's InternalMessage, and raises its own event with id "msg". Any "msg" that
 * reaches HandleInternalMessage opens a BMPopupNotification.
 */
using System.Runtime.CompilerServices;

using UnityEngine;

using ObtaNo;
using ObtaNo.Util;

public class BMNotification : BMInternalMessenger {

	protected static BMNotification instance;
	protected BMNotification() {
		BMMessengerService bms = BMMessengerService.getInstance ();
		bms.AddMessenger (this);
		bms.InternalMessage += new BMInternalMessageEvent (HandleInternalMessage);
	}

	public static void Show(string msg) {
		Show (msg, BMNotificationType.INFO);
	}

	public static void Show(string msg, BMNotificationType type) {
		if (instance == null)
			instance = new BMNotification ();
		instance.SendMessage (msg, type);
	}

	protected void SendMessage(string msg, BMNotificationType type) {
		if(bmMessageEvent != null) bmMessageEvent(this, "msg", new object[] { msg, type });
	}


	#region InternalMessenger Implementation

	private BMInternalMessageEvent bmMessageEvent;

	public event BMInternalMessageEvent BMInternalMessage {
		[MethodImpl(MethodImplOptions.Synchronized)]
		add { bmMessageEvent += value; }
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove { bmMessageEvent -= value; }
	}

	public void HandleInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters) {
		if (messageId == "msg") {
			// The sender is not checked, and parameters[1] must hold a boxed BMNotificationType or
			// the unboxing cast throws.
			BMPopupNotification.Show(parameters[0] as string, (BMNotificationType)parameters[1]);
		}
	}

	#endregion
}
