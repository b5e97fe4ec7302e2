/*
 * Runs triple DES as three DesCipher instances keyed from consecutive 8-byte slices of the key.
 * The CBC chaining vector lives in thirdDes.uw and is shared by FeedbackBlock on encryption and
 * DecryptBlockCbc on decryption, so encrypting and decrypting on one instance advance the same
 * vector. The bulk methods walk the buffer in 8-byte steps and write each block at the same offset
 * in output.
 */
using System;
using System.Security.Cryptography;
using Ssh.Core;

namespace Ssh.Algorithms
{
	internal class TripleDesEngine : CipherTransformBase
	{
		private DesCipher firstDes;
		private DesCipher secondDes;
		private DesCipher thirdDes;
		private byte[] firstKey = new byte[8];
		private byte[] secondKey = new byte[8];
		private byte[] thirdKey = new byte[8];
		/// <summary>
		/// Scratch blocks between the three DES stages, reused on every call.
		/// </summary>
		private byte[] firstBuffer = new byte[8];
		private byte[] secondBuffer = new byte[8];
		private int[] words = new int[2];
		internal TripleDesEngine()
		{
		}
		internal TripleDesEngine(ref byte[] key) : base(ref key)
		{
			this.Initialize(ref key);
		}
		/// <summary>
		/// Needs at least 16 key bytes, and the third slice comes from bytes 16-23 only when the
		/// key is longer than 16 bytes; otherwise the first slice is reused.
		/// </summary>
		internal override void Initialize(ref byte[] key)
		{
			Array.Copy(key, 0, this.firstKey, 0, 8);
			Array.Copy(key, 8, this.secondKey, 0, 8);
			if (key.Length <= 16)
				Array.Copy(key, 0, this.thirdKey, 0, 8);
			else
				Array.Copy(key, 16, this.thirdKey, 0, 8);
			// SetIv checks thirdDes, so these objects must exist before an IV can be set.
			this.firstDes = new DesCipher(ref this.firstKey);
			this.secondDes = new DesCipher(ref this.secondKey);
			this.thirdDes = new DesCipher(ref this.thirdKey);
		}
		
		internal virtual void SetIv(ref byte[] iv)
		{
			if (thirdDes == null)
				throw new Exception("Key must be set first in order to initialize algorithm");
			Array.Copy(iv, thirdDes.uw, iv.Length);
		}

		/// <summary>
		/// Passes one block through firstDes.a, secondDes.b and thirdDes.a with no chaining,
		/// routing the intermediate results through firstBuffer and secondBuffer.
		/// </summary>
		internal void EncryptBlock(ref byte[] input, int inputOffset, ref byte[] output, int outputOffset)
		{
			this.firstDes.a(ref input, inputOffset, ref this.firstBuffer, 0);
			this.secondDes.b(ref this.firstBuffer, 0, ref this.secondBuffer, 0);
			this.thirdDes.a(ref this.secondBuffer, 0, ref output, outputOffset);
		}
		/// <summary>
		/// Does CBC encryption of one block: the plaintext is XORed with the chaining vector inside
		/// the caller's input array, passed through the three stages, and the resulting ciphertext
		/// becomes the next vector.
		/// </summary>
		internal void FeedbackBlock(ref byte[] input, int inputOffset, ref byte[] output, int outputOffset)
		{
			int index = 0;
			while (index < 8)
			{
				input[index + inputOffset] = (byte) (input[index + inputOffset] ^ this.thirdDes.uw[index]);
				index++;
			}
			this.firstDes.A(ref input, inputOffset, ref this.firstBuffer, 0);
			this.secondDes.B(ref this.firstBuffer, 0, ref this.secondBuffer, 0);
			this.thirdDes.A(ref this.secondBuffer, 0, ref output, outputOffset);
			index = 0;
			while (index < 8)
			{
				this.thirdDes.uw[index] = output[outputOffset + index];
				index++;
			}
		}
		internal override void EncryptBlocks(ref byte[] input, int offset, int length, ref byte[] output)
		{
			for (int index = 0; index < length; index += 8)
				this.EncryptBlock(ref input, index + offset, ref output, index + offset);
		}
		internal void FeedbackBlocks(ref byte[] input, int offset, int length, ref byte[] output)
		{
			for (int index = 0; index < length; index += 8)
				this.FeedbackBlock(ref input, index + offset, ref output, index + offset);
		}
		internal override void DecryptBlocks(ref byte[] input, int offset, int length, ref byte[] output)
		{
			for (int index = 0; index < length; index += 8)
				this.DecryptBlockRaw(ref input, index + offset, ref output, index + offset);
		}
		internal void DecryptBlocksCbc(ref byte[] input, int offset, int length, ref byte[] output)
		{
			for (int index = 0; index < length; index += 8)
				this.DecryptBlockCbc(ref input, index + offset, ref output, index + offset);
		}
		/// <summary>
		/// Applies the stages in the reverse order of EncryptBlock, thirdDes first and firstDes
		/// last, with no chaining.
		/// </summary>
		internal void DecryptBlockRaw(ref byte[] input, int inputOffset, ref byte[] output, int outputOffset)
		{
			this.thirdDes.b(ref input, inputOffset, ref this.firstBuffer, 0);
			this.secondDes.a(ref this.firstBuffer, 0, ref this.secondBuffer, 0);
			this.firstDes.b(ref this.secondBuffer, 0, ref output, outputOffset);
		}
		internal void DecryptBlockCbc(ref byte[] input, int inputOffset, ref byte[] output, int outputOffset)
		{
			// Saves the ciphertext first because output may be the same array as input, and this
			// block must become the next chaining vector.
			byte[] previous = new byte[8];
			Array.Copy(input, inputOffset, previous, 0, 8);
			this.thirdDes.B(ref input, inputOffset, ref this.firstBuffer, 0);
			this.secondDes.A(ref this.firstBuffer, 0, ref this.secondBuffer, 0);
			this.firstDes.B(ref this.secondBuffer, 0, ref output, outputOffset);
			for (int index = 0; index < 8; index++)
			{
				// Each output byte is XORed with the old vector before the vector is replaced, so
				// the order of these two statements matters.
				output[outputOffset + index] = (byte) (output[outputOffset + index] ^ this.thirdDes.uw[index]);
				this.thirdDes.uw[index] = previous[index];
			}
		}
	}
}
