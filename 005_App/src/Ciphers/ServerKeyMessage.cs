using App.Data;
using App.Strings;

namespace Ciphers
{
	// Base class for PKCS#1 v1.5 signing
	internal class ServerKeyMessage : ProtocolMessage
	{
		/// <summary>
		/// Key values are read and written in a fixed order for each format; reading and writing
		/// must stay in step.
		/// </summary>
		struct KeyParts
		{
			internal ModularNumber Modulus;
			internal ModularNumber PublicExponent;
			internal ModularNumber Prime1;
			internal ModularNumber Exponent1;
			internal ModularNumber Prime2;
			internal ModularNumber Exponent2;
			internal ModularNumber Coefficient;
			internal ModularNumber PrivateExponent;
		};
		
		KeyParts key;
		
		// Initialize variables for PKCS#1 v1.5 padded block format
		protected int PrefixLength;
		protected int HashLength;
		protected byte[] DigestPrefix;
		protected System.Security.Cryptography.HashAlgorithm Hasher;
		internal ServerKeyMessage() : base()
		{
			MessageType = StringTable.CachedText92();
			
			// Initialize OID and padding for SHA1, as a default
			byte[] prefix = { 0x00, 0x30, 0x21, 0x30, 0x09, 0x06, 0x05, 0x2b,
					0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00, 0x04, 0x14 };
			DigestPrefix = prefix;
			PrefixLength = DigestPrefix.Length;
			HashLength = 20;
			Hasher = new System.Security.Cryptography.SHA1CryptoServiceProvider();
		}
		/// <summary>
		/// The header order is exponent then modulus, while ReadRecord reads modulus then exponent,
		/// so the two formats are not interchangeable.
		/// </summary>
		internal override bool ReadHeader(ref MessageBuffer buffer)
		{
			if (buffer.ReadString() != StringTable.CachedText92())
				return false;
			key.PublicExponent = buffer.ReadBigInteger();       // public exponent
			key.Modulus = buffer.ReadBigInteger();       // modulus
			if (key.Modulus == null || key.PublicExponent == null)
				return false;
			return true;
		}
		internal override bool ReadRecord(ref MessageBuffer buffer)
		{
			if (buffer.ReadString() != StringTable.CachedText92())
				return false;
			key.Modulus = buffer.ReadBigInteger();       // modulus
			key.PublicExponent = buffer.ReadBigInteger();       // public exponent
			if (key.Modulus == null || key.PublicExponent == null)
				return false;
			return true;
		}
		/// <summary>
		/// Six values in this exact order, matching WriteBody.
		/// </summary>
		internal override bool ReadBody(ref MessageBuffer buffer)   // read private key parameters
		{
			key.Prime1 = buffer.ReadBigInteger();
			key.Exponent1 = buffer.ReadBigInteger();
			key.Prime2 = buffer.ReadBigInteger();
			key.Exponent2 = buffer.ReadBigInteger();
			key.Coefficient = buffer.ReadBigInteger();
			key.PrivateExponent = buffer.ReadBigInteger();
			if (key.Prime1 == null || key.Exponent1 == null || key.Prime2 == null || key.Exponent2 == null || key.Coefficient == null || key.PrivateExponent == null)
				return false;
			return true;
		}

		internal override MessageBuffer WriteHeader()
		{
			MessageBuffer buffer = new MessageBuffer();
			buffer.WriteString(StringTable.CachedText92());
			buffer.WriteBigInteger(key.PublicExponent);        // public exponent
			buffer.WriteBigInteger(key.Modulus);        // modulus
			return buffer;
		}
		internal override MessageBuffer WriteRecord()
		{
			MessageBuffer buffer = new MessageBuffer();
			buffer.WriteString(StringTable.CachedText92());
			buffer.WriteBigInteger(key.Modulus);        // modulus
			buffer.WriteBigInteger(key.PublicExponent);        // public exponent
			return buffer;
		}
		internal override MessageBuffer WriteBody()
		{
			MessageBuffer buffer = new MessageBuffer();
			buffer.WriteBigInteger(key.Prime1);
			buffer.WriteBigInteger(key.Exponent1);
			buffer.WriteBigInteger(key.Prime2);
			buffer.WriteBigInteger(key.Exponent2);
			buffer.WriteBigInteger(key.Coefficient);
			buffer.WriteBigInteger(key.PrivateExponent);
			return buffer;
		}
		/// <summary>
		/// Every check runs and only clears valid, so the result is known only after all of them.
		/// Positions passed to signature.a count from the low end: the hash, then the prefix, then
		/// 0xFF up to blockLength-3, then 01 and 00.
		/// </summary>
		internal override bool VerifyServerKey(ref byte[] data, ref byte[] signatureBlob)
		{
			MessageBuffer buffer = new MessageBuffer();
			buffer.Append(ref signatureBlob);

			if (buffer.ReadString() != MessageType)
				return false;

			ModularNumber signature = buffer.ReadBigInteger();
			if (signature == null)
				return false;
			signature.A(key.Modulus, key.PublicExponent);        // compute P = S ^ encrypt(key)
			
			bool valid = true;
			int blockLength = (key.PublicExponent.c() + 7) / 8; // computed length of PKCS#1 v1.5 block
			if (signature.a(blockLength - 1) != 0x00)
				valid = false;
			if (signature.a(blockLength - 2) != 0x01)
				valid = false;

			int i;
			// E.g. with a 20-byte prefix and a 32-byte hash, the 0xFF fill spans position 52 up to
			// blockLength-3.
			for (i = blockLength - 3; i >= HashLength + PrefixLength; i--)
				if (signature.a(i) != 0xff)
					valid = false;
			
			// Compared in reverse, so DigestPrefix[0] meets the highest prefix position.
			for (i = HashLength + PrefixLength - 1; i >= HashLength; i--)
				if (signature.a(i) != DigestPrefix[HashLength + PrefixLength - 1 - i])
					valid = false;
			
			Hasher.Initialize();
			byte[] hash = Hasher.ComputeHash(data, 0, data.Length);
			// hash[0] is compared with the highest hash position and hash[HashLength-1] with
			// position 0.
			for (i = HashLength - 1; i >= 0; i--)
				if (signature.a(HashLength - 1 - i) != hash[i])
					valid = false;
			
			return valid;
		}

		/// <summary>
		/// Builds the block 01, FF fill, prefix, hash. The output is a four-byte type-name length,
		/// the ASCII name, a four-byte signature length and the signature bytes, most significant
		/// first.
		/// </summary>
		internal override byte[] Derive(ref byte[] data, int offset, int length, int flags)
		{
			KeyParts parts = key;

			Hasher.Initialize();
			byte[] hash = Hasher.ComputeHash(data, offset, length);

			// Compute PKCS#1 v1.5 block
			
			// The block consists of: 0x00 01 FFFF ... FFFF 00 PreComputedPadding Hash

			int blockLength = (parts.PublicExponent.c() - 1) / 8;
			byte[] block = new byte[blockLength];

			block[0] = 0x01;
			int hashSize = Hasher.HashSize / 8;
			int i;
			// E.g. a 255-byte block with a 20-byte prefix and a 32-byte hash puts FF at 1..202,
			// the prefix at 203..222 and the hash at 223..254.
			for (i = 1; i < blockLength - hashSize - PrefixLength; i++)
				block[i] = 0xff;
			i = blockLength - hashSize - PrefixLength;
			int j = 0;
			for (; i < blockLength - hashSize; i++, j++)
				block[i] = DigestPrefix[j];
			i = blockLength - hashSize;
			j = 0;
			for (; i < blockLength; i++, j++)
				block[i] = hash[j];

			ModularNumber signature = ModularNumber.A(ref block).b();
			signature.A(parts.Prime1, parts.PublicExponent);          // compute S = P ^ encrypt(key)

			blockLength = (signature.c() + 7) / 8;
			// MessageType.Length counts characters; ASCII encoding yields one byte per character,
			// so the reserved size matches.
			block = new byte[4 + MessageType.Length + 4 + blockLength];
			
			BufferWriter.A((long)MessageType.Length, ref block, 0);
			System.Text.Encoding.ASCII.GetBytes(MessageType, 0, MessageType.Length, block, 4);
			BufferWriter.A((long)blockLength, ref block, 4 + MessageType.Length);

			i = 0;
			for (; i < blockLength; i++)
				block[4 + MessageType.Length + 4 + i] = (byte)signature.a(blockLength - 1 - i);
			
			return block;
		}
	}
}
