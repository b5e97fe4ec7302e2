/*
 * HMAC-SHA-256 and HMAC-SHA-512 MAC settings: Index and Counter take the output size in bytes
 * (0x20 = 32, 0x40 = 64), and hmac gets the matching .NET keyed hash.
 */
using System.Security.Cryptography;
using Core;
namespace Algorithms
{
	internal class HmacSha256Mac : MacAlgorithm // HMAC_SHA2_256
	{
		internal HmacSha256Mac()
		{
            base.Index = 0x20;
            base.Counter = 0x20;
            MacName = "hmac-sha2-256";
            hmac = new System.Security.Cryptography.HMACSHA256();
		}
	}
    internal class HmacSha512Mac : MacAlgorithm // HMAC_SHA2_512
    {
        internal HmacSha512Mac()
        {
            base.Index = 0x40;
            base.Counter = 0x40;
            MacName = "hmac-sha2-512";
            hmac = new System.Security.Cryptography.HMACSHA512();
        }
	}
}
