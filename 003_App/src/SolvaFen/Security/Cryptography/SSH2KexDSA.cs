/*
 * Loads a DSA key of type ssh-dss from encoded blobs or Base64 parameters into the private Key
 * field, writes it back out, and verifies and makes signatures with it. FromBlob fills p, q, g and
 * Key.x, while FromPrivateBlob fills Key.y. Verify uses Key.x as the public value and Sign uses
 * Key.y as the secret, so Sign needs both blobs loaded first.
 */
namespace SolvaFen.Security.Cryptography
{
	using System;
	using System.Security.Cryptography;
	using System.Text;
	using SolvaFen.Math;
	using SolvaFen.Protocols;
	using SolvaFen.Util;
	using Buffer = SolvaFen.Util.Buffer;

	internal class SSH2KexDSA : SSH2Kex
	{
		// internal state
		private DSAKey Key;

		// Constructor
		internal SSH2KexDSA()
		{
			Name = "ssh-dss";
		}

		internal override bool FromSSHBlob(ref Buffer b)
		{
			return FromBlob(ref b);
		}

		internal override bool DecodeParam(String Name, String Base64Value)
		{
			byte[] data =
				Convert.FromBase64String(Base64Value);

			// Prefixing the 4-byte length makes the raw bytes read like an encoded bignum, so
			// GetBignum can decode them.
			Buffer b = new Buffer();
			b.PutInt(data.Length);

			b.Append(ref data);

			// Names other than p, q, g, x or y are ignored, in any letter case.
			switch(Name.ToLower())
			{
				case "p":
					Key.p = b.GetBignum();
					break;
				case "q":
					Key.q = b.GetBignum();
					break;
				case "g":
					Key.g = b.GetBignum();
					break;
				case "x":
					Key.x = b.GetBignum();
					break;
					
				case "y":
					Key.y = b.GetBignum();
					break;
			}

			return false;
		}

		internal override Boolean FromBlob(ref Buffer b)
		{
			string kfmt = b.GetString();
			if(kfmt != "ssh-dss")
			{
				return false;
			}
    
			Key.p = b.GetBignum();
			Key.q = b.GetBignum();
			Key.g = b.GetBignum();
			Key.x = b.GetBignum();

			if( Key.p == null || Key.q == null || Key.g == null || Key.x == null)
			{
				return false;
			}

			return true;
		}

		internal override Boolean FromPrivateBlob(ref Buffer b)
		{
			Key.y = b.GetBignum();

			if(Key.y == null)
			{
				return false;
			}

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
			b.PutBignum(Key.x);

			return b;
		}
		internal override Buffer ToPrivateBlob()
		{
			Buffer b = new Buffer();

			b.PutBignum(Key.y);

			return b;
		}

		internal override bool Verify(ref byte[] data, ref byte[] signature)
		{
			DSAKey k = Key;
			BigNum r;
			BigNum s;
			BigNum w;
			BigNum gU1;
			BigNum pWU2;
			BigNum param_v;
			BigNum c;
			BigNum u1;
			BigNum u2;

			if(k.p == null)
			{
				return false;
			}

			Buffer b = new Buffer();
			b.Append(ref signature);
	
			int i;
			string KeyFormat;

			// A bare 40-byte signature is r followed by s. Any other length must begin with the
			// ssh-dss string, and the 4 consumed bytes are the length field that comes before r
			// and s.
			if(b.Length != 40)
			{
				i = 0;
				KeyFormat = b.GetString(ref i);
				if(KeyFormat == null || KeyFormat == "" || i != 7 ||
					KeyFormat != "ssh-dss")
				{
					return false;
				}

				b.Consume(4);
			}

			if(b.Length < 40)
			{
				return false;
			}

			r = BigNum.FromBytes(ref b.buff, b.start, 20);
			if(r == null)
			{
				return false;
			}
			b.Consume(20);

			s = BigNum.FromBytes(ref b.buff, b.start, 20);
			if(s == null)
			{
				return false;
			}
			b.Consume(20);

			// r and s must each lie in 1..q-1, otherwise the signature is rejected before any
			// arithmetic.
			if(k.q == null ||
				r.CompareTo(BigNum.One()) < 0 || r.CompareTo(k.q) >= 0 ||
				s.CompareTo(BigNum.One()) < 0 || s.CompareTo(k.q) >= 0)
			{
				return false;
			}

			// w = s⁻¹ mod q, then u1 = hash·w and u2 = r·w, both mod q.
			w = s.Copy();
			w.ModInv(k.q);

			byte[] tmp = SFTP.CalcSHA(ref data);		
			BigNum m = BigNum.FromBytes(ref tmp);

			u1 = m.Copy();
			u1.ModMult(u1, w, k.q);

			u2 = r.Copy();
			u2.ModMult(u2, w, k.q);

			// v = (g^u1 · Key.x^u2 mod p) mod q. Multiplying by one modulo q only reduces c, and
			// the signature holds when v equals r.
			gU1 = k.g.Copy();
			gU1.ModPow(u1, k.p);

			pWU2 = k.x.Copy();
			pWU2.ModPow(u2, k.p);

			c = gU1.Copy();
			c.ModMult(c, pWU2, k.p);

			param_v = c.Copy();
			param_v.ModMult(c, BigNum.One(), k.q);
	
			if(param_v.CompareTo(r) == 0)
			{
				return true;
			}

			return false;
		}

		internal static byte[] CalcSHA512(ref byte[] buf, int offset, int count)
		{
			SHA512 sha512 = new SHA512Managed();
			return sha512.ComputeHash(buf, offset, count);       
		}

		internal override byte[] Sign(ref byte[] data, int start, int len, int datafellows)
		{
			byte[] sig;
			BigNum s;
			BigNum c;
			BigNum d;
			BigNum e;
			BigNum f;
			BigNum param_r;
			BigNum param_s;
			BigNum test_r = null;
			int i;

			byte[] tmp = SFTP.CalcSHA(ref data, start, len);

			// The nonce k comes from 64 random bytes, hashed with SHA-512 and reduced mod q, so it
			// falls in 0..q-1.
			RNGCryptoServiceProvider rand = new RNGCryptoServiceProvider();
			byte[] random = new Byte[64];
			rand.GetBytes(random);
			random = CalcSHA512(ref random, 0, random.Length);

			param_r  = BigNum.FromBytes(ref random, 0, 64);
			
			BigNum k = SolvaFen.Math.BigNum.bigmod(param_r, Key.q);

			c = Key.g.Copy();
			c.ModPow(k, Key.p);
			param_s = c.Copy();

			// r = (g^k mod p) mod q.
			test_r = SolvaFen.Math.BigNum.bigmod(c, Key.q);

			d = SolvaFen.Math.BigNum.FromBytes(ref tmp, 20);
             	
			e = k.Copy();
			e.ModInv(Key.q);

			// s is k⁻¹ mod q multiplied, mod q, by the bigmuladd combination of Key.y, r and the
			// 20-byte hash.
			f = SolvaFen.Math.BigNum.bigmuladd(Key.y.bnum, test_r.bnum, d.bnum);

			s = SolvaFen.Math.BigNum.modmul(e.bnum, f.bnum, Key.q.bnum);
             
			// Layout: a 4-byte length of 7 at 0, "ssh-dss" at 4..10, a 4-byte length of 40 at 11,
			// r at 15..34 and s at 35..54. ByteAt(19 - i) is written to position i, reversing
			// ByteAt's index order.
			sig = new Byte[55];

			for(i = 0; i < 20; i++)
			{
				sig[15 + i] = (byte)test_r.ByteAt(19 - i);
				sig[35 + i] = (byte)s.ByteAt(19 - i);
			}

			// With bit 2 of datafellows set, only the raw 40 bytes of r and s are returned, with
			// no header.
			if((datafellows & 2) >0)
			{
				sig = new Byte[40];
				for(i = 0; i < 20; i++)
				{
					sig[i] = (byte)test_r.ByteAt(19 - i);
					sig[20 + i] = (byte)s.ByteAt(19 - i);
				}
			}
			else
			{
				BitTransform.Put32Bit((long)7, sig, 0);
				Encoding.ASCII.GetBytes("ssh-dss", 0, 7, sig, 4);
				BitTransform.Put32Bit((long)40, sig, 11);
			}

			return sig;
		}

		private struct DSAKey
		{
			internal SolvaFen.Math.BigNum p;
			internal SolvaFen.Math.BigNum q;
			internal SolvaFen.Math.BigNum g;
			internal SolvaFen.Math.BigNum y;
			internal SolvaFen.Math.BigNum x;
		}
	}
}
