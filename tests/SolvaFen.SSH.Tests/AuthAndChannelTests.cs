using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using SolvaFen.Client;
using SolvaFen.Exceptions.SSH;
using Xunit;
using BcInteger = Org.BouncyCastle.Math.BigInteger;

namespace SolvaFen.SSH.Tests
{
	public class AuthAndChannelTests
	{
		/// <summary>
		/// The component's key bytes: the algorithm name, then the key's numbers as SSH mpints in the
		/// order of the PEM file that ssh-keygen -m PEM writes (RSA: n e d p q dp dq qinv; DSA: p q g y x).
		/// </summary>
		static byte[] KeyBytes(string file)
		{
			AsymmetricCipherKeyPair pair = (AsymmetricCipherKeyPair) new PemReader(File.OpenText(Path.Combine(Servers.Env("SSH_TEST_KEYS"), file))).ReadObject();
			MemoryStream blob = new MemoryStream();
			Action<byte[]> write = bytes => { blob.Write(new[] { (byte) (bytes.Length >> 24), (byte) (bytes.Length >> 16), (byte) (bytes.Length >> 8), (byte) bytes.Length }, 0, 4); blob.Write(bytes, 0, bytes.Length); };
			BcInteger[] numbers;
			RsaPrivateCrtKeyParameters rsa = pair.Private as RsaPrivateCrtKeyParameters;
			if (rsa != null)
			{
				write(Encoding.ASCII.GetBytes("ssh-rsa"));
				numbers = new[] { rsa.Modulus, rsa.PublicExponent, rsa.Exponent, rsa.P, rsa.Q, rsa.DP, rsa.DQ, rsa.QInv };
			}
			else
			{
				DsaPrivateKeyParameters dsa = (DsaPrivateKeyParameters) pair.Private;
				write(Encoding.ASCII.GetBytes("ssh-dss"));
				numbers = new[] { dsa.Parameters.P, dsa.Parameters.Q, dsa.Parameters.G, ((DsaPublicKeyParameters) pair.Public).Y, dsa.X };
			}
			foreach (BcInteger number in numbers)
				write(number.ToByteArray());
			return blob.ToArray();
		}

		[Theory]
		[InlineData("id_rsa", "rsa-sha2-512")]
		[InlineData("id_dsa", "ssh-dss")]
		public void PublicKeyLoginWithAKeyFromSshKeygen(string file, string signedWith)
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Password = "";
			ssh.Authentication = Client.SSH.Authentications.PublicKey;
			ssh.PrivateKey = KeyBytes(file);
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				// OpenSSH 9.2 takes RSA signatures only as rsa-sha2-*, which the server names in EXT_INFO.
				Assert.Equal(signedWith, ssh.Engine.privateKey.Key.AlgorithmName);
				ssh.Send("echo key-$((40+2))\n");
				session.WaitForText("key-42");
			}
		}

		[Fact]
		public void KeyboardInteractiveLoginIsAnsweredThroughLoginChallenge()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Authentication = Client.SSH.Authentications.KeyboardInteractive;
			string prompt = null;
			ssh.LoginChallengeEvent += (s, a) => { prompt = a.Prompt; a.Response = Servers.Password; };
			ssh.Password = "not-what-the-server-gets";
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				Assert.Contains("assword", prompt);
			}
		}

		static Session Exec(Action<Client.SSH> setup)
		{
			Client.SSH ssh = Servers.Ssh2();
			setup(ssh);
			Session session = new Session(ssh);
			session.Connect(Servers.Host);
			Assert.Null(session.Error);
			Assert.True(session.Disconnected.WaitOne(20000), "the channel did not close");
			return session;
		}

		[Fact]
		public void CommandReturnsItsOutputExitStatusAndExitSignal()
		{
			using (Session session = Exec(ssh => ssh.Command = "echo from-exec; exit 3"))
			{
				Assert.Contains("from-exec", session.Text);
				Assert.Equal(3, session.Ssh.ExitStatus);
				Assert.False(session.Ssh.AllocatePty);
			}
			using (Session session = Exec(ssh => ssh.Command = "kill -TERM $$"))
				Assert.StartsWith("TERM ", session.Ssh.ExitSignal);
		}

		[Fact]
		public void SubsystemCarriesDataAndSendEofEndsItsInput()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Subsystem = "echotest";
			ssh.AllocatePty = false;
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				ssh.Send("through the subsystem\n");
				session.WaitForText("through the subsystem");
				ssh.SendEOF();
				Assert.True(session.Disconnected.WaitOne(20000), "cat did not end after EOF");
				Assert.Equal(0, ssh.ExitStatus);
			}
		}

		static string SshKeygenFingerprint(string hash)
		{
			Process keygen = Process.Start(new ProcessStartInfo("ssh-keygen", "-l -E " + hash + " -f " + Path.Combine(Servers.Env("SSH_TEST_HOSTKEYS"), "ssh_host_rsa_key.pub")) { RedirectStandardOutput = true, UseShellExecute = false });
			string line = keygen.StandardOutput.ReadToEnd();
			keygen.WaitForExit();
			return line.Split(' ')[1];
		}

		[Theory]
		[InlineData(Client.SSH.SupportedMACs.MD5)]
		[InlineData(Client.SSH.SupportedMACs.SHA1)]
		public void FingerPrintIsTheHostKeysAndRejectingItRefusesTheConnection(Client.SSH.SupportedMACs type)
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.FingerPrintType = type;
			byte[] fingerprint = null;
			ssh.FingerPrintEvent += (s, a) => { fingerprint = a.FingerPrint; a.Accept = false; };
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.NotNull(session.Error);
				Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
			}
			string expected = type == Client.SSH.SupportedMACs.MD5
				? "MD5:" + string.Join(":", fingerprint.Select(b => b.ToString("x2")))
				: "SHA1:" + Convert.ToBase64String(fingerprint).TrimEnd('=');
			Assert.Equal(SshKeygenFingerprint(type.ToString().ToLowerInvariant()), expected);
		}

		[Fact]
		public void RejectingTheCryptoInformationRefusesTheConnection()
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.CryptoInformationEvent += (s, a) => a.Accept = false;
			using (Session session = new Session(ssh))
			{
				// The engine closes the session itself: no ConnectedEvent, only the disconnect.
				ssh.Connect(Servers.Host);
				Assert.True(session.Disconnected.WaitOne(20000), "no DisconnectedEvent");
				Assert.False(session.Connected.WaitOne(0));
				Assert.Equal(Client.SSH.States.Disconnected, ssh.State);
			}
		}
	}
}
