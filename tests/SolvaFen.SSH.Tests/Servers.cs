using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SolvaFen.Client;

namespace SolvaFen.SSH.Tests
{
	/// <summary>
	/// The servers that tests/run.sh starts on 127.0.0.1, and a session that records what its events bring.
	/// </summary>
	static class Servers
	{
		public static string Host { get { return Env("SSH_TEST_HOST"); } }
		public static string User { get { return Env("SSH_TEST_USER"); } }
		public static string Password { get { return Env("SSH_TEST_PASSWORD"); } }
		public static int Port(string name) { return int.Parse(Env(name)); }

		public static string Env(string name)
		{
			string value = Environment.GetEnvironmentVariable(name);
			if (string.IsNullOrEmpty(value))
				throw new InvalidOperationException(name + " is not set: run the tests through tests/run.sh");
			return value;
		}

		/// <summary>An SSH component as a program makes it, begun behind the licence check.</summary>
		public static Client.SSH Licensed()
		{
			Client.SSH ssh = new Client.SSH();
			ssh.Engine.licenseValid = true;
			return ssh;
		}

		public static Client.SSH Ssh2(Client.SSH ssh = null)
		{
			ssh = ssh ?? Licensed();
			ssh.Protocol = Client.SSH.SupportedProtocols.SSH2;
			ssh.Port = Port("SSH_TEST_PORT");
			ssh.Login = User;
			ssh.Password = Password;
			ssh.Timeout = 20;
			return ssh;
		}
	}

	/// <summary>Follows a non-blocking session through its events, as the program does.</summary>
	class Session : IDisposable
	{
		public readonly Client.SSH Ssh;
		public readonly ManualResetEvent Connected = new ManualResetEvent(false);
		public readonly ManualResetEvent Disconnected = new ManualResetEvent(false);
		public Exception Error;
		public readonly List<Client.SSH.States> States = new List<Client.SSH.States>();
		readonly StringBuilder text = new StringBuilder();

		public Session(Client.SSH ssh)
		{
			Ssh = ssh;
			ssh.Blocking = false;
			ssh.ConnectedEvent += (s, a) => { Error = a.Error; Connected.Set(); };
			ssh.DisconnectedEvent += (s, a) => Disconnected.Set();
			ssh.StateChangedEvent += (s, a) => { lock (States) States.Add(a.NewState); };
			ssh.DataReceivedEvent += (s, a) => { byte[] data = ssh.ReceiveData(); lock (text) text.Append(Encoding.UTF8.GetString(data)); };
		}

		public string Text { get { lock (text) return text.ToString(); } }

		public void Connect(string host)
		{
			Ssh.Connect(host);
			if (!Connected.WaitOne(30000))
				throw new TimeoutException("no ConnectedEvent");
		}

		/// <summary>Waits until the received text holds what is looked for; returns the text.</summary>
		public string WaitForText(string wanted, int seconds = 20)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!Text.Contains(wanted))
			{
				if (DateTime.Now > end)
					throw new TimeoutException("did not receive '" + wanted + "', got: " + Text);
				Thread.Sleep(50);
			}
			return Text;
		}

		public void Dispose()
		{
			try { if (Ssh.State != Client.SSH.States.Disconnected) Ssh.Disconnect(); } catch { }
		}
	}
}
