/*
 * AES ciphers for the transport. AES caches one .NET transform per direction, and AesCtrCipher
 * runs that transform in ECB mode over counter blocks to make a keystream. The size-specific
 * classes supply only the key length and name. SetKey and SetIv must come before the first Encrypt
 * or Decrypt.
 */
using System.Security.Cryptography;

namespace Algorithms
{
	//	AES-CBC through System.Security.Cryptography; the chaining runs on from packet to packet.
	//	GcmCipher switches it to ECB and uses it as the block function.
	internal class AES : Core.CipherSuite
	{
		internal SymmetricAlgorithm Algorithm = System.Security.Cryptography.Aes.Create();
		private ICryptoTransform encryptor;
		private ICryptoTransform decryptor;

		internal AES(int keyLength, string name)
		{
			Algorithm.Mode = CipherMode.CBC;
			Algorithm.Padding = PaddingMode.None;
			DecryptionBlockSize = keyLength;
			EncryptionBlockSize = 16;
			CipherName = name;
		}

		internal override void SetKey(ref byte[] key)
		{
			// The AES key size follows the length of the array given (16, 24 or 32 bytes);
			// clearing the transforms makes the next call build them with the new key.
			Algorithm.Key = key;
			encryptor = decryptor = null;
		}

		internal override void SetIv(ref byte[] iv)
		{
			Algorithm.IV = iv;
			encryptor = decryptor = null;
		}

		internal override void Encrypt(uint sequence, ref byte[] input, ref byte[] output)
		{
			if(encryptor == null)
				encryptor = Algorithm.CreateEncryptor();
			// With PaddingMode.None, input length must be a multiple of 16, and output receives
			// the same number of bytes.
			encryptor.TransformBlock(input, 0, input.Length, output, 0);
		}

		internal override void Decrypt(uint sequence, ref byte[] input, ref byte[] output)
		{
			if(decryptor == null)
				decryptor = Algorithm.CreateDecryptor();
			decryptor.TransformBlock(input, 0, input.Length, output, 0);
		}
	}

	//	AES-CTR: the IV is a 128-bit big-endian counter; the keystream is the ECB encryption of
	//	the successive counter values.
	internal class AesCtrCipher : AES
	{
		private byte[] counter = new byte[16];

		internal AesCtrCipher(int keyLength, string name) : base(keyLength, name)
		{
			Algorithm.Mode = CipherMode.ECB;
		}

		internal override void SetIv(ref byte[] iv)
		{
			// Only the counter is replaced; the cached ECB transform stays, since ECB uses no IV.
			System.Array.Copy(iv, counter, 16);
		}

		internal override void Encrypt(uint sequence, ref byte[] input, ref byte[] output)
		{
			// counters is the input length rounded up to 16 (20 bytes becomes 32), so a partial
			// final block still consumes a whole counter value and its spare keystream is dropped.
			byte[] counters = new byte[(input.Length + 15) & ~15];
			byte[] keystream = new byte[counters.Length];
			for(int offset = 0; offset < counters.Length; offset += 16)
			{
				System.Array.Copy(counter, 0, counters, offset, 16);
				// Increments the counter as a big-endian number with carry: ...00 FF becomes ...01
				// 00, and all 0xFF wraps to zero.
				for(int i = 15; i >= 0 && ++counter[i] == 0; i--) { }
			}
			base.Encrypt(sequence, ref counters, ref keystream);
			for(int i = 0; i < input.Length; i++)
				output[i] = (byte)(input[i] ^ keystream[i]);
		}

		internal override void Decrypt(uint sequence, ref byte[] input, ref byte[] output)
		{
			// XOR with the same keystream restores the input, so decryption is encryption.
			Encrypt(sequence, ref input, ref output);
		}
	}

	internal class Aes128CbcCipher : AES { internal Aes128CbcCipher() : base(16, "aes128-cbc") { } }
	internal class Aes192CbcCipher : AES { internal Aes192CbcCipher() : base(24, "aes192-cbc") { } }
	internal class Aes256CbcCipher : AES { internal Aes256CbcCipher() : base(32, "aes256-cbc") { } }
	internal class Aes128CtrCipher : AesCtrCipher { internal Aes128CtrCipher() : base(16, "aes128-ctr") { } }
	internal class Aes192CtrCipher : AesCtrCipher { internal Aes192CtrCipher() : base(24, "aes192-ctr") { } }
	internal class Aes256CtrCipher : AesCtrCipher { internal Aes256CtrCipher() : base(32, "aes256-ctr") { } }
	internal class Aes128GcmCipher : GcmCipher { internal Aes128GcmCipher() : base(new AES(16, "aes128-gcm@openssh.com")) { CipherName = "aes128-gcm@openssh.com"; } }
	internal class Aes192GcmCipher : GcmCipher { internal Aes192GcmCipher() : base(new AES(24, "aes192-gcm@openssh.com")) { CipherName = "aes192-gcm@openssh.com"; } }
	internal class Aes256GcmCipher : GcmCipher { internal Aes256GcmCipher() : base(new AES(32, "aes256-gcm@openssh.com")) { CipherName = "aes256-gcm@openssh.com"; } }
}
