using System;
using Ssh.Core;

namespace App.Cryptography
{
	/// <summary>
	/// TripleDesEngine は 3 つの DES 鍵を使うトリプル DES の実装。
	/// </summary>
	internal class TripleDesEngine : BlockCipherEngine
	{
		private DesEngine des1;
		private DesEngine des2;
		private DesEngine des3;
		/// <summary>
		/// K1 to K3 are the three DES subkeys. key1 and key2 are shared scratch blocks, so one
		/// instance must not run concurrently.
		/// </summary>
		private byte[] K1 = new byte[8];
		private byte[] K2 = new byte[8];
		private byte[] K3 = new byte[8];
		private byte[] key1 = new byte[8];
		private byte[] key2 = new byte[8];

		/// <summary>
		/// インスタンスを初期化する。 
		/// </summary>
		internal TripleDesEngine() {}

		/// <summary>
		/// Key を指定して、TripleDesEngine クラスのインスタンスを新しく生成します。
		/// </summary>
		/// <param name="key">暗号鍵</param>
		internal TripleDesEngine( ref byte[] key ) : base( ref key )
		{
			InitializeKeys( ref key );
		}

		/// <summary>
		/// 暗号鍵を設定する。
		/// </summary>
		/// <param name="key">暗号鍵</param>
		internal override void InitializeKeys(ref byte[] key)
		{
			// The key needs at least 16 bytes, or Array.Copy throws.
			Array.Copy( key, 0, K1, 0, 8 );
			Array.Copy( key, 8, K2, 0, 8 );
			// A 16-byte key reuses K1 as K3. Longer keys take bytes 16 to 23, and anything past 24
			// bytes is ignored.
			if( key.Length <= 16 )
				Array.Copy( key, 0, K3, 0, 8 );
			else
				Array.Copy( key, 16, K3, 0, 8 );

			// New engines discard any IV already stored, so keys must be set before the IV.
			des1 = new DesEngine( ref K1 );
			des2 = new DesEngine( ref K2 );
			des3 = new DesEngine( ref K3 );
		}

		/// <summary>
		/// Ivを設定する。
		/// </summary>
		/// <param name="iv">Iv</param>
		internal virtual void SetInitVector( ref byte[] iv )
		{
			if( des3 == null )
				throw new SolvaFen.Exceptions.FtpDLX.GeneralException( "Key must be set first in order to initialize algorithm" );
			// des3.State is the CBC chaining register. An IV longer than State throws.
			Array.Copy( iv, des3.State, iv.Length );
		}

		/// <summary>
		/// ECBモードで暗号化する。
		/// </summary>
		/// <param name="plain">平文</param>
		/// <param name="offset">plain の開始位置</param>
		/// <param name="cipher">暗号化したデータの格納先</param>
		/// <param name="cipher_offset">cipher の格納開始位置</param>
		internal void EncryptBlock( ref byte[] plain, int offset, ref byte[] cipher, int cipher_offset )
		{
			// The order is encrypt with K1, decrypt with K2, then encrypt with K3. DecryptBlock
			// reverses it.
			des1.Encrypt( ref plain, offset, ref key1, 0 );
			des2.Decrypt( ref key1, 0, ref key2, 0 );
			des3.Encrypt( ref key2, 0, ref cipher, cipher_offset );
		}


		/// <summary>
		/// CBCモードで暗号化する。
		/// </summary>
		/// <param name="plain">平文</param>
		/// <param name="offset">plain の開始位置</param>
		/// <param name="cipher">暗号化したデータの格納先</param>
		/// <param name="cipher_offset">cipher の格納開始位置</param>
		internal void EncryptBlockChained( ref byte[] plain, int offset, ref byte[] cipher, int cipher_offset )
		{
			// The XOR changes the caller's plain buffer in place.
			for( int i = 0; i < 8; i++ )
				plain[ i + offset ] ^= des3.State[ i ];
			des1.EncryptBlock( ref plain, offset, ref key1, 0 );
			des2.DecryptBlock( ref key1, 0, ref key2, 0 );
			des3.EncryptBlock( ref key2, 0, ref cipher, cipher_offset );
			// The ciphertext block becomes the next chaining value.
			for( int i = 0; i < 8; i++ )
				des3.State[ i ] = cipher[ cipher_offset + i ];
		}


		/// <summary>
		/// ECBモードで暗号化する。
		/// </summary>
		/// <param name="plain">平文</param>
		/// <param name="cipher">暗号化したデータの格納先</param>
		internal override void EncryptAll( ref byte[] plain, ref byte[] cipher )
		{
			// Each step reads a full 8 bytes from i, so the length must be a multiple of 8.
			for( int i = 0; i < plain.Length; i += 8 )
				EncryptBlock( ref plain, i, ref cipher, i );
		}


		/// <summary>
		/// CBCモードで暗号化する。
		/// </summary>
		/// <param name="plain">平文</param>
		/// <param name="cipher">暗号化したデータの格納先</param>
		internal void EncryptChained( byte[] plain, byte[] cipher )
		{
			for( int i = 0; i < plain.Length; i += 8 )
				EncryptBlockChained( ref plain, i, ref cipher, i );
		}


		/// <summary>
		/// ECBモードで復号化する。
		/// </summary>
		/// <param name="cipher">暗号文が入ったデータ</param>
		/// <param name="plain">復号化したデータの格納先</param>
		internal override void DecryptAll( ref byte[] cipher, ref byte[] plain )
		{
			for( int i = 0; i < cipher.Length; i += 8 )
				DecryptBlock( ref cipher, i, ref plain, i );
		}


		/// <summary>
		/// CBCモードで復号化する。
		/// </summary>
		/// <param name="cipher">暗号文が入ったデータ</param>
		/// <param name="plain">復号化したデータの格納先</param>
		internal void DecryptChained( ref byte[] cipher, ref byte[] plain )
		{
			for( int i = 0; i < cipher.Length; i += 8 )
				DecryptBlockChained( ref cipher, i, ref plain, i );
		}


		/// <summary>
		/// ECBモードで復号化する。
		/// </summary>
		/// <param name="cipher">暗号文</param>
		/// <param name="offset">cipher の開始位置</param>
		/// <param name="plain">復号化したデータの格納先</param>
		/// <param name="plain_offset">plain の格納開始位置</param>
		internal void DecryptBlock( ref byte[] cipher, int offset, ref byte[] plain, int plain_offset )
		{
			des3.Decrypt( ref cipher, offset, ref key1, 0 );
			des2.Encrypt( ref key1, 0, ref key2, 0 );
			des1.Decrypt( ref key2, 0, ref plain, plain_offset );
		}


		/// <summary>
		/// CBCモードで復号化する。
		/// </summary>
		/// <param name="cipher">暗号文</param>
		/// <param name="offset">cipher の開始位置</param>
		/// <param name="plain">復号化したデータの格納先</param>
		/// <param name="plain_offset">plain の格納開始位置</param>
		internal void DecryptBlockChained( ref byte[] cipher, int offset, ref byte[] plain, int plain_offset )
		{
			des3.DecryptBlock( ref cipher, offset, ref key1, 0 );
			des2.EncryptBlock( ref key1, 0, ref key2, 0 );
			des1.DecryptBlock( ref key2, 0, ref plain, plain_offset );
			// The XOR uses the previous ciphertext before State takes the current block. If cipher
			// and plain are the same array, the current block is already overwritten when it is
			// saved.
			for( int i = 0; i < 8; i++ )
			{
				plain[ plain_offset + i ] ^= des3.State[ i ];
				des3.State[ i ] = cipher[ offset + i ];
			}
		}
	}
}
