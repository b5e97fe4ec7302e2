/*
 * Computes a Poly1305 one-time authenticator, holding the accumulator h and the multiplier r as
 * five 26-bit limbs. ComputeTag loads and clamps r from key bytes 0-15 and the pad from bytes
 * 16-31. It feeds each 16-byte block through AbsorbBlock, and a final short block through
 * AbsorbPartialBlock, multiplying by r modulo 2^130 - 5 after each one. It then fully reduces h,
 * adds the pad and writes 16 bytes. The h fields are never cleared, so an instance gives a correct
 * tag only once, starting from fresh zeroed fields.
 */
using System.Security.Cryptography;

namespace Ssh.Core
{
	internal class Poly1305
	{
		private uint h0;
		private uint h1;
		private uint h2;
		private uint h3;
		private uint h4;
		private uint r0;
		private uint r1;
		private uint r2;
		private uint r3;
		private uint r4;
		/// <summary>
		/// s1-s4 hold 5 * r1-r4 because 2^130 is congruent to 5 modulo 2^130 - 5, so product terms
		/// that reach 2^130 or above fold back in multiplied by 5.
		/// </summary>
		private uint s1;
		private uint s2;
		private uint s3;
		private uint s4;
		private uint pad0;
		private uint pad1;
		private uint pad2;
		private uint pad3;
		private uint t0;
		private uint t1;
		private uint t2;
		private uint t3;
		/// <summary>
		/// Sets h to h * r modulo 2^130 - 5, only partly reduced. h1-h4 end within 26 bits, while
		/// h0 also takes the top carry times 5; for example, a carry of 3 out of d4 adds 15 to h0.
		/// </summary>
		internal void MultiplyReduce()
		{
			ulong d0 = Multiply(h0, this.r0) + Multiply(h1, this.s4) + Multiply(this.h2, this.s3) + Multiply(this.h3, this.s2) + Multiply(this.h4, this.s1);
			ulong d1 = Multiply(h0, this.r1) + Multiply(h1, this.r0) + Multiply(this.h2, this.s4) + Multiply(this.h3, this.s3) + Multiply(this.h4, this.s2);
			ulong d2 = Multiply(h0, this.r2) + Multiply(h1, this.r1) + Multiply(this.h2, this.r0) + Multiply(this.h3, this.s4) + Multiply(this.h4, this.s3);
			ulong d3 = Multiply(h0, this.r3) + Multiply(h1, this.r2) + Multiply(this.h2, this.r1) + Multiply(this.h3, this.r0) + Multiply(this.h4, this.s4);
			ulong d4 = Multiply(h0, this.r4) + Multiply(h1, this.r3) + Multiply(this.h2, this.r2) + Multiply(this.h3, this.r1) + Multiply(this.h4, this.r0);
			h0 = (uint)d0 & 67108863u;
			ulong carry = d0 >> 26;
			d1 += carry;
			h1 = (uint)d1 & 67108863u;
			carry = d1 >> 26;
			d2 += carry;
			this.h2 = (uint)d2 & 67108863u;
			carry = d2 >> 26;
			d3 += carry;
			this.h3 = (uint)d3 & 67108863u;
			carry = d3 >> 26;
			d4 += carry;
			this.h4 = (uint)d4 & 67108863u;
			carry = d4 >> 26;
			h0 += (uint)(carry * 5ul);
		}
		/// <summary>
		/// end is one past the block's last byte because ComputeTag advances the offset before
		/// calling. The four 32-bit words are re-sliced into 26-bit limbs, and OR-ing 2^24 into
		/// limb 4, which starts at bit 104, adds the 2^128 bit that every full block carries.
		/// </summary>
		internal void AbsorbBlock(ref byte[] message, int end, int remaining)
		{
			this.t0 = SshWriter.A(message, end - 16);
			this.t1 = SshWriter.A(message, end - 12);
			this.t2 = SshWriter.A(message, end - 8);
			this.t3 = SshWriter.A(message, end - 4);
			h0 += this.t0 & 67108863u;
			h1 += (uint)(((ulong)this.t1 << 32 | (ulong)this.t0) >> 26 & 67108863ul);
			this.h2 += (uint)(((ulong)this.t2 << 32 | (ulong)this.t1) >> 20 & 67108863ul);
			this.h3 += (uint)(((ulong)this.t3 << 32 | (ulong)this.t2) >> 14 & 67108863ul);
			this.h4 += this.t3 >> 8 | 16777216u;
		}
		internal void AbsorbPartialBlock(ref byte[] message, int offset, int count)
		{
			byte[] block = new byte[16];
			int index = 0;
			while (index < count)
			{
				block[index] = message[offset + index];
				index++;
			}
			// A short block carries its padding bit as a 1 byte right after the data, so unlike
			// AbsorbBlock no 2^128 bit is added to h4; count must stay below 16.
			block[index++] = 1;
			while (index < 16)
			{
				block[index] = 0;
				index++;
			}
			this.t0 = SshWriter.A(block, 0);
			this.t1 = SshWriter.A(block, 4);
			this.t2 = SshWriter.A(block, 8);
			this.t3 = SshWriter.A(block, 12);
			h0 += this.t0 & 67108863u;
			h1 += (uint)(((ulong)this.t1 << 32 | (ulong)this.t0) >> 26 & 67108863ul);
			this.h2 += (uint)(((ulong)this.t2 << 32 | (ulong)this.t1) >> 20 & 67108863ul);
			this.h3 += (uint)(((ulong)this.t3 << 32 | (ulong)this.t2) >> 14 & 67108863ul);
			this.h4 += this.t3 >> 8;
		}
		internal void ComputeTag(ref byte[] key, ref byte[] message, int length, ref byte[] tag, int tagOffset)
		{
			int offset = 0;
			this.t0 = SshWriter.A(key, 0);
			this.t1 = SshWriter.A(key, 4);
			this.t2 = SshWriter.A(key, 8);
			this.t3 = SshWriter.A(key, 12);
			// Clamps r as Poly1305 requires while splitting it into 26-bit limbs, with the masks
			// clearing the bits the algorithm fixes to zero.
			this.r0 = this.t0 & 67108863u;
			this.t0 >>= 26;
			this.t0 |= this.t1 << 6;
			this.r1 = this.t0 & 67108611u;
			this.t1 >>= 20;
			this.t1 |= this.t2 << 12;
			this.r2 = this.t1 & 67092735u;
			this.t2 >>= 14;
			this.t2 |= this.t3 << 18;
			this.r3 = this.t2 & 66076671u;
			this.t3 >>= 8;
			this.r4 = this.t3 & 1048575u;
			this.s1 = this.r1 * 5u;
			this.s2 = this.r2 * 5u;
			this.s3 = this.r3 * 5u;
			this.s4 = this.r4 * 5u;
			this.pad0 = SshWriter.A(key, 16);
			this.pad1 = SshWriter.A(key, 20);
			this.pad2 = SshWriter.A(key, 24);
			this.pad3 = SshWriter.A(key, 28);
			// For a 40-byte message, the loop absorbs bytes 0-15 and 16-31, leaving length 8 at
			// offset 32 for the partial block.
			while (length >= 16)
			{
				offset += 16;
				length -= 16;
				this.AbsorbBlock(ref message, offset, length);
				this.MultiplyReduce();
			}
			if (length > 0)
			{
				this.AbsorbPartialBlock(ref message, offset, length);
				length = 0;
				this.MultiplyReduce();
			}
			// Propagates carries once more so every limb fits in 26 bits, folding any overflow
			// above 2^130 back into h0 times 5.
			uint carry = this.h0 >> 26;
			h0 &= 67108863u;
			h1 += carry;
			carry = this.h1 >> 26;
			h1 &= 67108863u;
			h2 += carry;
			carry = this.h2 >> 26;
			h2 &= 67108863u;
			h3 += carry;
			carry = this.h3 >> 26;
			h3 &= 67108863u;
			h4 += carry;
			carry = h4 >> 26;
			h4 &= 67108863u;
			h0 += carry * 5u;
			// Builds g = h + 5 - 2^130, that is h - p, whose top bit is set when h < p.
			uint g0 = h0 + 5u;
			carry = g0 >> 26;
			g0 &= 67108863u;
			uint g1 = h1 + carry;
			carry = g1 >> 26;
			g1 &= 67108863u;
			uint g2 = h2 + carry;
			carry = g2 >> 26;
			g2 &= 67108863u;
			uint g3 = h3 + carry;
			carry = g3 >> 26;
			g3 &= 67108863u;
			uint g4 = h4 + carry - 67108864u;
			// carry becomes all ones when g4 is not negative and zero otherwise. The selection
			// below therefore picks g when h >= p and keeps h when h < p, without a branch; for
			// example, h = p + 2 gives g = 2.
			carry = (g4 >> 31) - 1u;
			uint mask = ~ carry;
			h0 = h0 & mask | g0 & carry;
			h1 = h1 & mask | g1 & carry;
			h2 = h2 & mask | g2 & carry;
			h3 = h3 & mask | g3 & carry;
			h4 = h4 & mask | g4 & carry;
			// Repacks the limbs into four 32-bit words and adds the pad with carries between
			// words, dropping the carry out of f3 so the sum is taken modulo 2^128.
			ulong f0 = (ulong)(h0 | h1 << 26) + pad0;
			ulong f1 = (ulong)(h1 >> 6 | h2 << 20) + (ulong)pad1;
			ulong f2 = (ulong)(h2 >> 12 | h3 << 14) + pad2;
			ulong f3 = (ulong)(h3 >> 18 | h4 << 8) + (ulong)pad3;
			SshWriter.A(ref tag, (uint)f0, tagOffset);
			f1 += f0 >> 32;
			SshWriter.A(ref tag, (uint)f1, tagOffset + 4);
			f2 += f1 >> 32;
			SshWriter.A(ref tag, (uint)f2, tagOffset + 8);
			f3 += f2 >> 32;
			SshWriter.A(ref tag, (uint)f3, tagOffset + 12);
		}
		private static ulong Multiply(uint left, uint right)
		{
			return (ulong)left * (ulong)right;
		}
	}
}
