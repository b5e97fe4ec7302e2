/*
 * Pass-through cipher named "none": Encrypt and Decrypt copy the input unchanged, and the output
 * length equals the input length. The virtual key and IV setters do nothing until a subclass
 * overrides them.
 */
namespace Core
{
    class CipherSuite
    {
        public string CipherName = "none";
        public int EncryptionBlockSize = 8;
        public int DecryptionBlockSize = 8;
        public int Padding = 0;
        public string Name { get { return CipherName; } }
        /// <summary>
        /// KeySize and IvSize are read from the block-size fields, so a subclass changes them by
        /// setting those fields.
        /// </summary>
        public int KeySize { get { return DecryptionBlockSize; } }
        public int IvSize { get { return EncryptionBlockSize; } }

        public CipherSuite()
        {
        }

        internal virtual void SetIv(ref byte[] iv)
        {
        }

        internal virtual void SetKey(ref byte[] key)
        {
        }

        internal virtual void Encrypt(uint sequence, ref byte[] input, ref byte[] output)
        {
            System.Array.Copy(input, output, input.Length);
        }

        internal virtual void Decrypt(uint sequence, ref byte[] input, ref byte[] output)
        {
            System.Array.Copy(input, output, input.Length);
        }

        internal virtual int GetOutputLength(uint sequence, ref byte[] input)
        {
            return input.Length;
        }
    }
}
