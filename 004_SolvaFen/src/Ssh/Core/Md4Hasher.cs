/*
 * Computes MD4 digests. Bytes are gathered into a 64-byte block buffer, each full block is folded
 * into the four-word state by Transform, and GetDigest pads the tail, appends the bit length and
 * reads the state out as 16 bytes. m_count, m_state, m_buffer and x are shared instance state, so
 * data must be added before GetDigest, which resets everything through Initialize. The public
 * hashing methods each create a fresh Md4Hasher and feed it, so they leave the state of the
 * instance they are called on untouched; the hex variants format the result as uppercase hex
 * without separators.
 */
using System;
using System.Text;

namespace Ssh.Core
{
    internal class Md4Hasher
    {
        private const int BUFFER_SIZE = 64;  //  This is a byte value

        /// <summary>
        /// m_count &amp; 0x3f gives the position of the next byte in m_buffer, and m_count * 8
        /// becomes the bit length written by GetDigest.
        /// </summary>
        private long m_count;                    //  This holds the count of bytes
        private uint[] m_state = new uint[4];    //  ABCD
        private byte[] m_buffer = new byte[BUFFER_SIZE];  //  This is where the data to be hashed is placed
        //  and pre-processed. The block is 512 bits, or 64 bytes.
        //  If there is data left over after a hash, this block holds it.
        private uint[] x = new uint[16];
        //**************************************
        public Md4Hasher()
        {
            Initialize();
        }
        //**************************************
        private Md4Hasher(Md4Hasher orig) : this()
        {
            // this() has already run Initialize; these lines overwrite that with copies, so clone
            // and original change independently. x is not copied because Transform refills it
            // before every use.
            m_state = (uint[])orig.m_state.Clone();
            m_buffer = (byte[])orig.m_buffer.Clone();
            m_count = orig.m_count;
        }
        public object Clone()
        {
            return new Md4Hasher(this);
        }
        //**************************************
        private void Initialize()
        {
            // These four values are the standard MD4 initial state; changing any of them changes
            // every digest.
            m_state[0] = 0x67452301;
            m_state[1] = 0xefcdab89;
            m_state[2] = 0x98badcfe;
            m_state[3] = 0x10325476;

            m_count = 0;

            // GetDigest calls Initialize, so clearing the buffer here leaves the instance ready to
            // hash new data.
            for (int i = 0; i < BUFFER_SIZE; i++) m_buffer[i] = 0;
        }
        //**************************************
        //  Adds a single byte to the hash.
        private void AddByte(byte data)
        {
            //  This is the current byte position in the buffer.
            int index = (int)(m_count & 0x3f);

            m_count++;

            m_buffer[index] = data;

            //  If there is no more room in the block, we hash it.
            if (index == 0x3f)       //  Hex 3f = Decimal 63
                Transform(ref m_buffer, 0);
        }
        //**************************************
        //  Adds a range of the byte array to the hash, hashing every full block.
        private void AddData(byte[] array, int index, int count)
        {
            // A negative index or count, or a range past the end, throws before any state changes.
            // The long cast keeps index + count from overflowing int.
            if ((index < 0) || (count < 0) || ((long)index + count > array.Length))
            {
                throw new ArgumentOutOfRangeException();
            }
            // Example: with 10 bytes buffered and count 200, left is 54. Those 54 bytes fill and
            // hash the buffer, the loop hashes blocks at offsets 54 and 118 straight from the
            // caller's array, and it stops at temp 182 because 182 + 63 is not below 200. The last
            // 18 bytes go to m_buffer at 0, matching 210 mod 64 = 18.
            int storeIndex = (int)(m_count & 0x3f);
            m_count += count;
            int left = BUFFER_SIZE - storeIndex;
            int temp = 0;
            if (count >= left)
            {
                System.Array.Copy(array, index + temp, m_buffer, storeIndex, left);
                Transform(ref m_buffer, 0);
                temp = left;
                // temp + 63 < count holds only while at least 64 unhashed bytes remain, so only
                // whole blocks are transformed from the source array.
                while (temp + BUFFER_SIZE - 1 < count)
                {
                    Transform(ref array, index + temp);
                    temp += BUFFER_SIZE;
                }
                // Once a block has been hashed, the leftover bytes start a fresh block at position
                // 0.
                storeIndex = 0;
            }
            if (temp < count)
                System.Array.Copy(array, index + temp, m_buffer, storeIndex, count - temp);
        }
        //**************************************
        //  Pads the data with a 1 bit and zeros up to 56 bytes mod 64, appends the
        //  bit length as 8 bytes and returns the final hash.
        private byte[] GetDigest()
        {
            // Example: after 3 bytes, index is 53 and the 61-byte pad ends exactly at 64. After 56
            // or 60 bytes the pad runs into a second block, e.g. 60 + 68 = 128.
            int padding = (int)(m_count & 0x3f);
            int index = padding < 56 ? 56 - padding : 120 - padding;
            byte[] array = new byte[index + 8];
            array[0] = 0x80;
            byte[] digest;
            // The bit length is taken from m_count before AddData adds the padding, and is written
            // little-endian, low byte first.
            for (int i = 0; i < 8; i++) array[index + i] = (byte)(m_count * 8 >> 8 * i);
            AddData(array, 0, array.Length);

            digest = new byte[16];
            // Each state word is emitted little-endian, word A first.
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                    digest[i * 4 + j] = (byte)(m_state[i] >> 8 * j);
            }

            Initialize();
            return digest;
        }
        //**************************************
        public byte[] HashString(string Data)
        {
            // The string is hashed as its UTF-8 bytes, so a non-ASCII character contributes
            // several bytes.
            byte[] Temp = Encoding.UTF8.GetBytes(Data);
            Md4Hasher hasher = new Md4Hasher();
            hasher.AddData(Temp, 0, Temp.Length);
            return hasher.GetDigest();
        }

        public byte[] HashBytesWithLength(byte[] b, int len)
        {
            Md4Hasher hasher = new Md4Hasher();
            // Only the first len bytes of b are hashed; a len above b.Length or below zero makes
            // AddData throw.
            hasher.AddData(b, 0, len);
            return hasher.GetDigest();
        }

        public string HashToHex(byte[] Data)
        {
            byte[] Temp = HashBytesWithLength(Data, Data.Length);
            return ByteArrayToHexString(Temp, Temp.Length);
        }
        public byte[] HashSingleByte(byte b)
        {
            Md4Hasher hasher = new Md4Hasher();
            // A single byte never fills a block, so only the padding in GetDigest triggers
            // Transform.
            hasher.AddByte(b);
            return hasher.GetDigest();
        }
        //**************************************
        public string HashSingleByteToHex(byte b)
        {
            byte[] Temp = HashSingleByte(b);
            return ByteArrayToHexString(Temp, Temp.Length);
        }
        //**************************************
        public string HashStringToHex(string s)
        {
            byte[] Temp = HashString(s);
            return ByteArrayToHexString(Temp, Temp.Length);
        }
        //**************************************
        private static string ByteArrayToHexString(byte[] theBytes, int nBytes)
        {
            // BitConverter.ToString yields pairs like "0A-FF"; dropping every '-' leaves "0AFF".
            // The capacity argument is only an initial size hint.
            var szString = System.BitConverter.ToString(theBytes);
            var s = new StringBuilder((nBytes - 2) / 2);
            for (int i = 0; i < szString.Length; i++)
                if (szString[i] != '-') s.Append(szString[i]);
            return s.ToString();
        }
        //**************************************
        private void Transform(ref byte[] source, int offset)
        {
            uint a, b, c, d;
            // Each 64-byte block becomes 16 little-endian words, so bytes 01 02 03 04 give x[0] =
            // 0x04030201. offset advances four per word.
            for (int i = 0; i < 16; i++)
                x[i] = (uint)(
                    source[offset++] & 0xff
                    | (source[offset++] & 0xff) << 8
                    | (source[offset++] & 0xff) << 16
                    |
                    (source[offset++] & 0xffU) << 24);

            a = m_state[0];
            b = m_state[1];
            c = m_state[2];
            d = m_state[3];

            // Round one applies the selection function to the words in order with shifts 3, 7, 11,
            // 19, rotating which of a, d, c, b is updated.
            a = FF(a, b, c, d, x[ 0], 3);
            d = FF(d, a, b, c, x[ 1], 7);
            c = FF(c, d, a, b, x[ 2], 11);
            b = FF(b, c, d, a, x[ 3], 19);
            a = FF(a, b, c, d, x[ 4], 3);
            d = FF(d, a, b, c, x[ 5], 7);
            c = FF(c, d, a, b, x[ 6], 11);
            b = FF(b, c, d, a, x[ 7], 19);
            a = FF(a, b, c, d, x[ 8], 3);
            d = FF(d, a, b, c, x[ 9], 7);
            c = FF(c, d, a, b, x[10], 11);
            b = FF(b, c, d, a, x[11], 19);
            a = FF(a, b, c, d, x[12], 3);
            d = FF(d, a, b, c, x[13], 7);
            c = FF(c, d, a, b, x[14], 11);
            b = FF(b, c, d, a, x[15], 19);

            // Round two takes words in column order 0, 4, 8, 12, then 1, 5, 9, 13 and so on, with
            // shifts 3, 5, 9, 13.
            a = GG(a, b, c, d, x[ 0], 3);
            d = GG(d, a, b, c, x[ 4], 5);
            c = GG(c, d, a, b, x[ 8], 9);
            b = GG(b, c, d, a, x[12], 13);
            a = GG(a, b, c, d, x[ 1], 3);
            d = GG(d, a, b, c, x[ 5], 5);
            c = GG(c, d, a, b, x[ 9], 9);
            b = GG(b, c, d, a, x[13], 13);
            a = GG(a, b, c, d, x[ 2], 3);
            d = GG(d, a, b, c, x[ 6], 5);
            c = GG(c, d, a, b, x[10], 9);
            b = GG(b, c, d, a, x[14], 13);
            a = GG(a, b, c, d, x[ 3], 3);
            d = GG(d, a, b, c, x[ 7], 5);
            c = GG(c, d, a, b, x[11], 9);
            b = GG(b, c, d, a, x[15], 13);

            // Round three walks the words in bit-reversed order 0, 8, 4, 12, 2, 10, ... with
            // shifts 3, 9, 11, 15.
            a = HH(a, b, c, d, x[ 0], 3);
            d = HH(d, a, b, c, x[ 8], 9);
            c = HH(c, d, a, b, x[ 4], 11);
            b = HH(b, c, d, a, x[12], 15);
            a = HH(a, b, c, d, x[ 2], 3);
            d = HH(d, a, b, c, x[10], 9);
            c = HH(c, d, a, b, x[ 6], 11);
            b = HH(b, c, d, a, x[14], 15);
            a = HH(a, b, c, d, x[ 1], 3);
            d = HH(d, a, b, c, x[ 9], 9);
            c = HH(c, d, a, b, x[ 5], 11);
            b = HH(b, c, d, a, x[13], 15);
            a = HH(a, b, c, d, x[ 3], 3);
            d = HH(d, a, b, c, x[11], 9);
            c = HH(c, d, a, b, x[ 7], 11);
            b = HH(b, c, d, a, x[15], 15);

            // Adding the round output to the previous state chains the blocks; the uint additions
            // wrap modulo 2^32 in an unchecked context.
            m_state[0] += a;
            m_state[1] += b;
            m_state[2] += c;
            m_state[3] += d;
        }
        //**************************************
        //  These are the three round functions used on a single 64-byte block.
        private uint FF(uint a, uint b, uint c, uint d, uint x, int s)
        {
            // Each bit of b selects the matching bit of c when set and of d when clear.
            uint t = a + (b & c | ~b & d) + x;
            // Rotates t left by s. Subtraction binds tighter than the shift, so this is t >> (32 -
            // s), valid for the shifts 3 to 19 used here.
            return t << s | t >> 32 - s;
        }
        private uint GG(uint a, uint b, uint c, uint d, uint x, int s)
        {
            // b & (c | d) | c & d is the bitwise majority of b, c and d, and 0x5a827999 is the
            // additive constant of round two.
            uint t = a + (b & (c | d) | c & d) + x + 0x5a827999;
            return t << s | t >> 32 - s;
        }
        private uint HH(uint a, uint b, uint c, uint d, uint x, int s)
        {
            // Parity of b, c and d, plus the additive constant of round three.
            uint t = a + (b ^ c ^ d) + x + 0x6ed9eba1;
            return t << s | t >> 32 - s;
        }
    }
}
