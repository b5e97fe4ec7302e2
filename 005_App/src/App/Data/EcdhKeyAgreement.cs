/*
 * Elliptic-curve Diffie-Hellman through CNG, where each derived key is a hash over the shared
 * secret with chosen bytes placed before and after it. DeriveKeyWithContext must run first: it
 * parses the peer key through FormatPublicKey and stores it in PeerPublicKey, which
 * ExpandKeyMaterial then reuses. Subclasses set Agreement and Hasher.
 */
using System;
using System.Security.Cryptography;

namespace App.Data;

internal class EcdhKeyAgreement
{
	protected ECDiffieHellmanCng Agreement;

	protected HashAlgorithm Hasher;

	protected ECDiffieHellmanPublicKey PeerPublicKey;

	internal EcdhKeyAgreement()
	{
	}

	internal byte[] GetPublicKeyBytes()
	{
		byte[] array = Agreement.PublicKey.ToByteArray();
		if (array != null)
		{
			// Drops the first 8 bytes of the exported blob and returns the rest, so a 72-byte blob
			// gives 64 bytes.
			byte[] array2 = new byte[array.Length - 8];
			Array.Copy(array, 8, array2, 0, array2.Length);
			return array2;
		}
		return null;
	}

	internal virtual byte[] FormatPublicKey(ref byte[] publicKey)
	{
		return null;
	}

	internal virtual byte[] DeriveKeyWithContext(ref MessageBuffer context, ref byte[] peerKey, bool padSecret)
	{
		byte[] blob = FormatPublicKey(ref peerKey);
		byte[] array = GetPublicKeyBytes();
		MessageBuffer m = new MessageBuffer();
		byte[] array2 = context.C();
		m.A(ref array2);
		m.A((long)(array.Length + 1));
		m.a(4);
		m.A(ref array);
		m.A((long)(peerKey.Length + 1));
		m.a(4);
		m.A(ref peerKey);
		// With padSecret the size written is one more than the hash length in bytes, followed by
		// a(0). For SHA-256 that is 33 instead of 32.
		if (padSecret)
		{
			m.A((long)(Hasher.HashSize / 8 + 1));
			m.a(0);
		}
		else
		{
			m.A((long)(Hasher.HashSize / 8));
		}
		// Only the first m.A() bytes of the backing array xu are copied out as the prepend.
		byte[] array3 = new byte[m.A()];
		Array.Copy(m.xu, array3, m.A());
		PeerPublicKey = ECDiffieHellmanCngPublicKey.FromByteArray(blob, CngKeyBlobFormat.EccPublicBlob);
		Agreement.SecretPrepend = array3;
		// SecretAppend is not set here and keeps whatever value an earlier call left.
		return Agreement.DeriveKeyMaterial(PeerPublicKey);
	}

	internal byte[] ExpandKeyMaterial(ref byte[] exchangeHash, ref byte[] sessionId, int letter, int length, bool padSecret)
	{
		MessageBuffer m = new MessageBuffer();
		MessageBuffer m2 = new MessageBuffer();
		// Each round yields one hash of num bytes. With SHA-256 (num 32) and length 48, the first
		// call gives 32 bytes, the loop runs once at i = 32, and 64 bytes are returned. The result
		// is not trimmed to length.
		int num = Hasher.HashSize / 8;
		if (padSecret)
		{
			m.A((long)(num + 1));
			m.a(0);
		}
		else
		{
			m.A((long)num);
		}
		m2.A(ref exchangeHash);
		m2.A((byte)letter);
		m2.A(ref sessionId);
		byte[] array = new byte[m.A()];
		Array.Copy(m.xu, array, m.A());
		byte[] array2 = new byte[m2.A()];
		Array.Copy(m2.xu, array2, m2.A());
		Agreement.SecretPrepend = array;
		Agreement.SecretAppend = array2;
		byte[] array3 = Agreement.DeriveKeyMaterial(PeerPublicKey);
		for (int i = num; i < length; i += num)
		{
			m.B();
			m2.B();
			if (padSecret)
			{
				m.A((long)(num + 1));
				m.a(0);
			}
			else
			{
				m.A((long)num);
			}
			// Each later round hashes the shared secret followed by exchangeHash and all key
			// material produced so far, instead of the letter and sessionId.
			m2.A(ref exchangeHash);
			m2.A(ref array3);
			array = new byte[m.A()];
			Array.Copy(m.xu, array, m.A());
			array2 = new byte[m2.A()];
			Array.Copy(m2.xu, array2, m2.A());
			Agreement.SecretPrepend = array;
			Agreement.SecretAppend = array2;
			byte[] array4 = Agreement.DeriveKeyMaterial(PeerPublicKey);
			byte[] array5 = new byte[array3.Length + array4.Length];
			Array.Copy(array3, 0, array5, 0, array3.Length);
			Array.Copy(array4, 0, array5, array3.Length, array4.Length);
			array3 = array5;
		}
		return array3;
	}
}
