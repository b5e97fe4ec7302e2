namespace Core
{
	//	zlib stream for SSH compression over BouncyCastle's ZStream: one stream runs on across
	//	packets, each packet ends with a partial flush. Field and method names are those
	//	TransportBase uses.
	class m
	{
		private Org.BouncyCastle.Utilities.Zlib.ZStream z = new Org.BouncyCastle.Utilities.Zlib.ZStream();

		internal byte[] ui { get { return z.next_in; } set { z.next_in = value; } }
		internal int uj { get { return z.next_in_index; } set { z.next_in_index = value; } }
		internal int uk { get { return z.avail_in; } set { z.avail_in = value; } }
		internal byte[] um { get { return z.next_out; } set { z.next_out = value; } }
		internal int un { get { return z.next_out_index; } set { z.next_out_index = value; } }
		internal int D { get { return z.avail_out; } set { z.avail_out = value; } }

		//	inflateInit / inflateEnd / inflate
		internal int A() { return z.inflateInit(); }
		internal int a() { return z.inflateEnd(); }
		internal int a(int flush) { return z.inflate(flush); }

		//	deflateInit / deflateEnd / deflate
		internal int B(int level) { return z.deflateInit(level); }
		internal int b() { return z.deflateEnd(); }
		internal int b(int flush) { return z.deflate(flush); }

		//	Drops the buffers of the last packet
		internal void Reset()
		{
			z.next_in = z.next_out = null;
			z.next_in_index = z.avail_in = z.next_out_index = z.avail_out = 0;
		}
	}
}
