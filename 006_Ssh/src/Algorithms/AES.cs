using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
	/// <summary>
	/// SHA-1 hash provider.
	/// </summary>
	internal class Sha1HashProvider:HashProviderBase
	{
		internal Sha1HashProvider():base()
		{
			vu=new SHA1CryptoServiceProvider();
			vv=true;
		}
		public override System.Security.Cryptography.HashAlgorithm CreateHasher()
		{
			return (System.Security.Cryptography.HashAlgorithm) (new System.Security.Cryptography.SHA1CryptoServiceProvider());
		}
	}
	/// <summary>
	/// SHA-256 hash provider.
	/// </summary>
	internal class Sha256HashProvider:HashProviderBase
	{
		internal Sha256HashProvider():base()
		{
			vu=new SHA256Managed();
			vv=true;
		}
		public override System.Security.Cryptography.HashAlgorithm CreateHasher()
		{
			return (System.Security.Cryptography.HashAlgorithm) (new System.Security.Cryptography.SHA256Managed());
		}
	}
}
