namespace Core
{
	//	Mutable non-negative big number; the arithmetic is done by System.Numerics.BigInteger.
	class BigInteger
	{
		System.Numerics.BigInteger value;

		BigInteger(System.Numerics.BigInteger v)
		{
			value = v;
		}

		//	Unsigned big-endian bytes
		internal static BigInteger FromBytes(byte[] b)
		{
			return FromBytes(b, 0, b.Length);
		}

		internal static BigInteger FromBytes(byte[] b, int length)
		{
			return FromBytes(b, 0, length);
		}

		internal static BigInteger FromBytes(byte[] b, int offset, int length)
		{
			byte[] le = new byte[length + 1];
			for(int i=0; i<length; i++)
				le[i] = b[offset + length - 1 - i];
			return new BigInteger(new System.Numerics.BigInteger(le));
		}

		internal static BigInteger FromHex(ref string hex)
		{
			return new BigInteger(System.Numerics.BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber));
		}

		internal static BigInteger One()
		{
			return new BigInteger(System.Numerics.BigInteger.One);
		}

		internal static BigInteger Mod(BigInteger a, BigInteger m)
		{
			return new BigInteger(a.value % m.value);
		}

		//	a * b + c
		internal static BigInteger MultiplyAdd(BigInteger a, BigInteger b, BigInteger c)
		{
			return new BigInteger(a.value * b.value + c.value);
		}

		internal static BigInteger MultiplyMod(BigInteger a, BigInteger b, BigInteger m)
		{
			return new BigInteger(a.value * b.value % m.value);
		}

		internal BigInteger Words
		{
			get { return this; }
		}

		internal BigInteger Copy()
		{
			return new BigInteger(value);
		}

		internal int CompareTo(BigInteger o)
		{
			return value.CompareTo(o.value);
		}

		//	this = this^e mod m
		internal void ModPow(BigInteger e, BigInteger m)
		{
			value = System.Numerics.BigInteger.ModPow(value, e.value, m.value);
		}

		//	this = a * b mod m
		internal void ModMultiply(BigInteger a, BigInteger b, BigInteger m)
		{
			value = a.value * b.value % m.value;
		}

		//	this = this^-1 mod m (extended Euclid)
		internal void ModInverse(BigInteger m)
		{
			System.Numerics.BigInteger r0 = m.value, r1 = value % m.value, t0 = 0, t1 = 1, q, tmp;
			while(!r1.IsZero)
			{
				q = r0 / r1;
				tmp = r0 - q * r1; r0 = r1; r1 = tmp;
				tmp = t0 - q * t1; t0 = t1; t1 = tmp;
			}
			if(!r0.IsOne)
				throw new System.ArithmeticException("No modular inverse");
			value = t0.Sign < 0 ? t0 + m.value : t0;
		}

		internal int BitLength()
		{
			byte[] b = value.ToByteArray();
			int n = b.Length - 1;
			while(n >= 0 && b[n] == 0)
				n--;
			if(n < 0)
				return 0;
			int bits = n * 8;
			for(int top = b[n]; top != 0; top >>= 1)
				bits++;
			return bits;
		}

		//	Byte i of the magnitude, 0 = least significant
		internal int GetByte(int i)
		{
			byte[] b = value.ToByteArray();
			return i >= 0 && i < b.Length ? b[i] : 0;
		}
	}
}
