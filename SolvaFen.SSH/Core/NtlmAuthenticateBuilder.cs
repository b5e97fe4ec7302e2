/*
 * Builds the base64 NTLM authenticate message that answers a proxy's challenge.
 * BuildAuthenticateMessage writes security-buffer fields whose offsets assume a 64-byte header
 * followed by the domain, user and workstation names and two 24-byte response slots, and it gets
 * the responses from ComputeNtlmResponses. That method derives a 16-byte LM hash from the
 * uppercased password and a 16-byte NT hash from its UTF-16 form. EncryptChallenge then turns each
 * zero-padded 21-byte hash into a 24-byte response by encrypting the server challenge under three
 * 7-byte keys, each spread to 8 bytes by ExpandKey.
 */
using System;

namespace Core
{
	internal class NtlmAuthenticateBuilder
	{
		/// <summary>
		/// Only the zero-filled padding arrays of this header are used; they supply the filler
		/// bytes written between fields.
		/// </summary>
		protected Type3Header Header = new Type3Header();

		public NtlmAuthenticateBuilder()
		{
			Header.Signature = new byte[8];
			Header.Reserved = new byte[3];
			Header.LmResponsePadding = new byte[2];
			Header.NtResponsePadding = new byte[2];
			Header.DomainNamePadding = new byte[2];
			Header.UserNamePadding = new byte[2];
			Header.WorkstationPadding = new byte[6];
			Header.SessionKeyPadding = new byte[2];
			Header.FlagsPadding = new byte[2];
			Header.MessageType = 0;
			Header.LmResponseLength = 0;
			Header.LmResponseMaxLength = 0;
			Header.LmResponseOffset = 0;
			Header.NtResponseLength = 0;
			Header.NtResponseMaxLength = 0;
			Header.NtResponseOffset = 0;
			Header.DomainNameLength = 0;
			Header.DomainNameMaxLength = 0;
			Header.DomainNameOffset = 0;
			Header.UserNameLength = 0;
			Header.UserNameMaxLength = 0;
			Header.UserNameOffset = 0;
			Header.WorkstationLength = 0;
			Header.WorkstationMaxLength = 0;
			Header.WorkstationOffset = 0;
			Header.SessionKeyLength = 0;
			Header.SessionKeyOffset = 0;
		}
		/// <summary>
		/// Reads only key[0..6]: the high 7 bits of each output byte carry the next 7 bits of the
		/// 56-bit key, and the low bit falls in the DES parity position. Example: key[0]=0x01 and
		/// key[1]=0x80 give expanded[1]=0x80|0x40=0xC0.
		/// </summary>
		internal void ExpandKey(byte[] key, ref global::Blowfish.DesEngine cipher)
		{
			byte[] expanded = new byte[8];

			expanded[0] = key[0];
			expanded[1] = (byte)((key[0] << 7) | (key[1] >> 1));
			expanded[2] = (byte)((key[1] << 6) | (key[2] >> 2));
			expanded[3] = (byte)((key[2] << 5) | (key[3] >> 3));
			expanded[4] = (byte)((key[3] << 4) | (key[4] >> 4));
			expanded[5] = (byte)((key[4] << 3) | (key[5] >> 5));
			expanded[6] = (byte)((key[5] << 2) | (key[6] >> 6));
			expanded[7] = (byte)(key[6] << 1);
			cipher.SetKey(expanded);
		}
		/// <summary>
		/// key must hold 21 bytes: bytes 0-6, 7-13 and 14-20 each key one encryption of the 8-byte
		/// challenge, and the three 8-byte outputs fill response[0..23], so response needs 24
		/// bytes.
		/// </summary>
		private void EncryptChallenge(byte[] key, byte[] challenge, ref byte[] response)
		{
			global::Blowfish.DesEngine cipher = new global::Blowfish.DesEngine(new byte[8]);
			ExpandKey(key, ref cipher);
			cipher.EncryptRaw(challenge, 0, response, 0);
			byte[] keyPart = new byte[7];
			Array.Copy(key, 7, keyPart, 0, 7);
			ExpandKey(keyPart, ref cipher);
			cipher.EncryptRaw(challenge, 0, response, 8);
			keyPart = new byte[7];
			Array.Copy(key, 14, keyPart, 0, 7);
			ExpandKey(keyPart, ref cipher);
			cipher.EncryptRaw(challenge, 0, response, 16);
		}
		internal void ComputeNtlmResponses(String password, byte[] challenge, ref byte[] lmResponse, ref byte[] ntResponse)
		{
			// The LM password is the uppercased password in ASCII, cut or zero-padded to 14 bytes;
			// for example, "secret" becomes the 6 bytes of "SECRET" followed by 8 zeros.
			byte[] lmPassword = new byte[14];
			int    length = password.Length;

			if(length > 14)
				length = 14;
			String upperPassword =password.ToUpper();
			// ASCII encoding yields one byte per character, so the truncated length never exceeds
			// the source array.
			Array.Copy(System.Text.Encoding.ASCII.GetBytes(upperPassword), lmPassword, length);
			// Each 7-byte half of the LM password encrypts this fixed 8-byte constant, giving the
			// 16-byte LM hash in lmHash[0..15]; bytes 16-20 stay zero.
			byte[] magic = { 0x4B, 0x47, 0x53, 0x21, 0x40, 0x23, 0x24, 0x25 };
			byte[] lmHash = new byte[21];
			global::Blowfish.DesEngine cipher = new global::Blowfish.DesEngine(new byte[8]);
			ExpandKey(lmPassword, ref cipher);
			cipher.EncryptRaw(magic, 0, lmHash, 0);
			byte[] keyPart = new byte[7];
			Array.Copy(lmPassword, 7, keyPart, 0, 7);
			ExpandKey(keyPart, ref cipher);
			cipher.EncryptRaw(magic, 0, lmHash, 8);

			length = password.Length;
			// UTF-16 little-endian by hand, low byte then high byte of each char; for example, 'A'
			// gives 0x41, 0x00.
			byte[] unicodePassword = new byte[length*2];
			for(int index = 0; index < length; index++)
			{
				unicodePassword[2*index] = (byte)password[index];
				unicodePassword[2*index+1]= (byte)(password[index] >> 8);
			}
			byte[] ntHash = new byte[21];
            Md4Hasher hasher = new Md4Hasher();
            // The first 16 bytes of the hasher's output fill ntHash; the last 5 stay zero so the
            // 21 bytes split into three 7-byte keys.
            Array.Copy(hasher.ComputeHashOfPrefix(unicodePassword,length*2),ntHash,16);
			// lmResponse and ntResponse must each hold 24 bytes.
			EncryptChallenge(lmHash, challenge, ref lmResponse);
			EncryptChallenge(ntHash, challenge, ref ntResponse);
		}

		/// <summary>
		/// Lengths are counted in the chosen encoding. Example with unicode, domain "CORP" (8
		/// bytes), user "bob" (6) and workstation "PC1" (6): domain at 64, user at 72, workstation
		/// at 78, LM slot at 84, NT slot at 108, session key offset 132.
		/// </summary>
		public String     BuildAuthenticateMessage(String             domain, String             workstation, String             user, String             password, byte[] challenge, bool unicode)
		{
			SshBuffer   buffer = new SshBuffer();
			byte[] bytes = new byte[1];
			ushort value;
			int domainLength;
			int userLength;
			int workstationLength;

			if(unicode)
			{
				domainLength = System.Text.Encoding.Unicode.GetByteCount(domain);
				userLength = System.Text.Encoding.Unicode.GetByteCount(user);
				workstationLength = System.Text.Encoding.Unicode.GetByteCount(workstation);
			}
			else
			{
				domainLength = System.Text.Encoding.ASCII.GetByteCount(domain);
				userLength = System.Text.Encoding.ASCII.GetByteCount(user);
				workstationLength = System.Text.Encoding.ASCII.GetByteCount(workstation);
			}

			buffer.WriteUtf8Bytes("");
			// Message type byte, then three zero bytes.
			bytes[0] = 3;
			buffer.WriteBytes(ref bytes);
			bytes= new byte[3];
			buffer.WriteBytes(ref bytes);
			// Each security buffer is written as length, maximum length and offset; the ushort
			// offset plus two zero bytes forms a 32-bit field on a little-endian machine.
			value = 24;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref bytes);
			value = (ushort)(64 + domainLength + userLength + workstationLength);
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref Header.LmResponsePadding);

			value = 24;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref bytes);
			value = (ushort)(64 + domainLength + userLength + workstationLength + 24);
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref Header.NtResponsePadding);

			value =(ushort)domainLength;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref bytes);
			value = 64;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref Header.DomainNamePadding);

			value =(ushort)userLength;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref bytes);
			value = (ushort)(64 + domainLength);
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref Header.UserNamePadding);

			value = (ushort)workstationLength;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref bytes);
			value = (ushort)(64 + domainLength + userLength);
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			// These six zero bytes cover the high half of the workstation offset and the zero
			// length fields of the session-key buffer.
			buffer.WriteBytes(ref Header.WorkstationPadding);

			// The session key is empty and points at the end of the message.
			value = (ushort)(64 + domainLength + userLength + workstationLength + 24 + 24);
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref Header.SessionKeyPadding);

			// The flag word depends only on the unicode choice.
			if(unicode) value = 33281; else value = 518;
			bytes = BitConverter.GetBytes(value);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref Header.FlagsPadding);

			byte[] lmResponse = new byte[24]; 
			byte[] ntResponse = new byte[24]; 
			ComputeNtlmResponses(password, challenge, ref lmResponse, ref ntResponse);

			workstation = workstation.ToUpper();
			if(unicode)
			{
				if(domainLength > 0)
				{
					bytes = System.Text.Encoding.Unicode.GetBytes(domain);
					buffer.WriteBytes(ref bytes);
				}
				if(userLength > 0)
				{
                    bytes =System.Text.Encoding.Unicode.GetBytes(user);
					buffer.WriteBytes(ref bytes);
				}
				if(workstationLength > 0)
				{
                    bytes =System.Text.Encoding.Unicode.GetBytes(workstation);
					buffer.WriteBytes(ref bytes);
				}
			}
			else
			{
				if(domainLength > 0)
					buffer.WriteUtf8Bytes(domain);
				if(userLength > 0)
					buffer.WriteUtf8Bytes(user);
				if(workstationLength > 0)
					buffer.WriteUtf8Bytes(workstation);
			}
			// The same 24-byte array fills both response slots, LM slot first.
			buffer.WriteBytes(ref ntResponse);
			buffer.WriteBytes(ref ntResponse);

            return Convert.ToBase64String(buffer.ToArray());
		}
		/// <summary>
		/// Field order follows the message header; BuildAuthenticateMessage reads only its padding
		/// arrays.
		/// </summary>
		internal struct Type3Header
		{
			public byte[] Signature;
			public byte MessageType;
			public byte[] Reserved;
			public Int16 LmResponseLength;
			public Int16 LmResponseMaxLength;
			public Int16 LmResponseOffset;
			public byte[] LmResponsePadding;
			public Int16 NtResponseLength;
			public Int16 NtResponseMaxLength;
			public Int16 NtResponseOffset;
			public byte[] NtResponsePadding;
			public Int16 DomainNameLength;
			public Int16 DomainNameMaxLength;
			public Int16 DomainNameOffset;
			public byte[] DomainNamePadding;
			public Int16 UserNameLength;
			public Int16 UserNameMaxLength;
			public Int16 UserNameOffset;
			public byte[] UserNamePadding;
			public Int16 WorkstationLength;
			public Int16 WorkstationMaxLength;
			public Int16 WorkstationOffset;
			public byte[] WorkstationPadding;
			public Int16 SessionKeyLength;
			public byte[] SessionKeyPadding;
			public Int16 SessionKeyOffset;
			public byte[] FlagsPadding;
		}
	}
}
