/*
 * HMAC-MD5 settings: Counter and Index take 0x10, the 16-byte MD5 output size.
 */
using System.Security.Cryptography;
using Core;
namespace Algorithms
{
    internal class HmacMd5Mac : MacAlgorithm //HMAC_MD5
    {
        internal HmacMd5Mac()
        {
            base.Counter = 0x10;
            Index = 0x10;
            MacName = "hmac-md5";
            hmac = new HMACMD5();
        }
    }
}
