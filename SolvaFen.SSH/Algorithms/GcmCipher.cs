/*
 * AES-GCM for SSH packets. The first 4 bytes (the length) stay in the clear and are authenticated
 * as additional data, the rest is encrypted in counter mode, and a 16-byte tag follows. SetKey
 * builds the GHASH tables from H, the AES encryption of a zero block. StartGcm, Crypt and
 * FinishTag share the counter, ghash, baseTag and length fields, so RunGcm calls them in that
 * order per packet and then advances the nonce. SetKey and SetIv must both precede Encrypt or
 * Decrypt.
 */
using System;
using System.Security.Cryptography;
using Core;
namespace Algorithms
{
    internal class GcmCipher : CipherSuite//CipherAESGCM 
    {
        private byte[] nonce;
        private AES blockCipher;
        private bool encrypting = false;
        private int dataLength = 0;
        private int aadLength = 0;
        /// <summary>
        /// The low and high 64-bit halves of the 16 entries Multiply combines; entry 8 is H itself.
        /// </summary>
        private ulong[] lowTable = new ulong[16];
        private ulong[] highTable = new ulong[16];
        private byte[] baseTag = new byte[16];
        private byte[] counter = new byte[16];
        private byte[] ghash = new byte[16];
        public GcmCipher(AES cipher)
        {
            blockCipher = cipher;
            EncryptionBlockSize = cipher.EncryptionBlockSize;
            DecryptionBlockSize = cipher.DecryptionBlockSize;
            // ECB without padding on the wrapped AES makes it a plain block function for counters
            // and for deriving H.
            base.Padding = 16;
            cipher.Algorithm.Mode = CipherMode.ECB;
            cipher.Algorithm.Padding = PaddingMode.None;
        }
        internal override int GetOutputLength(uint sequenceNumber, ref byte[] packet)
        {
            // Reads the 4-byte big-endian header; the value excludes the header and the 16-byte
            // tag, so Decrypt expects 4 + value + 16 bytes.
            return (int)GetUInt32BigEndian(ref packet, 0);
        }
        internal override void SetIv(ref byte[] iv)
        {
            nonce = new byte[12];
            Array.Copy(iv, nonce, 12);
        }
        internal override void Encrypt(uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            byte[] tag = new byte[16];
            byte[] header = new byte[4];
            // output must hold input.Length + 16 bytes: the header, ciphertext as long as the
            // plaintext, then the tag at input.Length.
            byte[] plain = new byte[input.Length - 4];
            byte[] encrypted = new byte[input.Length - 4];
            Array.Copy(input, header, 4);
            Array.Copy(input, 4, plain, 0, input.Length - 4);
            RunGcm(true, ref nonce, ref header, ref plain, ref encrypted, ref tag);
            Array.Copy(input, output, 4);
            Array.Copy(encrypted, 0, output, 4, encrypted.Length);
            Array.Copy(tag, 0, output, input.Length, tag.Length);
        }
        internal override void Decrypt(uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            int l = GetOutputLength(sequenceNumber, ref input);
            byte[] tag = new byte[16];
            byte[] header = new byte[4];
            byte[] encrypted = new byte[l];
            byte[] plain = new byte[l];
            Array.Copy(input, header, 4);
            Array.Copy(input, 4, encrypted, 0, l);
            Array.Copy(input, l + 4, tag, 0, 16);
            // On a mismatch CheckTag has already cleared plain, and nothing reaches output before
            // the exception.
            if (!CheckTag(ref nonce, ref header, ref encrypted, ref plain, ref tag))
            {
                throw new CryptographicException("Message authentication failed.");
            }
            Array.Copy(input, output, 4);
            Array.Copy(plain, 0, output, 4, plain.Length);
        }
        /// <summary>
        /// Multiplies x by H four bits at a time, from the low nibble of x[15] to the high nibble
        /// of x[0]. Each step shifts the 128-bit value (h high, i low) right by 4, folds the
        /// dropped bits back through ReductionTable and XORs in the table entry for the next
        /// nibble. x and output may be the same array, because output is written only after the
        /// loop.
        /// </summary>
        private void Multiply(ref byte[] x, ref byte[] output) //Mult 
        {
			int n;
            byte e = (byte)(x[15] & 0x0f);
            byte f = (byte)(x[15] >> 4);
            byte g;
            ulong h = highTable[e];
            ulong i = lowTable[e];
            n = 15;
            while (n >= 0)
            {
                e = (byte)(x[n] & 0x0f);
                f = (byte)(x[n] >> 4);
                if (n != 15)
                {
                    g = (byte)(i & 0x0f);
                    i = h << 60 | (i >> 4);
                    h >>= 4;
                    h ^= (ulong)(ReductionTable[g] << 48);
                    h ^= highTable[e];
                    i ^= lowTable[e];
                }
                g = (byte)(i & 0x0f);
                i = h << 60 | (i >> 4);
                h >>= 4;
                h ^= (ulong)(ReductionTable[g] << 48);
                h ^= highTable[f];
                i ^= lowTable[f];
				--n;
            }
            PutUInt32BigEndian(h >> 32, ref output, 0);
            PutUInt32BigEndian(h, ref output, 4);
            PutUInt32BigEndian(i >> 32, ref output, 8);
            PutUInt32BigEndian(i, ref output, 12);
        }
        internal override void SetKey(ref byte[] key)//GHASH_setkey
        {
            int i, j;
            ulong hi, lo, hilo, rem;
            byte[] h = new byte[16];
            Array.Clear(h, 0, h.Length);
            blockCipher.SetKey(ref key);
            blockCipher.SetIv(ref h);
            // This one call keys both the AES block function and GHASH; with ECB the zero IV set
            // just before has no effect on H.
            blockCipher.Encrypt(0, ref h, ref h);
            hi = GetUInt32BigEndian(ref h, 0);
            lo = GetUInt32BigEndian(ref h, 4);
            hilo = hi << 32 | lo;
            hi = GetUInt32BigEndian(ref h, 8);
            lo = GetUInt32BigEndian(ref h, 12);
            rem = hi << 32 | lo;
            lowTable[8] = rem;
            highTable[8] = hilo;
            highTable[0] = 0;
            lowTable[0] = 0;
            i = 4;
            // Entries 4, 2 and 1 come from entry 8 by repeated one-bit right shifts of the 128-bit
            // value, XORing the constant into the top whenever a 1 bit drops off the low end.
            while (i > 0)
            {
                uint bit = (uint)(rem & 0x01) * 0xE1000000;
                rem = (hilo << 63) | (rem >> 1);
                hilo = (hilo >> 1) ^ ((ulong)bit << 32);
                lowTable[i] = rem;
                highTable[i] = hilo;
                i >>= 1;
            }
            i = 2;
            // The remaining entries are XORs of the power-of-two ones: i = 2 gives entry 3, i = 4
            // gives 5 to 7, and i = 8 gives 9 to 15.
            while (i < 16)
            {
                int u = i;
                int v = i;
                hilo = highTable[v];
                rem = lowTable[u];
                for (j = 1; j < i; j++)
                {
                    highTable[v + j] = (hilo ^ highTable[j]);
                    lowTable[u + j] = (rem ^ lowTable[j]);
                }
                i <<= 1;
            }
        }
        private void StartGcm(bool encrypt, ref byte[] iv, ref byte[] aad)//GCTR_setkey
        {
            byte[] z = new byte[16];
            Array.Clear(counter, 0, counter.Length);
            Array.Clear(ghash, 0, ghash.Length);
            dataLength = 0;
            aadLength = 0;
            encrypting = encrypt;
            int k;
            int l;
            int m;
            // A 12-byte IV becomes the IV followed by 00 00 00 01; any other length is run through
            // GHASH with a final block holding its bit length.
            if (iv.Length == 12)
            {
                Array.Copy(iv, counter, 12);
                counter[15] = 1;
            }
            else
            {
                Array.Clear(z, 0, z.Length);
                PutUInt32BigEndian((ulong)iv.Length << 3, ref z, 12);
                l = 0;
                while (l < iv.Length)
                {
                    k = iv.Length - l < 16 ? iv.Length - l : 16;
                    m = 0;
                    while (m < k) counter[m] ^= iv[l + m++];
                    Multiply(ref counter, ref counter);
                    l += k;
                }
                m = 0;
                while (m < 16) counter[m] ^= z[m++];
                Multiply(ref counter, ref counter);
            }
            // baseTag is fixed from the initial counter before Crypt increments it, so the first
            // data block uses the counter plus one.
            blockCipher.Encrypt(0, ref counter, ref baseTag);
            aadLength = aad.Length;
            m = 0;
            // Additional data enters ghash in 16-byte blocks; a short last block is XORed only
            // over its length, which acts as zero padding.
            while (m < aad.Length)
            {
                k = aadLength - m < 16 ? aadLength - m : 16;
                l = 0;
                while (l < k) ghash[l] ^= aad[m + l++];
                Multiply(ref ghash, ref ghash);
                m += k;
            }
        }
        private void Crypt(ref byte[] input, ref byte[] output)//GCTR
        {
            byte[] e = new byte[16];
            dataLength += input.Length;
            int k, j, n = 0;
            while (n < input.Length)
            {
                k = input.Length - n < 16 ? input.Length - n : 16;
                /* Increment counter */
                for (j = 16; j > 12; j--)
                {
                    // Only the last 4 counter bytes are incremented, and a carry out of byte 12 is
                    // dropped.
                    if (++counter[j - 1] != 0) break;
                }
                blockCipher.Encrypt(0, ref counter, ref e);
                /* XOR and increment past the block */
                if (encrypting == true)
                {
                    // When encrypting, ghash takes the ciphertext just written to output.
                    for (j = 0; j < k; j++)
                    {
                        output[n + j] = (byte)(e[j] ^ input[n + j]);
                        ghash[j] ^= output[n + j];
                    }
                }
                else
                {
                    // When decrypting, ghash takes the ciphertext from input before output is
                    // written, so both directions hash the same bytes.
                    for (j = 0; j < k; j++)
                    {
                        ghash[j] ^= input[n + j];
                        output[n + j] = (byte)(e[j] ^ input[n + j]);
                    }
                }
                Multiply(ref ghash, ref ghash);
                n += k;
            }
        }
        private void FinishTag(ref byte[] tag)//GCM_final
        {
            int i;
            // a_bit is the data length and c_bit the additional-data length, both in bits; the
            // final block puts the additional-data length first.
            ulong a_bit = (ulong)dataLength << 3;
            ulong c_bit = (ulong)aadLength << 3;
            /* Return tag */
            if (tag.Length != 0) Array.Copy(baseTag, tag, tag.Length);
            /* Construct and encode final block */
            if (a_bit != 0 || c_bit != 0)
            {
                // When both lengths are zero, ghash and the length block are both zero, so the
                // skipped step would leave the tag as baseTag anyway.
                byte[] h = new byte[16];
                Array.Clear(h, 0, h.Length);
                PutUInt32BigEndian(c_bit >> 32, ref h, 0);
                PutUInt32BigEndian(c_bit, ref h, 4);
                PutUInt32BigEndian(a_bit >> 32, ref h, 8);
                PutUInt32BigEndian(a_bit, ref h, 12);
                for (i = 0; i < 16; i++) ghash[i] ^= h[i];
                Multiply(ref ghash, ref ghash);
                for (i = 0; i < tag.Length; i++) tag[i] ^= ghash[i];
            }
        }
        private void RunGcm(bool encrypt, ref byte[] iv, ref byte[] aad, ref byte[] input, ref byte[] output, ref byte[] tag)//GCM
        {
            StartGcm(encrypt, ref iv, ref aad);//CTR_init 
            Crypt(ref input, ref output);//GCTR 
            FinishTag(ref tag);//GCM_final 
            // The nonce's last 4 bytes are incremented as a big-endian number, wrapping within
            // those bytes, so each side must pass every packet through RunGcm exactly once to stay
            // in step.
            var i = GetUInt32BigEndian(ref iv, 8);
            i++;
            PutUInt32BigEndian(i, ref iv, 8);
        }
        private bool CheckTag(ref byte[] iv, ref byte[] aad, ref byte[] input, ref byte[] output, ref byte[] tag)//GCM_checktag 
        {
            byte[] h = new byte[16];
            RunGcm(false, ref iv, ref aad, ref input, ref output, ref h);//GCM 
            int i = 0;
            // The tags are compared by ORing differences over every byte instead of stopping at
            // the first; plain is cleared on failure, and the nonce has still advanced.
            for (int u = 0; u < tag.Length; u++)
            {
                i |= tag[u] ^ h[u];
            }
            if (i != 0)
            {
                Array.Clear(output, 0, output.Length);
                return false;
            }

            return true;
        }
        private static void PutUInt32BigEndian(ulong value, ref byte[] buffer, int offset) //PUT_UINT32_BE 
        {
            buffer[offset] = (byte)((value & 0xFF000000) >> 24);
            buffer[1 + offset] = (byte)((value & 0xFF0000) >> 16);
            buffer[2 + offset] = (byte)((value & 0xFF00) >> 8);
            buffer[3 + offset] = (byte)(value & 0xFF);
        }
        private static ulong GetUInt32BigEndian(ref byte[] buffer, int offset)//GET_UINT32_BE 
        {
            return ((ulong)buffer[offset] << 24) +
                ((ulong)buffer[offset + 1] << 16) +
                ((ulong)buffer[offset + 2] << 8) +
                (ulong)buffer[offset + 3];
        }
        private static long[] ReductionTable = { 0x0000, 0x1C20, 0x3840, 0x2460, 0x7080, 0x6CA0, 0x48C0, 0x54E0, 0xE100, 0xFD20, 0xD940, 0xC560, 0x9180, 0x8DA0, 0xA9C0, 0xB5E0 }; /* used in gcm_mult */
    }
}
