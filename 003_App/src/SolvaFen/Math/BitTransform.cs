/*
 * Converts between 32-bit values and four-byte groups, big-endian in Put32Bit and Get32Bit and
 * little-endian in To32Bit, reverses byte order, and emulates unsigned right shifts. Every member
 * is static and shares no state; arrays need at least offset+4 bytes.
 */
using System;

namespace SolvaFen.Math
{
	abstract internal class BitTransform
	{
		internal static void Put32Bit( long value, Byte[] b, int offset )
		{
			// Only the low 32 bits are written, most significant byte first: 0x11223344 gives 11
			// 22 33 44.
			b[offset+0] = (byte)(  ( value & 0xff000000) >> 24);  
			b[offset+1] = (byte)(  ( value & 0x00ff0000) >> 16);  
			b[offset+2] = (byte)(  ( value & 0x0000ff00) >> 8);  
			b[offset+3] = (byte)(  value & 0x000000ff);
		}
		internal static Byte[] Put32Bit( long value )
		{
			Byte[] b = new Byte[4];
			b[0] = (byte)(  ( value & 0xff000000) >> 24);  
			b[1] = (byte)(  ( value & 0x00ff0000) >> 16);  
			b[2] = (byte)(  ( value & 0x0000ff00) >> 8);  
			b[3] = (byte)(  value & 0x000000ff);
			return b;
		}

		internal static void Xor32( Byte[] b, int offset )
		{
			Byte temp;

			// Reverses the four bytes in place, turning big-endian order into little-endian and
			// back.
			temp = b[offset+0];  
			b[offset+0] = b[offset+3];
			b[offset+3] = temp;

			temp = b[offset+1];  
			b[offset+1] = b[offset+2];
			b[offset+2] = temp;
		}
		internal static long Get32Bit( long value )
		{
			// Swaps the byte order of the low 32 bits and drops any higher bits, so 0x11223344
			// becomes 0x44332211.
			return 
				((value & 0xff000000) >> 24) +
				((value & 0x00ff0000) >> 8) +  
				((value & 0x0000ff00) << 8) +  
				((value & 0x000000ff) << 24);
		}
		internal static void To32Bit( UInt32 value, Byte[] b, int offset )
		{
			b[offset+3] = (byte)(  ( value & 0xff000000) >> 24);  
			b[offset+2] = (byte)(  ( value & 0x00ff0000) >> 16);  
			b[offset+1] = (byte)(  ( value & 0x0000ff00) >> 8);  
			b[offset+0] = (byte)(  value & 0x000000ff);
		}

		internal static UInt32 To32Bit( Byte[] buffer )
		{
			return To32Bit(buffer, 0);
		}

		internal static UInt32 To32Bit( Byte[] buffer, int offset )
		{
			return (UInt32)(buffer[offset+3] << 24) + (UInt32)(buffer[offset+2] << 16) + (UInt32)(buffer[offset+1] << 8) + (UInt32)buffer[offset+0];
		}

		internal static long Get32Bit( Byte[] buffer, int offset )
		{
			return ((long)buffer[offset+0] << 24) + ((long)buffer[offset+1] << 16) + ((long)buffer[offset+2] << 8) + ((long)buffer[offset+3]);
		}
		internal static long Get32Bit( Byte[] value )
		{
			return Get32Bit( value, 0 );
		}
		internal static int LShift( int n, int s )
		{			
			if( n >= 0 )
				return n >> s;
			// The shift count is masked, so ~s acts as 31-s and adds 2^(32-s) to the arithmetic
			// shift; for n=-2, s=1, -1 plus int.MinValue wraps to 0x7FFFFFFF, the unsigned result.
			return (n >> s) + (2 << ~s); // number type int 
		}
		internal static long LShift( long n, int s )
		{			
			if( n >= 0 )
				return n >> s;
			return (n >> s) + (2L << ~s); // number type int64
		}
	}
}
