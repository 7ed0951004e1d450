/*
 * A socket failure tagged with one of the four kind codes below, keeping the underlying
 * SocketException.
 */
using System;
using System.Net.Sockets;

namespace ObtaNo.IO
{
	public class BMSocketException : Exception
	{
		public const int SOCKET_FAILED = 0,
						 SOCKET_FAILED_SAFE = 1,
						 SOCKET_GENERAL_ERROR = 2,
						 SOCKET_PARSE_ERROR = 3;

		public int type;
		public SocketException exception;

		public BMSocketException(int type, string message, SocketException exception) : base(message)
		{
			this.type = type;
			this.exception = exception;
		}
	}
}
