using System;
using SolvaFen.Client;
namespace App.Cryptography
{
	using Ssh.Core;

	internal class SshClientTransport:
		TransportBase
        {
    internal Mac InboundMac = null;
    internal Mac OutboundMac = null;
    internal BlockCipherAlgorithm InboundCipher = null;
    internal BlockCipherAlgorithm OutboundCipher = null;
    internal Mac OutboundMacNegotiated = null;
    internal Mac InboundMacNegotiated = null;
    internal BlockCipherAlgorithm OutboundCipherNegotiated = null;
    internal BlockCipherAlgorithm InboundCipherNegotiated = null;
    internal HostKeyAlgorithm HostKeyAlgorithm = null;
    internal int ReceiveCounter = 0;
    internal int SendCounter = 0;
    private long pendingPacketLength = 0L;
    internal SshClientTransport()
    {
        ProtocolVersion = 2;
    }
    internal SshClientTransport(byte[] data)
        : base(data, data.Length)
    {
        ProtocolVersion = 2;
    }
    internal SshClientTransport(byte[] data, int length)
        : base(data, length)
    {
        ProtocolVersion = 2;
    }
    internal override bool ReceivePacket(LineReader input)
    {
        long paddingLength,
            remaining;
        byte[] mac = null;
        int blockSize = (InboundCipher != null && EncryptionActive) ? InboundCipher.BlockSize : 8;
        int macLength = (InboundCipher != null && InboundCipher.TagSize == 0 && InboundMac != null && EncryptionActive) ? InboundMac.Length : 0;
        bool encryptThenMac = (InboundMac != null && InboundMac.Length > 0 && EncryptionActive && InboundMac.EncryptThenMac);
        int lengthFieldSize = !(!encryptThenMac && (InboundCipher == null || InboundCipher.TagSize == 0)) ? 4 : 0;
        int tagSize = (InboundCipher != null) ? InboundCipher.TagSize : 0;
        if (pendingPacketLength == 0L)
        {
            if (input.GetLength() < blockSize)
                return false;
            InboundBuffer.Clear();
            if (EncryptionActive)
            {
                if (tagSize > 0)
                {
                    byte[] header = input.PeekAll();
                    pendingPacketLength = InboundCipher.DecryptLength((uint)InboundSequence, ref header);
                }
                else if (encryptThenMac)
                {
                    pendingPacketLength = input.PeekUInt32();
                }
                else
                {
                    byte[] firstBlock = input.Read(blockSize);
                    byte[] decrypted = new byte[blockSize];
                    InboundCipher.Decrypt(ref firstBlock, ref decrypted);
                    InboundBuffer.Write(ref decrypted);
                    pendingPacketLength = ByteConverter.ToUInt32(ref decrypted);
                    firstBlock = null;
                }
            }
            else
            {
                byte[] firstBlock = input.Read(blockSize);
                InboundBuffer.Write(ref firstBlock);
                firstBlock = null;
                pendingPacketLength = InboundBuffer.ReadUInt32();
            }
            if (pendingPacketLength < 5L || pendingPacketLength > 262144L)
            {
                throw (new Exception("Bad packet length"));
            }
        }
        if (lengthFieldSize != 0)
            remaining = pendingPacketLength;
        else remaining = (uint)(4L + pendingPacketLength - blockSize);
        if (input.GetLength() < (remaining + lengthFieldSize + tagSize + macLength))
            return false;
        else
        {
            if (encryptThenMac && tagSize == 0)
            {
                byte[] macInput = input.Peek((int)(lengthFieldSize + remaining));
                mac = InboundMac.Compute((uint)InboundSequence, ref macInput);
            }
            if (EncryptionActive)
            {
                if ((remaining + lengthFieldSize) > 0)
                {
                    byte[] encrypted;
                    if (tagSize != 0)
                    {
                        encrypted = input.Peek((int)remaining + lengthFieldSize + tagSize);
                        byte[] plain = new byte[encrypted.Length];
                        InboundCipher.Decrypt(ref encrypted, ref plain);
                        encrypted = null;
                        InboundBuffer.Write(ref plain, 0, (int)(remaining + lengthFieldSize));
                        plain = null;
                    }
                    else
                    {
                        if (lengthFieldSize != 0 && tagSize == 0)
                            InboundBuffer.WriteUInt32(pendingPacketLength); // re copy the first 4 bytes into payload 
                        encrypted = input.Slice(lengthFieldSize, (int)remaining);
                        byte[] plain = new byte[encrypted.Length];
                        InboundCipher.Decrypt(ref encrypted, ref plain); // decrypt the rest
                        encrypted = null;
                        InboundBuffer.Write(ref plain);
                        plain = null;
                    }
                    input.Skip((int)(remaining + lengthFieldSize + tagSize));
                }
            }
            else
            {
                byte[] body = input.Read((int)remaining);
                InboundBuffer.Write(ref body);
                body = null;
            }
            if (tagSize == 0)
            {
                if (InboundMac != null && InboundMac.Length > 0 && EncryptionActive)
                {
                    if (!(encryptThenMac))
                    {
                        mac = InboundMac.Compute((uint)InboundSequence, ref InboundBuffer.Buffer, InboundBuffer.Offset, InboundBuffer.GetLength());
                    }
                    if (mac == null)
                        return false;

                    // check MAC
                    byte[] receivedMac = input.Read(InboundMac.Length);
                    if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(receivedMac, mac.AsSpan(0, receivedMac.Length)))
                        throw new Exception("Corrupted MAC on input.");
                }
            }
            // skip packet size
            if (EncryptionActive)
                InboundBuffer.Skip(4);
            InboundSequence++;

            // remove padding
            paddingLength = InboundBuffer.ReadByte();
            if (paddingLength < 4L)
                throw new Exception("Corrupted padlen on input");
            InboundBuffer.TrimEnd((int)paddingLength);
            if (EncryptionActive && InboundCompressionActive && CompressionAllowed)
            {
                CompressionBuffer.Clear();
                Decompress(ref InboundBuffer, ref CompressionBuffer);
                InboundBuffer.Clear();
                byte[] decompressed = CompressionBuffer.PeekAll();
                InboundBuffer.Write(ref decompressed);
            }

            pendingPacketLength = 0L;
            return true;
        }
    }

    // takes data from a passed packet, compresses and encrypts
    internal override byte[] BuildPacket()
    {
        byte messageId;
        byte[] mac = null;
        byte paddingLength;
        byte[] padding;
        uint packetLength = 0u;
        int length;
        int blockSize = (OutboundCipher != null && EncryptionActive) ? OutboundCipher.BlockSize : 8;
        bool encryptThenMac = (OutboundMac != null && OutboundMac.Length > 0 && EncryptionActive && OutboundMac.EncryptThenMac);
        int macLength = (OutboundCipher != null && OutboundCipher.TagSize == 0 && OutboundMac != null && EncryptionActive) ? OutboundMac.Length : 0;
        int lengthFieldSize = !(!encryptThenMac && (OutboundCipher == null || OutboundCipher.TagSize == 0)) ? 4 : 0;
        int tagSize = (OutboundCipher != null) ? OutboundCipher.TagSize : 0;

        messageId = OutboundBuffer.Slice(5, 1)[0];

        if (EncryptionActive && OutboundCompressionActive && CompressionAllowed)
        { // compress before padding
            OutboundBuffer.Skip(5);
            CompressionBuffer.Clear();
            Compress(ref OutboundBuffer, ref CompressionBuffer);

            OutboundBuffer.Clear();
            byte[] header = new byte[5];
            byte[] compressed = CompressionBuffer.PeekAll();
            // clear first 5 bytes for next step
            header[0] = header[1] = header[2] = header[3] = header[4] = 0;
            OutboundBuffer.Write(ref header);
            OutboundBuffer.Write(ref compressed);
        }

        length = OutboundBuffer.GetLength();
        length -= lengthFieldSize; // everything after the first 4 bytes
        paddingLength = (byte)(blockSize - (length % blockSize));
        if (paddingLength < 4)
            paddingLength += (byte)blockSize;

        padding = new byte[paddingLength];
        if (EncryptionActive || messageId == 21)
        {
            System.Security.Cryptography.RandomNumberGenerator.Fill(padding);
        }
        OutboundBuffer.Write(ref padding);
        length = OutboundBuffer.GetLength();

        packetLength = (uint)(OutboundBuffer.GetLength() - 4);
        System.Array.Copy(ByteConverter.GetBytes(packetLength),0,OutboundBuffer.Buffer,OutboundBuffer.Offset,4);
        OutboundBuffer.Buffer[OutboundBuffer.Offset + 4] = (byte)(paddingLength & 255);

        if (OutboundMac != null && OutboundMac.Length > 0 && EncryptionActive && !(OutboundMac.EncryptThenMac))
        {
            mac = OutboundMac.Compute((uint)OutboundSequence, ref OutboundBuffer.Buffer, OutboundBuffer.Offset, OutboundBuffer.GetLength());
        }
        // now put it in the payload
        LineReader packet = new LineReader();
        if (EncryptionActive)
        {
            byte[] plain;
            if (tagSize != 0)
            {
                plain = OutboundBuffer.Peek(OutboundBuffer.GetLength());
            }
            else
            {
                if (encryptThenMac && OutboundCipher.TagSize == 0)
                    packet.WriteUInt32((long)(length - 4));
                plain = OutboundBuffer.Slice(lengthFieldSize, OutboundBuffer.GetLength() - lengthFieldSize);
            }
            byte[] encrypted = new byte[plain.Length + OutboundCipher.TagSize];
            OutboundCipher.Encrypt(ref plain, ref encrypted);
            packet.Write(ref encrypted);
        }
        else // no encrypt
        {
            byte[] plain = OutboundBuffer.Read(OutboundBuffer.GetLength());
            packet.Write(ref plain);
            plain = null;
        }
        if (EncryptionActive && macLength > 0)
        { // mac appended after encrypted data
            if (OutboundMac != null && OutboundMac.Length > 0)
            {
                if (OutboundMac.EncryptThenMac)
                {
                    byte[] encryptedPacket = packet.PeekAll();
                    mac = OutboundMac.Compute((uint)OutboundSequence, ref encryptedPacket);
                }
                packet.Write(ref mac, 0, OutboundMac.Length);
            }
        }
        OutboundSequence++;

        // reset output payload
        OutboundBuffer.Clear();

        return packet.ToArray();
    }
    internal override void SendMessageId(int messageId)
    {
        int length = 6;
        byte[] message = new byte[length];
        message[length - 1] = (byte)messageId;
        OutboundBuffer.Clear();
        OutboundBuffer.Write(ref message, 0, length);
    }
    internal override void SetKeys(EncryptionMethods method, byte[] key, byte[] iv)
    {
    }

    // workhorse does the negotiation - returns allocation length
    internal int NegotiateAlgorithms(byte[] payload, ref bool strictKex)
    {
        LineReader reader = new LineReader(ref payload);
        reader.Skip(16); // skip cookie
        string list = "," + reader.ReadString() + ",";
        if (!(list.IndexOf("kex-strict-s-v00@openssh.com") < 0))
            strictKex = true;
        if (!(list.IndexOf(",diffie-hellman-group14-sha256,") < 0))
            KeyExchangeAlgorithm = new KexGroup14Sha256();
        else if (!(list.IndexOf(",diffie-hellman-group18-sha512,") < 0))
            KeyExchangeAlgorithm = new KexGroup18Sha512();
        else if (!(list.IndexOf(",diffie-hellman-group-exchange-sha256,") < 0))
            KeyExchangeAlgorithm = new DiffieHellmanGroupExchangeSha256();
        else if (!(list.IndexOf(",diffie-hellman-group-exchange-sha1,") < 0))
            KeyExchangeAlgorithm = new DiffieHellmanGroupExchangeSha1();
        else if (!(list.IndexOf(",diffie-hellman-group1-sha1,") < 0))
            KeyExchangeAlgorithm = new DiffieHellmanGroup1Exchange();
        else if (!(list.IndexOf(",diffie-hellman-group14-sha1,") < 0))
            KeyExchangeAlgorithm = new DiffieHellmanGroup14Exchange();
        else
            throw (new Exception("Could not negotiate key exchange algorithm."));

        list = "," + reader.ReadString() + ",";
        if (!(DisableRsaSha2Signatures) && !(list.IndexOf(",rsa-sha2-256,") == -1))
        {
            HostKeyAlgorithm = new FtpTls.RsaSha256Key();
        }
        else if (!(DisableRsaSha2Signatures) && !(list.IndexOf(",rsa-sha2-512,") == -1))
        {
            HostKeyAlgorithm = new FtpTls.RsaSha512Key();
        }
        else if (!(list.IndexOf(",ssh-ed25519,") == -1))
        {
            HostKeyAlgorithm = new Ed25519Key();
        }
        else if (!(list.IndexOf(",ecdsa-sha2-nistp256,") == -1))
        {
            HostKeyAlgorithm = new FtpTls.EcdsaNistP256Key();
        }
        else if (!(list.IndexOf(",ecdsa-sha2-nistp384,") == -1))
        {
            HostKeyAlgorithm = new FtpTls.EcdsaNistP384Key();
        }
        else if (!(list.IndexOf(",ecdsa-sha2-nistp521,") == -1))
        {
            HostKeyAlgorithm = new FtpTls.EcdsaNistP521Key();
        }
        else if (!(list.IndexOf(",ssh-rsa,") == -1))
        {
            HostKeyAlgorithm = new RsaKey();
        }
        else if (!(list.IndexOf(",ssh-dss,") == -1))
        {
            HostKeyAlgorithm = new DsaKeyAlgorithm();
        }
        else
            throw (new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not negotiate key signature algorithm."));

        list = "," + reader.ReadString() + ",";
        if ((list.IndexOf(",aes128-ctr,") != -1) && (SelectedEncryption == EncryptionMethods.Aes || SelectedEncryption == EncryptionMethods.Aes128 || (SelectedEncryption == EncryptionMethods.Auto))) {
		    InboundCipherNegotiated = new FtpTls.Aes128CtrCipher();
			SelectedEncryption = EncryptionMethods.Aes128;
		} else
			if ((list.IndexOf(",aes128-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes || SelectedEncryption == EncryptionMethods.Aes128 || (SelectedEncryption == EncryptionMethods.Auto))) {
		        InboundCipherNegotiated = new FtpTls.Aes128CbcCipher();
				SelectedEncryption = EncryptionMethods.Aes128;
			} else
				if ((list.IndexOf(",aes128-gcm@openssh.com,") != -1) && (SelectedEncryption == EncryptionMethods.Aes || SelectedEncryption == EncryptionMethods.Aes128 || (SelectedEncryption == EncryptionMethods.Auto))) {
		            InboundCipherNegotiated = new FtpTls.Aes128GcmCipher();
					SelectedEncryption = EncryptionMethods.Aes128;
				} else
					if ((list.IndexOf(",aes192-ctr,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                InboundCipherNegotiated = new FtpTls.Aes192CtrCipher();
						SelectedEncryption = EncryptionMethods.Aes192;
					} else
						if ((list.IndexOf(",aes192-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                    InboundCipherNegotiated = new FtpTls.Aes192CbcCipher();
							SelectedEncryption = EncryptionMethods.Aes192;
						} else
							if ((list.IndexOf(",aes192-gcm@openssh.com,") != -1) && (SelectedEncryption == EncryptionMethods.Aes || SelectedEncryption == EncryptionMethods.Aes192 || (SelectedEncryption == EncryptionMethods.Auto))) {
		                        InboundCipherNegotiated = new FtpTls.Aes192GcmCipher();
								SelectedEncryption = EncryptionMethods.Aes192;
							} else
								if ((list.IndexOf(",aes256-ctr,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                            InboundCipherNegotiated = new FtpTls.Aes256CtrCipher();
									SelectedEncryption = EncryptionMethods.Aes256;
								} else
									if ((list.IndexOf(",aes256-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                InboundCipherNegotiated = new FtpTls.Aes256CbcCipher();
										SelectedEncryption = EncryptionMethods.Aes256;
									} else
										if ((list.IndexOf(",aes256-gcm@openssh.com,") != -1) && (SelectedEncryption == EncryptionMethods.Aes || SelectedEncryption == EncryptionMethods.Aes256 || (SelectedEncryption == EncryptionMethods.Auto))) {
											InboundCipherNegotiated = new FtpTls.Aes256GcmCipher();
											SelectedEncryption = EncryptionMethods.Aes256;
										} else
											if ((list.IndexOf(",rijndael128-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes128 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                        InboundCipherNegotiated = new FtpTls.Aes128CbcCipher();
												SelectedEncryption = EncryptionMethods.Aes128;
											} else
												if ((list.IndexOf(",rijndael192-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                            InboundCipherNegotiated = new FtpTls.Aes192CbcCipher();
													SelectedEncryption = EncryptionMethods.Aes192;
												} else
													if ((list.IndexOf(",rijndael256-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                InboundCipherNegotiated = new FtpTls.Aes256CbcCipher();
														SelectedEncryption = EncryptionMethods.Aes256;
													} else
														if ((list.IndexOf(",rijndael-cbc@lysator.liu.se,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                    InboundCipherNegotiated = new FtpTls.Aes256CbcCipher();
															SelectedEncryption = EncryptionMethods.Aes256;
														} else
															if ((list.IndexOf(",3des-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.TripleDes || SelectedEncryption == EncryptionMethods.Des || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                        InboundCipherNegotiated = new TripleDesCipher();
																SelectedEncryption = EncryptionMethods.TripleDes;
															} else
																if ((list.IndexOf(",blowfish-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Blowfish || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                            InboundCipherNegotiated = new BlowfishAlgorithm();
																	SelectedEncryption = EncryptionMethods.Blowfish;
																} else
																	if ((list.IndexOf(",none,") != -1) && (SelectedEncryption == EncryptionMethods.None)) {
		                                                                InboundCipherNegotiated = new BlockCipherAlgorithm();
																		SelectedEncryption = EncryptionMethods.None;
																	} else
																		throw (new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not negotiate encryption algorithm"));


        list = "," + reader.ReadString() + ",";
        if ((list.IndexOf(",aes128-ctr,") != -1) && (SelectedEncryption == EncryptionMethods.Aes128 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		    OutboundCipherNegotiated = new FtpTls.Aes128CtrCipher();
			SelectedEncryption = EncryptionMethods.Aes128;
		} else
			if ((list.IndexOf(",aes128-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes128 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		        OutboundCipherNegotiated = new FtpTls.Aes128CbcCipher();
				SelectedEncryption = EncryptionMethods.Aes128;
			} else
				if ((list.IndexOf(",aes128-gcm@openssh.com,") != -1) && (SelectedEncryption == EncryptionMethods.Aes128 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		            OutboundCipherNegotiated = new FtpTls.Aes128GcmCipher();
					SelectedEncryption = EncryptionMethods.Aes128;
				} else
					if ((list.IndexOf(",aes192-ctr,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                OutboundCipherNegotiated = new FtpTls.Aes192CtrCipher();
						SelectedEncryption = EncryptionMethods.Aes192;
					} else
						if ((list.IndexOf(",aes192-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                    OutboundCipherNegotiated = new FtpTls.Aes192CbcCipher();
							SelectedEncryption = EncryptionMethods.Aes192;
						} else
							if ((list.IndexOf(",aes192-gcm@openssh.com,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                        OutboundCipherNegotiated = new FtpTls.Aes192GcmCipher();
								SelectedEncryption = EncryptionMethods.Aes192;
							} else
								if ((list.IndexOf(",aes256-ctr,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                            OutboundCipherNegotiated = new FtpTls.Aes256CtrCipher();
									SelectedEncryption = EncryptionMethods.Aes256;
								} else
									if ((list.IndexOf(",aes256-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                OutboundCipherNegotiated = new FtpTls.Aes256CbcCipher();
										SelectedEncryption = EncryptionMethods.Aes256;
									} else
										if ((list.IndexOf(",aes256-gcm@openssh.com,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
											OutboundCipherNegotiated = new FtpTls.Aes256GcmCipher();
											SelectedEncryption = EncryptionMethods.Aes256;
										} else
											if ((list.IndexOf(",rijndael128-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes128 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                        OutboundCipherNegotiated = new FtpTls.Aes128CbcCipher();
												SelectedEncryption = EncryptionMethods.Aes128;
											} else
												if ((list.IndexOf(",rijndael192-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes192 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                            OutboundCipherNegotiated = new FtpTls.Aes192CbcCipher();
													SelectedEncryption = EncryptionMethods.Aes192;
												} else
													if ((list.IndexOf(",rijndael256-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                OutboundCipherNegotiated = new FtpTls.Aes256CbcCipher();
														SelectedEncryption = EncryptionMethods.Aes256;
													} else
														if ((list.IndexOf(",rijndael-cbc@lysator.liu.se,") != -1) && (SelectedEncryption == EncryptionMethods.Aes256 || SelectedEncryption == EncryptionMethods.Aes || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                    OutboundCipherNegotiated = new FtpTls.Aes256CbcCipher();
															SelectedEncryption = EncryptionMethods.Aes256;
														} else
															if ((list.IndexOf(",3des-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.TripleDes || SelectedEncryption == EncryptionMethods.Des || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                        OutboundCipherNegotiated = new TripleDesCipher();
																SelectedEncryption = EncryptionMethods.TripleDes;
															} else
																if ((list.IndexOf(",blowfish-cbc,") != -1) && (SelectedEncryption == EncryptionMethods.Blowfish || (SelectedEncryption == EncryptionMethods.Auto))) {
		                                                            OutboundCipherNegotiated = new BlowfishAlgorithm();
																	SelectedEncryption = EncryptionMethods.Blowfish;
																} else
																	if ((list.IndexOf(",none,") != -1) && (SelectedEncryption == EncryptionMethods.None)) {
		                                                                OutboundCipherNegotiated = new BlockCipherAlgorithm();
																		SelectedEncryption = EncryptionMethods.None;
																	} else
																		throw (new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not negotiate encryption algorithm"));


        list = "," + reader.ReadString() + ",";
        if (!(list.IndexOf(",hmac-sha2-256-etm@openssh.com,") == -1)) {
	        InboundMacNegotiated = new HmacSha256EtmAlgorithm();
		} else
			if (!(list.IndexOf(",hmac-sha2-256,") == -1)) {
	            InboundMacNegotiated = new HmacSha256Algorithm();
			} else
				if (!(list.IndexOf(",hmac-sha2-512-etm@openssh.com,") == -1)) {
	                InboundMacNegotiated = new HmacSha512EtmAlgorithm();
				} else
					if (!(list.IndexOf(",hmac-sha1-etm@openssh.com,") == -1)) {
	                    InboundMacNegotiated = new HmacSha1EtmAlgorithm();
					} else
						if (!(list.IndexOf(",hmac-sha2-512,") == -1)) {
	                        InboundMacNegotiated = new HmacSha512Algorithm();
						} else
							if (!(list.IndexOf(",hmac-sha1,") == -1)) {
	                            InboundMacNegotiated = new HmacSha1Algorithm();
								if (UseFullLengthMacKey)
                                    InboundMacNegotiated.Length = 16;
							} else
								if (!(list.IndexOf(",hmac-sha1-96,") == -1)) {
	                                InboundMacNegotiated = new HmacSha1Truncated96Algorithm();
								} else
									if (!(list.IndexOf(",hmac-md5,") == -1)) {
	                                    InboundMacNegotiated = new HmacMd5Algorithm();
									} else
										throw (new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not negotiate mac algorithm"));


        list = "," + reader.ReadString() + ",";
        if (!(list.IndexOf(",hmac-sha2-256-etm@openssh.com,") == -1)) {
	        OutboundMacNegotiated = new HmacSha256EtmAlgorithm();
		} else
			if (!(list.IndexOf(",hmac-sha2-256,") == -1)) {
	            OutboundMacNegotiated = new HmacSha256Algorithm();
			} else
				if (!(list.IndexOf(",hmac-sha2-512-etm@openssh.com,") == -1)) {
	                OutboundMacNegotiated = new HmacSha512EtmAlgorithm();
				} else
					if (!(list.IndexOf(",hmac-sha1-etm@openssh.com,") == -1)) {
	                    OutboundMacNegotiated = new HmacSha1EtmAlgorithm();
					} else
						if (!(list.IndexOf(",hmac-sha2-512,") == -1)) {
	                        OutboundMacNegotiated = new HmacSha512Algorithm();
						} else
							if (!(list.IndexOf(",hmac-sha1,") == -1)) {
	                            OutboundMacNegotiated = new HmacSha1Algorithm();
								if (UseFullLengthMacKey)
                                    OutboundMacNegotiated.Length = 16;
							} else
								if (!(list.IndexOf(",hmac-sha1-96,") == -1)) {
	                                OutboundMacNegotiated = new HmacSha1Truncated96Algorithm();
								} else
									if (!(list.IndexOf(",hmac-md5,") == -1)) {
	                                    OutboundMacNegotiated = new HmacMd5Algorithm();
									} else
										throw (new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not negotiate mac algorithm"));


        if (CompressionLevel!=0) {
    	    list="," + reader.ReadString() + ",";
            if (!(list.IndexOf(",zlib,")==-1)) {
	            CompressImmediately=true;
	            OutboundCompressionNegotiated=true;
            } else if(!(list.IndexOf(",zlib@openssh.com,")==-1)) {
	            CompressImmediately=false;
	            OutboundCompressionNegotiated=true;
            } else
	            CompressionLevel=0;
		
            list="," + reader.ReadString() + ",";
            if (!(list.IndexOf(",zlib,")==-1)) {
	            CompressImmediately=true;
	            InboundCompressionNegotiated=true;
            } else if (!(list.IndexOf(",zlib@openssh.com,")==-1)) {
	            CompressImmediately=false;
	            InboundCompressionNegotiated=true;
            } else 
	            CompressionLevel=0;
        }

        int size=InboundCipherNegotiated.KeySize;
        if (size<OutboundCipherNegotiated.KeySize)
            size=OutboundCipherNegotiated.KeySize;

        if (size<InboundCipherNegotiated.BlockSize)
            size=InboundCipherNegotiated.BlockSize;

        if (size<OutboundCipherNegotiated.BlockSize)
            size=OutboundCipherNegotiated.BlockSize;

        if (size<InboundMacNegotiated.KeySize)
            size=InboundMacNegotiated.KeySize;

        if (size<OutboundMacNegotiated.KeySize)
            size=OutboundMacNegotiated.KeySize;

        return size;
    }
}
}
namespace Ssh.Core
{
	internal class TransportBase
	{
        internal int ProtocolVersion=0;
        internal LineReader InboundBuffer=new LineReader();
        internal LineReader OutboundBuffer=new LineReader();
        internal bool EncryptionActive=false;
        internal SolvaFen.Client.EncryptionMethods SelectedEncryption=SolvaFen.Client.EncryptionMethods.Auto;
        internal bool UseFullLengthMacKey=false;
        internal bool DisableRsaSha2Signatures=false;
        internal KeyExchange KeyExchangeAlgorithm=null;
	    internal bool IsDelayedCompressionPending=false;
	    internal bool IsKeyExchangeComplete=false;
        internal int CompressionLevel=6;
        internal bool CompressionInitialized=false;
        internal bool CompressionAllowed=true;
        internal bool CompressImmediately=true;
	    internal bool DeflaterInitialized=false;
	    internal bool InflaterInitialized=false;
        internal bool OutboundCompressionActive=false;
	    internal bool InboundCompressionActive=false;
	    internal bool OutboundCompressionNegotiated=false;
	    internal bool InboundCompressionNegotiated=false;
        internal LineReader CompressionBuffer=new LineReader(); // compression buffer output
	    internal ZStream Inflater=new ZStream();
	    internal ZStream Deflater=new ZStream();
	    internal int InboundSequence=0;
	    internal int OutboundSequence=0;

		internal TransportBase()
		{
		}
		internal TransportBase(byte[] data) : this(data,data.Length)
		{ }
		internal TransportBase(byte[] data,int length)
		{
            LineReader packet=new LineReader(ref data,length); 
            this.ReceivePacket(packet);
		}
	    public void SetCompressionLevel(int level)
        {
            this.ResetDeflater(level);
            this.ResetInflater();
            this.CompressionInitialized=true;
	    }

        private void ResetDeflater(int level)
        {
            if (this.DeflaterInitialized) Deflater.DeflateEnd();
            if (level<0 || level>9) level=6;
            Deflater.DeflateInit(level);
            this.DeflaterInitialized=true;
	    }

        public void ResetInflater()
        {
            if (this.InflaterInitialized) Inflater.InflateEnd();
            this.InflaterInitialized=true;
            Inflater.InflateInit();
		}

        public void Compress(ref LineReader source,ref LineReader destination)
        {
            byte[] chunk=new byte[4096];
            if (source.GetLength()==0)
                return;
            Deflater.NextIn=source.PeekAll();
            Deflater.AvailIn=source.GetLength();
            Deflater.NextInIndex=0;
            do {
                Deflater.NextOut=chunk;
                Deflater.NextOutIndex=0;
                Deflater.AvailOut=chunk.Length;
                int result=Deflater.Deflate(1);

                if (result!=0) break;
                destination.Write(ref chunk, 0, chunk.Length-Deflater.AvailOut);
            }
            while(Deflater.AvailOut==0);
        }
        public void Decompress(ref LineReader source, ref LineReader destination)
        {
            byte[] chunk=new byte[4096];
            Inflater.NextIn=source.PeekAll();
            Inflater.AvailIn=source.GetLength();
            Inflater.NextInIndex=0;
            while(true){
                Inflater.NextOut=chunk;
                Inflater.AvailOut=chunk.Length;
                Inflater.NextOutIndex=0;
                int result=Inflater.Inflate(1);

                if (result==-5) break;
                if (result!=0) {
                    if (Inflater.AvailOut>0) 
                        destination.Write(ref chunk,0,chunk.Length-Inflater.AvailOut); // attempt to save output
                    break;
				}

                destination.Write(ref chunk, 0, chunk.Length-Inflater.AvailOut);
			}
		}

		internal virtual bool ReceivePacket(LineReader packet)
	    {
            return false;
        }
		internal virtual void SendMessageId(int messageId)
        {
		}
		internal virtual byte[] BuildPacket()
        {
            return null;
		}
		internal virtual void SetKeys(SolvaFen.Client.EncryptionMethods method,byte[] key,byte[] iv)
        {
		}
	}
}
namespace SolvaFen.Exceptions.FtpDLX
{
	public class GeneralException:Exception
	{
		public GeneralException(string customInfo):base(customInfo)
		{}
	}
	public class AuthorizationException:GeneralException
	{
		public AuthorizationException(string customInfo):base(customInfo)
		{}
	}
	public class LicenseInvalidException:GeneralException
	{
		public LicenseInvalidException(string customInfo):base(customInfo)
		{}
	}
	public class ProtocolException:GeneralException
	{
		public ProtocolException(string customInfo):base(customInfo)
		{}
	}
	public class ServerException:GeneralException
	{
		public ServerException(string customInfo):base(customInfo)
		{}
	}
	public class TimeoutException:GeneralException
	{
		public TimeoutException(string customInfo):base(customInfo)
		{}
	}
	public class InvalidSettingException:GeneralException
	{
		public InvalidSettingException(string customInfo):base(customInfo)
		{}
	}
	public class InvalidStateException:GeneralException
	{
		public InvalidStateException(string customInfo):base(customInfo)
		{}
	}
}
