/*
 * Uses HMAC-SHA256 with a and xr set to 32, its digest size in bytes, and leaves xt unset.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class HmacSha256Prf : MacAlgorithm
{
	internal HmacSha256Prf()
	{
		xr = 32;
		a = 32;
		xq = StringTable.CachedText250();
		xs = new HMACSHA256();
	}
}
