/*
 * HMAC for SSH packets: the MAC covers the 4-byte Put32Bit encoding of the packet sequence number,
 * followed by the packet bytes. The hmac field is assigned by subclasses, and SetKey hands it a
 * private copy of the key.
 */
using SolvaFen.Exceptions.SSH;
using SolvaFen.Security.Cryptography;

namespace Core
{
    class MacAlgorithm
    {
        protected System.Security.Cryptography.HMAC hmac = null;

        internal string MacName = "none";
        internal int Counter;
        internal int Index;
        internal bool IsStarted;
        internal string Name { get { return MacName; } }
        internal int KeySize { get { return Counter; } }

        internal MacAlgorithm()
        {
            this.Index = 0;
            Counter = 0;
            IsStarted = false;
        }

        internal virtual void SetKey(ref byte[] b)
        {
            byte[] bb = new byte[b.Length];
            System.Array.Copy(b, bb, b.Length);
            hmac.Key = bb;
        }

        internal virtual byte[] ComputeMac(uint sequence, ref byte[] buff)
        {
            return this.ComputeMacRange(sequence, ref buff, 0, buff.Length);
        }

        internal virtual byte[] ComputeMacRange(uint sequence, ref byte[] buff, int o, int l)
        {
            // For a 100-byte range the hashed input is 104 bytes: the 4 sequence bytes, then the
            // data starting at offset o.
            byte[] result = new byte[4 + l];
            byte[] seq = BitTransform.Put32Bit(sequence);
            System.Array.Copy(seq, result, 4);
            System.Array.Copy(buff, o, result, 4, l);
            return hmac.ComputeHash(result);
        }
    }
}
