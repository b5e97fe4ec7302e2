using System.Security.Cryptography;
using Core;
namespace Algorithms
{
	/// <summary>
	/// diffie-hellman-group-exchange-sha1 key exchange.
	/// </summary>
	internal class DiffieHellmanGroupExchangeSha1:KeyExchange
	{
		internal DiffieHellmanGroupExchangeSha1():base()
		{
			Name="diffie-hellman-group-exchange-sha1";
			Hash=new SHA1CryptoServiceProvider();
			IsGroupExchange=true;
		}
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
	/// <summary>
	/// diffie-hellman-group-exchange-sha256 key exchange.
	/// </summary>
	internal class DiffieHellmanGroupExchangeSha256:KeyExchange
	{
		internal DiffieHellmanGroupExchangeSha256():base()
		{
			Name="diffie-hellman-group-exchange-sha256";
			Hash=new SHA256Managed();
			IsGroupExchange=true;
		}
		public override HashAlgorithm CreateHash()
		{
			return new SHA256Managed();
		}
	}
}
