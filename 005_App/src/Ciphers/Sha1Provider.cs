/*
 * A SHA-1 provider with wi set to a SHA-1 instance and wj set true. CreateHash gives a new
 * instance per call.
 */
using System.Security.Cryptography;
using App.Data;

namespace Ciphers;

internal class Sha1Provider : HashProvider
{
	internal Sha1Provider()
	{
		wi = new SHA1CryptoServiceProvider();
		wj = true;
	}

	public override HashAlgorithm CreateHash()
	{
		return new SHA1CryptoServiceProvider();
	}
}
