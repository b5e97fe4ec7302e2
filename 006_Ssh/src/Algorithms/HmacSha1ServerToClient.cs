using System.Security.Cryptography;
using Ssh.Core;

namespace Ssh.Algorithms
{
	internal class HmacSha1ServerToClient : HashProviderBase
	{
		internal HmacSha1ServerToClient()
		{
			vu = new SHA1CryptoServiceProvider();
			vs = BigNumber.A(ref vq);
			D = BigNumber.A(ref B);
			this.a();
		}
		
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
}
