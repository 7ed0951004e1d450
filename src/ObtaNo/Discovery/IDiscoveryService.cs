/*
 * Contracts for finding devices. A service runs discovery over time and reports devices that are
 * added, killed or found. A single operation reports its list once, through DiscoveryComplete.
 */
using System.Collections.Generic;

namespace ObtaNo.Discovery
{
	public interface IDiscoveryService
	{
		event DiscoveryCompleteEvent DiscoveryComplete;
		event DeviceKilledEvent DeviceKilled;
		event DeviceAddedEvent DeviceAdded;
		void StartDiscovery();
		void StopDiscovery();
		void Dispose();
		void KillDevice(BMDevice device);
	}

	public interface IDiscoveryOperation
	{
		event DiscoveryCompleteEvent DiscoveryComplete;
		void Execute();
	}

	public delegate void DiscoveryCompleteEvent(List<BMDevice> devices);

	public delegate void DeviceAddedEvent(BMDevice device);

	public delegate void DeviceKilledEvent(BMDevice device);
}
