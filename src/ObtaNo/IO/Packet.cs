/*
 * The wire unit for every channel: a fixed header of channel, sequence, timestamp, round-trip
 * time, packet type, device type, device id and name, then a flag and, if it is true, the message
 * object. ReadExternal reads fields in exactly the order WriteExternal writes them. CreatePacket
 * sets only type and message, and the sending channel fills in channel, sequence and reliability
 * later.
 */
using System;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	public class Packet : BMExternalisable
	{
		private static ILogger log = LoggerFactory.GetLogger ("Packet");
		private DateTime received;
		/// <summary>
		/// Neither this nor received nor reliability is written by WriteExternal; they exist only
		/// on the local side.
		/// </summary>
		public int networkDelta;

		// channel number
		private int channel;
		// sequences
		private int sequence;

		// runtime info
		private double timestamp;
		private double rtt;
		private PacketType packetType;
		private DeviceType deviceType;
		private string deviceId = "";
		private string deviceName;

		// message
		private object message;

        private ConnectionReliability reliability;

		public Packet ()
		{

		}
		
		public override string ToString ()
		{
			return channel + " " + sequence + " " + timestamp + " " + rtt + " " + packetType + " " + deviceType + " " + deviceId + " "
					+ deviceName;
		}

		public void WriteExternal (BMStream output)
		{
			output.WriteInt (channel);
			output.WriteInt (sequence);
			output.WriteDouble (timestamp);
			output.WriteDouble (rtt);
			// Enums travel as ints and are cast back on read, so their numeric values must match
			// on both ends.
			output.WriteInt ((int)packetType);
			output.WriteInt ((int)deviceType);
			output.WriteUTF (deviceId);
			output.WriteUTF (deviceName);

			// The flag lets message-less packets, such as the ACKs from PacketBuilder, round-trip;
			// when it is false the reader leaves message unchanged.
			if (message != null) {
				output.WriteBoolean (true);			
				output.WriteObject (message);
				} else {
				output.WriteBoolean (false);
			}
		}

		public void ReadExternal (BMStream input)
		{
			// Kept false; switching it to true logs each header field as it is read.
			bool logging = false;
			channel = input.ReadInt ();
			sequence = input.ReadInt ();
			timestamp = input.ReadDouble ();
			rtt = input.ReadDouble ();
			packetType = (PacketType)input.ReadInt ();
			deviceType = (DeviceType)input.ReadInt ();
			deviceId = input.ReadUTF ();
			deviceName = input.ReadUTF ();
			bool shouldRead = input.ReadBoolean ();

            if (logging) log.Debug ("read channel" + channel);
            if (logging) log.Debug ("read sequence" + sequence);
            if (logging) log.Debug ("read time" + timestamp);
            if (logging) log.Debug ("read rtt" + rtt);
            if (logging) log.Debug ("read packettype" + packetType);
            if (logging) log.Debug ("read type: {0}", deviceType);
            if (logging) log.Debug ("read id: {0}", deviceId);
            if (logging) log.Debug ("read name: {0}", deviceName);
            if (logging) log.Debug ("should read the packet message {0}", shouldRead);
			
			if (shouldRead) {
				message = input.ReadObject (false);
				if (logging) log.Debug ("read Message: {0}", message);
			}

			if (logging) log.Debug ("---------------------------");
		}

		public BMStream ToStream ()
		{
			BMStream stream = new BMStream ();
			stream.WriteObject (this);
			return stream;
		}

		public BMStream ToStream (int size)
		{
			BMStream stream = new BMStream (size);
			stream.WriteObject (this);
			return stream;
		}

		public static Packet CreatePacket (PacketType packetType, BMExternalisable message)
		{
			Packet packet = new Packet ();
			packet.packetType = packetType;
			packet.message = message;
			return packet;
		}
		
		public int Channel {
		    get{ return channel;} 
			set{ channel = value;} 
		}
		
		public int Sequence{ 
			get{ return sequence;} 
			set{ sequence = value;} 
		}
		
		public PacketType PacketType{ 
			get{ return packetType;} 
			set{ packetType = value;} 
		}
		
		public DeviceType DeviceType{ 
			get{ return deviceType;} 
			set{ deviceType = value;} 
		}

		public string DeviceId{ 
			get{ return deviceId;} 
			set{ deviceId = value;} 
		}

		public string DeviceName
		{
			get { return deviceName; }
			set { deviceName = value; }
		}

		public object Message{ 
			get{ return message;}
			set{ message = value;}
		}

        public ConnectionReliability Reliability {
            get { return reliability; }
            set { reliability = value; }
        }
		
		public double TimeStamp{ 
			get{ return timestamp;} 
			set{ timestamp = value;} 
		}
		
		/// <summary>
		/// Read-only here; it changes only when ReadExternal fills it from the stream.
		/// </summary>
		public double RTT{ 
			get{ return rtt;} 
		}
		
		public DateTime Received{ 
		    get{ return received;} 
			set{ received = value;} 
		}
	}	
}
