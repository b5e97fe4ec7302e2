using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
	internal class HmacSha256Mac : MacAlgorithm // HMAC_SHA2_256
	{
		internal HmacSha256Mac()
		{
            base.MacLength = 0x20;
            base.DigestSize = 0x20;
            AlgorithmName = "hmac-sha2-256";
            Hmac = new System.Security.Cryptography.HMACSHA256();
		}
	}
    internal class HmacSha512Mac : MacAlgorithm // HMAC_SHA2_512
    {
        internal HmacSha512Mac()
        {
            base.MacLength = 0x40;
            base.DigestSize = 0x40;
            AlgorithmName = "hmac-sha2-512";
            Hmac = new System.Security.Cryptography.HMACSHA512();
        }
	}
}
