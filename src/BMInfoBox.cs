/*
 * Shows one modal info window over the game through immediate-mode GUI. Show hides the device list
 * and spawns a GameObject carrying this component, and the static instance stops a second call
 * from making another. On Start, one real-time tween fades the full-screen backdrop in over half a
 * second, while a coroutine waits 0.35 s and then fades the window in; both ignore time scale.
 * Closing clears the connection's fatal-error flag and destroys the GameObject.
 */
using UnityEngine;
using System.Collections;
using ObtaNo;

public class BMInfoBox : MonoBehaviour
{
	protected static BMInfoBox instance;
	protected BMDevice device;
	protected string message;
	protected float alpha = 0f;
	protected float bgAlpha = 0f;
	
	/// <summary>
	/// Shared by every instance and must be assigned before Show, since drawWindow reads the
	/// background and close-button sizes on every GUI pass.
	/// </summary>
	public static Texture2D FullScreenBG;
	public static Texture2D background;
	public static Texture2D closeButton;
	public static Font font;
	public static GUIStyle style;
	
	public static void Show()
	{
		if(instance != null)
			return;
		
		BMDevicesAvailable.Instance.hide();
		
		GameObject go = new GameObject();
		instance = go.AddComponent<BMInfoBox>();
		
	}
	
	protected void Start()
	{
		BMiTween.ValueTo(gameObject, BMiTween.Hash("from", bgAlpha, "to", 1, "onupdate", "OnUpdateBG", "name", "bgAlpha", "time", 0.5f, "ignoretimescale", true, "easetype", BMiTween.EaseType.easeOutSine));
		StartCoroutine(delayAlpha(0.35f, 1f));
	}
	
	protected void Hide()
	{	
		BMConnection.getInstance().hasFatalError = false;
	    GameObject.Destroy(gameObject);
	}
	
	
    protected IEnumerator delayAlpha(float delay, float target) 
	{
		float start = Time.realtimeSinceStartup; 
	    while (Time.realtimeSinceStartup < start + delay)
		{
			yield return new WaitForEndOfFrame();
	    }
		BMiTween.ValueTo(gameObject, BMiTween.Hash("from", alpha, "to", target, "onupdate", "OnUpdateAlpha", "name", "alpha", "time", 0.5f, "ignoretimescale", true, "oncomplete", "OnCompleteAlpha", "easetype", BMiTween.EaseType.easeOutSine));
		yield return null;
	}
	
	public void OnGUI()
	{
		GUI.depth = -1000;
		drawWindow(0);
	}
	
	protected void drawWindow(int id)
	{
		int width = background.width;
		int height = background.height;
		// The close button sits 10 px right of and 15 px below the window's top-left corner; a
		// 1024-wide screen and a 400-wide background give x = 312 + 10 = 322.
		float xPos = (Screen.width-width)*.5f + 10f;
		float yPos = (Screen.height-height)*.5f + 15f;
		
		if(alpha == 0f && bgAlpha == 0f)
			return;
		
		// Maps alpha 0..1 to scale 0.9..1.0, so the window grows into place as it fades in.
		float scale = (alpha * 0.1f) + 0.9f;	
		
		// Full Screen BG
		GUI.color = new Color(1, 1, 1, bgAlpha);
		GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), FullScreenBG);
		
		// Draw Window
		GUIUtility.ScaleAroundPivot(new Vector2(scale, scale), new Vector2(Screen.width*.5f, Screen.height*.5f));
		GUI.depth = -1001;
		GUI.color = new Color(1, 1, 1, alpha);
		GUI.BeginGroup(new Rect((Screen.width-width)*.5f,(Screen.height-height)*.5f,width,height));
		GUI.DrawTexture(new Rect(0f,0f,width,height), background);
		// An invisible label-styled button over part of the background image opens an external
		// page; its rect is relative to the group's origin.
		if(GUI.Button(new Rect(60f,340f, 250f, 70f), "", "label"))
		{
			Application.OpenURL("http://www.controllerapp.example/getApp");
		}
		GUI.EndGroup();
		
		if(GUI.Button(new Rect(xPos, yPos, closeButton.width, closeButton.height), closeButton, "label"))
			Hide();	
	}
	
	protected void OnUpdateBG(float amt)
	{
		bgAlpha = amt;
	}
	
	protected void OnUpdateAlpha(float amt)
	{
		alpha = amt;
	}
}
