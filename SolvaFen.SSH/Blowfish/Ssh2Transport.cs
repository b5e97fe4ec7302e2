using System;
using System.Security.Cryptography;
using Core;
using SolvaFen.Security.Cryptography;
namespace Blowfish
{
  internal class Ssh2Transport : TransportBase
  {
    internal MacAlgorithm InboundMac = null;
    internal MacAlgorithm OutboundMac = null;
    internal CipherSuite InboundCipher = null;
    internal CipherSuite OutboundCipher = null;
    internal MacAlgorithm MacServerToClient = null;
    internal MacAlgorithm MacClientToServer = null;
    internal CipherSuite ServerToClientCipher = null;
    internal CipherSuite ClientToServerCipher = null;
    internal KeyAlgorithm HostKey = null;
    private long pendingLength = 0L;

    public Ssh2Transport(SshSession session)
      : base(session)
    {
      base.ProtocolVersion = 2;
    }

    public Ssh2Transport(byte[] data)
      : base(data, data.Length)
    {
      base.ProtocolVersion = 2;
    }
    
    public Ssh2Transport(byte[] data, int length)
      : base(data, length)
    {
      base.ProtocolVersion = 2;
    }
    
    public override bool TryDecodePacket(SshBuffer input)
    {
      int blockSize = !(this.InboundCipher == null || !base.EncryptionEnabled) ? this.InboundCipher.EncryptionBlockSize : 8;
      int macLength = !(this.InboundCipher == null || this.InboundCipher.Padding != 0 || this.InboundMac == null || !base.EncryptionEnabled) ? this.InboundMac.Index : 0;
      byte[] mac = null;
      int macMode;
      if (this.InboundMac == null || this.InboundMac.Index <= 0 || !base.EncryptionEnabled || !this.InboundMac.IsStarted)
        macMode = 0;
      else
        macMode = 1;
      bool macFirst = macMode != 0;
      int lengthSize = !(!macFirst && (this.InboundCipher == null || this.InboundCipher.Padding == 0)) ? 4 : 0;
      int tagSize = this.InboundCipher != null ? this.InboundCipher.Padding : 0;
      if (this.pendingLength == 0L)
      {
        if (input.Available() < blockSize) return false;
        base.PlainInput.Reset();
        if (base.EncryptionEnabled)
        {
          if (tagSize > 0)
          {
            byte[] remaining = input.PeekRemaining();
            this.pendingLength = this.InboundCipher.GetOutputLength(base.InSequence, ref remaining);
          }
          else if (macFirst)
          {
            this.pendingLength = input.PeekUInt32();
          }
          else
          {
            byte[] encrypted = input.ReadBytes(blockSize);
            byte[] decrypted = new byte[blockSize];
            this.InboundCipher.Decrypt(base.InSequence, ref encrypted, ref decrypted);
            base.PlainInput.WriteBytes(ref decrypted);
            this.pendingLength = BitTransform.Get32Bit(decrypted);
            encrypted = null;
          }
        }
        else
        {
          byte[] block = input.ReadBytes(blockSize);
          base.PlainInput.WriteBytes(ref block);
          block = null;
          this.pendingLength = base.PlainInput.ReadUInt32();
        }
        if (this.pendingLength < 5L || this.pendingLength > 262144L)
        {
          throw new Exception("Bad packet length");
        }
      }
      long length;
      if (lengthSize != 0) length = this.pendingLength; else length = ((uint)(4L + this.pendingLength - blockSize));
      if (input.Available() < length + lengthSize + tagSize + macLength)
      {
        return false;
      }
      if (macFirst && tagSize == 0)
      {
        byte[] macData = input.Peek((int)(lengthSize + length));
        mac = this.InboundMac.ComputeMac(base.InSequence, ref macData);
      }
      if (base.EncryptionEnabled)
      {
        if (length + lengthSize > 0L)
        {
          byte[] encrypted = null;
          if (tagSize != 0)
          {
            encrypted = input.Peek((int)length + lengthSize + tagSize);
            byte[] decrypted = new byte[encrypted.Length];
            this.InboundCipher.Decrypt(base.InSequence, ref encrypted, ref decrypted);
            encrypted = null;
            base.PlainInput.WriteRange(ref decrypted, 0, (int)(length + lengthSize));
            decrypted = null;
          }
          else
          {
            if (lengthSize != 0 && tagSize == 0) base.PlainInput.WriteUInt32(this.pendingLength);
            encrypted = input.PeekBytes(lengthSize, (int)length);
            byte[] decrypted = new byte[encrypted.Length];
            this.InboundCipher.Decrypt(base.InSequence, ref encrypted, ref decrypted);
            encrypted = null;
            base.PlainInput.WriteBytes(ref decrypted);
            decrypted = null;
          }
          input.Skip((int)(length + lengthSize + tagSize));
        }
      }
      else
      {
        byte[] body = input.ReadBytes((int)length);
        base.PlainInput.WriteBytes(ref body);
        body = null;
      }
      if (tagSize == 0)
      {
        if (this.InboundMac != null && this.InboundMac.Index > 0 && base.EncryptionEnabled)
        {
          if (!macFirst) mac = this.InboundMac.ComputeMacRange(base.InSequence, ref base.PlainInput.Data, base.PlainInput.Start, base.PlainInput.Available());
          if (mac == null)
            return false;

          byte[] received = input.ReadBytes(this.InboundMac.Index);
          for (int i = 0; i < received.Length; i++)
            if (received[i] != mac[i])
              throw new Exception("Corrupted MAC on input.");
        }
      }
      if (base.EncryptionEnabled) base.PlainInput.Skip(4);
      base.InSequence++;
      long paddingLength = base.PlainInput.ReadByte();
      if (paddingLength < 4L) throw new Exception("Corrupted padlen on input");
      base.PlainInput.Consume((int)paddingLength);
      if (base.EncryptionEnabled && base.CompressInbound && base.CompressOutput) 
      {
        base.CompressBuffer.Reset();
        base.Inflate(base.PlainInput, base.CompressBuffer);
        base.PlainInput.Reset();
        byte[] inflated = base.CompressBuffer.PeekRemaining();
        base.PlainInput.WriteBytes(ref inflated);
      }
      this.pendingLength = 0L;
      return true;
    }
    
    public override void SendMessageType(int type)
    {
      int size = 6;
      byte[] header = new byte[size];
      header[size - 1] = (byte)type;
      base.PlainOutput.Reset();
      base.PlainOutput.WriteRange(ref header, 0, size);
    }
    
    public override byte[] BuildPacket()
    {
      byte messageType;
      byte[] mac = null;
      byte paddingLength;
      byte[] padding;
      uint packetLength = 0;
      int length;
      int blockSize = (!(this.OutboundCipher == null || !base.EncryptionEnabled)) ? this.OutboundCipher.EncryptionBlockSize : 8;
      int macMode;
      if (this.OutboundMac == null || this.OutboundMac.Index <= 0 || !base.EncryptionEnabled || !this.OutboundMac.IsStarted)
        macMode = 0;
      else
        macMode = 1;
      bool macFirst = macMode != 0;
      int macLength = !(this.OutboundCipher == null || this.OutboundCipher.Padding != 0 || this.OutboundMac == null || !base.EncryptionEnabled) ? this.OutboundMac.Index : 0;
      int lengthSize = !(!macFirst && (this.OutboundCipher == null || this.OutboundCipher.Padding == 0)) ? 4 : 0;
      int tagSize = this.OutboundCipher != null ? this.OutboundCipher.Padding : 0;
      messageType = base.PlainOutput.PeekBytes(5, 1)[0];
      if (base.EncryptionEnabled && base.CompressOutbound && base.CompressOutput)
      {
        base.PlainOutput.Skip(5);
        base.CompressBuffer.Reset();
        base.Deflate(base.PlainOutput, base.CompressBuffer);
        base.PlainOutput.Reset();
        byte[] header = new byte[5];
        byte[] compressed = base.CompressBuffer.PeekRemaining();
        base.PlainOutput.WriteBytes(ref header);
        base.PlainOutput.WriteBytes(ref compressed);
      }
      length = base.PlainOutput.Available();
      length -= lengthSize;
      int pad;
      pad = blockSize - length % blockSize;
      paddingLength = (byte)pad;
      if (paddingLength < 4) paddingLength += (byte)(blockSize);
      padding = new byte[paddingLength];
      if (base.EncryptionEnabled || messageType == 21)
      {
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(padding);
      }
      base.PlainOutput.WriteBytes(ref padding);
      length = base.PlainOutput.Available();
      packetLength = (uint)(base.PlainOutput.Available() - 4);
      System.Array.Copy(BitTransform.Put32Bit((long)packetLength), 0, base.PlainOutput.Data, base.PlainOutput.Start, 4);
      base.PlainOutput.Data[base.PlainOutput.Start + 4] = (byte)(paddingLength & 255);
      if (this.OutboundMac != null && this.OutboundMac.Index > 0 && base.EncryptionEnabled && !this.OutboundMac.IsStarted)
        mac = this.OutboundMac.ComputeMacRange(base.OutSequence, ref base.PlainOutput.Data, base.PlainOutput.Start, base.PlainOutput.Available());
      SshBuffer packet = new SshBuffer();
      if (base.EncryptionEnabled)
      {
        byte[] plain;
        if (tagSize != 0)
        {
          plain = base.PlainOutput.Peek(base.PlainOutput.Available());
        }
        else
        {
          if (macFirst && this.OutboundCipher.Padding == 0) packet.WriteUInt32((long)(length - 4));
          plain = base.PlainOutput.PeekBytes(lengthSize, base.PlainOutput.Available() - lengthSize);
        }
        byte[] encrypted = new byte[plain.Length + this.OutboundCipher.Padding];
        this.OutboundCipher.Encrypt(base.OutSequence, ref plain, ref encrypted);
        packet.WriteBytes(ref encrypted);
      }
      else
      {
        byte[] plain = base.PlainOutput.ReadBytes(base.PlainOutput.Available());
        packet.WriteBytes(ref plain);
        plain = null;
      }
      if (base.EncryptionEnabled && macLength > 0)
      {
        if (this.OutboundMac != null && this.OutboundMac.Index > 0)
        {
          if (this.OutboundMac.IsStarted)
          {
            byte[] macData = packet.PeekRemaining();
            mac = this.OutboundMac.ComputeMac(base.OutSequence, ref macData);
          }
          packet.WriteRange(ref mac, 0, this.OutboundMac.Index);
        }
      }
      base.OutSequence++;
      base.PlainOutput.Reset();
      return packet.ToArray();
    }

    public override void SetCipher(SshSession.CipherType cipher, byte[] key, byte[] iv)
    {
    }

    public int NegotiateAlgorithms(ref byte[] payload, ref string hostKeyAlgorithms, ref string ciphers, ref string macs, ref string kexAlgorithms, ref bool strictKex)
    {
      SshBuffer reader = new SshBuffer(ref payload);
      reader.Skip(16);
      string offered = reader.ReadString();
      string[] wanted = kexAlgorithms.Split(new Char[] { ','});
      KeyExchange = null;
      for (int i = 0; i < wanted.Length; i++)
      {
        if (wanted[i] == "kex-strict-c-v00@openssh.com")
          if (offered.IndexOf("kex-strict-s-v00@openssh.com") >= 0)
            strictKex = true;
      }
      for (int i = 0; KeyExchange == null && i < wanted.Length; i++)
      {
        if (offered.IndexOf(wanted[i]) >= 0)
        {
          if (wanted[i] == "diffie-hellman-group-exchange-sha256")
          {
            KeyExchange = new Algorithms.DiffieHellmanGroupExchangeSha256();
          }
          else if (wanted[i] == "diffie-hellman-group-exchange-sha1")
          {
            KeyExchange = new Algorithms.DiffieHellmanGroupExchangeSha1();
          }
          else if (wanted[i] == "diffie-hellman-group1-sha1")
          {
            KeyExchange = new Algorithms.DiffieHellmanGroup1Exchange();
          }
          else if (wanted[i] == "diffie-hellman-group14-sha1")
          {
            KeyExchange = new Algorithms.DiffieHellmanGroup14Exchange();
          }
          else if (wanted[i] == "diffie-hellman-group14-sha256")
          {
            KeyExchange = new App.Cryptography.KexGroup14Sha256();
          }
          else if (wanted[i] == "diffie-hellman-group18-sha512")
          {
            KeyExchange = new App.Cryptography.KexGroup18Sha512();
          }
        }
      }
      if (KeyExchange == null) throw new Exception("Could not negotiate key exchange algorithm");
      offered = reader.ReadString();
      wanted = hostKeyAlgorithms.Split(new Char[] { ',' });
      HostKey = null;
      for (int i = 0; HostKey == null && i < wanted.Length; i++)
        if (offered.IndexOf(wanted[i]) >= 0)
        {
          if (wanted[i] == "rsa-sha2-512")
            HostKey = new Algorithms.RsaSha512Key();
          else if (wanted[i] == "rsa-sha2-256")
            HostKey = new Algorithms.RsaSha256Key();
          else if (wanted[i] == "ssh-ed25519")
            HostKey = new Ed25519Key();
          else if (wanted[i] == "ecdsa-sha2-nistp384")
            HostKey = new Algorithms.EcdsaP384Key();
          else if (wanted[i] == "ecdsa-sha2-nistp256")
            HostKey = new Algorithms.EcdsaP256Key();
          else if (wanted[i] == "ssh-rsa")
            HostKey = new RsaKey();
          else if (wanted[i] == "ssh-dss")
            HostKey = new DssKey();
        }
      if (HostKey == null) throw new Exception("Could not negotiate key exchange algorithm.");
      offered = reader.ReadString();
      wanted = ciphers.Split(new Char[] { ',' });
      this.ClientToServerCipher = null;
      for (int i = 0; this.ClientToServerCipher == null && i < wanted.Length; i++)
        if (offered.IndexOf(wanted[i]) >= 0)
        {
          if (wanted[i] == "aes128-gcm@openssh.com")
          {
            this.ClientToServerCipher = new Algorithms.Aes128GcmCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "aes128-ctr")
          {
            this.ClientToServerCipher = new Algorithms.Aes128CtrCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "aes128-cbc")
          {
            this.ClientToServerCipher = new Algorithms.Aes128CbcCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "aes192-gcm@openssh.com")
          {
            this.ClientToServerCipher = new Algorithms.Aes192GcmCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "aes192-ctr")
          {
            this.ClientToServerCipher = new Algorithms.Aes192CtrCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "aes192-cbc")
          {
            this.ClientToServerCipher = new Algorithms.Aes192CbcCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "aes256-gcm@openssh.com")
          {
            this.ClientToServerCipher = new Algorithms.Aes256GcmCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "aes256-ctr")
          {
            this.ClientToServerCipher = new Algorithms.Aes256CtrCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "aes256-cbc")
          {
            this.ClientToServerCipher = new Algorithms.Aes256CbcCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "chacha20-poly1305@openssh.com")
          {
            this.ClientToServerCipher = new ChaCha20Poly1305Cipher();
            base.CipherType = SshSession.CipherType.ChaCha20;
          }
          else if (wanted[i] == "rijndael128-cbc")
          {
            this.ClientToServerCipher = new Algorithms.Aes128CbcCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "rijndael192-cbc")
          {
            this.ClientToServerCipher = new Algorithms.Aes192CbcCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "rijndael256-cbc")
          {
            this.ClientToServerCipher = new Algorithms.Aes256CbcCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "rijndael-cbc@lysator.liu.se")
          {
            this.ClientToServerCipher = new Algorithms.Aes256CbcCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "3des-cbc")
          {
            this.ClientToServerCipher = new TripleDesCipher();
            base.CipherType = SshSession.CipherType.TripleDes;
          }
          else if (!this.Settings.fipsMode && wanted[i] == "blowfish-cbc")
          {
            this.ClientToServerCipher = new BlowfishCipher();
            base.CipherType = SshSession.CipherType.Blowfish;
          }
          else if (!this.Settings.fipsMode && wanted[i] == "none")
          {
            this.ClientToServerCipher = new CipherSuite();
            base.CipherType = SshSession.CipherType.None;
          }
        }
      if (this.ClientToServerCipher == null) throw new Exception("Could not negotiate encryption algorithm");
      offered = reader.ReadString();
      wanted = ciphers.Split(new Char[] { ',' });
      this.ServerToClientCipher = null;
      for (int i = 0; this.ServerToClientCipher == null && i < wanted.Length; i++)
        if (offered.IndexOf(wanted[i]) >= 0)
        {
          if (wanted[i] == "aes128-gcm@openssh.com")
          {
            this.ServerToClientCipher = new Algorithms.Aes128GcmCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "aes128-ctr")
          {
            this.ServerToClientCipher = new Algorithms.Aes128CtrCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "aes128-cbc")
          {
            this.ServerToClientCipher = new Algorithms.Aes128CbcCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "aes192-gcm@openssh.com")
          {
            this.ServerToClientCipher = new Algorithms.Aes192GcmCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "aes192-ctr")
          {
            this.ServerToClientCipher = new Algorithms.Aes192CtrCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "aes192-cbc")
          {
            this.ServerToClientCipher = new Algorithms.Aes192CbcCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "aes256-gcm@openssh.com")
          {
            this.ServerToClientCipher = new Algorithms.Aes256GcmCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "aes256-ctr")
          {
            this.ServerToClientCipher = new Algorithms.Aes256CtrCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "aes256-cbc")
          {
            this.ServerToClientCipher = new Algorithms.Aes256CbcCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "chacha20-poly1305@openssh.com")
          {
            this.ServerToClientCipher = new ChaCha20Poly1305Cipher();
            base.CipherType = SshSession.CipherType.ChaCha20;
          }
          else if (wanted[i] == "rijndael128-cbc")
          {
            this.ServerToClientCipher = new Algorithms.Aes128CbcCipher();
            base.CipherType = SshSession.CipherType.Aes128;
          }
          else if (wanted[i] == "rijndael192-cbc")
          {
            this.ServerToClientCipher = new Algorithms.Aes192CbcCipher();
            base.CipherType = SshSession.CipherType.Aes192;
          }
          else if (wanted[i] == "rijndael256-cbc")
          {
            this.ServerToClientCipher = new Algorithms.Aes256CbcCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "rijndael-cbc@lysator.liu.se")
          {
            this.ServerToClientCipher = new Algorithms.Aes256CbcCipher();
            base.CipherType = SshSession.CipherType.Aes256;
          }
          else if (wanted[i] == "3des-cbc")
          {
            this.ServerToClientCipher = new TripleDesCipher();
            base.CipherType = SshSession.CipherType.TripleDes;
          }
          else if (!this.Settings.fipsMode && wanted[i] == "blowfish-cbc")
          {
            this.ServerToClientCipher = new BlowfishCipher();
            base.CipherType = SshSession.CipherType.Blowfish;
          }
          else if (!this.Settings.fipsMode && wanted[i] == "none")
          {
            this.ServerToClientCipher = new CipherSuite();
            base.CipherType = SshSession.CipherType.None;
          }
        }
      if (this.ServerToClientCipher == null) throw new Exception("Could not negotiate encryption algorithm");
      offered = "," + reader.ReadString() + ",";
      wanted = macs.Split(new Char[] { ',' });
      this.MacClientToServer = null;
      for (int i = 0; this.MacClientToServer == null && i < wanted.Length; i++)
        if (offered.IndexOf("," + wanted[i] + ",") >= 0)
        {
          if (wanted[i] == "hmac-sha2-256-etm@openssh.com")
            this.MacClientToServer = new Algorithms.HmacSha256EtmMac();
          else if (wanted[i] == "hmac-sha2-256")
            this.MacClientToServer = new Algorithms.HmacSha256Mac();
          else if (wanted[i] == "hmac-sha2-512-etm@openssh.com")
            this.MacClientToServer = new Algorithms.HmacSha512EtmMac();
          else if (wanted[i] == "hmac-sha1-etm@openssh.com")
            this.MacClientToServer = new Algorithms.HmacSha1EtmMac();
          else if (wanted[i] == "hmac-sha2-512")
            this.MacClientToServer = new Algorithms.HmacSha512Mac();
          else if (wanted[i] == "hmac-sha1")
          {
            this.MacClientToServer = new Algorithms.HmacSha1Mac();
            if (base.TruncateMac) this.MacClientToServer.Index = 16;
          }
          else if (wanted[i] == "hmac-sha1-96")
            this.MacClientToServer = new Algorithms.HmacSha1TruncatedMac();
          else if (!this.Settings.fipsMode && wanted[i] == "hmac-md5")
            this.MacClientToServer = new Algorithms.HmacMd5Mac();
        }
      if (this.MacClientToServer == null) throw new Exception("Could not negotiate mac algorithm");
      offered = "," + reader.ReadString() + ",";
      wanted = macs.Split(new Char[] { ',' });
      this.MacServerToClient = null;
      for (int i = 0; this.MacServerToClient == null && i < wanted.Length; i++)
        if (offered.IndexOf("," + wanted[i] + ",") >= 0)
        {
          if (wanted[i] == "hmac-sha2-256-etm@openssh.com")
            this.MacServerToClient = new Algorithms.HmacSha256EtmMac();
          else if (wanted[i] == "hmac-sha2-256")
            this.MacServerToClient = new Algorithms.HmacSha256Mac();
          else if (wanted[i] == "hmac-sha2-512-etm@openssh.com")
            this.MacServerToClient = new Algorithms.HmacSha512EtmMac();
          else if (wanted[i] == "hmac-sha1-etm@openssh.com")
            this.MacServerToClient = new Algorithms.HmacSha1EtmMac();
          else if (wanted[i] == "hmac-sha2-512")
            this.MacServerToClient = new Algorithms.HmacSha512Mac();
          else if (wanted[i] == "hmac-sha1")
          {
            this.MacServerToClient = new Algorithms.HmacSha1Mac();
            if (base.TruncateMac) this.MacServerToClient.Index = 16;
          }
          else if (wanted[i] == "hmac-sha1-96")
            this.MacServerToClient = new Algorithms.HmacSha1TruncatedMac();
          else if (!this.Settings.fipsMode && wanted[i] == "hmac-md5")
            this.MacServerToClient = new Algorithms.HmacMd5Mac();
        }
      if (this.MacServerToClient == null) throw new Exception("Could not negotiate mac algorithm");
      if (base.CompressionPending != 0)
      {
        offered = "," + reader.ReadString() + ",";
        if (offered.IndexOf(",zlib,") != -1)
        {
          base.CompressOutput = true;
          base.ZlibOutbound = true;
        }
        else if (offered.IndexOf(",zlib@openssh.com,") != -1)
        {
          base.CompressOutput = false;
          base.ZlibOutbound = true;
        }
        else base.CompressionPending = 0;
        offered = "," + reader.ReadString() + ",";
        if (offered.IndexOf(",zlib,") != -1)
        {
          base.CompressOutput = true;
          base.ZlibInbound = true;
        }
        else if (offered.IndexOf(",zlib@openssh.com,") != -1)
        {
          base.CompressOutput = false;
          base.ZlibInbound = true;
        }
        else base.CompressionPending = 0;
      }
      int size = this.ClientToServerCipher.DecryptionBlockSize;
      if (size < this.ServerToClientCipher.DecryptionBlockSize) size = this.ServerToClientCipher.DecryptionBlockSize;
      if (size < this.ClientToServerCipher.EncryptionBlockSize) size = this.ClientToServerCipher.EncryptionBlockSize;
      if (size < this.ServerToClientCipher.EncryptionBlockSize) size = this.ServerToClientCipher.EncryptionBlockSize;
      if (size < this.MacClientToServer.Counter) size = this.MacClientToServer.Counter;
      if (size < this.MacServerToClient.Counter) size = this.MacServerToClient.Counter;
      return size;
    }
  }
}
