/*
 * Base packet transform whose defaults pass data through: Prepare and Finish do nothing, Transform
 * copies input to output unchanged, and GetSize reports the whole packet length. Subclasses
 * override these to set the IV and key and to encrypt.
 */
using System;
using App.Strings;

namespace App.Data;

internal class CipherContext
{
	public int BlockSize;

	internal string Label = StringTable.CachedText114();

	internal int IvSize = 8;

	internal int TagSize = 8;

	internal CipherContext()
	{
	}

	internal virtual void Prepare(ref byte[] iv)
	{
	}

	internal virtual void Finish(ref byte[] key)
	{
	}

	internal virtual void Transform(uint sequence, ref byte[] input, ref byte[] output)
	{
		// output must be at least as long as input.
		Array.Copy(input, output, input.Length);
	}

	internal virtual void InverseTransform(uint sequence, ref byte[] input, ref byte[] output)
	{
		Array.Copy(output, input, output.Length);
	}

	internal virtual int GetSize(uint sequence, ref byte[] packet)
	{
		return packet.Length;
	}
}
