/*
 * Serialisable registry entry for a device. Device, address, app id and slot id always go on the
 * wire; the two player counts follow only when isHost is true, so both ends decide on slotID alone
 * whether to handle them.
 */
using System;

namespace ObtaNo.IO
{
	public class BMRegistryInfo : BMExternalisable
	{
		public BMDevice device;
		public BMAddress address;
		public String appID;
		public short slotID;
		public short currentPlayers;
		public short maxPlayers;
		
		
		public BMRegistryInfo ()
		{
		}
		
		/// <summary>
		/// Any positive slotID means host: slot 2 is a host, slot 0 is not.
		/// </summary>
		public bool isHost(){
			bool returnValue = false;
			if (slotID > 0){
				returnValue = true;
			}
			return returnValue;
		}
		public void WriteExternal (BMStream output)
		{
			output.WriteObject(device);
			output.WriteObject(address);
			output.WriteUTF(appID);
			output.WriteShort(slotID);
			if ( isHost() ){
				output.WriteShort(currentPlayers);
				output.WriteShort(maxPlayers);
			}
		}
		
		public void ReadExternal (BMStream input)
		{
			device = (BMDevice)input.ReadObject();
			address = (BMAddress)input.ReadObject();
			appID = input.ReadUTF();
			slotID = input.ReadShort();
			if(isHost()){
				currentPlayers = input.ReadShort();
				maxPlayers = input.ReadShort();
			}
		}
		

	}
}
