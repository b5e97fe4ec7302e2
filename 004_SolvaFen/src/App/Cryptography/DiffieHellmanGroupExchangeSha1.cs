using System.Security.Cryptography;
using Ssh.Core;

namespace App.Cryptography
{
	/// <summary>
	/// DiffieHellmanGroupExchangeSha1 は Diffie Hellman Group Exchange (SHA-1) をサポートしています。
	/// </summary>
	internal class DiffieHellmanGroupExchangeSha1 : KeyExchange
	{
		/// <summary>
		/// インスタンスを初期化する。
		/// </summary>
		internal DiffieHellmanGroupExchangeSha1()
		{
			name = "diffie-hellman-group-exchange-sha1";	// アルゴリズム名
			hash = new SHA1CryptoServiceProvider();			// SHA-1 アルゴリズムを利用
			// Unlike the fixed-group classes, p and g are not assigned and init() is not called
			// here.
			fixed_p_and_g	 = true;
		}

		/// <summary>
		/// A new SHA-1 object on every call.
		/// </summary>
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
}
