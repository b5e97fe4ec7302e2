/*
 * Keeps state shared by session classes: protocol flags, two sequence counters, the InBuffer,
 * OutBuffer and Scratch MessageBuffers, and two n objects driven by StartCompression, Inflate and
 * Deflate. Packet reading and writing are virtual hooks that do nothing here. The buffer
 * constructors pass their bytes straight to TryReadPacket, so a subclass override decides how
 * those bytes are parsed.
 */
namespace App.Data
{
	class SessionBase {
		internal int ProtocolVersion;
		internal bool Encrypted;
		internal SftpSession.ServerVersion CompressionMode;
		internal bool DelayedCompression;
		internal HashProvider Cipher;
		internal EcdhKeyAgreement Mac;

		internal bool Closed;
		internal bool Disconnected;

		/// <summary>
		/// CipherChannel's TryReadPacket increments sendSequence once per packet read, and its
		/// WritePacket increments receiveSequence once per packet written.
		/// </summary>
		internal uint sendSequence;
		internal uint receiveSequence;

		internal bool Started,Ready;
		internal bool ServerMode,InflaterStarted;
		internal bool DeflaterStarted,Flushing;
		internal bool HasPendingAuth,ExchangeStarted;
		internal bool Finished;

    internal MessageBuffer InBuffer=new MessageBuffer();
		internal MessageBuffer OutBuffer=new MessageBuffer();
		/// <summary>
		/// While this is nonzero, NegotiateAlgorithms reads two extra lists from the payload, and
		/// it sets this to 0 when a list matches neither expected name.
		/// </summary>
		internal int ExchangeStep=6;
		internal MessageBuffer Scratch=new MessageBuffer();
    internal n Deflater=new n();
    internal n Inflater=new n();

		internal SessionBase() {
			new MessageBuffer();
		}

		internal SessionBase(ref byte[] buffer) : this(ref buffer,buffer.Length) {
		}

		/// <summary>
		/// TryReadPacket is virtual, so a derived override runs here, before that class's own
		/// constructor body.
		/// </summary>
		internal SessionBase(ref byte[] buffer,int length) {
			MessageBuffer packet=new MessageBuffer(ref buffer,length);
			this.TryReadPacket(ref packet);
		}

		public void StartCompression(int level) {
			this.PrepareInflater(level);
			this.PrepareDeflater();
			this.Started=true;
		}

		private void PrepareInflater(int level) {
			if(this.InflaterStarted) {
				this.Inflater.b();
			}
			// A level outside 0 to 9 falls back to zlib's default level 6.
			if(level<0 || level>9) level=6;
			this.Inflater.B(level);
			this.InflaterStarted=true;
		}

		public void PrepareDeflater() {
			if(this.DeflaterStarted) {
				this.Deflater.a();
      }
      this.DeflaterStarted=true;
      this.Deflater.A();
		}

  	public void Inflate(MessageBuffer src,MessageBuffer dst) {
			byte[] chunk=new byte[4096];
			// Nothing is appended when src.A() is 0. Each pass offers the full 4096-byte chunk and
			// appends chunk.Length minus D bytes, repeating only while D is left at 0; a D of 1000
			// appends 3096 bytes and ends the loop.
			if(src.A()==0) return;
			this.Inflater.yi=src.b();
			this.Inflater.yk=src.A();
			this.Inflater.yj=0;
			do {
				this.Inflater.ym=chunk;
				this.Inflater.yn=0;
				this.Inflater.D=chunk.Length;
				if(this.Inflater.b(1)==0) {
					dst.A(ref chunk,0,chunk.Length-this.Inflater.D);
				}
				else {
					return;
				}
      } while(this.Inflater.D==0);
    }

		public void Deflate(MessageBuffer src,MessageBuffer dst) {
			byte[] chunk=new byte[4096];
			this.Deflater.yi=src.b();
			this.Deflater.yk=src.A();
			this.Deflater.yj=0;
			do {
				this.Deflater.ym=chunk;
				this.Deflater.D=chunk.Length;
				this.Deflater.yn=0;
				// There is no empty check here: a result of -5 ends the loop, any other non-zero
				// result returns, and 0 appends the produced bytes and repeats.
				int result=this.Deflater.a(1);
				if(result==-5) break;
				if(result!=0) {
					return;
        }
				dst.A(ref chunk,0,chunk.Length-this.Deflater.D);
      } while(true);
    }

		internal virtual bool TryReadPacket(ref MessageBuffer buffer) {
			return false;
		}

		internal virtual void SendByte(int value) {
		}

		internal virtual void WritePacket(ref MessageBuffer buffer) {
    }
  }
}
