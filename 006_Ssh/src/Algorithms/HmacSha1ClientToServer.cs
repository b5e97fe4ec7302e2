using System.Security.Cryptography;
using Ssh.Core;

namespace Ssh.Algorithms
{
	internal class HmacSha1ClientToServer : HashProviderBase
	{
		internal HmacSha1ClientToServer()
		{
			vu = new SHA1CryptoServiceProvider();
			vs = BigNumber.A(ref vp);
			D = BigNumber.A(ref B);
			this.a();
		}
		
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
}
