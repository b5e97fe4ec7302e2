/*
 * The none cipher: key and IV setters do nothing, encryption and decryption copy input to output
 * unchanged, and the packet length is the whole array; subclasses override these to apply a real
 * cipher.
 */
using System;
using System.Security.Cryptography; 

namespace Ssh.Core
{
	/// <summary>
	/// Base class for Cipher.
	/// </summary>
	internal class CipherEngine
	{
        internal string Name = "none";
        internal int BlockLength = 8, IvLength = 8;
        public int TagLength = 0;
        internal CipherEngine()
        {
        }
        internal virtual void SetIv(ref byte[] iv)
        {
        }
        internal virtual void SetKey(ref byte[] key)
        {
        }
        internal virtual void EncryptPacket(uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            // output must be at least as long as input.
            Array.Copy(input, output, input.Length);
        }
        internal virtual void DecryptPacket(uint sequenceNumber, ref byte[] input, ref byte[] output)
        {
            Array.Copy(input, output, input.Length);
        }
        internal virtual int GetPacketLength(uint sequenceNumber, ref byte[] packet)
        {
            return packet.Length;
        }
	}
}
