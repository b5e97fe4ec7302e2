/*
 * Defines HMAC variants for SSH message authentication. Each constructor only fills fields of the
 * Mac base: the key length and MAC length in bytes, the algorithm name in sid (set by every class
 * except the MD5 one), and the System.Security.Cryptography HMAC instance that computes the tag.
 */
using System.Security.Cryptography;
using Ssh.Core;

namespace App.Cryptography
{
    internal class HmacMd5Algorithm : Mac
    {
        internal HmacMd5Algorithm() : base()
        {
            key_len = 16;
            this.mac_len = 16;
            m_hmac = new HMACMD5();
        }
    }

    internal class HmacSha1Algorithm : Mac
    {
        private HashAlgorithm sha1 = new SHA1CryptoServiceProvider();

        public HmacSha1Algorithm() : base()
        {
            // For plain SHA-1 HMAC, the key length equals the 20-byte digest size.
            key_len = this.mac_len = 20;
            sid = "hmac-sha1";
            m_hmac = new HMACSHA1();
        }

        internal virtual byte[] ComputeHash(ref byte[] b)
        {
            return sha1.ComputeHash(b);
        }
    }

    internal class HmacSha1Truncated96Algorithm : Mac
    {
        public HmacSha1Truncated96Algorithm()
        {
            // 12 bytes is 96 bits, fewer than the 20 bytes HMACSHA1 produces, while the key stays
            // at the full 20 bytes.
            mac_len = 12;
            key_len = 20;
            sid = "hmac-sha1-96";
            m_hmac = new HMACSHA1();
        }
    }

    internal class HmacSha256Algorithm : Mac
    {
        internal HmacSha256Algorithm()
        {
            key_len = 32;
            mac_len = 32;
            sid = "hmac-sha2-256";
            m_hmac = new HMACSHA256();
        }
    }

    internal class HmacSha1EtmAlgorithm : Mac
    {
        internal HmacSha1EtmAlgorithm()
        {
            key_len = 20;
            mac_len = 20;
            sid = "hmac-sha1-etm@openssh.com";
            m_hmac = new HMACSHA1();

            // Only the three etm classes set isETM. Their key and MAC lengths and HMAC types
            // otherwise match the plain class for the same hash.
            isETM = true;
        }
    }

    internal class HmacSha256EtmAlgorithm : Mac
    {
        internal HmacSha256EtmAlgorithm()
        {
            key_len = 32;
            mac_len = 32;
            sid = "hmac-sha2-256-etm@openssh.com";
            m_hmac = new HMACSHA256();

            isETM = true;
        }
    }

    internal class HmacSha512EtmAlgorithm : Mac
    {
        internal HmacSha512EtmAlgorithm()
        {
            key_len = 64;
            mac_len = 64;
            sid = "hmac-sha2-512-etm@openssh.com";
            m_hmac = new HMACSHA512();

            isETM = true;
        }
    }

    internal class HmacSha512Algorithm : Mac
    {
        internal HmacSha512Algorithm()
        {
            key_len = 64;
            mac_len = 64;
            sid = "hmac-sha2-512";
            m_hmac = new HMACSHA512();
        }
    }
}
