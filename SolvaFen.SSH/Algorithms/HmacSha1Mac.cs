/*
 * HMAC-SHA1 settings, with Counter and Index at 0x14 (the 20-byte SHA-1 output size), plus an
 * unkeyed SHA-1 helper.
 */
using System.Security.Cryptography;
using Core;
namespace Algorithms
{
    internal class HmacSha1Mac : MacAlgorithm //HMAC_SHA1
    {
        private System.Security.Cryptography.HashAlgorithm sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
        internal HmacSha1Mac()
        {
            base.Counter = 0x14;
            Index = 0x14;
            MacName = "hmac-sha1";
            hmac = new System.Security.Cryptography.HMACSHA1();
        }
        /// <summary>
        /// Returns the plain SHA-1 digest of all of data, not an HMAC; both overloads share one
        /// hasher instance.
        /// </summary>
        internal virtual byte[] ComputeHash(ref byte[] data)//HashBytes
        {
            return sha1.ComputeHash(data);
        }
        internal virtual byte[] ComputeHash(byte[] data)//HashBytes
        {
            return sha1.ComputeHash(data);
        }
    }
}
