/*
 * Discovers devices by polling a web registry over HTTP from Unity's frame loop. While discovery
 * runs, Update starts a CheckWeb coroutine at once and again every CheckUpdateDuration seconds.
 * Each check lists the devices registered for the app UID, plus those for SFCUID when
 * isSeriouslyFunControlled is set. Each JSON response becomes a fresh list of available devices
 * handed to DiscoveryComplete. KillDevice also asks the registry to remove the device.
 */
using UnityEngine;
using System.Collections;
using System.Net;
using LitJson;
using System.Collections.Generic;
using ObtaNo.Discovery;
using ObtaNo.IO;
using ObtaNo.Devices;
using ObtaNo;
using ObtaNo.Util.Logging;

public class UnityWebDiscoveryService : UnityAbstractDiscoveryService, IDiscoveryService {
	
	private static ILogger log = LoggerFactory.GetLogger("UnityWebService");
	public static string HostURL = "http://203.0.113.10:8080/bmregistry/BMRegistry";
	public static float CheckUpdateDuration = 10f;
	
	public event DiscoveryCompleteEvent DiscoveryComplete;
	
	public UnityWebDiscoveryService() : base() {
		PingAliveTimer = 1000000000;
	}
	
	public UnityWebDiscoveryService(string serviceURL) : this() {
		// Sets the static HostURL, which changes the URL for every instance.
		HostURL = serviceURL;
	}
	
	protected bool isChecking = false;
	protected float checkTime = 0;
	
	
	public override void StartDiscovery () {
		isChecking = true;
		// Starting checkTime at now makes the next Update run the first check immediately.
		checkTime = Time.realtimeSinceStartup;
		base.StartDiscovery();
	}
	
	
	protected void Update () {
		if(isChecking) {
			// realtimeSinceStartup ignores Time.timeScale. With the default 10 seconds, checks run
			// at t, t+10, t+20 and so on.
			if(Time.realtimeSinceStartup >= checkTime){
				StartCoroutine(CheckWeb());
				checkTime = Time.realtimeSinceStartup + CheckUpdateDuration;
			}
		}
	}
	
	protected IEnumerator CheckWeb() {
		string queryString = "";
		if(SettingsManager.isSeriouslyFunControlled){
			queryString = HostURL + "?action=list&app=" + SettingsManager.SFCUID;
			WWW httpRequest = new WWW(queryString);
			yield return httpRequest;
			if(httpRequest.error != null) {
				log.Error(httpRequest.error);
			} else {
				ParseWebResponse(httpRequest.text);
			}
		}
		queryString = HostURL + "?action=list&app=" + SettingsManager.UID;
		WWW httpRequest2 = new WWW(queryString);
		
		
		yield return httpRequest2;
		if(httpRequest2.error != null) {
			log.Error(httpRequest2.error);
		} else {
			ParseWebResponse(httpRequest2.text);
		}
	}
	
	protected void ParseWebResponse(string str){
		
		ResponseDeviceNode[] devices = JsonMapper.ToObject<ResponseDeviceNode[]>(str);
		List<BMDevice> devicesList = new List<BMDevice>();
		
		foreach(ResponseDeviceNode node in devices){
			log.Debug(node.name + " " + node.localAddress);
			// node.type is parsed as an int and cast to DeviceType to choose the factory. A
			// non-numeric type throws and stops processing of this response.
			BMDevice device = DeviceFactory.GetFactory((DeviceType) int.Parse(node.type)).NewDevice(node.name, node.id);
			device.CreateChannels(new BMAddress(IPAddress.Parse(node.localAddress), node.unreliablePort, node.reliablePort));
			device.UpdateConnectionState(ConnectionState.AVAILABLE);
			devicesList.Add(device);
		}
		// Raised once per response, so with the SFC flag on a check fires twice, each time with
		// only that response's devices.
		if(DiscoveryComplete != null){
			DiscoveryComplete(devicesList);
		}
	}
	
	public override void StopDiscovery () {
		logger.Debug ("STOPPING UNITY WEB DISCOVERY");
		isChecking = false;
		base.StopDiscovery();
	}
	
	public override void KillDevice (BMDevice device) {
		base.KillDevice (device);
		StartCoroutine(RemoveDevice(device));
	}
	
	protected IEnumerator RemoveDevice(BMDevice device){
		string queryString = HostURL + "?action=remove&app=" + SettingsManager.UID + "&id=" + device.GetDeviceId();
		// The request is started but not awaited. The coroutine just yields one frame.
		new WWW(queryString);	
		yield return null;
	}
	
	private void op_DiscoveryComplete(List<BMDevice> devices){
		if(DiscoveryComplete != null && devices != null){
			DiscoveryComplete(devices);
		}
	}
}
