using System.Security.Cryptography;
using Ssh.Core;

namespace App.Cryptography
{
	/// <summary>
	/// DiffieHellmanGroupExchangeSha256 は Diffie Hellman Group Exchange (SHA-256) をサポートしています。
	/// </summary>
	internal class DiffieHellmanGroupExchangeSha256 : KeyExchange
	{
		/// <summary>
		/// インスタンスを初期化する。
		/// </summary>
		internal DiffieHellmanGroupExchangeSha256()
		{
			name = "diffie-hellman-group-exchange-sha256";	// アルゴリズム名
			hash = new SHA256Managed();						// SHA-256 アルゴリズムを利用
			// Unlike the fixed-group classes, p and g are not assigned and init() is not called
			// here.
			fixed_p_and_g	 = true;
		}

		/// <summary>
		/// A new SHA-256 object on every call.
		/// </summary>
		public override HashAlgorithm CreateHash()
		{
			return new SHA256Managed();
		}
	}
}
