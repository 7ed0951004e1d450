/*
 * Sends queued packets as UDP broadcasts. The constructor turns on the Broadcast option, and
 * SendOnSocket ignores the target host and sends to the broadcast address on the given address's
 * unreliable port. Send failures are logged and not rethrown.
 */
using System;
using System.Net;
using System.Net.Sockets;

using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	/// <summary>
	/// Summary description for BMBroadcastSocket.
	/// </summary>
	public class BMBroadcastSocket : UnreliableSocket
	{
		public static ILogger log = LoggerFactory.GetLogger("BMBroadcastSocket");

		public BMBroadcastSocket()
		{
			SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
		}

		protected override void Init() 
		{
			base.Init();
		}

		public override void SendOnSocket(Packet packet, BMAddress address)
		{
			// send in broadcast mode
			try 
			{
				EndPoint ep = new IPEndPoint(IPAddress.Broadcast, address.unreliablePort);
				SendTo(packet.ToStream(1024).Buffer, ep);
			} 
			catch (SocketException se) 
			{
				log.Error("Problem Sending Data " + se.ErrorCode + " -- " + se.Message);
			} 
			catch (Exception e) 
			{
				log.Error("Problem Sending Data " + e.Message + " " + e.StackTrace);
			}			
		}
	}
}
