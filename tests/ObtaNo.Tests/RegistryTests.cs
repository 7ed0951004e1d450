/*
 * Checks the game's exchange with the registry: registering and the slot it hands back, visibility
 * and details updates, a BMConnection asked for before its own Awake, and an empty app id, which
 * opens no connection.
 */
using ObtaNo.Discovery;
using ObtaNo.Util.Logging;
using UnityEngine;
using Xunit;

public class RegistryTests : GameScene
{
	[Fact]
	public void GameRegistersGetsItsSlotAndShowsIt()
	{
		// Starts at 7, so the wait below sees the registry's slot 1 replace it.
		SocketDiscoveryService.slotId = 7;

		StartGame();

		Assert.Contains("True: registered with registry server", Log);
		Assert.True(Until(() => SocketDiscoveryService.slotId == 1));
		Assert.True(Until(() => Drawn("Slot 1")));
		GUIRecord slot = Find("Slot 1");
		GUIRecord layer = Find("bmLogoColor");
		Assert.Equal(BMSlotDisplay.GetSlotColor(1).ToString(), slot.Color.ToString());
		Assert.Equal(BMSlotDisplay.GetSlotColor(1).ToString(), layer.Color.ToString());
		// Once displayTime has passed, the slot text is no longer drawn.
		EngineLoop.Skip(BMSlotDisplay.displayTime);
		EngineLoop.RunFrame();
		Assert.False(Drawn("Slot 1"));
	}

	[Fact]
	public void VisibilityAndDetailsReachTheRegistry()
	{
		StartGame();

		game.SetHostVisible(false);
		game.UpdateRegistryDetails();

		Assert.True(Until(() => RegistryGot("registry.setVisible from Example Game") && RegistryGot("0 of 1 players")));
		Assert.True(Until(() => Log.Contains("True: update with registry server")));
	}

	private class AsksFirst : MonoBehaviour
	{
		protected void Awake()
		{
			BMConnection.getInstance();
		}
	}

	[Fact]
	public void ConnectionAskedForBeforeItsAwakeStays()
	{
		// The object starts inactive with AsksFirst added before BMConnection, so activating it
		// lets AsksFirst's Awake ask for the instance before BMConnection's own Awake has run.
		GameObject go = new GameObject("ObtaNo");
		go.SetActive(false);
		go.AddComponent<AsksFirst>();
		BMConnection connection = go.AddComponent<BMConnection>();

		go.SetActive(true);

		Assert.True(connection);
		Assert.Same(connection, BMConnection.getInstance());
	}

	[Fact]
	public void EmptyAppIdOpensNoConnection()
	{
		game = HostScene.Build("");

		// 300 ms of frames, during which nothing should reach the registry.
		Frames(300);

		Assert.Contains("No authentication data found", Log);
		Assert.DoesNotContain("Setting up ObtaNo", Log);
		Assert.False(RegistryGot("registry.register"));
	}
}
