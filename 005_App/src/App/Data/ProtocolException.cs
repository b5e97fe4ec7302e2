using System;
namespace App.Data
{
	/// <summary>
	/// Thrown by the zlib streams when the engine returns an unexpected result code.
	/// </summary>
	internal class ProtocolException : Exception
	{
		public ProtocolException()
		{ }
		public ProtocolException(string message) : base(message)
		{ }
	}
}
