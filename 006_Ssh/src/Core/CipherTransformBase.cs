/*
 * Abstract base for block transforms. Subclasses supply Initialize and the block encrypt and
 * decrypt methods, and share helpers that read and write 32-bit big-endian integers and copy or
 * XOR byte ranges.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace Ssh.Core
{
	abstract class CipherTransformBase
	{
        internal CipherTransformBase(ref byte[] data)
            : base()
		{
		}
        internal CipherTransformBase()
            : base()
		{
		}
        internal abstract void Initialize(ref byte[] key);
        internal abstract void EncryptBlocks(ref byte[] input, int offset, int count, ref byte[] output);
        internal abstract void DecryptBlocks(ref byte[] input, int offset, int count, ref byte[] output);
		protected int ReadInt32(ref byte[] buffer, int offset)
		{
			// Bytes combine most significant first, so 12 34 56 78 gives 0x12345678; a first byte
			// of 0x80 or more yields a negative int.
			return (buffer[offset] << 24) + (buffer[offset + 1] << 16) + (buffer[offset + 2] << 8) + buffer[offset + 3];
		}
		protected int[] ReadInt32Pair(ref byte[] buffer, int offset)
		{
			int[] x = new int[2];
			x[0] = ReadInt32(ref buffer, offset);
			x[1] = ReadInt32(ref buffer, offset + 4);
			return x;
		}
		protected byte[] WriteInt32(int value)
		{
			var w = new byte[4];
			// value widens to long for the mask, and the shift brings the top byte down, so
			// negative values encode their two's-complement bytes.
			w[0] = (byte)((value & 0xFF000000L) >> 24);
			w[1] = (byte)((value & 0xFF0000) >> 16);
			w[2] = (byte)((value & 0xFF00) >> 8);
			w[3] = (byte)(value & 0xFF);
			return w;
		}
		protected byte[] WriteInt32Pair(ref int[] values)
		{
			var w = new byte[8];
			WriteInt32(values[0]).CopyTo(w, 0);
			WriteInt32(values[1]).CopyTo(w, 4);
			return w;
		}
        internal void CopyBytes(ref byte[] source, int sourceOffset, ref byte[] target, int targetOffset, int count)
        {
            for (int i = 0; i < count; i += 1)
            {
                target[targetOffset + i] = source[sourceOffset + i];
            }
        }
        internal void XorBytes(ref byte[] first, int firstOffset, ref byte[] second, int secondOffset, ref byte[] target, int targetOffset, int count)
        {
            for (int i = 0; i < count; i += 1)
            {
                // Offsets are not checked, so callers keep each offset plus count inside its
                // array; target may be first or second, since each byte is read before it is
                // written.
                target[targetOffset + i] = (byte)(first[firstOffset + i] ^ second[secondOffset + i]);
            }
        }
	}
}
