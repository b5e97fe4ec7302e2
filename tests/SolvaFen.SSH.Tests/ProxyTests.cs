using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using SolvaFen.Client;
using Xunit;

namespace SolvaFen.SSH.Tests
{
	public class ProxyTests
	{
		static Client.SSH ThroughProxy(Client.SSH.ProxyTypes type, string portName, string userName, string password)
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.ProxyType = type;
			ssh.ProxyHostname = Servers.Host;
			ssh.ProxyPort = Servers.Port(portName);
			if (userName != null)
			{
				ssh.ProxyLogin = Servers.Env(userName);
				ssh.ProxyPassword = password ?? Servers.Env(userName.Replace("USER", "PASSWORD"));
			}
			return ssh;
		}

		[Theory]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks4, "SOCKS_TEST_PORT", null)]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks4a, "SOCKS_TEST_PORT", null)]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks5, "SOCKS_TEST_PORT", null)]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks5, "SOCKS_AUTH_TEST_PORT", "SOCKS_TEST_USER")]
		[InlineData(Client.SSH.ProxyTypes.ProxyWEBStandard, "HTTP_PROXY_TEST_PORT", "HTTP_PROXY_USER")]
		public void Ssh2SessionRunsThroughTheProxy(Client.SSH.ProxyTypes type, string portName, string userName)
		{
			using (Session session = new Session(ThroughProxy(type, portName, userName, null)))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);

				session.Ssh.Send(Encoding.ASCII.GetBytes("echo proxied-$((6*7))\n"));
				session.WaitForText("proxied-42");
			}
		}

		/// <summary>
		/// A server that speaks first (SSH, Telnet) can have its first bytes arrive in the same read as
		/// the proxy's reply: they belong to the session. The proxy here sends both in one write.
		/// </summary>
		[Theory]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks4)]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks5)]
		public void BytesThatFollowTheProxysReplyReachTheSession(Client.SSH.ProxyTypes type)
		{
			TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			Task serve = Task.Run(() =>
			{
				using (Socket client = proxy.AcceptSocket())
				{
					byte[] request = new byte[512];
					client.Receive(request);
					byte[] reply = { 0, 90, 0, 0, 0, 0, 0, 0 };
					if (type == Client.SSH.ProxyTypes.ProxySocks5)
					{
						client.Send(new byte[] { 5, 0 });
						client.Receive(request);
						reply = new byte[] { 5, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
					}
					client.Send(reply.Concat(Encoding.ASCII.GetBytes("server speaks first\r\n")).ToArray());
					client.Receive(request);
				}
			});
			Client.SSH ssh = Servers.Licensed();
			ssh.Protocol = Client.SSH.SupportedProtocols.Raw;
			ssh.Port = 7;
			ssh.ProxyType = type;
			ssh.ProxyHostname = Servers.Host;
			ssh.ProxyPort = ((IPEndPoint) proxy.LocalEndpoint).Port;
			using (Session session = new Session(ssh))
			{
				session.Connect("127.0.0.1");
				Assert.Null(session.Error);
				session.WaitForText("server speaks first");
			}
			proxy.Stop();
		}

		/// <summary>A SOCKS 5 proxy that picks an offered method the engine can't follow (1, GSSAPI) ends the connect.</summary>
		[Fact]
		public void Socks5ProxyThatPicksGssapiEndsInTheEnginesError()
		{
			TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			Task serve = Task.Run(() =>
			{
				using (Socket client = proxy.AcceptSocket())
				{
					client.Receive(new byte[512]);
					client.Send(new byte[] { 5, 1 });
					client.Receive(new byte[512]);
				}
			});
			Client.SSH ssh = Servers.Ssh2();
			ssh.ProxyType = Client.SSH.ProxyTypes.ProxySocks5;
			ssh.ProxyHostname = Servers.Host;
			ssh.ProxyPort = ((IPEndPoint) proxy.LocalEndpoint).Port;
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Equal("Proxy server has closed the connection.", session.Error.Message);
			}
			proxy.Stop();
		}

		/// <summary>
		/// An HTTP proxy with NTLM: none is to be had here, so the test plays one. The authenticate
		/// message ends in the LM and NT responses; the NT response fills both, so no LM hash of the
		/// password leaves the machine. The challenge comes with a body, and the password is not ASCII:
		/// the expected NT response is DES of the challenge under MD4 of the UTF-16 password (OpenSSL).
		/// </summary>
		[Fact]
		public void NtlmProxyGetsTheNtResponseInBothFieldsAndLetsTheSessionThrough()
		{
			TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
			proxy.Start();
			Task<byte[]> serve = Task.Run(() =>
			{
				using (Socket client = proxy.AcceptSocket())
				{
					byte[] request = new byte[4096];
					client.Receive(request);
					byte[] challenge = new byte[40];
					challenge[20] = 1;
					Encoding.ASCII.GetBytes("8bytes!!").CopyTo(challenge, 24);
					client.Send(Encoding.ASCII.GetBytes("HTTP/1.0 407 Proxy Authentication Required\r\nProxy-Authenticate: NTLM "
						+ System.Convert.ToBase64String(challenge) + "\r\nContent-Length: 9\r\n\r\nNo access"));
					string authenticate = Encoding.ASCII.GetString(request, 0, client.Receive(request));
					string token = authenticate.Split(new[] { "Proxy-Authorization: NTLM " }, System.StringSplitOptions.None)[1].Split('\r')[0];
					client.Send(Encoding.ASCII.GetBytes("HTTP/1.0 200 Connection established\r\n\r\nthrough ntlm\r\n"));
					client.Receive(request);
					return System.Convert.FromBase64String(token);
				}
			});
			Client.SSH ssh = Servers.Licensed();
			ssh.Protocol = Client.SSH.SupportedProtocols.Raw;
			ssh.Port = 7;
			ssh.ProxyType = Client.SSH.ProxyTypes.ProxyWEBNtlmAuth;
			ssh.ProxyHostname = Servers.Host;
			ssh.ProxyPort = ((IPEndPoint) proxy.LocalEndpoint).Port;
			ssh.ProxyLogin = "DOMAIN\\user";
			ssh.ProxyPassword = "P\u00e4sswort";
			using (Session session = new Session(ssh))
			{
				session.Connect("127.0.0.1");
				Assert.Null(session.Error);
				session.WaitForText("through ntlm");
			}
			byte[] message = serve.Result;
			byte[] lmResponse = message.Skip(message.Length - 48).Take(24).ToArray();
			byte[] ntResponse = message.Skip(message.Length - 24).ToArray();
			Assert.Equal(ntResponse, lmResponse);
			Assert.Equal("54ae171c9f5a9c788fbbbd02632cfb87045ad7274f6db123", string.Concat(ntResponse.Select(b => b.ToString("x2"))));
			proxy.Stop();
		}

		// Each refusal leaves the proxy handshake on another branch of Core.ProxySocket.
		[Theory]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks4, "SOCKS_AUTH_TEST_PORT", null, null, "Proxy server rejected supplied login credentials.")]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks5, "SOCKS_AUTH_TEST_PORT", "SOCKS_TEST_USER", "wrong", "Proxy server rejected supplied login credentials.")]
		[InlineData(Client.SSH.ProxyTypes.ProxySocks5, "SOCKS_AUTH_TEST_PORT", "SOCKS_TEST_USER", null, "Proxy server rejected supplied login credentials.", "no-such-host.invalid")]
		[InlineData(Client.SSH.ProxyTypes.ProxyWEBStandard, "HTTP_PROXY_TEST_PORT", "HTTP_PROXY_USER", "wrong", "Invalid response received from proxy server.")]
		public void RefusingProxyEndsInTheEnginesError(Client.SSH.ProxyTypes type, string portName, string userName, string password, string message, string host = null)
		{
			using (Session session = new Session(ThroughProxy(type, portName, userName, password)))
			{
				session.Connect(host ?? Servers.Host);
				Assert.NotNull(session.Error);
				Assert.Equal(message, session.Error.Message);
				Assert.Equal(Client.SSH.States.Disconnected, session.Ssh.State);
			}
		}
	}
}
