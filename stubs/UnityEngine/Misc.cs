// Stand-in for the Unity engine API (UnityEngine): value types, assets, Time, Screen, Application, Random, Debug and yield instructions.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// Value types and static services that mirror Unity; platform, screen size and the web-player
	/// src are settable defaults here, where Unity reads them from the running player, and Debug
	/// writes to standard output instead of Unity's console.
	/// </summary>
	public struct Vector2
	{
		public float x, y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}

		public static Vector2 zero {
			get { return new Vector2(0, 0); }
		}
	}

	public struct Vector3
	{
		public float x, y, z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}

		public bool Contains(Vector2 point)
		{
			return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
		}

		/// <summary>
		/// Unity labels the fields, as in x: and width:; this stub prints the four numbers bare.
		/// </summary>
		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##}, {3:0.##})", x, y, width, height);
		}
	}

	public struct Color
	{
		public float r, g, b, a;

		public Color(float r, float g, float b) : this(r, g, b, 1)
		{
		}

		public Color(float r, float g, float b, float a)
		{
			this.r = r;
			this.g = g;
			this.b = b;
			this.a = a;
		}

		public static Color white {
			get { return new Color(1, 1, 1, 1); }
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "RGBA({0:0.000}, {1:0.000}, {2:0.000}, {3:0.000})", r, g, b, a);
		}
	}

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}
	}

	public class Font : Object
	{
	}

	public class TextAsset : Object
	{
		public TextAsset(string text)
		{
			this.text = text;
		}

		public string text { get; private set; }

		public byte[] bytes {
			get { return Encoding.UTF8.GetBytes(text ?? ""); }
		}
	}

	public static class Mathf
	{
		public const float PI = (float)Math.PI;

		public static float Sin(float f)
		{
			return (float)Math.Sin(f);
		}
	}

	public static class Time
	{
		static readonly Stopwatch clock = Stopwatch.StartNew();
		static double skipped;

		// Seconds since the stand-in started, plus whatever EngineLoop.Skip added.
		public static float realtimeSinceStartup {
			get {
				lock (clock) {
					return (float)(clock.Elapsed.TotalSeconds + skipped);
				}
			}
		}

		internal static void Skip(float seconds)
		{
			lock (clock) {
				skipped += seconds;
			}
		}
	}

	public static class Screen
	{
		public static int width { get; set; } = 800;
		public static int height { get; set; } = 600;
	}

	public enum RuntimePlatform
	{
		OSXEditor,
		OSXWebPlayer,
		WindowsWebPlayer,
		WindowsEditor,
		IPhonePlayer,
		LinuxPlayer
	}

	public static class Application
	{
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
		public static string srcValue { get; set; } = "";

		// The url of the last OpenURL call, so a run can see it.
		public static string lastOpenedURL { get; set; }

		/// <summary>
		/// Unity calls the page's JavaScript; this stub only logs the call.
		/// </summary>
		public static void ExternalCall(string functionName, params object[] args)
		{
			Debug.Log("Application.ExternalCall: " + functionName + "(" + string.Join(", ", args ?? new object[0]) + ")");
		}

		/// <summary>
		/// Unity opens the URL; this stub only logs it and keeps it.
		/// </summary>
		public static void OpenURL(string url)
		{
			lastOpenedURL = url;
			Debug.Log("Application.OpenURL: " + url);
		}
	}

	public static class Random
	{
		static readonly System.Random random = new System.Random();

		// The maximum is excluded.
		public static int Range(int min, int max)
		{
			lock (random) {
				return max > min ? random.Next(min, max) : min;
			}
		}
	}

	public static class Debug
	{
		static readonly object consoleLock = new object();

		public static void Log(object message)
		{
			Write(message == null ? "Null" : message.ToString());
		}

		public static void LogError(object message)
		{
			Write("ERROR: " + (message == null ? "Null" : message.ToString()));
		}

		static void Write(string line)
		{
			lock (consoleLock) {
				Console.Out.WriteLine(line);
			}
		}
	}

	public class YieldInstruction
	{
	}

	// Resumes the coroutine on the next frame.
	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal volatile bool done;

		internal Coroutine()
		{
		}
	}
}
