namespace Core
{
    class CipherSuite
    {
        public string CipherName = "none";
        public int EncryptionBlockSize = 8;
        public int DecryptionBlockSize = 8;
        public int Padding = 0;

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

        internal virtual void Decrypt(uint sequence, ref byte[] output, ref byte[] input)
        {
            System.Array.Copy(input, output, input.Length);
        }

        internal virtual int GetOutputLength(uint sequence, ref byte[] input)
        {
            return input.Length;
        }
    }
}
