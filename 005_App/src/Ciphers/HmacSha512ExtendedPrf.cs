/*
 * Uses HMAC-SHA512 with a and xr set to 64 and xt set true. It differs from HmacSha512Prf only in
 * xt and the table string.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class HmacSha512ExtendedPrf : MacAlgorithm
{
	internal HmacSha512ExtendedPrf()
	{
		xr = 64;
		a = 64;
		xq = StringTable.CachedText251();
		xs = new HMACSHA512();
		xt = true;
	}
}
