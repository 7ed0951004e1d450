/*
 * A reliable, ordered remote-call channel. Call wraps a method name and arguments in a BMInvoke,
 * registering a responder when one is given, and sends it as a DATA packet to a device. ReadPacket
 * looks up the responder by invocation id or falls back to calling the method on Client. It
 * records the sender in the static CurrentDevice and, if the call returns a value, sends that
 * back.
 */
using ObtaNo.Util;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	public class MessageChannel:NetChannel
	{
		private ILogger log = LoggerFactory.GetLogger ("MessageChannel");
		private ResponderList responders = new ResponderList();
		private object client;
        private static BMDevice currentDevice;

        public static BMDevice CurrentDevice
        {
            get { return currentDevice; }
            private set { currentDevice = value; }
        }

		/// <summary>
		/// ThreadSafe makes NetChannel route incoming packets through the messenger service instead
		/// of reading them directly.
		/// </summary>
		public MessageChannel (int channel) : base(channel)
		{
			reliability = ConnectionReliability.RELIABLE_ORDERED;
			ThreadSafe = true;
			Connect ();
		}
		
		public void Call(BMDevice device, string method, params object[] paramsList){
			Call( device, method, null, paramsList );
		}
		
		public void Call(BMDevice device, string method, Responder responder, params object[] paramsList){
		    int respId = -1;
			
			if(responder != null)
			{
			    respId = responders.Add(responder);	
			}
			BMInvoke invocation = new BMInvoke(respId, method, paramsList);
					
			SendPacket(Packet.CreatePacket(PacketType.DATA, invocation), device);
		}
		
		public override void ReadPacket(Packet packet) 
		{
			BMInvoke inv = (BMInvoke)packet.Message;
			if(inv == null){
			    log.Error("Invocation is null from device {0}", packet.DeviceName);
				return;
			}
			
			Responder responder = responders.GetAtIndex(inv.ID);
			
			if(responder == null){
			    responder = new Responder(client, inv.Method);
			}
			
		    CurrentDevice = Devices.DeviceStore.GetInstance().GetDevice(packet.DeviceId);
			object returnValue = responder.Invoke(inv);
			if(returnValue != null){
			    // The reply reuses the invocation, with the return value as its only parameter;
			    // ReturnMethod, if set, becomes the method and is cleared so the reply is not
			    // redirected again.
			    inv.Params = new object[1];
            	inv.Params[0] = returnValue;
            	if(inv.ReturnMethod != ""){
                	inv.Method = inv.ReturnMethod;
                	inv.ReturnMethod = "";
            	}

				SendPacketToAddress(Packet.CreatePacket(PacketType.DATA, inv), Device.GetAddress());
			}
		}
		
		public object Client
		{
			get{ return client;}
			set{ client = value;}
		}
	}
}
