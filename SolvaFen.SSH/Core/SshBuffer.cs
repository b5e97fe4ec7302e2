/*
 * Growable byte buffer for building and parsing SSH wire data: writes append at End, reads consume
 * from Start, and Available is End minus Start. Integers are written as 4-byte big-endian, and
 * strings and mpints carry a uint32 length prefix. Once everything written has been read, Start
 * and End drop back to 0 so the array is reused from the front. ReadBytes and the readers built on
 * it throw System.Exception when asked for more than is available.
 */
using SolvaFen.Security.Cryptography;

namespace Core
{
	class SshBuffer
	{
		[System.Runtime.CompilerServices.SpecialName]
		public int Available()
		{
			return End - Start;
		}

		internal byte[] Data = null;
		internal int Start = 0;
		/// <summary>
		/// Logical write limit: EnsureCapacity raises it by 32768 and allocates ChunkSize +
		/// Data.Length bytes, so Data can be longer than this value.
		/// </summary>
		internal int ChunkSize = 32768;
		internal int End = 0;

		//	Konstruktoren
		public SshBuffer()
		{
			this.Reset();
		}

		public SshBuffer(ref byte[] buff) : this(ref buff, buff.Length)
		{ }

		public SshBuffer(ref byte[] buff, int size)
		{
			// The limit equals the copied size, so the buffer starts full and the next write grows
			// it.
			ChunkSize = size;
			Data = new byte[size];
			this.WriteRange(ref buff, 0, size);
		}

		public void Skip(int p)
		{
			Start += p;
			if(Start > End)
				throw new System.Exception("Buffer error: start>end");

			if(Start == End)
			{
				Start = 0;
				End = 0;
			}
		}

		private void ResetIfEmpty()
		{
			if(End - Start == 0)
				Start = End = 0;
		}

		public void Reset()
		{
			Start = 0;
			if(Data == null)
				Data = new byte[ChunkSize];
			End = 0;
		}

		public int EnsureCapacity(int l)
		{
			if(Start == End)
			{
				Start = 0;
				End = 0;
			}
			// Grows repeatedly until End + l fits. With a 32768 limit, End 30000 and l 5000,
			// ChunkSize becomes 65536 with a 98304-byte array.
			if(End + l > ChunkSize)
			{
				int r = ChunkSize;
				ChunkSize += 32768;
				byte[] tmp = new byte[ChunkSize + Data.Length];
				Data.CopyTo(tmp, 0);
				Data = null;
				Data = tmp;
				this.EnsureCapacity(l);
			}

			return Start;
		}

		public void WriteUtf8Bytes(string s)
		{
			byte[] buff = System.Text.Encoding.UTF8.GetBytes(s);
			this.WriteRange(ref buff, 0, buff.Length);
		}

		public void WriteLocalBytes(string s)
		{
			// Encoding.Default depends on the platform's code page, unlike the UTF-8 writers;
			// neither this method nor WriteUtf8Bytes writes a length prefix.
			byte[] buff = System.Text.Encoding.Default.GetBytes(s);
			this.WriteRange(ref buff, 0, buff.Length);
		}
		
		public void WriteRange(ref byte[] buff, int o, int l)
		{
			try
			{
				// Growth errors are dropped here; if Data is then too small, Array.Copy below
				// throws instead.
				if(End + l > ChunkSize)
					this.EnsureCapacity(l);
			}
			catch(System.Exception)
			{
			}

			System.Array.Copy(buff, o, Data, End, l);
			End += l;

			if(Start > End)
				throw new System.Exception("Buffer error: start>end");
		}

		public void ShrinkBuffer()
		{
			// Acts only past 64 KiB: the unread bytes move to the front of a new array with 32768
			// spare bytes, and data already read is discarded.
			if(End > 65536)
			{
				ChunkSize = 32786;
				int l = this.Available();
				byte[] buff = new byte[32768 + this.Available()];
				System.Array.Copy(Data, Start, buff, 0, this.Available());
				Data = null;
				Data = buff;
				Start = 0;
				End = l;
			}
		}

		public void WriteBytes(ref byte[] buff)
		{
			this.WriteRange(ref buff, 0, buff.Length);
		}

		public void WriteByte(byte b)
		{
			byte[] buff = new byte[1];
			buff[0] = b;
			this.WriteBytes(ref buff);
		}

		public byte[] ReadRemainingBytes()
		{
			return this.ReadBytes(this.Available());
		}

		public byte[] ReadBytes(int l)
		{
			// PeekBytes throws before Start moves, so a short buffer is left unchanged.
			byte[] b = this.PeekBytes(0, l);
			Start += l;
			if(Start > End)
				throw new System.Exception("Buffer error: start>end");
			this.ResetIfEmpty();
			return b;
		}

		public byte[] PeekBytes(int o, int l)
		{
			byte[] buff = new byte[l];
			if(Start + o + l > End)
				throw new System.Exception("Buffer error: start>end");

			System.Array.Copy(Data, o + Start, buff, 0, l);
			return buff;
		}

		public byte[] PeekRemaining()
		{
			return this.PeekBytes(0, End-Start);
		}

		public byte[] Peek(int count)
		{
			return this.PeekBytes(0, count);
		}

		public byte[] ToArray()
		{
			// Copies from index 0, so bytes already read are included unless the buffer has been
			// rewound.
			byte[] buff = new byte[End];
			System.Array.Copy(Data, 0, buff, 0, End);
			return buff;
		}

		public void Consume(int l)
		{
			if(l>End-Start)
				throw new System.Exception("Buffer error: consuming too many bytes");

			// Removes l bytes from the end of the unread data, not from the front.
			End -= l;
			this.ResetIfEmpty();
		}

		public byte ReadByte()
		{
			// On an empty buffer, Start passes End after this read and the method throws.
			byte b = Data[Start];
			Start++;
			if(Start > End)
				throw new System.Exception("Buffer error: start>end");

			this.ResetIfEmpty();
			return b;
		}

		public void AppendByte(byte b)
		{
			byte[] buff = new byte[1];
			buff[0] = b;
			this.WriteBytes(ref buff);
		}

		public long ReadUInt32()
		{
            //	Buffer
			byte[] buf = this.ReadBytes(4);
			this.ResetIfEmpty();
			long v = BitTransform.Get32Bit(buf);
			buf = null;
			return v;
		}

		public long PeekUInt32()
		{
			// Reads the four bytes at Start without consuming them.
			return BitTransform.Get32Bit(Data, Start);

		}

		public void WriteUInt32(long v)
		{
			byte[] buff = new byte[4];
			buff[0] = (byte)(v>>24);
			buff[1] = (byte)(v>>16);
			buff[2] = (byte)(v>>8);
			buff[3] = (byte)(v&0xff);
			this.WriteBytes(ref buff);
		}

		public string ReadString()
		{
			int length = 0;
			return this.ReadStringWithLength(ref length);
		}

		public string ReadStringWithLength(ref int length)
		{
			// ReadBytes throws when the stated length exceeds the bytes available.
			length = (int)this.ReadUInt32();
			byte[] buff = this.ReadBytes(length);
			char[] t = System.Text.Encoding.UTF8.GetChars(buff);
			this.ResetIfEmpty();
			return new string(t);
		}

		public void WriteLocalString(string s)
		{
			this.WriteLocalStringPart(s, 0, s.Length);
		}

		public void WriteUtf8String(string s)
		{
			this.WriteUtf8StringPart(s, 0, s.Length);
		}

		public void WriteUtf8StringPart(string s, int o, int l)
		{
			// The prefix is the encoded byte count, which can exceed the char count l.
			byte[] buff = System.Text.Encoding.UTF8.GetBytes(s.ToCharArray(), o, l);
			this.WriteUInt32(buff.Length);
			this.WriteBytes(ref buff);
			buff = null;
			
		}

		public void WriteLocalStringPart(string s, int o, int l)
		{
			byte[] buff = System.Text.Encoding.Default.GetBytes(s.ToCharArray(), o, l);
			this.WriteUInt32(buff.Length);
			this.WriteBytes(ref buff);
			buff = null;
		}

		public void WriteBigInteger(BigInteger n)
		{
			byte[] t;
			int i;
			int foo = (n.BitLength()+7)/8;
			t = new byte[foo + 1];		//	leading 0
			t[0] = 0x00;
            for (i = 1; i <= foo; i++)
				t[i] = (byte)(n.GetByte(foo - i));
            // Leading zeros are stripped while the next byte's top bit is clear, so a 0x00 stays
            // only to keep the value positive: 0x7f is written as 00 00 00 01 7f and 0x80 as 00 00
            // 00 02 00 80.
            i = 0;
            while (i <= foo && t[i] == 0 && (t[i + 1] & 0x80) == 0)
                i++;

            int length = foo + 1 - i;
			this.WriteUInt32(length);
			this.WriteRange(ref t, i, length);
		}

		public BigInteger ReadBigInteger()
		{
			int length = (int)this.ReadUInt32();

			// A length of zero or less throws.
			if(length < 1)
				throw new System.Exception("Bignum < 0 was returned");

			byte[] buff = this.ReadBytes(length);
			this.ResetIfEmpty();
			return BigInteger.FromBytes(buff);
		}

		public string ReadLine()
		{
			// Finds the first LF and leaves out a CR directly before it, then consumes the line
			// and its terminator: "ab\r\n" returns "ab" and skips 4 bytes. Without an LF, nothing
			// is consumed and null is returned.
			for(int i=0; i<this.Available(); i++)
			{
				if(Data[i+Start] == 10)
				{
					int t = i;
					if(i>0)
						if(Data[i+Start-1] == 13)
							i--;
					char[] buff = new char[i];
					int buff_o = System.Text.Encoding.UTF8.GetChars(this.Data, Start, i, buff, 0);
					this.Skip(t+1);
					return new string(buff);
				}
			}

			return null;
		}

		public string PeekLine()
		{
			// Same search as ReadLine, but Start is not moved.
			for(int i=0; i<this.Available();i++)
			{
				if(Data[i+Start] == 10)
				{
					int t = i;
					if(i>0)
						if(Data[i+Start-1] == 13)
							i--;
					char[] buff = new char[i];
					int buff_o = System.Text.Encoding.UTF8.GetChars(Data, Start, i, buff, 0);
					return new string(buff);
				}
			}
			return null;
		}
	}
}
