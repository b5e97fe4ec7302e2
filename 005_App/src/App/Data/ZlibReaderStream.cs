using System.IO;

using App.Strings;

namespace App.Data
{
	/// <summary>
	/// The Stream overrides are stubs: Read returns 0, Write does nothing, and Length and Position
	/// are always 0. Data moves only through ReadBlock and ReadByte.
	/// </summary>
	internal class ZlibReaderStream : Stream
	{
		protected ZStream Engine = new ZStream();
		protected int CompressionLevel = s.d;
		protected const int BufferSize = 512;
		protected bool IsCompressing;
		protected Stream BaseStream;
		protected byte[] InputBuffer = new byte[512];
		protected byte[] SingleByte = new byte[1];
		private bool EndOfInput;

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { return 0; } }
		public override long Position { get { return 0; } set { } }
		public override void Flush()
		{ }

		public override int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}
		public override void Write(byte[] buffer, int offset, int count)
		{ }
		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0L;
		}
		public override void SetLength(long value)
		{ }

		public ZlibReaderStream(Stream stream) : this(stream, false)
        { }
        /// <summary>
        /// The input window starts empty, so the first ReadBlock fills it from the base stream.
        /// </summary>
        public ZlibReaderStream(Stream stream, bool noHeader)
        {
			BaseStream = stream;
			Engine.InitializeInflate(noHeader);
            IsCompressing = false;
            Engine.NextIn = InputBuffer;
            Engine.NextInIndex = 0;
            Engine.AvailIn = 0;
        }
		/// <summary>
		/// Built with a level, the same class compresses instead of inflating.
		/// </summary>
		public ZlibReaderStream(Stream stream, int level)
        {
            BaseStream = stream;
            Engine.InitializeDeflate(level);
            IsCompressing = true;
            Engine.NextIn = InputBuffer;
            Engine.NextInIndex = 0;
            Engine.AvailIn = 0;
        }
		/// <summary>
		/// new hides Stream.ReadByte, so calls through a Stream reference do not reach this method.
		/// </summary>
		public new int ReadByte()
        {
            if (ReadBlock(SingleByte, 0, 1) == -1)
				return -1;
            return (SingleByte[0]) & 0xFF;
        }

		/// <summary>
		/// Returns the number of bytes produced, or -1 at the end. It loops while nothing has been
		/// produced and the result is s.G.
		/// </summary>
		public int ReadBlock(byte[] buffer, int offset, int count)
        {
			if ( 0 == count ) return 0;

            Engine.NextOut = buffer;
            Engine.NextOutIndex = offset;
            Engine.AvailOut = count;
			int result;
            do
            {
                if (Engine.AvailIn == 0 && !EndOfInput)
                {
                    Engine.NextInIndex = 0;
                    Engine.AvailIn = BaseStream.Read(InputBuffer, 0, 512);
                    if (Engine.AvailIn == -1)
                    {
                        Engine.AvailIn = 0;
                        EndOfInput = true;
                    }
                }
                if (IsCompressing)
                {
                    result = Engine.Deflate(CompressionLevel);
                }
                else
                {
                    // CompressionLevel is passed as the flush argument of both Deflate and
                    // Inflate.
                    result = Engine.Inflate(CompressionLevel);
                }
                if (EndOfInput && result == s.j)
                    return -1;
                if (result != s.G && result != s.g)
                {
					throw new ProtocolException((IsCompressing ? StringTable.CachedText177() : StringTable.CachedText181()) + StringTable.CachedText178() + Engine.Message);
                }
                // At end of input or on s.g, producing no bytes counts as the end and gives -1
                // rather than 0.
                if (EndOfInput || result == s.g )
                {
                    if (Engine.AvailOut == count)
                        return -1;
                }
            }
            while (Engine.AvailOut == count && result == s.G);
            return (count - Engine.AvailOut);
        }
        public int GetCompressionLevel()
        {
            return CompressionLevel;
        }
        public void SetCompressionLevel(int level)
        {
            CompressionLevel = level;
        }
        public long GetTotalIn()
        {
            return Engine.TotalIn;
        }
        public long GetTotalOut()
        {
            return Engine.TotalOut;
        }
		public void CloseBaseStream()
        {
			BaseStream.Close();
        }
    }
}
