using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
    internal class HmacMd5Mac : MacAlgorithm //HMAC_MD5
    {
        internal HmacMd5Mac()
        {
            base.DigestSize = 0x10;
            MacLength = 0x10;
            AlgorithmName = "hmac-md5";
            Hmac = new HMACMD5();
        }
    }
}
