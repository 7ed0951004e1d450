// Stand-in for the Unity engine API (UnityEngine): immediate-mode GUI calls, which only record what is drawn (see EngineLoop).
namespace UnityEngine
{
	/// <summary>
	/// Calls only record draws with EngineLoop instead of rendering as Unity does; style arguments
	/// are ignored, and TextArea returns its input rather than the user's edits.
	/// </summary>
	public static class GUI
	{
		public static int depth;
		public static Color color = Color.white;

		public static void DrawTexture(Rect position, Texture image)
		{
			EngineLoop.Record("DrawTexture", position, null, image);
		}

		public static bool Button(Rect position, string text)
		{
			return EngineLoop.Button(position, text, null);
		}

		public static bool Button(Rect position, string text, GUIStyle style)
		{
			return EngineLoop.Button(position, text, null);
		}

		public static bool Button(Rect position, Texture image, GUIStyle style)
		{
			return EngineLoop.Button(position, null, image);
		}

		public static void Box(Rect position, string text)
		{
			EngineLoop.Record("Box", position, text, null);
		}

		public static void Label(Rect position, string text)
		{
			EngineLoop.Record("Label", position, text, null);
		}

		public static void Label(Rect position, string text, GUIStyle style)
		{
			EngineLoop.Record("Label", position, text, null);
		}

		public static string TextArea(Rect position, string text)
		{
			EngineLoop.Record("TextArea", position, text, null);
			return text;
		}

		// Groups do not clip; they only offset what is drawn inside them.
		public static void BeginGroup(Rect position)
		{
			EngineLoop.PushOffset(position.x, position.y);
		}

		public static void EndGroup()
		{
			EngineLoop.PopOffset();
		}

		public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
		{
			EngineLoop.PushOffset(position.x - scrollPosition.x, position.y - scrollPosition.y);
			return scrollPosition;
		}

		public static void EndScrollView()
		{
			EngineLoop.PopOffset();
		}
	}

	public static class GUIUtility
	{
		// Scaling is not modelled: the GUI record keeps unscaled rects.
		public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
		{
		}
	}

	public class GUIStyle
	{
		public string name;
		public bool wordWrap;
		public GUIStyleState normal = new GUIStyleState();
		public TextAnchor alignment;
		public RectOffset padding = new RectOffset(0, 0, 0, 0);

		/// <summary>
		/// This stub makes a blank style carrying only the name, where Unity looks the name up in
		/// the current skin.
		/// </summary>
		public static implicit operator GUIStyle(string styleName)
		{
			GUIStyle style = new GUIStyle();
			style.name = styleName;
			return style;
		}
	}

	public class GUIStyleState
	{
		public Color textColor;
	}

	public class RectOffset
	{
		public int left, right, top, bottom;

		public RectOffset(int left, int right, int top, int bottom)
		{
			this.left = left;
			this.right = right;
			this.top = top;
			this.bottom = bottom;
		}
	}

	public enum TextAnchor
	{
		UpperLeft
	}
}
