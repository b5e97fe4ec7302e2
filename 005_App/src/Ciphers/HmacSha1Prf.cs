/*
 * Uses HMAC-SHA1 with a and xr set to 20. The ComputeTag overloads return an unkeyed SHA-1 digest
 * of data, and both share one hasher instance.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class HmacSha1Prf : MacAlgorithm
{
	private HashAlgorithm hasher = new SHA1CryptoServiceProvider();

	internal HmacSha1Prf()
	{
		a = (xr = 20);
		xq = StringTable.CachedText253();
		xs = new HMACSHA1();
	}

	internal virtual byte[] ComputeTag(ref byte[] data)
	{
		return hasher.ComputeHash(data);
	}

	internal virtual byte[] ComputeTag(byte[] data)
	{
		return hasher.ComputeHash(data);
	}
}
