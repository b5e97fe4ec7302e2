using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
	internal class HmacSha256EtmMac:MacAlgorithm//HMAC_SHA2_256ETM  
	{
		internal HmacSha256EtmMac()
		{
            base.MacLength = 0x20;
            base.DigestSize = 0x20;
            base.AlgorithmName = "hmac-sha2-256-etm@openssh.com";
            base.Hmac = new System.Security.Cryptography.HMACSHA256();
            base.EncryptThenMac = true;
		}
	}

    internal class HmacSha512EtmMac : MacAlgorithm // HMAC_SHA2_512ETM 
    {
        internal HmacSha512EtmMac()
        {
            base.MacLength = 0x40;
            base.DigestSize = 0x40;
            base.AlgorithmName = "hmac-sha2-512-etm@openssh.com";
            base.Hmac = new System.Security.Cryptography.HMACSHA512();
            base.EncryptThenMac = true;
        } 
	}
}
