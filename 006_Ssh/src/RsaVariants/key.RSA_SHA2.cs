/*
 * Two RSA variants. After the base constructor sets the SHA-1 settings, each overwrites Name,
 * DigestPrefix, DigestLength and Hasher for SHA-256 (32-byte digest) or SHA-512 (64-byte digest).
 * Key reading and writing stay as in RsaKey.
 */
using System.Security.Cryptography;
using Ssh.Algorithms;
namespace Ssh.RsaVariants
{
	/// <summary>
	/// A signiture key.
	/// </summary>
	class RsaSha256Key : RsaKey //RSA_SHA2_256
	{
		public RsaSha256Key()
			: base()
	    {
			Name = "rsa-sha2-256";
			byte[] x = { 0x00, 0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20 };
			DigestPrefix = x;
			DigestPrefixLength = DigestPrefix.Length;
			DigestLength = 0x20;
			this.Hasher = new SHA256CryptoServiceProvider();
		}
	}
	/// <summary>
	/// A signiture key.
	/// </summary>
	class RsaSha512Key : RsaKey //RSA_SHA2_512
	{
		public RsaSha512Key()
			: base()
		{
			Name = "rsa-sha2-512";
			byte[] x = { 0x00, 0x30, 0x51, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03, 0x05, 0x00, 0x04, 0x40 };
			DigestPrefix = x;
			DigestPrefixLength = DigestPrefix.Length;
			DigestLength = 0x40;
			this.Hasher = new SHA512CryptoServiceProvider();
		}
	}
}
