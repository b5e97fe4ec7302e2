using System;
using System.Text;
using SolvaFen.Client;
using SolvaFen.Exceptions.SSH;
using Xunit;

namespace SolvaFen.SSH.Tests
{
	public class Ssh2SessionTests
	{
		[Fact]
		public void PasswordSessionConnectsCarriesDataAndDisconnects()
		{
			string crypto = null;
			using (Session session = new Session(Servers.Ssh2()))
			{
				session.Ssh.CryptoInformationEvent += (s, a) => { crypto = a.Kex + " " + a.CScipher + " " + a.CSmac; a.Accept = true; };
				session.Connect(Servers.Host);

				Assert.Null(session.Error);
				Assert.Equal(Client.SSH.States.Connected, session.Ssh.State);
				Assert.Contains(Client.SSH.States.Connected, session.States);
				Assert.NotNull(crypto);

				session.Ssh.Send(Encoding.ASCII.GetBytes("echo answer-$((6*7))\n"));
				session.WaitForText("answer-42");

				session.Ssh.Disconnect();
				Assert.True(session.Disconnected.WaitOne(10000), "no DisconnectedEvent");
				Assert.Equal(Client.SSH.States.Disconnected, session.Ssh.State);
			}
		}

		[Fact]
		public void BlockingExecuteAndWaitForReturnTheCommandsOutput()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Blocking = true;
			ssh.Connect(Servers.Host);
			try
			{
				// The echoed command must not hold the prompt itself.
				ssh.Send("PS1='ready''> '\n");
				ssh.WaitFor("ready> ");
				string output = ssh.Execute("echo $((20+22))-done\n", "ready> ");
				Assert.Contains("42-done", output);

				ssh.Prompt = "ready> ";
				Assert.Contains("sum=5", ssh.Execute("echo sum=$((2+3))\n"));

				int matched = -1;
				ssh.Send("echo second-line\n");
				ssh.MultiWaitFor(new[] { "first-line", "second-line" }, ref matched);
				Assert.Equal(1, matched);
			}
			finally
			{
				ssh.Disconnect();
			}
		}

		[Fact]
		public void WrongPasswordEndsInAnAuthorisationError()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Password = "not-the-password";
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.IsType<AuthorizationException>(session.Error);
				Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
			}
		}

		[Fact]
		public void WithoutAValidLicenceConnectIsRefused()
		{
			Client.SSH ssh = Servers.Ssh2(new Client.SSH());
			Assert.Throws<LicenseInvalidException>(() => ssh.Connect(Servers.Host));

			// The program's placeholder key is no key.
			ssh.LicenseKey = "XXXX-XXXX-XXXX-XXXX";
			Assert.Throws<LicenseInvalidException>(() => ssh.Connect(Servers.Host));
			Assert.Throws<LicenseInvalidException>(() => ssh.Connect());
			Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
		}
	}
}
