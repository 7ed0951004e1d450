/*
 * Event argument that carries the one BMDevice an event concerns, exposed read-only.
 */
using System;
using ObtaNo.Devices;

namespace ObtaNo
{
	public class DeviceEventArgs: EventArgs
	{
		private BMDevice device;
		
		public DeviceEventArgs (BMDevice device)
		{
			this.device = device;
		}
		
		public BMDevice Device {
			get { return this.device; }
		}
	}
}
