/*
 * Implements the ssh-ed25519 key type with a 32-byte public key and a 64-byte private key, each
 * preceded in the buffer by a length that must match exactly. The private blob is the public blob
 * with the private length and bytes appended, and ReadPrivateKey reads that same layout from its
 * start, name included. VerifySignature hands the 64 signature bytes, the data and the public key
 * to Ed25519Core.A.
 */
using System.Security.Cryptography;
using Ssh.Core;
namespace Ssh.Algorithms
{
	internal class Ed25519Key : KeyAlgorithm//Ed25519 
	{
        private const int PublicKeyLength = 32;
        private const int PrivateKeyLength = 64;
        private const int SignatureLength = 64; 
        /// <summary>
        /// Both arrays start zeroed at full length and are replaced whole by the reads.
        /// </summary>
        private byte[] publicKey = new byte[PublicKeyLength];
        private byte[] privateKey = new byte[PrivateKeyLength];
        internal Ed25519Key():base()
        {
            Name = "ssh-ed25519";
        }
        internal override bool ReadPublicKey(ref SshBuffer buffer)
        {
            if (((SshBuffer)buffer).E() != this.Name) return false;
            // A length other than 32 fails before any key bytes are taken, so publicKey keeps its
            // previous contents.
            if (((SshBuffer)buffer).D() != (long)PublicKeyLength) return false;
            this.publicKey = ((SshBuffer)buffer).B(PublicKeyLength);
            return true;
        }
        internal override bool ReadAgentKey(ref SshBuffer buffer)
        {
            return ReadPublicKey(ref buffer);
        }
        internal override bool ReadPrivateKey(ref SshBuffer buffer)
        {
            if (((SshBuffer)buffer).E() != this.Name) return false;
            if (((SshBuffer)buffer).D() != (long)PublicKeyLength) return false;
            this.publicKey = ((SshBuffer)buffer).B(PublicKeyLength);
            if (((SshBuffer)buffer).D() != (long)PrivateKeyLength) return false;
            this.privateKey = ((SshBuffer)buffer).B(PrivateKeyLength);
            return true;
        }
        internal override SshBuffer GetPublicBlob()
        {
            var blob = new SshBuffer();
            blob.a(this.Name);
            blob.A((long)PublicKeyLength);
            blob.A(ref publicKey);
            return blob;
        }
        internal override SshBuffer GetAgentBlob()
        {
            return GetPublicBlob();
        }
        internal override SshBuffer GetPrivateBlob()
        {
            var blob = GetPublicBlob();
            blob.A((long)PrivateKeyLength);
            blob.A(ref privateKey);
            return blob;
        }
        internal override bool VerifySignature(ref byte[] data, ref byte[] signature)
        {
            var reader = new SshBuffer();
            reader.A(ref signature, 0, signature.Length);
            var k = reader.E();
            if (k != this.Name) return false;
            // The signature blob must carry this key's name followed by a count of 64 before the
            // signature bytes.
            if (reader.D() != (long)PrivateKeyLength) return false;
            var c = reader.B(PrivateKeyLength);
            return Ed25519Core.A(c, 0, data, 0, data.Length, publicKey, 0);
        }
        internal override byte[] Sign(ref byte[] data, int offset, int count, int flags)
        {
            return null;
        }
	}
}
