/*
 * Uses HMAC-MD5 and sets a and xr both to 16, the length of its output in bytes.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class HmacMd5Prf : MacAlgorithm
{
	internal HmacMd5Prf()
	{
		a = (xr = 16);
		xq = StringTable.CachedText254();
		xs = new HMACMD5();
	}
}
