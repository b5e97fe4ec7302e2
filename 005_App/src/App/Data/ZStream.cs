using System;

using App.Strings;

namespace App.Data
{
    /// <summary>
    /// Call state for the compression engine: the caller sets NextIn/AvailIn and NextOut/AvailOut
    /// before each call, and the engine advances the indexes and the totals.
    /// </summary>
    internal class ZStream
    {
		public byte[] NextIn;					// next input byte
		public int NextInIndex;						// index of next input byte
		public int AvailIn;						// number of bytes available at input
		public long TotalIn;						// total number of bytes read so far

		public byte[] NextOut;					// next output byte should be put there
		public int NextOutIndex;						// index of next output byte
		public int AvailOut;						// remaining free space at output
		public long TotalOut;						// total number of bytes output so far

		public string Message;					// last error message, NULL if no error

		internal r DeflateState;
		public ZStream() : base() { }

		internal Q InflateState;
		internal int DataType;
		private static int MaxWindowBits = 15;      // max window bits
		private static int DefaultWindowBits = MaxWindowBits;
        private static int StreamError = -2;      // Z_STREAM_ERROR
        public long Adler;

		public int InitializeInflate()
        {
            return InitializeInflate(DefaultWindowBits);
        }
		public int InitializeInflate(bool noHeader)
        {
            return InitializeInflate(DefaultWindowBits, noHeader);
        }
		public int InitializeInflate(int windowBits)
        {
			return InitializeInflate(windowBits, false);
        }
		/// <summary>
		/// With noHeader the window bits are passed negated; e.g. 15 becomes -15.
		/// </summary>
		public int InitializeInflate(int windowBits, bool noHeader)
        {
            InflateState = new Q();
            return InflateState.A(this, noHeader ? -windowBits : windowBits);
        }
		/// <summary>
		/// Every inflate call returns StreamError when InflateState has not been created.
		/// </summary>
		public int Inflate(int flush)
        {
            if (InflateState == null)
                return StreamError;
            return InflateState.a(this, flush);
        }
		/// <summary>
		/// The state is cleared after ending, so later calls return StreamError instead of reusing
		/// it.
		/// </summary>
		public int EndInflate()
        {
            if (InflateState == null)
                return StreamError;
            int result = InflateState.a(this);
            InflateState = null;
            return result;
        }
		public int SyncInflate()
        {
            if (InflateState == null)
                return StreamError;
            return InflateState.B(this);
        }
		public int SetInflateDictionary(byte[] dictionary, int length)
        {
            if (InflateState == null)
                return StreamError;
            return InflateState.A(this, dictionary, length);
        }
		public int InitializeDeflate(int level)
        {
            return InitializeDeflate(level, MaxWindowBits);
        }
		public int InitializeDeflate(int level, bool noHeader)
        {
            return InitializeDeflate(level, MaxWindowBits, noHeader);
        }

		public int InitializeDeflate(int level, int windowBits)
        {
			return InitializeDeflate(level, windowBits, false);
        }

		public int InitializeDeflate(int level, int windowBits, bool noHeader)
        {
			DeflateState = new r();
			return DeflateState.A( this, level, noHeader ? -windowBits : windowBits ); 
        }
		public int Deflate(int flush)
        {
            if (DeflateState == null)
                return StreamError;
            return DeflateState.a(this, flush);
        }
		/// <summary>
		/// As with inflate, the deflate state is dropped after ending and later calls return
		/// StreamError.
		/// </summary>
		public int EndDeflate()
        {
            if (DeflateState == null)
                return StreamError;
            int result = DeflateState.e();
            DeflateState = null;
            return result;
        }
		public int SetDeflateParams(int level, int strategy)
        {
            if (DeflateState == null)
                return StreamError;
            return DeflateState.a(this, level, strategy);
        }
		public int SetDeflateDictionary(byte[] dictionary, int length)
        {
            if (DeflateState == null)
                return StreamError;
            return DeflateState.A(this, dictionary, length);
        }
        /// <summary>
        /// Moves up to AvailOut pending bytes from the deflate state into NextOut; e.g. 700 pending
        /// with AvailOut 512 copies 512 and leaves 188 for a later call.
        /// </summary>
        internal void FlushPendingOutput()
        {
            int length = DeflateState.ac;
            if (length > AvailOut)
                length = AvailOut;
            if (length == 0)
                return;
            if (DeflateState.abv.Length <= DeflateState.aC || NextOut.Length <= NextOutIndex || DeflateState.abv.Length < (DeflateState.aC + length) || NextOut.Length < (NextOutIndex + length))
            {
                System.Console.WriteLine(DeflateState.abv.Length.ToString() + StringTable.CachedText179() + DeflateState.aC.ToString() + StringTable.CachedText179() + NextOut.Length.ToString() + StringTable.CachedText179() + NextOutIndex.ToString() + StringTable.CachedText179() + length.ToString());
                System.Console.WriteLine(StringTable.CachedText180() + AvailOut.ToString());
            }
            System.Array.Copy(DeflateState.abv, DeflateState.aC, NextOut, NextOutIndex, length);
            NextOutIndex += length;
            DeflateState.aC += length;
            TotalOut += length;
            AvailOut -= length;
            DeflateState.ac -= length;
            // Once nothing is pending, the offset into the deflate state's array returns to zero
            // so new output starts at the front.
            if (DeflateState.ac == 0)
            {
                DeflateState.aC = 0;
            }
        }
        /// <summary>
        /// Copies at most size bytes from NextIn into buffer and advances the input counters;
        /// returns 0 when no input is available.
        /// </summary>
        internal int ReadInput(byte[] buffer, int offset, int size)
        {
            int length = AvailIn;
            if (length > size)
                length = size;
            if (length == 0)
                return 0;

            AvailIn -= length;
			// Adler is updated from the input before the copy, and only when DeflateState.aD is
			// zero.
			if (DeflateState.aD == 0) {
				Adler = Checksum.A(Adler, NextIn, NextInIndex, length);
			}
			System.Array.Copy(NextIn, NextInIndex, buffer, offset, length);
            NextInIndex += length;
            TotalIn += length;
            return length;
        }
		/// <summary>
		/// Drops the caller's arrays and the checksum object, so the stream cannot process data
		/// afterward.
		/// </summary>
		public void ReleaseBuffers()
        {
            NextIn = null;
            NextOut = null;
            Message = null;
			Checksum = null;
        }
		internal S Checksum = new S();
    }
}
