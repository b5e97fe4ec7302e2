using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SolvaFen.Client;
using SolvaFen.Exceptions.SSH;
using Xunit;

namespace SolvaFen.SSH.Tests
{
	public class TelnetRloginRawTests
	{
		internal static Client.SSH Telnet(string login, string password)
		{
			Client.SSH ssh = Servers.Licensed();
			ssh.Protocol = Client.SSH.SupportedProtocols.Telnet;
			ssh.Port = Servers.Port("TELNET_TEST_PORT");
			ssh.Login = login;
			ssh.Password = password;
			ssh.Timeout = 20;
			return ssh;
		}

		[Fact]
		public void TelnetLogsInByItselfAndCarriesTerminalTypeAndSize()
		{
			Client.SSH ssh = Telnet(Servers.User, Servers.Password);
			ssh.TerminalType = "xterm";
			ssh.Columns = 100;
			ssh.Rows = 30;
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				Assert.Equal(Client.SSH.States.Connected, ssh.State);

				session.WaitForText("$ "); // the shell's prompt: a user types after it
				ssh.Send("echo answer-$((6*7)) term=$TERM size=$(stty size)\r");
				session.WaitForText("answer-42 term=xterm size=30 100");
			}
		}

		[Fact]
		public void TelnetWithoutCredentialsShowsTheLoginPromptAndAWrongPasswordIsRefused()
		{
			using (Session session = new Session(Telnet("", "")))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				Assert.Equal(Client.SSH.States.Connected, session.Ssh.State);
				session.WaitForText("login:");
			}

			using (Session session = new Session(Telnet(Servers.User, "not-the-password")))
			{
				session.Connect(Servers.Host);
				Assert.IsType<AuthorizationException>(session.Error);
				Assert.Equal(Client.SSH.States.Disconnected, session.Ssh.State);
			}
		}

		[Fact]
		public void RloginAnswersThePasswordPromptAndRunsACommand()
		{
			Client.SSH ssh = Servers.Licensed();
			ssh.Protocol = Client.SSH.SupportedProtocols.Rlogin;
			ssh.Port = Servers.Port("RLOGIN_TEST_PORT");
			ssh.Login = Servers.User;
			ssh.Password = Servers.Password;
			ssh.Timeout = 20;
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				Assert.Equal(Client.SSH.States.Connected, ssh.State);

				session.WaitForText("$ ");
				ssh.Send("echo answer-$((6*7)) user=$(whoami)\r");
				session.WaitForText("answer-42 user=" + Servers.User);
			}
		}

		/// <summary>Every byte value (0 and the telnet IAC 255 too) goes out and comes back from the echo service as it was.</summary>
		[Fact]
		public void RawPassesEveryByteThroughUnchanged()
		{
			byte[] sent = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
			Assert.Equal(sent, RawEcho(Servers.Licensed(), sent));
		}

		/// <summary>Connects a Raw session to the echo service, sends the data and returns what arrives back.</summary>
		internal static byte[] RawEcho(Client.SSH ssh, byte[] data, int port = 0)
		{
			ssh.Protocol = Client.SSH.SupportedProtocols.Raw;
			ssh.Port = port != 0 ? port : Servers.Port("RAW_TEST_PORT");
			ssh.Blocking = false;
			MemoryStream received = new MemoryStream();
			Exception error = null;
			ManualResetEvent connected = new ManualResetEvent(false);
			ssh.ConnectedEvent += (s, a) => { error = a.Error; connected.Set(); };
			ssh.DataReceivedEvent += (s, a) => { byte[] d = ssh.ReceiveData(); lock (received) received.Write(d, 0, d.Length); };
			ssh.Connect(Servers.Host);
			Assert.True(connected.WaitOne(20000), "no ConnectedEvent");
			Assert.Null(error);
			Assert.Equal(Client.SSH.States.Connected, ssh.State);

			ssh.Send(data);
			DateTime end = DateTime.Now.AddSeconds(20);
			while (DateTime.Now < end && received.Length < data.Length)
				Thread.Sleep(50);
			ssh.Disconnect();
			lock (received)
				return received.ToArray();
		}

		[Fact]
		public void BlockingRawConnectReturnsOnceConnected()
		{
			Client.SSH ssh = Servers.Licensed();
			ssh.Protocol = Client.SSH.SupportedProtocols.Raw;
			ssh.Port = Servers.Port("RAW_TEST_PORT");
			ssh.Blocking = true;
			ssh.Timeout = 10;
			Assert.True(System.Threading.Tasks.Task.Run(() => ssh.Connect(Servers.Host)).Wait(15000), "blocking Connect did not return");
			ssh.Send("blocking echo\n");
			Assert.Equal("blocking ", ssh.WaitFor("echo"));
			ssh.Disconnect();
		}

		[Fact]
		public void Ssh1AgainstAnSsh2OnlyServerFailsWithAVersionMismatch()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Protocol = Client.SSH.SupportedProtocols.SSH1;
			ssh.Port = Servers.Port("SSH_TEST_PORT");
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.IsType<ProtocolException>(session.Error);
				Assert.Contains("Version mismatch, server version is SSH2", session.Error.Message);
				Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
			}
		}
	}
}
