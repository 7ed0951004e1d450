/*
 * Extends the UDP device connection so that each remote device gets its own MultiSocket, built on
 * the shared device socket, and all traffic to that device goes through it. ConnectDevice
 * registers a NOT_CONNECTED device as the local device. For an AVAILABLE remote device it binds a
 * fresh MultiSocket to a random port and connects it. When that socket reports it is connected,
 * SocketConnected marks the device CONNECTED, posts the state change and sends it a reliable
 * ordered ACK. A 200 ms timer, started only by the instance that becomes the singleton, kills
 * CONNECTED devices whose socket no longer reports connected.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObtaNo.Util;
using ObtaNo.Discovery;


namespace ObtaNo.IO
{
    public class SmartConnection : UDPNetConnection, BMInternalMessenger, ISocketListener
    {

        private static ObtaNo.Util.Logging.ILogger logger = ObtaNo.Util.Logging.LoggerFactory.GetLogger("SmartConnection");

        /// <summary>
        /// Separate from the base class's private singleton field; GetInstance returns this one,
        /// and the constructor fills it only while it is null.
        /// </summary>
        protected static SmartConnection instance;

        /// <summary>
        /// Creates a SmartConnection on the first call; later calls return the same object until
        /// Dispose clears instance.
        /// </summary>
        public static new SmartConnection GetInstance()
        {
            var connection = (instance == null) ? new SmartConnection() : instance;
            instance = connection;
            return connection;
        }

        private System.Threading.Timer checkStatusTimer;

        public SmartConnection() : this(9054, 9055) { }

        public SmartConnection(int unreliablePort, int reliablePort) : base(unreliablePort, reliablePort) {
            // Only the instance that becomes the singleton starts the status timer, which calls
            // CheckStatus every 200 ms after an initial 200 ms delay.
            if (instance == null)
            {
                instance = this;
                checkStatusTimer = new System.Threading.Timer(CheckStatus, new Object(), 200, 200);
            }
        }

        public void CheckStatus(object stateInfo)
        {
            lock (deviceLock)
            {
                // Iterates a copy of the store, so any change KillDevice makes to the store does
                // not disturb the loop; KillDevice takes deviceLock again, which the same thread
                // may re-enter.
                foreach (var device in deviceStore.ToList())
                {

                    if (device.GetConnectionState() == ConnectionState.CONNECTED && !device.GetSocket().GetConnected())
                    {
                        KillDevice(device);
                    }
                }
            }
        }

        public override void SocketConnected(BMSocket socket, bool connected)
        {
            logger.Debug("CONNECTED THE SOCKET FOR SMARt CONNECTION" + socket.GetConnected());
            // The socket's own connected state decides this, not the connected argument, and only
            // MultiSocket instances are handled.
            if (socket is MultiSocket && socket.GetConnected())
            {
                var device = deviceStore.GetDeviceBySocket(socket);

                if (device != null)
                {
                    device.UpdateConnectionState(ConnectionState.CONNECTED);
                    InvokeInternalMessage(this, "DeviceStateChange", new object[] { device, ConnectionState.AVAILABLE, ConnectionState.CONNECTED });
                    device.SetAlive(new DateTime(DateTime.Now.Ticks + 1000000000000000000));
                    
                    // The ACK header carries the local device's identity, and its AckPacket
                    // carries the remote device and this connection's device address.
                    Packet ackDatagram = new Packet();
                    ackDatagram.PacketType = PacketType.ACK;
                    ackDatagram.DeviceType = localDevice.GetDeviceType();
                    ackDatagram.Channel = 0;
                    ackDatagram.DeviceId = localDevice.GetDeviceId();
                    ackDatagram.DeviceName = localDevice.GetDeviceName();
                    ackDatagram.Reliability = ConnectionReliability.RELIABLE_ORDERED;
                    ackDatagram.Message = new AckPacket(device, deviceAddress);

                    SendPacket(ackDatagram, device);
                }
                else
                {
                    logger.Error("NO SOCKET FOUND!!!");
                    
                }

            }
        }

        /// <summary>
        /// Stops the status timer before the base class tears down the store, and clears instance
        /// so that the next GetInstance builds a new connection.
        /// </summary>
        public override void Dispose()
        {
            logger.Debug("DISPOSING SMARTCONNECTION");

            if (null != checkStatusTimer)
            {
                checkStatusTimer.Dispose();
            }
            instance = null;

            base.Dispose();
        }


        /// <summary>
        /// Here the connect handshake is completed by SocketConnected when the device's socket
        /// connects, rather than through the base class's ack list.
        /// </summary>
        public override void ConnectDevice(BMDevice device)
        {
            device.SetConnection(this);
            switch (device.GetConnectionState())
            {
                case ConnectionState.NOT_CONNECTED:
                    logger.Debug("NOT_CONNECTED");
                    // A device in the NOT_CONNECTED state is treated as the local device and added
                    // to pingList, which the base class's ack timer uses as the sender list.
                    localDevice = device;
                    device.UpdateConnectionState(ConnectionState.AVAILABLE);
                    DeviceManager.GetInstance().LocalDevice = device;
                    pingList.Add(device);
                    break;

                case ConnectionState.AVAILABLE:

                    logger.Debug("Attempting to connect to an available device {0} {1}", device.GetDeviceType(), device.GetDeviceId());

                    // The MultiSocket wraps the shared deviceSocket and is stored on the device,
                    // so SendPacket routes through it.
                    MultiSocket socket = new MultiSocket(deviceSocket);

                    device.SetSocket(socket);


                    System.Random random = new System.Random();
                    // Random.Next excludes the upper bound, so the reliable port falls in
                    // [MIN_TCP_PORTRANGE, MAX_TCP_PORTRANGE - 1]; the unreliable port stays the
                    // connection's own.
                    int randNum = random.Next(SettingsManager.MIN_TCP_PORTRANGE, SettingsManager.MAX_TCP_PORTRANGE);
                    socket.BindSocket(new BMAddress(IPAddress.Any, deviceAddress.unreliablePort, randNum));

                    // Registered before ConnectSocket so that the result of the connect can reach
                    // SocketConnected.
                    socket.AddListener(this);

                    socket.ConnectSocket(device.GetAddress());
                    socket.BeginWaitingForData();

                    logger.Debug("After Device socket connected and waiting");
                    break;


            }
        }

        public override void SendPacketToAllDevices(Packet packet)
        {
            base.SendPacketToAllDevices(packet);
        }

        /// <summary>
        /// Unlike the base overload, this one sends through the device's own socket (the
        /// MultiSocket set in ConnectDevice) rather than the shared deviceSocket.
        /// </summary>
        public override void SendPacket(Packet packet, BMDevice device)
        {
            lock (deviceLock)
            {
                WriteLocalHeaders(packet);
                device.GetSocket().Send(packet, device.GetAddress());
            }
            
        }

        /// <summary>
        /// Picks the first stored device whose IP address matches, with ports not compared, and
        /// sends through that device's socket; if no device matches, the packet is dropped without
        /// any report.
        /// </summary>
        public override void SendPacket(Packet packet, BMAddress address)
        {
            BMDevice device = null;

            lock (deviceLock)
            {
                foreach (var currDevice in deviceStore.ToList())
                {
                    if (currDevice.GetAddress().address.Equals(address.address))
                    {
                        device = currDevice;
                        break;
                    }
                }
            }

            if (device != null)
                SendPacket(packet, device);
        }

    }
}
