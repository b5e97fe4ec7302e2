using System;

namespace SolvaFen.Exceptions.FtpDLX
{
	/// <summary>
	/// Base exception class of FtpDLX
	/// </summary>
	public class GeneralException : Exception
	{
		public GeneralException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// Authorization Error exception class
	/// </summary>
	public class AuthorizationException : GeneralException
	{
		public AuthorizationException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// License Invalid exception class
	/// </summary>
	public class LicenseInvalidException : GeneralException
	{
		public LicenseInvalidException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// Protocol error exception class
	/// </summary>
	public class ProtocolException : GeneralException
	{
		public ProtocolException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// Server error exception class
	/// </summary>
	public class ServerException : GeneralException
	{
		public ServerException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// Connection timeout exception class
	/// </summary>
	public class TimeoutException : GeneralException
	{
		public TimeoutException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// Some properties are not set correctly exception class
	/// </summary>
	public class InvalidSettingException : GeneralException
	{
		public InvalidSettingException(string customInfo)
			: base(customInfo)
		{
		}
	}

	/// <summary>
	/// Operation not allowed state exception class
	/// </summary>
	public class InvalidStateException : GeneralException
	{
		public InvalidStateException(string customInfo)
			: base(customInfo)
		{
		}
	}
}
