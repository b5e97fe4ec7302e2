/*
 * Base for block ciphers that work on big-endian 32-bit words. Subclasses implement Initialize,
 * EncryptBlocks and DecryptBlocks, and can use the shared helpers to read and write word pairs and
 * to copy or XOR byte ranges. Both constructors do nothing, so key setup happens only through
 * Initialize.
 */
using System;

namespace App.Data;

internal abstract class BlockCipherBase
{
	internal BlockCipherBase(ref byte[] key)
	{
	}

	internal BlockCipherBase()
	{
	}

	protected int ReadInt32(ref byte[] data, int offset)
	{
		// Reads four bytes as a big-endian int, so bytes 01 02 03 04 give 0x01020304. A first byte
		// of 0x80 or more sets the sign bit, and offset+3 must lie inside data.
		return (data[offset] << 24) + (data[offset + 1] << 16) + (data[offset + 2] << 8) + data[offset + 3];
	}

	protected int[] ReadInt32Pair(ref byte[] data, int offset)
	{
		// Needs 8 bytes from offset: the word at offset, then the word at offset+4.
		return new int[2]
		{
			ReadInt32(ref data, offset),
			ReadInt32(ref data, offset + 4)
		};
	}

	protected byte[] ToBigEndianBytes(int value)
	{
		// Reverses ReadInt32 by writing the most significant byte first.
		return new byte[4]
		{
			(byte)((value & 0xFF000000L) >> 24),
			(byte)((value & 0xFF0000) >> 16),
			(byte)((value & 0xFF00) >> 8),
			(byte)(value & 0xFF)
		};
	}

	protected byte[] PackInt32Pair(ref int[] values)
	{
		// values[0] goes to bytes 0–3 and values[1] to bytes 4–7, the layout ReadInt32Pair reads
		// back.
		byte[] array = new byte[8];
		ToBigEndianBytes(values[0]).CopyTo(array, 0);
		ToBigEndianBytes(values[1]).CopyTo(array, 4);
		return array;
	}

	internal void CopyBlock(ref byte[] source, int sourceOffset, ref byte[] target, int targetOffset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			target[targetOffset + i] = source[sourceOffset + i];
		}
	}

	internal void XorBlock(ref byte[] left, int leftOffset, ref byte[] right, int rightOffset, ref byte[] target, int targetOffset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			// Each output byte is computed from the same index of both inputs before it is stored,
			// so target may be left or right at the same offset. A count of zero writes nothing.
			target[targetOffset + i] = (byte)(left[leftOffset + i] ^ right[rightOffset + i]);
		}
	}

	internal abstract void Initialize(ref byte[] key);

	internal abstract void EncryptBlocks(ref byte[] data, int offset, int count, ref byte[] output);

	internal abstract void DecryptBlocks(ref byte[] data, int offset, int count, ref byte[] output);
}
