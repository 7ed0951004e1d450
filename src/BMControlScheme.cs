using System.Text;
using UnityEngine;
using ObtaNo;
using ObtaNo.Devices;

/// <summary>
/// The controller layouts (named "WIDTHxHEIGHT") and the assets (named by their set id) that the
/// game sends to phones.
/// </summary>
public class BMControlScheme : MonoBehaviour
{
	public static BMControlScheme instance;
	
	public BMAsset[] layouts;
	public BMAsset[] assets = new BMAsset[0];
	
	protected void Awake()
	{
		instance = this;
	}
	
	/// <summary>
	/// The layout for that resolution, or the first layout when none matches.
	/// </summary>
	public byte[] GetXmlForResolution(string resolution)
	{
		BMAsset layout = layouts[0];
		foreach (BMAsset candidate in layouts) {
			if (candidate.name == resolution) {
				layout = candidate;
				break;
			}
		}
		return Encoding.UTF8.GetBytes((layout.obj as TextAsset).text);
	}
	
	public void SendAppData(UnityDevice host, TouchDevice device)
	{
		ByteChannel channel = host.GetChannel(5) as ByteChannel;
		foreach (BMAsset asset in assets) {
			channel.SendBytes(device, asset.name, (asset.obj as TextAsset).bytes, 64000);
		}
	}
}
