/*
 * Implements SSH2 public-key algorithms for DSA and RSA keys. The abstract SSH2Kex fixes the
 * interface: load or write a public key blob, load or write the private half, sign a byte range
 * and verify a signature, with defaults that fail or return null. Each subclass keeps its numbers
 * in a private key struct filled by the From methods, so a private blob must be loaded after the
 * public one before Sign can work. The datafellows flags passed to Sign alter the output format.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using SolvaFen.Util;
using SolvaFen.Math;
using SolvaFen.Protocols;
using Buffer = SolvaFen.Util.Buffer;

namespace SolvaFen.Security.Cryptography
{
	internal abstract class SSH2Kex
	{
		/// <summary>
		/// Bit flags tested against the datafellows argument of Sign.
		/// </summary>
		internal const int SSH_OLD_SESSIONID	= 0x0001;
		internal const int SSH_BUG_SIGBLOB		= 0x0002;
		
		internal string		Name;

		internal SSH2Kex()
		{
			Name = "none";
		}

		internal virtual bool Verify(ref byte[] hash, ref byte[] signature)
		{
			return false;
		}

		internal virtual bool FromBlob(ref Buffer b)
		{ 
			return false; 
		}
		internal virtual bool FromSSHBlob(ref Buffer b)
		{
			return false; 
		}
		internal virtual bool FromPrivateBlob(ref Buffer b)
		{ 
			return false; 
		}

		internal virtual Buffer ToBlob()
		{ 
			return null; 
		}
		internal virtual Buffer ToSSHBlob()
		{
			return null; 
		}
		internal virtual Buffer ToPrivateBlob()
		{ 
			return null; 
		}

		internal virtual byte[] Sign(ref byte[] data, int start, int len, int datafellows)
		{ 
			return null; 
		}
	}

	internal class SSH2KexDSA : SSH2Kex
	{
		private struct DSAKey
		{
			public BigNum p;
			public BigNum q;
			public BigNum g;
			public BigNum y;
			public BigNum x;
		}
		private DSAKey Key;
		
		public SSH2KexDSA()
		{
			Name = "ssh-dss";
		}

		/// <summary>
		/// For DSA the SSH wire form and the generic blob use the same field order, so both paths
		/// share one reader.
		/// </summary>
		internal override bool FromSSHBlob(ref Buffer b)
		{
			return FromBlob(ref b);
		}

		internal override bool FromBlob(ref Buffer b)
		{
			string type = b.GetString();
            
			if (type != "ssh-dss")
				return false;

			Key.p	= b.GetBignum();
			Key.q	= b.GetBignum();
			Key.g	= b.GetBignum();
			Key.y	= b.GetBignum();

			if (Key.p == null || Key.q == null || Key.g == null || Key.y == null)
				return false;
			
			return true;
		}

		/// <summary>
		/// Reads only x; p, q and g must already be loaded from a public blob before signing.
		/// </summary>
		internal override bool FromPrivateBlob(ref Buffer b)
		{
			Key.x	= b.GetBignum();

			if(Key.x == null)
				return false;
			
			return true;
		}

		internal override Buffer ToSSHBlob()
		{
			return ToBlob();
		}

		internal override Buffer ToBlob()
		{
			Buffer b = new Buffer();

			b.PutString("ssh-dss");
			b.PutBignum(Key.p);
			b.PutBignum(Key.q);
			b.PutBignum(Key.g);
			b.PutBignum(Key.y);

			return b;
		}

		internal override Buffer ToPrivateBlob()
		{
			Buffer b = new Buffer();
			b.PutBignum(Key.x);
			return b;
		}

		/// <summary>
		/// Accepts either a bare 40-byte r and s pair or the same pair after an "ssh-dss" name
		/// header.
		/// </summary>
		internal override bool Verify(ref byte[] data, ref byte[] signature)
		{
			if(Key.p == null)
				return false;

			BigNum r, s, w, u1, u2, g_u1, y_u2, t, v;
			BigNum v_digest;
			Buffer inputblob = new Buffer();
			int pos;
			inputblob.Append(ref signature);
			if(inputblob.Length != 40)
			{
				string name;
                pos = 0;
				name = inputblob.GetString(ref pos);
				if(name == null || name == "" || pos != 7 || name != "ssh-dss")
					return false;
				inputblob.Consume(4);
			}
			r = BigNum.FromBytes(inputblob.buff, inputblob.start, 20);
			if(r == null)
				return false;
			inputblob.Consume(20);
			s = BigNum.FromBytes(inputblob.buff, inputblob.start, 20);
			if(s == null)
				return false;
			inputblob.Consume(20);

			// Standard DSA check: w = s⁻¹ mod q, u1 = H·w, u2 = r·w mod q, and v = (g^u1 · y^u2
			// mod p) mod q must equal r.
			w = s.Copy();
			w.ModInv(Key.q);

			byte[] data_hash = SFTP.CalcSHA(ref data);
			v_digest = BigNum.FromBytes(data_hash);
			
			u1 = v_digest.Copy();
			u1.ModMult(u1, w, Key.q);
			u2 = r.Copy();
			u2.ModMult(u2, w, Key.q);
			g_u1 = Key.g.Copy();
			g_u1.ModPow(u1, Key.p);
			y_u2 = Key.y.Copy();
			y_u2.ModPow(u2, Key.p);
			t = g_u1.Copy();
			t.ModMult(t, y_u2, Key.p);
			v = t.Copy();
			// Multiplying by one modulo q just reduces t modulo q.
			v.ModMult(t, BigNum.One(), Key.q);

			if(v.CompareTo(r) == 0)
				return true;
			return false;
		}

		internal static byte[] CalcSHA512(ref byte[] buf, int offset, int count)
		{
			SHA512 sha512 = new SHA512Managed();
			return sha512.ComputeHash(buf, offset, count);
		}

		/// <summary>
		/// Hashes the given range of data, draws a per-signature nonce and returns either an
		/// SSH-framed or a bare signature.
		/// </summary>
		internal override byte[] Sign(ref byte[] data, int start, int len, int datafellows)
		{
			const int SIGNATURE_LEN = 40;
			byte[] sigblob = new byte[SIGNATURE_LEN];

			BigNum k_num, k_inv, r, t, s;
			int i;

			/* Hash the data (better be sha1) */
			byte[] dig = SFTP.CalcSHA(ref data, start, len);

			RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
			byte[] rnd_bytes = new byte[64];
			// 64 random bytes are hashed with SHA-512 and reduced mod q to form the nonce, so it
			// is spread over the full range below q.
			rng.GetBytes(rnd_bytes);

			rnd_bytes = CalcSHA512(ref rnd_bytes, 0, rnd_bytes.Length);
			k_num = BigNum.FromBytes(rnd_bytes, 0, (64));
			k_inv = BigNum.bigmod(k_num, Key.q);

			r = Key.g.Copy();
			r.ModPow(k_inv, Key.p);

			r = BigNum.bigmod(r, Key.q);

			// Only the first 20 bytes of the digest enter the signature.
			t = BigNum.FromBytes(dig, 20);
			k_inv.ModInv(Key.q);
			s = BigNum.bigmuladd(Key.x.bnum, r.bnum, t.bnum);
			s = BigNum.modmul(k_inv.bnum, s.bnum, Key.q.bnum);

			// Framed layout is 55 bytes: length 7, "ssh-dss", length 40 at offset 11, r at 15 and
			// s at 35, each written most significant byte first.
			sigblob = new byte[15 + SIGNATURE_LEN];
			for(i = 0; i < 20; i++)
			{
				sigblob[5 + 10 + i] = (byte)r.ByteAt(19 - i);
				sigblob[25 + 10 + i] = (byte)s.ByteAt(19 - i);
			}

			// With the SSH_BUG_SIGBLOB flag the header is dropped and only the raw 40-byte r and s
			// pair is returned.
			if((datafellows & SSH_BUG_SIGBLOB) > 0)
			{
				sigblob = new byte[SIGNATURE_LEN];
				for(i = 0; i < 20; i++)
				{
					sigblob[i] = (byte)r.ByteAt(19 - i);
					sigblob[20 + i] = (byte)s.ByteAt(19 - i);
				}
			}
			else
			{
				BitTransform.Put32Bit(7, sigblob, 0);
				Encoding.ASCII.GetBytes("ssh-dss", 0, 7, sigblob, 4);
				BitTransform.Put32Bit(SIGNATURE_LEN, sigblob, 5 + 6);
			}
			return sigblob;
		}		
	}

	internal class SSH2KexRSA : SSH2Kex
	{
		private struct RSAKey
		{
			public BigNum exponent;
			public BigNum modulus;
			public BigNum d;
			public BigNum p;
			public BigNum q;
			public BigNum dmp1;
			public BigNum dmq1;
			public BigNum iqmp;
		}
		private RSAKey Key;
		private int ASN1_LEN = 0;

		public SSH2KexRSA()
		{
			Name = "ssh-rsa";
			ASN1_LEN = asn1_codes.Length;
		}

		/// <summary>
		/// Generic blob order is modulus then exponent, while FromSSHBlob reads the SSH wire order
		/// of exponent then modulus; pairing the wrong reader and writer swaps the two.
		/// </summary>
		internal override bool FromBlob(ref Buffer b)
		{
			string type = b.GetString();

			if (type != "ssh-rsa")
				return false;

			Key.modulus = b.GetBignum();
			Key.exponent = b.GetBignum();

			if (Key.exponent == null || Key.modulus == null)
				return false;
                       
			return true;
		}

		internal override bool FromSSHBlob(ref Buffer b)
		{
			string type = b.GetString();

			if (type != "ssh-rsa")
				return false;

			Key.exponent = b.GetBignum();
			Key.modulus = b.GetBignum();

			if (Key.exponent == null || Key.modulus == null)
				return false;
                       
			return true;
		}


		internal override bool FromPrivateBlob(ref Buffer b)
		{
			Key.d = b.GetBignum();
			Key.p = b.GetBignum();
			Key.q = b.GetBignum();
			Key.dmp1 = b.GetBignum();
			Key.dmq1 = b.GetBignum();
			Key.iqmp = b.GetBignum();

			if (Key.d == null || Key.p == null || Key.q == null ||
				Key.dmp1 == null || Key.dmq1 == null || Key.iqmp == null)
				return false;
			
			return true;
		}

		internal override Buffer ToBlob()
		{
			Buffer b = new Buffer();

			b.PutString("ssh-rsa");
			b.PutBignum(Key.modulus);
			b.PutBignum(Key.exponent);

			return b;
		}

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

		/// <summary>
		/// Rejects moduli under 768 bits, then raises the signature to the public exponent and
		/// checks the padded block from the most significant byte down. Every check runs even after
		/// one fails, and the combined result is returned.
		/// </summary>
		internal override bool Verify(ref byte[] data, ref byte[] signature)
		{
			Buffer sigblob = new Buffer();
			if(Key.modulus.BitCount() < 768)
			{
				return false;
			}
			sigblob.Append(ref signature);
			string name = sigblob.GetString();
			if(name != "ssh-rsa")
			{
				return false;
			}

			BigNum sig = sigblob.GetBignum();
			if(sig == null)
			{
				return false;
			}
			sig.ModPow(Key.exponent, Key.modulus);
			bool retval = true;
			// A 1024-bit modulus gives modlen 128, so the expected bytes are 0 at index 127, 1 at
			// 126, 0xFF down to index 36, then the 16 asn1_codes bytes at 35 to 20, and the SHA-1
			// hash at 19 to 0.
			int modlen = Key.modulus.BitCount() / 8;
			
			if(sig.ByteAt(modlen - 1) != 0)
				retval = false;
			if(sig.ByteAt(modlen - 2) != 1)
				retval = false;
			for(int i = modlen - 3; i >= 20 + ASN1_LEN; --i)
			{
				if(sig.ByteAt(i) != 0xFF)
					retval = false;
			}
			int j = 0;
			for(int i = 20 + ASN1_LEN - 1; i >= 20; --i)
			{
				if(sig.ByteAt(i) != asn1_codes[j])
					retval = false;
				++j;
			}
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			byte[] hash = sha1.ComputeHash(data, 0, data.Length);
			for(int i = 19; i >= 0; --i)
			{
				if(sig.ByteAt(19 - i) != hash[i])
					retval = false;
			}

			return retval;
		}

		/// <summary>
		/// Written between the 0xFF padding and the hash, both when signing and when verifying;
		/// ASN1_LEN is taken from its length.
		/// </summary>
		private static byte[] asn1_codes = {
										   0x00,
										   0x30, 
										   0x21, 
										   0x30, 
										   0x09, 
										   0x06, 
										   0x05, 
										   0x2B,
										   0x0E,
										   0x03,
										   0x02,
										   0x1A,
										   0x05,
										   0x00,
										   0x04,
										   0x14
									   };
		internal override byte[] Sign(ref byte[] data, int start, int len, int datafellows)
		{
			// Copies the struct; the BigNum references inside it are still shared with the field.
			RSAKey Key = this.Key;
			byte[] sigblob;

			int RSASIGLEN, j, REMAIN;
			BigNum f = null;
			BigNum signedNum = null;

			byte[] input = SFTP.CalcSHA(ref data, start, len);

			// calculate input bytes
			RSASIGLEN = (Key.modulus.BitCount() - 1) / 8;
			sigblob = new byte[RSASIGLEN];
			sigblob[0] = 0x01;
			for(j = 1; j < RSASIGLEN - (20 + ASN1_LEN); j++)
				sigblob[j] = 0xFF;
			for(j = RSASIGLEN - (20 + ASN1_LEN), REMAIN = 0; j < (RSASIGLEN - 20); j++, REMAIN++)
				sigblob[j] = asn1_codes[REMAIN];
			for(j = RSASIGLEN - 20, REMAIN = 0; j < RSASIGLEN; j++, REMAIN++)
				sigblob[j] = input[REMAIN];

			// encrypt 
			f = BigNum.FromBytes(sigblob);
			signedNum = f.Copy();
			// Signing raises the block to d modulo the modulus.
			signedNum.ModPow(Key.d, Key.modulus);

			// copy to output
			RSASIGLEN = (signedNum.BitCount() + 7)/8;
			sigblob = new byte[15 + RSASIGLEN];
			BitTransform.Put32Bit(7, sigblob, 0);
			Encoding.ASCII.GetBytes("ssh-rsa", 0, 7, sigblob, 4);
			BitTransform.Put32Bit(RSASIGLEN, sigblob, 11);
			for(j = 0; j < RSASIGLEN; j++)
				sigblob[15 + j] = (byte)signedNum.ByteAt(RSASIGLEN-1-j);
			return sigblob;
		}
	}
}
