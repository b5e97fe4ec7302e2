/*
 * Enumerates the progress states of a socket connection and the kinds of proxy a connection can go
 * through.
 */
namespace SolvaFen.Net.Sockets
{
	internal enum States
	{
		NotConnected,
		Connecting,
		SendingAuth,
		SendingRequest,
		Connected
	}

	internal enum ProxyTypes
	{
		ProxyNone,
		ProxySocks4,
		ProxySocks5,
		ProxyWEBStandard,
		ProxyRelay,
		ProxySocks4a
	}
}
