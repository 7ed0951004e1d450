/*
 * Holds an IP address with an unreliable and a reliable port, and caches an IPEndPoint for each.
 * Every constructor that sets an address rebuilds both endpoints, and so does a successful
 * ReadExternal. On the wire it is the address as text followed by the two ports as ints.
 */
using System;
using System.Net;
using UnityEngine;

namespace ObtaNo.IO
{
	public class BMAddress : BMExternalisable
	{
		public IPAddress address;
		public int unreliablePort;
		public int reliablePort;
		
		private IPEndPoint unreliableEndPoint;
		private IPEndPoint reliableEndPoint;
		
		public BMAddress ()
		{
		}
		
		/// <summary>
		/// Both ports stay 0 here, so both endpoints point at port 0.
		/// </summary>
		public BMAddress(IPAddress address)
		{
			this.address = address;
			ValidateEndPoints();
		}
		
		public BMAddress(IPAddress address, int unreliablePort, int reliablePort){
			this.address = address;
			this.unreliablePort = unreliablePort;
			this.reliablePort = reliablePort;
			ValidateEndPoints();
		}
		
		public BMAddress(string address, int unreliablePort, int reliablePort){
			// Text that is not a literal IP makes Parse throw, and the text is then resolved
			// through DNS, keeping the first address returned; a failed lookup throws out of the
			// constructor.
			try{
				this.address = IPAddress.Parse(address);
			}catch(Exception){
				this.address = Dns.GetHostAddresses(address)[0];
				UnityEngine.Debug.Log("RESOLVED ADDRESS: " + this.address.ToString());
			}
			
			this.unreliablePort = unreliablePort;
			this.reliablePort = reliablePort;
			ValidateEndPoints();
		}
		
		public void ReadExternal(BMStream stream){
			String tempAddress = stream.ReadUTF();
			// If the text does not parse, the two port ints are not read, the fields keep their
			// earlier values, and the failure is only written to the console.
			try{
				address = IPAddress.Parse(tempAddress);
				unreliablePort = stream.ReadInt();
				reliablePort = stream.ReadInt();
				ValidateEndPoints();
			}catch(Exception){
				Console.WriteLine("Address could not be parsed {0}", tempAddress);
			}
		}
		
		public void WriteExternal(BMStream stream){
			stream.WriteUTF(address.ToString());
			stream.WriteInt(unreliablePort);
			stream.WriteInt(reliablePort);
		}
		
		public override string ToString(){
	     	return "BMAddress[" + address + ":" + unreliablePort + ":" + reliablePort + "]";  
		}
		
		private void ValidateEndPoints(){
			unreliableEndPoint = new IPEndPoint(address, unreliablePort);
			reliableEndPoint = new IPEndPoint(address, reliablePort);
		}
		
		public IPEndPoint UnreliableEndPoint{
			get{return unreliableEndPoint;}
		}
		
		public IPEndPoint ReliableEndPoint{
			get{return reliableEndPoint;}
		}
	}
}
