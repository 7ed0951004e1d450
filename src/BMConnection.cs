/*
 * Runs one persistent Unity component that links the game to touch devices, finds those devices
 * and draws a status logo. Start checks for an app ID. It then either asks the hosting page for
 * ids through ExternalCall or calls Setup directly. Setup builds the SmartConnection and attaches
 * its state and error handlers. Guarded by a static flag, it creates the host UnityDevice and
 * starts DeviceManager discovery. Discovered devices go through DM_DeviceAdded to ConnectDevice,
 * and state changes come back through OnDeviceStateChange, which keeps the static
 * ControllerDevices list up to date. Errors set hasFatalError, which OnGUI shows as an error logo.
 * Reconnect tears the connection down and runs Setup again after a delay.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net;
using UnityEngine;
using System.Collections;
using ObtaNo.IO;
using ObtaNo.Util;
using ObtaNo.Devices;
using ObtaNo;
using ObtaNo.Discovery;
using ObtaNo.Util.Logging;


/// <summary>
/// Start reads the authentication module with GetComponent, so this attribute makes sure that
/// component exists on the same GameObject.
/// </summary>
[RequireComponent (typeof(ObtaNoAuthenticationModule))]
[RequireComponent(typeof(BMDevicesAvailable))]
public class BMConnection : MonoBehaviour
{
		
		
	/// <summary>
	/// Passed to UnityDevice in Setup as the name of the host device.
	/// </summary>
	public string ApplicationName = "ObtaNo App";
	/// <summary>
	/// DM_DeviceAdded compares ControllerDevices.Count with this value. With the default 1, a
	/// second discovered device is killed instead of connected.
	/// </summary>
	public int DevicesAllowed = 1;
	//== Logging is Debug by default.
	
	public LogLevel LoggingLevel = LogLevel.DEBUG;
	
	protected bool AutoDisplayOnAvailable = true;
	private static ILogger logger = new UnityLogger();

	/// <summary>
	/// Start overwrites this with a random "UnityPlayer" id. SetHostId can replace it, but only
	/// before Setup creates the UnityDevice.
	/// </summary>
	protected string deviceId = "";
	protected string portalId = "";
	/// <summary>
	/// Static, so it survives Reconnect and scene loads. Setup therefore builds the host device,
	/// byte channel and discovery only once, and startupConnection re-attaches the host device to
	/// each new connection.
	/// </summary>
	private static bool brassInitialized = false;
	protected bool keyboardControl = true;
	    
  

	public Texture2D bmLogo;

	public Texture2D bmLogoWithDevice;

	public Texture2D bmLogoError;

	public Texture2D bmLogoWithConnection;

	public Texture2D bmLogoColor;
	/// <summary>
	/// Set while UpdateNotification runs, so ShowNotification never starts a second bounce on top
	/// of the first.
	/// </summary>
	protected bool iconIsNotifying = false;
	/// <summary>
	/// OnGUI subtracts y from the button's top edge, so positive values lift the logo.
	/// </summary>
	protected Vector2 iconOffset = Vector2.zero;
	public Texture2D infoIcon, errorIcon, connectIcon, disconnectIcon;

	/// <summary>
	/// Assigned only in Setup's discovery branch. SetHostVisible checks it for null.
	/// </summary>
	protected SocketDiscoveryService registryServer;

	protected SmartConnection connection;

	/// <summary>
	/// Static and shared by every instance. Its first entry is what ControllerDevice returns.
	/// </summary>
	public static List<TouchDevice> ControllerDevices = new List<TouchDevice> ();

	/// <summary>
	/// Set by Awake or getInstance. Awake uses it to reject copies arriving with later scenes.
	/// </summary>
	private static	BMConnection instance;

	

	internal void ShowNotification ()
	{
		if (iconIsNotifying)
						return;
		
		StartCoroutine (UpdateNotification ());
	}


	private TouchDevice deviceToReset;

		
	/// <summary>
	/// Bounces the logo three times. Each bounce runs 30 frames of iconOffset.y = 6·sin(f/30·10π),
	/// which is five sine periods that end at sin(10π) = 0. A 0.25 s pause in unscaled real time
	/// follows each bounce. The offset and the guard flag are then reset.
	/// </summary>
	private IEnumerator UpdateNotification ()
	{
	
		iconIsNotifying = true;
		for (int j = 0; j < 3; j++) {
									
			// The post-increment in the condition makes the body see f = 1 through 30, so the loop
			// runs exactly 30 frames.
			for (float f = 0; f++ < 30;) {
				
				iconOffset.y = Mathf.Sin (f / 30 * Mathf.PI * 10) * 6;
				yield return new WaitForEndOfFrame ();
			}
			// Uses realtimeSinceStartup so the pause is unaffected by Time.timeScale.
			float time = Time.realtimeSinceStartup;
			while (Time.realtimeSinceStartup - 0.25f < time) {
			
				yield return new WaitForEndOfFrame ();
			}
			
		}
		iconOffset.y = 0;
		iconIsNotifying = false;
		yield return null;
	}

		
	
	
	public static TouchDevice ControllerDevice {

		get {
			if (ControllerDevices.Count > 0)
				return ControllerDevices [0];
			else
				return null;
		}
		
		
	}
 
	/// <summary>
	/// Static host device that represents the game. It is created once in Setup and kept across
	/// reconnects.
	/// </summary>
	private static UnityDevice unityDevice;
	private event DeviceConnectionStateEvent deviceStateChangeEvent;
	private event BMStatusEventDelegate bmStatusEvent;
	private event ServerErrorEvent serverErrorEvent;
	protected static TouchDevice dToConnect;
	private static DeviceManager DM;

	private ByteChannel byteChannel;

	/// <summary>
	/// When non-null, RequestXML makes it the message client of the requesting device.
	/// </summary>
	private object messageClient;

	public object MessageHandler {
		get {
			return messageClient;
		}
		set {
			messageClient = value;
		}
	}


	public bool DebugMode {
		get {
			return debugMode;
		}
		set {
			debugMode = value;
		}
	}




	/// <summary>
	/// The event fields are private and wrapped by these accessors, so only this class can raise
	/// them.
	/// </summary>
	public event DeviceConnectionStateEvent DeviceStateChange {
		add {
			deviceStateChangeEvent += value;
		}
		remove {
			deviceStateChangeEvent -= value;
		}
	}

	public event BMStatusEventDelegate BMStatusChange {
		add {
			bmStatusEvent += value;
		}
		remove {
			bmStatusEvent -= value;
		}
	}


	public event ServerErrorEvent ServerError {
		add {
			serverErrorEvent += value;
		}
		remove {
			serverErrorEvent -= value;
		}
	}
	
	
	/// <summary>
	/// Finds the scene instance lazily on the first call and caches it. If none exists, it logs an
	/// error and returns null.
	/// </summary>
	public static BMConnection getInstance ()
	{
		if (instance == null) {
			instance = FindObjectOfType (typeof(BMConnection)) as BMConnection;
			
			if (!instance) {
				logger.Error ("There needs to be one active ObtaNoDetection script on a GameObject in your scene.");
			}
		}
			
		return instance; 
	}

	/// <summary>
	/// Measured from the bottom of the screen: y = Screen.height − LogoPosition.y − 47. For
	/// example, the default (10,10) on a 600 px high screen gives y = 543 for the 117×47 logo.
	/// </summary>
	protected Rect buttonRect;

	public Rect ButtonRect {
		get {
			return buttonRect;	
		}
	}

	

	/// <summary>
	/// Sets LoggerFactory.LogLevel before anything else logs.
	/// </summary>
	protected void Awake ()
	{
		// instance is static, so a copy arriving with a later scene destroys its whole GameObject.
		// Only the first one persists across loads; getInstance may have found this one already.
		if (instance != null && instance != this) {
			DestroyImmediate (this.gameObject);
		} else {
			LoggerFactory.LogLevel = LoggingLevel;
			instance = this;
			DontDestroyOnLoad (transform.gameObject);

			//Create the button.
			buttonRect = new Rect (LogoPosition.x, Screen.height - LogoPosition.y - 47, 117, 47);


		}
		
	}
	/// <summary>
	/// Unlike OnServerError, this always overwrites the flag and the message, even when a fatal
	/// error is already recorded.
	/// </summary>
	protected void ThrowError (string msg, bool isFatal)
	{
		hasFatalError = isFatal;
		fatalErrorMsg = msg;
	}

	/// <summary>
	/// Sets up the connection last priority is auto detection for Web
	/// </summary>
	public void Setup ()
	{    
		bool isWeb = (ForceWebDetection || Application.platform == RuntimePlatform.WindowsWebPlayer || Application.platform == RuntimePlatform.OSXWebPlayer);
		logger.Info ("Setting up ObtaNo: {0}", Application.platform);
	
		// Reconnect sets this to null, so the next Setup builds a new connection on the same two
		// ports.
		if (connection == null)
			connection = new SmartConnection (9049, 9013);

		connection.clearEvents ();
		connection.DeviceStateChange += OnDeviceStateChange;
		connection.ServerError += OnServerError;

		// If the connection does not start, Setup returns before the one-time initialization.
		// brassInitialized stays false, so a later Setup tries again.
		bool startedConnection = connection.EstablishConnection ();
	
		if (!startedConnection)
			return;

		if (brassInitialized == false) {
			brassInitialized = true;
			logger.Debug ("SET DEVICE ID: " + deviceId);
			unityDevice = new UnityDevice (ApplicationName, deviceId);

			connection.ConnectDevice (unityDevice);
		
			byteChannel = new ByteChannel ();
			unityDevice.AddChannel (byteChannel);
			// Messages addressed to the host device are handled by this component.
			unityDevice.MessageHandler.Client = this;

			bool fallbackOpen = (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor);
			// On iPhone or outside the web player, discovery starts straight away. In the web
			// player, a socket policy must first be fetched from the registry address on port 843,
			// unless running in the editor.
			if (Application.platform == RuntimePlatform.IPhonePlayer || !isWeb || Security.PrefetchSocketPolicy (SocketDiscoveryService.RegistryServiceAddress.address.ToString (), 843) || fallbackOpen) {
				registryServer = new SocketDiscoveryService (unityDevice);
				// DeviceManager reports found and lost devices through these two handlers.
				DM = DeviceManager.GetInstance ().Initialize (registryServer);
				DM.DeviceAdded += DM_DeviceAdded;
				DM.DeviceKilled += DM_DeviceKilled;
				//We need to check for more devices if a device is dropped.
				DM.Start ();
			} else {
				logger.Error ("FAILED TO GET POLICY" + SocketDiscoveryService.RegistryServiceAddress.address.ToString ());
				BMNotification.Show ("Failed to get policy from Registry", BMNotificationType.ERROR);
			}
			
		}
	    

	}

	/// <summary>
	/// Has an effect on the host device only if it runs before Setup creates the UnityDevice.
	/// </summary>
	public void SetHostId (string id)
	{
		deviceId = id;
		logger.Debug ("Set the host ID: " + id);
	}

	
	public void SetPortalId (string id)
	{
		portalId = id;
		logger.Debug ("Set the portal ID: " + id);
	}

	public string GetPortalId ()
	{
		return portalId;
	}
	//== Device Control	

	protected void Start ()
	{
		ObtaNo.IO.BMRegistry.GetType (0);



		ObtaNoAuthenticationModule bmAuthenticationModule = GetComponent<ObtaNoAuthenticationModule>();
		// With an empty appID nothing is configured and Setup is never called from here.
		if (bmAuthenticationModule.appID == "") {
			logger.Error ("No authentication data found for ObtaNo.  Please complete the registration form on the ObtaNo prefab.");
		} else {
			
			BMPopupNotification.startPositionX = LogoPosition.x; /* Position of Logo */ 
			// Popups start 120 px up from the bottom, offset by LogoPosition.y, so they appear
			// above the logo.
			BMPopupNotification.startPositionY =  Screen.height - LogoPosition.y - 120;
			
			BMPopupNotification.infoIcon = infoIcon;
			BMPopupNotification.errorIcon = errorIcon;
			BMPopupNotification.disconnectIcon = disconnectIcon;
			BMPopupNotification.connectIcon = connectIcon;
			
			SettingsManager.UID = bmAuthenticationModule.appID;
			
			
			SettingsManager.isSeriouslyFunControlled = true;
			SettingsManager.WRITE_BUFFER_SIZE = 1024;
			LoggerFactory.SetLogger (logger);
			
			logger.Debug ("Incoming src: {0}", Application.srcValue);
			
			// Random.Range with ints excludes the maximum, so the suffix ranges from 0 to
			// 19,999,999.
			deviceId = "UnityPlayer" + UnityEngine.Random.Range (0, 20000000);
			// If the page URL contains "requestIds", the page is asked for ids instead. Setup is
			// not called on this path.
			if (Application.srcValue.Length > 0 && Application.srcValue.Contains ("requestIds")) {
							    
				Application.ExternalCall ("bmRequestIds", "");
			} else {
				Setup ();
			}
		}
		
	}

	public void onKillEvent (string deviceId)
	{
			
		KillDevice (deviceId);
	}

	/// <summary>
	/// Ids that are not in DeviceStore are ignored.
	/// </summary>
	public void KillDevice (string deviceId)
	{
		ObtaNo.BMDevice device = DeviceStore.GetInstance ().GetDevice (deviceId);

		if (device != null)
					connection.KillDevice (device);	
		
	}

	

	/// <summary>
	/// This method is part of the specification and is here so we can respond to it.
	/// </summary>
	/// <param name="slot">Slot.</param>
	public void ShowSlotId (int slot)
	{
		BMSlotDisplay.Instance.DisplaySlotColor (slot);
	}

	// When a device is killed from a registry
	private void DM_DeviceKilled (BMDevice device)
	{
		
	}
	
	/// <summary>
	/// Enforces the DevicesAllowed cap at discovery time. Devices found after the cap is reached
	/// are killed through the connection.
	/// </summary>
	private void DM_DeviceAdded (BMDevice device)
	{
		if (ControllerDevices.Count >= DevicesAllowed) {
						KillDevice (device.GetDeviceId ());
		}
		else
					ConnectDevice(device);
	}

	internal void iPhonesAvailable_SFCStatusChange (BMStatusEvent status, TouchDevice device)
	{
		
		if (bmStatusEvent != null)
						bmStatusEvent (status, device);

	}

	// RECEIVE CONNECTION STATE CHANGES
	internal void OnServerError (ObtaNoException exception)
	{
		if (serverErrorEvent != null) {
						
						serverErrorEvent (exception);
		}
		logger.Error ("FATAL ERROR: {0} -- {1}", exception.type, exception.message);
		if (exception.type == ObtaNoException.SOCKET_ERROR) {
						
						
						ObtaNoSocketException brassException = exception as ObtaNoSocketException;
						SocketException base_exception = brassException.exception;
						if (ControllerDevice != null && ControllerDevice.GetConnectionState () == ConnectionState.CONNECTED) {
								//If the controller image is there, we don't want to disconnect
								//But we certainly want to notify something happened on the connection.
						} else {
								if (base_exception.SocketErrorCode == SocketError.AddressAlreadyInUse) {
					
										//We have 2 instances of the game running.
										ReleaseControllingDevices ();
					
										// Only the first fatal message is kept. Later errors do
										// not replace it until Reconnect clears the flag.
										if (!hasFatalError) {
												hasFatalError = true;
												fatalErrorMsg = "This connection is already bound.\n  Make sure only one instance of the game\n is running or try and\n restart your browser.";
										}
								}
						}
		} else if (exception.type == ObtaNoException.FATAL_ERROR) {
						ReleaseControllingDevices ();

						if (!hasFatalError) {
								hasFatalError = true;
								fatalErrorMsg = exception.message;
						}
				} else if (exception.type == ObtaNoException.ACK_TIMEOUT) {
						//We don't want to disconnect
						return;
						
		}
	}
	
	/// <summary>
	/// OnGUI shows the error logo while this is true. Reconnect clears it.
	/// </summary>
	public bool hasFatalError = false;
	public static string fatalErrorMsg = "";
	public bool ForceWebDetection = false;
	public Vector2 LogoPosition = new Vector2 (10, 10);
	protected bool buttonVisible = true;


	// RECEIVE CONNECTION STATE CHANGES
	internal void OnDeviceStateChange (INetConnection connection, BMDevice device, ConnectionState fromState, ConnectionState toState)
	{
		
		// States other than these three are only forwarded to subscribers.
		switch (toState) {
		case ConnectionState.AVAILABLE:
			logger.Debug ("DEVICE AVAILABLE" + device);
			//since we automatically connect to the device, we should get a connecting message next
			OnDeviceAvailable (device as TouchDevice);
			break;
		case ConnectionState.CONNECTED:
			logger.Debug ("DEVICE CONNECTED");

			OnDeviceConnected (device as TouchDevice);
			
			break;
		case ConnectionState.DISCONNECTED:
			logger.Debug ("DEVICE DISCONNECTED");	
			//Just remove this device from the list, nothing else matters
			OnDeviceDisconnected (device as TouchDevice);	
			
			break;
		}
			
		// Subscribers run after this class's own handling, so ControllerDevices already reflects a
		// connect or disconnect when they see it.
		if (deviceStateChangeEvent != null)
						deviceStateChangeEvent (connection, device, fromState, toState);
	}
	
	


	// SEND COMMANDS TO MOBILE DEVICES
	public void UpdateRegistryDetails ()
	{
		registryServer.update ();
	}

	public void SetHostVisible (bool visible)
	{
		if (registryServer != null)
						registryServer.SetHostVisible(visible);
	}

	/// <summary>
	/// Sent as a remote call through the host device's message handler, as are Vibrate, GetCookie
	/// and SetCookie.
	/// </summary>
	public void SetControlMode (BMDevice device, int mode, string param)
	{
		unityDevice.MessageHandler.Call (device, "SetControlMode", new object[] {mode, param});
	}
	
	public void SetLogoVisible(bool visible){		
		buttonVisible = visible;
	}

	/// <summary>
	/// Recomputes the rectangle with the same bottom-anchored formula that Awake uses.
	/// </summary>
	public void SetLogoPosition(Vector2 position){
		LogoPosition = position;
		buttonRect = new Rect (position.x, Screen.height - position.y - 47, 117, 47);
	}

	public bool showLog = false;

	/// <summary>
	/// A depth of -998 draws this GUI above GUI code with a higher depth.
	/// </summary>
	protected void OnGUI ()
	{
		GUI.depth = -998;
		if (buttonVisible) {
			
			// Later checks override earlier ones, so error beats connection, connection beats
			// available device, and that beats the plain logo.
			Texture2D tex = bmLogo;
			
			bool hasDevice = DeviceStore.GetInstance ().Size () > 0;
			
			if (hasDevice) {
				tex = bmLogoWithDevice;
			}
			if (ControllerDevice != null)
				tex = bmLogoWithConnection;

			if (hasFatalError) {
				tex = bmLogoError;
			}

			//Create the button.
			buttonRect.x = LogoPosition.x;
			
			buttonRect.y = Screen.height - LogoPosition.y - 47 - iconOffset.y;
			
			GUI.DrawTexture (buttonRect, tex);
			
			// An invisible label-styled button over the texture catches clicks without drawing a
			// button.
			if (GUI.Button (buttonRect, "", "label")) {

				BMInfoBox.Show ();

			}
			
			
			
			// The colour overlay is tinted with the slot colour of the current discovery slot.
			GUI.color = BMSlotDisplay.GetSlotColor (ObtaNo.Discovery.SocketDiscoveryService.slotId);
			GUI.DrawTexture (buttonRect, bmLogoColor);
			
			
		}
		if (DebugMode && showLog)
			LogGUI ();
		
	}
	
	private Vector2 scrollPosition = Vector2.zero;
	private string logOutput = "";
	
	protected void LogGUI ()
	{
		// Output is copied only when the logger is an InGameLogger. Otherwise the text area keeps
		// whatever logOutput already holds.
		if (logger is InGameLogger)
						logOutput = (logger as InGameLogger).Output;
		GUI.Box (new Rect (300, 25, 500, Screen.height - 60), "Log Output");
		// The 5,000,000 px content height lets the text area scroll through very long logs.
		scrollPosition = GUI.BeginScrollView (new Rect (301, 50, 499, Screen.height - 101), scrollPosition, new Rect (0, 0, 500, 5000000));
		
		logOutput = GUI.TextArea (new Rect (10, 20, 490, 5000000), logOutput);
		
		GUI.EndScrollView ();
	}

	// React to available devices
	internal void OnDeviceAvailable (TouchDevice device)
	{
		logger.Debug ("Device available: " + device);

	}


	// React to a device connecting
	internal void OnDeviceConnected (TouchDevice device)
	{

		logger.Debug ("DEVICE CONNECTED " + device + " " + ControllerDevices + " " + device.MessageHandler);
			
				try {
					ControllerDevices.Add (device);
			
					device.MessageHandler.Client = this;
					device.TouchManager = gameObject.AddComponent<UnityTouchManager> ();
					registryServer.update ();
					BMNotification.Show (device.GetDeviceName () + " has connected", BMNotificationType.CONNECT);
				} catch (System.Exception e) {
					logger.Error ("GOT AN ERROR: " + e);
				}
			
			
		//Touch input
		unityDevice.SetVisible (false);
	

	}


	// React to a device disconnecting
	internal void OnDeviceDisconnected (TouchDevice device)
	{
		logger.Debug ("DEVICE DISCONNECTED :" + keyboardControl + ":");	
		
		BMNotification.Show (device.GetDeviceName () + " has disconnected", BMNotificationType.DISCONNECT);

		if (device.TouchManager is UnityTouchManager)
						Destroy ((device.TouchManager as UnityTouchManager));
		if (device == ControllerDevice) {
						
						//No  more touch input
						unityDevice.SetVisible (true);

						// The device is still first in the list at this point, because removal
						// happens only below.
						ControllerDevice.MessageHandler.Client = this;
				}
				ControllerDevices.Remove (device);
				DeviceStore.GetInstance ().RemoveDevice (device);
				registryServer.update ();

		
		
	}

	// PUBLIC METHODS FOR CLEANING UP

	public void Reconnect ()
	{
		hasFatalError = false;
		ControllerDevices.Clear ();
		connection.Dispose ();
		connection = null;
		Invoke ("startupConnection", 5);
	}

	/// <summary>
	/// Sets up again and hands the fresh connection the host device, which Setup makes only once.
	/// </summary>
	private void startupConnection ()
	{
		// Setup skips host creation after the first run, so the host device is reset and connected
		// here whenever its connection is not the new one.
		Setup ();
		if (unityDevice != null && unityDevice.GetConnection () != connection) {
			unityDevice.UpdateConnectionState (ConnectionState.NOT_CONNECTED);
			connection.ConnectDevice (unityDevice);
		}
	}
	
	public void DisconnectDevice (BMDevice device)
	{

		connection.KillDevice (device);

		ControllerDevices.Remove (device as TouchDevice);
	}

	/// <summary>
	/// Only the primary controller gets state changes: DISCONNECTED now and AVAILABLE 1.5 s later
	/// through resetDevice. Every other entry is simply dropped from the list.
	/// </summary>
	public void ReleaseControllingDevices ()
	{
		if (ControllerDevice != null) {			
			ControllerDevice.UpdateConnectionState (ConnectionState.DISCONNECTED);			
			deviceToReset = ControllerDevice;
			Invoke ("resetDevice", 1.5f);
			ControllerDevices.Clear ();
		}
	}

	private void resetDevice ()
	{
		deviceToReset.UpdateConnectionState (ConnectionState.AVAILABLE);
		deviceToReset = null;
	}



	/// <summary>
	/// Clears keyboardControl even when it returns early. Devices already in the list, connected or
	/// connecting are skipped. In the web player, except on iPhone, a socket policy is fetched from
	/// the device on port 9010 with an 8000 ms timeout, and the editor proceeds even if that fails.
	/// </summary>
	public void ConnectDevice(BMDevice device){
		keyboardControl = false;
		
		logger.Debug ("Connecting " + device);
		
		if (ControllerDevices.Contains (device as TouchDevice))
			return;

		if (device.GetConnectionState () == ConnectionState.CONNECTED || device.GetConnectionState () == ConnectionState.CONNECTING)
			return;
		
		bool isWeb = (ForceWebDetection || Application.platform == RuntimePlatform.WindowsWebPlayer || Application.platform == RuntimePlatform.OSXWebPlayer);

		int socket_port = 9010;
		isWeb = isWeb && Application.platform != RuntimePlatform.IPhonePlayer;
		
		if (isWeb) {
			//We need to check what platform we're on.
			bool fallbackOpen = (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor);
			
			if (Security.PrefetchSocketPolicy (device.GetAddress ().address.ToString (), socket_port, 8000) || fallbackOpen) {
				connection.ConnectDevice (device);
			} else {
				logger.Error ("FAILED TO GET POLICY FILE on " + socket_port + "!!! " + device.GetAddress ().address.ToString ());
				BMNotification.Show ("Failed to connect to " + device.GetAddress ().address.ToString (), BMNotificationType.ERROR);
			}
		} else {
			connection.ConnectDevice (device);
			
		}
	  
	}
	



	/// <summary>
	/// Disposes the shared DeviceManager and, if one exists, the connection.
	/// </summary>
	protected void OnApplicationQuit ()
	{
		DeviceManager.GetInstance ().Dispose ();
		if (connection != null) {
			
			connection.Dispose ();
		}

	}
	/// <summary>
	/// The log window needs both this flag and showLog.
	/// </summary>
	private bool debugMode = true;
	public void bmPause ()
	{
		// Reports PAUSE for the device that MessageChannel marks as current.
		if (bmStatusEvent != null)
						bmStatusEvent (BMStatusEvent.PAUSE, MessageChannel.CurrentDevice as TouchDevice);
	}

	
	public void Vibrate (BMDevice device)
	{
		unityDevice.MessageHandler.Call (device, "vibrate", new object[0]);
	}
	
	public void GetCookie (BMDevice device, String key)
	{
		unityDevice.MessageHandler.Call (device, "getCookie", new object[] {key});
	}


	
	public void SetCookie (BMDevice device, String key, String cookieData) {
        // Strings longer than 900 characters throw before anything is sent to the device.
        if (cookieData.Length > 900) {
			throw new System.ArgumentException ("Cookie data must not be greater than 900 bytes", "cookieData");
        }
		unityDevice.MessageHandler.Call (device, "setCookie", new object[] {key, cookieData});

    }
	
	public void RequestData (string DeviceId)
	{
		
		
					
		// Ids that are not in DeviceStore send nothing.
		BMDevice device = DeviceStore.GetInstance ().GetDevice (DeviceId);
		if (device != null) {
	    		logger.Debug("REQUESTING THE DATA");
				BMControlScheme.instance.SendAppData(unityDevice, device as TouchDevice);
		}
	}

	public void RequestXML (int screenWidth, int screenHeight, string DeviceId)
	{
		logger.Debug ("Got the requestion", screenWidth, screenHeight, DeviceId);
		BMDevice device = DeviceStore.GetInstance ().GetDevice (DeviceId);
		if (device != null) {
			ByteChannel channel = unityDevice.GetChannel(5) as ByteChannel;
			
		    // The layout key is built as width + "x" + height, for example "1024x768", and sent
		    // over the host device's channel 5.
		    channel.SendBytes(device,"testXML", BMControlScheme.instance.GetXmlForResolution(screenWidth + "x" + screenHeight), 64000);
		}
		else
					logger.Error ("No device found for XML");
		
		// INITIALIZED is raised even when no device was found, and in that case it passes a null
		// device.
		if (bmStatusEvent != null)
						bmStatusEvent (BMStatusEvent.INITIALIZED, device as TouchDevice);
		
		if (MessageHandler != null) {
					
						if (device != null)
										device.MessageHandler.Client = MessageHandler;
		}

	}



}

/// <summary>
/// Plain static strings, not constants, so any code can reassign them.
/// </summary>
public class BMButtonStates {

	//Add other states as a state of down
	public static string DOWN_STATE = "down";
	public static string UP_STATE = "up";
	
}
