/*
 * Exposes TripleDesEngine as the 3des-cbc CipherEngine, ignoring the sequence number because the
 * chaining vector kept in the engine carries across packets. SetKey must run before SetIv, which
 * throws otherwise.
 */
using System.Security.Cryptography;
using Ssh.Core;

namespace Ssh.Algorithms
{
	internal class TripleDesCbcCipher : CipherEngine
	{
		private TripleDesEngine engine = new TripleDesEngine();
		internal TripleDesCbcCipher()
		{
			Name = "3des-cbc";
			IvLength = 24;
			BlockLength = 8;
		}
		internal override void SetIv(ref byte[] iv)
		{
			this.engine.SetIv(ref iv);
		}
		internal override void SetKey(ref byte[] key)
		{
			this.engine.Initialize(ref key);
		}
		internal override void EncryptPacket(uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			// input.Length is expected to be a multiple of 8, and FeedbackBlock XORs the chaining
			// vector into input in place.
			this.engine.FeedbackBlocks(ref input, 0, input.Length, ref output);
		}
		internal override void DecryptPacket(uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			this.engine.DecryptBlocksCbc(ref input, 0, input.Length, ref output);
		}
	}
}
