using System.IO;

using App.Strings;

namespace App.Data
{
    /// <summary>
    /// Push-style counterpart: data given to WriteBlock is processed and written to BaseStream in
    /// chunks of up to 512 bytes. The Stream overrides are stubs.
    /// </summary>
    internal class ZlibWriterStream : Stream
    {
		protected ZStream Engine = new ZStream();
		protected int CompressionLevel = s.d;
		protected const int BufferSize = 512;
		protected bool IsCompressing;
		protected Stream BaseStream;
		protected byte[] OutputBuffer = new byte[512];
		protected byte[] SingleByte = new byte[1];

		public override bool CanRead { get { return false; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return true; } }
		public override long Length { get { return 0; } }
		public override long Position { get { return 0; } set { } }
		public override void Flush()
		{ }

		public override int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}
		public override void Write(byte[]buffer, int offset, int count)
		{ }
		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0;
		}
		public override void SetLength(long value)
		{ }

        /// <summary>
        /// Without a level, the stream inflates.
        /// </summary>
        public ZlibWriterStream(Stream stream)
        {
			BaseStream = stream;
            Engine.InitializeInflate();
            IsCompressing = false;
        }
		public ZlibWriterStream(Stream stream, int level) : this(stream, level, false)
        { }
		public ZlibWriterStream(Stream stream, int level, bool noHeader)
        {
            BaseStream = stream;
            Engine.InitializeDeflate(level, noHeader);
            IsCompressing = true;
        }

		public void WriteByte(int value)
        {
            SingleByte[0] = (byte)value;
            WriteBlock(SingleByte, 0, 1);
        }
		/// <summary>
		/// The engine reads straight from the caller's buffer. The loop repeats while input remains
		/// or the 512-byte chunk was filled completely, since a full chunk can mean more output is
		/// pending.
		/// </summary>
		public void WriteBlock(byte[] buffer, int offset, int count)
        {
            if ( 0 == count ) return;
            Engine.NextIn = buffer;
            Engine.NextInIndex = offset;
            Engine.AvailIn = count;
            do
            {
                Engine.NextOut = OutputBuffer;
                Engine.NextOutIndex = 0;
                Engine.AvailOut = 512;
				int result;
                if (IsCompressing)
                {
                    result = Engine.Deflate(CompressionLevel);
                }
                else
                {
                    result = Engine.Inflate(CompressionLevel);
                }
                // Only s.G is accepted here; Finish also accepts s.g.
                if (result != s.G)
                {
					throw new ProtocolException((IsCompressing ? StringTable.CachedText177() : StringTable.CachedText176()) + StringTable.CachedText178() + Engine.Message);
                }
                // Only the bytes produced are written; e.g. 112 bytes of AvailOut left means 400
                // are written.
                BaseStream.Write(OutputBuffer, 0, 512 - Engine.AvailOut);
            }
            while (Engine.AvailIn > 0 || Engine.AvailOut == 0);
        }
		public int GetCompressionLevel()
        {
            return CompressionLevel;
        }
        public void SetCompressionLevel(int level)
        {
            CompressionLevel = level;
        }
        /// <summary>
        /// Drives the engine with flush code s.f until a chunk comes back less than full. Empty
        /// chunks are not written, and the base stream is flushed at the end.
        /// </summary>
        public void Finish()
        {
            do
            {
                Engine.NextOut = OutputBuffer;
                Engine.NextOutIndex = 0;
                Engine.AvailOut = 512;
				int result;
                if (IsCompressing)
                {
                    result = Engine.Deflate(s.f);
                }
                else
                {
                    result = Engine.Inflate(s.f);
                }
                if (result != s.g && result != s.G)
                {
					throw new ProtocolException((IsCompressing ? StringTable.CachedText177() : StringTable.CachedText176()) + StringTable.CachedText178() + Engine.Message);
                }
                if (512 - Engine.AvailOut > 0)
                    BaseStream.Write(OutputBuffer, 0, 512 - Engine.AvailOut);
            }
            while (Engine.AvailIn > 0 || Engine.AvailOut == 0);
            FlushBaseStream();
        }
        /// <summary>
        /// Ends the engine state and drops its buffers. Engine becomes null, so repeated calls just
        /// return, but GetTotalIn and GetTotalOut would then throw NullReferenceException.
        /// </summary>
        public void ReleaseEngine()
        {
            if (Engine == null)
                return;
            if (IsCompressing)
                Engine.EndDeflate();
            else
                Engine.EndInflate();
            Engine.ReleaseBuffers();
            Engine = null;
        }
        /// <summary>
        /// An IOException from Finish is swallowed so the engine and base stream are still
        /// released. Other exceptions propagate after the finally block has run.
        /// </summary>
        public void CloseStreams()
        {
            try
            {
                Finish();
            }
            catch (System.IO.IOException)
            { }
            finally 
            {
                ReleaseEngine();
                BaseStream.Close();
				BaseStream = null;
			}
		}
		public long GetTotalIn()
        {
            return Engine.TotalIn;
        }
		public long GetTotalOut()
        {
            return Engine.TotalOut;
        }
		public void FlushBaseStream()
        {
            BaseStream.Flush();
        }
	}
}
