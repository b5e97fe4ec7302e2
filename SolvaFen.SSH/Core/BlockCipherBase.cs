/*
 * Abstract base for block ciphers: a subclass supplies SetKey and the per-block EncryptBlock and
 * DecryptBlock, and can use the shared static helpers that pack and unpack 32-bit big-endian words
 * and copy or XOR byte ranges. Name is read straight from the Label field.
 */
namespace Core
{
    abstract class BlockCipherBase
    {
        public string Label;
        public string Name { get { return Label; } }
        public abstract void SetKey(byte[] key);
        public abstract void EncryptBlock(byte[] input, byte[] output);
        public abstract void DecryptBlock(byte[] input, byte[] output);

        public BlockCipherBase(byte[] key)
        {

        }

        //	Default constructor
        public BlockCipherBase()
        {

        }

        //	Static functions
        protected static int ReadBigEndianInt(byte[] b, int i)
        {
            // Bytes are combined most significant first, so 01 02 03 04 gives 0x01020304. A first
            // byte of 0x80 or more yields a negative int with the same bit pattern.
            return (b[i]<<24) + (b[i+1]<<16) + (b[i+2]<<8) + b[i+3];
        }
        protected static int[] ReadBigEndianPair(byte[] b, int i)
        {
            int[] ai = new int[2];
            ai[0] = ReadBigEndianInt(b, i);
            ai[1] = ReadBigEndianInt(b, i+4);
            return ai;
        }
        protected static byte[] WriteBigEndianInt(int i)
        {
            byte[] b = new byte[4];
            // 0xff000000 is a uint, so the mask is done in long and the top byte comes out as 0 to
            // 255 even when i is negative.
            b[0] = (byte)((i&0xff000000)>>24);
            b[1] = (byte)((i&0x00ff0000)>>16);
            b[2] = (byte)((i&0x0000ff00)>>8);
            b[3] = (byte)(i&0x000000ff);
            return b;
        }
        protected static byte[] WriteBigEndianPair(int[] i)
        {
            byte[] b = new byte[8];
            WriteBigEndianInt(i[0]).CopyTo(b, 0);
            WriteBigEndianInt(i[1]).CopyTo(b, 4);
            return b;
        }
        public static void CopyBytes(byte[] src, int srcOffset, byte[] dst, int dstOffset, int length)
        {
            for(int n=0; n<length; n++)
                dst[dstOffset + n] = src[srcOffset + n];
        }

        public static void XorBytes(byte[] x, int xOffset, byte[] y, int yOffset, byte[] dst, int dstOffset, int length)
        {
            for(int n=0; n<length; n++)
                dst[dstOffset + n] = (byte)(x[xOffset + n]^y[yOffset + n]);
        }
    }
}
