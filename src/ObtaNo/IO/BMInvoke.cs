/*
 * Carries a remote method call (a numeric id, a method name, a return method name and arguments)
 * and serializes it in a fixed order: id, method, returnMethod, argument count, then each argument
 * wrapped in a BMParameter. ReadExternal must read in exactly the order WriteExternal writes.
 */
using System;

namespace ObtaNo.IO
{
	/// <summary>
	/// Summary description for Invocation.
	/// </summary>
	public class BMInvoke : BMExternalisable
	{
		public BMInvoke()
		{
		}

		public BMInvoke(int id, String method)
		{
			this.id = id;
			this.method = method;
			paramsList = new object[0];
		}

		public BMInvoke(int id, String method, object[] paramsList)
		{
			this.id = id;
			this.method = method;
			this.paramsList = paramsList;
		}

		#region Externalisable Methods

		public void ReadExternal(BMStream stream) {
			id = stream.ReadInt();
			method = stream.ReadUTF();
			returnMethod = stream.ReadUTF();

			int length = stream.ReadInt();

			// With a count of 0 paramsList is left as it was, which is null after the
			// parameterless constructor.
			if (length > 0) {
					paramsList = new object[length];
					for (int i=0; i< length; i++) {
						BMParameter bmparam = (BMParameter)stream.ReadObject();
						paramsList[i] = bmparam.Value;
					}
			}
		}

		public void WriteExternal(BMStream stream) {
			stream.WriteInt(id);
			stream.WriteUTF(method);
			stream.WriteUTF(returnMethod);
		
			if (paramsList != null) {
				stream.WriteInt(paramsList.Length);
				foreach (object o in paramsList) {
					stream.WriteObject(new BMParameter(o)); // write as BMParameter

				}
			} else {
				// A null argument list is written as count 0, the same as an empty array.
				stream.WriteInt(0);
			}
		}

		#endregion

		#region Properties

		public String Method {
			get{return method;}
			set{method = value;}
		}

		public String ReturnMethod {
			get{return returnMethod;}
			set{returnMethod = value;}
		}

		public int ID {
			get {return id;}
		}

		public object[] Params {
			get {return paramsList;}
			set { paramsList = value; }
		}

		#endregion

		#region Instance Variables

		private int id;
		private String method;
		private object[] paramsList;
		/// <summary>
		/// Starts empty rather than null, so WriteUTF always gets a string even if ReturnMethod is
		/// never set.
		/// </summary>
		private String returnMethod="";

		#endregion		
	}
}
