using System;
using System.Reflection;
using ObtaNo.Util.Logging;

namespace ObtaNo.IO
{
	/// <summary>
	/// Summary description for Responder.
	/// </summary>
	public class Responder
	{
		#region Instance Variables

		/// <summary>
		/// Invokes resultMethod on a target with the invocation's parameters. The invocation's
		/// method name only picks the target.
		/// </summary>
		private static ILogger log = LoggerFactory.GetLogger("Responder");
		private object target;
		private string resultMethod;

		#endregion

		public Responder (object target, string resultMethod)
		{
			this.target = target;
			this.resultMethod = resultMethod;
		}

		protected static bool isBMConnectionMethod(string method)
		{
			// These names are redirected to the BMConnection instance.
			switch (method) {
				case "onKillEvent":
				case "RequestData":	// internal method call
				case "RequestXML":
				case "bmPause":
				case "GetPortalId":
					return true;
			}

			return false;
		}
	
		/// <summary>
		/// Invokes a call on the registered member
		/// </summary>
		/// <param name="invocation">An Invocation object containing all invocation data</param>
		/// <returns>An object (if any) returned by the invoked method</returns>
		public object Invoke(BMInvoke invocation) 
		{
			try {
				if (isBMConnectionMethod(invocation.Method)) {
					// access through the BMConnection static object
					target = BMConnection.getInstance();
				}

				return target.GetType().InvokeMember(
					resultMethod, 
					BindingFlags.InvokeMethod, 
					null, 
					target, 
					invocation.Params);

			} catch (Exception e) {
				log.Error("Exception invoking method: " + e);
				// Failures are logged and return null, which callers cannot tell from a method
				// that returned null.
				return null;
			}

		}
	}
}
