/*
 * Runs a TCP listener on port 7130 on every IPv4 interface, decodes each received block as a
 * serialized Packet and logs its message. The constructor creates a PolicyServer, binds, listens
 * and starts the first asynchronous accept. AcceptConn then starts receiving on the accepted
 * client, and ReceiveData either re-arms the receive after each block or, when the peer leaves,
 * closes the client and accepts the next one. Only one client is served at a time, because a new
 * accept is issued only after the current client's receive ends with zero bytes. The closing flag,
 * set by Dispose, stops the callbacks from re-arming.
 */
using System;
using System.Net;
using System.Net.Sockets;
using ObtaNo.Util;

namespace ObtaNo.IO
{
    public class FlashComServer
    {
        private static ObtaNo.Util.Logging.ILogger logger = ObtaNo.Util.Logging.LoggerFactory.GetLogger("FlashConnection");
        protected PolicyServer ps;
        private Socket server;
        /// <summary>
        /// Receive buffer for the current client; size is the number of bytes each BeginReceive may
        /// write into it.
        /// </summary>
        private byte[] data = new byte[1024];
        private int size = 1024;

        public static String OUTPUT = "";

        protected bool closing = false;

        public FlashComServer()
        {
            ps = new PolicyServer();
            server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            server.Bind(new IPEndPoint(IPAddress.Any, 7130));
            server.Listen(5);
            server.BeginAccept(new AsyncCallback(AcceptConn), server);
        }



        private void AcceptConn(IAsyncResult iar)
        {
            // After Dispose has set closing, a completing accept returns before EndAccept and
            // takes no client.
            if (closing) return;
            Socket listener = (Socket)iar.AsyncState;
            Socket client = listener.EndAccept(iar);
            logger.Debug("Connection Established");
            client.BeginReceive(data, 0, size, SocketFlags.None, new AsyncCallback(ReceiveData), client);
        }


        private void SendData(IAsyncResult iar)
        {
            Socket client = (Socket)iar.AsyncState;
            client.EndSend(iar);
            client.BeginReceive(data, 0, size, SocketFlags.None, new AsyncCallback(ReceiveData), client);
        }


        private void ReceiveData(IAsyncResult iar)
        {
            Socket client = (Socket)iar.AsyncState;
            int recv;
            try
            {
                recv = client.EndReceive(iar);
            }
            catch (SocketException)
            {
                // a client that resets the connection has left, as one that closes it
                recv = 0;
            }
            // Zero bytes means the peer closed the connection, or reset it as handled by the catch
            // above; the client is closed and, unless disposing, the listener accepts the next
            // client.
            if (recv == 0)
            {
                client.Close();
                if (closing) return;
                server.BeginAccept(new AsyncCallback(AcceptConn), server);
                return;
            }

            byte[] newData = new byte[1024];
            Array.Copy(data, newData, data.Length);
            // BMStream decodes a copy of the whole buffer rather than the live data array.
            BMStream bms = new BMStream(newData);
            Packet p = null;
            // A decode failure is logged and leaves p null, so it is reported below as non-packet
            // data and the client keeps being read.
            try
            {
                p = bms.ReadObject() as Packet;
            }
            catch (Exception e)
            {
                logger.Error("Unable to read packet: {0}", e.Message);
            }

            if (p != null)
            {
                logger.Debug("\"{0}\"",p.Message);
            }
            else
            {
                logger.Error("Received data that is not a packet");
            }

            client.BeginReceive(data, 0, size, SocketFlags.None, new AsyncCallback(ReceiveData), client);
        }

        /// <summary>
        /// Sets closing first, so accept and receive callbacks triggered by closing the sockets
        /// return without re-arming; then it disposes the policy server and closes the listener.
        /// </summary>
        public void Dispose()
        {
            closing = true;
            ps.Dispose();
            if (server.Connected)
            {
                server.Shutdown(SocketShutdown.Both);
                server.Disconnect(true);
                server.Close();
            }
            server.Close();
        }
    }
}
