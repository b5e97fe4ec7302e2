/*
 * Holds five big numbers from a buffer, four in the header after the type string and one in the
 * body, and uses them to check and produce signatures made of two 20-byte values r and s.
 * VerifyServerKey recomputes a value from the data's digest, s and r, and accepts only when it
 * equals r. Derive draws 64 random bytes and hashes them with SHA-512 to seed the per-signature
 * secret, then computes r and s. ReadHeader must succeed before either of them runs.
 */
using System;
using System.Security.Cryptography;
using App.Data;
using App.Strings;

namespace Ciphers;

internal class EcdhMessage : ProtocolMessage
{
	private struct EcdhParameters
	{
		internal ModularNumber Prime;

		internal ModularNumber Generator;

		internal ModularNumber Exponent;

		internal ModularNumber Base;

		internal ModularNumber Element;
	}

	private EcdhParameters parameters;

	internal EcdhMessage()
	{
		MessageType = StringTable.CachedText170();
	}

	internal override bool ReadRecord(ref MessageBuffer buffer)
	{
		return ReadHeader(ref buffer);
	}

	internal override bool ReadHeader(ref MessageBuffer buffer)
	{
		if (buffer.E() != StringTable.CachedText170())
		{
			return false;
		}
		parameters.Prime = buffer.e();
		parameters.Generator = buffer.e();
		parameters.Exponent = buffer.e();
		parameters.Base = buffer.e();
		// Fails if any of the four header numbers is missing. Element is read separately by
		// ReadBody.
		if (parameters.Prime == null || parameters.Generator == null || parameters.Exponent == null || parameters.Base == null)
		{
			return false;
		}
		return true;
	}

	internal override bool ReadBody(ref MessageBuffer buffer)
	{
		parameters.Element = buffer.e();
		if (parameters.Element == null)
		{
			return false;
		}
		return true;
	}

	internal override MessageBuffer WriteRecord()
	{
		return WriteHeader();
	}

	internal override MessageBuffer WriteHeader()
	{
		MessageBuffer m = new MessageBuffer();
		m.a(StringTable.CachedText170());
		m.A(parameters.Prime);
		m.A(parameters.Generator);
		m.A(parameters.Exponent);
		m.A(parameters.Base);
		return m;
	}

	internal override MessageBuffer WriteBody()
	{
		MessageBuffer m = new MessageBuffer();
		m.A(parameters.Element);
		return m;
	}

	internal override bool VerifyServerKey(ref byte[] data, ref byte[] signature)
	{
		// parameters is a struct, so current is a copy of its fields taken at entry.
		EcdhParameters current = parameters;
		if (current.Prime == null)
		{
			return false;
		}
		MessageBuffer m = new MessageBuffer();
		m.A(ref signature);
		// A signature of exactly 40 bytes is read as bare r then s. Any other length must start
		// with a 7-character type string equal to the message type.
		if (m.A() != 40)
		{
			int length = 0;
			string text = m.A(ref length);
			if (text == null || text == StringTable.CachedText32() || length != 7 || text != StringTable.CachedText170())
			{
				return false;
			}
			m.A(4);
		}
		// r is read as 20 bytes from the current position xv, and s as the next 20. A null from
		// either parse rejects the signature.
		ModularNumber signatureR = ModularNumber.A(ref m.xu, m.xv, 20);
		if (signatureR == null)
		{
			return false;
		}
		m.A(20);
		ModularNumber signatureS = ModularNumber.A(ref m.xu, m.xv, 20);
		if (signatureS == null)
		{
			return false;
		}
		m.A(20);
		ModularNumber inverse = signatureS.b();
		inverse.a(current.Generator);
		byte[] array = SftpSession.rs(ref data);
		ModularNumber hashFactor = ModularNumber.A(ref array).b();
		hashFactor.A(hashFactor, inverse, current.Generator);
		ModularNumber rFactor = signatureR.b();
		rFactor.A(rFactor, inverse, current.Generator);
		ModularNumber basePart = current.Exponent.b();
		basePart.A(hashFactor, current.Prime);
		ModularNumber keyPart = current.Base.b();
		keyPart.A(rFactor, current.Prime);
		ModularNumber product = basePart.b();
		product.A(product, keyPart, current.Prime);
		ModularNumber result = product.b();
		result.A(product, ModularNumber.a(), current.Generator);
		// Accepts only when the recomputed value equals r exactly.
		if (result.CompareTo(signatureR) == 0)
		{
			return true;
		}
		return false;
	}

	internal static byte[] Sha512Hash(ref byte[] data, int offset, int count)
	{
		// Creates a new SHA512Managed on each call.
		SHA512Managed sHA512Managed = new SHA512Managed();
		return sHA512Managed.ComputeHash(data, offset, count);
	}

	internal override byte[] Derive(ref byte[] data, int offset, int count, int flags)
	{
		byte[] array = SftpSession.a(ref data, offset, count);
		RNGCryptoServiceProvider rNGCryptoServiceProvider = new RNGCryptoServiceProvider();
		byte[] array2 = new byte[64];
		rNGCryptoServiceProvider.GetBytes(array2);
		array2 = Sha512Hash(ref array2, 0, array2.Length);
		ModularNumber secret = ModularNumber.c(ModularNumber.A(ref array2, 0, 64), parameters.Generator);
		ModularNumber power = parameters.Exponent.b();
		power.A(secret, parameters.Prime);
		ModularNumber signatureR = ModularNumber.c(power, parameters.Generator);
		ModularNumber hash = ModularNumber.A(ref array, 20);
		ModularNumber inverse = secret.b();
		inverse.a(parameters.Generator);
		ModularNumber sum = ModularNumber.B(parameters.Element.acm, signatureR.acm, hash.acm);
		ModularNumber signatureS = ModularNumber.a(inverse.acm, sum.acm, parameters.Generator.acm);
		// Long form layout: a header in bytes 0–14, r at 15–34 and s at 35–54, each written with
		// the value from a(19) first. The header is 7 at offset 0, the 7 type characters at 4–10
		// and 40 at 11, which makes 4 + 7 + 4 = 15 bytes before r. This is the form
		// VerifyServerKey accepts when the length is not 40.
		byte[] array3 = new byte[55];
		for (int num = 0; num < 20; num++)
		{
			array3[15 + num] = (byte)signatureR.a(19 - num);
			array3[35 + num] = (byte)signatureS.a(19 - num);
		}
		// Flag value 2 (FlagSecond) selects the bare 40-byte form, r then s.
		if ((flags & 2) > 0)
		{
			array3 = new byte[40];
			for (int num2 = 0; num2 < 20; num2++)
			{
				array3[num2] = (byte)signatureR.a(19 - num2);
				array3[20 + num2] = (byte)signatureS.a(19 - num2);
			}
		}
		else
		{
			BufferWriter.A(7L, ref array3, 0);
			System.Text.Encoding.ASCII.GetBytes(StringTable.CachedText170(), 0, 7, array3, 4);
			BufferWriter.A(40L, ref array3, 11);
		}
		return array3;
	}
}
