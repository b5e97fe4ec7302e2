/*
 * Configures the shared KeyExchange base for diffie-hellman-group1-sha1 with SHA-1, Group2Prime
 * and a hex-parsed generator, assigned before Initialize runs; CreateHash returns a new SHA-1
 * object on each call.
 */
using System.Security.Cryptography;
using Core;

namespace Algorithms
{
	internal class DiffieHellmanGroup1Exchange : KeyExchange
	{
		internal DiffieHellmanGroup1Exchange()
		{
			Name = "diffie-hellman-group1-sha1";
			Hash = new SHA1CryptoServiceProvider();
			Prime = BigInteger.FromHex(ref Group2Prime);
			Generator = BigInteger.FromHex(ref GeneratorHex);
			this.Initialize();
		}
		
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
}
