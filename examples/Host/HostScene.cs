// The example's scene, built the way the engine would load it: a GameObject with BMConnection
// (its required components come with it), the inspector values, blank placeholder art and a
// control scheme with one layout, and the settings that point the SDK at a registry.
using UnityEngine;
using ObtaNo.Discovery;
using ObtaNo.IO;

public static class HostScene
{
	public const string LAYOUT = "<layout width=\"480\" height=\"320\"><button id=\"fire\" x=\"380\" y=\"220\" width=\"80\" height=\"80\"/><joystick id=\"move\" x=\"20\" y=\"180\" radius=\"60\"/></layout>";
	public const string ASSET = "<images><image id=\"fire\" file=\"fire.png\"/></images>";

	/// <summary>
	/// Points the registry, its web lists and the licence check at host (TCP port, HTTP port).
	/// </summary>
	public static void PointAt(string host, int tcpPort, int httpPort)
	{
		SocketDiscoveryService.RegistryServiceHost = host;
		SocketDiscoveryService.RegistryServiceAddress = new BMAddress(host, tcpPort, tcpPort);
		ObtaNoAuthenticationModule.VerifyURL = "http://" + host + ":" + httpPort + "/registry/verify";
		WebDiscoveryService.HostURL = "http://" + host + ":" + httpPort + "/bmregistry/BMRegistry";
		UnityWebDiscoveryService.HostURL = WebDiscoveryService.HostURL;
	}

	public static BMConnection Build(string appId)
	{
		GameObject go = new GameObject("ObtaNo");
		go.SetActive(false);
		BMConnection connection = go.AddComponent<BMConnection>();
		connection.ApplicationName = "Example Game";
		connection.bmLogo = Blank("bmLogo", 117, 47);
		connection.bmLogoWithDevice = Blank("bmLogoWithDevice", 117, 47);
		connection.bmLogoWithConnection = Blank("bmLogoWithConnection", 117, 47);
		connection.bmLogoError = Blank("bmLogoError", 117, 47);
		connection.bmLogoColor = Blank("bmLogoColor", 117, 47);
		connection.infoIcon = Blank("infoIcon", 25, 25);
		connection.errorIcon = Blank("errorIcon", 25, 25);
		connection.connectIcon = Blank("connectIcon", 25, 25);
		connection.disconnectIcon = Blank("disconnectIcon", 25, 25);
		go.GetComponent<ObtaNoAuthenticationModule>().appID = appId;
		BMDevicesAvailable list = go.GetComponent<BMDevicesAvailable>();
		list.labelBackground = Blank("labelBackground", 332, 55);
		list.labelTrayBackground = Blank("labelTrayBackground", 270, 70);
		list.connectedIcon = Blank("connectedIcon", 44, 44);
		list.disconnectedIcon = Blank("disconnectedIcon", 44, 44);
		list.connectButton = Blank("connectButton", 100, 37);
		list.disconnectButton = Blank("disconnectButton", 100, 37);
		list.cancelButton = Blank("cancelButton", 83, 37);
		list.infoBoxFullScreenBG = Blank("infoBoxFullScreenBG", 1, 1);
		list.infoBoxBackground = Blank("infoBoxBackground", 370, 420);
		list.infoBoxCloseButton = Blank("infoBoxCloseButton", 30, 30);
		BMControlScheme scheme = go.AddComponent<BMControlScheme>();
		scheme.layouts = new BMAsset[] { new BMAsset("480x320", new TextAsset(LAYOUT)) };
		scheme.assets = new BMAsset[] { new BMAsset("images", new TextAsset(ASSET)) };
		go.SetActive(true);
		return connection;
	}

	private static Texture2D Blank(string name, int width, int height)
	{
		Texture2D texture = new Texture2D(width, height);
		texture.name = name;
		return texture;
	}
}
