/*
 * Names the proxy kinds a connection can use and the stages of its handshake.
 */
namespace Core
{
    internal   enum            ProxyType 
	{	
		None,
		Socks4,
		Socks5,
		Http,
		Direct,
		Socks4a,
		HttpNtlm,
	}
    internal   enum            ConnectionState
	{	
		Idle,
		Connecting,
		Authenticating,
		Negotiating,
		Closed,
	}
}
