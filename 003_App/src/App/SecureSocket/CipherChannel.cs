/*
 * Frames and unframes length-prefixed, padded packets using ChannelBase's buffers and sequence
 * counters, and picks the algorithms for them. TryReadPacket moves one packet from a LineReader
 * into InputBuffer: it reads and range-checks the length, waits for the whole body, decrypts,
 * checks the MAC, advances SequenceNumber and can pass the body through the base class's Deflate.
 * BuildPacket does the reverse on OutputBuffer, which WriteHeader must have started: it pads,
 * fills the length fields, encrypts, appends a MAC and advances OutSequenceNumber.
 * NegotiateAlgorithms reads a series of name lists and sets the derivation, codec, cipher and
 * filter fields. Until Active is set, both directions use 8-byte blocks and neither encrypt nor
 * MAC.
 */
using System;
using System.Security.Cryptography;
using App.Text;
using Checksums;
using SolvaFen.Client;
using SolvaFen.Exceptions.FtpDLX;

namespace App.SecureSocket
{
	internal class CipherChannel : ChannelBase
	{
		/// <summary>
		/// When set, Active and its a is above zero, its A method gives the MAC that TryReadPacket
		/// checks; its aqz flag selects encrypt-then-MAC, where the MAC covers the clear length and
		/// the ciphertext instead of the plaintext.
		/// </summary>
		internal Authenticator InboundAuthenticator;
		internal Authenticator OutboundAuthenticator;
		/// <summary>
		/// Its aqe is used as the block size, and a non-zero B selects the mode where one cipher
		/// call covers length, body and B trailing bytes together, with no separate MAC read.
		/// </summary>
		internal CipherTransform InboundBlockCipher;
		internal CipherTransform OutboundBlockCipher;
		/// <summary>
		/// NegotiateAlgorithms fills these four fields and InboundCodec; TryReadPacket and
		/// BuildPacket work from the authenticator and block-cipher fields instead.
		/// </summary>
		internal Authenticator InboundFilter;
		internal Authenticator OutboundFilter;
		internal CipherTransform OutboundStreamCipher;
		internal CipherTransform InboundStreamCipher;
		internal CodecBase InboundCodec;
		internal int HeaderLength;
		internal int TrailerLength;
		/// <summary>
		/// Length read from the current packet's header and kept between calls; zero means the next
		/// TryReadPacket call must read a new header.
		/// </summary>
		private long PendingLength;

		internal CipherChannel()
		{
			Version = 2;
		}

		/// <summary>
		/// Version is assigned only after the base constructor has already run TryReadPacket on
		/// data.
		/// </summary>
		internal CipherChannel(byte[] data)
			: base(data, data.Length)
		{
			Version = 2;
		}

		internal CipherChannel(byte[] data, int length)
			: base(data, length)
		{
			Version = 2;
		}

		/// <summary>
		/// Returns false when the source holds too little data, keeping PendingLength so a later
		/// call resumes; returns true once one packet body is in InputBuffer; throws on a bad
		/// packet length, MAC or message length.
		/// </summary>
		internal override bool TryReadPacket(LineReader source)
		{
			long messageLength;
			long payloadLength;
			byte[] expectedMac = null;
			// Before Active is set, packets are read in 8-byte units and nothing is decrypted or
			// MAC-checked.
			int blockSize = InboundBlockCipher != null && Active ? InboundBlockCipher.aqe : 8;
			// A separate MAC is read only when the block cipher's B is zero; with a non-zero B the
			// cipher call itself covers the trailing tagLength bytes.
			int macLength = InboundBlockCipher != null && InboundBlockCipher.B == 0 && InboundAuthenticator != null && Active ? InboundAuthenticator.a : 0;
			bool encryptThenMac = InboundAuthenticator != null && InboundAuthenticator.a > 0 && Active && InboundAuthenticator.aqz;
			// lengthFieldSize is 4 when the 4-byte length is kept apart from the decrypted body
			// (encrypt-then-MAC or a non-zero tag), and 0 when the length sits inside the first
			// decrypted block.
			int lengthFieldSize = encryptThenMac || InboundBlockCipher != null && InboundBlockCipher.B != 0 ? 4 : 0;
			int tagLength = InboundBlockCipher != null ? InboundBlockCipher.B : 0;
			// A non-zero PendingLength means an earlier call read this packet's header and
			// returned false for lack of body bytes, so the header is not read again.
			if (PendingLength == 0)
			{
				if (source.A() < blockSize)
				{
					return false;
				}
				InputBuffer.B();
				if (Active)
				{
					// With a tag the cipher's A turns the length bytes into a value using the
					// sequence number; with encrypt-then-MAC the length is read in clear;
					// otherwise the first block is decrypted, kept in InputBuffer as the start of
					// the packet, and ByteOrder.a gives the length from it.
					if (tagLength > 0)
					{
						byte[] lengthBytes = source.b();
						PendingLength = InboundBlockCipher.A((uint)SequenceNumber, ref lengthBytes);
					}
					else if (encryptThenMac)
					{
						PendingLength = source.d();
					}
					else
					{
						byte[] encrypted = source.B(blockSize);
						byte[] decrypted = new byte[blockSize];
						InboundBlockCipher.a(ref encrypted, ref decrypted);
						InputBuffer.A(ref decrypted);
						PendingLength = ByteOrder.a(ref decrypted);
						encrypted = null;
					}
				}
				else
				{
					byte[] firstBlock = source.B(blockSize);
					InputBuffer.A(ref firstBlock);
					firstBlock = null;
					PendingLength = InputBuffer.D();
				}
				// Lengths outside 5 to 262144 throw here, before any body bytes are waited for.
				if (PendingLength < 5 || PendingLength > 262144)
				{
					throw new Exception(StringTable.xC());
				}
			}
			if (lengthFieldSize != 0)
			{
				payloadLength = PendingLength;
			}
			else
			{
				// When the length sat inside the first block, that block already supplied
				// blockSize bytes, four of them the length itself, so the rest is 4 +
				// PendingLength − blockSize; with blockSize 16 and PendingLength 28, 16 bytes
				// remain, 32 in all.
				payloadLength = (uint)(4 + PendingLength - blockSize);
			}
			// Returns false, keeping PendingLength, until source.A() reaches body, separate length
			// field, tag and MAC together.
			if (source.A() < payloadLength + lengthFieldSize + tagLength + macLength)
			{
				return false;
			}
			// In encrypt-then-MAC mode the expected MAC is computed over the still-encrypted
			// length field and body, so it must come before decryption below.
			if (encryptThenMac && tagLength == 0)
			{
				byte[] macInput = source.b((int)(lengthFieldSize + payloadLength));
				expectedMac = InboundAuthenticator.A((uint)SequenceNumber, ref macInput);
			}
			if (Active)
			{
				if (payloadLength + lengthFieldSize > 0)
				{
					// With a tag, length field, body and tag go to the cipher together, and only
					// the first payloadLength + lengthFieldSize decrypted bytes are kept, dropping
					// the last tagLength.
					if (tagLength != 0)
					{
						byte[] encrypted = source.b((int)payloadLength + lengthFieldSize + tagLength);
						byte[] decrypted = new byte[encrypted.Length];
						InboundBlockCipher.a(ref encrypted, ref decrypted);
						encrypted = null;
						InputBuffer.A(ref decrypted, 0, (int)(payloadLength + lengthFieldSize));
						decrypted = null;
					}
					else
					{
						// Here the length was read in clear instead of being decrypted, so
						// PendingLength is added to InputBuffer ahead of the decrypted body.
						if (lengthFieldSize != 0 && tagLength == 0)
						{
							InputBuffer.A(PendingLength);
						}
						byte[] encrypted = source.A(lengthFieldSize, (int)payloadLength);
						byte[] decrypted = new byte[encrypted.Length];
						InboundBlockCipher.a(ref encrypted, ref decrypted);
						encrypted = null;
						InputBuffer.A(ref decrypted);
						decrypted = null;
					}
					source.A((int)(payloadLength + lengthFieldSize + tagLength));
				}
			}
			else
			{
				// Inactive packets are copied as they arrive.
				byte[] plain = source.B((int)payloadLength);
				InputBuffer.A(ref plain);
				plain = null;
			}
			// A tag mode skips this check; otherwise, when active with a MAC, the expected value
			// is computed here over the plaintext in InputBuffer unless encrypt-then-MAC already
			// produced it from the ciphertext.
			if (tagLength == 0 && InboundAuthenticator != null && InboundAuthenticator.a > 0 && Active)
			{
				if (!encryptThenMac)
				{
					expectedMac = InboundAuthenticator.A((uint)SequenceNumber, ref InputBuffer.arb, InputBuffer.arc, InputBuffer.A());
				}
				// A null result from the authenticator ends the call with false instead of
				// throwing.
				if (expectedMac == null)
				{
					return false;
				}
				byte[] receivedMac = source.B(InboundAuthenticator.a);
				// Compares over receivedMac.Length bytes and throws at the first differing byte,
				// before SequenceNumber advances.
				for (int index = 0; index < receivedMac.Length; index++)
				{
					if (receivedMac[index] != expectedMac[index])
					{
						throw new Exception(StringTable.xc());
					}
				}
			}
			if (Active)
			{
				InputBuffer.A(4);
			}
			// SequenceNumber advances once per packet taken in, after the MAC check, so both MAC
			// computations above use this packet's number.
			SequenceNumber++;
			messageLength = InputBuffer.c();
			if (messageLength < 4)
			{
				throw new Exception(StringTable.xD());
			}
			InputBuffer.C((int)messageLength);
			// Decompression needs Active, HasMac and CompressIncoming together; the body goes
			// through Deflate, which drives Deflater, into CompressBuffer, and the result then
			// replaces InputBuffer's contents.
			if (Active && HasMac && CompressIncoming)
			{
				CompressBuffer.B();
				Deflate(ref InputBuffer, ref CompressBuffer);
				InputBuffer.B();
				byte[] expanded = CompressBuffer.b();
				InputBuffer.A(ref expanded);
			}
			// Clearing PendingLength makes the next call read a fresh header.
			PendingLength = 0L;
			return true;
		}

		/// <summary>
		/// Turns the message in OutputBuffer into wire bytes and resets OutputBuffer; the first
		/// five bytes must be the space WriteHeader reserved, as the length and padding length are
		/// written there in place.
		/// </summary>
		internal override byte[] BuildPacket()
		{
			byte messageType;
			byte[] mac = null;
			byte paddingLength;
			byte[] padding;
			int length;
			int blockSize = OutboundBlockCipher != null && Active ? OutboundBlockCipher.aqe : 8;
			bool encryptThenMac = OutboundAuthenticator != null && OutboundAuthenticator.a > 0 && Active && OutboundAuthenticator.aqz;
			int macLength = OutboundBlockCipher != null && OutboundBlockCipher.B == 0 && OutboundAuthenticator != null && Active ? OutboundAuthenticator.a : 0;
			int lengthFieldSize = encryptThenMac || OutboundBlockCipher != null && OutboundBlockCipher.B != 0 ? 4 : 0;
			int tagLength = OutboundBlockCipher != null ? OutboundBlockCipher.B : 0;
			// The message type is the byte at offset 5, where WriteHeader put it.
			messageType = OutputBuffer.A(5, 1)[0];
			// Compression needs both CompressOutgoing and CompressIncoming; everything after the
			// first five bytes, type included, goes through Inflate, which drives Inflater, and
			// the buffer is rebuilt as five zero bytes plus the result so the length fields can
			// still be written in place.
			if (Active && CompressOutgoing && CompressIncoming)
			{
				OutputBuffer.A(5);
				CompressBuffer.B();
				Inflate(ref OutputBuffer, ref CompressBuffer);
				OutputBuffer.B();
				byte[] header = new byte[5];
				byte[] compressed = CompressBuffer.b();
				OutputBuffer.A(ref header);
				OutputBuffer.A(ref compressed);
			}
			length = OutputBuffer.A();
			// When the length field stays outside the encryption, it is left out of the length
			// that must fill whole blocks.
			length -= lengthFieldSize;
			// Padding brings the length to a multiple of blockSize with at least 4 bytes:
			// blockSize 16 and length 30 give 2, raised to 18 for 48 in all; length 32 gives 16,
			// never 0, so padding runs from 4 to blockSize + 3.
			paddingLength = (byte)(blockSize - length % blockSize);
			if (paddingLength < 4)
			{
				paddingLength += (byte)blockSize;
			}
			padding = new byte[paddingLength];
			// Padding is random once Active or for message type 21, and stays zero otherwise.
			if (Active || messageType == 21)
			{
				using (RandomNumberGenerator random = RandomNumberGenerator.Create())
				{
					random.GetBytes(padding);
				}
			}
			OutputBuffer.A(ref padding);
			// length now includes the padding and is used below for the clear length in
			// encrypt-then-MAC mode.
			length = OutputBuffer.A();
			// The length field counts every byte after itself, hence the 4 subtracted; it and the
			// padding length fill the five reserved bytes at arc in arb.
			byte[] lengthBytes = ByteOrder.A((long)(uint)(OutputBuffer.A() - 4));
			Array.Copy(lengthBytes, 0, OutputBuffer.arb, OutputBuffer.arc, 4);
			OutputBuffer.arb[OutputBuffer.arc + 4] = (byte)(paddingLength & 0xFF);
			// Without encrypt-then-MAC, the MAC covers the whole plaintext packet, length field
			// included, and is taken before encryption with OutSequenceNumber.
			if (OutboundAuthenticator != null && OutboundAuthenticator.a > 0 && Active && !OutboundAuthenticator.aqz)
			{
				mac = OutboundAuthenticator.A((uint)OutSequenceNumber, ref OutputBuffer.arb, OutputBuffer.arc, OutputBuffer.A());
			}
			LineReader packet = new LineReader();
			if (Active)
			{
				byte[] plain;
				// With a tag the whole buffer, length field included, is encrypted; otherwise the
				// first lengthFieldSize bytes are skipped, and in encrypt-then-MAC mode length − 4
				// is first written to the packet in clear.
				if (tagLength != 0)
				{
					plain = OutputBuffer.b(OutputBuffer.A());
				}
				else
				{
					if (encryptThenMac && OutboundBlockCipher.B == 0)
					{
						packet.A((long)(length - 4));
					}
					plain = OutputBuffer.A(lengthFieldSize, OutputBuffer.A() - lengthFieldSize);
				}
				// The output array leaves room for B bytes beyond the plaintext.
				byte[] encrypted = new byte[plain.Length + OutboundBlockCipher.B];
				OutboundBlockCipher.A(ref plain, ref encrypted);
				packet.A(ref encrypted);
			}
			else
			{
				byte[] raw = OutputBuffer.B(OutputBuffer.A());
				packet.A(ref raw);
				raw = null;
			}
			// macLength is zero when the cipher has a tag, so a MAC is appended only in the other
			// modes; for encrypt-then-MAC it is computed now over the packet built so far, clear
			// length and ciphertext, and its first a bytes are appended.
			if (Active && macLength > 0 && OutboundAuthenticator != null && OutboundAuthenticator.a > 0)
			{
				if (OutboundAuthenticator.aqz)
				{
					byte[] encryptedPacket = packet.b();
					mac = OutboundAuthenticator.A((uint)OutSequenceNumber, ref encryptedPacket);
				}
				packet.A(ref mac, 0, OutboundAuthenticator.a);
			}
			// OutSequenceNumber advances once per packet, after its MAC used the old value, and
			// OutputBuffer is cleared for the next WriteHeader.
			OutSequenceNumber++;
			OutputBuffer.B();
			return packet.C();
		}

		/// <summary>
		/// Starts an outgoing message: clears OutputBuffer and writes six bytes, the first five
		/// zero for BuildPacket to fill with length and padding length, the sixth the message type.
		/// </summary>
		internal override void WriteHeader(int messageType)
		{
			int headerLength = 6;
			byte[] header = new byte[6];
			header[headerLength - 1] = (byte)messageType;
			OutputBuffer.B();
			OutputBuffer.A(ref header, 0, headerLength);
		}

		internal override void SetKeys(EncryptionMethods method, byte[] key, byte[] iv)
		{
		}

		/// <summary>
		/// Reads name lists from payload in a fixed order, one field per list; in each list the
		/// first branch whose entry occurs wins, so this code's order sets priority, and a list
		/// with no known entry throws. markerFound is only ever set to true. Returns the largest
		/// aqf, aqe or aqw of the chosen stream ciphers and filters.
		/// </summary>
		internal int NegotiateAlgorithms(byte[] payload, ref bool markerFound)
		{
			LineReader reader = new LineReader(ref payload);
			reader.A(16);
			// Each list from reader.E() is wrapped with StringTable.wf() on both ends before the
			// IndexOf searches; the first list also sets markerFound when a given entry appears.
			string names = StringTable.wf() + reader.E() + StringTable.wf();
			if (names.IndexOf(StringTable.xd()) >= 0)
			{
				markerFound = true;
			}
			// The last two matches set HashFunction instead, leaving KeyDerivation as it was.
			if (names.IndexOf(StringTable.xE()) >= 0)
			{
				KeyDerivation = new Sha256KeyDerivation();
			}
			else if (names.IndexOf(StringTable.xe()) >= 0)
			{
				KeyDerivation = new Sha512KeyDerivation();
			}
			else if (names.IndexOf(StringTable.xF()) >= 0)
			{
				KeyDerivation = new Sha256ManagedKeyDerivation();
			}
			else if (names.IndexOf(StringTable.xf()) >= 0)
			{
				KeyDerivation = new Sha1KeyDerivation();
			}
			else if (names.IndexOf(StringTable.xG()) >= 0)
			{
				KeyDerivation = new GroupKeyDerivation();
			}
			else if (names.IndexOf(StringTable.xg()) >= 0)
			{
				KeyDerivation = new ExchangeKeyDerivation();
			}
			else if (names.IndexOf(StringTable.xH()) >= 0)
			{
				HashFunction = new EcdhP256KeyDerivation();
			}
			else if (names.IndexOf(StringTable.xh()) >= 0)
			{
				HashFunction = new EcdhP384KeyDerivation();
			}
			else
			{
				throw new Exception(StringTable.xI());
			}
			names = StringTable.wf() + reader.E() + StringTable.wf();
			// With RestrictCiphers set, the first two entries are skipped even when present.
			if (!RestrictCiphers && names.IndexOf(StringTable.wg()) != -1)
			{
				InboundCodec = new FtpClient.CertAuthProfile();
			}
			else if (!RestrictCiphers && names.IndexOf(StringTable.wG()) != -1)
			{
				InboundCodec = new FtpClient.KeyAuthProfile();
			}
			else if (names.IndexOf(StringTable.xi()) != -1)
			{
				InboundCodec = new CertProfile();
			}
			else if (names.IndexOf(StringTable.xJ()) != -1)
			{
				InboundCodec = new FtpClient.SecondaryAuthProfile();
			}
			else if (names.IndexOf(StringTable.xj()) != -1)
			{
				InboundCodec = new FtpClient.TertiaryAuthProfile();
			}
			else if (names.IndexOf(StringTable.xK()) != -1)
			{
				InboundCodec = new FtpClient.AlternateAuthProfile();
			}
			else if (names.IndexOf(StringTable.xk()) != -1)
			{
				InboundCodec = new KeyProfile();
			}
			else if (names.IndexOf(StringTable.xL()) != -1)
			{
				InboundCodec = new AlternateKeyProfile();
			}
			else
			{
				throw new ProtocolException(StringTable.xl());
			}
			names = StringTable.wf() + reader.E() + StringTable.wf();
			// A preset CipherMethod limits which entries can match, and a match rewrites
			// CipherMethod to that cipher's exact size.
			if (names.IndexOf(StringTable.xM()) != -1 && (CipherMethod == EncryptionMethods.Aes || CipherMethod == EncryptionMethods.Aes128 || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes128PrimaryCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xm()) != -1 && (CipherMethod == EncryptionMethods.Aes || CipherMethod == EncryptionMethods.Aes128 || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes128StandardCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xN()) != -1 && (CipherMethod == EncryptionMethods.Aes || CipherMethod == EncryptionMethods.Aes128 || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes128AlternateCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xn()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes192PrimaryCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xO()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes192StandardCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xo()) != -1 && (CipherMethod == EncryptionMethods.Aes || CipherMethod == EncryptionMethods.Aes192 || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes192AlternateCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xP()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes256PrimaryCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xp()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes256StandardCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xQ()) != -1 && (CipherMethod == EncryptionMethods.Aes || CipherMethod == EncryptionMethods.Aes256 || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes256AlternateCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xq()) != -1 && (CipherMethod == EncryptionMethods.Aes128 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes128StandardCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xR()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes192StandardCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xr()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes256StandardCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xS()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new FtpClient.Aes256StandardCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xs()) != -1 && (CipherMethod == EncryptionMethods.TripleDes || CipherMethod == EncryptionMethods.Des || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new TripleDesCipher();
				CipherMethod = EncryptionMethods.TripleDes;
			}
			else if (names.IndexOf(StringTable.xT()) != -1 && (CipherMethod == EncryptionMethods.Blowfish || CipherMethod == default(EncryptionMethods)))
			{
				InboundStreamCipher = new BlowfishCipher();
				CipherMethod = EncryptionMethods.Blowfish;
			}
			else if (names.IndexOf(StringTable.xt()) != -1 && CipherMethod == EncryptionMethods.None)
			{
				InboundStreamCipher = new CipherTransform();
				CipherMethod = EncryptionMethods.None;
			}
			else
			{
				throw new ProtocolException(StringTable.xU());
			}
			// Each outbound branch tests the CipherMethod the inbound choice just wrote, so after
			// an Aes192 entry inbound, the Aes128 and Aes256 branches here match only through
			// their default(EncryptionMethods) test.
			names = StringTable.wf() + reader.E() + StringTable.wf();
			if (names.IndexOf(StringTable.xM()) != -1 && (CipherMethod == EncryptionMethods.Aes128 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes128PrimaryCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xm()) != -1 && (CipherMethod == EncryptionMethods.Aes128 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes128StandardCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xN()) != -1 && (CipherMethod == EncryptionMethods.Aes128 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes128AlternateCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xn()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes192PrimaryCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xO()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes192StandardCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xo()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes192AlternateCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xP()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes256PrimaryCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xp()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes256StandardCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xQ()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes256AlternateCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xq()) != -1 && (CipherMethod == EncryptionMethods.Aes128 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes128StandardCipher();
				CipherMethod = EncryptionMethods.Aes128;
			}
			else if (names.IndexOf(StringTable.xR()) != -1 && (CipherMethod == EncryptionMethods.Aes192 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes192StandardCipher();
				CipherMethod = EncryptionMethods.Aes192;
			}
			else if (names.IndexOf(StringTable.xr()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes256StandardCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xS()) != -1 && (CipherMethod == EncryptionMethods.Aes256 || CipherMethod == EncryptionMethods.Aes || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new FtpClient.Aes256StandardCipher();
				CipherMethod = EncryptionMethods.Aes256;
			}
			else if (names.IndexOf(StringTable.xs()) != -1 && (CipherMethod == EncryptionMethods.TripleDes || CipherMethod == EncryptionMethods.Des || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new TripleDesCipher();
				CipherMethod = EncryptionMethods.TripleDes;
			}
			else if (names.IndexOf(StringTable.xT()) != -1 && (CipherMethod == EncryptionMethods.Blowfish || CipherMethod == default(EncryptionMethods)))
			{
				OutboundStreamCipher = new BlowfishCipher();
				CipherMethod = EncryptionMethods.Blowfish;
			}
			else if (names.IndexOf(StringTable.xt()) != -1 && CipherMethod == EncryptionMethods.None)
			{
				OutboundStreamCipher = new CipherTransform();
				CipherMethod = EncryptionMethods.None;
			}
			else
			{
				throw new ProtocolException(StringTable.xU());
			}
			// The outbound filter list is read before the inbound one.
			names = StringTable.wf() + reader.E() + StringTable.wf();
			if (names.IndexOf(StringTable.xu()) != -1)
			{
				OutboundFilter = new HmacSha256PrfWithFlag();
			}
			else if (names.IndexOf(StringTable.xV()) != -1)
			{
				OutboundFilter = new HmacSha256Prf();
			}
			else if (names.IndexOf(StringTable.xv()) != -1)
			{
				OutboundFilter = new HmacSha512PrfWithFlag();
			}
			else if (names.IndexOf(StringTable.xW()) != -1)
			{
				OutboundFilter = new HmacSha1PrfWithFlag();
			}
			else if (names.IndexOf(StringTable.xw()) != -1)
			{
				OutboundFilter = new HmacSha512Prf();
			}
			else if (names.IndexOf(StringTable.xX()) != -1)
			{
				OutboundFilter = new HmacSha1Prf();
				if (UseLargeBlock)
				{
					OutboundFilter.a = 16;
				}
			}
			else if (names.IndexOf(StringTable.xx()) != -1)
			{
				OutboundFilter = new HmacSha1Truncated12Prf();
			}
			else if (names.IndexOf(StringTable.xY()) != -1)
			{
				OutboundFilter = new HmacMd5Prf();
			}
			else
			{
				throw new ProtocolException(StringTable.xy());
			}
			names = StringTable.wf() + reader.E() + StringTable.wf();
			if (names.IndexOf(StringTable.xu()) != -1)
			{
				InboundFilter = new HmacSha256PrfWithFlag();
			}
			else if (names.IndexOf(StringTable.xV()) != -1)
			{
				InboundFilter = new HmacSha256Prf();
			}
			else if (names.IndexOf(StringTable.xv()) != -1)
			{
				InboundFilter = new HmacSha512PrfWithFlag();
			}
			else if (names.IndexOf(StringTable.xW()) != -1)
			{
				InboundFilter = new HmacSha1PrfWithFlag();
			}
			else if (names.IndexOf(StringTable.xw()) != -1)
			{
				InboundFilter = new HmacSha512Prf();
			}
			else if (names.IndexOf(StringTable.xX()) != -1)
			{
				InboundFilter = new HmacSha1Prf();
				if (UseLargeBlock)
				{
					InboundFilter.a = 16;
				}
			}
			else if (names.IndexOf(StringTable.xx()) != -1)
			{
				InboundFilter = new HmacSha1Truncated12Prf();
			}
			else if (names.IndexOf(StringTable.xY()) != -1)
			{
				InboundFilter = new HmacMd5Prf();
			}
			else
			{
				throw new ProtocolException(StringTable.xy());
			}
			// Stage starts at 6 in ChannelBase, so these lists are read unless Stage was already
			// 0; both are read even when the first sets Stage to 0, and the second list's match
			// decides ForwardMode.
			if (Stage != 0)
			{
				names = StringTable.wf() + reader.E() + StringTable.wf();
				if (names.IndexOf(StringTable.xZ()) != -1)
				{
					ForwardMode = true;
					NoChecksum = true;
				}
				else if (names.IndexOf(StringTable.xz()) != -1)
				{
					ForwardMode = false;
					NoChecksum = true;
				}
				else
				{
					Stage = 0;
				}
				names = StringTable.wf() + reader.E() + StringTable.wf();
				if (names.IndexOf(StringTable.xZ()) != -1)
				{
					ForwardMode = true;
					ChecksumEnabled = true;
				}
				else if (names.IndexOf(StringTable.xz()) != -1)
				{
					ForwardMode = false;
					ChecksumEnabled = true;
				}
				else
				{
					Stage = 0;
				}
			}
			// The result is the largest of six sizes; for example 16, 16, 32, 32, 20 and 20 give
			// 32.
			int maxLength = InboundStreamCipher.aqf;
			if (maxLength < OutboundStreamCipher.aqf)
			{
				maxLength = OutboundStreamCipher.aqf;
			}
			if (maxLength < InboundStreamCipher.aqe)
			{
				maxLength = InboundStreamCipher.aqe;
			}
			if (maxLength < OutboundStreamCipher.aqe)
			{
				maxLength = OutboundStreamCipher.aqe;
			}
			if (maxLength < OutboundFilter.aqw)
			{
				maxLength = OutboundFilter.aqw;
			}
			if (maxLength < InboundFilter.aqw)
			{
				maxLength = InboundFilter.aqw;
			}
			return maxLength;
		}
	}
}
