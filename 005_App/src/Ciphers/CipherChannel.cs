/*
 * Frames packets for a session. TryReadPacket turns bytes from an incoming buffer into one packet
 * in InBuffer. WritePacket turns OutBuffer into padded, encrypted and authenticated bytes on an
 * outgoing buffer. NegotiateAlgorithms picks algorithm objects from a payload of name lists.
 * Framing reads ReadCipher, WriteCipher, ReadIntegrity, WriteIntegrity and the Encrypted flag,
 * while negotiation fills InboundCipher, OutboundCipher, ReadCompressor, WriteCompressor, Cipher
 * or Mac, and KeyExchangeAlgorithm. The packetLength field carries a parsed header across
 * TryReadPacket calls, so a packet that arrives in pieces is resumed rather than parsed again.
 */
using System;

namespace Ciphers {
	
	class CipherChannel : App.Data.SessionBase {

		internal App.Data.MacAlgorithm ReadIntegrity,WriteIntegrity;
		internal App.Data.CipherContext ReadCipher,WriteCipher;
		internal App.Data.MacAlgorithm ReadCompressor,WriteCompressor;
		internal App.Data.CipherContext OutboundCipher,InboundCipher;
		internal App.Data.ProtocolMessage ServerHostKey,KeyExchangeAlgorithm;
		/// <summary>
		/// Zero means no header is pending. Otherwise it holds the length of a packet whose body
		/// has not fully arrived, and it goes back to 0 only after a packet is complete.
		/// </summary>
		long packetLength;

		internal CipherChannel() : base() {
			this.ProtocolVersion=2;
		}

		/// <summary>
		/// The base constructor calls TryReadPacket before ProtocolVersion is set, while Encrypted
		/// is false and every cipher field is null, so that first read takes the plain path with an
		/// 8-byte block.
		/// </summary>
		internal CipherChannel(ref byte[] buffer) : base(ref buffer,buffer.Length) {
			this.ProtocolVersion=2;
		}

		internal CipherChannel(ref byte[] buffer,int length) : base(ref buffer,length) {
			this.ProtocolVersion=2;
		}

		internal override bool TryReadPacket(ref App.Data.MessageBuffer buffer)
		{
			long messageLength;
			byte[] digest=null;

			// With no ReadCipher, or while unencrypted, the header block is 8 bytes. macSize
			// counts only when ReadCipher has BlockSize 0; a nonzero BlockSize adds tagSize bytes
			// instead.
			int blockSize=(this.ReadCipher!=null && this.Encrypted ? this.ReadCipher.IvSize : 8);
			int macSize=(this.ReadCipher!=null && this.ReadCipher.BlockSize==0 && this.ReadIntegrity!=null && this.Encrypted ? this.ReadIntegrity.a : 0);

			bool macFirst=(this.ReadIntegrity!=null && this.ReadIntegrity.a>0 && this.Encrypted && this.ReadIntegrity.xt==true);
			// directBytes is 4 in the two modes where the length field is obtained without
			// decrypting the first block: macFirst, and a ReadCipher with nonzero BlockSize.
			int directBytes=((macFirst==true || (this.ReadCipher!=null && this.ReadCipher.BlockSize!=0)) ? 4 : 0);
			int tagSize=(this.ReadCipher!=null ? this.ReadCipher.BlockSize : 0);

			// The header stage runs once per packet. It returns false until buffer.A() reaches
			// blockSize, then takes the length from ReadCipher.GetSize, from buffer.d() as is, or
			// by decrypting the first block and keeping its plaintext in InBuffer.
			if(this.packetLength==0) {
				if(buffer.A()<blockSize) {
					return false;
				}
				this.InBuffer.B();
				if(this.Encrypted) {
					if(tagSize>0) {
						byte[] head=buffer.b();
						this.packetLength=this.ReadCipher.GetSize(this.sendSequence,ref head);
						head=null;
					}
					else if(macFirst==true) {
						this.packetLength=buffer.d();
					}
					else {
						// Length is encrypted...
						byte[] cipherBlock=buffer.B(blockSize);
						byte[] plainBlock=new byte[blockSize];
						this.ReadCipher.InverseTransform(this.sendSequence,ref cipherBlock,ref plainBlock);
						this.InBuffer.A(ref plainBlock);
						this.packetLength=App.Data.BufferWriter.a(ref plainBlock);
						cipherBlock=null;
					}
				}
				else {
					byte[] block=buffer.B(blockSize);
					this.InBuffer.A(ref block);
					block=null;
					// Unencrypted, the first block goes into InBuffer as is, and the length is
					// read back from it.
					this.packetLength=this.InBuffer.D();
				}

				if(this.packetLength<5 || this.packetLength>0x40000) {
					throw new System.Exception(App.Strings.StringTable.CachedText219());
				}
			}

			long remaining;
			// When the first block already went into InBuffer, only the rest is due: for blockSize
			// 16 and packetLength 28, remaining is 4 + 28 - 16 = 16. With directBytes 4, the whole
			// packetLength is due.
			if(directBytes!=0) remaining=this.packetLength;
			else remaining=(uint)(4+this.packetLength-blockSize);
			// It needs the body plus the separate length, tag and trailing MAC bytes, for example
			// 28 + 4 + 16 + 0 = 48 for a tagged cipher. If fewer are available it returns false
			// and keeps packetLength for the next call.
			if(buffer.A()<remaining+directBytes+tagSize+macSize) {
				return false;
			}
			// In macFirst mode the digest covers the length field and the body as received, so it
			// is taken before anything is decrypted.
			if(macFirst==true && tagSize==0) {
				byte[] macked=buffer.b((int)(directBytes+remaining));
				digest=this.ReadIntegrity.A(this.sendSequence,ref macked);
			}

			if(this.Encrypted) {
				if(remaining+directBytes>0) {
					byte[] encrypted;
					// The tagged cipher receives length, body and tag together, but only length
					// and body are kept in InBuffer, which leaves the same layout as the other
					// paths.
					if(tagSize!=0) {
						encrypted=buffer.b((int)remaining+directBytes+tagSize);
						byte[] decrypted=new byte[encrypted.Length];
						this.ReadCipher.InverseTransform(this.sendSequence,ref encrypted,ref decrypted);
						encrypted=null;
						this.InBuffer.A(ref decrypted,0,(int)(remaining+directBytes));
						decrypted=null;
					}
					else {
						// Here the length was never decrypted, so packetLength is written to
						// InBuffer first to rebuild that layout; the body is then decrypted
						// starting at offset directBytes.
						if(directBytes!=0 && tagSize==0) this.InBuffer.A((long)this.packetLength);
						encrypted=buffer.A(directBytes,(int)remaining);
						byte[] decrypted=new byte[encrypted.Length];
						this.ReadCipher.InverseTransform(this.sendSequence,ref encrypted,ref decrypted);
						encrypted=null;
						this.InBuffer.A(ref decrypted);
						decrypted=null;
					}
					buffer.A((int)(remaining+directBytes+tagSize));
				}
			}
			else {
				byte[] plain=buffer.B((int)remaining);
				this.InBuffer.A(ref plain);
				plain=null;
			}
			// The trailing MAC check runs only for a cipher without a tag. Unless macFirst, the
			// digest is taken over InBuffer's plaintext; a null digest returns false, and the
			// received bytes are compared one by one, throwing at the first difference.
			if(tagSize==0 && this.ReadIntegrity!=null && this.ReadIntegrity.a>0 && this.Encrypted) {
				if(macFirst==false) digest=this.ReadIntegrity.A(this.sendSequence,ref this.InBuffer.xu,this.InBuffer.xv,this.InBuffer.A());
				if(digest==null) {
					return false;
				}
				byte[] received=buffer.B(this.ReadIntegrity.a);
				for(int q=0;q<received.Length;q++) {
					if(received[q]!=digest[q]) {
						throw new System.Exception(App.Strings.StringTable.CachedText220());
					}
				}
			}

			if(this.Encrypted) this.InBuffer.A(4);
			// The counter advances once per packet that passes every check, and the new value is
			// used by GetSize, InverseTransform and the digest of the next packet.
			this.sendSequence++;
			messageLength=this.InBuffer.c();
			if(messageLength<4) {
				throw new System.Exception(App.Strings.StringTable.CachedText221());
			}
			this.InBuffer.C((int)messageLength);
			// When Encrypted, HasPendingAuth and Ready all hold, the packet is passed through
			// Deflate into Scratch, and InBuffer is refilled from the result.
			if(this.Encrypted && this.HasPendingAuth && this.Ready) {
				this.Scratch.B();
				this.Deflate(this.InBuffer,this.Scratch);
				this.InBuffer.B();
				byte[] expanded=this.Scratch.b();
				this.InBuffer.A(ref expanded);
			}

			this.packetLength=0;

			return true;
		}

		/// <summary>
		/// Builds a 6-byte packet whose five leading zero bytes leave room for the length and
		/// padding length that WritePacket stores at OutBuffer.xv and xv+4. Only the low 8 bits of
		/// value are kept, in the sixth byte.
		/// </summary>
		internal override void SendByte(int value) {
			int size=6;
			byte[] message;
			message=new byte[size];
			message[size-1]=(byte)value;
			this.OutBuffer.B();
			this.OutBuffer.A(ref message,0,size);
			message=null;
		}
		
		internal override void WritePacket(ref App.Data.MessageBuffer buffer)
		{
			byte read_ctr=0;
			byte[] digest=null;

			// start marks where this packet begins in buffer, so the late digest at the end covers
			// only what this call appends.
			int start=buffer.A();
			int blockSize=(this.WriteCipher!=null && this.Encrypted ? this.WriteCipher.IvSize : 8);

			bool macFirst=(this.WriteIntegrity!=null && this.WriteIntegrity.a>0 && this.Encrypted && this.WriteIntegrity.xt==true);
			int macSize=(this.WriteCipher!=null && this.WriteCipher.BlockSize==0 && this.WriteIntegrity!=null && this.Encrypted ? this.WriteIntegrity.a : 0);
			int directBytes=((macFirst==true || (this.WriteCipher!=null && this.WriteCipher.BlockSize!=0)) ? 4 : 0);
			int tagSize=(this.WriteCipher!=null ? this.WriteCipher.BlockSize : 0);

			// read_ctr is taken before any compression rewrites OutBuffer; a value of 21 makes the
			// padding random even when unencrypted.
			read_ctr=this.OutBuffer.A(5,1)[0];

			// When Encrypted, Flushing and Ready hold, the body is passed through Inflate into
			// Scratch, and OutBuffer is rebuilt as five zero header bytes followed by that result,
			// ready for the header writes below.
			if(this.Encrypted && this.Flushing && this.Ready) {
				this.OutBuffer.A(5);
				this.Scratch.B();
				this.Inflate(this.OutBuffer,this.Scratch);
				this.OutBuffer.B();

				byte[] header=new byte[5];
				byte[] compressed=this.Scratch.b();

				this.OutBuffer.A(ref header);
				this.OutBuffer.A(ref compressed);
			}

			int length=this.OutBuffer.A();
			length-=directBytes;

			// Padding brings the length to a multiple of blockSize with at least 4 padding bytes.
			// With blockSize 8 and length 13, 8 - 5 = 3 is too small, so 11 is used, giving 24;
			// with length 16, a full 8 bytes are added.
			byte paddingLength=(byte)(blockSize - (length % blockSize));
			if(paddingLength<4) paddingLength+=(byte)blockSize;
			byte[] padding=new byte[(int)paddingLength];

			// Without encryption or a read_ctr of 21, the padding stays as the zeros of the new
			// array.
			if(this.Encrypted || read_ctr==21) {
				using(System.Security.Cryptography.RandomNumberGenerator rng=System.Security.Cryptography.RandomNumberGenerator.Create()) {
					rng.GetBytes(padding);
				}
			}
			this.OutBuffer.A(ref padding); 
			length=this.OutBuffer.A();
			// The header is written last, once the padding is in: four bytes holding OutBuffer.A()
			// less 4 at xv, then the padding length at xv+4.
			System.Array.Copy(App.Data.BufferWriter.A((long)(uint)(this.OutBuffer.A()-4)),0,this.OutBuffer.xu,this.OutBuffer.xv,4);
			this.OutBuffer.xu[this.OutBuffer.xv+4]=(byte)((uint)paddingLength & 0xFF);

			// Unless macFirst, the digest is taken over the whole plaintext packet before
			// encryption, using receiveSequence.
			if(this.WriteIntegrity!=null && this.WriteIntegrity.a>0 && this.Encrypted) {
				if(!macFirst) digest=this.WriteIntegrity.A(this.receiveSequence,ref this.OutBuffer.xu,this.OutBuffer.xv,this.OutBuffer.A());
			}

			if(this.Encrypted) {
				// A tagged WriteCipher encrypts the whole packet, length included, into an array
				// BlockSize bytes longer than the input.
				if(tagSize!=0) {
					byte[] plain=this.OutBuffer.b(this.OutBuffer.A());
					byte[] encrypted=new byte[plain.Length+this.WriteCipher.BlockSize];
					this.WriteCipher.Transform(this.receiveSequence,ref plain,ref encrypted);
					buffer.A(ref encrypted);
				}
				else {
					// In macFirst mode the length goes out unencrypted as length - 4, the same
					// value placed in the header, and only the bytes after directBytes are
					// encrypted.
					if(directBytes!=0 && this.WriteCipher.BlockSize==0) buffer.A((long)(length-4));
					byte[] plain=this.OutBuffer.A(directBytes,this.OutBuffer.A()-directBytes);
					byte[] encrypted=new byte[plain.Length+this.WriteCipher.BlockSize];
					this.WriteCipher.Transform(this.receiveSequence,ref plain,ref encrypted);
					buffer.A(ref encrypted);
				}
			}
			else {
				byte[] plain=this.OutBuffer.B(this.OutBuffer.A());
				buffer.A(ref plain);
				plain=null;      
			}
			
			// A trailing MAC is appended only for an untagged cipher. In macFirst mode it is
			// computed now, over the bytes this call wrote from start to buffer.xx.
			if(this.Encrypted && macSize>0 && this.WriteIntegrity!=null && this.WriteIntegrity.a>0) {
				if(this.WriteIntegrity.xt) digest=this.WriteIntegrity.A(this.receiveSequence,ref buffer.xu,start,buffer.xx-start);
				buffer.A(ref digest,0,this.WriteIntegrity.a);
			}
			
			// The counter advances once per packet written, and the new value is used by the
			// cipher and digest of the next packet.
			this.receiveSequence++;
			this.OutBuffer.B();
		}

		/// <summary>
		/// Reads name lists from the payload in a fixed order: key exchange, host key, cipher
		/// twice, MAC twice and, while ExchangeStep is nonzero, two more. For each list it takes
		/// the first local name, in the caller's comma-separated order, that IndexOf finds in the
		/// offered text. A list with no match throws. Returns the largest TagSize, IvSize and xr
		/// among the chosen ciphers and MAC objects.
		/// </summary>
		internal int NegotiateAlgorithms(
				ref byte[] spayload,
				ref string method_hostkey,
				ref string method_enc,
				ref string method_mac,
				ref string method_kex,
				ref bool guessing) {

			App.Data.MessageBuffer payload=new App.Data.MessageBuffer(ref spayload);
			payload.A(16);
			string offered=payload.E();
			
			// guessing is only ever set to true here; otherwise the caller's value is kept.
			string[] kexMethods=method_kex.Split(new char[1]{','});
			for(int q=0;q<kexMethods.Length;q++) { 
				if(kexMethods[q]==App.Strings.StringTable.CachedText222() && offered.IndexOf(App.Strings.StringTable.CachedText223())>=0) guessing=true;
			}

			this.Cipher=null;
			this.Mac=null;
			// The loop ends at the first match, which fills either Cipher (a HashProvider) or Mac
			// (an EcdhKeyAgreement), never both.
			for(int q=0;this.Cipher==null && this.Mac==null && q<kexMethods.Length;q++) {
				if(offered.IndexOf(kexMethods[q])>=0) {
					if(kexMethods[q]==App.Strings.StringTable.CachedText224()) this.Mac=new EcdhP256Agreement();
					else if(kexMethods[q]==App.Strings.StringTable.CachedText225()) this.Mac=new EcdhP384Agreement();
					else if(kexMethods[q]==App.Strings.StringTable.CachedText226()) this.Cipher=new Sha256Provider();
					else if(kexMethods[q]==App.Strings.StringTable.CachedText227()) this.Cipher=new Sha1Provider();
					else if(kexMethods[q]==App.Strings.StringTable.CachedText228()) this.Cipher=new O();
					else if(kexMethods[q]==App.Strings.StringTable.CachedText229()) this.Cipher=new Sha1KeyedProvider();
				}
			}
			if(this.Cipher==null && this.Mac==null) {
				throw new System.Exception(App.Strings.StringTable.CachedText230());
			}
		
			offered=payload.E();
			string[] methods;
			methods=method_hostkey.Split(new char[1]{','});
			this.KeyExchangeAlgorithm=null;
			for(int q=0;this.KeyExchangeAlgorithm==null && q<methods.Length;q++) if(offered.IndexOf(methods[q])>=0) {
				if(methods[q]==App.Strings.StringTable.CachedText231()) this.KeyExchangeAlgorithm=new B.m();
				else if(methods[q]==App.Strings.StringTable.CachedText232()) this.KeyExchangeAlgorithm=new B.M();
				else if(methods[q]==App.Strings.StringTable.CachedText233()) this.KeyExchangeAlgorithm=new KeyMaterialMessage();
				else if(methods[q]==App.Strings.StringTable.CachedText92()) this.KeyExchangeAlgorithm=new ServerKeyMessage();
				else if(methods[q]==App.Strings.StringTable.CachedText170()) this.KeyExchangeAlgorithm=new EcdhMessage();
			}
			if(this.KeyExchangeAlgorithm==null) {
				throw new System.Exception(App.Strings.StringTable.CachedText234());
			}

			offered=payload.E();
			// Each branch pairs a cipher object with a CompressionMode value.
			methods=method_enc.Split(new char[1]{','});
			this.InboundCipher=null;
			for(int q=0;this.InboundCipher==null && q<methods.Length;q++) if(offered.IndexOf(methods[q])>=0) {
				if(methods[q]==App.Strings.StringTable.CachedText235()) {
					this.InboundCipher=new B.j();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText236()) {
					this.InboundCipher=new B.J();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText237()) {
					this.InboundCipher=new B.h();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText238()) {
					this.InboundCipher=new B.K();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText239()) {
					this.InboundCipher=new B.N();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText240()) {
					this.InboundCipher=new B.I();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText241()) {
					this.InboundCipher=new B.k();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText242()) {
					this.InboundCipher=new B.i();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText243()) {
					this.InboundCipher=new B.n();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText244()) {
					this.InboundCipher=new B.h();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText245()) {
					this.InboundCipher=new B.I();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText246()) {
					this.InboundCipher=new B.i();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText247()) {
					this.InboundCipher=new B.i();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText155()) {
					this.InboundCipher=new n();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Delayed;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText154()) {
					this.InboundCipher=new CipherTransform();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Immediate;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText160()) {
					this.InboundCipher=new M();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Extended;
				}
				else if(methods[q]==App.Strings.StringTable.CachedText114()) {
					this.InboundCipher=new App.Data.CipherContext();
					this.CompressionMode=App.Data.SftpSession.ServerVersion.Off;
				}
			}
			if(this.InboundCipher==null) {
				throw new System.Exception(App.Strings.StringTable.CachedText248());
			}

			offered=payload.E();
			// method_enc is reused for the second offered list. This pick runs after the inbound
			// one, so its CompressionMode overwrites the one set above.
			methods=method_enc.Split(new char[1]{','});
			this.OutboundCipher=null;
			for(int q=0;this.OutboundCipher==null && q<methods.Length;q++) { 
				if(offered.IndexOf(methods[q])>=0) {
					if(methods[q]==App.Strings.StringTable.CachedText235()) {
						this.OutboundCipher=new B.j();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText237()) {
						this.OutboundCipher=new B.h();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText236()) {
						this.OutboundCipher=new B.J();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText238()) {
						this.OutboundCipher=new B.K();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText240()) {
						this.OutboundCipher=new B.I();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText239()) {
						this.OutboundCipher=new B.N();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText241()) {
						this.OutboundCipher=new B.k();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText242()) {
						this.OutboundCipher=new B.i();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText243()) {
						this.OutboundCipher=new B.n();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText244()) {
						this.OutboundCipher=new B.h();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Outbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText245()) {
						this.OutboundCipher=new B.I();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Inbound;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText246()) {
						this.OutboundCipher=new B.i();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText247()) {
						this.OutboundCipher=new B.i();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Both;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText155()) {
						this.OutboundCipher=new n();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Delayed;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText154()) {
						this.OutboundCipher=new CipherTransform();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Immediate;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText160()) {
						this.OutboundCipher=new M();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Extended;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText114()) {
						this.OutboundCipher=new App.Data.CipherContext();
						this.CompressionMode=App.Data.SftpSession.ServerVersion.Off;
					}
				}
			}
			if(this.OutboundCipher==null) {
				throw new System.Exception(App.Strings.StringTable.CachedText248());
			}

			offered=payload.E();
			methods=method_mac.Split(new char[1]{','});
			// The first MAC list fills WriteCompressor and the second fills ReadCompressor. For
			// one name, xr is set to 16 when DelayedCompression is true.
			this.WriteCompressor=null;
			for(int q=0;this.WriteCompressor==null && q<methods.Length;q++) {
				if(offered.IndexOf(methods[q])>=0) {
					if(methods[q]==App.Strings.StringTable.CachedText249()) this.WriteCompressor=new HmacSha256ExtendedPrf();
					else if(methods[q]==App.Strings.StringTable.CachedText250()) this.WriteCompressor=new HmacSha256Prf();
					else if(methods[q]==App.Strings.StringTable.CachedText251()) this.WriteCompressor=new HmacSha512ExtendedPrf();
					else if(methods[q]==App.Strings.StringTable.CachedText252()) this.WriteCompressor=new HmacSha512Prf();
					else if(methods[q]==App.Strings.StringTable.CachedText253()) {
						this.WriteCompressor=new HmacSha1Prf();
						if(this.DelayedCompression) this.WriteCompressor.xr=16;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText254()) this.WriteCompressor=new HmacMd5Prf();
				}
			}
			if(this.WriteCompressor==null) {
				throw new System.Exception(App.Strings.StringTable.CachedText255());
			}
			offered=payload.E();
			methods=method_mac.Split(new char[1]{','});
			this.ReadCompressor=null;
			for(int q=0;this.ReadCompressor==null && q<methods.Length;q++) {
				if(offered.IndexOf(methods[q])>=0) {
					if(methods[q]==App.Strings.StringTable.CachedText249()) this.ReadCompressor=new HmacSha256ExtendedPrf();
					else if(methods[q]==App.Strings.StringTable.CachedText250()) this.ReadCompressor=new HmacSha256Prf();
					else if(methods[q]==App.Strings.StringTable.CachedText251()) this.ReadCompressor=new HmacSha512ExtendedPrf();
					else if(methods[q]==App.Strings.StringTable.CachedText252()) this.ReadCompressor=new HmacSha512Prf();
					else if(methods[q]==App.Strings.StringTable.CachedText253()) {
						this.ReadCompressor=new HmacSha1Prf();
						if(this.DelayedCompression) this.ReadCompressor.xr=16;
					}
					else if(methods[q]==App.Strings.StringTable.CachedText254()) this.ReadCompressor=new HmacMd5Prf();
				}
			}
			if(this.ReadCompressor==null) {
				throw new System.Exception(App.Strings.StringTable.CachedText255());
			}
			
			// Both extra lists are wrapped in CachedText90 on each side before the search. The
			// first sets ExchangeStarted and the second sets Finished, and each can overwrite
			// ServerMode, so the second list decides it when both match. A list with neither name
			// zeroes ExchangeStep, yet the second list is still read.
			if(this.ExchangeStep!=0) {
				offered=App.Strings.StringTable.CachedText90()+payload.E()+App.Strings.StringTable.CachedText90();
				if(offered.IndexOf(App.Strings.StringTable.CachedText256())!=-1) {
					this.ServerMode=true;
					this.ExchangeStarted=true;
				}
				else if(offered.IndexOf(App.Strings.StringTable.CachedText257())!=-1) {
					this.ServerMode=false;
					this.ExchangeStarted=true;
				}
				else {
					this.ExchangeStep=0;
				}

				offered=App.Strings.StringTable.CachedText90()+payload.E()+App.Strings.StringTable.CachedText90();
				if(offered.IndexOf(App.Strings.StringTable.CachedText256())!=-1) {
					this.ServerMode=true;
					this.Finished=true;
				}
				else if(offered.IndexOf(App.Strings.StringTable.CachedText257())!=-1) {
					this.ServerMode=false;
					this.Finished=true;
				}
				else {
					this.ExchangeStep=0;
				}
			}
			// For example, with TagSize 0 and 16, IvSize 16 and 16, and xr 20 and 32, the result
			// is 32.
			int ret;
			ret=this.InboundCipher.TagSize;
			if(ret<this.OutboundCipher.TagSize) ret=this.OutboundCipher.TagSize;
			if(ret<this.InboundCipher.IvSize) ret=this.InboundCipher.IvSize;
			if(ret<this.OutboundCipher.IvSize) ret=this.OutboundCipher.IvSize;
			if(ret<this.WriteCompressor.xr) ret=this.WriteCompressor.xr;
			if(ret<this.ReadCompressor.xr) ret=this.ReadCompressor.xr;
			return ret;
		}
	}
}
