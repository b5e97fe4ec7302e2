/*
 * MD4 digest: bytes are gathered in a 64-byte buffer, and each full block is compressed into the
 * four-word state by ProcessBlock. Finish pads the message, appends its bit length, and emits the
 * state as 16 little-endian bytes before resetting. Each public Compute method hashes with a fresh
 * instance, so none of them disturbs this object's state, and the hex forms remove BitConverter's
 * dashes. Clone copies state, buffer and byte count, which forks a partly fed hash.
 */
using SolvaFen.Exceptions.SSH;

namespace Core
{
	internal class Md4Hasher
	{
		public Md4Hasher()
		{
			this.Reset();
		}

		/// <summary>
		/// this() first allocates and resets everything, then state and buffer are replaced by
		/// copies. block is scratch space refilled by each ProcessBlock, so it needs no copy.
		/// </summary>
		private Md4Hasher(Md4Hasher other) : this()
		{
			state = (uint[])(other.state.Clone());
			buffer = (byte[])(other.buffer.Clone());
			byteCount = other.byteCount;
		}

		public object Clone()
		{
			return new Md4Hasher(this);
		}

		// number of bytes
		const int BlockSize = 64;
		/// <summary>
		/// Total bytes fed so far; byteCount % 64 is the next free position in buffer.
		/// </summary>
		long byteCount;

		//	16 bytes (128 bit)
		uint[] state = new uint[4];

		//	64 byte data
		byte[] buffer = new byte[64];

		//	64 bytes data, unterteilt in 16 uint32
		uint[] block = new uint[16];

		private void Reset()
		{
			// intialize the memory
			state[0] = 0x67452301;
			state[1] = 0xefcdab89;
			state[2] = 0x98badcfe;
			state[3] = 0x10325476;

			byteCount = 0;

			for(int n=0; n<64; n++)
				buffer[n] = 0;
		}

		private void Update(byte value)
		{
			//	Index
			int index = (int)(byteCount%64);
			byteCount++;
			buffer[index] = value;
			// Writing position 63 completes the block, which is compressed at once.
			if(index==63)
				this.ProcessBlock(ref buffer, 0);
		}

		private void Update(byte[] data, int offset, int count)
		{
			// The sum is taken in long so that a large offset plus count cannot overflow past the
			// check.
			if(offset<0 || count<0 || (long)offset+count>data.Length)
				throw new System.ArgumentOutOfRangeException();

			//	Index
			int index = (int)(byteCount%64);
			byteCount+=count;
			// Example: with index 60 and count 10, 4 bytes are copied to finish the block, the
			// block is processed, the whole-block loop is skipped and the other 6 bytes are stored
			// at buffer 0.
			int partLength = 64 - index;
			int done = 0;

			//	First round 64 byte blocks
			if(count>=partLength)
			{
				System.Array.Copy(data, offset + done, buffer, index, partLength);
				this.ProcessBlock(ref buffer, 0);
				// Whole 64-byte blocks are compressed straight from data while at least 64 bytes
				// remain.
				for(done = partLength; done + 64 - 1 < count; done += 64)
					this.ProcessBlock(ref data, offset+done);
				index = 0;
			}

			//	Buffer is remaining, store in waiting buffer
			if(done < count)
				System.Array.Copy(data, offset + done, buffer, index, count - done);
		}

		private byte[] Finish()
		{
			//	Number of needed bytes to fill 64 byte block
			int index = (int)(byteCount%64);
			// Padding brings the length to 56 mod 64 so that the 8-byte bit count ends a block.
			// Index 10 pads 46 bytes; index 60 pads 60 bytes and spans two blocks.
			int padLength = (index<56 ? 56 - index : 120 - index);

			byte[] padding = new byte[padLength+8];
			padding[0] = 0x80;

			// length (bytes)
			int i = 0;
			// The bit count is taken before Update adds the padding to byteCount, and it is
			// written least significant byte first.
			for(i=0; i<8; i++)
				padding[padLength + i] = (byte)((byteCount*8)>>(8*i));

			// Add the remaining bytes
			this.Update(padding, 0, padding.Length);

			//	Result
			byte[] result = new byte[16];
			for(i=0; i<4; i++)
			{
				for(int j=0; j<4; j++)
					result[i*4 + j] = (byte)((state[i]>>(8*j)));
			}

			//	Reset
			this.Reset();

			return result;
		}


		public byte[] ComputeHashOfText(string text)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
			Md4Hasher hasher = new Md4Hasher();
			hasher.Update(bytes, 0, bytes.Length);
			return hasher.Finish();
		}

		public byte[] ComputeHashOfPrefix(byte[] data, int length)
		{
			Md4Hasher hasher = new Md4Hasher();
			hasher.Update(data, 0, length);
			return hasher.Finish();
		}

		public string ComputeHexHash(byte[] data)
		{
			byte[] hash = this.ComputeHashOfPrefix(data, data.Length);
			return ToHexString(hash, hash.Length);
		}

		public byte[] ComputeHashOfByte(byte value)
		{
			Md4Hasher hasher = new Md4Hasher();
			hasher.Update(value);
			return hasher.Finish();
		}

		public string ComputeHexHashOfByte(byte value)
		{
			byte[] hash = this.ComputeHashOfByte(value);
			return ToHexString(hash, hash.Length);
		}

		public string ComputeHexOfText(string text)
		{
			byte[] hash = this.ComputeHashOfText(text);
			return ToHexString(hash, hash.Length);
		}

		private static string ToHexString(byte[] data, int length)
		{
			string text = System.BitConverter.ToString(data);
			System.Text.StringBuilder builder = new System.Text.StringBuilder((length-2)/2);
			// BitConverter gives pairs such as "0A-FF"; dropping the dashes leaves 32 uppercase
			// hex digits for a 16-byte hash.
			for(int n = 0; n<text.Length; n++)
				if(text[n]!='-')
					builder.Append(text[n]);
			return builder.ToString();
		}

		private void ProcessBlock(ref byte[] data, int offset)
		{
			// Each step below updates one register, and the roles rotate through ra, rd, rc and
			// rb. Round 1 takes the words in order, round 2 by column (0, 4, 8, 12, then 1, 5,
			// ...), and round 3 in the order 0, 8, 4, 12, 2, 10, ....
			uint ra, rb, rc, rd;

			// Each word is four bytes read little-endian, so 01 02 03 04 becomes 0x04030201.
			for(int j = 0; j < 16; j++)
				block[j] = (uint)(data[offset++]&0xff | (data[offset++]&0xff)<<8 | (data[offset++]&0xff)<<16) | (uint)(data[offset++]&0xff)<<24;

			//	Save
			ra = state[0];
			rb = state[1];
			rc = state[2];
			rd = state[3];

			// Round 1
			ra = this.Round1(ra, rb, rc, rd, block[ 0],  3);
			rd = this.Round1(rd, ra, rb, rc, block[ 1],  7);
			rc = this.Round1(rc, rd, ra, rb, block[ 2], 11);
			rb = this.Round1(rb, rc, rd, ra, block[ 3], 19);

			ra = this.Round1(ra, rb, rc, rd, block[ 4],  3);
			rd = this.Round1(rd, ra, rb, rc, block[ 5],  7);
			rc = this.Round1(rc, rd, ra, rb, block[ 6], 11);
			rb = this.Round1(rb, rc, rd, ra, block[ 7], 19);

			ra = this.Round1(ra, rb, rc, rd, block[ 8],  3);
			rd = this.Round1(rd, ra, rb, rc, block[ 9],  7);
			rc = this.Round1(rc, rd, ra, rb, block[10], 11);
			rb = this.Round1(rb, rc, rd, ra, block[11], 19);

			ra = this.Round1(ra, rb, rc, rd, block[12],  3);
			rd = this.Round1(rd, ra, rb, rc, block[13],  7);
			rc = this.Round1(rc, rd, ra, rb, block[14], 11);
			rb = this.Round1(rb, rc, rd, ra, block[15], 19);

			// Round 2
			ra = this.Round2(ra, rb, rc, rd, block[ 0],  3);
			rd = this.Round2(rd, ra, rb, rc, block[ 4],  5);
			rc = this.Round2(rc, rd, ra, rb, block[ 8],  9);
			rb = this.Round2(rb, rc, rd, ra, block[12], 13);

			ra = this.Round2(ra, rb, rc, rd, block[ 1],  3);
			rd = this.Round2(rd, ra, rb, rc, block[ 5],  5);
			rc = this.Round2(rc, rd, ra, rb, block[ 9],  9);
			rb = this.Round2(rb, rc, rd, ra, block[13], 13);

			ra = this.Round2(ra, rb, rc, rd, block[ 2],  3);
			rd = this.Round2(rd, ra, rb, rc, block[ 6],  5);
			rc = this.Round2(rc, rd, ra, rb, block[10],  9);
			rb = this.Round2(rb, rc, rd, ra, block[14], 13);

			ra = this.Round2(ra, rb, rc, rd, block[ 3],  3);
			rd = this.Round2(rd, ra, rb, rc, block[ 7],  5);
			rc = this.Round2(rc, rd, ra, rb, block[11],  9);
			rb = this.Round2(rb, rc, rd, ra, block[15], 13);

			// Round 3
			ra = this.Round3(ra, rb, rc, rd, block[ 0],  3);
			rd = this.Round3(rd, ra, rb, rc, block[ 8],  9);
			rc = this.Round3(rc, rd, ra, rb, block[ 4], 11);
			rb = this.Round3(rb, rc, rd, ra, block[12], 15);

			ra = this.Round3(ra, rb, rc, rd, block[ 2],  3);
			rd = this.Round3(rd, ra, rb, rc, block[10],  9);
			rc = this.Round3(rc, rd, ra, rb, block[ 6], 11);
			rb = this.Round3(rb, rc, rd, ra, block[14], 15);

			ra = this.Round3(ra, rb, rc, rd, block[ 1],  3);
			rd = this.Round3(rd, ra, rb, rc, block[ 9],  9);
			rc = this.Round3(rc, rd, ra, rb, block[ 5], 11);
			rb = this.Round3(rb, rc, rd, ra, block[13], 15);

			ra = this.Round3(ra, rb, rc, rd, block[ 3],  3);
			rd = this.Round3(rd, ra, rb, rc, block[11],  9);
			rc = this.Round3(rc, rd, ra, rb, block[ 7], 11);
			rb = this.Round3(rb, rc, rd, ra, block[15], 15);

			//	Save
			state[0] += ra;
			// Like state[0] above, each word adds the block's result to its value from before the
			// block, modulo 2^32.
			state[1] += rb;
			state[2] += rc;
			state[3] += rd;
		}
		private uint Round1(uint w, uint x, uint y, uint z, uint data, int shift)
		{
			// x&y | ~x&z takes each bit from y where x has a 1 and from z otherwise. The return
			// rotates left by shift, which is never 0 here, so the right shift stays below 32.
			uint sum = w + (x&y | ~x&z) + data;
			//	Shift
			return sum<<shift | sum>>(32-shift);

		}

		private uint Round2(uint w, uint x, uint y, uint z, uint data, int shift)
		{
			// Bitwise majority of x, y and z, plus a fixed constant.
			uint sum = w + (x&(y|z) | (y&z))+data+0x5a827999;
			//	Shift
			return sum<<shift | sum>>(32-shift);
		}

		private uint Round3(uint w, uint x, uint y, uint z, uint data, int shift)
		{
			// Bitwise parity of x, y and z, plus a fixed constant.
			uint sum = w + (x^y^z) + data + 0x6ed9eba1;
			//	Shift
			return sum<<shift | sum>>(32-shift);
		}
	}
}
