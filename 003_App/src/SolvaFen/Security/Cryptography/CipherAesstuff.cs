/*
 * Defines AES variants that differ only in the Name and KeyLen they set. The ctr variants encrypt
 * the counter held in ctx.iv to make a keystream, then XOR it with the data, so Decrypt repeats
 * Encrypt's steps using the ctx.dec keys. The counter keeps advancing across calls.
 */
namespace SolvaFen.Security.Cryptography
{
	internal class CipherAes128: CipherAes
	{
		internal CipherAes128()
		{
			Name="AES128";
		}
	}
	internal class CipherAes192: CipherAes
	{
		internal CipherAes192()
		{
			Name="AES192";
			KeyLen=24;
		}
	}
	internal class CipherAes256: CipherAes
	{
		internal CipherAes256()
		{
			Name="AES256";
			KeyLen=32;
		}
	}
	internal class CipherAes128ctr: CipherAes
	{
		internal CipherAes128ctr()
		{
			Name="AES128ctr";
			KeyLen=16;
		}
		/// <summary>
		/// Big-endian increment of the 16-byte counter: a byte that wraps to zero carries into the
		/// byte before it, so ...05 FF becomes ...06 00.
		/// </summary>
		internal void IncreaseCounter(ref byte[] iv)
		{
			for(int i = 15; i >= 0; i--)
			{
				if(++iv[i] != 0) break;
			}
		}
		internal override void Encrypt(ref byte[] clearText, ref byte[] cipherText)
		{
			uint j = 0;
			byte[] wk = new byte[16];
			int clr, enc;
			// The output array must be at least as long as the input.
			int clrLength = clearText.Length;
			int i = 0;
			while(clrLength-- > 0)
			{
				// Every 16 bytes, starting at each call's first byte, a fresh keystream block is
				// made and the counter is stepped.
				if(j == 0)
				{
					rijndaelEncrypt(ctx.enc.ek, ctx.enc.Nr, ref ctx.iv, ref wk, 0);
					IncreaseCounter(ref ctx.iv);
				}
				clr = clearText[i];
				enc = wk[j];
				clr^= enc;
				cipherText[i] = (byte)clr;
				i++;
				j = (++j % 16);
			}
		}

		internal override void Decrypt(ref byte[] cipherText, ref byte[] clearText)
		{
			uint j = 0;
			byte[] wk = new byte[16];
			int clr, enc;
			int clrLength = cipherText.Length;
			int i = 0;
			while(clrLength-- > 0)
			{
				if(j == 0)
				{
					rijndaelEncrypt(ctx.dec.ek, ctx.dec.Nr, ref ctx.iv, ref wk, 0);
					IncreaseCounter(ref ctx.iv);
				}
				enc = cipherText[i];
				clr = wk[j];
				enc^= clr;
				clearText[i] = (byte)enc;
				i++;
				j = (++j % 16);
			}
		}
	}
	internal class CipherAes192ctr: CipherAes128ctr
	{
		internal CipherAes192ctr()
		{
			Name="AES192ctr";
			KeyLen=24;
		}
	}
	internal class CipherAes256ctr: CipherAes128ctr
	{
		internal CipherAes256ctr()
		{
			Name="AES256ctr";
			KeyLen=32;
		}
	}
}
