/*
 * Implements the "ssh-rsa" key type for SSH2Kex. Key parts are loaded from base64 named values or
 * length-prefixed buffers, and written back in the same orders. Data is signed and checked with a
 * SHA-1 digest inside 0x01/0xFF padding and asn1_codes. Key holds all state: Verify, ToBlob and
 * TestPublicKey need modulus and exponent set first, and Sign also needs d.
 */
using System;
using System.Text;
using System.Security.Cryptography;

using SolvaFen.Util;
using SolvaFen.Math;

using Buffer = SolvaFen.Util.Buffer;

namespace SolvaFen.Security.Cryptography
{
	internal class SSH2KexRSA : SSH2Kex
	{
		internal struct RSAKey 
		{
			internal BigNum exponent;
			internal BigNum modulus;
			internal BigNum d;
			internal BigNum p;
			internal BigNum q;
			internal BigNum dmp1;	//d mod (p-1)
			internal BigNum dmq1;	//d mod (q-1)
			internal BigNum iqmp;	//inverse of q mod p
		}

		/// <summary>
		/// Filled piecewise by DecodeParam or the From*Blob readers; fields not read stay null.
		/// </summary>
		internal RSAKey Key;

		/// <summary>
		/// Fixed at 16, the length of asn1_codes, and used for padding offsets in Sign and Verify.
		/// </summary>
		private int ASN1_LEN;

		//ASN1 object Identifier bytes used in signing
		private static byte[] asn1_codes = new byte[] {
			0x00, 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 
			0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14
		};

		internal SSH2KexRSA()
		{
			Name = "ssh-rsa";
			ASN1_LEN = asn1_codes.Length;
		}

		internal override bool DecodeParam(string Name, string Base64Value)
		{
			// A 4-byte length is put before the raw bytes so GetBignum can read them like a
			// length-prefixed bignum from an SSH buffer.
			byte [] Value = Convert.FromBase64String(Base64Value);
			Buffer buff = new Buffer();
			buff.PutInt(Value.Length);
			buff.Append(ref Value);
			// The match ignores case, and any other name leaves Key unchanged.
			switch(Name.ToLower())
			{
				case "modulus":
					Key.modulus = buff.GetBignum();
				break;
				case "exponent":
					Key.exponent = buff.GetBignum();
				break;
				case "d":
					Key.d = buff.GetBignum();
				break;
				case "p":
					Key.p = buff.GetBignum();
				break;
				case "q":
					Key.q = buff.GetBignum();
				break;
				case "dp":
					Key.dmp1 = buff.GetBignum();
				break;
				case "dq":
					Key.dmq1 = buff.GetBignum();
				break;
				case "inverseq":
					Key.iqmp = buff.GetBignum();
	 			break;
			}
			return false;
		}

		//this decodes the parts of a .PUB file in the following order
		//rsa-key
		//modulus
		//exponent
		internal override bool FromBlob(ref Buffer b)
		{
			string skeytype = b.GetString();
			if (skeytype != "ssh-rsa") 
			{
				return false;
			}
			Key.modulus = b.GetBignum();
			Key.exponent = b.GetBignum();
			if (Key.exponent == null || Key.modulus == null)
			{
				return false;
			}
			return true;
		}

		//this decodes the public key parts in the following order from the hex prefixed to an ssh2 public key
		//exponent
		//modulus
		internal override bool FromSSHBlob(ref Buffer b)
		{
			string skeytype = b.GetString();
			if (skeytype != "ssh-rsa") 
			{
				return false;
			}
			Key.exponent = b.GetBignum();
			Key.modulus = b.GetBignum();
			if (Key.exponent == null || Key.modulus == null)
			{
				return false;
			}
			return true;
		}

		//this decodes the private key parts in the following order
		//d
		//p
		//q
		//dmp1
		//dmq1
		//iqmp
		internal override bool FromPrivateBlob(ref Buffer b)
		{
			Key.d = b.GetBignum();
			Key.p = b.GetBignum();
			Key.q = b.GetBignum();
			Key.dmp1 = b.GetBignum();
			Key.dmq1 = b.GetBignum();
			Key.iqmp = b.GetBignum();
			if (Key.d == null || Key.p == null || Key.q == null || Key.dmp1 == null || Key.dmq1 == null || Key.iqmp == null)
			{
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Writes modulus before exponent, the order FromBlob reads.
		/// </summary>
		internal override Buffer ToBlob()
		{
			Buffer b = new Buffer();
			b.PutString("ssh-rsa");
			b.PutBignum(Key.modulus);
			b.PutBignum(Key.exponent);
			return b;
		}

		/// <summary>
		/// Writes exponent before modulus, the order FromSSHBlob reads.
		/// </summary>
		internal override Buffer ToSSHBlob()
		{
			Buffer b = new Buffer();
			b.PutString("ssh-rsa");
			b.PutBignum(Key.exponent);
			b.PutBignum(Key.modulus);
			return b;
		}

		internal override Buffer ToPrivateBlob()
		{
			Buffer b = new Buffer();
			
			b.PutBignum(Key.d);
			b.PutBignum(Key.p);
			b.PutBignum(Key.q);
			b.PutBignum(Key.dmp1);
			b.PutBignum(Key.dmq1);
			b.PutBignum(Key.iqmp);
			
			return b;
		}

		internal override bool Verify(ref byte [] data, ref byte [] signature)
		{
			Buffer sigbuff = new Buffer();
			sigbuff.Append(ref signature);
			string sig_type = sigbuff.GetString();
			if (sig_type != "ssh-rsa")
			{
				return false;
			}
			BigNum sig = sigbuff.GetBignum();
			if (sig == null)
			{
				return false;
			}
			// Raises the signature to the public exponent, recovering the padded block that Sign
			// built.
			sig.ModPow(Key.exponent, Key.modulus);
			// A failed check only clears good, so every check runs before the result is returned.
			bool good = true;
			int mod_len;
			// For a 1024-bit modulus mod_len is 128. The checks expect byte 127 to be 0 and byte
			// 126 to be 1, with 0xFF from 125 down to 36, asn1_codes at 35..20 and the digest at
			// 19..0.
			mod_len = (Key.modulus.BitCount() + 7) / 8;
			if (sig.ByteAt(mod_len - 1) != 0)
			{
				good = false;
			}
			if (sig.ByteAt(mod_len - 2) != 1)
			{
				good = false;
			}
			for (int i = mod_len - 3; i >= 20 + ASN1_LEN; i--)
			{
				if (sig.ByteAt(i) != 0xFF)
				{
					good = false;
				}
			}
			int j=0;
			for (int i = 20 + ASN1_LEN - 1; i >= 20; i--)
			{
				if (sig.ByteAt(i) != asn1_codes[j])
				{
					good = false;
				}
				j++;
			}
			SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
			byte [] digest = sha.ComputeHash(data, 0, data.Length);
			// The low bytes hold the digest, so its last byte digest[19] must match ByteAt(0).
			for (int i = 19; i >= 0; i--)
			{
				if (sig.ByteAt(19-i) != digest[i])
				{
					good = false;
				}
			}
			return good;
		}

		internal override byte [] Sign(ref byte [] data, int start, int len, int datafellows)
		{
			int i, j;
			RSAKey k = Key;
			byte [] buff;

			BigNum sig_buffer = null;
			BigNum encrypted = null;

			byte [] md = Protocols.SFTP.CalcSHA(ref data, start, len);
				
			// The block is one byte shorter than the modulus, so its top byte is an implied zero.
			// For a 1024-bit modulus i is 127: 0x01 at 0, 0xFF at 1..90, asn1_codes at 91..106 and
			// the digest at 107..126.
			i = (k.modulus.BitCount() - 1)/8;
			buff = new byte [i];
			buff[0] = 0x01;
			for (j = 1; j < i - 20 - ASN1_LEN; j++)
			{
				buff[j] = 0xFF;
			}
			j = i - 20 - ASN1_LEN;
			int k_throwaway=0;
			while (j < i - 20)
			{
				buff[j] = asn1_codes[k_throwaway];
				j++;
				k_throwaway++;
			}
			j = i - 20;
			k_throwaway = 0;
			while (j < i)
			{
				buff[j] = md[k_throwaway];
				j++;
				k_throwaway++;
			}
			sig_buffer = BigNum.FromBytes(ref buff);
			encrypted = sig_buffer.Copy();
			encrypted.ModPow(k.d, k.modulus);
			i = (encrypted.BitCount() + 7)/8;
			// 15 bytes cover a 4-byte length, the 7 bytes of "ssh-rsa" and a 4-byte length for the
			// signature.
			buff = new byte [15 + i];
			BitTransform.Put32Bit(7, buff, 0);
			Encoding.ASCII.GetBytes("ssh-rsa", 0, 7, buff, 4);
			BitTransform.Put32Bit(i, buff, 11);
			for (j = 0; j < i; j++)
			{
				// Copies the signature most significant byte first.
				buff[15 + j] = (byte)encrypted.ByteAt(i - 1 - j);
			}
			return buff;
		}

		/// <summary>
		/// Matches the key against the end of pbkey: the exponent bytes must match its last bytes,
		/// and the modulus bytes must match the bytes before them, after two more bytes are
		/// skipped.
		/// </summary>
		internal override bool TestPublicKey(byte[] pbkey)
		{	
			int pbkeylen = pbkey.Length;
			Buffer b = new Buffer();
			b.PutBignum(Key.exponent);
			//to skip the length
			b.GetInt();
			int mystart = pbkeylen - b.Length;

			for (int j=0; j<b.Length; j++)
			{
				pbkeylen--;
				if (b.buff[b.start + j] != pbkey[mystart + j] )
				{
					return false;
				}
			}
			//skip past our 2 bytes type & len
			pbkeylen -= 2;
			b.Clear();
			b.PutBignum(Key.modulus);
			//to skip the length
			b.GetInt();
			mystart = pbkeylen - b.Length;
			for (int j=0; j<b.Length; j++)
			{
				pbkeylen--;
				if (b.buff[b.start + j] != pbkey[mystart + j] )
				{
					return false;
				}
			}
			return true;
		}
	}
}
