/*
 * Performs elliptic-curve Diffie-Hellman over P-256 or P-384 through CNG, and turns the shared
 * secret into an exchange hash and key streams by hashing it between prefix and suffix bytes built
 * by the caller. Each subclass constructor picks the curve and a matching hash. Each subclass also
 * supplies WrapPublicKey, which puts a raw peer key back behind an eight-byte blob header.
 * DeriveSharedSecret must run first, because it imports the peer key into the peerKey field that
 * every DeriveKeyStream call then reuses. GetPublicKeyBytes gives the local key without its
 * header, which is the form written into the hashed data.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using SolvaFen.Exceptions.FtpDLX; 
using Checksums;

#region KEX primitives

namespace App.SecureSocket
{
    class EcdhP256KeyDerivation : EcdhKeyDerivationBase
    {
        internal EcdhP256KeyDerivation()
        {
            // Each instance creates a fresh CNG key pair. With the Hash derivation function,
            // DeriveKeyMaterial returns SHA-256 over SecretPrepend, then the raw shared secret,
            // then SecretAppend.
            ecdh = new ECDiffieHellmanCng(CngKey.Create(CngAlgorithm.ECDiffieHellmanP256));
            ecdh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
            ecdh.HashAlgorithm = CngAlgorithm.Sha256;

            // Used only for its HashSize, which sets the length fields and the 32-byte step of
            // DeriveKeyStream.
            hashAlgorithm = new SHA256CryptoServiceProvider();
        }

        internal override byte[] WrapPublicKey(ref byte[] key)
        {
            // Builds the eight-byte header followed by the raw key, which is the layout
            // DeriveSharedSecret passes to FromByteArray as an EccPublicBlob. For example, a
            // 64-byte key yields a 72-byte blob.
            byte[] blob = new byte[key.Length + 8];

            blob[0] = 0x45;
            blob[1] = 0x43;
            blob[2] = 0x4B;
            blob[3] = 0x31;
            blob[4] = 0x20;
            blob[5] = 0x00;
            blob[6] = 0x00;
            blob[7] = 0x00;
            Array.Copy(key, 0, blob, 8, key.Length);

            return blob; 
        }
    }


    class EcdhP384KeyDerivation : EcdhKeyDerivationBase
    {
        internal EcdhP384KeyDerivation()
        {
            // Same pairing as the P-256 class but with P-384 and SHA-384, so every hash-sized
            // field is 48 bytes.
            ecdh = new ECDiffieHellmanCng(CngKey.Create(CngAlgorithm.ECDiffieHellmanP384));
            ecdh.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
            ecdh.HashAlgorithm = CngAlgorithm.Sha384;

            hashAlgorithm = new SHA384CryptoServiceProvider();
        }

        internal override byte[] WrapPublicKey(ref byte[] key)
        {
            byte[] blob = new byte[key.Length + 8];

            blob[0] = 0x45;
            blob[1] = 0x43;
            blob[2] = 0x4B;
            blob[3] = 0x33;
            blob[4] = 0x30;
            blob[5] = 0x00;
            blob[6] = 0x00;
            blob[7] = 0x00;
            Array.Copy(key, 0, blob, 8, key.Length);

            return blob;    
        }
    }
}

namespace Checksums
{
    // base class which derived prim kex and kdf classes adapt
    class EcdhKeyDerivationBase
    {
        protected ECDiffieHellmanCng ecdh;
        protected HashAlgorithm hashAlgorithm;
        protected ECDiffieHellmanPublicKey peerKey;


        internal EcdhKeyDerivationBase()
        {
            
        }
        
        internal byte[] GetPublicKeyBytes() // just the key w/o header used for prim kex and kdf
        {
            // ToByteArray returns the blob with its eight-byte header. The copy drops those bytes
            // and leaves the raw coordinates, which WrapPublicKey can wrap again.
            byte[] blob = ecdh.PublicKey.ToByteArray();

            if(blob != null)
            {
                // strip the public key headers so we're compatible w/ primitive ecdh version
                byte[] key = new byte[blob.Length - 8];
                Array.Copy(blob, 8, key, 0, key.Length);
                return key;
            }

            return null;
        }

        internal virtual byte[] WrapPublicKey(ref byte[] key)
        {
            return null; //abstract
        }

        /// <summary>
        /// Hashes the exchange bytes, both public keys and the shared secret into one digest. The
        /// prefix holds the exchange data, then the local key and then the peer key, each written
        /// as a length that counts an added 0x04 byte, followed by that byte and the key; a 64-byte
        /// key is written with length 65. A length field for the secret closes the prefix. The
        /// imported peer key is stored for DeriveKeyStream.
        /// </summary>
        internal virtual byte[] DeriveSharedSecret(ref LineReader exchange, ref byte[] peerPublicKey, bool padSecret)
        {
            // primitive kex-ish
            byte[] peerBlob = WrapPublicKey(ref peerPublicKey);
            byte[] ownKey = GetPublicKeyBytes();

            LineReader prefix = new LineReader();
            byte[] exchangeData = exchange.GetBytes();
            prefix.Write(ref exchangeData);
            prefix.WriteUInt32(ownKey.Length + 1);
            prefix.WriteByte(0x04);
            prefix.Write(ref ownKey);
            prefix.WriteUInt32(peerPublicKey.Length + 1);
            prefix.WriteByte(0x04);
            prefix.Write(ref peerPublicKey);

            // With padSecret, a 0x00 byte goes ahead of the secret and its length field grows by
            // one, e.g. 33 instead of 32 for SHA-256.
            if(padSecret)
            {
                prefix.WriteUInt32(hashAlgorithm.HashSize/8 + 1);
                prefix.WriteByte(0x00);
            }
            else
            {
                prefix.WriteUInt32(hashAlgorithm.HashSize/8);
            }

            // Copies only up to GetLength, leaving out any unused tail of Buffer.
            byte[] prepend = new byte[prefix.GetLength()];
            Array.Copy(prefix.Buffer, prepend, prefix.GetLength());

            peerKey = ECDiffieHellmanCngPublicKey.FromByteArray(peerBlob, System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);
            ecdh.SecretPrepend = prepend;

            return ecdh.DeriveKeyMaterial(peerKey);
        }

        /// <summary>
        /// Expands the shared secret into at least length bytes. The first block hashes the
        /// length-framed secret followed by exchangeHash, the letter byte and sessionId. Each later
        /// block hashes the framed secret, exchangeHash and all key bytes made so far. Output grows
        /// in whole hash blocks, so with SHA-256 and length 40 it returns 64 bytes. Needs peerKey
        /// from an earlier DeriveSharedSecret.
        /// </summary>
        internal byte[] DeriveKeyStream(ref byte[] exchangeHash, ref byte[] sessionId, int letter, int length, bool padSecret)
        {
            // primitive kdf-ish
            LineReader prefix = new LineReader();
            LineReader suffix = new LineReader();
            
            int hashLength = hashAlgorithm.HashSize/8;

            if(padSecret)
            {
                prefix.WriteUInt32(hashLength + 1);
                prefix.WriteByte(0x00);
            }
            else
            {
                prefix.WriteUInt32(hashLength);
            }

            suffix.Write(ref exchangeHash);
            suffix.Write((byte)letter);
            suffix.Write(ref sessionId);

            byte[] prepend = new byte[prefix.GetLength()];
            Array.Copy(prefix.Buffer, prepend, prefix.GetLength());

            byte[] append = new byte[suffix.GetLength()];
            Array.Copy(suffix.Buffer, append, suffix.GetLength());

            ecdh.SecretPrepend = prepend;
            ecdh.SecretAppend = append;

            byte[] key = ecdh.DeriveKeyMaterial(peerKey);

            int produced = hashLength;

            // produced starts at one block, so any length up to one hash size skips the loop and
            // returns only the first block.
            for(; produced < length; produced += hashLength)
            {
                // Prefix and suffix are rebuilt on each pass, because the suffix now carries the
                // growing key in place of the letter and session id.
                prefix.Clear();
                suffix.Clear();

                if(padSecret)
                {
                    prefix.WriteUInt32(hashLength + 1);
                    prefix.WriteByte(0x00);
                }
                else
                {
                    prefix.WriteUInt32(hashLength);
                }

                suffix.Write(ref exchangeHash);
                suffix.Write(ref key);

                prepend = new byte[prefix.GetLength()];
                Array.Copy(prefix.Buffer, prepend, prefix.GetLength());

                append = new byte[suffix.GetLength()];
                Array.Copy(suffix.Buffer, append, suffix.GetLength());

                ecdh.SecretPrepend = prepend;
                ecdh.SecretAppend = append;

                byte[] more = ecdh.DeriveKeyMaterial(peerKey);
                byte[] combined = new byte[key.Length + more.Length];

                Array.Copy(key, 0, combined, 0, key.Length);
                Array.Copy(more, 0, combined, key.Length, more.Length);

                key = combined;
            }

            return key;
        }
    }
}

#endregion
