using System.Collections.Generic;
using ObtaNo.Discovery;
using Xunit;

/// <summary>
/// The registry stand-in on free ports of 127.0.0.1, the SDK pointed at it, and the example's
/// scene started as the host starts it.
/// </summary>
public abstract class GameScene : Scene
{
	public const string APP = "test-app";
	protected RegistryServer registry = new RegistryServer(0, 0);
	private List<string> registryLog = new List<string>();
	protected BMConnection game;
	private List<ControllerPhone> phones = new List<ControllerPhone>();
	private List<string> phoneLog = new List<string>();

	protected GameScene()
	{
		registry.Log = line => { lock (registryLog) registryLog.Add(line); };
		HostScene.PointAt("127.0.0.1", registry.TcpPort, registry.HttpPort);
	}

	protected bool RegistryGot(string text)
	{
		lock (registryLog) {
			return registryLog.Exists(line => line.Contains(text));
		}
	}

	protected void StartGame()
	{
		game = HostScene.Build(APP);
		Assert.True(Until(() => Log.Contains("registered with registry server")), Log);
	}

	protected bool PhoneSaid(string id, string text)
	{
		lock (phoneLog) {
			return phoneLog.Exists(line => line.StartsWith(id + ": ") && line.Contains(text));
		}
	}

	protected ControllerPhone Phone(string name, string id)
	{
		ControllerPhone phone = new ControllerPhone(name, id, 0, 0);
		phone.Log = line => { lock (phoneLog) phoneLog.Add(id + ": " + line); };
		phones.Add(phone);
		return phone;
	}

	/// <summary>
	/// A phone that asks the registry to join the app.
	/// </summary>
	protected ControllerPhone Join(string name, string id)
	{
		ControllerPhone phone = Phone(name, id);
		phone.Join("127.0.0.1", registry.TcpPort, APP);
		return phone;
	}

	/// <summary>
	/// A phone that joins and is connected: the game's controller.
	/// </summary>
	protected ControllerPhone Connect(string name, string id)
	{
		ControllerPhone phone = Join(name, id);
		Assert.True(Until(() => PhoneSaid(id, "ACK from the game") && BMConnection.ControllerDevice != null), Log);
		return phone;
	}

	public override void Dispose()
	{
		base.Dispose();
		phones.ForEach(p => p.Quit());
		registry.Stop();
	}
}
