/*
 * Holds the state a packet channel shares with its subclasses: negotiation results, flags, two
 * ZlibStream instances with their CompressBuffer, the inbound and outbound sequence numbers, and
 * the InputBuffer and OutputBuffer that TryReadPacket and BuildPacket work on. Configure sets up
 * both streams before Inflate or Deflate feed a LineReader through them in 4096-byte chunks. The
 * packet methods are empty here for subclasses to override.
 */
using SolvaFen.Client;

namespace Checksums
{
	internal class ChannelBase
	{
		internal int Version;
		internal bool Active;
		internal EncryptionMethods CipherMethod;
		internal bool UseLargeBlock;
		internal bool RestrictCiphers;
		internal KeyDerivationBase KeyDerivation;
		internal EcdhKeyDerivationBase HashFunction;
		/// <summary>
		/// Starts at 6; CipherChannel reads its last two name lists only while Stage is non-zero.
		/// </summary>
		internal int Stage = 6;
		internal bool IsFinished;
		internal bool Flushed;
		internal bool IsInitialized;
		internal bool CompressIncoming = true;
		internal bool InflaterReady;
		internal bool ForwardMode = true;
		internal bool DeflaterReady;
		internal bool CompressOutgoing;
		internal bool HasMac;
		internal LineReader CompressBuffer = new LineReader();
		internal bool NoChecksum;
		internal bool ChecksumEnabled;
		internal ZlibStream Deflater = new ZlibStream();
		internal ZlibStream Inflater = new ZlibStream();
		internal int SequenceNumber;
		internal int OutSequenceNumber;
		internal LineReader InputBuffer = new LineReader();
		internal LineReader OutputBuffer = new LineReader();

		internal ChannelBase()
		{
			new LineReader();
		}

		internal ChannelBase(byte[] data)
			: this(data, data.Length)
		{
		}

		/// <summary>
		/// TryReadPacket is virtual and runs here before any derived constructor body, so in
		/// CipherChannel it sees Version unset, Active false and no ciphers.
		/// </summary>
		internal ChannelBase(byte[] data, int length)
		{
			LineReader reader = new LineReader(ref data, length);
			TryReadPacket(reader);
		}

		public void Configure(int level)
		{
			ResetInflater(level);
			ResetDeflater();
			IsInitialized = true;
		}

		private void ResetInflater(int level)
		{
			if (InflaterReady)
			{
				Inflater.b();
			}
			// Levels outside 0..9 fall back to zlib's default level 6.
			if (level < 0 || level > 9)
			{
				level = 6;
			}
			Inflater.B(level);
			InflaterReady = true;
		}

		public void ResetDeflater()
		{
			if (DeflaterReady)
			{
				Deflater.a();
			}
			DeflaterReady = true;
			Deflater.A();
		}

		public void Inflate(ref LineReader input, ref LineReader output)
		{
			byte[] chunk = new byte[4096];
			// Empty input returns at once; a step returning 0 appends chunk.Length − D bytes, and
			// the loop repeats only when that count was the full 4096.
			if (input.A() == 0)
			{
				return;
			}
			Inflater.arp = input.b();
			Inflater.arr = input.A();
			Inflater.arq = 0;
			do
			{
				Inflater.art = chunk;
				Inflater.aru = 0;
				Inflater.D = chunk.Length;
				if (Inflater.b(1) == 0)
				{
					output.A(ref chunk, 0, chunk.Length - Inflater.D);
					continue;
				}
				break;
			}
			while (Inflater.D == 0);
		}

		public void Deflate(ref LineReader input, ref LineReader output)
		{
			byte[] chunk = new byte[4096];
			Deflater.arp = input.b();
			Deflater.arr = input.A();
			Deflater.arq = 0;
			while (true)
			{
				Deflater.art = chunk;
				Deflater.D = chunk.Length;
				Deflater.aru = 0;
				// A result of −5 returns without appending; any other non-zero result appends the
				// chunk's output if D is above zero, then returns; 0 appends and loops.
				int result = Deflater.a(1);
				if (result == -5)
				{
					return;
				}
				if (result != 0)
				{
					if (Deflater.D > 0)
					{
						output.A(ref chunk, 0, chunk.Length - Deflater.D);
					}
					return;
				}
				output.A(ref chunk, 0, chunk.Length - Deflater.D);
			}
		}

		internal virtual bool TryReadPacket(LineReader source)
		{
			return false;
		}

		internal virtual void WriteHeader(int messageType)
		{
		}

		internal virtual byte[] BuildPacket()
		{
			return null;
		}

		internal virtual void SetKeys(EncryptionMethods method, byte[] key, byte[] iv)
		{
		}
	}
}
