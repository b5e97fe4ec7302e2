using System;
using System.Security.Cryptography;
namespace Ssh.Core
{
	/// <summary>
	/// Base class for packet Message Authentication Code checksums.
	/// </summary>
	internal class MacAlgorithm
	{
        internal int MacLength;
        internal int DigestSize = 0;
        internal bool EncryptThenMac = false;
        internal string AlgorithmName = "none";
        protected System.Security.Cryptography.HMAC Hmac = null;
		internal MacAlgorithm()
		{
        }
        /// <summary>
        /// Initializes the key for the hasher.
        /// </summary>
        /// <param name="key">The secret key.</param>
        internal virtual void SetKey(ref byte[] key)
        {
            var w = new byte[key.Length];
            Array.Copy(key, w, key.Length);
            Hmac.Key = w;
        }

        /// <summary>
        /// Computes the checksum over a buffer using a sequence number and key.
        /// </summary>
        /// <param name="sequenceNum">Checksums are prepended with the sequence number, so this is required.</param>
        /// <param name="buffer">The buffer to compute the checksum over.</param>
        /// <returns>The requested checksum.</returns>
        internal virtual byte[] ComputeMac(uint sequenceNum, ref byte[] buffer)
        {
            return ComputeMacRange(sequenceNum, ref buffer, 0, buffer.Length);
        }
        /// <summary>
        /// Computes the checksum over a region of a buffer using a sequence number and key.
        /// </summary>
        /// <param name="sequenceNum">Checksums are prepended with the sequence number, so this is required.</param>
        /// <param name="buffer">The buffer to compute the checksum over.</param>
        /// <param name="offset">The start point for hashing the region.</param>
        /// <param name="count">The amount of bytes to hash.</param>
        /// <returns>The requested checksum.</returns>
        internal virtual byte[] ComputeMacRange(uint sequenceNum, ref byte[] buffer, int offset, int count)
        {
            var z = new byte[4 + count];
            var aa = SshWriter.A((long)sequenceNum);
            Array.Copy(aa, z, 4);
            Array.Copy(buffer, offset, z, 4, count);
            var ab = Hmac.ComputeHash(z);
            return ab;
        }
	}
}
