/*
 * Contract for a store that adds, removes and lists IP addresses.
 */
using System.Net;

namespace ObtaNo
{
	public interface IDNSAddressStore
	{
		void addAddress(IPAddress address);
		void removeAddress(IPAddress address);
		IPAddress[] getAddresses();
	}
}
