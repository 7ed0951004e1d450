/*
 * Tests the wire format and socket plumbing: a Packet carrying a BMInvoke round-trips through
 * BMStream, Trim frames written bytes with their length, bad input throws BMStreamException,
 * DeviceStore keeps one device per id, a socket disposed mid-handling ends without redelivery, and
 * messages raised on other threads arrive on the next engine frame.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObtaNo;
using ObtaNo.Devices;
using ObtaNo.IO;
using ObtaNo.Util;
using UnityEngine;
using Xunit;

public class WireTests : Scene
{
	[Fact]
	public void PacketWithCallReadsBackEqual()
	{
		BMAddress address = new BMAddress(IPAddress.Parse("10.1.2.3"), 9050, 9051);
		// The parameters cover each primitive kind, a non-ASCII string and a nested BMAddress.
		Packet packet = Packet.CreatePacket(PacketType.DATA, new BMInvoke(7, "move", new object[] { 42, (short)-3, (ushort)65000, 1.5f, 2.25, true, "héllo", address }));
		packet.Channel = 3;
		packet.TimeStamp = 1234.5;
		packet.DeviceId = "phone1";
		packet.DeviceName = "Pixel";
		packet.DeviceType = DeviceType.Android;

		Packet read = (Packet)new BMStream(packet.ToStream().Buffer).ReadObject();

		Assert.Equal(3, read.Channel);
		Assert.Equal("phone1", read.DeviceId);
		Assert.Equal("Pixel", read.DeviceName);
		Assert.Equal(DeviceType.Android, read.DeviceType);
		Assert.Equal(1234.5, read.TimeStamp);
		BMInvoke call = (BMInvoke)read.Message;
		Assert.Equal(7, call.ID);
		Assert.Equal("move", call.Method);
		// The first seven parameters compare by value through a range; the address is compared by
		// its string form.
		Assert.Equal(new object[] { 42, (short)-3, (ushort)65000, 1.5f, 2.25, true, "héllo" }, call.Params[..7]);
		BMAddress readAddress = (BMAddress)call.Params[7];
		Assert.Equal(address.ToString(), readAddress.ToString());
	}

	[Fact]
	public void TrimFramesTheBytesWritten()
	{
		BMStream stream = new BMStream();
		stream.WriteUTF("abc");
		stream.WriteBoolean(true);

		byte[] frame = stream.Trim().Buffer;

		// Worked example: "abc" is a 2-byte length 3,0 plus three bytes, true is one byte, giving
		// 6 payload bytes behind a 4-byte little-endian length 6.
		Assert.Equal(new byte[] { 6, 0, 0, 0, 3, 0, (byte)'a', (byte)'b', (byte)'c', 1 }, frame);
	}

	[Fact]
	public void UnknownClassIdAndShortInputThrow()
	{
		// The first input starts with an id no class is read for; the second is cut short.
		Assert.Throws<BMStreamException>(() => new BMStream(new byte[] { 99, 0 }).ReadObject());
		Assert.Throws<BMStreamException>(() => new BMStream(new byte[] { 1, 0, 5 }).ReadObject());
	}

	[Fact]
	public void StoreKeepsOneDevicePerIdAndFindsBySocket()
	{
		DeviceStore store = DeviceStore.GetInstance();
		Android first = new Android("Pixel", "phone1");
		Android again = new Android("Pixel 2", "phone1");
		MultiSocket socket = new MultiSocket(new UnreliableSocket());
		again.SetSocket(socket);

		store.AddDevice(first);
		// A second device with id phone1 replaces the first, so the size is 2 and lookup returns
		// the later one; the iPhone-typed lookup misses because phone1 is Android.
		store.AddDevice(again);
		store.AddDevice(new iPhone("iPhone", "phone2"));

		Assert.Equal(2, store.Size());
		Assert.Same(again, store.GetDevice("phone1"));
		Assert.Null(store.GetDevice(DeviceType.iPhone, "phone1"));
		Assert.Same(again, store.GetDeviceBySocket(socket));
		socket.Dispose();
	}

	/// <summary>
	/// ProcessPacket blocks until Disposed is set, for at most 2 s, keeping the packet in handling
	/// while the test disposes the socket.
	/// </summary>
	private class SlowListener : ISocketListener
	{
		public ManualResetEventSlim Handling = new ManualResetEventSlim(), Disposed = new ManualResetEventSlim();
		public int Packets;

		public void ProcessPacket(Packet packet)
		{
			Packets++;
			Handling.Set();
			Disposed.Wait(2000);
		}

		public void SocketConnected(BMSocket socket, bool connected) { }

		public void SocketFailed(BMSocketException e) { }
	}

	[Fact]
	public void SocketDisposedWhileItsPacketIsHandledEndsQuietly()
	{
		UnreliableSocket socket = new UnreliableSocket();
		// Port 0 lets the system choose; LocalEndPoint gives the real port the phone sends to.
		socket.BindSocket(new BMAddress(IPAddress.Loopback, 0, 0));
		SlowListener listener = new SlowListener();
		socket.AddListener(listener);
		socket.BeginWaitingForData();
		byte[] bytes = Packet.CreatePacket(PacketType.DATA, null).ToStream().Buffer;
		using (UdpClient phone = new UdpClient()) {
			phone.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)socket.LocalEndPoint).Port));
		}
		Assert.True(listener.Handling.Wait(2000));

		// Disposing while the handler is blocked, then releasing it, must end quietly with the
		// packet counted once.
		socket.Dispose();
		listener.Disposed.Set();

		Thread.Sleep(200);
		Assert.Equal(1, listener.Packets);
	}

	private class Messenger : BMInternalMessenger
	{
		public event BMInternalMessageEvent BMInternalMessage;

		public void Raise(string id)
		{
			BMInternalMessage(this, id, 5);
		}
	}

	[Fact]
	public void MessageFromAnotherThreadArrivesOnTheNextUpdate()
	{
		BMMessengerService service = BMMessengerService.getInstance();
		Messenger messenger = new Messenger();
		service.AddMessenger(messenger);
		string got = null;
		int thread = 0;
		service.InternalMessage += (sender, id, parameters) => {
			got = id + parameters[0];
			thread = Environment.CurrentManagedThreadId;
		};

		Thread raiser = new Thread(() => messenger.Raise("ping"));
		raiser.Start();
		raiser.Join();

		// The handler did not run on the raising thread; RunFrame delivers it on the test thread.
		Assert.Null(got);
		EngineLoop.RunFrame();
		Assert.Equal("ping5", got);
		Assert.Equal(Environment.CurrentManagedThreadId, thread);
	}
}
