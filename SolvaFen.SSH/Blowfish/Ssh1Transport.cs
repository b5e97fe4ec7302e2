using System;
using System.Security.Cryptography;
using Core;
using SolvaFen.Security.Cryptography;
namespace Blowfish
{
  internal class Ssh1Transport : TransportBase
  {
    internal BlockCipherBase DecryptCipher;
    internal BlockCipherBase EncryptCipher;

    public Ssh1Transport(SshSession session)
      : base(session)
    {
      base.ProtocolVersion = 1;
    }
    
    public Ssh1Transport (byte[] data)
      : base(data, data.Length)
    {
      base.ProtocolVersion = 1;
    }
    
    public Ssh1Transport (byte[] data, int length)
      : base(data, length)
    {
      base.ProtocolVersion = 1;
    }
    
    public override bool TryDecodePacket(SshBuffer input)
    {
      if (input.Available() < 12)
      {
        return false;
      }
      else
      {
        long length = BitTransform.Get32Bit(input.PeekBytes(0, 4));
        if (length < 5L || length > 262144L)
        {
          throw new Exception("Bad packet length");
        }
        else
        {
          int paddedLength = (int)(length + 8L & -8L);
          if (input.Available() < 4 + paddedLength)
          {
            return false;
          }
          else
          {
            input.Skip(4);
            this.PlainInput.Reset();
            if (this.EncryptionEnabled)
            {
              byte[] encrypted = input.ReadBytes(paddedLength);
              byte[] decrypted = new byte[paddedLength];
              this.DecryptCipher.DecryptBlock(encrypted, decrypted);
              this.PlainInput.WriteBytes(ref decrypted);
            }
            else
            {
              byte[] block = input.ReadBytes(paddedLength);
              this.PlainInput.WriteBytes(ref block);
              block = null;
            }
            long checksum = ProxyClient.Crc32.Compute(this.PlainInput.PeekBytes(0, this.PlainInput.Available() - 4));
            this.PlainInput.Skip((int)(8L - length % 8L));
            if (length != this.PlainInput.Available())
            {
              throw new Exception("Invalid packet length");
            }
            long expected = BitTransform.Get32Bit(this.PlainInput.PeekBytes((int)length - 4, 4));
            if (checksum != expected)
            {
              throw new Exception("Corrupted check bytes on input");
            }
            this.PlainInput.Consume(4);
            if (this.EncryptionEnabled && this.CompressInbound)
            {
              this.CompressBuffer.Reset();
              this.Inflate(this.PlainInput, this.CompressBuffer);
              this.PlainInput.Reset();
              byte[] inflated = this.CompressBuffer.PeekRemaining();
              this.PlainInput.WriteBytes(ref inflated);
            }
            return true;
          }
        }
      }
    }
    
    public override void SendMessageType(int type)
    {
      int size = 9;
      byte[] header = new byte[size];
      header[size - 1] = (byte)type;
      this.PlainOutput.Reset();
      this.PlainOutput.WriteRange(ref header, 0, size);
    }
    
    public override byte[] BuildPacket()
    {
      byte[] lengthBytes = new byte[8];
      int index;
      if (this.EncryptionEnabled && this.CompressOutbound)
      {
        this.PlainOutput.Skip(8);
        this.CompressBuffer.Reset();
        this.CompressBuffer.WriteUtf8Bytes("\0\0\0\0\0\0\0\0");
        this.Deflate(this.PlainOutput, this.CompressBuffer);
        this.PlainOutput.Reset();
        byte[] compressed = this.CompressBuffer.PeekRemaining();
        this.PlainOutput.WriteBytes(ref compressed);
      }
      int length = this.PlainOutput.Available() - 4;
      int paddingLength = 8 - length % 8;
      if (this.EncryptionEnabled)
      {
        byte[] randomBytes = new byte[paddingLength];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(randomBytes);
        for (index = 0; index < paddingLength; index++) this.PlainOutput.Data[this.PlainOutput.Start + 7 - index] = randomBytes[index];
      }
      this.PlainOutput.Skip(8 - paddingLength);
      long checksum = ProxyClient.Crc32.Compute(this.PlainOutput.PeekRemaining());
      byte[] checkBytes = BitTransform.Put32Bit(checksum);
      this.PlainOutput.WriteBytes(ref checkBytes);
      checkBytes = null;
      lengthBytes = BitTransform.Put32Bit((long)length);
      SshBuffer packet = new SshBuffer();
      packet.WriteBytes(ref lengthBytes);
      packet.Start += lengthBytes.Length;
      if (this.EncryptionEnabled)
      {
        byte[] plain = this.PlainOutput.ReadBytes(this.PlainOutput.Available());
        byte[] encrypted = new byte[plain.Length];
        this.EncryptCipher.EncryptBlock(plain, encrypted);
        packet.WriteBytes(ref encrypted);
      }
      else
      {
        byte[] plain = this.PlainOutput.ReadBytes(this.PlainOutput.Available());
        packet.WriteBytes(ref plain);
        plain = null;
      }
      this.PlainOutput.Reset();
      return packet.ToArray();
    }
    
    public override void SetCipher(SshSession.CipherType cipher, byte[] key, byte[] iv)
    {
      if (SshSession.CipherType.Blowfish == cipher)
      {
        this.DecryptCipher = new BlowfishEngine(key);
        this.EncryptCipher = new BlowfishEngine(key);
      }
      else if (SshSession.CipherType.TripleDes == cipher)
      {
        this.DecryptCipher = new TripleDesEngine(key);
        this.EncryptCipher = new TripleDesEngine(key);
      }
      else if (SshSession.CipherType.Des == cipher)
      {
        this.DecryptCipher = new DesCipher(key);
        this.EncryptCipher = new DesCipher(key);
      }
      else throw new Exception("Unsupported protocol selected");
    }
  }
}
