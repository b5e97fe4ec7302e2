using System;
using System.Security.Cryptography;

namespace SecureSockets
{
    /// <summary>
    /// Base for the license key kinds. Every virtual member here returns false, null or an empty
    /// result. A kind that leaves one out therefore reports a failed parse or check instead of
    /// throwing.
    /// </summary>
    abstract class LicenseKeyBase
    {
        internal string KeyPrefix;
        internal const int FormatOne = 1;
        internal const int FormatTwo = 2;

        internal LicenseKeyBase()
        {
            KeyPrefix = Localization.StringTable.GetString56();
        }

        internal static byte[] ComputeSha1Range(ref byte[] data, int offset, int count)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            return sha1.ComputeHash(data, offset, count);
        }

        internal static byte[] ComputeSha1(ref byte[] data)
        {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            return sha1.ComputeHash(data);
        }

        internal static byte[] ComputeSha1Of(WebFrameBuffer buffer)
        {
            byte[] data = buffer.B(buffer.A());
            return ComputeSha1(ref data);
        }

        internal string FormatTagged(string tag, M value)
        {
            byte[] encoded = new byte[value.d() * 2];
            int length = value.A(encoded);
            string text = Convert.ToBase64String(encoded, 0, length);
            return Localization.StringTable.GetString57() + tag + Localization.StringTable.GetString58() + text + Localization.StringTable.GetString59() + tag + Localization.StringTable.GetString58();
        }

        internal virtual bool TryParseField(string name, string value)
        {
            return false;
        }

        internal virtual bool VerifySignature(ref byte[] data, ref byte[] signature)
        {
            return false;
        }

        internal virtual bool TryReadParams(ref WebFrameBuffer buffer)
        {
            return false;
        }

        internal virtual bool TryReadParamsAlt(ref WebFrameBuffer buffer)
        {
            return false;
        }

        internal virtual bool TryReadPrivateParts(ref WebFrameBuffer buffer)
        {
            return false;
        }

        internal virtual WebFrameBuffer BuildPublicBlob()
        {
            return null;
        }

        internal virtual WebFrameBuffer BuildPublicBlobAlt()
        {
            return null;
        }

        internal virtual WebFrameBuffer BuildPrivateBlob()
        {
            return null;
        }

        internal virtual bool MatchesTrailer(byte[] data)
        {
            return false;
        }

        internal virtual byte[] SignData(ref byte[] data, int offset, int count, int flags)
        {
            return null;
        }

        /// <summary>
        /// This uses BuildPublicBlobAlt, not BuildPublicBlob. For RsaLicenseKey the two write their
        /// fields in different orders, so the bytes in this string cannot be read back with
        /// TryReadParams.
        /// </summary>
        internal string ToKeyString()
        {
            WebFrameBuffer buffer = this.BuildPublicBlobAlt();
            string prefix = KeyPrefix + Localization.StringTable.GetString60();
            byte[] blob = new byte[buffer.A()];
            Array.Copy(buffer.ji, buffer.jj, blob, 0, buffer.A());
            return prefix + Convert.ToBase64String(blob);
        }

        /// <summary>
        /// A break string goes after every 70th character. With 140 characters there is a break
        /// after 70 and one after 140, and nothing more is added. With 100 characters there is a
        /// break after 70, and the closing break below is added after 100.
        /// </summary>
        internal virtual string ToLineWrappedKeyString()
        {
            WebFrameBuffer buffer = this.BuildPublicBlobAlt();
            string result = Localization.StringTable.GetString61();
            byte[] blob = new byte[buffer.A()];
            Array.Copy(buffer.ji, buffer.jj, blob, 0, buffer.A());
            string encoded = Convert.ToBase64String(blob);
            bool lineEnded = false;
            for (int index = 0; index < encoded.Length; index++)
            {
                lineEnded = false;
                result += encoded.Substring(index, 1);
                // True at indexes 69, 139, 209 and so on.
                if (index % 70 == 69)
                {
                    lineEnded = true;
                    result += Localization.StringTable.GetString62();
                }
            }
            // Without this flag the text could end with two breaks, or with none when its length
            // is not a multiple of 70.
            if (!lineEnded)
            {
                result += Localization.StringTable.GetString62();
            }
            result += Localization.StringTable.GetString63();
            return result;
        }

        internal virtual void SetOwner(string owner)
        {
        }

        internal virtual string FormatDisplay(bool includePrivate)
        {
            return Localization.StringTable.GetString27();
        }
    }

    /// <summary>
    /// Holds five values. FourthValue is kept out of BuildPublicBlob and out of the display unless
    /// includePrivate is set. It arrives only through TryReadPrivateParts or TryParseField.
    /// </summary>
    class EcKeyLicense : LicenseKeyBase
    {
        struct EcKeyParts
        {
            internal M FirstValue;
            internal M SecondValue;
            internal M ThirdValue;
            internal M FourthValue;
            internal M FifthValue;
        }
        EcKeyParts parts;

        internal EcKeyLicense()
        {
            KeyPrefix = Localization.StringTable.GetString53();
        }

        internal override bool TryReadParamsAlt(ref WebFrameBuffer buffer)
        {
            return TryReadParams(ref buffer);
        }

        /// <summary>
        /// A malformed Base64 value throws FormatException. A name that matches nothing is ignored.
        /// The method returns false in every case, so a match shows only in the stored parts.
        /// </summary>
        internal override bool TryParseField(string name, string value)
        {
            byte[] temp = Convert.FromBase64String(value);
            WebFrameBuffer temp2 = new WebFrameBuffer();
            temp2.A((long)temp.Length);
            temp2.A(ref temp);
            string key = name.ToLower();
            if (key == Localization.StringTable.GetString319())
            {
                parts.FirstValue = temp2.E();
            }
            else if (key == Localization.StringTable.GetString320())
            {
                parts.SecondValue = temp2.E();
            }
            else if (key == Localization.StringTable.GetString321())
            {
                parts.ThirdValue = temp2.E();
            }
            else if (key == Localization.StringTable.GetString322())
            {
                // The slots do not follow their declaration order. This name fills FifthValue and
                // the next one fills FourthValue.
                parts.FifthValue = temp2.E();
            }
            else if (key == Localization.StringTable.GetString323())
            {
                parts.FourthValue = temp2.E();
            }
            return false;
        }

        /// <summary>
        /// The read order First, Second, Third, Fifth must match the write order in
        /// BuildPublicBlob. If any value is missing, the result is false, but the slots already
        /// read stay set.
        /// </summary>
        internal override bool TryReadParams(ref WebFrameBuffer buffer)
        {
            if (buffer.d() != Localization.StringTable.GetString53())
            {
                return false;
            }
            parts.FirstValue = buffer.E();
            parts.SecondValue = buffer.E();
            parts.ThirdValue = buffer.E();
            parts.FifthValue = buffer.E();
            if (parts.FirstValue == null || parts.SecondValue == null ||
                parts.ThirdValue == null || parts.FifthValue == null)
            {
                return false;
            }
            return true;
        }

        internal override bool TryReadPrivateParts(ref WebFrameBuffer buffer)
        {
            parts.FourthValue = buffer.E();
            if (parts.FourthValue == null)
            {
                return false;
            }
            return true;
        }

        internal override WebFrameBuffer BuildPublicBlobAlt()
        {
            return BuildPublicBlob();
        }

        /// <summary>
        /// Keep this order in step with TryReadParams, which reads the fields back one by one.
        /// </summary>
        internal override WebFrameBuffer BuildPublicBlob()
        {
            // return the portion that is not secret
            WebFrameBuffer blob = new WebFrameBuffer();
            blob.B(Localization.StringTable.GetString53());
            blob.A(parts.FirstValue);
            blob.A(parts.SecondValue);
            blob.A(parts.ThirdValue);
            blob.A(parts.FifthValue);
            return blob;
        }

        internal override WebFrameBuffer BuildPrivateBlob()
        {
            // return the secret portion
            WebFrameBuffer blob = new WebFrameBuffer();
            blob.A(parts.FourthValue);
            return blob;
        }

        internal override bool VerifySignature(ref byte[] data, ref byte[] signature)
        {
            EcKeyParts temp = parts;
            if (temp.FirstValue == null)
            {
                return false;
            }
            M pTemp1, temp2, temp3, temp5, temp6, temp7, temp8;
            WebFrameBuffer temp4 = new WebFrameBuffer();
            temp4.A(ref signature);
            // Accepts both shapes that SignData produces. One is the bare 40 bytes made when flag
            // 2 is set. The other is the 55-byte form, whose 15-byte header must carry a name of
            // length 7 equal to the key name.
            if (temp4.A() != 40)
            {
                int temp9 = 0;
                string tempA = temp4.A(ref temp9);
                if (tempA == null || tempA == Localization.StringTable.GetString27() ||
                    temp9 != 7 || tempA != Localization.StringTable.GetString53())
                {
                    return false;
                }
                temp4.A(4);
            }
            // The signature body is two 20-byte values back to back. The first is kept to be
            // compared at the end. The second feeds the computation.
            pTemp1 = M.A(ref temp4.ji, temp4.jj, 20);
            if (pTemp1 == null)
            {
                return false;
            }
            temp4.A(20);
            temp2 = M.A(ref temp4.ji, temp4.jj, 20);
            if (temp2 == null)
            {
                return false;
            }
            temp4.A(20);
            temp3 = temp2.b();
            temp3.a(temp.SecondValue);
            byte[] tempB = ComputeSha1(ref data);
            temp5 = M.A(ref tempB).b();
            temp5.A(temp5, temp3, temp.SecondValue);
            temp6 = pTemp1.b();
            temp6.A(temp6, temp3, temp.SecondValue);
            M tempC = temp.ThirdValue.b();
            tempC.A(temp5, temp.FirstValue);
            temp8 = temp.FifthValue.b();
            temp8.A(temp6, temp.FirstValue);
            temp7 = tempC.b();
            temp7.A(temp7, temp8, temp.FirstValue);
            M tempD = temp7.b();
            tempD.A(temp7, M.a(), temp.SecondValue);
            // The signature holds only when the computed value equals the first 20-byte value.
            if (tempD.CompareTo(pTemp1) == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This hides the SHA-1 helper in the base class and returns 64 bytes of SHA-512. Inside
        /// this class the bare name binds here, and only the random value in SignData goes through
        /// it.
        /// </summary>
        internal static byte[] ComputeSha1Range(ref byte[] data, int offset, int count)
        {
            SHA512Managed sha512 = new SHA512Managed();
            return sha512.ComputeHash(data, offset, count);
        }

        internal override byte[] SignData(ref byte[] data, int offset, int count, int flags)
        {
            M k, temp2, temp3, temp5, temp6;
            byte[] temp4;
            int i;

            // The class name is written out so that this call gets the 20-byte SHA-1 of the base
            // class, which the 20 passed to M.A below expects, rather than the SHA-512 version in
            // this class.
            byte[] temp = LicenseKeyBase.ComputeSha1Range(ref data, offset, count);
            RNGCryptoServiceProvider tempP = new RNGCryptoServiceProvider();
            // 64 random bytes are hashed to 64 bytes, and all 64 are handed to M.A.
            byte[] tempB = new byte[64];
            tempP.GetBytes(tempB);
            tempB = ComputeSha1Range(ref tempB, 0, tempB.Length);
            k = M.c(M.A(ref tempB, 0, 64), parts.SecondValue);
            M tempA = parts.ThirdValue.b();
            tempA.A(k, parts.FirstValue);
            temp2 = tempA.b();
            temp2 = M.c(tempA, parts.SecondValue);
            temp3 = M.A(ref temp, 20);
            M temp7 = k.b();
            temp7.a(parts.SecondValue);
            temp5 = M.B(parts.FourthValue.oc, temp2.oc, temp3.oc);
            temp6 = M.a(temp7.oc, temp5.oc, parts.SecondValue.oc);
            // Layout: bytes 0-3 and 11-14 hold the lengths written by b.A. Bytes 4-10 hold the
            // seven-byte name, 15-34 the first value and 35-54 the second.
            temp4 = new byte[55];   // 15 + 20 + 20
            for (i = 0; i < 20; i++)
            {
                temp4[15 + i] = (byte)temp2.a(19 - i);
                temp4[35 + i] = (byte)temp6.a(19 - i);
            }
            // When bit 1 of flags (the value 2) is set, the output is the bare 40 bytes, which
            // VerifySignature recognises by length alone.
            if ((flags & 2) > 0)
            {
                temp4 = new byte[40];// 20 + 20
                for (i = 0; i < 20; i++)
                {
                    temp4[i] = (byte)temp2.a(19 - i);
                    temp4[20 + i] = (byte)temp6.a(19 - i);
                }
            }
            else
            {
                // the 4-byte-sigstring-length included header
                b.A(7L, temp4, 0);		// sigstring len
                System.Text.Encoding.ASCII.GetBytes(Localization.StringTable.GetString53(),
                    0, 7, temp4, 4);	// sigstring
                b.A(40L, temp4, 11);	// sigstring bn_len
            }
            return temp4;
        }

        internal override string FormatDisplay(bool includePrivate)
        {
            string temp = Localization.StringTable.GetString324();
            temp += FormatTagged(Localization.StringTable.GetString325(), parts.FirstValue);
            temp += FormatTagged(Localization.StringTable.GetString326(), parts.SecondValue);
            temp += FormatTagged(Localization.StringTable.GetString327(), parts.ThirdValue);
            temp += FormatTagged(Localization.StringTable.GetString328(), parts.FifthValue);
            if (includePrivate)
            {
                temp += FormatTagged(Localization.StringTable.GetString329(), parts.FourthValue);
            }
            temp += Localization.StringTable.GetString330();
            return temp;
        }
    }

    /// <summary>
    /// RSA-style license key. The modulus and exponent are public. The six remaining parts are
    /// private and are shown only when includePrivate is set.
    /// </summary>
    class RsaLicenseKey : LicenseKeyBase
    {
        internal struct RsaKeyParts
        {
            internal M PublicExponent;
            internal M Modulus;
            internal M PrimeP;
            internal M PrimeQ;
            internal M ExponentP;
            internal M ExponentQ;
            internal M Coefficient;
            internal M PrivateExponent;
        }
        internal RsaKeyParts keyParts;

        /// <summary>
        /// These 16 bytes sit between the run of 0xff bytes and the 20-byte hash in both SignData
        /// and VerifySignature. prefixLength caches their count.
        /// </summary>
        static byte[] DigestPrefix = {
		    0x00, 0x30, 0x21, 0x30, 0x09, 0x06, 0x05,
		    0x2b, 0x0e, 0x03, 0x02, 0x1a, 0x05, 0x00,
		    0x04, 0x14
	    };
        int prefixLength;

        internal RsaLicenseKey()
        {
            KeyPrefix = Localization.StringTable.GetString52();
            prefixLength = DigestPrefix.Length;
        }

        /// <summary>
        /// Field names are lowercased before the match. The names also used by EcKeyLicense fill
        /// different slots here. The result is false in every case.
        /// </summary>
        internal override bool TryParseField(string name, string value)
        {
            byte[] temp = Convert.FromBase64String(value);
            WebFrameBuffer temp2 = new WebFrameBuffer();
            temp2.A((long)temp.Length);
            temp2.A(ref temp);
            string key = name.ToLower();
            if (key == Localization.StringTable.GetString331())
            {
                keyParts.Modulus = temp2.E();
            }
            else if (key == Localization.StringTable.GetString332())
            {
                keyParts.PublicExponent = temp2.E();
            }
            else if (key == Localization.StringTable.GetString333())
            {
                keyParts.PrimeP = temp2.E();
            }
            else if (key == Localization.StringTable.GetString319())
            {
                keyParts.PrimeQ = temp2.E();
            }
            else if (key == Localization.StringTable.GetString320())
            {
                keyParts.ExponentP = temp2.E();
            }
            else if (key == Localization.StringTable.GetString334())
            {
                keyParts.ExponentQ = temp2.E();
            }
            else if (key == Localization.StringTable.GetString335())
            {
                keyParts.Coefficient = temp2.E();
            }
            else if (key == Localization.StringTable.GetString336())
            {
                keyParts.PrivateExponent = temp2.E();
            }
            return false;
        }

        /// <summary>
        /// This reads the modulus first, matching BuildPublicBlob. TryReadParamsAlt reads the
        /// exponent first, matching BuildPublicBlobAlt. A buffer must be read with the partner of
        /// the method that wrote it.
        /// </summary>
        internal override bool TryReadParams(ref WebFrameBuffer buffer)
        {
            if (buffer.d() != Localization.StringTable.GetString52())
            {
                return false;
            }
            keyParts.Modulus = buffer.E();
            keyParts.PublicExponent = buffer.E();
            if (keyParts.PublicExponent == null || keyParts.Modulus == null)
            {
                return false;
            }
            return true;
        }

        internal override bool TryReadParamsAlt(ref WebFrameBuffer buffer)
        {
            if (buffer.d() != Localization.StringTable.GetString52())
            {
                return false;
            }
            keyParts.PublicExponent = buffer.E();
            keyParts.Modulus = buffer.E();
            if (keyParts.PublicExponent == null || keyParts.Modulus == null)
            {
                return false;
            }
            return true;
        }

        internal override bool TryReadPrivateParts(ref WebFrameBuffer buffer)
        {
            keyParts.PrimeP = buffer.E();
            keyParts.PrimeQ = buffer.E();
            keyParts.ExponentP = buffer.E();
            keyParts.ExponentQ = buffer.E();
            keyParts.Coefficient = buffer.E();
            keyParts.PrivateExponent = buffer.E();
            if (keyParts.PrimeP == null || keyParts.PrimeQ == null || keyParts.ExponentP == null ||
                keyParts.ExponentQ == null || keyParts.Coefficient == null || keyParts.PrivateExponent == null)
            {
                return false;
            }
            return true;
        }

        internal override WebFrameBuffer BuildPublicBlob()
        {
            // return the portion that is not secret
            WebFrameBuffer blob = new WebFrameBuffer();
            blob.B(Localization.StringTable.GetString52());
            blob.A(keyParts.Modulus);
            blob.A(keyParts.PublicExponent);
            return blob;
        }

        /// <summary>
        /// The exponent comes first. ToKeyString uses this order.
        /// </summary>
        internal override WebFrameBuffer BuildPublicBlobAlt()
        {
            WebFrameBuffer temp = new WebFrameBuffer();
            temp.B(Localization.StringTable.GetString52());
            temp.A(keyParts.PublicExponent);
            temp.A(keyParts.Modulus);
            return temp;
        }

        /// <summary>
        /// Keep this order in step with TryReadPrivateParts.
        /// </summary>
        internal override WebFrameBuffer BuildPrivateBlob()
        {
            // return the secret portion
            WebFrameBuffer blob = new WebFrameBuffer();
            blob.A(keyParts.PrimeP);
            blob.A(keyParts.PrimeQ);
            blob.A(keyParts.ExponentP);
            blob.A(keyParts.ExponentQ);
            blob.A(keyParts.Coefficient);
            blob.A(keyParts.PrivateExponent);
            return blob;
        }

        /// <summary>
        /// Keys whose size is below 768 are refused before the signature is read at all.
        /// </summary>
        internal override bool VerifySignature(ref byte[] data, ref byte[] signature)
        {
            WebFrameBuffer temp = new WebFrameBuffer();
            // check the size of keys first
            if (keyParts.Modulus.c() < 768)
            {
                // the security of RSA keys smaller than
                // 768 can not be guaranteed
                return false;
            }

            temp.A(ref signature);
            if (temp.d() != Localization.StringTable.GetString52())
            {
                return false;
            }
            int i, j;
            M pTemp1 = temp.E();
            if (pTemp1 == null)
            {
                return false;
            }
            pTemp1.A(keyParts.PublicExponent, keyParts.Modulus);      // do encryption

            // verification
            bool ok = true;
            // For a 1024-bit modulus k = 128, and for a 1023-bit one k = 128 as well.
            int k = (keyParts.Modulus.c() + 7) / 8;
            // first : 0x0001
            if (pTemp1.a(k - 1) != 0)
            {
                ok = false;
            }
            if (pTemp1.a(k - 2) != 0x01)
            {
                ok = false;
            }
            // 0xff's
            for (i = k - 3; i >= 20 + prefixLength; i--)
            {
                if (pTemp1.a(i) != 0xff)
                {
                    ok = false;
                }
            }
            // Positions 35 down to 20 are compared with the table in its own order.
            i = 20 + prefixLength - 1;
            j = 0;
            while (i >= 20)
            {
                if (pTemp1.a(i) != DigestPrefix[j])
                {
                    ok = false;
                }
                i--;
                j++;
            }
            // comparing the sha-1 hash
            System.Security.Cryptography.SHA1CryptoServiceProvider Sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            byte[] tempB = Sha1.ComputeHash(data, 0, data.Length);
            // Positions 0 to 19 are compared with hash bytes 19 to 0, so the last hash byte sits
            // at position 0.
            i = 19;
            while (i >= 0)
            {
                if (pTemp1.a(19 - i) != tempB[i])
                {
                    ok = false;
                }
                i--;
            }
            // Every check runs even after one fails. The result is true only if none of them
            // failed.
            return ok;
        }

        internal override byte[] SignData(ref byte[] data, int offset, int count, int flags)
        {
            RsaKeyParts temp = keyParts;
            int m;
            byte[] pTemp1;
            int index;
            int prefixIndex;
            M result = null;
            byte[] temp2 = ComputeSha1Range(ref data, offset, count);
            // begin the byte signature procedure
            m = (temp.Modulus.c() - 1) / 8;
            pTemp1 = new byte[m];
            pTemp1[0] = 1;
            index = 1;
            /* now we add additional padding */
            for (; index < m - 20 - prefixLength; index++)
            {
                pTemp1[index] = 0xff;
            }
            index = m - 20 - prefixLength;
            prefixIndex = 0;
            while (index < m - 20)
            {
                pTemp1[index] = DigestPrefix[prefixIndex];
                index++;
                prefixIndex++;
            }
            index = m - 20;
            prefixIndex = 0;
            while (index < m)
            {
                pTemp1[index] = temp2[prefixIndex];
                index++; prefixIndex++;
            }
            // do encryption
            result = M.A(ref pTemp1).b();
            result.A(temp.PrimeP, temp.Modulus);

            // The length is recomputed from the result, and 15 header bytes come before it. A
            // 128-byte result gives 143 bytes in all.
            m = (result.c() + 7) / 8;
            pTemp1 = new byte[m + 15];
            b.A(7L, pTemp1, 0);		// sigstring len
            System.Text.Encoding.ASCII.GetBytes(Localization.StringTable.GetString52(),
                0, 7, pTemp1, 4);	// sigstring
            b.A((long)m, pTemp1, 11);	// sigstring bn_len
            for (index = 0; index < m; index++)
            {
                pTemp1[15 + index] = (byte)result.a(m - 1 - index);
            }
            return pTemp1;
        }

        /// <summary>
        /// The bytes built from PublicExponent must end data. The bytes built from Modulus must end
        /// two bytes before those start, and the two bytes between are not checked. Example: data
        /// of 200 bytes, 3 exponent bytes and 129 modulus bytes. The exponent bytes are at 197-199
        /// and the modulus bytes at 66-194. Data shorter than both runs plus two throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal override bool MatchesTrailer(byte[] data)
        {
            int p = data.Length;
            WebFrameBuffer temp = new WebFrameBuffer();
            temp.A(keyParts.PublicExponent);
            temp.c();
            int q = p - temp.A();
            int r;
            for (r = 0; r < temp.A(); r++)
            {
                p--;
                if (temp.ji[temp.jj + r] != data[q + r])
                {
                    return false;
                }
            }
            p -= 2;
            temp.a();
            temp.A(keyParts.Modulus);
            temp.c();
            r = p - temp.A();
            for (int s = 0; s < temp.A(); s++)
            {
                p--;
                if (temp.ji[temp.jj + s] != data[r + s])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The private parts follow in the order PrimeQ, ExponentP, ExponentQ, Coefficient,
        /// PrivateExponent, PrimeP.
        /// </summary>
        internal override string FormatDisplay(bool includePrivate)
        {
            string temp = Localization.StringTable.GetString337();
            temp += FormatTagged(Localization.StringTable.GetString338(), keyParts.Modulus);
            temp += FormatTagged(Localization.StringTable.GetString339(), keyParts.PublicExponent);
            if (includePrivate)
            {
                temp += FormatTagged(Localization.StringTable.GetString325(), keyParts.PrimeQ);
                temp += FormatTagged(Localization.StringTable.GetString326(), keyParts.ExponentP);
                temp += FormatTagged(Localization.StringTable.GetString340(), keyParts.ExponentQ);
                temp += FormatTagged(Localization.StringTable.GetString341(), keyParts.Coefficient);
                temp += FormatTagged(Localization.StringTable.GetString342(), keyParts.PrivateExponent);
                temp += FormatTagged(Localization.StringTable.GetString343(), keyParts.PrimeP);
            }
            temp += Localization.StringTable.GetString344();
            return temp;
        }
    }
}
