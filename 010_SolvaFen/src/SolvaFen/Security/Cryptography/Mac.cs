/*
 * Computes an SSH-style HMAC. SetKey must run first to build the inner and outer pads from the
 * key. Compute then hashes those pads, a big-endian sequence number and the data with the Hash a
 * subclass supplies.
 */
using System;
using SolvaFen.Security.Cryptography;

namespace SolvaFen.Security.Cryptography
{
	internal class SSH2Mac
	{
		private byte[] k_ipad;
		private byte[] k_opad;
		internal int   m_KeyLen;
		internal int KeyLen
		{
			get
			{
				return m_KeyLen;
			}
			set
			{
				m_KeyLen = value;
			}
		}

		protected System.Security.Cryptography.HashAlgorithm Hash;

		internal SSH2Mac()
		{
			KeyLen = 0;
			k_ipad = new Byte[65];
			k_opad = new Byte[65];
		}


		/// <summary>
		/// Keys over 64 bytes are hashed first. Only KeyLen bytes are copied, so Key must hold at
		/// least that many, and the rest of each pad is zero before the XOR.
		/// </summary>
		internal virtual void SetKey(byte[] Key)
		{
			if (Key.Length > 64) 
			{
				Key = ComputeHash(Key);
			}
			Array.Copy(Key, k_ipad, KeyLen);
			Array.Copy(Key, k_opad, KeyLen);

			for(int i = 0; i < 64; i ++)
			{
				k_ipad[i] ^= 0x36;
				k_opad[i] ^= 0x5c;
			}
		}

		internal virtual byte[] Compute(int seqno, byte[] data)
		{
			// The inner input is ipad in bytes 0..63, seqno in 64..67, then the data, so 10 data
			// bytes give 78 bytes.
			byte[] bs = new byte[data.Length + 68];
			Array.Copy(k_ipad, bs, 64);
			byte[] t = BitTransform.Put32Bit(seqno);
			Array.Copy(t, 0, bs, 64, 4);
			Array.Copy(data, 0, bs, 68, data.Length);
			byte[] temp = ComputeHash(bs);
			bs = new byte[64 + temp.Length];
			Array.Copy(k_opad, bs, 64);
			Array.Copy(temp, 0, bs, 64, temp.Length);
			return ComputeHash(bs);
		}
		internal virtual byte[] ComputeHash(byte[] data)
		{
			return Hash.ComputeHash(data);
		}
	}

	internal class MacSHA1 : SSH2Mac
	{
		internal MacSHA1()
		{
			// KeyLen equals the 20-byte SHA-1 digest length.
			KeyLen = 20;
			Hash = new System.Security.Cryptography.SHA1CryptoServiceProvider();
		}
	}
}
