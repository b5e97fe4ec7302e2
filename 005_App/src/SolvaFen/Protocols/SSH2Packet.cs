/*
 * Frames SSH version 2 binary packets in both directions. FromBuffer rebuilds one incoming packet
 * from a byte buffer, possibly over several calls. It decrypts the packet, checks the MAC, strips
 * the padding and leaves the rest in IncomingPacket. Start writes a six-byte header into
 * OutgoingPacket, and Send later pads, sizes, MACs and encrypts it into wire bytes. ChooseCrypto
 * reads the peer's algorithm name lists and fills the key-exchange field and the "new" cipher and
 * MAC fields. Each direction keeps its own sequence number, which feeds its MAC.
 */
using System;

namespace SolvaFen.Protocols
{
	using SolvaFen.Util;
	using SolvaFen.Math;
	using SolvaFen.Security.Cryptography;

	internal class SSH2Packet : SSHPacket
	{
		/// <summary>
		/// The incoming MAC (m_SCmac, checked in FromBuffer) and the outgoing one (m_CSmac,
		/// computed in Send); while null or with KeyLen 0, no MAC is checked or appended.
		/// </summary>
		internal SSH2Mac m_SCmac = null;
		internal SSH2Mac m_CSmac = null;

		// Old Crypto
		internal SSH2Cipher m_SCcipher = null;
		/// <summary>
		/// Cipher used to decrypt in FromBuffer (m_SCcipher) and to encrypt in Send (m_CScipher);
		/// they are only used while CipherActive is true.
		/// </summary>
		internal SSH2Cipher m_CScipher = null;

		// New Crypto
		internal SSH2Mac m_newSCmac = null;
		/// <summary>
		/// ChooseCrypto fills these four; FromBuffer and Send read only the fields above.
		/// </summary>
		internal SSH2Mac m_newCSmac = null;
		internal SSH2Cipher m_newSCcipher = null;
		internal SSH2Cipher m_newCScipher = null;

		// Key exchange
		internal SSH2Kex m_KEX = null;

		/// <summary>
		/// Each counter rises by one per packet in its direction and is passed to the MAC, so both
		/// must stay in step with the peer.
		/// </summary>
		private int m_InSeqnr = 0;
		private int m_OutSeqnr = 0;
		/// <summary>
		/// Zero means no header is pending; otherwise it holds the length read from the first block
		/// while FromBuffer waits for the rest, so the next call skips the header step.
		/// </summary>
		private long packet_length = 0;

		public SSH2Packet()
		{
			Version = 2;
		}

		public SSH2Packet(byte[] buffer)
			: base(buffer, buffer.Length)
		{
			Version = 2;
		}

		public SSH2Packet(byte[] buffer, int len)
			: base(buffer, len)
		{
			Version = 2;
		}

		/// <summary>
		/// Returns false while inbuffer is still short, keeping the bytes consumed so far in
		/// IncomingPacket. It returns true once a full packet has been decrypted, verified and
		/// stripped of padding, and throws on a bad length, MAC or padding.
		/// </summary>
		public override bool FromBuffer(SolvaFen.Util.Buffer inbuffer)
		{
			// The MAC's KeyLen serves as the number of trailing MAC bytes that must be present
			// before the packet counts as complete.
			int blocklen = m_SCmac != null ? m_SCmac.KeyLen : 0;
			// The first read is one cipher block, or 8 bytes without a cipher, which is enough to
			// hold the 4-byte length field.
			int decryptlen = m_SCcipher != null ? m_SCcipher.BlockSize : 8;
			long padlen;

			// Receive the packet length
			if (packet_length == 0)
			{
				if (inbuffer.Length < decryptlen)
				{
					return false;
				}

				IncomingPacket.Clear();
				// The decrypted first block stays in IncomingPacket so that the rest is appended
				// behind it; its first four bytes give the length.
				if (CipherActive)
				{
					try
					{
						byte[] data = inbuffer.GetBytes(decryptlen);
						byte[] buff = new byte[decryptlen];
						m_SCcipher.Decrypt(data, buff);
						IncomingPacket.Append(ref buff);
						packet_length = BitTransform.Get32Bit(buff);
						data = null;
						buff = null;
					}
					catch (System.Exception e)
					{
						throw e;
					}
				}
				else
				{
					byte[] data = inbuffer.GetBytes(decryptlen);
					IncomingPacket.Append(ref data);
					data = null;
					packet_length = IncomingPacket.GetInt();
				}

				// Sanity check packet length
				if (packet_length < 5 || packet_length > 0x40000)
				{
					throw new System.Exception("Bad packet length");
				}
			}

			// Have we received the entire packet?
			UInt32 remainingLength = (UInt32)(4 + packet_length - decryptlen);
			if (inbuffer.Length < remainingLength + (CipherActive ? blocklen : 0))
			{
				return false;
			}

			// Decrypt
			if (CipherActive)
			{
				if (remainingLength > 0)
				{
					byte[] buff = null;
					try
					{
						byte[] data;
						data = inbuffer.GetBytes((int)remainingLength);
						buff = new byte[remainingLength];
						m_SCcipher.Decrypt(data, buff);
					}
					catch (System.Exception ex)
					{
						throw ex;
					}

					try
					{
						IncomingPacket.Append(ref buff);
					}
					catch (System.Exception ex)
					{
						throw ex;
					}
				}
			}
			else
			{
				byte[] data = inbuffer.GetBytes((int)remainingLength);
				IncomingPacket.Append(ref data);
				data = null;
			}

			/* Verify the MAC */
			byte[] calcMAC;
			// The MAC covers the sequence number and the whole decrypted packet, length field
			// included. Every byte pair is XORed into macDiff, together with any length
			// difference, so the loop runs to the end rather than stopping at the first mismatch.
			if (m_SCmac != null && m_SCmac.KeyLen > 0 && CipherActive)
			{
				calcMAC = m_SCmac.Compute(m_InSeqnr, IncomingPacket.Copy());
				if (calcMAC == null)
				{
					return false;
				}
				byte[] receivedMac = inbuffer.GetBytes(calcMAC.Length);
				int macDiff = receivedMac.Length ^ calcMAC.Length;
				for (int i = 0; i < receivedMac.Length && i < calcMAC.Length; i++)
				{
					macDiff |= receivedMac[i] ^ calcMAC[i];
				}
				if (macDiff != 0)
				{
					throw new System.Exception("Corrupted MAC on input.");
				}
				// In the cipher path, the length field is dropped only after the MAC check,
				// because the MAC needs it.
				IncomingPacket.Consume(4);
			}
			// This counts every completed packet, with or without a MAC.
			m_InSeqnr++;

			/* Remove padding */
			padlen = IncomingPacket.GetByte();
			// A padding length below 4 is rejected; ConsumeEnd then trims that many bytes from the
			// tail, leaving the message type and payload.
			if (padlen < 4)
			{
				throw new System.Exception("Corrupted padlen on input");
			}
			IncomingPacket.ConsumeEnd((int)padlen);

			// We're done
			packet_length = 0;
			return true;
		}

		/// <summary>
		/// Six zero bytes: four for the length and one for the padding length, which Send fills in,
		/// then the message type at index 5.
		/// </summary>
		public override void Start(int type)
		{
			int size = 4 + 2;
			byte[] b = new byte[6];
			b[size - 1] = (byte)type;
			OutgoingPacket.Clear();
			OutgoingPacket.Append(ref b, 0, size);
		}

		public override byte[] Send()
		{
			byte packettype;
			byte[] outmac = null;
			byte padlen;
			byte[] paddata;
			UInt32 len = 0;
			int outsize;
			int blocksize;

			/* Pad the packet */
			blocksize = m_CScipher != null && CipherActive ? m_CScipher.BlockSize : 8;
			packettype = OutgoingPacket.Copy(5, 1)[0];
			outsize = OutgoingPacket.Length;
			// For example, a 30-byte packet with 16-byte blocks gets 16-14 = 2, which is raised to
			// 18; a packet already aligned gets a full block.
			padlen = (byte)(blocksize - (outsize % blocksize));
			if (padlen < 4)
			{
				padlen += (byte)blocksize;
			}
			paddata = new byte[padlen];
			// Padding is random under a cipher and for KEXINIT; otherwise it stays zero bytes.
			if (CipherActive || packettype == SSH2.SSH2_MSG_KEXINIT)
			{
				using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create())
				{
					rng.GetBytes(paddata);
				}
			}
			OutgoingPacket.Append(ref paddata);

			/* Add packet size and padding length */
			len = (UInt32)(OutgoingPacket.Length - 4);
			System.Array.Copy(BitTransform.Put32Bit(len), 0, OutgoingPacket.buff, OutgoingPacket.start, 4);
			OutgoingPacket.buff[OutgoingPacket.start + 4] = (byte)(padlen & 0xff);

			/* Compute and add MAC */
			if (m_CSmac != null && m_CSmac.KeyLen > 0 && CipherActive)
			{
				outmac = m_CSmac.Compute(m_OutSeqnr, OutgoingPacket.Copy());
			}

			/* Encrypt packet */
			SolvaFen.Util.Buffer p = new SolvaFen.Util.Buffer();
			if (CipherActive)
			{
				byte[] s = OutgoingPacket.GetBytes(OutgoingPacket.Length);
				byte[] d = new byte[s.Length];
				m_CScipher.Encrypt(s, d);
				p.Append(ref d);
			}
			else
			{
				byte[] data = OutgoingPacket.GetBytes(OutgoingPacket.Length);
				p.Append(ref data);
				data = null;
			}

			/* Append MAC to encrypted data */
			if (m_CSmac != null && m_CSmac.KeyLen > 0 && CipherActive)
			{
				p.Append(ref outmac, 0, outmac.Length);
			}

			/* Send the packet */
			m_OutSeqnr++;
			OutgoingPacket.Clear();

			return p.GetBuffer();
		}

		public override void SetCrypto(SFTP.EncryptionMethods prot, byte[] cskey, byte[] iv)
		{
		}

		/// <summary>
		/// Skips the first 16 bytes, then reads six name lists in order: key exchange, host key,
		/// cipher and MAC client-to-server and server-to-client, throwing if any has no match.
		/// Commas wrap each list so that IndexOf matches whole names only, e.g.
		/// ",aes128-ctr,aes128-cbc," matches ",aes128-cbc,". Preference follows the order of the if
		/// chain, not the order of the peer's list.
		/// </summary>
		public void ChooseCrypto(byte[] data)
		{
			SolvaFen.Util.Buffer b = new SolvaFen.Util.Buffer(ref data);
			b.Consume(16);

			string s;
			s = "," + b.GetString() + ",";
			if (s.IndexOf(",diffie-hellman-group1-sha1,") == -1)
			{
				throw new System.Exception("Could not negotiate diffie-hellman-group1-sha1.");
			}

			s = "," + b.GetString() + ",";
			// RSA wins when both host key types are listed.
			if (s.IndexOf(",ssh-rsa,") != -1)
			{
				m_KEX = new SSH2KexRSA();
			}
			else if (s.IndexOf(",ssh-dss,") != -1)
			{
				m_KEX = new SSH2KexDSA();
			}
			else
			{
				throw new System.Exception("Could not negotiate key exchange algorithm.");
			}

			// Negotiate cipher client->server
			s = "," + b.GetString() + ",";
			// Each match also narrows EncryptionMethod to the chosen cipher, e.g. Aes with
			// aes128-cbc on offer becomes Aes128. AesAllSizes also admits 3des-cbc and
			// blowfish-cbc, and "none" requires EncryptionMethod None.
			if (s.IndexOf(",aes128-cbc,") != -1 && (
				EncryptionMethod == SFTP.EncryptionMethods.Aes ||
				EncryptionMethod == SFTP.EncryptionMethods.Aes128 ||
				EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
				)
			)
			{
				m_newCScipher = new CipherAes128();
				EncryptionMethod = SFTP.EncryptionMethods.Aes128;
			}
			else if (s.IndexOf(",aes192-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes192 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherAes192();
				EncryptionMethod = SFTP.EncryptionMethods.Aes192;
			}
			else if (s.IndexOf(",aes256-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes256 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherAes256();
				EncryptionMethod = SFTP.EncryptionMethods.Aes256;
			}
			else if (s.IndexOf(",rijndael128-cbc,") != -1 && (
				EncryptionMethod == SFTP.EncryptionMethods.Aes128 ||
				EncryptionMethod == SFTP.EncryptionMethods.Aes ||
				EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
				)
			)
			{
				m_newCScipher = new CipherAes128();
				EncryptionMethod = SFTP.EncryptionMethods.Aes128;
			}
			else if (s.IndexOf(",rijndael192-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes192 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherAes192();
				EncryptionMethod = SFTP.EncryptionMethods.Aes192;
			}
			else if (s.IndexOf(",rijndael256-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes256 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherAes256();
				EncryptionMethod = SFTP.EncryptionMethods.Aes256;
			}
			else if (s.IndexOf(",rijndael-cbc@lysator.liu.se,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes256 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherAes256();
				EncryptionMethod = SFTP.EncryptionMethods.Aes256;
			}
			else if (s.IndexOf(",3des-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.TripleDes ||
					EncryptionMethod == SFTP.EncryptionMethods.Des ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherDes3_2();
				EncryptionMethod = SFTP.EncryptionMethods.TripleDes;
			}
			else if (s.IndexOf(",blowfish-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Blowfish ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newCScipher = new CipherBlowfish2();
				EncryptionMethod = SFTP.EncryptionMethods.Blowfish;
			}
			else if (
				s.IndexOf(",none,") != -1 &&
				EncryptionMethod == SFTP.EncryptionMethods.None)
			{
				m_newCScipher = new SSH2Cipher();
				EncryptionMethod = SFTP.EncryptionMethods.None;
			}
			else
			{
				throw new System.Exception("Could not negotiate encryption algorithm");
			}

			// Negotiate cipher server->client
			s = "," + b.GetString() + ",";
			// EncryptionMethod has already been narrowed by the client-to-server choice, so here
			// only a matching cipher passes, e.g. after Aes128 only aes128-cbc or rijndael128-cbc.
			if (s.IndexOf(",aes128-cbc,") != -1 && (
				EncryptionMethod == SFTP.EncryptionMethods.Aes128 ||
				EncryptionMethod == SFTP.EncryptionMethods.Aes ||
				EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
				)
			)
			{
				m_newSCcipher = new CipherAes128();
				EncryptionMethod = SFTP.EncryptionMethods.Aes128;
			}
			else if (s.IndexOf(",aes192-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes192 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherAes192();
				EncryptionMethod = SFTP.EncryptionMethods.Aes192;
			}
			else if (s.IndexOf(",aes256-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes256 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherAes256();
				EncryptionMethod = SFTP.EncryptionMethods.Aes256;
			}
			else if (s.IndexOf(",rijndael128-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes128 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherAes128();
				EncryptionMethod = SFTP.EncryptionMethods.Aes128;
			}
			else if (s.IndexOf(",rijndael192-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes192 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherAes192();
				EncryptionMethod = SFTP.EncryptionMethods.Aes192;
			}
			else if (s.IndexOf(",rijndael256-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes256 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherAes256();
				EncryptionMethod = SFTP.EncryptionMethods.Aes256;
			}
			else if (s.IndexOf(",rijndael-cbc@lysator.liu.se,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Aes256 ||
					EncryptionMethod == SFTP.EncryptionMethods.Aes ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherAes256();
				EncryptionMethod = SFTP.EncryptionMethods.Aes256;
			}
			else if (s.IndexOf(",3des-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.TripleDes ||
					EncryptionMethod == SFTP.EncryptionMethods.Des ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherDes3_2();
				EncryptionMethod = SFTP.EncryptionMethods.TripleDes;
			}
			else if (s.IndexOf(",blowfish-cbc,") != -1 && (
					EncryptionMethod == SFTP.EncryptionMethods.Blowfish ||
					EncryptionMethod == SFTP.EncryptionMethods.AesAllSizes
					)
			)
			{
				m_newSCcipher = new CipherBlowfish2();
				EncryptionMethod = SFTP.EncryptionMethods.Blowfish;
			}
			else if (
				s.IndexOf(",none,") != -1 &&
				EncryptionMethod == SFTP.EncryptionMethods.None)
			{
				m_newSCcipher = new SSH2Cipher();
				EncryptionMethod = SFTP.EncryptionMethods.None;
			}
			else
			{
				throw new System.Exception("Could not negotiate encryption algorithm");
			}

			// Negotiate MAC client->server
			s = "," + b.GetString() + ",";
			// hmac-sha1 is preferred over hmac-md5; with m_HmacBug set, its KeyLen is cut to 16.
			if (s.IndexOf(",hmac-sha1,") != -1)
			{
				m_newCSmac = new MacSHA1();
				if (m_HmacBug)
				{
					m_newCSmac.KeyLen = 16;
				}
			}
			else if (s.IndexOf(",hmac-md5,") != -1)
			{
				m_newCSmac = new MacMD5();
			}
			else
			{
				throw new System.Exception("Could not negotiate mac algorithm");
			}

			// Negotiate MAC server->client
			s = "," + b.GetString() + ",";
			// Same choice for the server-to-client MAC, including the KeyLen of 16 when m_HmacBug
			// is set.
			if (s.IndexOf(",hmac-sha1,") != -1)
			{
				m_newSCmac = new MacSHA1();
				if (m_HmacBug)
				{
					m_newSCmac.KeyLen = 16;
				}
			}
			else if (s.IndexOf(",hmac-md5,") != -1)
			{
				m_newSCmac = new MacMD5();
			}
			else
			{
				throw new System.Exception("Could not negotiate mac algorithm");
			}
		}

	}
}
