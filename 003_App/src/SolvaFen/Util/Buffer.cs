/*
 * A growable byte array with a read cursor: writes go in at length and reads come out from start,
 * so the unread bytes are buff[start..length). The Put methods append big-endian 32-bit integers,
 * length-prefixed strings and multiprecision integers, and the Get methods read them back in the
 * same order while advancing start. Once every byte has been read, start and length both return to
 * zero, so later writes reuse the array from its beginning. GetNextLine reads LF-terminated text
 * lines instead.
 */
using System;
using System.Text;
using SolvaFen.Math;
using SolvaFen.Exceptions.FtpDLX;

namespace SolvaFen.Util
{
	/// <summary>
	/// Methods for using data buffers 
	/// </summary>
	internal class Buffer
	{
		internal byte[]				buff;
		/// <summary>
		/// start is the read position and length is the write end, both indexes into buff.
		/// </summary>
		internal int				start,length;

		internal int Length { get {return length-start;} }

		internal Encoding m_DataEncoding = Encoding.Default;

		/// <summary>
		/// Capacity of buff; Clear resets it to 32800, while Buffer(ref byte[]) sets it to the
		/// input size to match buff.
		/// </summary>
		private int alloclen=32800;

		internal Buffer()
		{
			Clear();
		}

		internal Buffer(ref byte[] buffer) : this(ref buffer,buffer.Length) {}
		
		internal Buffer(ref byte[] buffer,int len)
		{
			// The array starts at exactly len bytes, so the first Append needs no growth.
			buff = new byte[len];
			alloclen = len;
			Append(ref buffer,0,len);
		}

		internal void Consume(int i)
		{
			start+=i;
			
			if(start>length)
				throw new GeneralException("Buffer error: start>end");
			
			// An empty buffer rewinds to offset zero here.
			CheckLen();
		}

		private void CheckLen()
		{
			if(length-start==0)
				start=length=0;
		}

		internal void Clear()
		{
			start = 0;
			alloclen = 32800;
			buff = new byte[alloclen];
			length = 0;
		}

		internal int AppendSpace(int len)
		{
			// Growth adds len plus 32800 and keeps all old bytes; for example, with alloclen
			// 32800, length 32000 and len 1000, alloclen becomes 66600. The recursive call repeats
			// the check, and the method returns start.
			if(length+len>alloclen && len>0)
			{
				alloclen += len+32800;
				byte[] newbuff = new byte[alloclen];
				buff.CopyTo(newbuff,0);
				buff = newbuff;
				AppendSpace(len);
			}
			return start;
		}

		internal void Append(ref byte[] buffer,int offset,int len)
		{
			if(length+len>alloclen)
				AppendSpace(len);
			
			Array.Copy(buffer, offset, buff, length, len);
			length+=len;

			if(start>length)
				throw new GeneralException("Buffer error: start>end");
		}

		internal void Append(ref byte[] buffer)
		{
			Append(ref buffer,0,buffer.Length);
		}

		internal void Append(byte b)
		{
			byte[] buff = new byte[1];
			buff[0] = b;
			Append(ref buff);
		}

		internal void Append(string s)
		{
			byte[] buff = Encoding.ASCII.GetBytes(s);
			Append(ref buff, 0, buff.Length);
		}

		internal byte[] GetBytes(int len)
		{
			byte[] b = Copy(0,len);
			start+=len;
			
			if(start>length)
				throw new GeneralException("Buffer error: start>end");
			
			CheckLen();
			return b;
		}

		internal byte[] Copy(int offset,int len)
		{
			// offset counts from start, and start is not moved.
			if(len<0 || len>length-start-offset)
				throw new GeneralException("Buffer error: start>end");

			byte[] b = new byte[len];
			
			Array.Copy(buff,offset+start, b, 0, len);
			return b;
		}

		internal byte[] Copy()
		{
			return Copy(0,length-start);
		}

		internal byte[] Copy(int len)
		{
			return Copy(0,len);
		}

		internal byte[] GetBuffer()
		{
			// The copy runs from index 0, so it includes bytes already read before start.
			byte[] ret = new byte[length];
			Array.Copy(buff,0,ret,0,length);
			return ret;
		}

		internal void ConsumeEnd(int len)
		{
			if(len>length-start)
				throw new GeneralException("Buffer error: consuming too many bytes");
			// This drops bytes from the tail, not the head.
			length -= len;
			CheckLen();

		}

		internal byte GetByte()
		{
			byte b = buff[start];
			start++;
			
			if(start>length)
				throw new GeneralException("Buffer error: start>end");
			
			CheckLen();
			return b;
		}

		internal void PutByte(byte b)
		{
			byte[] buff = new byte[1];
			buff[0] = b;
			Append(ref buff);
		}
        internal long GetInt()
		{
			byte[] b = GetBytes(4);
			CheckLen();
			return BitTransform.Get32Bit(b);
		}

        internal long PeekInt()
		{
			byte[] b = Copy(0,4);
			CheckLen();
			return BitTransform.Get32Bit(b);
		}

        internal void PutInt(long b)
		{
			byte[] buff = new byte[4];
			// Only the low 32 bits are written, most significant first: 0x01020304 becomes 01 02
			// 03 04.
			buff[0] = (byte)(b >> 24);
			buff[1] = (byte)(b >> 16);
			buff[2] = (byte)(b >> 8);
			buff[3] = (byte)(b & 0xff);
			Append(ref buff);
		}

		internal string GetString()
		{
			int len=0;
			return GetString(ref len);
		}

		internal string GetString(ref int len)
		{
			// len returns the prefixed byte count, and the bytes are decoded as UTF-8.
			len = (int)GetInt();
			byte[] b = GetBytes(len);
			char[] c = Encoding.UTF8.GetChars(b);
			CheckLen();
			return new string(c);
		}

		internal void PutUnicodeString(string s)
		{
			char[] c = s.ToCharArray();
			byte[] buff = Encoding.UTF8.GetBytes(c);
			PutInt(buff.Length);
			Append(ref buff);
		}

		internal void PutStringDefaultEncoding(string s)
		{
			PutStringDefaultEncoding(s,0,s.Length);			
		}

		internal void PutStringDefaultEncoding(string s,int offset,int len)
		{
			byte[] buff = Encoding.Default.GetBytes(s.ToCharArray(),offset,len);
			// The prefix is the encoded byte count.
			PutInt(buff.Length);
			Append(ref buff);			
		}

		internal void PutString(string s)
		{
			PutString(s,0,s.Length);
		}

		internal void PutString(string s,int offset,int len)
		{
			byte[] buff = Encoding.ASCII.GetBytes(s.ToCharArray(),offset,len);
			// The prefix is the character count, which matches the byte count because ASCII uses
			// one byte per character.
			PutInt(len);
			Append(ref buff);
		}

		internal void PutBignum(BigNum b)
		{
			byte[] buff;
			int i;

			int bitlen = b.BitCount();
			int bytelen = (bitlen+7)/8;
			// buff[0] is a zero pad, and buff[1..bytelen] hold ByteAt(bytelen-1) down to
			// ByteAt(0).
			buff= new byte[bytelen+1];

			buff[0] = 0x00;

			for(i=1;i<=bytelen;i++)
			{
				buff[i] = (byte)b.ByteAt(bytelen-i);
			}


			/* See draft-ietf-secsh-transport-13.txt, section 8 */
			/* Skip leading zero bytes */
			for(i=0;i<=bytelen;i++)
			{
				// A leading zero is kept only when the next byte has its top bit set. With buff
				// {00,80}, both bytes stay and size is 2; with {00,7F}, only 7F is written and
				// size is 1.
				if(buff[i]!=0 || (buff[i+1]&0x80)!=0)
					break;
			}
			
			int size = bytelen+1-i;

			PutInt(size);
			Append(ref buff,i,bytelen+1-i);


		}

		internal BigNum GetBignum()
		{
			int i = (int)this.GetInt();

			// A zero length prefix is rejected here.
			if(i==0)
				throw new GeneralException("Bignum == 0");

			byte[] b = GetBytes(i);
			CheckLen();
			return BigNum.FromBytes(ref b);
		}

		internal string GetNextLine()
		{
			for(int i=0;i<Length;i++)
			{
				if(buff[i+start]==0x0a)
				{
					int consume = i;
					
					// A CR before the LF is left out of the text but still consumed. For "ab\r\n",
					// consume is 3, i becomes 2, the method returns "ab" and 4 bytes are consumed.
					if(i>0 && buff[i+start-1]==0x0d)
						i--;

					char[] charbuff = new char[i];
					int len = m_DataEncoding.GetChars(buff,start,i,charbuff,0);
					charbuff = new char[len];
					len = m_DataEncoding.GetChars(buff,start,i,charbuff,0);
					Consume(consume+1);
					return new string(charbuff);
				}
			}
			// With no LF present, nothing is consumed.
			return null;
		}
	}
}
