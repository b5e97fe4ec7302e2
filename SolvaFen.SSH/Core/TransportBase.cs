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
    internal ZStream Inflater = new ZStream();
    internal ZStream Deflater = new ZStream();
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
      if (this.DeflaterInitialized) this.Deflater.EndDeflate();
      if (level < 0 || level > 9) level = 6;
      this.Deflater.InitializeDeflate(level);
      this.DeflaterInitialized = true;
    }

    public void ResetInflater()
    {
      if (this.InflaterInitialized) this.Inflater.EndInflate();
      this.InflaterInitialized = true;
      this.Inflater.InitializeInflate();
    }

    public void Deflate(SshBuffer input, SshBuffer output)
    {
      byte[] temp = new byte[4096];
      if (input.Available() == 0) return;
      this.Deflater.NextIn = input.PeekRemaining();
      this.Deflater.AvailIn = input.Available();
      this.Deflater.NextInIndex = 0;
      do
      {
        this.Deflater.NextOut = temp;
        this.Deflater.NextOutIndex = 0;
        this.Deflater.AvailOut = temp.Length;
        int status = this.Deflater.Deflate(1);
        if (status != 0) { break; }
        else output.WriteRange(ref temp, 0, temp.Length - this.Deflater.AvailOut);
      } while (this.Deflater.AvailOut == 0);
    }

    public void Inflate(SshBuffer input, SshBuffer output)
    {
      byte[] temp = new byte[4096];
      this.Inflater.NextIn = input.PeekRemaining();
      this.Inflater.AvailIn = input.Available();
      this.Inflater.NextInIndex = 0;
      while (true)
      {
        this.Inflater.NextOut = temp;
        this.Inflater.AvailOut = temp.Length;
        this.Inflater.NextOutIndex = 0;
        int status = this.Inflater.Inflate(1);
        if (status != 0) { break; }
        output.WriteRange(ref temp, 0, temp.Length - this.Inflater.AvailOut);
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
