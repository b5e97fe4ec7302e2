namespace Core
{
	//	zlib stream for SSH compression over BouncyCastle's ZStream: one stream runs on across
	//	packets, each packet ends with a partial flush. The names are those of the SFTP engine's
	//	own ZStream.
	class ZStream
	{
		private Org.BouncyCastle.Utilities.Zlib.ZStream z = new Org.BouncyCastle.Utilities.Zlib.ZStream();

		internal byte[] NextIn { get { return z.next_in; } set { z.next_in = value; } }
		internal int NextInIndex { get { return z.next_in_index; } set { z.next_in_index = value; } }
		internal int AvailIn { get { return z.avail_in; } set { z.avail_in = value; } }
		internal byte[] NextOut { get { return z.next_out; } set { z.next_out = value; } }
		internal int NextOutIndex { get { return z.next_out_index; } set { z.next_out_index = value; } }
		internal int AvailOut { get { return z.avail_out; } set { z.avail_out = value; } }

		//	inflateInit / inflateEnd / inflate
		internal int InitializeInflate() { return z.inflateInit(); }
		internal int EndInflate() { return z.inflateEnd(); }
		internal int Inflate(int flush) { return z.inflate(flush); }

		//	deflateInit / deflateEnd / deflate
		internal int InitializeDeflate(int level) { return z.deflateInit(level); }
		internal int EndDeflate() { return z.deflateEnd(); }
		internal int Deflate(int flush) { return z.deflate(flush); }

		//	Drops the buffers of the last packet
		internal void Reset()
		{
			z.next_in = z.next_out = null;
			z.next_in_index = z.avail_in = z.next_out_index = z.avail_out = 0;
		}
	}
}
