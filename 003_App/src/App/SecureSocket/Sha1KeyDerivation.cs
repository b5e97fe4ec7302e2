/*
 * Groups the algorithm settings and primitives of the secure socket layer. CipherBase subclasses
 * each pair a name with a hash, plus either the group-exchange flag or a fixed prime and
 * generator. Authenticator subclasses fix HMAC key and MAC lengths. An authenticated counter-mode
 * cipher is built on a BlockCipher: InitHashTable derives the multiplication tables from the key,
 * SetNonce stores a 12-byte nonce, and Seal or Open each run Start, Update and Finish and then
 * advance the nonce. A standalone block hash buffers input into 64-byte blocks and pads it on
 * Finish.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using App.Text;
using Checksums;

#region Algorithm Providers (which manage algorithm selection)

namespace App.SecureSocket
{
    class Sha1KeyDerivation : CipherBase
    {
        /// <summary>
        /// Unlike the SHA-256 and SHA-512 variants, this sets no Prime or Generator and calls no
        /// Initialize; only UsesGroupExchange is set.
        /// </summary>
        internal Sha1KeyDerivation()
        {
            Name = StringTable.GetText2503();

            Hash = new SHA1CryptoServiceProvider();
            UsesGroupExchange = true;
        }            
        /// <summary>
        /// Returns a new hash object on each call, apart from the Hash instance kept by the
        /// constructor, so callers get independent state.
        /// </summary>
        public override HashAlgorithm CreateHash()
        {
            return new SHA1CryptoServiceProvider();
        }
    }

    class Sha256ManagedKeyDerivation : CipherBase
    {
        internal Sha256ManagedKeyDerivation()
        {
            Name = StringTable.GetText2504();

            // Same as the SHA-1 class, but with the managed SHA-256 implementation.
            Hash = new SHA256Managed();
            UsesGroupExchange = true;
        }            

        public override HashAlgorithm CreateHash()
        {
            return new SHA256Managed();
        }
    }

    class Sha256KeyDerivation : CipherBase
    {
        internal Sha256KeyDerivation()
        {
            Name = StringTable.GetText2505();

            Hash = new SHA256CryptoServiceProvider();
            // The fixed group, made from the DefaultPrime and GeneratorBytes bytes, is set before
            // Initialize runs.
            Prime = BigIntValue.FromBytes(ref DefaultPrime);
            Generator = BigIntValue.FromBytes(ref GeneratorBytes);

            Initialize();
        }

        public override HashAlgorithm CreateHash()
        {
            return new SHA256CryptoServiceProvider();
        }            
    }

    class Sha512KeyDerivation : CipherBase
    {
        internal Sha512KeyDerivation()
        {
            Name = StringTable.GetText2506();

            Hash = new SHA512CryptoServiceProvider();
            // Uses LargePrime where the SHA-256 variant uses DefaultPrime; the generator bytes are
            // shared.
            Prime = BigIntValue.FromBytes(ref LargePrime);
            Generator = BigIntValue.FromBytes(ref GeneratorBytes);

            Initialize();
        }

        public override HashAlgorithm CreateHash()
        {
            return new SHA512CryptoServiceProvider();
        }            
    }
}

#endregion

#region Cryptography Primitives

namespace App.SecureSocket
{
    /// <summary>
    /// Counter-mode encryption with a polynomial hash tag over 16-byte blocks; the wrapped
    /// BlockCipher is used only to encrypt single blocks. Each packet is a 4-byte header,
    /// authenticated but left in clear, then the body, then a 16-byte tag.
    /// </summary>
    class GcmCipher : CipherTransform
    {
        /// <summary>
        /// tableLow and tableHigh hold the low and high 64 bits of the 16 precomputed products of
        /// the hash key with each 4-bit value. InitHashTable fills them and Multiply reads them.
        /// </summary>
        private ulong[] tableLow = new ulong[16];
        private ulong[] tableHigh = new ulong[16];

        /// <summary>
        /// Per-message state: Start sets it, and Update and Finish read it. One instance therefore
        /// cannot process two messages at the same time.
        /// </summary>
        private bool encrypting;
        private int dataLength;
        private int aadLength;
        /// <summary>
        /// SetNonce sets nonce, and Crypt steps its bytes 8 to 11 after every packet.
        /// </summary>
        private byte[] nonce;
        /// <summary>
        /// initialCounterBlock holds the encrypted starting counter, which later masks the tag.
        /// counter is the running block counter and ghash is the running hash.
        /// </summary>
        private byte[] initialCounterBlock = new byte[16];
        private byte[] counter = new byte[16];
        private byte[] ghash = new byte[16];

        private BlockCipher blockCipher;

        public GcmCipher(BlockCipher cipher)
        {
            blockCipher = cipher;
            KeyLength = cipher.KeyLength;
            IvLength = cipher.IvLength;

            BlockSize = 16;

            // ECB with no padding makes each Seal on the inner cipher a plain single-block
            // encryption. The counter mode and the hash-key setup both build on this.
            cipher.Algorithm.Mode = CipherMode.ECB;
            cipher.Algorithm.Padding = PaddingMode.None;
        }

        /// <summary>
        /// Fold-back values for the four bits shifted out of the low word in each Multiply step;
        /// they are applied to the top 16 bits of the high word.
        /// </summary>
        private static long[] reductionTable = new long[]
        {
            0x0000, 0x1C20, 0x3840, 0x2460, 0x7080, 0x6CA0, 0x48C0, 0x54E0,
            0xE100, 0xFD20, 0xD940, 0xC560, 0x9180, 0x8DA0, 0xA9C0, 0xB5E0
        };

        /// <summary>
        /// Reads the first four packet bytes as a big-endian count and ignores the sequence number.
        /// Open treats this value as the body length.
        /// </summary>
        internal override int ReadBlockCount(uint sequence, ref byte[] packet)
        {
            return (int)GetUInt32(ref packet, 0);
        }

        internal override void SetNonce(ref byte[] iv)
        {
            // Keeps only the first 12 bytes of iv; an iv shorter than 12 bytes makes Array.Copy
            // throw.
            nonce = new byte[12];

            Array.Copy(iv, nonce, 12);
        }

        /// <summary>
        /// Expects input as a 4-byte header plus plaintext, and output of at least input.Length +
        /// 16 bytes. The header is copied in clear and also hashed as associated data. The tag
        /// lands right after the ciphertext: a 4 + 32-byte input gives 36 bytes of header and
        /// ciphertext, then the tag at bytes 36 to 51.
        /// </summary>
        internal override void Seal(ref byte[] input, ref byte[] output)
        {
            byte[] tag = new byte[16];
            byte[] header = new byte[4];
            byte[] plain = new byte[input.Length - 4];
            byte[] encrypted = new byte[input.Length - 4];

            Array.Copy(input, header, 4);
            Array.Copy(input, 4, plain, 0, input.Length - 4);

            Crypt(true, ref nonce, ref header, ref plain, ref encrypted, ref tag);

            Array.Copy(input, output, 4);
            Array.Copy(encrypted, 0, output, 4, encrypted.Length);
            Array.Copy(tag, 0, output, input.Length, tag.Length);
        }

        /// <summary>
        /// Rejects inputs under 20 bytes, the size of a header and tag around an empty body. Also
        /// rejects any header length that would run past the tag. The tag is read from length + 4,
        /// so bytes after it are ignored.
        /// </summary>
        internal override void Open(ref byte[] input, ref byte[] output)
        {
            if (input == null || input.Length < 20)
            {
                throw new CryptographicException();
            }

            int length = ReadBlockCount(0, ref input);

            if (length < 0 || length > input.Length - 20)
            {
                throw new CryptographicException();
            }

            byte[] tag = new byte[16];
            byte[] header = new byte[4];
            byte[] encrypted = new byte[length];
            byte[] plain = new byte[length];

            Array.Copy(input, header, 4);
            Array.Copy(input, 4, encrypted, 0, length);
            Array.Copy(input, length + 4, tag, 0, 16);

            // A tag mismatch throws before output is written; Decrypt has already zeroed its
            // plaintext buffer.
            if (!Decrypt(ref nonce, ref header, ref encrypted, ref plain, ref tag))
            {
                throw new CryptographicException();
            }

            Array.Copy(input, output, 4);
            Array.Copy(plain, 0, output, 4, plain.Length);
        }

        /// <summary>
        /// Multiplies a 16-byte value by the hash key using the tables, one nibble at a time from
        /// byte 15 down to byte 0, low nibble first. Each step shifts the 128-bit accumulator zh:zl
        /// right by four bits, folds the dropped bits back through reductionTable, and XORs in a
        /// table entry. The result is written only at the end, so input and output may be the same
        /// array, as every caller passes them.
        /// </summary>
        private void Multiply(ref byte[] input, ref byte[] output)
        {
            int i;

            byte low = (byte)(input[15] & 0x0f);
            byte high = (byte)(input[15] >> 4);
            byte rem;

            ulong zh = tableHigh[low];
            ulong zl = tableLow[low];

            for (i = 15; i >= 0; i--)
            {
                low = (byte)(input[i] & 0x0f);
                high = (byte)(input[i] >> 4);

                // The low nibble of byte 15 already seeded zh:zl, so its step is skipped here.
                // Every other byte gets one step for its low nibble here and one for its high
                // nibble below.
                if (i != 15)
                {
                    rem = (byte)(zl & 0x0f);
                    zl = (zh << 60) | (zl >> 4);
                    zh >>= 4;
                    zh ^= (ulong)(reductionTable[rem] << 48);
                    zh ^= tableHigh[low];
                    zl ^= tableLow[low];
                }

                rem = (byte)(zl & 0x0f);
                zl = (zh << 60) | (zl >> 4);

                zh >>= 4;
                zh ^= (ulong)(reductionTable[rem] << 48);
                zh ^= tableHigh[high];
                zl ^= tableLow[high];
            }

            // Writes the accumulator out big-endian, 32 bits at a time, because PutUInt32 keeps
            // only the low 32 bits of its argument.
            PutUInt32(zh >> 32, ref output, 0);
            PutUInt32(zh, ref output, 4);
            PutUInt32(zl >> 32, ref output, 8);
            PutUInt32(zl, ref output, 12);
        }

        /// <summary>
        /// Keys the block cipher, then passes an all-zero 16-byte block through its Seal to get the
        /// hash key, stored as entry 8. Entries 4, 2 and 1 are that value shifted right by one, two
        /// and three bits, each with the 0xe1 fold-back. Every other entry is the XOR of the
        /// entries for its set bits, e.g. entry 5 = entry 4 ^ entry 1.
        /// </summary>
        internal override void InitHashTable(ref byte[] key)
        {
            int i, j;

            ulong temp, vl, vh;
            byte[] hashKey = new byte[16];
            Array.Clear(hashKey, 0, hashKey.Length);

            blockCipher.InitHashTable(ref key);
            blockCipher.SetNonce(ref hashKey);
            blockCipher.Seal(ref hashKey, ref hashKey);

            ulong word0 = GetUInt32(ref hashKey, 0);
            temp = GetUInt32(ref hashKey, 4);
            vh = (word0 << 32) | temp;

            ulong word2 = GetUInt32(ref hashKey, 8);
            temp = GetUInt32(ref hashKey, 12);
            vl = (word2 << 32) | temp;

            tableLow[8] = vl;
            tableHigh[8] = vh;

            tableHigh[0] = 0;
            tableLow[0] = 0;

            i = 4;
            for (; i > 0; i >>= 1)
            {
                // When the bit shifted out of vl is 1, 0xe1 is XORed into the top byte of vh to
                // reduce the product.
                uint t = (uint)(vl & 1) * 0xe1000000U;
                vl = (vh << 63) | (vl >> 1);
                vh = (vh >> 1) ^ ((ulong)t << 32);

                tableLow[i] = vl;
                tableHigh[i] = vh;
            }

            // i takes the values 2, 4 and 8: pass 2 fills entry 3, pass 4 fills entries 5 to 7,
            // and pass 8 fills entries 9 to 15, each from entries already filled.
            i = 2;
            for (; i < 16; i <<= 1)
            {
                int lowIndex = i;
                int highIndex = i;

                vh = tableHigh[highIndex];
                vl = tableLow[lowIndex];
                for (j = 1; j < i; j++)
                {
                    tableHigh[highIndex + j] = vh ^ tableHigh[j];
                    tableLow[lowIndex + j] = vl ^ tableLow[j];
                }
            }
        }

        /// <summary>
        /// Resets the counter, hash and lengths, forms the starting counter block and encrypts it
        /// for the tag, then absorbs the associated data into ghash.
        /// </summary>
        private void Start(bool encrypt, ref byte[] iv, ref byte[] aad)
        {
            byte[] lengthBlock = new byte[16];

            Array.Clear(counter, 0, counter.Length);
            Array.Clear(ghash, 0, ghash.Length);

            dataLength = 0;
            aadLength = 0;
            encrypting = encrypt;

            // A 12-byte iv becomes the iv followed by 00 00 00 01. Other lengths are hashed 16
            // bytes at a time, followed by a block that holds the iv bit length in its last four
            // bytes. A short final chunk counts as zero-padded, because only its own bytes are
            // XORed in.
            if (iv.Length == 12)
            {
                Array.Copy(iv, counter, 12);
                counter[15] = 0x01;
            }
            else
            {
                Array.Clear(lengthBlock, 0, lengthBlock.Length);
                PutUInt32((ulong) iv.Length * 8, ref lengthBlock, 12);

                int offset = 0;
                while (offset < iv.Length)
                {
                    int count = iv.Length - offset < 16 ? iv.Length - offset : 16;
                    int k = 0;
                    for (; k < count; k++)
                    {
                        counter[k] ^= (byte) iv[offset + k];
                    }

                    Multiply(ref counter, ref counter);
                    offset += count;
                }

                int m = 0;
                for (; m < 16; m++)
                {
                    counter[m] ^= lengthBlock[m];
                }

                Multiply(ref counter, ref counter);
            }
            
            // This starting counter is sealed before Update increments it, which gives the block
            // that Finish uses to mask the tag.
            blockCipher.Seal(ref counter, ref initialCounterBlock);
            
            // Hashes the associated data in 16-byte chunks, with a final partial chunk counted as
            // zero-padded; empty aad adds nothing.
            aadLength = aad.Length;
            int position = 0;
            while (position < aad.Length)
            {
                int count = aadLength - position < 16 ? aadLength - position : 16;
                int k = 0;
                for (; k < count; k++)
                {
                    ghash[k] ^= (byte) aad[position + k];
                }

                Multiply(ref ghash, ref ghash);
                position += count;
            }
        }

        /// <summary>
        /// Increments the counter before each block, so with a 12-byte iv the first data block uses
        /// counter value 2. Both branches hash the ciphertext. When encrypting, that is the output;
        /// when decrypting, it is the input, which goes into ghash before the output is written.
        /// </summary>
        private void Update(ref byte[] input, ref byte[] output)
        {
            byte[] keyStream = new byte[16];
            dataLength += input.Length;

            int offset = 0;
            while(offset < input.Length)
            {
                int count = input.Length - offset < 16 ? input.Length - offset : 16;
                int i = 16;
                // Only the last four bytes carry, big-endian. At 0xFFFFFFFF they wrap to zero and
                // the nonce bytes are left untouched.
                for(; i > 12; i--)
                {
                    byte value = (byte) (++counter[i - 1]);
                    if(value != 0)
                    {
                        break;
                    }
                }
                
                blockCipher.Seal(ref counter, ref keyStream);

                if (encrypting) 
                {
                    int k = 0;
                    for (; k < count; k++)
                    {
                        output[offset + k] = (byte)(keyStream[k] ^ (byte)input[offset + k]);
                        ghash[k] ^= (byte)output[offset + k];
                    }	
                }
                else 
                {
                    int k = 0;
                    for (; k < count; k++)
                    {
                        ghash[k] ^= (byte)input[offset + k];
                        output[offset + k] = (byte)(keyStream[k] ^ (byte)input[offset + k]);
                    }	                
                }
                
                Multiply(ref ghash, ref ghash);
                offset += count;
            }
        }

        /// <summary>
        /// Starts the tag from the encrypted starting counter, cut to tag.Length. It then absorbs a
        /// block holding the aad and data bit counts and XORs the hash into the tag. With no data
        /// and no aad, the tag is just that encrypted block, which is the same result, since ghash
        /// and the lengths block would both be zero.
        /// </summary>
        private void Finish(ref byte[] tag)
        {
            byte[] lengths = new byte[16];
            ulong dataBits = (ulong) dataLength*8;
            ulong aadBits = (ulong) aadLength*8;

            if (tag.Length != 0)
            {
                Array.Copy(initialCounterBlock, tag, tag.Length);
            }

            if(dataBits != 0 || aadBits != 0)
            {
                Array.Clear(lengths, 0, lengths.Length);
                // Each 8-byte half holds a bit count as two big-endian 32-bit words; for example,
                // 4 bytes of aad put 32 in byte 7.
                PutUInt32(aadBits >> 32, ref lengths, 0);
                PutUInt32(aadBits, ref lengths, 4);
                PutUInt32(dataBits >> 32, ref lengths, 8);
                PutUInt32(dataBits, ref lengths, 12);
                
                int i = 0;
                for (; i < 16; i++)
                {
                    ghash[i] ^= (byte) lengths[i];
                }

                Multiply(ref ghash, ref ghash);

                i = 0;
                for (; i < tag.Length; i++)
                {
                    tag[i] ^= ghash[i];
                }
            }
        }

        /// <summary>
        /// Runs one message, then adds one to iv bytes 8 to 11 as a big-endian 32-bit number. This
        /// changes the caller's array, so the next packet uses the next nonce. 0xFFFFFFFF wraps to
        /// 0 because PutUInt32 drops the carry. The nonce advances even when a tag check later
        /// fails.
        /// </summary>
        private void Crypt(bool encrypt, ref byte[] iv, ref byte[] aad, ref byte[] input, ref byte[] output, ref byte[] tag)
        {
            Start(encrypt, ref iv, ref aad);
            Update(ref input, ref output);
            Finish(ref tag);

            PutUInt32(GetUInt32(ref iv, 8) + 1, ref iv, 8);
        }

        /// <summary>
        /// Recomputes the tag and compares it with expectedTag by ORing together the XOR of every
        /// byte pair, so every byte is visited whatever its value. On a mismatch, the plaintext
        /// buffer is zeroed before false is returned.
        /// </summary>
        private bool Decrypt(ref byte[] iv, ref byte[] aad, ref byte[] input, ref byte[] output, ref byte[] expectedTag)
        {
            byte[] tag = new byte[16];
            Crypt(false, ref iv, ref aad, ref input, ref output, ref tag);
            int difference = 0;
            for (int y = 0; y < expectedTag.Length; y++)
            {
                difference |= expectedTag[y] ^ (byte) tag[y];
            }

            if (difference != 0)
            {
                Array.Clear(output, 0, output.Length);
                return false;
            }

            return true;
        }

        
        /// <summary>
        /// Writes the low 32 bits of value big-endian at offset and drops any higher bits.
        /// </summary>
        private static void PutUInt32(ulong value, ref byte[] data, int offset)
        {
            data[offset] = (byte) ((value & 0xff000000) >> 24);            
            data[1 + offset] = (byte) ((value & 0x00ff0000) >> 16);
            data[2 + offset] = (byte) ((value & 0x0000ff00) >> 8);
            data[3 + offset] = (byte) ((value & 0x000000ff));
        }
        
        /// <summary>
        /// Reads four bytes at offset as a big-endian unsigned number, at most 0xFFFFFFFF.
        /// </summary>
        private static ulong GetUInt32(ref byte[] data, int offset)
        {
            return ((ulong)data[offset] << 24) + ((ulong)data[offset + 1] << 16) +
                ((ulong)data[offset + 2] << 8) + ((ulong)data[offset + 3]);
        }
    }

    /// <summary>
    /// The Authenticator subclasses only set key length, MAC length, a name from StringTable and
    /// the HMAC object; this one sets no Name.
    /// </summary>
    class HmacMd5Prf : Authenticator
    {
        internal HmacMd5Prf()
        {
            KeyLength = 16;
            MacLength = 16;
            Hmac = new HMACMD5();                
        }
    }
    
    class HmacSha1Prf : Authenticator
    {
        /// <summary>
        /// A plain, unkeyed SHA-1 used only by ComputeDigest and kept apart from Hmac.
        /// </summary>
        private HashAlgorithm digest = new SHA1CryptoServiceProvider();

        public HmacSha1Prf()
        {
            KeyLength = MacLength = 20;
            Name = StringTable.GetText2507();

            Hmac = new HMACSHA1();                
        }

        /// <summary>
        /// Hashes the whole array with the shared digest object; no key is involved.
        /// </summary>
        internal virtual byte[] ComputeDigest(ref byte[] data)
        {
            return digest.ComputeHash(data);
        }
    }

    class HmacSha1Truncated12Prf : Authenticator
    {
        public HmacSha1Truncated12Prf()
        {
            // MacLength is 12 even though HMAC-SHA1 yields 20 bytes; the key stays at 20 bytes.
            MacLength = 12;
            KeyLength = 20;
            Name = StringTable.GetText2508();

            Hmac = new HMACSHA1();
        }            
    }

    class HmacSha256Prf : Authenticator
    {
        internal HmacSha256Prf()
        {
            KeyLength = 32;
            MacLength = 32;
            Name = StringTable.GetText2509();

            Hmac = new HMACSHA256();
        }
    }
    
    class HmacSha1PrfWithFlag : Authenticator
    {
        internal HmacSha1PrfWithFlag()
        {
            KeyLength = 20;
            MacLength = 20;
            Name = StringTable.GetText2510();

            Hmac = new HMACSHA1();
            // Matches the plain HMAC-SHA1 settings except for the name and this flag set to true.
            EncryptThenMac = true;
        }
    }

    /// <summary>
    /// Same lengths as HmacSha256Prf, with EncryptThenMac set.
    /// </summary>
    class HmacSha256PrfWithFlag : Authenticator
    {
        internal HmacSha256PrfWithFlag()
        {
            KeyLength = 32;
            MacLength = 32;
            Name = StringTable.GetText2511();

            Hmac = new HMACSHA256();
            EncryptThenMac = true;
        }
    }

    /// <summary>
    /// Same lengths as HmacSha512Prf, with EncryptThenMac set.
    /// </summary>
    class HmacSha512PrfWithFlag : Authenticator
    {
        internal HmacSha512PrfWithFlag()
        {
            KeyLength = 64;
            MacLength = 64;
            Name = StringTable.GetText2512();

            Hmac = new HMACSHA512();
            EncryptThenMac = true;
        }
    }

    class HmacSha512Prf : Authenticator
    {
        internal HmacSha512Prf()
        {
            KeyLength = 64;
            MacLength = 64;
            Name = StringTable.GetText2513();

            Hmac = new HMACSHA512();
        }
    }
}

#endregion

namespace Checksums
{
    /// <summary>
    /// Incremental hash over 64-byte blocks with a 16-byte result. Bytes are buffered and each full
    /// block goes through ProcessBlock; Finish then pads, reads out the state little-endian and
    /// resets. The hashing helpers each use a fresh instance, so they never touch this object's own
    /// state.
    /// </summary>
    class Md5Hasher
    {
        // a quick/dirty md4 class
        
        private const int BlockSize = 64; // block
        
        private uint[] state = new uint[4]; // abcd
        /// <summary>
        /// count is the total number of bytes fed so far; count % 64 is the fill level of buffer.
        /// </summary>
        private long count;
        private byte[] buffer = new byte[BlockSize];
        /// <summary>
        /// Scratch space for the 16 words of the block being processed. Clone does not copy it,
        /// because each block overwrites it.
        /// </summary>
        private uint[] words = new uint[16];
        
        public Md5Hasher()
        {
            Initialize();
        }

        /// <summary>
        /// Copies the running state, buffer and count, so the clone can go on hashing independently
        /// of the source.
        /// </summary>
        private Md5Hasher(Md5Hasher other)
            : this()
        {
            state = (uint[])other.state.Clone();
            buffer = (byte[])other.buffer.Clone();
            count = other.count;
        }

        public object Clone()
        {
            return new Md5Hasher(this);
        }

        /// <summary>
        /// Loads the fixed starting state and clears count and buffer. Finish also runs this, so an
        /// instance can be reused.
        /// </summary>
        private void Initialize()
        {
            // some magic
            state[0] = 1732584193;
            state[1] = 4023233417;
            state[2] = 2562383102;
            state[3] = 271733878;

            count = 0;

            int i = 0;

            while (i < BlockSize)
            {
                buffer[i] = 0;
                i++;
            }
        }

        private void Update(byte value)
        {
            // Processes the block once this byte fills position 63.
            int index = (int)(count % BlockSize);
            count++;

            buffer[index] = value;

            if (index == BlockSize - 1)
            {
                ProcessBlock(ref buffer, 0);
            }
        }

        /// <summary>
        /// Fills the partial buffer first and processes it, then processes whole 64-byte blocks
        /// straight from data and keeps the rest. For example, with 60 bytes buffered and 10 new
        /// ones, 4 bytes complete the block, the loop test 4 + 63 &lt; 10 fails, and 6 bytes land
        /// in buffer[0..5], leaving count at 70.
        /// </summary>
        private void Update(byte[] data, int offset, int length)
        {
            // The check uses long so that offset + length cannot overflow int before the
            // comparison.
            if (offset < 0 || length < 0 || ((long)offset + (long)length > data.Length))
            {
                throw new ArgumentOutOfRangeException();
            }

            int index = (int)(count % BlockSize);
            count += length;

            int partLength = BlockSize - index;
            int done = 0;

            if (length >= partLength)
            {
                Array.Copy(data, offset + done, buffer, index, partLength);
                ProcessBlock(ref buffer, 0);

                done = partLength;
                while (done + BlockSize - 1 < length)
                {
                    ProcessBlock(ref data, offset + done);
                    done += BlockSize;
                }

                index = 0;
            }

            if (done < length)
            {
                Array.Copy(data, offset + done, buffer, index, length - done);
            }
        }

        private byte[] Finish()
        {
            // digest
            int index = (int)(count % BlockSize);
            // Pads to 8 bytes short of a block boundary: 0x80, then zeros, then the bit count. For
            // index 3 this is 53 bytes plus 8, ending at 64; for index 60 it is 60 plus 8, ending
            // at 128.
            int padLength = (index < 56) ? 56 - index : 120 - index;

            byte[] padding = new byte[padLength + 8];

            padding[0] = 0x80;

            int i = 0;
            while (i < 8)
            {
                // The bit count is taken before the padding updates count, and is written
                // little-endian.
                padding[padLength + i] = (byte)((count * 8) >> (8 * i));
                i++;
            }

            Update(padding, 0, padding.Length);

            byte[] digest = new byte[16];

            for (int word = 0; word < 4; word++)
            {
                for (int shift = 0; shift < 4; shift++)
                {
                    // Outputs each state word low byte first.
                    digest[word * 4 + shift] = (byte)(state[word] >> (8 * shift));
                }
            }

            // Resets the state after the digest is read, so a later Update starts a new hash.
            Initialize();
            return digest;
        }

        public byte[] ComputeHashBytes(string text)
        { // string -> hash
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);

            Md5Hasher hasher = new Md5Hasher();
            hasher.Update(data, 0, data.Length);

            return hasher.Finish();
        }

        /// <summary>
        /// Hashes only the first length bytes; a length over data.Length makes Update throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public byte[] ComputeHashBytesPrefix(byte[] data, int length)
        {
            Md5Hasher hasher = new Md5Hasher();
            hasher.Update(data, 0, length);

            return hasher.Finish();
        }

        public string ComputeHashHex(byte[] data)
        {
            byte[] hash = ComputeHashBytesPrefix(data, data.Length);

            return ToHex(hash, hash.Length);
        }

        public byte[] HashByteBytes(byte value)
        { // byte* -> hash
            Md5Hasher hasher = new Md5Hasher();
            hasher.Update(value);

            return hasher.Finish();
        }

        public string HashByteHex(byte value)
        {
            byte[] hash = HashByteBytes(value);

            return ToHex(hash, hash.Length);
        }

        public string HashStringHex(string text)
        { // string -> hex hash
            byte[] hash = ComputeHashBytes(text);

            return ToHex(hash, hash.Length);
        }

        /// <summary>
        /// BitConverter.ToString gives uppercase byte pairs joined by dashes. Dropping the dashes
        /// leaves 32 uppercase hex digits for a 16-byte hash.
        /// </summary>
        private static string ToHex(byte[] data, int length)
        {
            string text = BitConverter.ToString(data);
            StringBuilder builder = new StringBuilder((length - 2)/2);
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '-')
                {
                    builder.Append(text[i]);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Reads 16 little-endian words from block at offset, runs three rounds of 16 steps, and
        /// adds the results into state. Each round uses its own word order and set of shifts.
        /// Reading starts at offset, so Update can process data in place without copying it.
        /// </summary>
        private void ProcessBlock(ref byte[] block, int offset)
        {
            // block transform
            uint va, vb, vc, vd;
            for (int i = 0; i < 16; i++)
            {
                words[i] = (((uint)block[offset++] & 0xFF) | (((uint)block[offset++] & 0xFF) << 8) | (((uint)block[offset++] & 0xFF) << 16) | (((uint)block[offset++] & 0xFF) << 24));
            }

            va = state[0];
            vb = state[1];
            vc = state[2];
            vd = state[3];

            // round1
            va = Round1(va, vb, vc, vd, words[0], 3);
            vd = Round1(vd, va, vb, vc, words[1], 7);
            vc = Round1(vc, vd, va, vb, words[2], 11);
            vb = Round1(vb, vc, vd, va, words[3], 19);
            va = Round1(va, vb, vc, vd, words[4], 3);
            vd = Round1(vd, va, vb, vc, words[5], 7);
            vc = Round1(vc, vd, va, vb, words[6], 11);
            vb = Round1(vb, vc, vd, va, words[7], 19);
            va = Round1(va, vb, vc, vd, words[8], 3);
            vd = Round1(vd, va, vb, vc, words[9], 7);
            vc = Round1(vc, vd, va, vb, words[10], 11);
            vb = Round1(vb, vc, vd, va, words[11], 19);
            va = Round1(va, vb, vc, vd, words[12], 3);
            vd = Round1(vd, va, vb, vc, words[13], 7);
            vc = Round1(vc, vd, va, vb, words[14], 11);
            vb = Round1(vb, vc, vd, va, words[15], 19);

            // round 2
            va = Round2(va, vb, vc, vd, words[0], 3);
            vd = Round2(vd, va, vb, vc, words[4], 5);
            vc = Round2(vc, vd, va, vb, words[8], 9);
            vb = Round2(vb, vc, vd, va, words[12], 13);
            va = Round2(va, vb, vc, vd, words[1], 3);
            vd = Round2(vd, va, vb, vc, words[5], 5);
            vc = Round2(vc, vd, va, vb, words[9], 9);
            vb = Round2(vb, vc, vd, va, words[13], 13);
            va = Round2(va, vb, vc, vd, words[2], 3);
            vd = Round2(vd, va, vb, vc, words[6], 5);
            vc = Round2(vc, vd, va, vb, words[10], 9);
            vb = Round2(vb, vc, vd, va, words[14], 13);
            va = Round2(va, vb, vc, vd, words[3], 3);
            vd = Round2(vd, va, vb, vc, words[7], 5);
            vc = Round2(vc, vd, va, vb, words[11], 9);
            vb = Round2(vb, vc, vd, va, words[15], 13);

            // round 3
            va = Round3(va, vb, vc, vd, words[0], 3);
            vd = Round3(vd, va, vb, vc, words[8], 9);
            vc = Round3(vc, vd, va, vb, words[4], 11);
            vb = Round3(vb, vc, vd, va, words[12], 15);
            va = Round3(va, vb, vc, vd, words[2], 3);
            vd = Round3(vd, va, vb, vc, words[10], 9);
            vc = Round3(vc, vd, va, vb, words[6], 11);
            vb = Round3(vb, vc, vd, va, words[14], 15);
            va = Round3(va, vb, vc, vd, words[1], 3);
            vd = Round3(vd, va, vb, vc, words[9], 9);
            vc = Round3(vc, vd, va, vb, words[5], 11);
            vb = Round3(vb, vc, vd, va, words[13], 15);
            va = Round3(va, vb, vc, vd, words[3], 3);
            vd = Round3(vd, va, vb, vc, words[11], 9);
            vc = Round3(vc, vd, va, vb, words[7], 11);
            vb = Round3(vb, vc, vd, va, words[15], 15);

            state[0] += va;
            state[1] += vb;
            state[2] += vc;
            state[3] += vd;
        }

        /// <summary>
        /// Mixes with a bitwise select, where each bit of x picks from y or z, then rotates the sum
        /// left. The shifts used here are 3 to 19, never 0 or 32.
        /// </summary>
        private uint Round1(uint v, uint x, uint y, uint z, uint word, int shift)
        {
            uint sum = v + ((x & y) | (~x & z)) + word;
            return (sum << shift) | (sum >> (32 - shift));
        }

        /// <summary>
        /// Uses the bitwise majority of x, y and z plus a constant.
        /// </summary>
        private uint Round2(uint v, uint x, uint y, uint z, uint word, int shift)
        {
            uint sum = v + ((x & (y | z)) | (y & z)) + word + 0x5a827999;
            return (sum << shift) | (sum >> (32 - shift));
        }

        /// <summary>
        /// Uses the XOR of x, y and z plus a different constant.
        /// </summary>
        private uint Round3(uint v, uint x, uint y, uint z, uint word, int shift)
        {
            uint sum = v + (x ^ y ^ z) + word + 0x6ed9eba1;
            return (sum << shift) | (sum >> (32 - shift));
        }
    } // class
} // namespace
