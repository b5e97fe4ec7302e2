#region Using Directives


#endregion

namespace SolvaFen.Net.Sockets
{
	/// <summary>
	/// Types of TCP proxies supported
	/// </summary>
	public enum ProxyTypes
	{
		/// <summary>No proxy. Value is meaningless</summary>
		ProxyNone,
		/// <summary>
		/// Socks4
		/// </summary>
		ProxySocks4,
		/// <summary>
		/// Socks4a
		/// </summary>
		ProxySocks4a,
		/// <summary>
		/// Socks5
		/// </summary>
		ProxySocks5,
		/// <summary>
		/// Standard HTTP/1.0 WEB Proxy. Sends commands through a CONNECT.
		/// </summary>
		ProxyWEBStandard,
		/// <summary>
		/// Raw data/command relay proxy server.
		/// </summary>
		ProxyRelay,
		/// <summary>FTP proxy using SITE</summary>
		ProxyFTPSite = 100,
		/// <summary>FTP proxy using OPEN</summary>
		ProxyFTPOpen,
		/// <summary>FTP proxy using USER</summary>
		ProxyFTPUser,

	}
}
