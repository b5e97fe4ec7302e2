/*
 * A SHA-256 provider with wi set to a SHA-256 instance and wj set true. CreateHash gives a new
 * instance on each call.
 */
using System.Security.Cryptography;
using App.Data;

namespace Ciphers;

internal class Sha256Provider : HashProvider
{
	internal Sha256Provider()
	{
		wi = new SHA256CryptoServiceProvider();
		wj = true;
	}

	public override HashAlgorithm CreateHash()
	{
		return new SHA256CryptoServiceProvider();
	}
}
