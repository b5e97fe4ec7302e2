/*
 * Uses HMAC-SHA256 with a and xr set to 32 and xt set true. It differs from HmacSha256Prf only in
 * xt and the table string.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class HmacSha256ExtendedPrf : MacAlgorithm
{
	internal HmacSha256ExtendedPrf()
	{
		xr = 32;
		a = 32;
		xq = StringTable.CachedText249();
		xs = new HMACSHA256();
		xt = true;
	}
}
