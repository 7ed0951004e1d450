/*
 * Delivers accelerometer readings to subscribers of AccelerationReceived. A reading can arrive in
 * a network packet whose Message is an AccelerationState, or in an internal message with id
 * "AccelerationEvent". The constructor marks the channel unreliable and registers it by calling
 * Connect().
 */
using ObtaNo.IO;
using ObtaNo.Util.Logging;

namespace ObtaNo.Devices {

	//EventArgs Container for accel data
	public class AccelerationChangedEventArgs : System.EventArgs {
		public AccelerationState AccelerationState;
		
		public AccelerationChangedEventArgs(AccelerationState accel) { 
		  this.AccelerationState = accel;
		}
	}

	public class AccelerationChannel : NetChannel {
		private static ILogger log = LoggerFactory.GetLogger("AccelerationChannel");		
		
		public event AccelerationReceivedEventHandler AccelerationReceived;
		public bool threadSafeEvents = false;
		
		public AccelerationChannel(int channel) : base(channel) {
			//Make the channel unreliable
			reliability = ConnectionReliability.UNRELIABLE;
			
			//Register this channel with all devices
			Connect();
		}
	
		public override void ReadPacket(Packet packet) {
			if(AccelerationReceived != null && packet.Message != null) {
				// The packet's Message must be an AccelerationState. A message of any other type
				// makes this cast throw.
				AccelerationState accel = (AccelerationState)packet.Message;
				AccelerationReceived(this, new AccelerationChangedEventArgs(accel));
			}
		}
		
		//Raise an AccelEvent from an internal message
		public override void HandleInternalMessage(BMInternalMessenger sender, string messageId, params object[] parameters) {
			// The base handler runs for every message id before the acceleration check.
			base.HandleInternalMessage(sender, messageId, parameters);

			if(messageId == "AccelerationEvent" && AccelerationReceived != null) {
				// parameters[0] must hold the reading. Because of "as", a value of any other type
				// reaches subscribers as null.
				AccelerationState accel = parameters[0] as AccelerationState;
				AccelerationReceived(this, new AccelerationChangedEventArgs(accel));
			}
		}
	}
}
