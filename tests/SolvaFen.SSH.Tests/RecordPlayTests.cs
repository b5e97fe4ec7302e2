using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SolvaFen.Client;
using Xunit;

namespace SolvaFen.SSH.Tests
{
	public class RecordPlayTests
	{
		[Fact]
		public void RecordedTelnetSessionPlaysBackWithoutAServer()
		{
			string dump = Path.GetTempFileName();
			const string command = "echo answer-$((6*7))\r";
			try
			{
				Client.SSH ssh = TelnetRloginRawTests.Telnet(Servers.User, Servers.Password);
				ssh.Record(dump);
				using (Session session = new Session(ssh))
				{
					session.Connect(Servers.Host);
					Assert.Null(session.Error);
					session.WaitForText("$ "); // the shell's prompt: a user types after it
					ssh.Send(command);
					session.WaitForText("answer-42");
				}
				ssh.Record("");
				Assert.Contains("answer-42", File.ReadAllText(dump));

				// The same session again from the dump: nothing listens on the port.
				Client.SSH replay = TelnetRloginRawTests.Telnet(Servers.User, Servers.Password);
				replay.Port = 1;
				replay.Play(dump);
				using (Session session = new Session(replay))
				{
					session.Connect(Servers.Host);
					Assert.Null(session.Error);
					Assert.Equal(Client.SSH.States.Connected, replay.State);
					session.WaitForText("$ ");
					replay.Send(command);
					session.WaitForText("answer-42");
				}
			}
			finally
			{
				File.Delete(dump);
			}
		}

		[Fact]
		public void RecordedRawSessionPlaysBackTheSameBytes()
		{
			string dump = Path.GetTempFileName();
			byte[] sent = Enumerable.Range(0, 256).Select(i => (byte)(255 - i)).ToArray();
			try
			{
				Client.SSH ssh = Servers.Licensed();
				ssh.Record(dump);
				Assert.Equal(sent, TelnetRloginRawTests.RawEcho(ssh, sent));
				ssh.Record("");

				Client.SSH replay = Servers.Licensed();
				replay.Play(dump);
				Assert.Equal(sent, TelnetRloginRawTests.RawEcho(replay, sent, 1));
			}
			finally
			{
				File.Delete(dump);
			}
		}

		[Fact]
		public void DisconnectStopsThePlayback()
		{
			string dump = Path.GetTempFileName();
			try
			{
				Client.SSH ssh = Servers.Licensed();
				ssh.Record(dump);
				TelnetRloginRawTests.RawEcho(ssh, Encoding.ASCII.GetBytes("played"));
				ssh.Record("");

				Client.SSH replay = Servers.Licensed();
				replay.Play(dump);
				TelnetRloginRawTests.RawEcho(replay, Encoding.ASCII.GetBytes("played"), 1); // ends in Disconnect()
				var socket = (Blowfish.ReplayProxySocket)typeof(Core.SshSession)
					.GetField("socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(replay.Engine);
				Assert.False(socket.Replaying, "the replay poller still runs after Disconnect");
			}
			finally
			{
				File.Delete(dump);
			}
		}

		[Fact]
		public void DebugFileReceivesTheEnginesLogLines()
		{
			string log = Path.GetTempFileName();
			try
			{
				Client.SSH ssh = Servers.Licensed();
				ssh.DebugFile = log;
				TelnetRloginRawTests.RawEcho(ssh, Encoding.ASCII.GetBytes("logged-data"));
				string text = File.ReadAllText(log);
				Assert.Contains("Connect::start", text);
				Assert.Contains("SEND: logged-data", text);
				Assert.Contains("RECV: logged-data", text);
			}
			finally
			{
				File.Delete(log);
			}
		}
	}
}
