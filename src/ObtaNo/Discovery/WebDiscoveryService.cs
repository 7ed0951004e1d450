/*
 * Polls a web registry for devices on a timer and forwards each non-null device list through its
 * DiscoveryComplete event. StartDiscovery starts a 4-second poll, and each tick runs a new
 * WebGetDevicesOperation against HostURL.
 */
using System.Collections.Generic;
using System.Threading;
using System.Timers;
using ObtaNo.Util.Logging;

namespace ObtaNo.Discovery {
	public class WebDiscoveryService : AbstractDiscoveryService, IDiscoveryService {
		public event DiscoveryCompleteEvent DiscoveryComplete;
		public static string HostURL = "http://203.0.113.10:8080/bmregistry/BMRegistry";
		private System.Timers.Timer timer;
		
		public WebDiscoveryService ()
		{
			this.PingAliveTimer = 1000000000;
		}
		
		public WebDiscoveryService(string serviceURL) : this(){
			// HostURL is static, so this URL applies to every instance.
			HostURL = serviceURL;
			
		}
		
		

		public override void StartDiscovery() {
			// Elapsed runs on a thread-pool thread, so DiscoveryComplete and its handlers fire
			// away from the caller's thread.
			timer = new System.Timers.Timer(4000);
			timer.Elapsed += poll;
			timer.Start();
			base.StartDiscovery();
		}
		
		public override void StopDiscovery() {
			if(timer!=null)
				timer.Stop();
			base.StopDiscovery();
		}
		
		//Poll emits the discovery complete event belonging to this instance.  This is where the Device Manager picks it up and 
		//updates it's list of devices
		private void poll(object sender, ElapsedEventArgs e){
			AbstractDiscoveryService.logger.Debug("POLLING");
			IDiscoveryOperation getDevicesOp = new WebGetDevicesOperation(HostURL);
			getDevicesOp.DiscoveryComplete +=op_DiscoveryComplete;
			getDevicesOp.Execute();	
		}
	
		private void op_DiscoveryComplete(List<BMDevice> devices){
			if(DiscoveryComplete!=null & devices!=null)
				DiscoveryComplete(devices);
		}
	}
}
