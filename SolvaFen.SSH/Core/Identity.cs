/*
 * Host-key algorithms: KeyAlgorithm declares reading and writing of public, blob and private key
 * data over SshBuffer, plus Sign and Verify, all failing by default with false or null; the DSS,
 * ECDSA, Ed25519 and RSA classes override them. A key must first be loaded through ReadPublicKey
 * or ReadPublicKeyBlob, and for signing through ReadPrivateKey, because Verify and Sign work on
 * the fields those readers fill. Signature blobs normally start with the length-prefixed algorithm
 * name followed by the signature data. Only the DSS and RSA classes implement Sign.
 */
using SolvaFen.Exceptions.SSH;
using SolvaFen.Security.Cryptography;

namespace Core
{
	abstract class KeyAlgorithm
	{
		/// <summary>
		/// The ECDSA, Ed25519 and RSA classes check the leading name of a signature blob against
		/// this value in Verify.
		/// </summary>
		internal string AlgorithmName;
		internal KeyAlgorithm()
		{
			AlgorithmName = "none";
		}
		internal virtual bool Verify(ref byte[] data, ref byte[] signature) { return false; }
		internal virtual bool ReadPublicKey(ref SshBuffer l) { return false; }
		internal virtual bool ReadPublicKeyBlob(ref SshBuffer l) { return false; }
		internal virtual bool ReadPrivateKey(ref SshBuffer l) { return false; }
		internal virtual SshBuffer WritePublicKey() { return null; }
		internal virtual SshBuffer WritePublicKeyBlob() { return null; }
		internal virtual SshBuffer WritePrivateKey() { return null; }
		internal virtual byte[] Sign(ref byte[] data, int offset, int length) { return null; }
	}
}

namespace Blowfish
{
	class DssKey : Core.KeyAlgorithm
	{
		struct DssKeyParts
		{
			//	Variablen
			public Core.BigInteger P;
			public Core.BigInteger Q;
			public Core.BigInteger G;
			public Core.BigInteger Y;
			public Core.BigInteger PrivateKey;
		}
		DssKeyParts keyParts;

		//	Konstruktor
		public DssKey():base()
		{
			AlgorithmName = "ssh-dss";
		}

		/// <summary>
		/// For DSS the blob and the plain public format are the same: the name "ssh-dss", then P,
		/// Q, G and Y as mpints, which is the order WritePublicKey writes.
		/// </summary>
		override internal bool ReadPublicKeyBlob(ref Core.SshBuffer l)
		{
			return this.ReadPublicKey(ref l);
		}
		
		override internal bool ReadPublicKey(ref Core.SshBuffer l)
		{
			string l1 = l.ReadString();
			if(l1!="ssh-dss")
				return false;

			//	Variablen
			keyParts.P = l.ReadBigInteger();
			keyParts.Q = l.ReadBigInteger();
			keyParts.G = l.ReadBigInteger();
			keyParts.Y = l.ReadBigInteger();

			// ReadBigInteger throws on a zero length before this check is reached, so a malformed
			// blob can end either in false or in an exception.
			if(keyParts.P==null || keyParts.Q==null || keyParts.G==null || keyParts.Y==null)
				return false;

			return true;
		}

		override internal bool ReadPrivateKey(ref Core.SshBuffer l)
		{
			keyParts.PrivateKey = l.ReadBigInteger();
			if(keyParts.PrivateKey==null)
				return false;

			return true;
		}

		override internal Core.SshBuffer WritePublicKeyBlob()
		{
			return this.WritePublicKey();
		}

		override internal Core.SshBuffer WritePublicKey()
		{
			Core.SshBuffer l = new Core.SshBuffer();
			l.WriteUtf8String("ssh-dss");

			//	Variablen
			l.WriteBigInteger(keyParts.P);
			l.WriteBigInteger(keyParts.Q);
			l.WriteBigInteger(keyParts.G);
			l.WriteBigInteger(keyParts.Y);

			return l;
		}
		override internal Core.SshBuffer WritePrivateKey()
		{
			Core.SshBuffer l = new Core.SshBuffer();
			l.WriteBigInteger(keyParts.PrivateKey);
			return l;
		}

		override internal bool Verify(ref byte[] buf, ref byte[] sig)
		{
			DssKeyParts t = keyParts;
			// A null P means no public key has been read, so nothing can be verified.
			if(t.P==null) return false;

			Core.SshBuffer sig_l = new Core.SshBuffer();
			sig_l.WriteBytes(ref sig);

			// A bare 40-byte blob is taken as r followed by s. Any other blob must begin with the
			// 7-byte name "ssh-dss", after which the 4-byte length of the r and s data is skipped.
			if(sig_l.Available()!=40)
			{
				//	Read type
				int type = 0;
				string begin_str = sig_l.ReadStringWithLength(ref type);
				if(begin_str==null || begin_str=="" || type != 7 || begin_str != "ssh-dss")
				{
					return false;
				}
				else
				{
					sig_l.Skip(4);
				}
			}
			// r and s are 20 bytes each, read big-endian from Start; each Skip moves past one of
			// them.
			Core.BigInteger r = Core.BigInteger.FromBytes(sig_l.Data, sig_l.Start, 20);
			if(r==null) return false;
			sig_l.Skip(20);

			Core.BigInteger s = Core.BigInteger.FromBytes(sig_l.Data, sig_l.Start, 20);
			if(s==null)
			{
				return false;
			}
			sig_l.Skip(20);

			//	Step 1
			//	w = s^(-1) mod q
			Core.BigInteger w = s.Copy();
			w.ModInverse(t.Q);
			//	Step 2
			//	u1 = SHA(M) * w mod q
			byte[] hash = Core.SshSession.Sha1(ref buf);
			Core.BigInteger hM = Core.BigInteger.FromBytes(hash);
			Core.BigInteger u1 = hM.Copy();
			u1.ModMultiply(u1, w, t.Q);
			//	Step 3
			//	u2 = (r * w) mod q
			Core.BigInteger u2 = r.Copy();
			u2.ModMultiply(u2, w, t.Q);
			//	Step 4
			//	v = (((g^u1)*(y^u2 mod p)) mod p) mod q
			//	g^u1
			Core.BigInteger gu1 = t.G.Copy();
			gu1.ModPow(u1, t.P);
			//	y^u2 mod p
			Core.BigInteger yu2 = t.Y.Copy();
			yu2.ModPow(u2, t.P);
			//	(g^u1)*(y^u2 mod p)
			Core.BigInteger gu1yu2 = gu1.Copy();
			gu1yu2.ModMultiply(gu1yu2, yu2, t.P);
			//	((g^u1)*(y^u2 mod p)) mod p
			Core.BigInteger v = gu1yu2.Copy();
			// Multiplying by One modulo Q reduces the mod-P product to the range of r, giving v
			// for the comparison.
			v.ModMultiply(gu1yu2, Core.BigInteger.One(), t.Q);

			//	verify
			if(v.CompareTo(r)==0)
				return true;

			return false;
		}

		/// <summary>
		/// Asks for the SHA512 provider by name and falls back to SHA512Managed when Create returns
		/// null. If Create throws, the fallback in the same try is skipped and
		/// InvalidSettingException is thrown.
		/// </summary>
		internal static byte[] ComputeSha512(ref byte[] data, int offset, int length)
		{
			System.Security.Cryptography.SHA512 sha512 = null;
			try
			{
				sha512 = System.Security.Cryptography.SHA512.Create("System.Security.Cryptography.SHA512CryptoServiceProvider");
				if(sha512==null)
					sha512 = new System.Security.Cryptography.SHA512Managed();
			}
			catch(System.Exception){}

			if(sha512==null)
				throw new InvalidSettingException("SHA512 not available");

			return sha512.ComputeHash(data, offset, length);
		}

		override internal byte[] Sign(ref byte[] data, int offset, int length)
		{
			byte[] bb = new byte[64];

			//	Variablen
			Core.BigInteger k;
			Core.BigInteger s;
			Core.BigInteger hM;
			byte[] b_sig;
			int i;

			//	SHA-1 of M
			byte[] hash = Core.SshSession.Sha1(ref data, offset, length);
			// k is derived from 64 random bytes, hashed with SHA-512 and then reduced modulo Q.
			System.Security.Cryptography.RNGCryptoServiceProvider rand = new System.Security.Cryptography.RNGCryptoServiceProvider();
			byte[] init_seed = new byte[64];
			rand.GetBytes(init_seed);
			init_seed = ComputeSha512(ref init_seed, 0, init_seed.Length);

			//	Create random k from seed
			k = Core.BigInteger.FromBytes(init_seed, 0, 64);
			k = Core.BigInteger.Mod(k, keyParts.Q);

			//	r=(g^k mod p) mod q
			s = keyParts.G.Copy();
			s.ModPow(k, keyParts.P);
			s = s.Copy();
			// From here on s holds r = (g^k mod p) mod q; the signature's own s value is computed
			// as sss.
			s = Core.BigInteger.Mod(s, keyParts.Q);

			//	SHA-1 of M
			hM = Core.BigInteger.FromBytes(hash, 20);

			// s = (k^-1)(hM + x*r) mod q

			Core.BigInteger temp = k.Copy();
			temp.ModInverse(keyParts.Q);
			Core.BigInteger temp2 = Core.BigInteger.MultiplyAdd(keyParts.PrivateKey.Words, s.Words, hM.Words);
			Core.BigInteger sss = Core.BigInteger.MultiplyMod(temp.Words, temp2.Words, keyParts.Q.Words);
			// Layout of the 55 bytes: 4-byte length 7 at 0, the name at 4 to 10, 4-byte length 40
			// at 11 to 14, r at 15 to 34 and s at 35 to 54.
			b_sig = new byte[55];

			//	Assemble signature from r and s
			for(i=0; i<20; i++)
			{
				// GetByte(0) is the least significant byte, as in SshBuffer.WriteBigInteger, so
				// indexing 19 down to 0 writes each value big-endian into 20 bytes.
				b_sig[15 + i] = (byte)s.GetByte(19-i);
				b_sig[35 + i] = (byte)sss.GetByte(19-i);
			}

			//	Attach type
			BitTransform.Put32Bit(7, b_sig, 0);
			System.Text.Encoding.ASCII.GetBytes("ssh-dss", 0, 7, b_sig, 4);

			//	Attach length
			BitTransform.Put32Bit(40, b_sig, 11);

			return b_sig;
		}
	}

	/// <summary>
	/// ECDSA verification over a NIST curve, where the subclass sets AlgorithmName, the curve name
	/// and the hash. Only a public key is held, so ReadPrivateKey fails, and Sign and the writers
	/// return null.
	/// </summary>
	class EcdsaKey : Core.KeyAlgorithm
	{
		protected Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters publicKey = null;
		protected string curve;
		protected System.Security.Cryptography.HashAlgorithm hash;
		//	Konstruktor
		internal EcdsaKey():base()
		{
		}

		override internal bool ReadPublicKey(ref Core.SshBuffer l)
		{
			string ss = l.ReadString();
			if(ss != AlgorithmName)
				return false;

			// The curve identifier string is read only to move past it; the curve itself comes
			// from the curve field.
			string ident = l.ReadString();
			long do1 = l.ReadUInt32();
			byte[] do2 = l.ReadBytes((int)do1);

			//	Point 04|X|Y, X and Y as long as the curve's field size
			Org.BouncyCastle.Asn1.X9.X9ECParameters key = Org.BouncyCastle.Asn1.Nist.NistNamedCurves.GetByName(curve);
			publicKey = new Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters(key.Curve.DecodePoint(do2), new Org.BouncyCastle.Crypto.Parameters.ECDomainParameters(key));

			return true;
		}

		override internal bool ReadPublicKeyBlob(ref Core.SshBuffer l)
		{
			return this.ReadPublicKey(ref l);
		}
		
		override internal bool ReadPrivateKey(ref Core.SshBuffer l)
		{
			return false;
		}

		override internal Core.SshBuffer WritePublicKey()
		{
			return null;
		}

		override internal Core.SshBuffer WritePublicKeyBlob()
		{
			return this.WritePublicKey();
		}

		override internal Core.SshBuffer WritePrivateKey()
		{
			return null;
		}

		/// <summary>
		/// The blob holds the name, then a length-prefixed inner blob with r and s as
		/// length-prefixed big-endian integers. Any other leading name leaves retVal false.
		/// </summary>
		override internal bool Verify(ref byte[] data, ref byte[] signature)
		{
			bool retVal = false;
			Core.SshBuffer sig = new Core.SshBuffer();
			sig.WriteBytes(ref signature);

			string ss = sig.ReadString();
			if(ss==AlgorithmName)
			{
				long do1 = sig.ReadUInt32();
				byte[] vvv = sig.ReadBytes((int)do1);

				Core.SshBuffer aa = new Core.SshBuffer();
				aa.WriteBytes(ref vvv);
				do1 = aa.ReadUInt32();
				byte[] r_temp = aa.ReadBytes((int)do1);
				do1 = aa.ReadUInt32();
				byte[] s_temp = aa.ReadBytes((int)do1);

				//	r and s are mpints; the hash is the curve's (SHA-256 for nistp256, SHA-384 for nistp384)
				Org.BouncyCastle.Crypto.Signers.ECDsaSigner signer = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
				signer.Init(false, publicKey);
				// BigInteger(1, bytes) reads r and s as unsigned magnitudes, so a leading 0x00
				// sign byte does no harm. All of data is hashed with the subclass's hash before
				// verifying.
				retVal = signer.VerifySignature(hash.ComputeHash(data), new Org.BouncyCastle.Math.BigInteger(1, r_temp), new Org.BouncyCastle.Math.BigInteger(1, s_temp));
			}

			return retVal;
		}

		override internal byte[] Sign(ref byte[] data, int offset, int length)
		{
			return null;
		}
	}
}

namespace Algorithms
{
	/// <summary>
	/// Sets the SSH name, the curve name looked up in NistNamedCurves and the matching hash;
	/// ReadPublicKey and Verify rely on all three.
	/// </summary>
	class EcdsaP256Key : Blowfish.EcdsaKey
	{
		internal EcdsaP256Key():base()
		{
			AlgorithmName = "ecdsa-sha2-nistp256";
			curve = "P-256";
			hash = new System.Security.Cryptography.SHA256Managed();
		}
	}

	class EcdsaP384Key : Blowfish.EcdsaKey
	{
		internal EcdsaP384Key():base()
		{
			AlgorithmName = "ecdsa-sha2-nistp384";
			curve = "P-384";
			hash = new System.Security.Cryptography.SHA384Managed();
		}
	}
}

namespace Blowfish
{
	/// <summary>
	/// Ed25519 keys are held as raw bytes. The public blob is the name, uint32 32 and the 32-byte
	/// key; the private blob is that followed by uint32 64 and the 64-byte private key, as the
	/// writers lay them out.
	/// </summary>
	class Ed25519Key : Core.KeyAlgorithm
	{
		const int PublicKeySize = 32;
		const int PrivateKeySize = 64;
		const int SignatureSize = 64;

		byte[] publicKey = new byte[32];
		byte[] privateKey = new byte[64];
		//	Konstruktor
		internal Ed25519Key():base()
		{
			AlgorithmName = "ssh-ed25519";
		}
		override internal bool ReadPublicKey(ref Core.SshBuffer l)
		{
			if(l.ReadString() != AlgorithmName)
				return false;
			else if(l.ReadUInt32() == 32)
			{
				// Reached only when the length field is exactly 32; on any other value the length
				// has already been consumed and false is returned.
				publicKey = l.ReadBytes(32);
				return true;
			}
			return false;
		}

		override internal bool ReadPublicKeyBlob(ref Core.SshBuffer l)
		{
			return this.ReadPublicKey(ref l);
		}
		override internal bool ReadPrivateKey(ref Core.SshBuffer l)
		{
			if(l.ReadString() != AlgorithmName)
				return false;
			else
			{
				if(l.ReadUInt32() == 32)
				{
					// publicKey is replaced here even if the private-key length check that follows
					// then fails.
					publicKey = l.ReadBytes(32);
					if(l.ReadUInt32() == 64)
					{
						privateKey = l.ReadBytes(64);
						return true;
					}
				}
			}
			return false;
		}
		override internal Core.SshBuffer WritePublicKey()
		{
			Core.SshBuffer l = new Core.SshBuffer();
			l.WriteUtf8String(AlgorithmName);
			l.WriteUInt32(32);
			l.WriteBytes(ref publicKey);
			return l;
		}
		override internal Core.SshBuffer WritePublicKeyBlob()
		{
			return this.WritePublicKey();
		}
		override internal Core.SshBuffer WritePrivateKey()
		{
			Core.SshBuffer l = this.WritePublicKey();
			l.WriteUInt32(64);
			l.WriteBytes(ref privateKey);
			return l;
		}
		override internal bool Verify(ref byte[] data, ref byte[] signature)
		{
			Core.SshBuffer l = new Core.SshBuffer();
			// The signature blob must be the name, uint32 64 and the 64-byte signature, which is
			// checked over all of data with the stored public key.
			l.WriteRange(ref signature, 0, signature.Length);
			
			string iit = l.ReadString();
			if(iit != AlgorithmName)
				return false;
			else if(l.ReadUInt32() == 64)
			{
				byte[] ed = l.ReadBytes(64);
				return Core.Ed25519Verifier.Verify(ed, 0, data, 0, data.Length, publicKey, 0);
			}
			return false;
		}
		override internal byte[] Sign(ref byte[] data, int offset, int length)
		{
			return null;
		}
	}

	/// <summary>
	/// RSA keys whose hash, digestInfo byte table and hashLength are chosen per class; this base
	/// uses SHA-1 with a 20-byte hash under "ssh-rsa". Verify and Sign place 0x01, a run of 0xff,
	/// the digestInfo table and the hash into a block the size of the modulus.
	/// </summary>
	class RsaKey : Core.KeyAlgorithm
	{
		protected System.Security.Cryptography.HashAlgorithm hashAlgorithm = null;
		protected byte[] digestInfo;
		protected int digestInfoLength = 0;
		protected RsaKey.RsaKeyParts keyParts;
		protected int hashLength = 0;

		protected struct RsaKeyParts
		{
			//	Variablen
			internal Core.BigInteger PublicExponent;
			internal Core.BigInteger Modulus;
			internal Core.BigInteger PrivateExponent;
			internal Core.BigInteger Prime1;
			internal Core.BigInteger Prime2;
			internal Core.BigInteger Exponent1;
			internal Core.BigInteger Exponent2;
			internal Core.BigInteger Coefficient;
		}

		//	Konstruktor
		internal RsaKey():base()
		{
			AlgorithmName = "ssh-rsa";
			byte[] p = new byte[]
			{
				0x00, 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B,
				0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14
			};
			digestInfo = p;
			digestInfoLength = digestInfo.Length;
			hashLength = 20;

			hashAlgorithm = new System.Security.Cryptography.SHA1CryptoServiceProvider();
		}

		/// <summary>
		/// Reads the modulus before the exponent, while ReadPublicKeyBlob reads the exponent first.
		/// WritePublicKey and WritePublicKeyBlob use the same two orders, so each reader must be
		/// paired with its own writer.
		/// </summary>
		override internal bool ReadPublicKey(ref Core.SshBuffer l)
		{
			string l1 = l.ReadString();
			if(l1!="ssh-rsa")
				return false;

			keyParts.Modulus = l.ReadBigInteger();
			keyParts.PublicExponent = l.ReadBigInteger();

			if(keyParts.PublicExponent==null || keyParts.Modulus==null)
				return false;

			return true;
		}

		override internal bool ReadPublicKeyBlob(ref Core.SshBuffer l)
		{
			string l1 = l.ReadString();
			if(l1!="ssh-rsa")
				return false;

			keyParts.PublicExponent = l.ReadBigInteger();
			keyParts.Modulus = l.ReadBigInteger();

			if(keyParts.PublicExponent==null || keyParts.Modulus==null)
				return false;

			return true;
		}

		/// <summary>
		/// The order is PrivateExponent, Prime1, Prime2, Exponent1, Exponent2 and Coefficient, the
		/// same order WritePrivateKey writes.
		/// </summary>
		override internal bool ReadPrivateKey(ref Core.SshBuffer l)
		{
			keyParts.PrivateExponent = l.ReadBigInteger();
			keyParts.Prime1 = l.ReadBigInteger();
			keyParts.Prime2 = l.ReadBigInteger();
			keyParts.Exponent1 = l.ReadBigInteger();
			keyParts.Exponent2 = l.ReadBigInteger();
			keyParts.Coefficient = l.ReadBigInteger();
			if(keyParts.PrivateExponent==null || keyParts.Prime1==null || keyParts.Prime2==null || keyParts.Exponent1==null || keyParts.Exponent2==null || keyParts.Coefficient==null)
				return false;

			return true;
		}

		override internal Core.SshBuffer WritePublicKey()
		{
			Core.SshBuffer l = new Core.SshBuffer();
			l.WriteUtf8String("ssh-rsa");
			l.WriteBigInteger(keyParts.Modulus);
			l.WriteBigInteger(keyParts.PublicExponent);
			return l;
		}

		override internal Core.SshBuffer WritePublicKeyBlob()
		{
			Core.SshBuffer l = new Core.SshBuffer();
			l.WriteUtf8String("ssh-rsa");
			l.WriteBigInteger(keyParts.PublicExponent);
			l.WriteBigInteger(keyParts.Modulus);
			return l;
		}

		override internal Core.SshBuffer WritePrivateKey()
		{
			Core.SshBuffer l = new Core.SshBuffer();
			//	Variablen
			l.WriteBigInteger(keyParts.PrivateExponent);
			l.WriteBigInteger(keyParts.Prime1);
			l.WriteBigInteger(keyParts.Prime2);
			l.WriteBigInteger(keyParts.Exponent1);
			l.WriteBigInteger(keyParts.Exponent2);
			l.WriteBigInteger(keyParts.Coefficient);
			return l;
		}
		
		override internal bool Verify(ref byte[] data, ref byte[] signature)
		{
			Core.SshBuffer l = new Core.SshBuffer();
			l.WriteBytes(ref signature);
			string l1 = l.ReadString();
			if(l1 != AlgorithmName)
				return false;

			Core.BigInteger S = l.ReadBigInteger();
			if(S == null)
				return false;
			S.ModPow(keyParts.PublicExponent, keyParts.Modulus);
		
			// Every check runs and can only clear b1, so the result is true only when all bytes
			// match.
			bool b1 = true;

			// h is the modulus length in bytes. With a 2048-bit modulus and SHA-1, h is 256: byte
			// 255 must be 0, byte 254 must be 1, bytes 253 down to 36 must be 0xff, bytes 35 down
			// to 20 hold digestInfo (whose first entry 0x00 ends the 0xff run) and bytes 19 down
			// to 0 hold the hash.
			int h = (keyParts.Modulus.BitLength()+7)/8;

			//	Checks
			if(S.GetByte(h-1) != 0)
				b1 = false;
			if(!(S.GetByte(h-2) == 0x01))
				b1 = false;
			for(int h1 = (h-3); h1>=hashLength+digestInfoLength; h1--)
			{
				if(!(S.GetByte(h1) == 0xff))
					b1 = false;
			}
			for(int h1 = (hashLength + digestInfoLength - 1), i1 = 0; h1>=hashLength; h1--, i1++)
			{
				if(!(S.GetByte(h1) == digestInfo[i1]))
					b1 = false;
			}

			hashAlgorithm.Initialize();
			byte[] buff = hashAlgorithm.ComputeHash(data, 0, data.Length);

			for(int h1 = (hashLength - 1); h1>=0; h1--)
			{
				// h1 counts down while the byte index counts up, so the last hash byte is compared
				// with GetByte(0).
				if(!(S.GetByte(hashLength - 1 - h1)==buff[h1]))
					b1 = false;
			}
			return b1;
		}

		override internal byte[] Sign(ref byte[] data, int offset, int length)
		{
			RsaKey.RsaKeyParts t = keyParts;
			hashAlgorithm.Initialize();
			byte[] buff = hashAlgorithm.ComputeHash(data, offset, length);
			// The block is one byte shorter than the modulus, so the 0x00 that leads the padding
			// is implied by the size of the number. With a 2048-bit modulus and SHA-1, byt is 255,
			// 0xff fills bytes 1 to 218, digestInfo fills 219 to 234 and the hash fills 235 to
			// 254.
			int byt = (t.Modulus.BitLength()-1)/8;
			byte[] res = new byte[byt];

			res[0] = 1;

			int hr = hashAlgorithm.HashSize/8;
			//	0xff padding bytes
			int count1;
			for(count1=1; count1<(byt-hr-digestInfoLength); count1++)
				res[count1] = 0xff;

			count1 = byt - hr - digestInfoLength;
			for(int count2 = 0; count1<(byt-hr); count1++, count2++)
				res[count1] = digestInfo[count2];

			count1 = byt - hr;
			for(int count2 = 0; count1 < byt; count1++, count2++)
				res[count1] = buff[count2];

			//	Convert
			Core.BigInteger S = Core.BigInteger.FromBytes(res);

			Core.BigInteger res_s = S.Copy();
			res_s.ModPow(t.PrivateExponent, t.Modulus);

			//	Bit Length of result value
			byt = (res_s.BitLength() + 7) / 8;

			//	Length of name + name + length of value + value
			res = new byte[4 + AlgorithmName.Length + 4 + byt];

			//	Leangth
			BitTransform.Put32Bit(AlgorithmName.Length, res, 0);

			//	Value
			System.Text.Encoding.ASCII.GetBytes(AlgorithmName, 0, AlgorithmName.Length, res, 4);

			//	Ganze Length
			BitTransform.Put32Bit(byt, res, 4 + AlgorithmName.Length);

			//	Value
			for(count1=0; count1<byt; count1++)
				res[4 + AlgorithmName.Length + 4 + count1] = (byte)(res_s.GetByte(byt-1-count1));

			// The blob is the name length, the name, the value length and the value big-endian.
			// The value length comes from the result's own bit length, so leading zero bytes are
			// dropped and no sign byte is added.
			return res;
		}
	}
}

namespace Algorithms
{
	//	Sha-2
	class RsaSha256Key : Blowfish.RsaKey
	{
		//	Konstruktor
		public RsaSha256Key()
		{
			AlgorithmName = "rsa-sha2-256";
			byte[] p = new byte[]
			{
				0x00, 0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60,
				0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01,
				0x05, 0x00, 0x04, 0x20
			};
			digestInfo = p;
			digestInfoLength = digestInfo.Length;
			hashLength = 32;

			hashAlgorithm = new System.Security.Cryptography.SHA256CryptoServiceProvider();
		}

		/// <summary>
		/// Accepts "ssh-rsa" as well as this class's own name at the head of the blob, so an
		/// ssh-rsa public key loads into this signer. The exponent is read before the modulus, as
		/// in the base blob reader.
		/// </summary>
		override internal bool ReadPublicKeyBlob(ref Core.SshBuffer l)
		{
			string l1 = l.ReadString();
			if(l1!="ssh-rsa" && l1 != AlgorithmName)
				return false;

			keyParts.PublicExponent = l.ReadBigInteger();
			keyParts.Modulus = l.ReadBigInteger();

			if(keyParts.PublicExponent==null || keyParts.Modulus==null)
				return false;

			return true;
		}
	}

	class RsaSha512Key : Blowfish.RsaKey
	{
		//	Konstruktor
		public RsaSha512Key()
		{
			AlgorithmName = "rsa-sha2-512";
			byte[] p = new byte[]
			{
				0x00, 0x30, 0x51, 0x30, 0x0D, 0x06, 0x09, 0x60,
				0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x03,
				0x05, 0x00, 0x04, 0x40
			};
			digestInfo = p;
			digestInfoLength = digestInfo.Length;
			hashLength = 64;

			hashAlgorithm = new System.Security.Cryptography.SHA512CryptoServiceProvider();
		}

		override internal bool ReadPublicKeyBlob(ref Core.SshBuffer l)
		{
			string l1 = l.ReadString();
			if(l1!="ssh-rsa" && l1 != AlgorithmName)
				return false;

			keyParts.PublicExponent = l.ReadBigInteger();
			keyParts.Modulus = l.ReadBigInteger();

			if(keyParts.PublicExponent==null || keyParts.Modulus==null)
				return false;

			return true;
		}
	}
}
