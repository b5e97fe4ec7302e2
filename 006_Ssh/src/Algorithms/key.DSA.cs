/*
 * Implements the ssh-dss key type. It fills a DSA key from SSH buffers, writes the same values
 * back out as blobs, checks signatures and signs data. ReadPublicKey must run before
 * ReadPrivateKey on the same buffer, because the private read takes only the one value that
 * follows the public ones. The agent forms reuse the public ones unchanged. VerifySignature needs
 * only the public values, while Sign needs all five.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ssh.Core;
namespace Ssh.Algorithms
{
	/// <summary>
	/// A signiture key. 
	/// </summary>
	internal class DssKey:KeyAlgorithm
	{
        /// <summary>
        /// Prime, SubPrime, Generator and PublicValue are set by ReadPublicKey and PrivateValue by
        /// ReadPrivateKey; because this is a struct, the copy VerifySignature takes holds the
        /// references current at that moment.
        /// </summary>
        private struct DssKeyParts
        {
            internal BigNumber Prime, SubPrime;
            internal BigNumber Generator, PublicValue;
            internal BigNumber PrivateValue;
        }
        private DssKeyParts keyParts;
		/// <summary>
		/// Creates a signiture key.
		/// </summary>
		internal DssKey():base()
		{
			Name="ssh-dss";
		}
		internal override bool ReadAgentKey(ref SshBuffer buffer)
		{
			return ReadPublicKey(ref buffer);
		}
		internal override bool ReadPublicKey(ref SshBuffer buffer)
		{
			var o=buffer.E();
			if(o!="ssh-dss") return false;
            keyParts.Prime = buffer.e();
            keyParts.SubPrime = buffer.e();
            keyParts.Generator = buffer.e();
            keyParts.PublicValue = buffer.e();
            if (keyParts.Prime == null || keyParts.SubPrime == null || keyParts.Generator == null || keyParts.PublicValue == null) return false;
			return true;
		}
		internal override bool ReadPrivateKey(ref SshBuffer buffer)
		{ 
            keyParts.PrivateValue = buffer.e();
            if (keyParts.PrivateValue == null ) return false;
            return true;
		}
		internal override SshBuffer GetAgentBlob()
		{
			return GetPublicBlob();
		}
		internal override SshBuffer GetPublicBlob()
		{
			SshBuffer r=new SshBuffer();
			r.a(Name);
			r.A(keyParts.Prime);
            r.A(keyParts.SubPrime);
            r.A(keyParts.Generator);
            r.A(keyParts.PublicValue);
			return r;
		}
        internal override SshBuffer GetPrivateBlob()
        {
            var r = new SshBuffer();
            // Holds only PrivateValue, so a complete key is the public blob followed by this one,
            // matching the read order of ReadPublicKey then ReadPrivateKey.
            r.A(keyParts.PrivateValue);
            return r;
        }
        internal override bool VerifySignature(ref byte[] data, ref byte[] signature)
        {
			DssKeyParts parts=keyParts;
			if(parts.Prime==null) return false;
			var reader = new SshBuffer();
            reader.A(ref signature);
            // Two layouts are accepted. When reader.A() yields 40, the bytes are r then s
            // directly; otherwise a 7-character name equal to ssh-dss must come first, followed by
            // a call to reader.A(4).
            if ((reader.A() != 40))
            {
				int nameLength=0;
				var name=reader.A(ref nameLength);
				if((name==null)||(name=="")||(nameLength!=7)) return false;
				if(name!="ssh-dss") return false;
				reader.A(4);
			}           
            // r and s are 20 bytes each, taken from reader.xd at reader.xe, with reader.A(20)
            // called after each so that s comes from the next 20 bytes.
            BigNumber r = BigNumber.A(ref reader.xd, reader.xe, 20);
            if (r == null) return false;
			reader.A(20);
            BigNumber s = BigNumber.A(ref reader.xd, reader.xe, 20);
            if (s == null) return false; 
            reader.A(20);
            // The steps follow DSA verification: w comes from s and SubPrime, u1 from the data's
            // hash and w, u2 from r and w, and v from Generator with u1 and PublicValue with u2
            // under Prime, then SubPrime; only v equal to r passes.
            BigNumber w = s.b();
            w.a(parts.SubPrime);
			var hash=BufferHelpers.B(ref data);
            BigNumber hashValue = BigNumber.A(ref hash);
            BigNumber u1 = hashValue.b();
            u1.A(u1, w, parts.SubPrime);
            BigNumber u2 = r.b();
            u2.A(u2, w, parts.SubPrime);
			var gu1=parts.Generator.b();
			gu1.A(u1, parts.Prime);
            BigNumber yu2 = parts.PublicValue.b();
            yu2.A(u2, parts.Prime);
			var product=gu1.b();
			product.A(product, yu2, parts.Prime);
            BigNumber v = product.b();
            v.A(product, BigNumber.a(), parts.SubPrime);
			if(v.CompareTo(r)==0) return true;
			return false;
        }
        internal static byte[] Sha512Hash(ref byte[] data, int offset, int count)
        {
			System.Security.Cryptography.SHA512 h=new SHA512Managed();
			return h.ComputeHash(data, offset, count);
		}
        internal override byte[] Sign(ref byte[] data, int offset, int count, int flags)
        {
            BigNumber seed, nonce, power, r, hashValue, inverse, sum, s;
            byte[] signature;
            int l;
            byte[] hash = BufferHelpers.rf(ref data, offset, count);
			// The nonce seed is 64 bytes from the system RNG passed through SHA-512, so seed is
			// built from exactly the 64-byte digest.
			var rng=new System.Security.Cryptography.RNGCryptoServiceProvider();
			var random=new byte[64];
			rng.GetBytes(random);
			random=Sha512Hash(ref random, 0, random.Length);
            seed = BigNumber.A(ref random, 0, 64);

            nonce = BigNumber.c(seed, keyParts.SubPrime);
			power=keyParts.Generator.b(); power.A(nonce, keyParts.Prime);
            r = BigNumber.c(power, keyParts.SubPrime);

            hashValue = BigNumber.A(ref hash, 20);
            inverse = nonce.b();
            inverse.a(keyParts.SubPrime);
            sum = BigNumber.B(keyParts.PrivateValue.abv, r.abv, hashValue.abv);
            s = BigNumber.a(inverse.abv, sum.abv, keyParts.SubPrime.abv);
            // The default layout is 55 bytes: a 4-byte field at 0, the ASCII ssh-dss at 4, a
            // 4-byte field at 11, r at 15 and s at 35, each written from index 19 down to 0.
            signature = new byte[55];
            l = 0;
            while (l < 20)
            {
                signature[15 + l] = (byte)r.a(19 - l);
                signature[35 + l] = (byte)s.a(19 - l);
                l += 1;
            }

            // With SignFlagExtended (2) set, the result is only the 40 bytes r then s; other flag
            // bits leave the named layout.
            if ((flags & 0x2) > 0)
            {
                signature = new byte[40];
                l = 0;
                while (l < 20)
                {
                    signature[l] = (byte)r.a(19 - l);
                    signature[20 + l] = (byte)s.a(19 - l);
                    l += 1;
                }
            }
            else
            {
                SshWriter.A((long)7, ref signature, 0);
                System.Text.Encoding.ASCII.GetBytes("ssh-dss", 0, 7, signature, 4);
                SshWriter.A((long)40, ref signature, 11);
            }
            return signature;
        }
    }
}
