using System;

namespace Blowfish
{
	//	Single DES block function from BouncyCastle (which, unlike .NET, accepts the weak keys NTLM
	//	can produce). EncryptRaw/DecryptRaw do one block (ECB); Encrypt/Decrypt do one CBC block,
	//	chained through Iv.
	internal class DesEngine
	{
		internal byte[] Iv = new byte[8];
		private byte[] block = new byte[8];
		private Org.BouncyCastle.Crypto.Engines.DesEngine encryptor = new Org.BouncyCastle.Crypto.Engines.DesEngine();
		private Org.BouncyCastle.Crypto.Engines.DesEngine decryptor = new Org.BouncyCastle.Crypto.Engines.DesEngine();

		internal DesEngine(byte[] key)
		{
			SetKey(key);
		}

		//	The first 8 bytes are the key
		internal void SetKey(byte[] key)
		{
			Org.BouncyCastle.Crypto.Parameters.KeyParameter parameter = new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key, 0, 8);
			encryptor.Init(true, parameter);
			decryptor.Init(false, parameter);
		}

		internal void EncryptRaw(byte[] input, int inputOffset, byte[] output, int outputOffset)
		{
			encryptor.ProcessBlock(input, inputOffset, output, outputOffset);
		}

		internal void DecryptRaw(byte[] input, int inputOffset, byte[] output, int outputOffset)
		{
			decryptor.ProcessBlock(input, inputOffset, output, outputOffset);
		}

		internal void Encrypt(byte[] input, int inputOffset, byte[] output, int outputOffset)
		{
			for(int i = 0; i < 8; i++)
				block[i] = (byte)(input[inputOffset + i] ^ Iv[i]);
			encryptor.ProcessBlock(block, 0, output, outputOffset);
			Array.Copy(output, outputOffset, Iv, 0, 8);
		}

		internal void Decrypt(byte[] input, int inputOffset, byte[] output, int outputOffset)
		{
			Array.Copy(input, inputOffset, block, 0, 8);
			decryptor.ProcessBlock(input, inputOffset, output, outputOffset);
			for(int i = 0; i < 8; i++)
				output[outputOffset + i] ^= Iv[i];
			Array.Copy(block, Iv, 8);
		}
	}

	//	SSH1 "des": single DES in CBC mode, zero IV
	internal class DesCipher : Core.BlockCipherBase
	{
		private DesEngine des;

		public DesCipher(byte[] key) : base(key)
		{
			this.SetKey(key);
			this.Label = "des";
		}

		public override void SetKey(byte[] key)
		{
			this.des = new DesEngine(key);
		}

		public override void EncryptBlock(byte[] input, byte[] output)
		{
			for(int offset = 0; offset < input.Length; offset += 8)
				this.des.Encrypt(input, offset, output, offset);
		}

		public override void DecryptBlock(byte[] input, byte[] output)
		{
			for(int offset = 0; offset < input.Length; offset += 8)
				this.des.Decrypt(input, offset, output, offset);
		}
	}
}
