using System;
using System.Linq;
using System.Reflection;
using System.Text;
using SolvaFen.Client;
using Xunit;

namespace SolvaFen.SSH.Tests
{
	public class AlgorithmTests
	{
		/// <summary>
		/// Each algorithm in the engine's lists that OpenSSH 9.2 has, offered alone, is negotiated and
		/// moves data both ways.
		/// </summary>
		[Theory]
		[InlineData("kex", "diffie-hellman-group14-sha256")]
		[InlineData("kex", "diffie-hellman-group-exchange-sha256")]
		[InlineData("kex", "diffie-hellman-group-exchange-sha1")]
		[InlineData("kex", "diffie-hellman-group1-sha1")]
		[InlineData("kex", "diffie-hellman-group14-sha1")]
		[InlineData("kex", "diffie-hellman-group18-sha512")]
		[InlineData("hostkey", "rsa-sha2-512")]
		[InlineData("hostkey", "rsa-sha2-256")]
		[InlineData("hostkey", "ssh-ed25519")]
		[InlineData("hostkey", "ecdsa-sha2-nistp256")]
		[InlineData("hostkey", "ecdsa-sha2-nistp384")]
		[InlineData("hostkey", "ssh-rsa")]
		[InlineData("hostkey", "ssh-dss")]
		[InlineData("cipher", "aes128-ctr")]
		[InlineData("cipher", "aes192-ctr")]
		[InlineData("cipher", "aes256-ctr")]
		[InlineData("cipher", "aes128-cbc")]
		[InlineData("cipher", "aes192-cbc")]
		[InlineData("cipher", "aes256-cbc")]
		[InlineData("cipher", "aes128-gcm@openssh.com")]
		[InlineData("cipher", "aes256-gcm@openssh.com")]
		[InlineData("cipher", "chacha20-poly1305@openssh.com")]
		[InlineData("cipher", "3des-cbc")]
		[InlineData("mac", "hmac-sha2-256-etm@openssh.com")]
		[InlineData("mac", "hmac-sha2-256")]
		[InlineData("mac", "hmac-sha2-512-etm@openssh.com")]
		[InlineData("mac", "hmac-sha1-etm@openssh.com")]
		[InlineData("mac", "hmac-sha2-512")]
		[InlineData("mac", "hmac-sha1")]
		[InlineData("mac", "hmac-sha1-96")]
		[InlineData("mac", "hmac-md5")]
		public void EachAlgorithmIsNegotiatedAndCarriesData(string kind, string name)
		{
			Client.SSH ssh = Servers.Ssh2();
			switch (kind)
			{
				case "kex": ssh.KeyExchangeList = name; break;
				case "hostkey": ssh.KeySignatureList = name; break;
				case "cipher": ssh.EncryptionList = name; break;
				case "mac": ssh.HMacList = name; break;
			}
			string negotiated = null;
			ssh.CryptoInformationEvent += (s, a) => negotiated = string.Join(" ", a.Kex, a.Keys, a.CScipher, a.SCcipher, a.CSmac, a.SCmac);
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				Assert.Contains(" " + name + " ", " " + negotiated + " ");
				ssh.Send("echo " + kind + "-$((2*21))-ok\n");
				session.WaitForText(kind + "-42-ok");
			}
		}

		// -1 is zlib's own name for its default level, which is 6.
		[Theory]
		[InlineData(6)]
		[InlineData(-1)]
		public void CompressedSessionCarriesDataBothWays(int level)
		{
			Client.SSH ssh = Servers.Ssh2();
			ssh.Compression = level;
			ssh.Subsystem = "echotest";
			ssh.AllocatePty = false;
			using (Session session = new Session(ssh))
			{
				session.Connect(Servers.Host);
				Assert.Null(session.Error);
				string line = string.Concat(Enumerable.Repeat("compressible text ", 20)) + "\n";
				string all = string.Concat(Enumerable.Repeat(line, 100));
				ssh.Send(all);
				session.WaitForText(all);

				// zlib@openssh.com starts after login: both directions are compressed now.
				object transport = typeof(Core.SshSession).GetField("transport", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ssh.Engine);
				Assert.True(((Core.TransportBase) transport).CompressOutbound);
				Assert.True(((Core.TransportBase) transport).CompressInbound);
			}
		}

		static byte[] Hex(string hex)
		{
			return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
		}

		[Fact]
		public void BlowfishCbcWhichOpenSshNoLongerHasMatchesItsPublishedVector()
		{
			// Eric Young's CBC test vector for Blowfish.
			Blowfish.BlowfishCipher cipher = new Blowfish.BlowfishCipher();
			byte[] key = Hex("0123456789ABCDEFF0E1D2C3B4A59687"), iv = Hex("FEDCBA9876543210");
			byte[] plain = Encoding.ASCII.GetBytes("7654321 Now is the time for \0\0\0\0");
			byte[] encrypted = new byte[32], decrypted = new byte[32];
			cipher.SetKey(ref key);
			cipher.SetIv(ref iv);
			cipher.Encrypt(0, ref plain, ref encrypted);
			Assert.Equal(Hex("6B77B4D63006DEE605B156E27403979358DEB9E7154616D959F1652BD5FF92CC"), encrypted);
			cipher.Decrypt(0, ref encrypted, ref decrypted);
			Assert.Equal(plain, decrypted);
		}
	}
}
