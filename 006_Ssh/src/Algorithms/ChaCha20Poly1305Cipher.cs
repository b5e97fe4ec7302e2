/*
 * Protects SSH packets with the chacha20-poly1305 scheme using two ChaCha20Core instances, one
 * keyed for the 4-byte length field and one for the rest of the packet. For each packet, both
 * ciphers are re-seeded with a nonce built from the sequence number. The payload cipher first
 * yields a one-time Poly1305 key and then encrypts from counter 1. Decryption checks the tag
 * before anything is decrypted into output, and GetPacketLength lets the framing code read the
 * length field before the whole packet has arrived.
 */
using System;
using System.Security.Cryptography;
using Ssh.Core;

namespace Ssh.Algorithms
{
	internal class ChaCha20Poly1305Cipher : CipherEngine
	{
		private ChaCha20Core payloadCipher;
		private ChaCha20Core lengthCipher;
		public ChaCha20Poly1305Cipher()
		{
			IvLength = 64;
			BlockLength = 8;
			TagLength = 16;
			Name = "chacha20-poly1305@openssh.com";
			payloadCipher = new ChaCha20Core();
			lengthCipher = new ChaCha20Core();
		}
		internal void ProcessPacket(bool encrypt, uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			int lengthSize = 4;
			byte[] counter = new byte[] { 
									 1, 
									 0, 
									 0, 
									 0, 
									 0, 
									 0, 
									 0, 
									 0 };
			byte[] polyKey = new byte[32];
			byte[] nonce = SshWriter.a((long) sequenceNumber);
			this.payloadCipher.A(ref nonce, null);
			// Runs a zeroed 32-byte buffer through the payload cipher in place, so polyKey ends up
			// holding that keystream block and serves as the one-time Poly1305 key.
			this.payloadCipher.A(ref polyKey, 0, ref polyKey, polyKey.Length);
			if (!encrypt)
			{
				byte[] tag = new byte[16];
				Poly1305 poly = new Poly1305();
				// The tag covers every byte before the trailing 16-byte tag, that is, the
				// encrypted length and payload as received.
				poly.ComputeTag(ref polyKey, ref input, input.Length - this.TagLength, ref tag, 0);
				int tagOffset = input.Length - this.TagLength;
				// This is a fixed-time comparison, and on a mismatch nothing has yet been written
				// to output.
				if (!CryptographicOperations.FixedTimeEquals(tag, new ReadOnlySpan<byte>(input, tagOffset, 16)))
					throw new CryptographicException("Message authentication code mismatch");
			}
			this.lengthCipher.A(ref nonce, null);
			this.lengthCipher.A(ref input, 0, ref output, lengthSize);
			// Counter value 1 keeps the payload keystream apart from the block already used for
			// polyKey.
			this.payloadCipher.A(ref nonce, counter);
			this.payloadCipher.A(ref input, lengthSize, ref output, input.Length - lengthSize);
			if (encrypt)
			{
				Poly1305 tagPoly = new Poly1305();
				// Tags output[0..input.Length) and appends the tag at output[input.Length], so
				// output must hold at least input.Length + 16 bytes.
				tagPoly.ComputeTag(ref polyKey, ref output, input.Length, ref output, input.Length);
			}
		}
		internal override void EncryptPacket(uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			this.ProcessPacket(true, sequenceNumber, ref input, ref output);
		}
		internal override void DecryptPacket(uint sequenceNumber, ref byte[] input, ref byte[] output)
		{
			this.ProcessPacket(false, sequenceNumber, ref input, ref output);
		}
		/// <summary>
		/// The first 32 bytes key the payload cipher and the next 32 key the length cipher, so key
		/// must supply at least 64 bytes.
		/// </summary>
		internal override void SetKey(ref byte[] key)
		{
			byte[] payloadKey = new byte[32];
			byte[] lengthKey = new byte[32];
			for (int index = 0; index < 32; index++)
			{
				payloadKey[index] = key[index];
				lengthKey[index] = key[index + 32];
			}
			this.payloadCipher.A(ref payloadKey);
			this.lengthCipher.A(ref lengthKey);
		}
		internal override void SetIv(ref byte[] iv)
		{
		}
		/// <summary>
		/// Returns 0 when fewer than 4 bytes are available. Otherwise it re-seeds the length cipher
		/// as ProcessPacket does and decodes only the first 4 bytes into a separate buffer, leaving
		/// input unchanged.
		/// </summary>
		internal override int GetPacketLength(uint sequenceNumber, ref byte[] input)
		{
			if (input.Length < 4)
				return 0;
			byte[] lengthBytes = new byte[4];
			byte[] nonce = SshWriter.a((long) sequenceNumber);
			this.lengthCipher.A(ref nonce, null);
			this.lengthCipher.A(ref input, 0, ref lengthBytes, 4);
			return(int) SshWriter.a(ref lengthBytes);
		}
	}
}
