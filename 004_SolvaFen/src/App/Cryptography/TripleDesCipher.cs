/*
 * Wraps one triple-DES engine behind the block cipher base class: the constructor records the
 * algorithm name and sizes, and key, IV, encryption and decryption calls are each forwarded to
 * that single engine instance.
 */
using Ssh.Core;

namespace App.Cryptography
{
	/// <summary>
	/// TripleDesCipher は トリプル DES を使って暗号化を行う暗号アルゴリズムです。
	/// </summary>
	internal class TripleDesCipher : BlockCipherAlgorithm
	{
		private TripleDesEngine des3 = new TripleDesEngine();

		/// <summary>
		/// インスタンスを初期化する。 
		/// </summary>
		internal TripleDesCipher()
		{
			name = "DES3";	// アルゴリズム名
			ivlen = 24;
			blocksize = 8;	// ブロックサイズは 64bit
		}

		internal override void SetKey( ref byte[] value )
		{
			des3.InitializeKeys( ref value );
		}

		internal override void SetIv( ref byte[] value )
		{
			des3.SetInitVector( ref value );
		}

		internal override void Encrypt( ref byte[] plain, ref byte[] cipher )
		{
			// Unlike decryption, the buffers are passed to the engine by value rather than by ref.
			des3.EncryptChained( plain, cipher );
		}

		internal override void Decrypt( ref byte[] cipher, ref byte[] plain )
		{
			des3.DecryptChained( ref cipher, ref plain );
		}
	}
}
