namespace Core
{
  internal class TransportBase
  {
    internal int ProtocolVersion = 0;
    internal SshBuffer PlainInput = new SshBuffer();
    internal SshBuffer PlainOutput = new SshBuffer();
    internal bool EncryptionEnabled = false;
    internal SshSession.CipherType CipherType = SshSession.CipherType.Auto;
    internal bool TruncateMac = false;
    internal int CompressionPending = 0; // compression
    internal bool CompressionStarted = false;
    internal bool CompressOutput = true;
    internal bool DeflaterInitialized = false;
    internal bool InflaterInitialized = false;
    internal bool CompressOutbound = false;
    internal bool CompressInbound = false;
    internal bool ZlibOutbound = false;
    internal bool ZlibInbound = false;
    internal SshBuffer CompressBuffer = new SshBuffer();
    internal m Inflater = new m();
    internal m Deflater = new m();
    internal SshSession Settings = null;
    internal KeyExchange KeyExchange = null;
    internal uint InSequence = 0;
    internal uint OutSequence = 0;

    public TransportBase(SshSession settings)
    {
      this.Settings = settings;
    }

    protected void ApplyFlag(bool flag)
    {
    }

    public TransportBase(byte[] data) : this(data, data.Length)
    {
    }

    public TransportBase(byte[] data, int length)
    {
      SshBuffer buffer = new SshBuffer(ref data, length);
      TryDecodePacket(buffer);
    }

    public void EnableCompression(int level)
    {
      this.InitDeflater(level);
      this.ResetInflater();
      this.CompressionStarted = true;
    }

    private void InitDeflater(int level)
    {
      if (this.DeflaterInitialized) this.Deflater.b();
      if (level < 0 || level > 9) level = 6;
      this.Deflater.B(level);
      this.DeflaterInitialized = true;
    }

    public void ResetInflater()
    {
      if (this.InflaterInitialized) this.Inflater.a();
      this.InflaterInitialized = true;
      this.Inflater.A();
    }

    public void Deflate(SshBuffer input, SshBuffer output)
    {
      byte[] temp = new byte[4096];
      if (input.Available() == 0) return;
      this.Deflater.ui = input.PeekRemaining();
      this.Deflater.uk = input.Available();
      this.Deflater.uj = 0;
      do
      {
        this.Deflater.um = temp;
        this.Deflater.un = 0;
        this.Deflater.D = temp.Length;
        int status = this.Deflater.b(1);
        if (status != 0) { break; }
        else output.WriteRange(ref temp, 0, temp.Length - this.Deflater.D);
      } while (this.Deflater.D == 0);
    }

    public void Inflate(SshBuffer input, SshBuffer output)
    {
      byte[] temp = new byte[4096];
      this.Inflater.ui = input.PeekRemaining();
      this.Inflater.uk = input.Available();
      this.Inflater.uj = 0;
      while (true)
      {
        this.Inflater.um = temp;
        this.Inflater.D = temp.Length;
        this.Inflater.un = 0;
        int status = this.Inflater.a(1);
        if (status != 0) { break; }
        output.WriteRange(ref temp, 0, temp.Length - this.Inflater.D);
      }
    }

    public virtual bool TryDecodePacket(SshBuffer input)
    {
      return false;
    }

    public virtual void SendMessageType(int type)
    {
    }

    public virtual byte[] BuildPacket()
    {
      return null;
    }

    public virtual void SetCipher(SshSession.CipherType cipher, byte[] key, byte[] iv)
    {
    }
  }
}
