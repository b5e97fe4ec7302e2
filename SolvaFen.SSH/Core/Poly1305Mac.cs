/*
 * Computes a Poly1305 tag. The first 16 key bytes give a clamped multiplier r and the last 16 give
 * a pad s, and the message is absorbed 16 bytes at a time into an accumulator modulo 2^130−5 held
 * in five 26-bit limbs. ComputeMac loads the key, then feeds each full block to ProcessBlock and
 * any tail to ProcessFinalBlock, calling MultiplyReduce after each. It then fully reduces the
 * accumulator, adds s and writes a 16-byte tag. The accumulator starts at zero only in a new
 * instance and is not cleared here, so each instance yields one tag.
 */
using SolvaFen.Security.Cryptography;

namespace Core {
    class Poly1305Mac {
        /// <summary>
        /// The accumulator equals h0 + h1·2^26 + h2·2^52 + h3·2^78 + h4·2^104.
        /// </summary>
        uint h0; //u32
        uint h1;
        uint h2;
        uint h3;
        uint h4;

        uint r0; //u32
        uint r1;
        uint r2;
        uint r3;
        uint r4;
        /// <summary>
        /// Each s_i is 5·r_i because 2^130 ≡ 5 mod p, so product terms landing at 2^130 or above
        /// fold back multiplied by 5.
        /// </summary>
        uint s1;
        uint s2;
        uint s3;
        uint s4;

        uint pad0;
        uint pad1;
        uint pad2;
        uint pad3;
        uint t0;
        uint t1;
        uint t2;
        uint t3;

        /// <summary>
        /// Forms h·r by schoolbook multiplication, using the s terms for the wraparound products.
        /// Each d sum has five products of roughly 26-by-29-bit values, which fits in a ulong.
        /// Carries then move limb by limb, and the carry out of h4 is multiplied by 5 and added to
        /// h0, which may stay slightly above 26 bits until the next pass.
        /// </summary>
        internal void MultiplyReduce() {
            ulong d0 = Multiply(h0, r0) + Multiply(h1, s4) + Multiply(h2, s3) + Multiply(h3, s2) + Multiply(h4, s1);
            ulong d1 = Multiply(h0, r1) + Multiply(h1, r0) + Multiply(h2, s4) + Multiply(h3, s3) + Multiply(h4, s2);
            ulong d2 = Multiply(h0, r2) + Multiply(h1, r1) + Multiply(h2, r0) + Multiply(h3, s4) + Multiply(h4, s3);
            ulong d3 = Multiply(h0, r3) + Multiply(h1, r2) + Multiply(h2, r1) + Multiply(h3, r0) + Multiply(h4, s4);
            ulong d4 = Multiply(h0, r4) + Multiply(h1, r3) + Multiply(h2, r2) + Multiply(h3, r1) + Multiply(h4, r0);

            h0 = (uint)d0 & 0x3ffffff;
            ulong carry = d0 >> 26;
            d1 += carry;
            h1 = (uint)d1 & 0x3ffffff;
            carry = d1 >> 26;
            d2 += carry;
            h2 = (uint)d2 & 0x3ffffff;
            carry = d2 >> 26;
            d3 += carry;
            h3 = (uint)d3 & 0x3ffffff;
            carry = d3 >> 26;
            d4 += carry;
            h4 = (uint)d4 & 0x3ffffff;
            carry = d4 >> 26;
            h0 += (uint)(carry * 5);
        }
        /// <summary>
        /// end is the offset just past the block. The 16 bytes before it are read as four words and
        /// re-split into 26-bit limbs by shifting across word boundaries.
        /// </summary>
        internal void ProcessBlock(ref byte[] data, int end, int remaining) {
            t0 = BitTransform.To32Bit(data, end - 16);
            t1 = BitTransform.To32Bit(data, end - 12);
            t2 = BitTransform.To32Bit(data, end - 8);
            t3 = BitTransform.To32Bit(data, end - 4);

            h0 += t0 & 0x3ffffff;
            h1 += (uint)((((ulong)t1 << 32) | t0) >> 26 & 0x3ffffff);
            h2 += (uint)((((ulong)t2 << 32) | t1) >> 20 & 0x3ffffff);
            h3 += (uint)((((ulong)t3 << 32) | t2) >> 14 & 0x3ffffff);
            // 1 << 24 in h4 is bit 128 (104 + 24), the 2^128 marker that every full block carries.
            h4 += (t3 >> 8) | (1 << 24);
        }
        /// <summary>
        /// A tail of fewer than 16 bytes is padded with a 0x01 byte and then zeros, and gets no
        /// 2^128 bit. For example, a 3-byte tail sets block[3] = 1.
        /// </summary>
        internal void ProcessFinalBlock(ref byte[] data, int offset, int length) {
            byte[] block = new byte[16];
            int index;
            for (index = 0; index < length; index++)
                block[index] = data[offset + index];
            block[index++] = 1;
            for (; index < 16; index++)
                block[index] = 0;

            t0 = BitTransform.To32Bit(block, 0);
            t1 = BitTransform.To32Bit(block, 4);
            t2 = BitTransform.To32Bit(block, 8);
            t3 = BitTransform.To32Bit(block, 12);

            h0 += t0 & 0x3ffffff;
            h1 += (uint)((((ulong)t1 << 32) | t0) >> 26 & 0x3ffffff);
            h2 += (uint)((((ulong)t2 << 32) | t1) >> 20 & 0x3ffffff);
            h3 += (uint)((((ulong)t3 << 32) | t2) >> 14 & 0x3ffffff);
            h4 += (t3 >> 8);
        }
        internal void ComputeMac(ref byte[] key, ref byte[] message, int length, ref byte[] output, int outputOffset) {
            int offset = 0;

            t0 = BitTransform.To32Bit(key, 0);
            t1 = BitTransform.To32Bit(key, 4);
            t2 = BitTransform.To32Bit(key, 8);
            t3 = BitTransform.To32Bit(key, 12);

            // Splits r into 26-bit limbs, and the masks also clear the bits that Poly1305 clamping
            // requires to be zero.
            r0 = t0 & 0x3ffffff;
            t0 = t0 >> 26;
            t0 |= t1 << 6;
            r1 = t0 & 0x3ffff03;
            t1 = t1 >> 20;
            t1 |= t2 << 12;
            r2 = t1 & 0x3ffc0ff;
            t2 = t2 >> 14;
            t2 |= t3 << 18;
            r3 = t2 & 0x3f03fff;
            t3 = t3 >> 8;
            r4 = t3 & 0x00fffff;
            s1 = r1 * 5;
            s2 = r2 * 5;
            s3 = r3 * 5;
            s4 = r4 * 5;

            pad0 = BitTransform.To32Bit(key, 16);
            pad1 = BitTransform.To32Bit(key, 20);
            pad2 = BitTransform.To32Bit(key, 24);
            pad3 = BitTransform.To32Bit(key, 28);


            // offset is advanced before ProcessBlock so that it points past the block. For
            // example, length 20 processes bytes 0–15 as a full block, then a 4-byte tail starting
            // at offset 16.
            while (length >= 16) {
                offset += 16;
                length -= 16;
                ProcessBlock(ref message, offset, length);
                MultiplyReduce();
            }
            if (length > 0) {
                ProcessFinalBlock(ref message, offset, length);
                length = 0;
                MultiplyReduce();
            }

            // A full carry pass brings every limb below 2^26 before the final comparison.
            uint carry = h0 >> 26;
            h0 &= 0x3ffffff;
            h1 += carry;
            carry = h1 >> 26;
            h1 &= 0x3ffffff;
            h2 += carry;
            carry = h2 >> 26;
            h2 &= 0x3ffffff;
            h3 += carry;
            carry = h3 >> 26;
            h3 &= 0x3ffffff;
            h4 += carry;
            carry = h4 >> 26;
            h4 &= 0x3ffffff;
            h0 += carry * 5;

            // g = h + 5 − 2^130, which is h − p. If g4's top bit is clear, then h ≥ p, carry
            // becomes all ones and the masks pick g without branching; otherwise h stays.
            uint g0 = h0 + 5;
            carry = g0 >> 26;
            g0 &= 0x3ffffff;
            uint g1 = h1 + carry;
            carry = g1 >> 26;
            g1 &= 0x3ffffff;
            uint g2 = h2 + carry;
            carry = g2 >> 26;
            g2 &= 0x3ffffff;
            uint g3 = h3 + carry;
            carry = g3 >> 26;
            g3 &= 0x3ffffff;
            uint g4 = h4 + carry - (1 << 26);
            carry = (g4 >> 31) - 1;
            uint inverse = ~carry;
            h0 = (h0 & inverse) | (g0 & carry);
            h1 = (h1 & inverse) | (g1 & carry);
            h2 = (h2 & inverse) | (g2 & carry);
            h3 = (h3 & inverse) | (g3 & carry);
            h4 = (h4 & inverse) | (g4 & carry);

            // Repacks the limbs into four 32-bit words, where the uint shifts drop bits that the
            // next word picks up, and adds s. Each word's overflow is carried into the next as it
            // is written, so the sum wraps modulo 2^128.
            ulong f0 = (ulong)(h0 | (h1 << 26)) + pad0;
            ulong f1 = (ulong)((h1 >> 6) | (h2 << 20)) + pad1;
            ulong f2 = (ulong)((h2 >> 12) | (h3 << 14)) + pad2;
            ulong f3 = (ulong)((h3 >> 18) | (h4 << 8)) + pad3;

            BitTransform.To32Bit((uint)f0, output, outputOffset);
            f1 += f0 >> 32;
            BitTransform.To32Bit((uint)f1, output, outputOffset + 4);
            f2 += f1 >> 32;
            BitTransform.To32Bit((uint)f2, output, outputOffset + 8);
            f3 += f2 >> 32;
            BitTransform.To32Bit((uint)f3, output, outputOffset + 12);
        }
        static ulong Multiply(uint x, uint y) { return (ulong)x * y; }
    }
}
