/*
 * Plain error records, not System.Exception subclasses. Each pairs an integer type code from the
 * static values with a message, and the socket variant also keeps the SocketException.
 */
using System.Net.Sockets;
using ObtaNo.Util.Logging;

namespace ObtaNo {
	public class ObtaNoException {
		public int type;
		public string message;
		
		public ObtaNoException (int type, string msg) {
			this.type = type;
			this.message = msg;
		}
		
		/// <summary>
		/// Static fields rather than const, so other code can reassign them.
		/// </summary>
		public static int FATAL_ERROR = 0,
			   			  STATUS = 1,
						  PARSE_ERROR = 2,
						  SAFE_ERROR = 3,
						  SOCKET_ERROR = 4,
						  ACK_TIMEOUT = 5;
	}
	
	public class ObtaNoSocketException : ObtaNoException {
		public SocketException exception;
		
		public ObtaNoSocketException(int type, string msg, SocketException exception)
			: base(type, msg) {
			this.exception = exception;
		}
	}

}
