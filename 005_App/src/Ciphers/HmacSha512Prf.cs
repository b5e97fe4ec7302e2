/*
 * Uses HMAC-SHA512 with a and xr set to 64, its digest size in bytes, and leaves xt unset.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class HmacSha512Prf : MacAlgorithm
{
	internal HmacSha512Prf()
	{
		xr = 64;
		a = 64;
		xq = StringTable.CachedText252();
		xs = new HMACSHA512();
	}
}
