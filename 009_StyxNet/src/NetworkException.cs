using System;

namespace Styx.Net
{
	/// <summary>
	/// This class represents an exception.
	/// </summary>
	public sealed class NetworkException : RemoteException
	{
		/// <summary>
		/// The message combines the type name and text, for example: System.ArgumentException,
		/// 'bad'.
		/// </summary>
		internal NetworkException(String exceptionType, String message, String stackTrace)
			: base(String.Format("{0}, '{1}'", exceptionType, message), stackTrace)
		{

		}
	}
}
