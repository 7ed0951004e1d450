/*
 * Checks the Flash policy servers and how a web game registers and connects phones, depending on
 * its platform and on whether a policy server runs. AskPolicy sends the request to port 843 and
 * reads the answer up to its zero byte. The servers a test makes are kept in fields, so Dispose
 * can close them even after a failed assert; Dispose also puts the platform back to the Linux
 * player.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ObtaNo.IO;
using UnityEngine;
using Xunit;

public class PolicyTests : GameScene
{
	private FlashComServer flash;
	private PolicyServer policy;

	public override void Dispose()
	{
		base.Dispose();
		Application.platform = RuntimePlatform.LinuxPlayer;
		if (flash != null)
			flash.Dispose();
		if (policy != null)
			policy.Dispose();
	}

	/// <summary>
	/// Sends the policy request to port 843 and reads the answer up to its zero byte.
	/// </summary>
	private static string AskPolicy()
	{
		// The read timeout stops a server that never sends the zero byte from blocking the test.
		using (TcpClient client = new TcpClient("127.0.0.1", 843)) {
			NetworkStream stream = client.GetStream();
			stream.ReadTimeout = 3000;
			byte[] request = Encoding.ASCII.GetBytes("<policy-file-request/>\0");
			stream.Write(request, 0, request.Length);
			MemoryStream answer = new MemoryStream();
			int b;
			// The zero byte ends the answer and is kept in it.
			while ((b = stream.ReadByte()) >= 0) {
				answer.WriteByte((byte)b);
				if (b == 0)
					break;
			}
			return Encoding.UTF8.GetString(answer.ToArray());
		}
	}

	[Fact]
	public void FlashComServerAnswersThePolicyRequestUntilDisposed()
	{
		flash = new FlashComServer();

		string answer = AskPolicy();

		Assert.Equal("<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"*\" /></cross-domain-policy>\0", answer);
		flash.Dispose();
		flash = null;
		// After Dispose nothing listens on 843, so the connection itself throws.
		Assert.Throws<SocketException>(() => AskPolicy());
	}

	[Fact]
	public void FlashComServerLogsAPacketsMessageAndRefusesOtherBytes()
	{
		flash = new FlashComServer();
		// A DATA packet carrying an address, as bytes ready to go to the server's port 7130.
		byte[] packet = Packet.CreatePacket(PacketType.DATA, new BMAddress(IPAddress.Parse("10.1.2.3"), 9050, 9051)).ToStream().Buffer;

		using (TcpClient client = new TcpClient("127.0.0.1", 7130)) {
			client.GetStream().Write(packet, 0, packet.Length);
			Assert.True(Until(() => Log.Contains("\"BMAddress[10.1.2.3:9050:9051]\""), 2000));
			Assert.DoesNotContain("Received data that is not a packet", Log);
			// Two bytes that do not make a packet.
			client.GetStream().Write(new byte[] { 99, 0 }, 0, 2);
			Assert.True(Until(() => Log.Contains("Received data that is not a packet"), 2000));
			// Disposed before the client leaves, so the server does not wait for a next client.
			flash.Dispose();
			flash = null;
		}
	}

	/// <summary>
	/// A web player is told by its platform; any other platform by ForceWebDetection.
	/// </summary>
	private void StartWebGame(RuntimePlatform platform)
	{
		Application.platform = platform;
		game = HostScene.Build(APP);
		// Web detection is forced on for every platform except the web player, which is known as a
		// web game from its platform.
		game.ForceWebDetection = platform != RuntimePlatform.WindowsWebPlayer;
	}

	[Theory]
	[InlineData(RuntimePlatform.LinuxPlayer, true, true)]
	[InlineData(RuntimePlatform.WindowsWebPlayer, false, false)]
	[InlineData(RuntimePlatform.WindowsEditor, false, true)]
	public void WebGameRegistersWithTheRegistrysPolicyOrInTheEditor(RuntimePlatform platform, bool withPolicy, bool registers)
	{
		// Only the Linux case runs a policy server. Without one, the web player fails, while the
		// editor still registers.
		if (withPolicy)
			policy = new PolicyServer();

		StartWebGame(platform);

		// Where no registration is expected the wait is only 300 ms, so the failing cases do not
		// take 3 seconds.
		Assert.Equal(registers, Until(() => RegistryGot("registry.register"), registers ? 3000 : 300));
		Assert.Equal(!registers, Log.Contains("FAILED TO GET POLICY127.0.0.1"));
		Assert.Equal(!registers, Drawn("Failed to get policy from Registry"));
	}

	[Theory]
	[InlineData(RuntimePlatform.WindowsWebPlayer, false)]
	[InlineData(RuntimePlatform.WindowsEditor, true)]
	public void WebGameConnectsAPhoneOnlyWithItsPolicyOrInTheEditor(RuntimePlatform platform, bool connects)
	{
		policy = new PolicyServer();
		StartWebGame(platform);
		Assert.True(Until(() => Log.Contains("registered with registry server")), Log);

		Join("Pixel", "phone1");

		// Waits for either outcome: the phone connected, or the failure drawn on screen.
		Assert.True(Until(() => PhoneSaid("phone1", "ACK from the game") && BMConnection.ControllerDevice != null || Drawn("Failed to connect to 127.0.0.1")), Log);
		Assert.Equal(connects, BMConnection.ControllerDevice != null);
		Assert.Equal(connects, PhoneSaid("phone1", "the game connected"));
		Assert.Equal(!connects, Log.Contains("FAILED TO GET POLICY FILE on 9010"));
	}
}
