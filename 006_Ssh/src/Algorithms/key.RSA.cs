/*
 * Implements RSA keys with PKCS#1 v1.5-style signatures. The public values travel as exponent then
 * modulus under ssh-rsa, the agent form as modulus then exponent, and the six private values
 * follow the public ones. Sign pads the data's hash with 0xFF filler and DigestPrefix.
 * VerifySignature checks the value taken from the signature against that layout byte by byte. The
 * digest settings are protected so subclasses can change the hash.
 */
using System.Text;
using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
	/// <summary>
	/// A signiture key. 
	/// </summary>
	internal class RsaKey:KeyAlgorithm
	{
        private struct RsaKeyParts
        {
            internal BigNumber Modulus, PublicExponent;
            internal BigNumber PrivateExponent, Prime1;
            internal BigNumber Prime2, Exponent1;
            internal BigNumber Exponent2, Coefficient;
        }
        private RsaKeyParts keyParts;
		/// <summary>
		/// DigestLength must equal the Hasher's output size (20 for SHA-1), because Sign sizes the
		/// hash from Hasher.HashSize while VerifySignature uses DigestLength.
		/// </summary>
		protected byte[] DigestPrefix;
		protected int DigestPrefixLength=0;
		protected int DigestLength=0;
		protected System.Security.Cryptography.HashAlgorithm Hasher=null;
		internal RsaKey():base()
		{
			Name="ssh-rsa";
			byte[] x =  { 0x00, 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2B, 0x0E, 0x03, 0x02, 0x1A, 0x05, 0x00, 0x04, 0x14 };
			DigestPrefix = x;
			DigestPrefixLength = DigestPrefix.Length;
			DigestLength = 0x14;
			this.Hasher = new SHA1CryptoServiceProvider();
		}
		internal override bool ReadPublicKey(ref SshBuffer buffer)
		{
			var p = buffer.E();
			if (p != "ssh-rsa") return false;
            keyParts.PublicExponent = buffer.e();
            keyParts.Modulus = buffer.e();
            if (keyParts.Modulus == null || keyParts.PublicExponent == null) return false;
			return true;
		}
		/// <summary>
		/// Same checks as ReadPublicKey, but the values come in the opposite order, matching
		/// GetAgentBlob.
		/// </summary>
		internal override bool ReadAgentKey(ref SshBuffer buffer)
		{
			string p = buffer.E();
			if(p!="ssh-rsa")return false;
            keyParts.Modulus = buffer.e();
            keyParts.PublicExponent = buffer.e();
            if (keyParts.Modulus == null || keyParts.PublicExponent == null)return false;
			return true;
		}
		/// <summary>
		/// All six values are taken before any is checked, so a failed read can leave some fields
		/// set.
		/// </summary>
		internal override bool ReadPrivateKey(ref SshBuffer buffer)
		{
			keyParts.PrivateExponent=buffer.e(); keyParts.Prime1=buffer.e(); keyParts.Prime2=buffer.e(); keyParts.Exponent1=buffer.e(); keyParts.Exponent2=buffer.e(); keyParts.Coefficient=buffer.e();
            if (keyParts.PrivateExponent == null || keyParts.Prime1 == null ) return false;
            if (keyParts.Prime2 == null || keyParts.Exponent1 == null ) return false;
            if (keyParts.Exponent2 == null || keyParts.Coefficient == null ) return false;
			return true;
		}
		internal override SshBuffer GetPublicBlob()
		{
			var r = new SshBuffer();
			r.a("ssh-rsa");
			r.A(keyParts.PublicExponent);
            r.A(keyParts.Modulus);
			return r;
		}
		internal override SshBuffer GetAgentBlob()
		{
			var r=new SshBuffer();
			r.a(("ssh-rsa"));
			r.A(keyParts.Modulus);
            r.A(keyParts.PublicExponent);
			return r;
		}
        internal override SshBuffer GetPrivateBlob()
        {
            var r = new SshBuffer();
            r.A(keyParts.PrivateExponent);
            r.A(keyParts.Prime1);
            r.A(keyParts.Prime2);
            r.A(keyParts.Exponent1);
            r.A(keyParts.Exponent2);
            r.A(keyParts.Coefficient);
            return r;
        }
        internal override bool VerifySignature(ref byte[] data, ref byte[] signature)
        {
			var reader = new SshBuffer();
            reader.A(ref signature);
			var name = reader.E();
			// The name is checked against Name rather than ssh-rsa, so subclasses expect their own
			// algorithm name here while key blobs still say ssh-rsa.
			if(name!=Name)return false;
			int n,m;
            var decoded = reader.e();
            if (decoded == null) return false;
            decoded.A(keyParts.Modulus, keyParts.PublicExponent);
            // valid is cleared instead of returning early, so every position is examined.
            bool valid=true;
            var length = (keyParts.PublicExponent.c() + 7) / 8;
			// decoded.a is indexed downward from length-1: that position must be 0 and the next
			// must be 1. With SHA-1 (20) and the 16-byte prefix, 0xFF is then required down to
			// index 36, the prefix at 35..20 and the hash at 19..0, with hash[n] compared to
			// position 19-n.
			if(decoded.a(length-1)!=0) valid=false;
			if(!((int)decoded.a(length-2)==1)) valid=false;
			n=length-3;
			while(n>=DigestLength+DigestPrefixLength)
			{
				if(!(decoded.a(n)==0xFF)) valid=false;
				n--;
			}
			n=DigestLength+DigestPrefixLength-1;
			m=0;
			while(n>=DigestLength)
			{
				if(!((int)decoded.a(n)==DigestPrefix[m])) valid=false;
				n--;
				m++;
			}
			Hasher.Initialize();
			var hash=Hasher.ComputeHash(data, 0, data.Length);
			n=DigestLength-1;
			while(n>=0)
			{
				if(!((int)decoded.a(DigestLength - 1 - n)==(int)hash[n])) valid=false;
				n--;
			}
			return valid;
        } 
        internal override byte[] Sign(ref byte[] data, int offset, int count, int flags)
        {
			RsaKeyParts parts=keyParts;
			byte[] block;
			int length, m;
            BigNumber message = null;
            BigNumber signed = null;
			Hasher.Initialize(); var hash = Hasher.ComputeHash(data, offset, count);
            length=(parts.PublicExponent.c()-1)/8;
			block=new byte[length];
			block[0]=(byte)1;
			var hashLength=Hasher.HashSize/8;
			m=1;
			// block[0] is 1, then 0xFF filler, then DigestPrefix and the hash fill the last bytes;
			// with SHA-1 and a 16-byte prefix the filler covers indices 1 to length-37.
			while(m<length-hashLength-DigestPrefixLength) {block[m]=(byte)0xFF; m++;}
			m=length-hashLength-DigestPrefixLength;
			var r=0;
			while(m<length-hashLength) {block[m]=DigestPrefix[r]; m++; r++;}
			m=length-hashLength;
			r=0;
			while(m<length) {block[m]=(byte)hash[r]; m++; r++;}
            message = BigNumber.A(ref block);
            signed = message.b();
            signed.A(parts.PrivateExponent, parts.PublicExponent);
            length = (signed.c() + 7) / 8; 
            // The layout is a 4-byte field, the ASCII Name, a 4-byte field holding length, then
            // the signature bytes from signed.a(length-1) down; for ssh-rsa that totals 15 +
            // length bytes.
            block = new byte[0x4 + Name.Length + 0x4 + length];
            SshWriter.A((long)Name.Length, ref block, 0);
            System.Text.Encoding.ASCII.GetBytes(Name, 0, Name.Length, block, 0x4);
            SshWriter.A((long)length, ref block, 0x4 + Name.Length);
            m = 0;
            while (m < length)
            {
                block[0x4 + Name.Length + 0x4 + m] = (byte)signed.a(length - 1 - m);
                m += 1;
            }
			return block;
		}
	}
}
