/*
 * Serialisable fixed array of addresses, written as an int count followed by each address object.
 * Reading rejects a negative count with a FormatException and rebuilds the array from that many
 * objects.
 */
using System;
using System.Collections.Generic;

namespace ObtaNo.IO
{
	public class BMAddressList:BMExternalisable
	{
		private BMAddress[] list;
		
		public BMAddressList ()
		{
		}
		
		public BMAddressList(BMAddress[] list){
			this.list = list;
		}
		
		/// <summary>
		/// The index is not checked here, so an out-of-range index throws from the array access.
		/// </summary>
		public BMAddress Get(int index){
		    return list[index];
		}
		
		public void ReadExternal (BMStream stream)
		{
			int length = stream.ReadInt();
			if(length < 0){
				throw new FormatException("Invalid address list length: " + length);
			}
		    List<BMAddress> items = new List<BMAddress>();
			
			for(int i=0;i<length;++i){
			    items.Add((BMAddress)stream.ReadObject());
			}
			list = items.ToArray();
		}
		
		public void WriteExternal (BMStream stream)
		{
			stream.WriteInt(list.Length);
			
			foreach (BMAddress address in list)
			{
			    stream.WriteObject(address);
		    }
		}
		
		public int Length{
			get{return list.Length;}
		}

	}
}
