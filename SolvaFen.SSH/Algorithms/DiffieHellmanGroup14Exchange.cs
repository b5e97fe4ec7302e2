/*
 * Configures the shared KeyExchange base for diffie-hellman-group14-sha1 with SHA-1, Group14Prime
 * and a hex-parsed generator, assigned before Initialize runs; CreateHash returns a new SHA-1
 * object on each call.
 */
using System.Security.Cryptography;
using Core;

namespace Algorithms
{
	internal class DiffieHellmanGroup14Exchange : KeyExchange
	{
		internal DiffieHellmanGroup14Exchange()
		{
			Name = "diffie-hellman-group14-sha1";
			Hash = new SHA1CryptoServiceProvider();
			Prime = BigInteger.FromHex(ref Group14Prime);
			Generator = BigInteger.FromHex(ref GeneratorHex);
			this.Initialize();
		}
		
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
}
