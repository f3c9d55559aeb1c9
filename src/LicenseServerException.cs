/*
 * Exception type that only forwards its three constructors to System.Exception and adds no data of
 * its own.
 */
using System;


namespace GarmeTor
{
	public class LicenseServerException : System.Exception
	{
		public LicenseServerException() : base() { }
		public LicenseServerException(String message) : base(message) { }
		public LicenseServerException(String message, Exception inner) : base(message, inner) { }
	}
}
