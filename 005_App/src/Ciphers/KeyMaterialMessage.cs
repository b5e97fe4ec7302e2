/*
 * Holds a 32-byte public key and a 64-byte private key. The header is the type string, the length
 * 32 and the public key; the body repeats the header and then adds 64 and the private key. Because
 * of that, ReadBody checks the type string and public key itself. VerifyServerKey expects the type
 * string and a 64-byte blob, which it passes with data and the public key to SignatureVerifier.A.
 * Derive returns null, so this type produces no signatures.
 */
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class KeyMaterialMessage : ProtocolMessage
{
	private const int PublicKeyLength = 32;

	private const int SignatureLength = 64;

	private const int PrivateKeyLength = 64;

	private byte[] publicKey = new byte[32];

	private byte[] privateKey = new byte[64];

	internal KeyMaterialMessage()
	{
		MessageType = StringTable.CachedText233();
	}

	internal override bool ReadHeader(ref MessageBuffer buffer)
	{
		if (buffer.E() != MessageType)
		{
			return false;
		}
		// Any other length fails and leaves publicKey unchanged.
		if (buffer.D() == 32)
		{
			publicKey = buffer.B(32);
			return true;
		}
		return false;
	}

	internal override bool ReadRecord(ref MessageBuffer buffer)
	{
		return ReadHeader(ref buffer);
	}

	internal override bool ReadBody(ref MessageBuffer buffer)
	{
		if (buffer.E() != MessageType)
		{
			return false;
		}
		if (buffer.D() == 32)
		{
			publicKey = buffer.B(32);
			// If the private key length is wrong, false is returned even though publicKey has
			// already been replaced.
			if (buffer.D() == 64)
			{
				privateKey = buffer.B(64);
				return true;
			}
		}
		return false;
	}

	internal override MessageBuffer WriteHeader()
	{
		MessageBuffer m = new MessageBuffer();
		m.a(MessageType);
		m.A(32L);
		m.A(ref publicKey);
		return m;
	}

	internal override MessageBuffer WriteRecord()
	{
		return WriteHeader();
	}

	internal override MessageBuffer WriteBody()
	{
		MessageBuffer m = WriteHeader();
		m.A(64L);
		m.A(ref privateKey);
		return m;
	}

	internal override bool VerifyServerKey(ref byte[] data, ref byte[] signature)
	{
		MessageBuffer m = new MessageBuffer();
		m.A(ref signature, 0, signature.Length);
		return m.E() == MessageType && m.D() == 64L && SignatureVerifier.A(m.B(64), 0, data, 0, data.Length, publicKey, 0);
	}

	internal override byte[] Derive(ref byte[] data, int offset, int count, int flags)
	{
		return null;
	}
}
