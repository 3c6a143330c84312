/*
 * Exception type with the three usual constructors, each handing its arguments straight to
 * Exception.
 */
using System;

namespace PrintShopServer.Exceptions
{
	public class BusyException : Exception
	{
		public BusyException()
			: base()
		{
		}

		public BusyException(string message)
			: base(message)
		{
		}

		public BusyException(string message, Exception innerException) :
			base(message, innerException)
		{
		}
	}
}
