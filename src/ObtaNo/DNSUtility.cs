/*
 * Finds this machine's IP addresses by resolving its own host name, optionally merges them into an
 * address store, and caches the result on first access. Other code takes the first cached address
 * as the local one, or filters the cache by a shared dotted prefix to decide whether a device sits
 * on one of this host's sub-domains.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using ObtaNo.Util.Logging;

namespace ObtaNo
{
	public class DNSUtility
	{
		private static IPAddress[] addressList;
        public static IDNSAddressStore addressStore;
		
		private static ILogger log = LoggerFactory.GetLogger("DNSUtility");
		public static IPAddress[] GetIPAddressList() {
			// Resolving this host's name yields its address list.
			IPHostEntry localHostEntry = Dns.GetHostEntry (Dns.GetHostName ());
			IPAddress[] adrList = localHostEntry.AddressList;
			log.Debug("Hostname: {0}", localHostEntry.HostName);
			foreach(IPAddress address in adrList) {
				log.Debug("Ipaddress: " + address.ToString());
                if(addressStore != null) addressStore.addAddress(address);
			}
            // With a store set, the caller gets the store's whole contents rather than only the
            // freshly resolved array.
            return addressStore == null ? adrList : addressStore.getAddresses();
		}
		
		private static void CreateAddressList() {
            addressList = GetIPAddressList();
		}
		
		public static IPAddress[] AddressList {
			get {
				// Resolved once, lazily. Later changes to addressStore or to the host's addresses
				// don't refresh the cache.
				if(addressList == null) {
					CreateAddressList();
				}
				return addressList;
			}
		}
		
		public static IPAddress[] GetSubDomainAddressList(string address){
			List<IPAddress> subDomainList = new List<IPAddress>();
			
			string subDomain = address.Substring(0, address.LastIndexOf("."));
			
			
			log.Debug("SUBDOMAIN HAS BEEN FOUND!!! " + subDomain);
			
			
			foreach(IPAddress ip in AddressList){
				// The appended dot stops a prefix like 10.0.1 from also matching 10.0.12.5.
				if(ip.ToString().StartsWith(subDomain + ".")){
					log.Debug("Adding this to the list: "+ ip.ToString());
					subDomainList.Add(ip);
				}
			}
			
			IPAddress[] result = new IPAddress[subDomainList.Count];
			
			subDomainList.CopyTo(result);
			
			return result;
		}
		
		public static bool DeviceOnAvailableSubDomain(BMDevice device){
			if(device.GetAddress() == null || device.GetAddress().address == null) {
				return false;
			}
			return GetSubDomainAddressList(device.GetAddress().address.ToString()).Length > 0;
		}
		
		public static IPAddress Address {
			get {
				// Yields null instead of throwing when resolution produced no addresses.
				if(AddressList != null && AddressList.Length > 0)
					return AddressList[0];
				else
					return null;
			}
		}
	}
}
