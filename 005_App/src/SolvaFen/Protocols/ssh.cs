/*
 * Frames SSH version 1 packets. SSH1Packet parses a length-prefixed, padded, CRC-checked packet
 * from received bytes into IncomingPacket, and builds outgoing packets in OutgoingPacket. A caller
 * calls Start with a message type, appends payload to OutgoingPacket, then calls Send to get the
 * wire bytes. SetCrypto creates the ciphers for both directions, and the CipherActive flag, which
 * no code here sets, decides whether FromBuffer decrypts and Send encrypts.
 */
using System;
using SolvaFen.Util;
using SolvaFen.Math;
using SolvaFen.Security.Cryptography;
using Buffer = SolvaFen.Util.Buffer;

namespace SolvaFen.Protocols
{
	internal class SSHPacket
	{
		internal int Version = 0;
		internal Buffer IncomingPacket = new Buffer();
		internal Buffer OutgoingPacket = new Buffer();
		
		internal bool CipherActive = false;
		internal SFTP.EncryptionMethods EncryptionMethod = SFTP.EncryptionMethods.Auto;
		internal bool m_HmacBug = false;

		public SSHPacket()
		{
			Buffer buf = new Buffer();
		}

		public SSHPacket(byte[] buffer) : this(buffer, buffer.Length)
		{
		}

		/// <summary>
		/// FromBuffer is virtual, so a derived override runs here before the derived constructor
		/// body; CipherActive is still false then, so the bytes are read as plaintext, and the
		/// result is discarded.
		/// </summary>
		public SSHPacket(byte[] buffer, int len)
		{
			Buffer buf = new Buffer(ref buffer, len);
			FromBuffer(buf);
		}

		public virtual bool FromBuffer(Buffer inbuffer)
		{
			return false;
		}

		public virtual void Start(int type)
		{
		}

		/// <summary>
		/// Returns a byte array that can be sent down the wire.
		/// </summary>
		public virtual byte[] Send()
		{
			return null;
		}

		public virtual void SetCrypto(SFTP.EncryptionMethods prot, byte[] cskey, byte[] iv)
		{
			// don't do anything....we don't know how to encrypt in the generic class
		}
	}


	internal class SSH1Packet : SSHPacket
	{
		internal SSH1Cipher servercipher;
		internal SSH1Cipher clientcipher;

		public SSH1Packet()
		{
			Version = 1;
		}
		public SSH1Packet(byte[] buffer) : base (buffer, buffer.Length)
		{
			Version = 1;
		}
		public SSH1Packet(byte[] buffer, int len) : base(buffer, len)
		{
			Version = 1;
		}

		/// <summary>
		/// Returns false without consuming anything while too few bytes have arrived, so the caller
		/// can append more and retry; a malformed length or check value throws instead.
		/// </summary>
		public override bool FromBuffer(Buffer inbuffer)
		{
			byte[] xbuf;
			byte[] buf;
			
			if (inbuffer.Length < 8+4) // 8 int64, 4 crc32
				return false;

			long packet_length = BitTransform.Get32Bit(inbuffer.Copy(0,4));

			if (packet_length < 5 || packet_length > 256*1024) 
				throw new Exception("Bad packet length");

			// Rounds the length up to the 8-byte block including padding; packet_length 10 gives
			// (10+8) & ~7 = 16.
			int padded_len = (int)((packet_length + 8) & ~7L);

			if (inbuffer.Length < 4+padded_len) // 4 int32
				return false;

			inbuffer.Consume(4);
			
			IncomingPacket.Clear();

			// servercipher must have been set by SetCrypto before CipherActive is turned on, or
			// this dereferences null.
			if (CipherActive)
			{
				xbuf = inbuffer.GetBytes(padded_len);
				buf = new byte[padded_len];
				servercipher.Decrypt(xbuf, buf);
				IncomingPacket.Append(ref buf);
				buf = null;
			}
			else
			{
				xbuf = inbuffer.GetBytes(padded_len);
				IncomingPacket.Append(ref xbuf);
				xbuf = null;
			}

			// The check value covers padding, type and data, so it is computed before the padding
			// is stripped.
			long imp = CRC.CRC32(IncomingPacket.Copy(0, IncomingPacket.Length - 4));
			// For packet_length 10 this strips 8 - 2 = 6 padding bytes, leaving exactly 10 bytes,
			// which the next check confirms.
			IncomingPacket.Consume((int)(8 - (packet_length % 8)));

			if (packet_length != IncomingPacket.Length)
				throw new Exception("Invalid packet length");

			long ip = BitTransform.Get32Bit(IncomingPacket.Copy((int)packet_length - 4, 4));
			if (imp != ip)
			{
				throw new Exception("Corrupted check bytes on input");
			}
			IncomingPacket.ConsumeEnd(4);
			
			return true;
		}

		/// <summary>
		/// Reserves 4 length bytes and 8 padding bytes ahead of the type byte; Send later trims the
		/// unused part of this header.
		/// </summary>
		public override void Start(int type)
		{
			int len = 4 + 8 + 1;
			byte[] buf = new byte[len];

			buf[len - 1] = (byte)type;

			OutgoingPacket.Clear();
			OutgoingPacket.Append(ref buf, 0, len);
		}

		public override byte[] Send()
		{
			int buflen;
			int soff = 0, i, len;

			byte[] len_val = new byte[8];
			len = OutgoingPacket.Length - 4;
			
			// add padding

			buflen = len + len_val.Length;
			// soff makes len + soff a multiple of 8: len 10 gives buflen 18 and soff 6, for 16
			// bytes after the length prefix; when len is already a multiple of 8, soff is a full
			// 8.
			soff = len_val.Length - (buflen % len_val.Length);

			if (CipherActive)
			{
				byte[] RndByte = new byte[8];
				
				System.Security.Cryptography.RNGCryptoServiceProvider rnd = new System.Security.Cryptography.RNGCryptoServiceProvider();
				rnd.GetBytes(RndByte);
				
				// Padding is random only under encryption; in plaintext it stays zero.
				for(i=0; i<soff; i++)
					OutgoingPacket.buff[OutgoingPacket.start+(7-i)] = RndByte[i];
			}			
			
			// Drops the leading 8 - soff bytes so exactly soff padding bytes remain in front of
			// the type byte.
			OutgoingPacket.Consume(8 - soff);

			/* Calculate check bytes */
			long dv = CRC.CRC32(OutgoingPacket.Copy());
			byte[] DV = BitTransform.Put32Bit(dv);
			OutgoingPacket.Append(ref DV);
			DV = null;

			// put data into outputstream
			len_val = BitTransform.Put32Bit(len);
			Buffer s = new Buffer();
			s.Append(ref len_val);
			s.Consume(len_val.Length);

			// Only padding, type, data and check value are encrypted; the length prefix stays in
			// clear.
			if (CipherActive)
			{
				byte[] xbuf;

				xbuf = OutgoingPacket.GetBytes(OutgoingPacket.Length);
				len_val = new byte[xbuf.Length];

				clientcipher.Encrypt(xbuf, len_val);

				s.Append(ref len_val);
			}
			else
			{
				byte[] xbuf;
				xbuf = OutgoingPacket.GetBytes(OutgoingPacket.Length);
				s.Append(ref xbuf);
				xbuf = null;
			}
			// OutgoingPacket is emptied, so Start must be called again before building the next
			// packet.
			OutgoingPacket.Clear();
			return s.GetBuffer(); // return all data
		}

		/// <summary>
		/// Both directions get ciphers keyed from the same cskey; an unlisted method throws and
		/// leaves the existing ciphers in place.
		/// </summary>
		public override void SetCrypto(SFTP.EncryptionMethods Protocol, byte[] cskey, byte[] iv)
		{
			// we dont' care about init vector for SSH1 
			switch(Protocol)
			{
				case SFTP.EncryptionMethods.Blowfish:
					servercipher = new CipherBlowfish(cskey);
					clientcipher = new CipherBlowfish(cskey);
					break;
				case SFTP.EncryptionMethods.TripleDes:
					servercipher = new CipherDes3(cskey);
					clientcipher = new CipherDes3(cskey);
					break;
				case SFTP.EncryptionMethods.Des:
					servercipher = new CipherDes(cskey);
					clientcipher = new CipherDes(cskey);
					break;
				default:
					throw new Exception("Unsupported protocol selected");
			}
		}
	}
}
