using System;
using System.Text;

using App.Strings;

namespace App.Data
{
    /// <summary>
    /// Growable byte queue: appends land at WritePosition and reads consume from ReadPosition, so
    /// unread data is Data[ReadPosition..WritePosition).
    /// </summary>
    internal class MessageBuffer
    {
		internal byte[] Data;
		internal int ReadPosition;
		[System.Runtime.CompilerServices.SpecialName]
		internal int Remaining()
		{
			return WritePosition - ReadPosition;
		}
		internal int WritePosition;

        private int Capacity = 32800;
		internal MessageBuffer()
        {
            Capacity = 32800;
			Data = new byte[Capacity];
			Clear();
        }
		internal MessageBuffer(ref byte[] source) : this(ref source, source.Length)
        { }
		internal MessageBuffer(ref byte[] source, int length)
        {
            Capacity = length;
            Data = new byte[length];
			Append(ref source, 0, length);
        }

		/// <summary>
		/// Skipping more bytes than are unread throws. Once everything is consumed both positions
		/// return to zero, so later appends reuse the front of the array.
		/// </summary>
		internal void Advance(int count) // "discard" bytes in buffer
        {
            ReadPosition += count;
			if (ReadPosition > WritePosition) {
				throw new Exception(StringTable.CachedText173());
			}
			ResetIfEmpty();
        }
        private void ResetIfEmpty()
        {
            if (WritePosition - ReadPosition == 0)
            {
                ReadPosition = WritePosition = 0;
            }            
        }

        internal void Clear()
        {
            ReadPosition = 0;
            WritePosition = 0;
        }
		/// <summary>
		/// Each growth adds count plus 32800 bytes; e.g. Capacity 32800, WritePosition 32000 and
		/// count 1000 give 66600. The recursive call then finds room and stops. A count of zero or
		/// less never grows the array, and the return value is ReadPosition rather than the
		/// capacity.
		/// </summary>
		internal int EnsureCapacity(int count) // grow buffer - will get *at least* this many bytes
        {
            if (WritePosition + count > Capacity && count > 0)
            {
                Capacity += count + 32800;
				byte[] grown = new byte[Capacity];
                // The whole old array is copied so both positions stay valid in the new one.
                Data.CopyTo(grown, 0);
                Data = grown;
                EnsureCapacity(count);
            }
			return ReadPosition;
        }
		internal void Append(ref byte[] source, int offset, int count)
        {
            if (WritePosition + count > Capacity)
                EnsureCapacity(count);
            System.Array.Copy(source, offset, Data, WritePosition, count);
			WritePosition += count;
			if (ReadPosition > WritePosition) {
				throw new Exception(StringTable.CachedText173());
			}
        }

		internal void Append(ref byte[] source)
        {
            Append(ref source, 0, source.Length);
        }

		internal void AppendByte(byte value)
        {
            byte[] bytes = new byte[ 1 ];
			bytes[0] = value;
            Append(ref bytes);
        }

		internal void AppendAscii(string text)
        {
			byte[] bytes = Encoding.ASCII.GetBytes(text);

            Append(ref bytes, 0, bytes.Length);
        }
		/// <summary>
		/// PeekBytes checks the bounds first, so a short buffer throws before ReadPosition moves.
		/// </summary>
		internal byte[] ReadBytes(int count)
        {
            byte[] bytes = PeekBytes(0, count);
            ReadPosition += count;
            if (ReadPosition > WritePosition) {
				throw new Exception(StringTable.CachedText173());
			}
			ResetIfEmpty();
            return bytes;
        }
		/// <summary>
		/// The offset is relative to ReadPosition, not to the start of Data.
		/// </summary>
		internal byte[] PeekBytes(int offset, int count)
        {
            byte[] bytes = new byte[count];

            if (ReadPosition + offset + count > WritePosition)
                throw new Exception(StringTable.CachedText173());
            System.Array.Copy(Data, offset + ReadPosition, bytes, 0, count);
            return bytes;
        }
		internal byte[] PeekRemaining()
        {
            return PeekBytes(0, WritePosition - ReadPosition);
        }
		internal byte[] Peek(int count)
        {
            return PeekBytes(0, count);
        }
		/// <summary>
		/// Copies from index 0, so bytes already read are included unless the buffer has reset to
		/// empty.
		/// </summary>
		internal byte[] ToArray()
        {
            byte[] bytes = new byte[WritePosition];
            System.Array.Copy(Data, 0, bytes, 0, WritePosition);
            return bytes;
        }
		/// <summary>
		/// Removes bytes from the end of the unread data, not the front, and throws if count
		/// exceeds what is unread.
		/// </summary>
		internal void Discard(int count) // "unget" bytes in buffer
        {
            if (count > WritePosition - ReadPosition)
                throw new Exception(StringTable.CachedText174());
            WritePosition -= count;
            ResetIfEmpty();
        }
		internal byte ReadByte()
        {
            byte value = Data[ReadPosition];
            ReadPosition++;
            if (ReadPosition > WritePosition) {
				throw new Exception(StringTable.CachedText173());
			}
			ResetIfEmpty();
			return value;
        }
		internal void WriteByte(byte value)
        {
            byte[] bytes = new byte[1];
			bytes[0] = value;
            Append(ref bytes);
        }
		internal long ReadLong()
        {
            byte[] bytes = ReadBytes(4);

            ResetIfEmpty();
            return BufferWriter.a(ref bytes);
        }
		internal long PeekLong()
        {
            byte[] bytes = PeekBytes(0, 4);

            ResetIfEmpty();
            return BufferWriter.a(ref bytes);
        }

		/// <summary>
		/// Writes the low 32 bits most significant byte first, so 0x01020304 becomes 01 02 03 04;
		/// higher bits are dropped.
		/// </summary>
		internal void WriteInt32(long value)
        {
            byte[] bytes = new byte[4];

            bytes[0] = (byte)(value >> 24);
            bytes[1] = (byte)(value >> 16);
            bytes[2] = (byte)(value >> 8);
            bytes[3] = (byte)(value & 0xff);
            Append(ref bytes);
        }
		internal string ReadString()
        {
			return ReadString(Encoding.UTF8);
        }
		internal string ReadString(Encoding encoding)
        {
            int length = 0;

            return ReadStringWithLength(ref length, encoding);
        }
		internal string ReadStringWithLength(ref int length)
        {
			return ReadStringWithLength(ref length, Encoding.UTF8);
        }
		/// <summary>
		/// Expects a four-byte length followed by that many bytes; the length read is also handed
		/// back through the ref argument.
		/// </summary>
		internal string ReadStringWithLength(ref int length, Encoding encoding)
        {
            length = (int)ReadLong();

            byte[] bytes = ReadBytes(length);
			char[] chars = encoding.GetChars(bytes);

			ResetIfEmpty();
            return new string(chars);
        }

		internal void WriteString(string text)
        {
			WriteString(text, Encoding.UTF8);
        }
		internal void WriteString(string text, Encoding encoding)
        {
            WriteString(text, 0, text.Length, encoding);
        }

		internal void WriteString(string text, int offset, int count)
        {
			WriteString(text, offset, count, Encoding.UTF8);
        }
		/// <summary>
		/// offset and count index characters, while the prefix holds the encoded byte count.
		/// </summary>
		internal void WriteString(string text, int offset, int count, Encoding encoding)
        {
			byte[] bytes = encoding.GetBytes(text.ToCharArray(), offset, count);

            WriteInt32(bytes.Length);
            Append(ref bytes);
        }
		internal void WriteDefaultString(string text)
        {
            WriteDefaultSpan(text, 0, text.Length);
        }
		internal void WriteDefaultSpan(string text, int offset, int count)
        {
            // Encoding.Default depends on the runtime and system, so these bytes can differ from
            // the UTF-8 writers.
            byte[] bytes = Encoding.Default.GetBytes(text.ToCharArray(), offset, count);
           
            WriteInt32(bytes.Length);
            Append(ref bytes);

        }
		internal void WriteUtf8String(string text)
        {
            char[] chars = text.ToCharArray();


            byte[] bytes = Encoding.UTF8.GetBytes(chars);

            WriteInt32(bytes.Length);
            Append(ref bytes);
        }
		internal void WriteAnsiString(string text)
        {
			char[] chars = text.ToCharArray();
			byte[] bytes = Encoding.Default.GetBytes(chars);

			WriteInt32(bytes.Length);
			Append(ref bytes);
        }

		/// <summary>
		/// Writes a four-byte length and then the value's bytes with the most significant first.
		/// The byte count is (value.c() + 7) / 8 plus one spare leading zero; e.g. c() of 9 gives 2
		/// bytes plus the zero.
		/// </summary>
		internal void WriteBigInteger(ModularNumber value)
        {
            byte[] bytes;
            int start;

			int length = (value.c() + 7) / 8;
            bytes = new byte[ length + 1 ];
            bytes[0] = 0;
            for (start = 1; start <= length; start++)
				bytes[start] = (byte)(value.a(length - start));
			// Find leading one. Start should only be 0 or 1.

			for (start = 0; start <= length; start++)
            {
                // A zero byte is dropped only when the next byte's top bit is clear, so the
                // written value keeps a clear top bit; e.g. 00 80 01 keeps all three bytes and 00
                // 00 7F writes only 7F.
                if (bytes[start] != 0x00 || (bytes[start + 1] & 0x80) != 0)
                    break;
            }
            int count = length + 1 - start;

			WriteInt32(count);
			Append(ref bytes, start, length + 1 - start);
        }

		/// <summary>
		/// A zero length prefix is rejected rather than decoded.
		/// </summary>
		internal ModularNumber ReadBigInteger()
        {
			int length = (int)ReadLong();

			if (length == 0)
				throw new Exception(StringTable.CachedText175());
			byte[] bytes = ReadBytes(length);

			ResetIfEmpty();
            return ModularNumber.A(ref bytes);
        }

		/// <summary>
		/// Returns null, consuming nothing, when no LF is buffered yet. The returned text excludes
		/// the LF and a CR just before it, but both are consumed.
		/// </summary>
		internal string ReadLine()
		{
			for (int i = 0; i < Remaining(); i++) {
				if (Data[i + ReadPosition] == 10) {
					// strip \r from results if present
					int lineEnd = i;
					if (i > 0 && Data[i + ReadPosition - 1] == 13)
						i--;
					char[] chars = new char[i];
					Encoding.ASCII.GetChars(Data, ReadPosition, i, chars, 0);
					Advance(lineEnd + 1);
					return new string(chars);
				}
			}
			return null;
		}
    }
}
