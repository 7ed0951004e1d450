using UnityEngine;

/// <summary>
/// Shows the colour of the game's registry slot for a few seconds, so players can tell which
/// game their phone joins.
/// </summary>
public class BMSlotDisplay : MonoBehaviour
{
	protected static BMSlotDisplay instance;
	protected static Color[] palette = {
		new Color(0.9f, 0.2f, 0.2f), new Color(0.2f, 0.4f, 0.9f), new Color(0.2f, 0.8f, 0.3f), new Color(0.95f, 0.85f, 0.2f),
		new Color(0.7f, 0.3f, 0.9f), new Color(1f, 0.55f, 0.1f), new Color(0.2f, 0.85f, 0.85f), new Color(1f, 0.45f, 0.7f)
	};
	public static float displayTime = 3f;
	
	protected int slot;
	protected float hideAt = 0f;
	
	public static BMSlotDisplay Instance {
		get {
			if (instance == null)
				instance = new GameObject("BMSlotDisplay").AddComponent<BMSlotDisplay>();
			return instance;
		}
	}
	
	/// <summary>
	/// Slot 1 takes the first colour; the palette repeats after eight slots.
	/// </summary>
	public static Color GetSlotColor(int slot)
	{
		int index = (slot - 1) % palette.Length;
		return palette[index < 0 ? index + palette.Length : index];
	}
	
	public void DisplaySlotColor(int slot)
	{
		this.slot = slot;
		hideAt = Time.realtimeSinceStartup + displayTime;
	}
	
	protected void OnGUI()
	{
		GUI.depth = -1002;
		if (Time.realtimeSinceStartup < hideAt) {
			GUI.color = GetSlotColor(slot);
			GUI.Box(new Rect(Screen.width - 130, 10, 120, 40), "Slot " + slot);
		}
	}
}
