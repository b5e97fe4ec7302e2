using Core;
using SolvaFen.Security.Cryptography;

namespace Blowfish
{
    // Authenticated encryption (Encrypt-Then-Mac) as described in
    // http://cvsweb.openbsd.org/cgi-bin/cvsweb/src/usr.bin/ssh/PROTOCOL.chacha20poly1305?annotate=HEAD . The
    // cipher ensures confidentiality by encrypting the packet_length field (and decrypting it
    // using a different (header) key).
    internal class ChaCha20Poly1305Cipher : Core.CipherSuite
    {
        private Core.SalsaEngine mainCipher;
        private Core.SalsaEngine headerCipher; // header cipher
        public ChaCha20Poly1305Cipher()
        {
            DecryptionBlockSize = 64; // needs 2 256 bit keys (1 for header encryption + 1 for main encryption with poly1305)
            EncryptionBlockSize = 8; // should be ignored in the case of this cipher (authentiated encryption cipher)
            Padding = 16; // MAC length

            CipherName = "chacha20-poly1305@openssh.com";
            mainCipher = new Core.SalsaEngine();
            headerCipher = new Core.SalsaEngine();
        }
        internal void Transform(bool encrypt, uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            int payloadOffset = 4; // data length is encrypted in the header, so the offset for the encyrpted data is 4 bytes
            byte[] counter = new byte[] { 1, 0, 0, 0, 0, 0, 0, 0 }; // block counter needed by the underlying stream cipher that has 64 bit counter

            byte[] polyKey = new byte[32]; //poly key

            byte[] nonce = BitTransform.Put64Bit(sequenceNumber);

            // get next poly key to use
            mainCipher.SetNonce(ref nonce, null);
            mainCipher.ProcessBytes(ref polyKey, 0, ref polyKey, polyKey.Length);

            // compute mac and verify on the encrypted data (EtM)
            if (!encrypt)
            {
                byte[] mac = new byte[16];
                Poly1305Mac poly = new Poly1305Mac();

                poly.ComputeMac(ref polyKey, ref input, input.Length - Padding, ref mac, 0);

                int macOffset = input.Length - Padding;
                int difference = 0;
                for (int i = 0; i < 16; i++)
                    difference |= mac[i] ^ input[macOffset + i];
                if (difference != 0)
                    throw new System.Security.Cryptography.CryptographicException("MAC verification failed");
            }

            headerCipher.SetNonce(ref nonce, null);
            headerCipher.ProcessBytes(ref input, 0, ref output, payloadOffset);

            mainCipher.SetNonce(ref nonce, counter);
            mainCipher.ProcessBytes(ref input, payloadOffset, ref output, input.Length - payloadOffset);
            if (encrypt)
            {
                Poly1305Mac poly = new Poly1305Mac();
                poly.ComputeMac(ref polyKey, ref output, input.Length, ref output, input.Length);
            }
        }
        internal override void Encrypt(uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            Transform(true, sequenceNumber, ref input, ref output);
        }

        internal override void Decrypt(uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            Transform(false, sequenceNumber, ref input, ref output);
        }

        internal override void SetKey(ref byte[] key)
        {
            byte[] mainKey = new byte[32];
            byte[] headerKey = new byte[32];
            for (int i = 0; i < 32; i++)
            {
                mainKey[i] = key[i];
                headerKey[i] = key[i + 32];
            }
            mainCipher.SetKey(ref mainKey);
            headerCipher.SetKey(ref headerKey);
        }

        internal override void SetIv(ref byte[] iv)
        { // unused
        }

        internal override int GetOutputLength(uint sequenceNumber, ref byte[] input)
        {
            if (input.Length < 4)
                return 0;
            byte[] length = new byte[4];
            byte[] nonce = BitTransform.Put64Bit(sequenceNumber);

            headerCipher.SetNonce(ref nonce, null);
            headerCipher.ProcessBytes(ref input, 0, ref length, 4);
            return (int)BitTransform.Get32Bit(length);
        }
    }
}
