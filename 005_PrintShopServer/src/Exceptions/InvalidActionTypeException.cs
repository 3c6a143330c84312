/*
 * Exception type with the three usual constructors; each passes its message and inner exception
 * straight to Exception.
 */
using System;

namespace PrintShopServer.Exceptions
{
	public class InvalidActionTypeException : Exception
	{
		public InvalidActionTypeException()
			: base()
		{
		}

		public InvalidActionTypeException(string message)
			: base(message)
		{
		}

		public InvalidActionTypeException(string message, Exception innerException) :
			base(message, innerException)
		{
		}
	}
}
