using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
    internal class HmacSha1Mac : MacAlgorithm //HMAC_SHA1
    {
        private System.Security.Cryptography.HashAlgorithm sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
        internal HmacSha1Mac()
        {
            base.DigestSize = 0x14;
            MacLength = 0x14;
            AlgorithmName = "hmac-sha1";
            Hmac = new System.Security.Cryptography.HMACSHA1();
        }
        internal virtual byte[] SetKey(ref byte[] data)//HashBytes
        {
            return sha1.ComputeHash(data);
        }
        internal virtual byte[] ComputeHash(byte[] data)//HashBytes
        {
            return sha1.ComputeHash(data);
        }
    }
}
