/*
 * A three-axis acceleration reading that is serialised through BMStream as three doubles and
 * converts to a Unity Vector3.
 */
using ObtaNo.IO;
using UnityEngine;

namespace ObtaNo.Devices {
	public class AccelerationState : BMExternalisable {
		public double x = 0.0; 
		public double y = 0.0; 
		public double z = 0.0;
	
		public void WriteExternal(BMStream output) {
			output.WriteDouble(x);
			output.WriteDouble(y);
			output.WriteDouble(z);
		}
		
		/// <summary>
		/// Must read x, y and z in the same order that WriteExternal writes them.
		/// </summary>
		public void ReadExternal(BMStream input) {
			x = input.ReadDouble(); 
			y = input.ReadDouble(); 
			z = input.ReadDouble();
		}
		
		//Return this value as a vector
		public Vector3 ToVector3() {
			// Each axis is narrowed from double to float.
			return new Vector3((float)x, (float)y, (float)z);
		}
		
		public override string ToString() {
			return "AccelInfo [" + x + ", " + y + ", " + z + "]";	
		}	
	}
}
