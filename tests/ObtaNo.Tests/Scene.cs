using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using ObtaNo.Devices;
using ObtaNo.Discovery;
using ObtaNo.IO;
using UnityEngine;
using Xunit;

// The SDK keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh scene for each test: the engine stand-in emptied, the SDK's static state cleared, the
/// console captured; Dispose quits the scene the way the engine does.
/// </summary>
public abstract class Scene : IDisposable
{
	private StringWriter log = new StringWriter();
	private TextWriter logWriter;
	private TextWriter console = Console.Out;

	/// <summary>
	/// The test thread and the test host hold pool threads that an engine's main thread does not,
	/// so on a two-core machine the SDK's timers would wait for the pool to grow.
	/// </summary>
	static Scene()
	{
		ThreadPool.SetMinThreads(16, 16);
	}

	protected Scene()
	{
		EngineLoop.Reset();
		logWriter = TextWriter.Synchronized(log);
		Console.SetOut(logWriter);
		SetStatic(typeof(BMConnection), "brassInitialized", false);
		SetStatic(typeof(BMNotification), "instance", null);
		((IList)GetStatic(typeof(BMPopupNotification), "notifications")).Clear();
		BMConnection.ControllerDevices.Clear();
		BMConnection.fatalErrorMsg = "";
		SocketDiscoveryService.slotId = 1;
		DeviceStore.GetInstance().Clear();
		Application.platform = RuntimePlatform.LinuxPlayer;
	}

	protected static void SetStatic(Type type, string name, object value)
	{
		type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);
	}

	protected static object GetStatic(Type type, string name)
	{
		return type.GetField(name, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
	}

	protected string Log {
		get { lock (logWriter) return log.ToString(); }
	}

	/// <summary>
	/// What the last frame drew with that text or texture, in draw order.
	/// </summary>
	protected static List<GUIRecord> All(string textOrTexture)
	{
		return EngineLoop.LastFrame.FindAll(r => r.Text == textOrTexture || r.Texture == textOrTexture);
	}

	protected static GUIRecord Find(string textOrTexture)
	{
		return EngineLoop.LastFrame.Find(r => r.Text == textOrTexture || r.Texture == textOrTexture);
	}

	protected static bool Drawn(string textOrTexture)
	{
		return Find(textOrTexture) != null;
	}

	/// <summary>
	/// Clicks the middle of what the last frame drew (the index-th of that text or texture) and
	/// runs the frame that takes the click.
	/// </summary>
	protected static void ClickOn(string textOrTexture, int index = 0)
	{
		Rect r = All(textOrTexture)[index].Rect;
		EngineLoop.Click(r.x + r.width / 2, r.y + r.height / 2);
		EngineLoop.RunFrame();
	}

	/// <summary>
	/// Runs frames until the condition holds, for at most the time given.
	/// </summary>
	protected static bool Until(Func<bool> condition, int milliseconds = 5000)
	{
		DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
		while (!condition()) {
			if (DateTime.Now > end)
				return false;
			EngineLoop.RunFrame();
			Thread.Sleep(10);
		}
		return true;
	}

	/// <summary>
	/// Runs frames for the time given.
	/// </summary>
	protected static void Frames(int milliseconds)
	{
		Until(() => false, milliseconds);
	}

	public virtual void Dispose()
	{
		EngineLoop.Quit();
		EngineLoop.Reset();
		Console.SetOut(console);
	}
}
