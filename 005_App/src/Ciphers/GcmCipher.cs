/*
 * Authenticated packet encryption in GCM form, built on the block cipher k run in ECB with no
 * padding to produce the keystream and the hash subkey. Finish sets the key and builds the
 * 16-entry multiplication tables, and Prepare stores a 12-byte nonce. Each Transform or
 * InverseTransform keeps a packet's first 4 bytes in clear as authenticated data, encrypts the
 * rest, and appends or checks a 16-byte tag. Every packet increments the big-endian counter in
 * nonce bytes 8–11, so packets must be processed in order.
 */
using System;
using System.Security.Cryptography;
using App.Data;

namespace Ciphers;

internal class GcmCipher : CipherContext
{
	private bool encrypting;

	private int dataLength;

	private int aadLength;

	private byte[] nonce;

	/// <summary>
	/// tableHigh and tableLow hold the high and low 64 bits of the subkey times each 4-bit value.
	/// Finish fills them and MultiplyH reads them.
	/// </summary>
	private ulong[] tableLow = new ulong[16];

	private ulong[] tableHigh = new ulong[16];

	/// <summary>
	/// Encryption of the first counter block, which FinishTag XORs into the tag.
	/// </summary>
	private byte[] initialCounter = new byte[16];

	private byte[] counter = new byte[16];

	/// <summary>
	/// Running hash accumulator, cleared for each packet by InitializeState.
	/// </summary>
	private byte[] hash = new byte[16];

	private k blockCipher;

	/// <summary>
	/// Indexed by the 4 bits shifted out of the low word. The entry is shifted left by 48 and XORed
	/// into the high word.
	/// </summary>
	private static long[] reductionTable = new long[16]
	{
		0L, 7200L, 14400L, 9312L, 28800L, 27808L, 18624L, 21728L, 57600L, 64800L,
		55616L, 50528L, 37248L, 36256L, 43456L, 46560L
	};

	public GcmCipher(k cipher)
	{
		blockCipher = cipher;
		IvSize = cipher.IvSize;
		TagSize = cipher.TagSize;
		base.BlockSize = 16;
		cipher.us.Mode = CipherMode.ECB;
		cipher.us.Padding = PaddingMode.None;
	}

	internal override int GetSize(uint sequence, ref byte[] packet)
	{
		// Reads the first 4 bytes as a big-endian length. Bytes 00 00 00 20 give 32, which
		// InverseTransform takes as the encrypted length between the header and the tag.
		return (int)ReadUInt32(ref packet, 0);
	}

	internal override void Prepare(ref byte[] iv)
	{
		nonce = new byte[12];
		// Only the first 12 bytes of iv are kept, so iv needs at least 12.
		Array.Copy(iv, nonce, 12);
	}

	internal override void Transform(uint sequence, ref byte[] input, ref byte[] output)
	{
		byte[] tag = new byte[16];
		byte[] header = new byte[4];
		// output must hold input.Length + 16 bytes. A 36-byte input gives a 4-byte header, 32
		// encrypted bytes, and the tag at 36–51.
		byte[] plain = new byte[input.Length - 4];
		byte[] cipherText = new byte[input.Length - 4];
		Array.Copy(input, header, 4);
		Array.Copy(input, 4, plain, 0, input.Length - 4);
		Process(true, ref nonce, ref header, ref plain, ref cipherText, ref tag);
		Array.Copy(input, output, 4);
		Array.Copy(cipherText, 0, output, 4, cipherText.Length);
		Array.Copy(tag, 0, output, input.Length, tag.Length);
	}

	internal override void InverseTransform(uint sequence, ref byte[] input, ref byte[] output)
	{
		int num = GetSize(sequence, ref input);
		byte[] tag = new byte[16];
		byte[] header = new byte[4];
		byte[] cipherText = new byte[num];
		byte[] plain = new byte[num];
		Array.Copy(input, header, 4);
		// input must hold 4 + num + 16 bytes. output receives the header and then the plaintext.
		Array.Copy(input, 4, cipherText, 0, num);
		Array.Copy(input, num + 4, tag, 0, 16);
		if (!DecryptAndVerify(ref nonce, ref header, ref cipherText, ref plain, ref tag))
		{
			// The tag did not match; DecryptAndVerify has already zeroed plain.
			throw new CryptographicException();
		}
		Array.Copy(input, output, 4);
		Array.Copy(plain, 0, output, 4, plain.Length);
	}

	private void MultiplyH(ref byte[] value, ref byte[] result)
	{
		// Multiplies by the subkey 4 bits at a time, from byte 15 down to byte 0, low nibble
		// before high nibble. Each step shifts the 128-bit accumulator (num high, num2 low) right
		// by 4 and folds the dropped nibble back through reductionTable. value is read inside the
		// loop and result is written only after it, so both may be the same array.
		byte low = (byte)(value[15] & 15);
		byte high = (byte)(value[15] >> 4);
		ulong num = tableHigh[low];
		ulong num2 = tableLow[low];
		for (int num3 = 15; num3 >= 0; num3--)
		{
			low = (byte)(value[num3] & 15);
			high = (byte)(value[num3] >> 4);
			// For the first byte the accumulator was loaded straight from the low nibble, so no
			// shift is needed before it.
			if (num3 != 15)
			{
				byte remainder = (byte)(num2 & 0xF);
				num2 = (num << 60) | (num2 >> 4);
				num >>= 4;
				num ^= (ulong)(reductionTable[remainder] << 48);
				num ^= tableHigh[low];
				num2 ^= tableLow[low];
			}
			byte remainder2 = (byte)(num2 & 0xF);
			num2 = (num << 60) | (num2 >> 4);
			num >>= 4;
			num ^= (ulong)(reductionTable[remainder2] << 48);
			num ^= tableHigh[high];
			num2 ^= tableLow[high];
		}
		WriteUInt32(num >> 32, ref result, 0);
		WriteUInt32(num, ref result, 4);
		WriteUInt32(num2 >> 32, ref result, 8);
		WriteUInt32(num2, ref result, 12);
	}

	internal override void Finish(ref byte[] key)
	{
		// Encrypts an all-zero block under the new key to get the subkey, stored as num3 (high)
		// and num5 (low) in entry 8.
		byte[] array = new byte[16];
		Array.Clear(array, 0, array.Length);
		blockCipher.Finish(ref key);
		blockCipher.Prepare(ref array);
		blockCipher.Transform(0u, ref array, ref array);
		ulong num = ReadUInt32(ref array, 0);
		ulong num2 = ReadUInt32(ref array, 4);
		ulong num3 = (num << 32) | num2;
		ulong num4 = ReadUInt32(ref array, 8);
		num2 = ReadUInt32(ref array, 12);
		ulong num5 = (num4 << 32) | num2;
		tableLow[8] = num5;
		tableHigh[8] = num3;
		tableHigh[0] = 0uL;
		tableLow[0] = 0uL;
		// Entries 4, 2 and 1 are each a one-bit right shift of the entry before, with a reduction
		// when a 1 bit is shifted out.
		for (int num6 = 4; num6 > 0; num6 >>= 1)
		{
			uint num7 = (uint)(num5 & 1) * 3774873600u;
			num5 = (num3 << 63) | (num5 >> 1);
			num3 = (num3 >> 1) ^ ((ulong)num7 << 32);
			tableLow[num6] = num5;
			tableHigh[num6] = num3;
		}
		// The remaining entries XOR their power-of-two parts, so entry 3 = 2 ^ 1 and entry 6 = 4 ^
		// 2.
		for (int num8 = 2; num8 < 16; num8 <<= 1)
		{
			int num9 = num8;
			int num10 = num8;
			num3 = tableHigh[num10];
			num5 = tableLow[num9];
			for (int num11 = 1; num11 < num8; num11++)
			{
				tableHigh[num10 + num11] = num3 ^ tableHigh[num11];
				tableLow[num9 + num11] = num5 ^ tableLow[num11];
			}
		}
	}

	private void InitializeState(bool encrypt, ref byte[] iv, ref byte[] aad)
	{
		byte[] array = new byte[16];
		Array.Clear(counter, 0, counter.Length);
		Array.Clear(hash, 0, hash.Length);
		dataLength = 0;
		aadLength = 0;
		encrypting = encrypt;
		// A 12-byte IV becomes IV || 00 00 00 01. Any other length is hashed in 16-byte pieces and
		// then with a length block. A 16-byte IV gives one piece, then 128 written at bytes 12–15.
		if (iv.Length == 12)
		{
			Array.Copy(iv, counter, 12);
			counter[15] = 1;
		}
		else
		{
			Array.Clear(array, 0, array.Length);
			WriteUInt32((ulong)((long)iv.Length * 8L), ref array, 12);
			int num = 0;
			while (num < iv.Length)
			{
				int num2 = ((iv.Length - num < 16) ? (iv.Length - num) : 16);
				for (int i = 0; i < num2; i++)
				{
					counter[i] ^= iv[num + i];
				}
				MultiplyH(ref counter, ref counter);
				num += num2;
			}
			for (int j = 0; j < 16; j++)
			{
				counter[j] ^= array[j];
			}
			MultiplyH(ref counter, ref counter);
		}
		// Encrypts the first counter value before ProcessData increments it, so data blocks start
		// at counter value 2.
		blockCipher.Transform(0u, ref counter, ref initialCounter);
		aadLength = aad.Length;
		int offset;
		// Feeds the authenticated data 16 bytes at a time. A final partial block XORs only its own
		// bytes, which acts as zero padding.
		for (offset = 0; offset < aad.Length; offset += 16)
		{
			int num3 = ((aadLength - offset < 16) ? (aadLength - offset) : 16);
			for (int l = 0; l < num3; l++)
			{
				hash[l] ^= aad[offset + l];
			}
			MultiplyH(ref hash, ref hash);
		}
	}

	private void ProcessData(ref byte[] input, ref byte[] output)
	{
		byte[] array = new byte[16];
		dataLength += input.Length;
		for (int i = 0; i < input.Length; i += 16)
		{
			int num = ((input.Length - i < 16) ? (input.Length - i) : 16);
			// Increments only bytes 12–15 as a big-endian number, carrying upward and wrapping
			// inside those 4 bytes. For example, ...00 00 00 FF becomes ...00 00 01 00.
			for (int num2 = 16; num2 > 12; num2--)
			{
				byte num3 = (byte)(counter[num2 - 1] + 1);
				counter[num2 - 1] = num3;
				if (num3 != 0)
				{
					break;
				}
			}
			blockCipher.Transform(0u, ref counter, ref array);
			int j;
			// The hash always covers ciphertext: the output when encrypting, the input when
			// decrypting.
			if (encrypting)
			{
				for (j = 0; j < num; j++)
				{
					output[i + j] = (byte)(array[j] ^ input[i + j]);
					hash[j] ^= output[i + j];
				}
			}
			else
			{
				for (j = 0; j < num; j++)
				{
					hash[j] ^= input[i + j];
					output[i + j] = (byte)(array[j] ^ input[i + j]);
				}
			}
			MultiplyH(ref hash, ref hash);
		}
	}

	private void FinishTag(ref byte[] tag)
	{
		byte[] array = new byte[16];
		// Lengths are in bits. Each half of the length block gets two 32-bit writes, high half
		// first.
		ulong num = (ulong)((long)dataLength * 8L);
		ulong num2 = (ulong)((long)aadLength * 8L);
		if (tag.Length != 0)
		{
			Array.Copy(initialCounter, tag, tag.Length);
		}
		// When both lengths are zero the hash step is skipped, and the tag is just initialCounter.
		if (num != 0L || num2 != 0L)
		{
			Array.Clear(array, 0, array.Length);
			WriteUInt32(num2 >> 32, ref array, 0);
			WriteUInt32(num2, ref array, 4);
			WriteUInt32(num >> 32, ref array, 8);
			WriteUInt32(num, ref array, 12);
			for (int i = 0; i < 16; i++)
			{
				hash[i] ^= array[i];
			}
			MultiplyH(ref hash, ref hash);
			for (int j = 0; j < tag.Length; j++)
			{
				tag[j] ^= hash[j];
			}
		}
	}

	private void Process(bool encrypt, ref byte[] iv, ref byte[] aad, ref byte[] input, ref byte[] output, ref byte[] tag)
	{
		InitializeState(encrypt, ref iv, ref aad);
		ProcessData(ref input, ref output);
		FinishTag(ref tag);
		// Increments nonce bytes 8–11 after every packet, whether or not it verifies. 00 00 00 05
		// becomes 06, and FF FF FF FF wraps to 0 because only the low 32 bits are written.
		WriteUInt32(ReadUInt32(ref iv, 8) + 1, ref iv, 8);
	}

	private bool DecryptAndVerify(ref byte[] iv, ref byte[] aad, ref byte[] input, ref byte[] output, ref byte[] expectedTag)
	{
		byte[] array = new byte[16];
		Process(false, ref iv, ref aad, ref input, ref output, ref array);
		// ORs every byte difference, with no early exit. Any mismatch clears the output before
		// returning false.
		int num = 0;
		for (int i = 0; i < expectedTag.Length; i++)
		{
			num |= expectedTag[i] ^ array[i];
		}
		if (num != 0)
		{
			Array.Clear(output, 0, output.Length);
			return false;
		}
		return true;
	}

	private static void WriteUInt32(ulong value, ref byte[] target, int offset)
	{
		// Writes only the low 32 bits of value, most significant byte first.
		target[offset] = (byte)((value & 0xFF000000UL) >> 24);
		target[1 + offset] = (byte)((value & 0xFF0000UL) >> 16);
		target[2 + offset] = (byte)((value & 0xFF00UL) >> 8);
		target[3 + offset] = (byte)(value & 0xFFUL);
	}

	private static ulong ReadUInt32(ref byte[] source, int offset)
	{
		return ((ulong)source[offset] << 24) + ((ulong)source[offset + 1] << 16) + ((ulong)source[offset + 2] << 8) + source[offset + 3];
	}
}
