/*
 * Static helpers that move 32- and 64-bit values between integers and byte arrays in big- or
 * little-endian order, reverse byte order, and shift right without sign extension.
 */
namespace SolvaFen.Security.Cryptography
{
	internal abstract class BitTransform
	{
		internal static void Put32Bit(long value, byte[] b, int offset)
		{
			// Writes only the low 32 bits, high byte first; 0x01020304 gives 01 02 03 04.
			b[offset]     = (byte)(((int)value & 0xff000000) >> 24);
			b[1 + offset] = (byte)(((int)value & 0x00ff0000) >> 16);
			b[2 + offset] = (byte)(((int)value & 0x0000ff00) >> 8);
			b[3 + offset] = (byte)((int)value & 0xff);
		}

		internal static byte[] Put32Bit(long value)
		{
			byte[] ret = new byte[4];
			ret[0] = (byte)(((int)value & 0xff000000) >> 24);
			ret[1] = (byte)(((int)value & 0x00ff0000) >> 16);
			ret[2] = (byte)(((int)value & 0x0000ff00) >> 8);
			ret[3] = (byte)((int)value & 0xff);
			return ret;
		}

		/// <summary>
		/// Writes value as 8 bytes big-endian.
		/// </summary>
		internal static byte[] Put64Bit(ulong value)
		{
			byte[] ret = new byte[8];
			// The high half goes to bytes 0..3 and the low half to 4..7.
			Put32Bit((long)(value >> 32), ret, 0);
			Put32Bit((long)value, ret, 4);
			return ret;
		}

		internal static void Xor32(byte[] b, int offset)
		{
			// Reverses the four bytes at offset in place by swapping 0 with 3 and 1 with 2.
			byte foo = b[offset];
			b[offset]     = b[3 + offset];
			b[3 + offset] = foo;
			foo           = b[1 + offset];
			b[1 + offset] = b[2 + offset];
			b[2 + offset] = foo;
		}

		internal static long Get32Bit(long value)
		{
			// Reverses the byte order of the low 32 bits, so 0x11223344 becomes 0x44332211.
			return ((value & 0xff000000) >> 24) +
				((value & 0x00ff0000) >> 8) +
				((value & 0x0000ff00) << 8) +
				((value & 0x000000ff) << 24);
		}

		internal static void To32Bit(uint value, byte[] b, int offset)
		{
			// Little-endian, the reverse of Put32Bit's layout.
			b[offset + 3] = (byte)((value & 0xff000000) >> 24);
			b[offset + 2] = (byte)((value & 0x00ff0000) >> 16);
			b[offset + 1] = (byte)((value & 0x0000ff00) >> 8);
			b[offset]     = (byte)(value & 0xff);
		}
		internal static uint To32Bit(byte[] buffer)
		{
			return To32Bit(buffer, 0);
		}
		internal static uint To32Bit(byte[] buffer, int offset)
		{
			return (uint)((buffer[offset + 3] << 24) +
				(buffer[offset + 2] << 16) +
				(buffer[offset + 1] << 8) +
				buffer[offset]);
		}

		internal static long Get32Bit(byte[] buffer, int offset)
		{
			// Reads four bytes high byte first as a non-negative long, so FF FF FF FF gives
			// 4294967295.
			return (((long)buffer[offset]     << 24) +
			        ((long)buffer[offset + 1] << 16) +
				    ((long)buffer[offset + 2] << 8) +
			        (buffer[offset + 3]));
		}

		internal static long Get32Bit(byte[] value)
		{
			return Get32Bit(value, 0);
		}

		internal static int LShift(int n, int s)
		{
			if (n >= 0)
			{
				return n >> s;
			}
			// For negative n this gives an unsigned right shift: ~s masks to 31-s, so 2<<~s adds
			// 2^(32-s). For n=-8 and s=1, -4 plus int.MinValue wraps to 0x7FFFFFFC, which matches
			// 0xFFFFFFF8 shifted right by one.
			return (n >> s) + (2 << ~s);
		}

		internal static long LShift(long n, int s)
		{
			if (n >= 0)
			{
				return n >> s;
			}
			return (n >> s) + (2L << ~s);
		}
	}
}
