using System.Security.Cryptography;
using Core;
namespace Algorithms
{
	/// <summary>
	/// SHA-1 hash provider.
	/// </summary>
	internal class Sha1HashProvider:h
	{
		internal Sha1HashProvider():base()
		{
			Name="diffie-hellman-group-exchange-sha1";
			Hash=new SHA1CryptoServiceProvider();
			IsGroupExchange=true;
		}
		public override System.Security.Cryptography.HashAlgorithm CreateHash()
		{
			return (System.Security.Cryptography.HashAlgorithm) (new System.Security.Cryptography.SHA1CryptoServiceProvider());
		}
	}
	/// <summary>
	/// SHA-256 hash provider.
	/// </summary>
	internal class Sha256HashProvider:h
	{
		internal Sha256HashProvider():base()
		{
			Name="diffie-hellman-group-exchange-sha256";
			Hash=new SHA256Managed();
			IsGroupExchange=true;
		}
		public override System.Security.Cryptography.HashAlgorithm CreateHash()
		{
			return (System.Security.Cryptography.HashAlgorithm) (new System.Security.Cryptography.SHA256Managed());
		}
	}
}
