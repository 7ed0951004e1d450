/*
 * Base for a numbered channel over a device link. It stamps outgoing packets with channel,
 * sequence and reliability and hands them to the assigned Device, and filters incoming packets by
 * connection state and sequence before the subclass's ReadPacket sees them. With ThreadSafe set,
 * the first incoming packet registers the channel with the static messenger service, and every
 * packet is re-raised as a NetChannelPacket message that HandleInternalMessage turns back into
 * ReadPacket. The static ums must be set before such a channel receives a packet, and sends do
 * nothing until Device is set.
 */
using System;
using ObtaNo.Util;
using System.Net;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	public abstract class NetChannel:IDisposable, BMInternalMessenger
	{
		public static BMMessengerService ums;
		private static ILogger log = LoggerFactory.GetLogger("BMNetChannel");
        public event BMInternalMessageEvent BMInternalMessage;
        protected NetInterface netInterface;
        public ConnectionState connectionState = ConnectionState.NOT_CONNECTED;
        public BMAddress address;
        protected ConnectionReliability reliability = ConnectionReliability.UNRELIABLE;

        private BMDevice device;
        private INetConnection connection;
		
		// sequences
	    private int localSequence = 0;
    	/// <summary>
    	/// Highest sequence accepted so far; -1 lets the first packet through.
    	/// </summary>
    	private int remoteSequence = -1;
		private Bitfield ackBitfield = new Bitfield(32);
		
		// channel
		private int channel = 0;
		
		// threads
		protected bool threadSafe;
        private bool setMessenger = false;
        public bool ThreadSafe
		{
			get{return threadSafe;}
			set{threadSafe = value;}
		}

		public NetChannel(int channel){
			this.channel = channel;
		}
		
		public NetChannel (BMAddress address, int channel) {
			this.address = address;
			this.channel = channel;
		}

		public NetChannel (IPAddress address, int channel) {
			this.address = new BMAddress(address);
			this.channel = channel;
		}

        public abstract void ReadPacket(Packet packet);

		public virtual void ReadRawPacket(Packet packet, BMDevice d)
		{
            if (connectionState != ConnectionState.NOT_CONNECTED && connectionState != ConnectionState.DISCONNECTED)
            {
                // remote sequences
                if (reliability == ConnectionReliability.RELIABLE_ORDERED || packet.Sequence >= remoteSequence)
                {

                    remoteSequence = packet.Sequence;
                    if (ThreadSafe)
                    {
                        if (!setMessenger)
                        {
                            ums.InternalMessage += HandleInternalMessage;
                            ums.AddMessenger(this);
                            setMessenger = true;
                        }
                        BMInternalMessage(this, "NetChannelPacket", new object[1] { packet });
                    }
                    else
                    {
                        ReadPacket(packet);
                    }
                }
                else
                {
                    log.Warn("Dropping Late Packet, {0} - {1}: {2}", packet.Sequence, remoteSequence, Device.GetDeviceName());
                }
            }
            else
            {
                log.Warn("Dropping Packet -- " + this.ConnectionState + " " + d.GetConnectionState());
            }
		}

		public void Connect () {
			// Only moves the state up to CONNECTED; a state that orders at or above it is left
			// alone.
			if (connectionState < ConnectionState.CONNECTED) {
				connectionState = ConnectionState.CONNECTED;
			}
		}
		
		public void SendPacket(Packet packet)
		{
			// WriteHeader numbers the packet with ++localSequence, and Send then renumbers it with
			// localSequence++, so each packet sent this way advances the counter by two: from 0
			// the packet carries 1 and the counter ends at 2. SendPacketToAddress does the same
			// through SendToAddress.
			WriteHeader(packet);
			Send (packet);
		}
		
		public void SendPacketToAddress(Packet packet, BMAddress address)
		{
			WriteHeader(packet);
			SendToAddress (packet, address);
		}

		/// <summary>
		/// Numbered once, by WriteHeader only, and passed to the device for delivery to another
		/// device; with no Device set the packet is dropped without notice.
		/// </summary>
		protected void SendPacket (Packet packet, BMDevice toDevice)
		{
            if (device != null)
            {
                WriteHeader(packet);
                device.Send(packet, toDevice);
            }
		}

		protected void Send (Packet packet)
		{
            if (device != null)
            {
                packet.Sequence = localSequence++;
                device.Send(packet);
            }
		}

		protected void SendToAddress (Packet packet, BMAddress address)
		{
            if (device != null)
            {
                packet.Sequence = localSequence++;
                device.SendToAddress(packet, address);
            }
		}
		
		protected void ReadHeader (BMStream stream)
		{
		}

		protected void WriteHeader (Packet packet)
		{
			packet.Channel = channel;
			packet.Sequence = ++localSequence;
			packet.Reliability = reliability;
		}

		public void Dispose ()
		{
			netInterface = null;
			// Unsubscribes only if the first thread-safe packet subscribed this channel.
			if (setMessenger)
				ums.InternalMessage -= HandleInternalMessage;
		}

		public INetConnection Connection {
			get { return connection; }
			set { connection = value; }
		}
		
        public ConnectionState ConnectionState{
		    get{ return connectionState;}
		}
		public BMAddress Address{ 
			get{ return address;}
		}
		
		public ConnectionReliability Reliability{
		    get{return reliability;}
		}

		public int Channel {
			get{ return channel;} 
			set{ channel = value;} 
		}
		
		public BMDevice Device {
		    get{ return device;}  
			set{ device = value;} 
		}

        public virtual void HandleInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters)
        {

            switch (messageId)
            {
                // Every channel subscribed to the shared service receives each message, so the
                // sender check keeps a packet with the channel that raised it.
                case "NetChannelPacket": if (sender == this) ReadPacket(parameters[0] as Packet); break;
            }
        }

        protected void InvokeInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters)
        {
            BMInternalMessage(sender, messageId, parameters);
        }
      
	}
}
