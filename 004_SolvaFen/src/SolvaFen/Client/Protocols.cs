#region Using Directives


#endregion

namespace SolvaFen.Client
{
	/// <summary>
	/// Basic protocols supported
	/// </summary>
	public enum Protocols
	{
		/// <summary>Standard Internet File Transfer Protocol</summary>
		FTP,
		/// <summary>Secure Shell File Transfer Protocol (aka SecureShell)</summary>
		SFTP,
		/// <summary>FTP Over SSL/TLS (ie secure FTP)</summary>
		FTPS,
		/// <summary>FTP Over SSL/TLS. PBSZ and PROT issued AFTER(!) data connection is made</summary>
		FTPSwithdata,
		/// <summary>FTP Over SSL/TLS. Implicit secure mode</summary>
		FTPSimplicit,

	}
}
