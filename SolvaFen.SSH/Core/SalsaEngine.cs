namespace Core
{
	//	ChaCha20 with a 64-bit nonce and a 64-bit block counter (the variant OpenSSH's
	//	chacha20-poly1305 uses), over BouncyCastle's ChaChaEngine
	class SalsaEngine
	{
		private Org.BouncyCastle.Crypto.Engines.ChaChaEngine engine = new Org.BouncyCastle.Crypto.Engines.ChaChaEngine();
		private byte[] key;

		internal void SetKey(ref byte[] key)
		{
			this.key = key;
		}

		//	counter: 8 bytes little-endian block counter to start at, or null for 0
		internal void SetNonce(ref byte[] nonce, byte[] counter)
		{
			engine.Init(true, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), nonce));
			ulong blocks = counter == null ? 0 : System.BitConverter.ToUInt64(counter, 0);
			byte[] skip = new byte[64];
			for(ulong i = 0; i < blocks; i++)
				engine.ProcessBytes(skip, 0, 64, skip, 0);
		}

		//	Same offset in input and output
		internal void ProcessBytes(ref byte[] input, int offset, ref byte[] output, int length)
		{
			engine.ProcessBytes(input, offset, length, output, offset);
		}
	}
}
