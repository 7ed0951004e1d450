/*
 * Exception type whose one constructor only passes its message to Exception.
 */
using System;

namespace ObtaNo.IO
{
	public class BMStreamException : Exception
	{
		public BMStreamException(string message) : base(message)
		{
		}
	}
}
