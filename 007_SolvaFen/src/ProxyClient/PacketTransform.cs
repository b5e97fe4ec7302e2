/*
 * Holds the per-connection state that the packet codecs share: sequence counters for each
 * direction, feature flags, an input, output and scratch MessageBuffer, and two DeflateStreamK
 * streams. The framing itself lives in subclasses, which override ReadPacket, WriteByteMessage,
 * WritePacket and InitializeKeys; the base versions do nothing and return false or null. Inflate
 * and Deflate push the whole of one buffer through a stream into another in 4096-byte chunks.
 * SetCompressionLevel calls into both streams and sets compressionStarted before either is used.
 */
namespace ProxyClient {
    internal class PacketTransform {
        internal int modeId;
        internal bool encryptionEnabled;
        internal ProtocolSettings.AlgorithmFamily algorithmFamily;
        internal bool largeWindow;
        internal int kexState;
        internal bool compressionStarted;
        internal bool levelSet;
        internal bool streamReset;
        internal bool macEnabled;
        internal bool compressionEnabled;
        internal bool strictKex;
        internal bool strictKexReceived;
        internal ProtocolSettings settings;
        internal AesCtrTransform decoder;
        internal uint readSequence;
        internal uint writeSequence;
        internal ZlibCompressor compressor;
        internal MessageBuffer inputBuffer = new MessageBuffer();
        internal MessageBuffer outputBuffer = new MessageBuffer();
        internal bool isClient = true;
        internal MessageBuffer scratchBuffer = new MessageBuffer();
        internal DeflateStreamK deflater = new DeflateStreamK();
        internal DeflateStreamK inflater = new DeflateStreamK();

        /// <summary>
        /// Only this constructor stores settings; the byte-array constructors leave it null, and
        /// PacketCodec.NegotiateAlgorithms reads settings.ky.
        /// </summary>
        public PacketTransform(ProtocolSettings protocolSettings) {
            settings = protocolSettings;
        }
		
        protected void OnReady(bool ready) {
        }
		
        public PacketTransform(byte[] data) : this(data, data.Length) {
        }
		
        /// <summary>
        /// Parses the data at once through the virtual ReadPacket. A subclass override therefore
        /// runs before that subclass's own constructor body, while modeId is still 0, and the
        /// boolean result is dropped.
        /// </summary>
        public PacketTransform(byte[] data, int length) {
            MessageBuffer buffer = new MessageBuffer(ref data, length);
            this.ReadPacket(buffer);
        }
		
        public void SetCompressionLevel(int level) {
            PrepareInflater(level);
            this.ResetStreams();
            compressionStarted = true;
        }
		
        /// <summary>
        /// A level outside 0 to 9 becomes 6, so both -1 and 12 yield 6. The levelSet flag makes the
        /// inflater.b() call happen only from the second call onward.
        /// </summary>
        void PrepareInflater(int level) {
            if (levelSet) {
                inflater.b();
            }
            if (level < 0 || level > 9) {
                level = 6;
            }
            inflater.B(level);
            levelSet = true;
        }
		
        /// <summary>
        /// streamReset does the same for deflater: deflater.a() runs only when an earlier call has
        /// already run deflater.A().
        /// </summary>
        public void ResetStreams() {
            if (streamReset) {
                deflater.a();
            }
            streamReset = true;
            deflater.A();
        }
		
        /// <summary>
        /// Returns without touching target when source.A() is 0. Each pass gives the inflater a
        /// fresh 4096-byte window, and when b(1) returns 0, chunk.Length - D bytes are appended, so
        /// a D of 1000 appends 3096. The loop stops on any nonzero status, or once D stays nonzero
        /// after a pass.
        /// </summary>
        public void Inflate(MessageBuffer source, MessageBuffer target) {
            byte[] chunk = new byte[4096];
            if (source.A() == 0) {
                return;
            }
            inflater.vc = source.c();
            inflater.ve = source.A();
            inflater.vd = 0;
            while (true) {
                inflater.vg = chunk;
                inflater.vh = 0;
                inflater.D = chunk.Length;
                if (inflater.b(1) == 0) {
                    target.A(ref chunk, 0, chunk.Length - inflater.D);
                } else {
                    break;
                }
                if (inflater.D != 0) {
                    break;
                }
            }
        }
		
        /// <summary>
        /// Unlike Inflate, there is no early return for an empty source, and a partly used window
        /// does not end the loop. Only a nonzero status from a(1), -5 or any other, stops it, and
        /// the pass that returns it appends nothing.
        /// </summary>
        public void Deflate(MessageBuffer source, MessageBuffer target) {
            byte[] chunk = new byte[4096];
            deflater.vc = source.c();
            deflater.ve = source.A();
            deflater.vd = 0;
            while (true) {
                deflater.vg = chunk;
                deflater.D = chunk.Length;
                deflater.vh = 0;
                int status = deflater.a(1);
                if (status == -5) {
                    break;
                }
                if (status != 0) {
                    break;
                }
                target.A(ref chunk, 0, chunk.Length - deflater.D);
            }
        }
		
        public virtual bool ReadPacket(MessageBuffer source) {
            return false;
        }
		
        public virtual void WriteByteMessage(int messageType) {
        }
		
        public virtual byte[] WritePacket() {
            return null;
        }
		
        public virtual void InitializeKeys(ProtocolSettings.AlgorithmFamily family, byte[] key, byte[] iv) {
        }
    }
}
