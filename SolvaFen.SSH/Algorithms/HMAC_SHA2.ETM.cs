using System.Security.Cryptography;
using Core;
namespace Algorithms
{
	internal class HmacSha256EtmMac:MacAlgorithm//HMAC_SHA2_256ETM  
	{
		internal HmacSha256EtmMac()
		{
            base.Index = 0x20;
            base.Counter = 0x20;
            base.MacName = "hmac-sha2-256-etm@openssh.com";
            base.hmac = new System.Security.Cryptography.HMACSHA256();
            base.IsStarted = true;
		}
	}

    internal class HmacSha512EtmMac : MacAlgorithm // HMAC_SHA2_512ETM 
    {
        internal HmacSha512EtmMac()
        {
            base.Index = 0x40;
            base.Counter = 0x40;
            base.MacName = "hmac-sha2-512-etm@openssh.com";
            base.hmac = new System.Security.Cryptography.HMACSHA512();
            base.IsStarted = true;
        } 
	}
}
