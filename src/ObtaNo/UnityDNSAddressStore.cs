/*
 * Remembers every IP address it is given across runs by keeping them as strings in a list,
 * XML-serialized into Unity PlayerPrefs under DNSAddresses. The constructor loads any saved list.
 * addAddress skips duplicates by string comparison and re-saves the whole list after each new
 * entry.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Xml.Serialization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ObtaNo
{
	public class UnityDNSAddressStore : IDNSAddressStore
	{
		
		
		public List<String> addresses;
		
		private XmlSerializer serializer = new XmlSerializer(typeof(List<String>));
		
		public UnityDNSAddressStore() {
			if(PlayerPrefs.HasKey("DNSAddresses")) {
				
				TextReader tr = new StringReader(PlayerPrefs.GetString("DNSAddresses"));
				addresses = (List<String>)serializer.Deserialize(tr);
			} else {
				addresses = new List<String>();
			}
		}
		
		public void addAddress (IPAddress address)
		{
			foreach(String ip in addresses) {
				// The comparison uses the string form, so an address counts as a duplicate only if
				// it prints identically.
				if(ip.Equals(address.ToString())) {
					return;
				}
			}
			addresses.Add(address.ToString());
			
			
			TextWriter writer = new StringWriter();
			serializer.Serialize(writer, addresses);
			PlayerPrefs.SetString("DNSAddresses", writer.ToString());
			
			
		}
		
		
		
		public void removeAddress (IPAddress address)
		{
			throw new System.NotSupportedException ();
		}
		
		public IPAddress[] getAddresses ()
		{
			IPAddress[] result = new IPAddress[addresses.Count];
			for(int i = 0; i < addresses.Count; i++){
				
				// IPAddress.Parse throws if a saved string is not a valid address.
				result[i] = IPAddress.Parse(addresses[i]);
			}
			return result;
		}
		
	}
}
