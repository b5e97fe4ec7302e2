/*
 * A SHA-1 hash provider that also sets wg and D from HashProvider.we and HashProvider.B through
 * ModularNumber.A, and then calls a(). CreateHash returns a new SHA-1 instance on each call.
 */
using System.Security.Cryptography;
using App.Data;

namespace Ciphers;

internal class Sha1KeyedProvider : HashProvider
{
	internal Sha1KeyedProvider()
	{
		wi = new SHA1CryptoServiceProvider();
		wg = ModularNumber.A(ref HashProvider.we);
		D = ModularNumber.A(ref HashProvider.B);
		this.a();
	}

	public override HashAlgorithm CreateHash()
	{
		return new SHA1CryptoServiceProvider();
	}
}
