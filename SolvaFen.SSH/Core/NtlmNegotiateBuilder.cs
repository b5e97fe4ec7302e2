/*
 * Builds the base64 NTLM negotiate message that opens proxy authentication: a type byte, a fixed
 * flag word, then domain and workstation security buffers that point past a 32-byte header,
 * followed by the uppercased ASCII workstation and domain names.
 */
using System;

namespace Core
{
	internal class NtlmNegotiateBuilder
	{
		protected NegotiateHeader Header = new NegotiateHeader(); 

		public NtlmNegotiateBuilder()
		{
			Header.MessageType = 0;
			Header.Signature = new byte[8];
			Header.Reserved = new byte[3];
			Header.Padding = new byte[2];
			Header.WorkstationPadding = new byte[2];
			Header.Trailer = new byte[2];
		}
		/// <summary>
		/// Lengths come from string.Length, which matches the ASCII count of one byte per
		/// character. Example: workstation "PC1" and domain "CORP" give workstation offset 32,
		/// domain offset 35 and payload "PC1CORP". The proxy code calls this with two empty
		/// strings, giving zero lengths and no payload.
		/// </summary>
		public String BuildMessage(String             domain, String             workstation)
		{
			byte[] padding = new byte[3];
			byte[] messageType = new byte[1];

			SshBuffer buffer = new SshBuffer();

			buffer.WriteUtf8Bytes("");

			messageType[0] = 1;
			buffer.WriteBytes(ref messageType);
			buffer.WriteBytes(ref padding);

			// Fixed flag word, written in machine byte order and followed by two zero bytes.
			Header.Flags = 45571;
			Byte[] bytes  = BitConverter.GetBytes(Header.Flags);
			buffer.WriteBytes(ref bytes);
			// This two-byte zero array is reused as filler after each field below.
			padding = new byte[2];
			buffer.WriteBytes(ref padding);

			Header.DomainLength = Header.DomainMaxLength = (short)domain.Length;
			bytes  = BitConverter.GetBytes(Header.DomainLength);
			buffer.WriteBytes(ref bytes);
			bytes  = BitConverter.GetBytes(Header.DomainMaxLength);
			buffer.WriteBytes(ref bytes);
			Header.DomainOffset = (short)(32 + workstation.Length);
			bytes  = BitConverter.GetBytes(Header.DomainOffset);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref padding);
			Header.WorkstationLength = Header.WorkstationMaxLength = (short)workstation.Length;
			bytes = BitConverter.GetBytes(Header.WorkstationLength);
			buffer.WriteBytes(ref bytes);
			bytes = BitConverter.GetBytes(Header.WorkstationMaxLength);
			buffer.WriteBytes(ref bytes);
			Header.WorkstationOffset = 32;
			bytes = BitConverter.GetBytes(Header.WorkstationOffset);
			buffer.WriteBytes(ref bytes);
			buffer.WriteBytes(ref padding);

			if(workstation.Length > 0)
			{
				bytes = System.Text.Encoding.ASCII.GetBytes(workstation.ToUpper());
				buffer.WriteBytes(ref bytes);
			}
			if(domain.Length > 0)
			{
				bytes = System.Text.Encoding.ASCII.GetBytes(domain.ToUpper());
				buffer.WriteBytes(ref bytes);
			}
            return Convert.ToBase64String(buffer.ToArray());
		}
		/// <summary>
		/// Fields mirror the header; BuildMessage fills the numeric ones as it writes them.
		/// </summary>
		internal struct NegotiateHeader
		{
			public byte[] Signature;
			public byte MessageType;
			public byte[] Reserved;
			public ushort Flags;
			public byte[] Padding;
			public Int16 DomainLength;
			public Int16 DomainMaxLength;
			public Int16 DomainOffset;
			public byte[] WorkstationPadding;
			public Int16 WorkstationLength;
			public Int16 WorkstationMaxLength;
			public Int16 WorkstationOffset;
			public byte[] Trailer;
		}
	}
}
