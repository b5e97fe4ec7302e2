using System.Security.Cryptography;
using Ssh.Core;

namespace App.Cryptography
{
	/// <summary>
	/// DiffieHellmanGroup1Exchange は Diffie Hellman Key Agreement にもとづく RFC4253 で規定されている鍵交換アルゴリズムです。
	/// </summary>
	internal class DiffieHellmanGroup1Exchange : KeyExchange
	{
		/// <summary>
		/// インスタンスを初期化する。
		/// </summary>
		internal DiffieHellmanGroup1Exchange() 
		{
			name	= "diffie-hellman-group1-sha1";					// アルゴリズム名
			// This instance's own SHA-1 object, kept separate from the ones CreateHash returns.
			hash	= new SHA1CryptoServiceProvider();				// SHA-1 アルゴリズムを利用
			p		= CryptoHelper.string2bytes( ref PRIME_P_DH_ALG_GROUP1 );	// P を生成
			g		= CryptoHelper.string2bytes( ref GEN_G_DH_ALG_GROUP1 );	// G を生成
			// Call init() last: it runs only after p and g are assigned here.
			init();
		}

		/// <summary>
		/// A new SHA-1 object on every call, so callers never share hash state.
		/// </summary>
		public override HashAlgorithm CreateHash()
		{
			return new SHA1CryptoServiceProvider();
		}
	}
}
