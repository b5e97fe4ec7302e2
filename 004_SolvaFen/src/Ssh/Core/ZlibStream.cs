/*
 * Pulls bytes from a base stream into a 512-byte buffer and passes them through an S instance,
 * which either inflates or compresses them depending on the constructor. Decoded output is read
 * through ReadDecoded or ReadByte. The Stream overrides report zero and do nothing.
 */
namespace Ssh.Core
{
	using System.IO;

	internal class ZlibStream : Stream
	{
		private const int BufferSize = 512;

		private S inf;
		private int flushMode;
		private byte[] outbuf;
		private byte[] oneByte;
		private bool has_more_data;
		private Stream base_stream;
		private bool compress;

		public override bool CanRead {
			get { return true; }
		}

		public override bool CanSeek {
			get { return false; }
		}

		public override bool CanWrite {
			get { return false; }
		}

		public override long Length {
			get { return 0; }
		}

		public override long Position {
			get { return 0; }
			set {}
		}

		public override void Flush ()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return 0;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return 0;
		}

		public override void SetLength(long value)
		{
		}

		public ZlibStream (Stream s) : this (s, false)
		{
		}

		/// <summary>
		/// Sets up the decoding direction with inf.A(gzip). inf reads its input from outbuf, which
		/// starts empty.
		/// </summary>
		public ZlibStream (Stream s, bool gzip)
		{
			inf = new S ();
			flushMode = X.d;
			outbuf = new byte [BufferSize];
			oneByte = new byte [1];
			has_more_data = false;
			base_stream = s;
			inf.A (gzip);
			compress = false;
			inf.zx = outbuf;
			inf.zy = 0;
			inf.zz = 0;
		}

		/// <summary>
		/// Sets up the compressing direction with inf.B(level), so ReadDecoded calls inf.b.
		/// </summary>
		public ZlibStream (Stream s, int level)
		{
			inf = new S ();
			flushMode = X.d;
			outbuf = new byte [BufferSize];
			oneByte = new byte [1];
			has_more_data = false;
			base_stream = s;
			inf.B (level);
			compress = true;
			inf.zx = outbuf;
			inf.zy = 0;
			inf.zz = 0;
		}

		/// <summary>
		/// Returns -1 at end of data; otherwise masks the byte to the range 0–255.
		/// </summary>
		public new int ReadByte ()
		{
			if (ReadDecoded (oneByte, 0, 1) == -1)
				return -1;

			return oneByte [0] & 0xFF;
		}

		/// <summary>
		/// Sets inf.D to count, and it falls as output is written, so the result is count minus
		/// what is left: asking for 100 with 40 left gives 60. The buffer is refilled only when
		/// empty. The first empty read sets has_more_data, and from then on no more reads happen.
		/// The method returns -1 when that state or X.g produces nothing, and throws R on any code
		/// other than X.G or X.g.
		/// </summary>
		public int ReadDecoded(byte[] buffer, int offset, int count)
		{
			if (count == 0) return 0;
			inf.aab = buffer;
			inf.aac = offset;
			inf.D = count;

			while (true)
			{
				if ((inf.zz == 0) && !has_more_data)
				{
					inf.zy = 0;
					inf.zz = base_stream.Read(outbuf, 0, BufferSize);

					if (inf.zz <= 0)
					{
						inf.zz = 0;
						has_more_data = true;
					}
				}

				int err;

				if (compress)
					err = inf.b (flushMode);
				else
					err = inf.a (flushMode);

				if (has_more_data && err == X.j)
					return -1;

				if (err != X.G && err != X.g)
					throw new R ((compress ? "de" : "_in") + "flating: " + inf.aae);

				if ((has_more_data || err == X.g) && inf.D == count)
					return -1;

				if (inf.D != count || err != X.G)
					break;
			}

			return count - inf.D;
		}

		public int FlushMode()
		{
			return flushMode;
		}

		/// <summary>
		/// The value is passed to every a or b call in ReadDecoded.
		/// </summary>
		public void FlushMode(int level)
		{
			flushMode = level;
		}

		public long TotalIn()
		{
			return inf.aaa;
		}

		public long TotalOut()
		{
			return inf.aad;
		}

		public void CloseUnderlying()
		{
			base_stream.Close();
		}
	}
}
