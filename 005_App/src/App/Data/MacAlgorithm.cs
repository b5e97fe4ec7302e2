using System.Security.Cryptography;

using App.Strings;

namespace App.Data
{
	// Message Authentication Generator base
	//     All message auth classes should derive from this class.
    internal class MacAlgorithm
	{
		internal string Label = StringTable.CachedText114();
        internal int Counter; 
        internal int Mode;
		// Underlying hash algorithm used by this MAC
        protected HMAC Hmac;
        internal bool IsKeyed;


		// constructor
        internal MacAlgorithm()
        {
            Mode = 0;
            Counter = 0;
			IsKeyed = false;
        }

        internal virtual void SetKey(ref byte[] key)
		{
			// A private copy is handed to the HMAC so later changes to the caller's array cannot
			// alter the key.
			byte[] copy = new byte[key.Length];
			System.Array.Copy(key, copy, key.Length);
			Hmac.Key = copy;
		}
		internal virtual byte[] ComputeMac(uint sequence, ref byte[] data)
		{
			return ComputeMac(sequence, ref data, 0, data.Length);
		}
		internal virtual byte[] ComputeMac(uint sequence, ref byte[] data, int offset, int length)
		{
			// The MAC input is four bytes built from the sequence number followed by the data
			// slice; e.g. a length of 10 gives a 14-byte message.
			byte[] message = new byte[ 4 + length ];

			System.Array.Copy(BufferWriter.A(sequence), message, 4);
			System.Array.Copy(data, offset, message, 4, length);
			return Hmac.ComputeHash(message);
		}
    }
}
