/*
 * Manages peer devices over a UDP device socket. It learns of devices from PING and KEEP_ALIVE
 * packets, runs an ACK handshake that moves them from AVAILABLE to CONNECTED, and sends packets to
 * one device, to one address or to all connected devices. ConnectDevice puts a remote device in
 * ackList. A 500 ms timer then sends ACKs to each listed device on behalf of each local device in
 * pingList, until AckReceived or incoming DATA removes the device. State changes are raised on
 * BMInternalMessage, and HandleInternalMessage, which is subscribed to BMMessengerService, turns
 * the ones this connection sent into the DeviceStateChange event. EstablishConnection must follow
 * construction to open the socket and start the timers, and the static deviceLock is taken around
 * most access to ackList, pingList and the device store from timer and socket threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObtaNo.Devices;
using ObtaNo.Discovery;
using ObtaNo.Util;

namespace ObtaNo.IO
{
    public class UDPNetConnection : AbstractNetConnection, ISocketListener, BMInternalMessenger
    {
        

        /// <summary>
        /// Raised with no null check, so a handler must be attached before any device state change
        /// is posted.
        /// </summary>
        public event BMInternalMessageEvent BMInternalMessage;

        /// <summary>
        /// Custom event accessors keep the handlers in private fields, so clearEvents can drop them
        /// all at once and the raising code can test them for null.
        /// </summary>
        private DeviceConnectionStateEvent deviceStateChange;
        public event DeviceConnectionStateEvent DeviceStateChange
        {
            add { deviceStateChange += value; }
            remove { deviceStateChange -= value; }
        }

        private FloodWarningEvent floodWarning;
        public event FloodWarningEvent FloodWarning
        {
            add { floodWarning += value; }
            remove { floodWarning -= value; }
        }

        private ServerErrorEvent serverError;
        public event ServerErrorEvent ServerError
        {
            add { serverError += value; }
            remove { serverError -= value; }
        }

        private static ObtaNo.Util.Logging.ILogger logger = ObtaNo.Util.Logging.LoggerFactory.GetLogger("UDPNetConnection");
        /// <summary>
        /// Counts constructions across all instances; it is only logged.
        /// </summary>
        private static int COUNT = 0;

        private System.Threading.Timer floodTimer;

        /// <summary>
        /// flooding follows the last KEEP_ALIVE RTT relative to MAX_RTT; hasFlooded records that
        /// FloodWarning(true) was raised, so that FloodWarning(false) is raised only after it.
        /// </summary>
        private bool flooding = false;
        private bool hasFlooded = false;

        private NetInterface broadcastInterface;

        private BMSocket broadcastSocket;

        protected BMSocket deviceSocket;

        protected BMAddress deviceAddress;  // the address to use to read device messages.

        private System.Threading.Timer pingListTimer;

        /// <summary>
        /// Local devices, added by ConnectDevice while NOT_CONNECTED; SendAcks sends from each of
        /// them, and CheckFlooding echoes back the first one.
        /// </summary>
        internal List<BMDevice> pingList = new List<BMDevice>();

        private System.Threading.Timer ackListTimer;

        /// <summary>
        /// Remote devices in the ACK handshake; the ack timer keeps sending to each until it is
        /// removed.
        /// </summary>
        protected List<BMDevice> ackList;

        private static UDPNetConnection instance;

        public static UDPNetConnection GetInstance()
        {
            var connection = (instance == null)? new UDPNetConnection() : instance;
            instance = connection;
            return connection;
        }

        /// <summary>
        /// Static, so every instance of this class and of its subclasses locks the same object.
        /// </summary>
        protected static object deviceLock = new object();

        private int localSequence = 0;
        protected BMAddress multicastAddress = null;
        protected bool useMulticast = false;
        protected Delegate testThreadDelegate;
        private int socketTests = 0;
        // the manager this connection listens to, which may be disposed before this connection
        private DeviceManager deviceManager;

        /// <summary>
        /// Linear search of the local devices by id alone, with type ignored; returns null when the
        /// id is absent. Used as a fallback when a packet's sender is not in the store.
        /// </summary>
        protected BMDevice InPingList(string id)
        {
            foreach (var device in pingList)
            {
                if (id == device.GetDeviceId())
                {
                   return device;
                }
            }
            return null;
        }

        // ctor

        public UDPNetConnection(int unreliablePort, int reliablePort)
        {
            logger.Debug("COUNT: {0}", COUNT++);

            deviceManager = DeviceManager.GetInstance();
            // Kept in a field so that Dispose unhooks these handlers from this same manager
            // instance.
            deviceManager.DeviceKilled += new DeviceKilledEvent(UDPNetConnection_DeviceKilled);
            deviceManager.DeviceAdded += new DeviceAddedEvent(UDPNetConnection_DeviceAdded);
			ObtaNo.Util.BMMessengerService.getInstance().InternalMessage += new BMInternalMessageEvent(HandleInternalMessage);
			ObtaNo.Util.BMMessengerService.getInstance().AddMessenger(this);

            ackList = new List<BMDevice>();

            // Raised from the constructor, before any ServerError handler can be attached, so
            // serverError is still null here and only the base handling runs.
            if(DNSUtility.AddressList.Length == 0)
                HandleServerError("Unable to Establish a Connection.  Please restart your browser.");


            deviceAddress = new BMAddress(DNSUtility.Address,unreliablePort,reliablePort);
        }

        /// <summary>
        /// Uses port as the unreliable port with the reliable port fixed at 9055, then switches
        /// CreateInterface to multicast on groupAddress.
        /// </summary>
        public UDPNetConnection(string groupAddress, int port)
            : this(port, 9055)
        {
            JoinMulticast(groupAddress);
        }

        // Default ctor listens on the mobile port, but doesn't expose it as multicast
        public UDPNetConnection()
            : this(9054, 9055)
        {
        }

        /// <summary>
        /// Must run before EstablishConnection, because CreateInterface reads useMulticast and
        /// multicastAddress; IPAddress.Parse throws FormatException for a malformed address.
        /// </summary>
        public void JoinMulticast(string address)
        {
            IPAddress group = IPAddress.Parse(address);
            useMulticast = true;
            multicastAddress = new BMAddress(group, deviceAddress.unreliablePort, deviceAddress.reliablePort);
        }

        protected void InvokeInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters)
        {
            BMInternalMessage(sender, messageId, parameters);
        }

        /// <summary>
        /// Each device the manager adds is marked AVAILABLE and bound to this connection, and the
        /// change from NOT_CONNECTED to AVAILABLE is posted.
        /// </summary>
        private void UDPNetConnection_DeviceAdded(BMDevice device)
        {

            logger.Debug("ADDING THE DEVICE");
            device.UpdateConnectionState(ConnectionState.AVAILABLE);   
            device.SetConnection(this);
            BMInternalMessage(this, "DeviceStateChange", new object[] { device, ConnectionState.NOT_CONNECTED, ConnectionState.AVAILABLE });
        }

        private void UDPNetConnection_DeviceKilled(BMDevice device)
        {
            KillDevice(device);
        }

       
        /// <summary>
        /// Opens the device socket, then starts the ping and ack timers; it returns true in every
        /// case, since no step here reports failure.
        /// </summary>
        public bool EstablishConnection()
        {
            CreateInterface();
            StartPingTimer();
            StartAckTimer();
            return true;
        }

        /// <summary>
        /// Lets the base class handle the message, then raises ServerError with the FATAL_ERROR
        /// code.
        /// </summary>
        public override void HandleServerError(string msg)
        {
           logger.Debug("GOT A SERVER ERROR");
            base.HandleServerError(msg);
            HandleServerError(ObtaNoException.FATAL_ERROR, msg);
        }

        /// <summary>
        /// Status messages go out on the ServerError event and are told apart only by the STATUS
        /// code.
        /// </summary>
        public void HandleServerMessage(string msg)
        {
            HandleServerError(ObtaNoException.STATUS, msg);
        }

        public void HandleServerError(int exceptionCode, string msg)
        {
            if (serverError != null)
                serverError(new ObtaNoException(exceptionCode, msg));
        }

        /// <summary>
        /// Returns every pending device to AVAILABLE and replaces ackList with an empty list, so
        /// the ack timer stops sending to them.
        /// </summary>
        public void  ReleasePendingConnections()
        {
 	        lock(deviceLock)
            {
                foreach (var device in ackList)
                {
                    device.UpdateConnectionState(ConnectionState.AVAILABLE);
                }

                ackList = new List<BMDevice>();
            }
        }

        /// <summary>
        /// Delegate.RemoveAll of a delegate with itself yields null, which detaches every
        /// subscriber of these three events; BMInternalMessage is left untouched.
        /// </summary>
        public void clearEvents()
        {
            deviceStateChange = Delegate.RemoveAll(deviceStateChange, deviceStateChange) as DeviceConnectionStateEvent;
            floodWarning = Delegate.RemoveAll(floodWarning, floodWarning) as FloodWarningEvent;
            serverError = Delegate.RemoveAll(serverError, serverError) as ServerErrorEvent;
        }

        /// <summary>
        /// Runs under deviceLock, so senders that also take the lock cannot use deviceSocket while
        /// it is being replaced. In multicast mode the socket joins the group and then binds to the
        /// group's ports on every interface; otherwise it binds to this connection's own ports.
        /// </summary>
        protected override void CreateInterface()
        {
            lock(deviceLock)
            {
                deviceSocket = new UnreliableSocket();

                if (useMulticast)
                {
                    (deviceSocket as UnreliableSocket).ConnectMulticast(multicastAddress);
                    deviceSocket.BindSocket(new BMAddress(System.Net.IPAddress.Any, multicastAddress.unreliablePort, multicastAddress.reliablePort));
                }
                else
                {
                    deviceSocket.BindSocket(new BMAddress(System.Net.IPAddress.Any, deviceAddress.unreliablePort, deviceAddress.reliablePort));
                }

                // The listener is registered before BeginWaitingForData, so the first incoming
                // data reaches this connection.
                deviceSocket.AddListener(this);
                deviceSocket.ConnectSocket(null);
                deviceSocket.BeginWaitingForData();
            }
        }

        /// <summary>
        /// Maps socket exception types to events. Both SOCKET_FAILED kinds become a SOCKET_ERROR
        /// ServerError carrying the inner exception, general errors take the fatal path, and parse
        /// errors become PARSE_ERROR; any other type is only logged.
        /// </summary>
        public virtual void SocketFailed(BMSocketException e)
        {
            logger.Debug("SOCKET FAILED " + e.type);
          

            if (e.type == BMSocketException.SOCKET_FAILED || e.type == BMSocketException.SOCKET_FAILED_SAFE)
            {
                // socket died - inform the user.

                // we might want to do some more specific things based on which type of exception was thrown, but we mostly care in this
                // case if it's the multicast and portinuse version which we can't proceed passsed
                if (serverError != null)
                    serverError(new ObtaNoSocketException(ObtaNoException.SOCKET_ERROR, e.Message, e.exception));
            }
            else if (e.type == BMSocketException.SOCKET_GENERAL_ERROR)
            {
                HandleServerError(e.Message);
            }
            else if (e.type == BMSocketException.SOCKET_PARSE_ERROR)
            {
                HandleServerError(ObtaNoException.PARSE_ERROR, e.Message);
            }

           
          
        }

        public void StopPingTimer()
        {
            // Does nothing if the ping timer was never started.
            if(pingListTimer != null)
                pingListTimer.Dispose();
        }

        public void StartPingTimer()
        {
            // Calls SendPings every PING_TIMER_FREQ ms, the first time after the same delay.
            pingListTimer = new System.Threading.Timer(SendPings, null, SettingsManager.PING_TIMER_FREQ, SettingsManager.PING_TIMER_FREQ);
        }

        public void SendPings(object stateinfo)
        {
        }

        private void StartAckTimer()
        {
            // The first ACK round runs after 500 ms, and rounds repeat every 500 ms.
            ackListTimer = new System.Threading.Timer(SendAcks, null, 500, 500);
        }

        private int ACKCOUNT = 0;

        private void SendAcks(object stateInfo)
        {

            lock(deviceLock)
            {
                    // ACKCOUNT counts consecutive ticks with a non-empty ackList. On the ninth
                    // such tick, about 4.5 s at 500 ms, it resets to zero and raises ACK_TIMEOUT,
                    // and the count starts over while devices remain pending.
                    if (ackList.Count > 0)
                        ACKCOUNT += 1;
                    else
                        ACKCOUNT = 0;

                    if (ACKCOUNT > 8)
                    {
                        ACKCOUNT = 0;
                        HandleServerError(ObtaNoException.ACK_TIMEOUT, "Acks have timed out");
                    }

                    // One ACK per local device per pending target: with 1 local device and 2
                    // pending targets, each tick sends 2 packets. The header names the local
                    // device, and only Message changes from target to target on the reused packet.
                    foreach (var device in pingList)
                    {
                        Packet packet = new Packet();
                        packet.PacketType = PacketType.ACK;
                        packet.DeviceType = device.GetDeviceType();
                        packet.Channel = 0;
                        packet.DeviceId = device.GetDeviceId();
                        packet.DeviceName = device.GetDeviceName();
                        foreach (var target in ackList)
                        {


                            packet.Message = new AckPacket(target, deviceAddress);
                            logger.Debug("Ack TO {0}:{1} from {2}:{3}", target.GetAddress().address,target.GetAddress().unreliablePort,deviceAddress.address,deviceAddress.unreliablePort);
                            // Sent through the socket stored on the target device, to the target's
                            // own address.
                            target.GetSocket().Send(packet, target.GetAddress());
                        }

                    }
            }

        }

        /// <summary>
        /// Headers are written once. In multicast mode the packet goes once to the group with a
        /// null destination; otherwise each CONNECTED device that has an address receives it
        /// through its own socket.
        /// </summary>
        public override void SendPacketToAllDevices(Packet packet)
        {
            lock (deviceLock)
            {
                WriteLocalHeaders(packet);

                if (useMulticast)
                {
                    deviceSocket.Send(packet, null);
                }
                else
                {
                    // ToList makes a snapshot of the store for the loop.
                    foreach (var device in deviceStore.ToList())
                    {
                        if (device.GetAddress() != null && device.GetConnectionState() == ConnectionState.CONNECTED)
                        {
                            device.GetSocket().Send(packet, device.GetAddress());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends through the shared deviceSocket whatever socket the device holds; SmartConnection
        /// overrides this to use the device's own socket.
        /// </summary>
        public override void SendPacket(Packet packet, BMDevice device)
        {
            lock (deviceLock)
            {
                WriteLocalHeaders(packet);
                deviceSocket.Send(packet, device.GetAddress());
            }
        }

        public override void SendPacket(Packet packet, BMAddress address)
        {
            lock (deviceLock)
            {
                WriteLocalHeaders(packet);
                deviceSocket.Send(packet, address);
            }
        }

        /// <summary>
        /// Looks up the sender in the store, then among the local devices. Packets from a
        /// DISCONNECTED device are dropped, while unknown senders still go through, so that PING
        /// and KEEP_ALIVE can create them. Packet types other than the four listed are ignored.
        /// </summary>
        public override void ProcessPacket(Packet packet)
        {
            var device = deviceStore.GetDevice(packet.DeviceType, packet.DeviceId);
            if (device == null) device = InPingList(packet.DeviceId);

            if (device != null && device.GetConnectionState() == ConnectionState.DISCONNECTED)
                return;

                switch (packet.PacketType)
                {
                    case PacketType.DATA:

                    DataReceived(packet);
                        break;

                    case PacketType.KEEP_ALIVE:
                        PingReceived(packet);
                        CheckFlooding(packet);
                        break;

                    case PacketType.PING:
                        PingReceived(packet);
                        break;

                    case PacketType.ACK:
                        AckReceived(packet);
                        break;
                }
        }

        /// <summary>
        /// Any DATA from a pending device ends its handshake by removing it from ackList, so the
        /// ack timer stops sending to it. The device's processing and SetAlive run after the lock
        /// is released, so device code does not run while holding deviceLock.
        /// </summary>
        private void DataReceived(Packet packet)
        {
            var device = deviceStore.GetDevice(packet.DeviceType, packet.DeviceId);

            if(device == null)
                device = InPingList(packet.DeviceId);

            lock (deviceLock)
            {
                if (device != null)
                {
                    if (ackList.Contains(device))
                    {
                            logger.Debug("Receiving data from {0} {1} - removing from ack list", device.GetDeviceName(), device.GetDeviceId());
                        ackList.Remove(device);
                    }
                }
                else
                {
                    logger.Error("There's no device for type:{0} id:{1}", packet.DeviceType, packet.DeviceId);
                }
            }

            if (device != null)
            {
                device.ProcessPacket(packet);
                device.SetAlive(DateTime.Now);
            }
        }


        /// <summary>
        /// A PING carrying another UID is ignored before any lookup. An unknown sender id creates a
        /// device from the packet's type and name, with channels built from the PingMessage's
        /// address for a PING or from Message as a BMAddress for a KEEP_ALIVE; the device is then
        /// stored and announced as AVAILABLE.
        /// </summary>
        public virtual void PingReceived(Packet packet)
        {
            var deviceId = packet.DeviceId;
            var deviceType = packet.DeviceType;

            BMDevice device = null;

            lock (deviceLock)
            {
                if (packet.PacketType == PacketType.PING)
                {
                    if (((PingMessage)packet.Message).UID != SettingsManager.UID)
                    {
                        return;
                    }
                }

                // The store is checked by id only, but the existing device is fetched by type and
                // id.
                if (!deviceStore.ContainsDevice(deviceId))
                {

                    logger.Debug("Building Device: {0} {1} {2}", deviceType, deviceAddress.unreliablePort, deviceAddress.reliablePort);
                    device = DeviceFactory.GetFactory(deviceType).NewDevice(packet.DeviceName, deviceId);
                    device.SetConnection(this);
                    device.CreateChannels((packet.PacketType == PacketType.PING) ? ((PingMessage)packet.Message).deviceAddress : (BMAddress)packet.Message);

                    deviceStore.AddDevice(device);

                    device.UpdateConnectionState(ConnectionState.AVAILABLE);

                    BMInternalMessage(this, "DeviceStateChange", new object[] { device, ConnectionState.NOT_CONNECTED, ConnectionState.AVAILABLE });

                }
                else
                {
                    device = deviceStore.GetDevice(deviceType, deviceId);

                }
            }

            // The alive time is refreshed by KEEP_ALIVE only for CONNECTED devices and by PING
            // only for devices not yet CONNECTED, using the packet's receive time; for example, a
            // PING from a CONNECTED device does not refresh it.
            if ((packet.PacketType == PacketType.KEEP_ALIVE && device.GetConnectionState() == ConnectionState.CONNECTED) || (device.GetConnectionState() != ConnectionState.CONNECTED && packet.PacketType == PacketType.PING))
             {
                 device.SetAlive(packet.Received);
             }

        }

        /// <summary>
        /// Crossing MAX_RTT in either direction flips flooding and restarts floodTimer. The warning
        /// fires only when the timer expires, FLOOD_TIMER_DURATION later, and a crossing back
        /// before then replaces the pending callback. An RTT exactly equal to MAX_RTT changes
        /// nothing.
        /// </summary>
        private void CheckFlooding(Packet packet)
        {
            if (packet.RTT > SettingsManager.MAX_RTT)
            {
                if (!flooding)
                {
                    flooding = true;

                    if (floodTimer != null)
                    {
                        StopFloodTimer();
                    }

                    logger.Debug("Starting the flood timer - will fire flooding == true when expires");
                    StartFloodTimer(new TimerCallback(SetFloodingTrue));
                }
            }
            if (packet.RTT < SettingsManager.MAX_RTT)
            {
                if (flooding)
                {
                    flooding = false;

                    if (floodTimer != null)
                    {
                        StopFloodTimer();
                    }

                    logger.Debug("Starting the flood timer - will fire flooding == false when expires");
                    StartFloodTimer(new TimerCallback(SetFloodingFalse));
                }
            }


            // The same packet is turned into an ECHO and sent to the address carried in its
            // Message; that address is read before Message is replaced by the first local device.
            // Only CONNECTED or CONNECTING senders are echoed, and nothing is sent while pingList
            // is empty.
            packet.PacketType = PacketType.ECHO;
            BMAddress address = (BMAddress)packet.Message;

            lock (deviceLock)
            {
                if (pingList.Count > 0)
                {
                    lock (deviceLock)
                    {
                        if (deviceStore.ContainsDevice(packet.DeviceId))
                        {
                            BMDevice device = deviceStore.GetDevice(packet.DeviceId);
                            if (device != null && (device.GetConnectionState() == ConnectionState.CONNECTED || device.GetConnectionState() == ConnectionState.CONNECTING))
                            {
                                packet.Message = pingList[0];
                                device.GetSocket().Send(packet, address);
                            }
                        }
                    }
                }
            }
        }

        private void StartFloodTimer(TimerCallback callback)
        {
            // The period equals the due time, but each callback stops the timer on its first run,
            // so it acts as a one-shot timer.
            floodTimer = new System.Threading.Timer(callback, null, SettingsManager.FLOOD_TIMER_DURATION, SettingsManager.FLOOD_TIMER_DURATION);
        }

        private void StopFloodTimer()
        {
            floodTimer.Dispose();
            floodTimer = null;
        }

        /// <summary>
        /// Runs on a timer thread after the RTT has stayed high; it records hasFlooded and raises
        /// FloodWarning(true).
        /// </summary>
        private void SetFloodingTrue(object stateinfo)
        {
            logger.Debug("Flooding = TRUE");
            hasFlooded = true;
            StopFloodTimer();
            if (floodWarning != null)
            {
                floodWarning(true);
            }
        }

        /// <summary>
        /// Raises FloodWarning(false) only if a true warning was raised before, so a brief high RTT
        /// that dropped back before the timer expired never produces a false warning on its own.
        /// </summary>
        private void SetFloodingFalse(object stateinfo)
        {
            StopFloodTimer();
            if (hasFlooded)
            {
                logger.Debug("Flooding = FALSE");

                hasFlooded = false;
                if (floodWarning != null)
                {
                    floodWarning(false);
                }
            }
        }

        // we received an ack - track it's connection
        public void AckReceived(Packet packet)
        {
            BMDevice targetDevice = null;

            lock (deviceLock)
            {
                foreach (var device in ackList)
                {
                    if (device.GetDeviceType() == packet.DeviceType && device.GetDeviceId() == packet.DeviceId)
                    {
                        targetDevice = device;
                    }
                }

                // A DATA handshake goes back only when the pending target is already CONNECTED and
                // its ACK names a local device. The first ACK just marks the target CONNECTED
                // below, so the handshake is sent on a later ACK.
                if (targetDevice != null)
                {
                    AckPacket ackPacket = (AckPacket)packet.Message;
                    BMDevice ackDevice = ackPacket.device;

                    // got an ack - need to send back a data handshake

                    foreach (var device in pingList)
                    {
                        if (device.GetDeviceId() == ackDevice.GetDeviceId())
                        {

                            if (targetDevice.GetConnectionState() == ConnectionState.CONNECTED)
                            {

                                Packet connectDatagram = new Packet();
                                connectDatagram.PacketType = PacketType.DATA;
                                connectDatagram.DeviceId = device.GetDeviceId();
                                connectDatagram.DeviceName = device.GetDeviceName();
                                connectDatagram.Channel = 0;

                                logger.Debug("SENDING RESPONSE TO ACK: " + targetDevice.GetAddress());

                                connectDatagram.DeviceType = device.GetDeviceType();
                                targetDevice.GetSocket().Send(connectDatagram, targetDevice.GetAddress());

                            }

                            break;
                        }

                        logger.Debug("Device not found: {0}", ackDevice.GetDeviceId());

                    }
                }

                // we're connected
                if (targetDevice != null)
                {
                    // On the first ACK the device moves from AVAILABLE to CONNECTED, the change is
                    // posted and the device stays in ackList; the next ACK from this now CONNECTED
                    // device removes it. In both cases the alive time is refreshed.
                    if (targetDevice.GetConnectionState() != ConnectionState.CONNECTED)
                    {
                        targetDevice.UpdateConnectionState(ConnectionState.CONNECTED);
                        BMInternalMessage(this, "DeviceStateChange", new object[] { targetDevice, ConnectionState.AVAILABLE, ConnectionState.CONNECTED });
                    }
                    else if (targetDevice.GetConnectionState() == ConnectionState.CONNECTED)
                    {
                        ackList.Remove(targetDevice);
                    }

                    targetDevice.SetAlive(DateTime.Now);
                }
                else
                {
                    // An ACK from a known device that is not pending puts a CONNECTED device back
                    // on ackList, so the timer resumes ACKs to it; in other states the ACK is
                    // ignored.
                    targetDevice = deviceStore.GetDevice(packet.DeviceType, packet.DeviceId);
                    if (targetDevice != null)
                    {
                        // this is a device we used to know and now have again
                        // reconnect and send an ack
                        if (targetDevice.GetConnectionState() == ConnectionState.CONNECTED)
                        {
                            ackList.Add(targetDevice);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// NOT_CONNECTED marks the local device. AVAILABLE marks a remote device to connect to: it
        /// shares deviceSocket and joins ackList once, and a repeat call returns early. Other
        /// states only get SetConnection.
        /// </summary>
        public override void ConnectDevice(BMDevice device)
        {
            logger.Debug("Connecting device {0} {1}", device.GetDeviceId(), device.GetConnectionState() == ConnectionState.AVAILABLE);
            device.SetConnection(this);
            lock (deviceLock)
            {

                switch (device.GetConnectionState())  
                {
                     case ConnectionState.NOT_CONNECTED:
                        logger.Debug("NOT_CONNECTED");
                        device.UpdateConnectionState(ConnectionState.AVAILABLE);
                        localDevice = device;
                        DeviceManager.GetInstance().LocalDevice = device;
                        pingList.Add(device);
                        break;;

                    // We want to connect to this device
                    case ConnectionState.AVAILABLE:

                        logger.Debug("Attempting to connect to an available device {0} {1}",  device.GetDeviceType(),  device.GetDeviceId());

                        device.SetSocket(deviceSocket);
                        if (ackList.Contains(device))
                        {
                            return;
                        }

                        ackList.Add(device);
                        logger.Debug("Adding device to the ack list {0}", ackList.Count);
                        break;
                }
            }
        }

        public virtual void SocketConnected(BMSocket socket, bool connected)
        {
            logger.Debug("Socket Connection: {0} == {1}", socket, connected);
            socketTests = 0;
        }

        public override void DisconnectDevice(BMDevice device)
        {
        }

        /// <summary>
        /// Removes the device from ackList and marks it DISCONNECTED, so ProcessPacket ignores it
        /// from then on, then hands it to the base class. The posted old state is always CONNECTED.
        /// </summary>
        public override void KillDevice(BMDevice device)
        {
            logger.Debug("REMOVING DEVICE");
            lock (deviceLock)
            {
                if (ackList.Contains(device))
                {
                    ackList.Remove(device);
                }

                device.UpdateConnectionState(ConnectionState.DISCONNECTED);
                BMInternalMessage(this, "DeviceStateChange", new object[] { device, ConnectionState.CONNECTED, ConnectionState.DISCONNECTED });
                base.KillDevice(device);
            }
        }

        /// <summary>
        /// Unhooks from the manager and the messenger service first, then under the lock stops both
        /// timers and disposes the sockets and the store. pingList and ackList end up null, so they
        /// must not be used after Dispose.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            deviceManager.DeviceKilled -= UDPNetConnection_DeviceKilled;
            deviceManager.DeviceAdded -= UDPNetConnection_DeviceAdded;
            ObtaNo.Util.BMMessengerService.getInstance().InternalMessage -= HandleInternalMessage;

            lock (deviceLock)
            {
                // Clears the singleton so that GetInstance builds a fresh connection.
                instance = null;
                if (pingListTimer != null)
                {
                    pingListTimer.Dispose();
                }
                if (ackListTimer != null)
                {
                    ackListTimer.Dispose();
                }

                if (null != broadcastInterface)
                {
                    broadcastInterface.Dispose();
                }

                if (null != deviceSocket)
                {
                    deviceSocket.Dispose();
                }

                if (null != deviceStore)
                {
                    deviceStore.Dispose();
                }

                if (null != broadcastSocket)
                {
                    broadcastSocket.Dispose();
                }

                if (pingList != null)
                {
                    pingList.Clear();
                    pingList = null;
                }

                if (ackList != null)
                {
                    ackList.Clear();
                    ackList = null;
                }
            }
            logger.Debug("Device Killed");

        }

        /// <summary>
        /// Only a "DeviceStateChange" message from this very sender becomes the DeviceStateChange
        /// event, with the parameters read as device, old state and new state; messages from other
        /// messengers are ignored here.
        /// </summary>
        public void HandleInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters)
        {
            switch (messageId)
            {
                case("DeviceStateChange"):
                if(sender == this && deviceStateChange != null)
                     deviceStateChange(this, (BMDevice)parameters[0], (ConnectionState)parameters[1], (ConnectionState)parameters[2]);
                    break;
            }
        }

    }
}
