using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolvaFen.Client;
using SolvaFen.Exceptions.SSH;
using Xunit;

namespace SolvaFen.SSH.Tests
{
	public class ForwardingKeepAliveTimeoutTests
	{
		static Client.SSH ForwardingTo(int port)
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.ForwardHost = Servers.Host;
			ssh.ForwardPort = port;
			return ssh;
		}

		[Fact]
		public void ForwardingCarriesTheServicesData()
		{
			Client.SSH ssh = ForwardingTo(Servers.Port("RAW_TEST_PORT"));
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);

				session.Ssh.Send(Encoding.ASCII.GetBytes("through the tunnel\n"));
				// the echo service's answer and nothing else: no shell on this channel
				Assert.Equal("through the tunnel\n", session.WaitForText("tunnel\n"));
			}
		}

		[Fact]
		public void ForwardedServiceThatClosesEndsTheSession()
		{
			Client.SSH ssh = ForwardingTo(Servers.Port("CLOSING_TEST_PORT"));
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				session.WaitForText("closing service line\n");
				Assert.True(session.Disconnected.WaitOne(20000), "no DisconnectedEvent after the service closed");
				Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
			}
		}

		[Fact]
		public void ForwardingToAClosedPortEndsInTheEnginesError()
		{
			TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
			unused.Start();
			int closedPort = ((IPEndPoint)unused.LocalEndpoint).Port;
			unused.Stop();

			Client.SSH ssh = ForwardingTo(closedPort);
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.IsType<ProtocolException>(session.Error);
				Assert.Equal("Server rejected port forwarding.", session.Error.Message);
			}
		}

		/// <summary>Sends an idle session through a relay that counts what the client writes to the server.</summary>
		[Theory]
		[InlineData(Client.SSH.SupportedProtocols.SSH2, "SSH_TEST_PORT")]    // SSH_MSG_IGNORE
		[InlineData(Client.SSH.SupportedProtocols.Telnet, "TELNET_TEST_PORT")]  // IAC NOP (empty Login: stays at the login prompt)
		public void KeepAlivesAreSentWhileIdle(Client.SSH.SupportedProtocols protocol, string portName)
		{
			int writes = 0;
			TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
			relay.Start();
			new Thread(() =>
			{
				try
				{
					TcpClient client = relay.AcceptTcpClient(), server = new TcpClient(Servers.Host, Servers.Port(portName));
					new Thread(() => { try { server.GetStream().CopyTo(client.GetStream()); } catch (Exception) { } }) { IsBackground = true }.Start();
					byte[] buffer = new byte[65536];
					for (int n; (n = client.GetStream().Read(buffer, 0, buffer.Length)) > 0; Interlocked.Increment(ref writes))
						server.GetStream().Write(buffer, 0, n);
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();

			Client.SSH ssh = Servers.Ssh2();
			ssh.Protocol = protocol;
			ssh.Port = ((IPEndPoint)relay.LocalEndpoint).Port;
			if (protocol == Client.SSH.SupportedProtocols.Telnet)
				ssh.Login = ssh.Password = "";
			ssh.KeepAlives = 1;
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				Thread.Sleep(1500);

				int before = Volatile.Read(ref writes);
				Thread.Sleep(4500);
				Assert.InRange(Volatile.Read(ref writes) - before, 3, 6);
				Assert.Equal(Client.SSH.States.Connected, ssh.State);
			}
			relay.Stop();
		}

		[Fact]
		public void TimeoutEndsAConnectThatGetsNoAnswer()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Port = Servers.Port("SILENT_TEST_PORT");
			ssh.Timeout = 2;
			using (Session session = new Session(ssh))
			{
				Stopwatch watch = Stopwatch.StartNew();
				session.Connect(Servers.Host);
				Assert.IsType<Exceptions.SSH.TimeoutException>(session.Error);
				Assert.InRange(watch.Elapsed.TotalSeconds, 2, 10);
				Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
			}
		}

		[Fact]
		public void StateTextNamesEachState()
		{
			Client.SSH ssh = Servers.Licensed();
			Assert.Equal("Disconnected", ssh.StateText());
			Assert.Equal("Disconnected", ssh.StateText(Client.SSH.States.Disconnected));
			Assert.Equal("Connecting", ssh.StateText(Client.SSH.States.Connecting));
			Assert.Equal("Connected", ssh.StateText(Client.SSH.States.Connected));
			Assert.Equal("Disconnecting", ssh.StateText(Client.SSH.States.Disconnecting));
		}
	}
}
