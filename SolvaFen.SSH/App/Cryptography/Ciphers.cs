using System;
#if SOLVAFEN_SSH
using Core;
#else
using Ssh.Core;
using SolvaFen.Exceptions.FtpDLX;
#endif

namespace App.Cryptography
{
    internal class KexGroup14Sha256 : KeyExchange
    {
        internal KexGroup14Sha256()
        {
            Name = "diffie-hellman-group14-sha256";

            Hash = new System.Security.Cryptography.SHA256Managed();

            Prime = BigInteger.FromHex(ref Group14Prime);
            Generator = BigInteger.FromHex(ref GeneratorHex);

            Initialize();
        }

        public override System.Security.Cryptography.HashAlgorithm CreateHash()
        {
            return new System.Security.Cryptography.SHA256Managed();
        }
    }

    internal class KexGroup18Sha512 : KeyExchange
    {
        internal KexGroup18Sha512()
        {
            Name = "diffie-hellman-group18-sha512";

            Hash = new System.Security.Cryptography.SHA512Managed();

            Prime = BigInteger.FromHex(ref Group18Prime);
            Generator = BigInteger.FromHex(ref GeneratorHex);

            Initialize();
        }

        public override System.Security.Cryptography.HashAlgorithm CreateHash()
        {
            return new System.Security.Cryptography.SHA512Managed();
        }
    }

#if !SOLVAFEN_SSH
    internal class AesGcmCipher : BlockCipherAlgorithm
    {
        private byte[] nonce;
        private Cipher_AES_base aes;
        private bool encrypting = false;
        private int dataLength = 0;
        private int aadLength = 0;
        private ulong[] gcm_E = new ulong[16];
        private ulong[] gcm_H = new ulong[16];
        private byte[] baseEctr = new byte[16];
        private byte[] counter = new byte[16];
        private byte[] digest = new byte[16];

        public AesGcmCipher(Cipher_AES_base c) : base()
        {
            aes = c;

            __iv = c.__iv;
            __key = c.__key;
            __blocksize = 16;

            c.m_Aes.Mode = System.Security.Cryptography.CipherMode.ECB;
            c.m_Aes.Padding = System.Security.Cryptography.PaddingMode.None;
        }

        internal override int ReadLength(uint p, ref byte[] b)
        {
            return (int)get_word(ref b, 0);
        }

        internal override void SetNonce(ref byte[] ib)
        {
            // keep for later
            nonce = new byte[12];
            System.Array.Copy(ib, nonce, 12);
        }

        internal override void Encrypt(ref byte[] inBuffer, ref byte[] output)
        {
            byte[] tag = new byte[16];
            byte[] nbuf = new byte[4];

            byte[] actualData = new byte[inBuffer.Length - 4];
            byte[] encrypted = new byte[inBuffer.Length - 4];

            System.Array.Copy(inBuffer, nbuf, 4);
            System.Array.Copy(inBuffer, 4, actualData, 0, inBuffer.Length - 4);
            Crypt(true, ref nonce, ref nbuf, ref actualData, ref encrypted, ref tag);

            // length stays in plain text
            System.Array.Copy(inBuffer, output, 4);
            System.Array.Copy(encrypted, 0, output, 4, encrypted.Length);

            // tag
            System.Array.Copy(tag, 0, output, inBuffer.Length, tag.Length);
        }

        internal override void Decrypt(ref byte[] inBuffer, ref byte[] outBuffer)
        {
            var payloadLength = ReadLength(0, ref inBuffer);

            byte[] tag = new byte[16];
            byte[] nbuf = new byte[4];
            byte[] actualData = new byte[payloadLength];
            byte[] plain = new byte[payloadLength];

            System.Array.Copy(inBuffer, nbuf, 4);
            System.Array.Copy(inBuffer, 4, actualData, 0, payloadLength);
            System.Array.Copy(inBuffer, payloadLength + 4, tag, 0, 16);
            if (!AuthDecrypt(ref nonce, ref nbuf, ref actualData, ref plain, ref tag))
                throw new GeneralException("Message authentication failed.");

            System.Array.Copy(inBuffer, outBuffer, 4);
            System.Array.Copy(plain, 0, outBuffer, 4, plain.Length);
        }

        internal override void SetHashKey(ref byte[] _key)
        {
            var bytes = new byte[16];

            aes.SetHashKey(ref _key);
            aes.SetNonce(ref bytes);
            aes.Encrypt(ref bytes, ref bytes);

            var b1 = get_word(ref bytes, 0);
            var b2 = get_word(ref bytes, 4);
            var vh = b1 << 32 | b2;

            b1 = get_word(ref bytes, 8);
            b2 = get_word(ref bytes, 12);

            var vl = b1 << 32 | b2;
            gcm_E[8] = vl;
            gcm_H[8] = vh;

            gcm_H[0] = 0;
            gcm_E[0] = 0;

            var j = 4;

            while (j > 0)
            {
                var T = (uint)(vl & 1) * 0xe1000000;
                vl = (vh << 63) | (vl >> 1);
                vh = (vh >> 1) ^ ((ulong)T << 32);
                gcm_E[j] = vl;
                gcm_H[j] = vh;

                j >>= 1;
            }

            j = 2;
            while (j < 0x10)
            {
                vh = gcm_H[j];
                vl = gcm_E[j];

                var i = 1;
                do
                {
                    var ti = i + j;
                    gcm_H[ti] = vh ^ gcm_H[i];
                    gcm_E[ti] = vl ^ gcm_E[i];
                } while (++i < j);

                j <<= 1;
            }
        }

        private void Gmult(ref byte[] buffer, ref byte[] output)
        {
            int j;

            var bt1 = buffer[15] & 0xf;
            var bt2 = buffer[15] >> 4;

            var vH = gcm_H[bt1];
            var vE = gcm_E[bt1];

            byte reduce;

            for (j = 15; j >= 0; j--)
            {
                bt1 = buffer[j] & 0xf;
                bt2 = buffer[j] >> 4;

                if (j != 15)
                {
                    reduce = (byte)(vE & 0xf);
                    vE = (vH << 60) | (vE >> 4);
                    vH >>= 4;

                    vH ^= (ulong)B_rem[reduce] << 48;

                    vH ^= gcm_H[bt1];
                    vE ^= gcm_E[bt1];
                }

                reduce = (byte)(vE & 0xf);
                vE = (vH << 60) | (vE >> 4);
                vH >>= 4;

                vH ^= (ulong)B_rem[reduce] << 48;

                vH ^= gcm_H[bt2];
                vE ^= gcm_E[bt2];
            }

            put_word(vH >> 32, ref output, 0);
            put_word(vH, ref output, 4);

            put_word(vE >> 32, ref output, 8);
            put_word(vE, ref output, 12);
        }

        private void Start(bool enc, ref byte[] iv, ref byte[] aad)
        {
            byte[] lengthBlock = new byte[16];
            Array.Clear(counter, 0, counter.Length);
            Array.Clear(digest, 0, digest.Length);
            dataLength = 0;
            aadLength = 0;
            encrypting = enc;

            int n, i, p;
            if (iv.Length == 12)
            {
                Array.Copy(iv, counter, 12);
                counter[15] = 1;
            }
            else
            {
                put_word((ulong)iv.Length * 8, ref lengthBlock, 12);

                p = 0;
                while (p < iv.Length)
                {
                    n = iv.Length - p < 16 ? iv.Length - p : 16;
                    for (i = 0; i < n; i++) counter[i] ^= iv[p + i];
                    Gmult(ref counter, ref counter);
                    p += n;
                }

                for (i = 0; i < 16; i++) counter[i] ^= lengthBlock[i];
                Gmult(ref counter, ref counter);
            }

            aes.Encrypt(ref counter, ref baseEctr);

            aadLength = aad.Length;
            p = 0;
            while (p < aad.Length)
            {
                n = aadLength - p < 16 ? aadLength - p : 16;
                for (i = 0; i < n; i++) digest[i] ^= aad[p + i];
                Gmult(ref digest, ref digest);
                p += n;
            }
        }

        private void Update(ref byte[] input, ref byte[] output)
        {
            byte[] ectr = new byte[16];
            dataLength += input.Length;

            int n, i;
            int p = 0;
            while (p < input.Length)
            {
                n = input.Length - p < 16 ? input.Length - p : 16;

                for (i = 16; i > 12; i--)
                {
                    if (++counter[i - 1] != 0) break;
                }

                aes.Encrypt(ref counter, ref ectr);

                if (encrypting)
                {
                    for (i = 0; i < n; i++)
                    {
                        output[p + i] = (byte)(ectr[i] ^ input[p + i]);
                        digest[i] ^= output[p + i];
                    }
                }
                else
                {
                    for (i = 0; i < n; i++)
                    {
                        digest[i] ^= input[p + i];
                        output[p + i] = (byte)(ectr[i] ^ input[p + i]);
                    }
                }

                Gmult(ref digest, ref digest);
                p += n;
            }
        }

        private void Finish(ref byte[] tag)
        {
            byte[] workBuf = new byte[16];
            ulong bitLength = (ulong)dataLength * 8;
            ulong aadBitLength = (ulong)aadLength * 8;

            if (tag.Length != 0) Array.Copy(baseEctr, tag, tag.Length);

            if (bitLength != 0 || aadBitLength != 0)
            {
                put_word(aadBitLength >> 32, ref workBuf, 0);
                put_word(aadBitLength, ref workBuf, 4);
                put_word(bitLength >> 32, ref workBuf, 8);
                put_word(bitLength, ref workBuf, 12);

                for (int i = 0; i < 16; i++) digest[i] ^= workBuf[i];
                Gmult(ref digest, ref digest);

                for (int i = 0; i < tag.Length; i++) tag[i] ^= digest[i];
            }
        }

        private void Crypt(bool enc, ref byte[] iv, ref byte[] aad, ref byte[] dataBuffer, ref byte[] outputBuffer, ref byte[] tag)
        {
            Start(enc, ref iv, ref aad);
            Update(ref dataBuffer, ref outputBuffer);
            Finish(ref tag);
            var num = get_word(ref iv, 8);
            num++;
            put_word(num, ref iv, 8);
        }

        private bool AuthDecrypt(ref byte[] iv, ref byte[] aad, ref byte[] dataBuffer, ref byte[] outputBuffer, ref byte[] expectedTag)
        {
            var computedTag = new byte[16];
            Crypt(false, ref iv, ref aad, ref dataBuffer, ref outputBuffer, ref computedTag);
            var num = 0;
            for (var i = 0; i < expectedTag.Length; i++) num |= expectedTag[i] ^ computedTag[i];
            if (num != 0)
            {
                Array.Clear(outputBuffer, 0, outputBuffer.Length);
                return false;
            }

            return true;
        }

        private static void put_word(ulong value, ref byte[] buffer, int offset)
        {
            buffer[offset] = (byte)((value & 0xff000000) >> 24);
            buffer[1 + offset] = (byte)((value & 0xff0000) >> 16);
            buffer[2 + offset] = (byte)((value & 0xff00) >> 8);
            buffer[3 + offset] = (byte)(value & 0xff);
        }

        private static ulong get_word(ref byte[] buffer, int offset)
        {
            return ((ulong)buffer[offset] << 24) + ((ulong)buffer[offset + 1] << 16) + ((ulong)buffer[offset + 2] << 8) + buffer[offset + 3];
        }

        private static long[] B_rem = { 0x0000, 0x1c20, 0x3840, 0x2460, 0x7080, 0x6ca0, 0x48c0, 0x54e0, 0xe100, 0xfd20, 0xd940, 0xc560, 0x9180, 0x8da0, 0xa9c0, 0xb5e0 };
    }
#endif
}
