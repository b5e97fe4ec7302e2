using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using SolvaFen.Security.Cryptography;

namespace Blowfish
{
	//	SSH2 blowfish-cbc: 128-bit key, 64-bit block, CBC (BouncyCastle's Blowfish)
	internal class BlowfishCipher : Core.CipherSuite
	{
		private byte[] key;
		private CbcBlockCipher encryptor;
		private CbcBlockCipher decryptor;

		public BlowfishCipher()
		{
			this.DecryptionBlockSize = 16;
			this.EncryptionBlockSize = 8;
			this.CipherName = "blowfish-cbc";
		}

		internal override void SetKey(ref byte[] key)
		{
			this.key = key;
		}

		internal override void SetIv(ref byte[] iv)
		{
			this.encryptor = Create(true, this.key, iv);
			this.decryptor = Create(false, this.key, iv);
		}

		internal override void Encrypt(uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			Process(this.encryptor, input, output);
		}

		internal override void Decrypt(uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			Process(this.decryptor, input, output);
		}

		internal static CbcBlockCipher Create(bool encrypt, byte[] key, byte[] iv)
		{
			CbcBlockCipher cipher = new CbcBlockCipher(new Org.BouncyCastle.Crypto.Engines.BlowfishEngine());
			cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv, 0, 8));
			return cipher;
		}

		internal static void Process(CbcBlockCipher cipher, byte[] input, byte[] output)
		{
			for(int offset = 0; offset + 8 <= input.Length; offset += 8)
				cipher.ProcessBlock(input, offset, output, offset);
		}
	}

	//	SSH1 blowfish: CBC with a zero IV over the whole session key, with the bytes of every
	//	32-bit word swapped before and after the cipher
	internal class BlowfishEngine : Core.BlockCipherBase
	{
		private CbcBlockCipher encryptor;
		private CbcBlockCipher decryptor;

		public BlowfishEngine(byte[] key) : base(key)
		{
			this.SetKey(key);
			this.Label = "blowfish";
		}

		public override void SetKey(byte[] key)
		{
			this.encryptor = BlowfishCipher.Create(true, key, new byte[8]);
			this.decryptor = BlowfishCipher.Create(false, key, new byte[8]);
		}

		public override void EncryptBlock(byte[] input, byte[] output)
		{
			Process(this.encryptor, input, output);
		}

		public override void DecryptBlock(byte[] input, byte[] output)
		{
			Process(this.decryptor, input, output);
		}

		private static void Process(CbcBlockCipher cipher, byte[] input, byte[] output)
		{
			byte[] swapped = (byte[])input.Clone();
			for(int offset = 0; offset + 4 <= swapped.Length; offset += 4)
				BitTransform.Xor32(swapped, offset);
			BlowfishCipher.Process(cipher, swapped, output);
			for(int offset = 0; offset + 4 <= output.Length; offset += 4)
				BitTransform.Xor32(output, offset);
		}
	}
}
