/*
 * Frames packets as a 4-byte length, a padding-length byte, the message and its padding, and an
 * optional trailing MAC, laying out each direction from its own cipher and MAC objects. ReadPacket
 * accepts data piecemeal: it returns false until a whole packet is present, carries the decoded
 * length across calls in pendingLength, and then leaves the payload in inputBuffer. WritePacket
 * turns the message that WriteByteMessage staged in outputBuffer into wire bytes. Each direction
 * counts packets in readSequence or writeSequence and passes the count to every cipher and MAC
 * call. NegotiateAlgorithms picks cipher, compression and other objects from a peer's name lists
 * and returns a size derived from them.
 */
using System;
using System.Security.Cryptography;
using ProxyClient;

namespace SshCipherCodecs {
    class PacketCodec : PacketTransform {
        internal MacAlgorithm readMac;
        internal MacAlgorithm writeMac;
        internal CipherAlgorithm readEncryption;
        internal CipherAlgorithm writeEncryption;
        internal MacAlgorithm readCompression;
        internal MacAlgorithm writeCompression;
        internal CipherAlgorithm writeCipher;
        internal CipherAlgorithm readCipher;
        internal KeyExchangeAlgorithm keyExchange;
        /// <summary>
        /// Nonzero while a packet header has been decoded but its body has not fully arrived;
        /// ReadPacket clears it after each complete packet.
        /// </summary>
        long pendingLength;

        public PacketCodec(ProtocolSettings protocolSettings): base(protocolSettings) {
            modeId = 2;
        }
		
        public PacketCodec(byte[] data): base(data, data.Length) {
            modeId = 2;
        }
		
        public PacketCodec(byte[] data, int length): base(data, length) {
            modeId = 2;
        }
		
        /// <summary>
        /// Can be called again as more data arrives: a false return leaves the state ready to
        /// resume, and true means inputBuffer holds one payload. The locals below derive the
        /// read-side layout afresh on each call.
        /// </summary>
        public override bool ReadPacket(MessageBuffer source) {
            long payloadLength, bodyLength;
            byte[] mac = null;
            // Without encryption, or without readEncryption, the header is read in units of 8.
            int blockSize = readEncryption != null && encryptionEnabled?readEncryption.tu : 8;
            // macLength is nonzero only when encryption is on, readMac is present and tagLength is
            // 0. With a nonzero tagLength, no separate MAC is expected.
            int macLength = (readEncryption != null && readEncryption.B == 0 && readMac != null && encryptionEnabled?readMac.a : 0);
            bool encryptThenMac = readMac != null && readMac.a > 0 && encryptionEnabled && readMac.un;
            // lengthSize is 4 when the length field is handled apart from the body, that is, in
            // encrypt-then-MAC mode or with a nonzero tagLength. It is 0 when the length sits
            // inside the first decrypted block.
            int lengthSize = encryptThenMac || (readEncryption != null && readEncryption.B != 0)?4 : 0;
            int tagLength = readEncryption != null?readEncryption.B : 0;
            // Skipping this block on a resumed call matters: inputBuffer may already hold the
            // first block from the earlier call and must not be cleared.
            if (pendingLength == 0) {
                if (source.A() < blockSize) {
                    return false;
                }
				inputBuffer.B();
                if (encryptionEnabled) {
                    // With a tag, the length comes from readEncryption.A over the source bytes and
                    // the sequence number, and nothing enters inputBuffer yet.
                    if (tagLength > 0) {
                        byte[] data = source.c();
                        pendingLength = (System.Int64)readEncryption.A(readSequence, ref data);
                    }
                    else if (encryptThenMac) {
                        // In encrypt-then-MAC mode the length is read straight from source with
                        // e(), without decryption.
                        pendingLength = (System.Int64)source.e();
                    }
                    else {
                        // Otherwise a blockSize-long first block is decrypted under the current
                        // readSequence and kept in inputBuffer, and the length is taken from its
                        // start.
                        byte[] firstBlock = source.B(blockSize);
                        byte[] decrypted = new byte[blockSize];
                        readEncryption.a(readSequence, ref firstBlock, ref decrypted);
						inputBuffer.A(ref decrypted);
                        pendingLength = BigEndianLong.a(decrypted);
                        firstBlock = null;
                    }
                }
                else {
                    // Without encryption, the first block is copied as is and the length is read
                    // back through inputBuffer.E().
                    byte[] header = source.B(blockSize);
					inputBuffer.A(ref header);
                    header = null;
                    pendingLength = inputBuffer.E();
                }
                // Accepted lengths run from 5 to 262144 inclusive; anything else throws.
                if (pendingLength < 5 || pendingLength > 262144) {
                    throw new System.Exception(Localization.StringTable.GetString307());
                }
            }
            // With lengthSize 4, the rest to read is pendingLength itself. With 0, it is 4 +
            // pendingLength - blockSize, because the first block already held the length and part
            // of the body; pendingLength 28 with blockSize 16 leaves 16.
            bodyLength = lengthSize != 0?(uint)pendingLength : (uint)(4 + pendingLength - blockSize);
            // Returns false, keeping pendingLength, until the body, lengthSize, tagLength and
            // macLength bytes are all present. For example, lengthSize 4, a body of 28 and a
            // 16-byte tag need 48.
            if (source.A() < bodyLength + lengthSize + tagLength + macLength) {
                return false;
            }
            // In encrypt-then-MAC mode the MAC is computed over the length field and body as
            // received, before decryption.
            if (encryptThenMac && tagLength == 0) {
                byte[] packet = source.b((int)(lengthSize + bodyLength));
                mac = readMac.A(readSequence, ref packet);
            }
            if (encryptionEnabled) {
                if (bodyLength + lengthSize > 0) {
                    byte[] encrypted;
                    if (tagLength != 0) {
                        // Length, body and tag are decrypted together, but only bodyLength +
                        // lengthSize bytes of the output go into inputBuffer.
                        encrypted = source.b((int)bodyLength + lengthSize + tagLength);
                        byte[] decrypted = new byte[encrypted.Length];
                        readEncryption.a(readSequence, ref encrypted, ref decrypted);
                        encrypted = null;
						inputBuffer.A(ref decrypted, 0, (int) (bodyLength + lengthSize));
                        decrypted = null;
                    }
                    else {
                        // Reached only in encrypt-then-MAC mode, since tagLength is 0 in this
                        // branch. The length was read in the clear and never entered inputBuffer,
                        // so it is passed to inputBuffer ahead of the decrypted body.
                        if (lengthSize != 0 && tagLength == 0) {
							inputBuffer.A(pendingLength);
                        }
                        // The body is taken from after the lengthSize bytes and decrypted under
                        // the same readSequence used for the header.
                        encrypted = source.A(lengthSize, (int)bodyLength);
                        byte[] plain = new byte[encrypted.Length];
                        readEncryption.a(readSequence, ref encrypted, ref plain);
                        encrypted = null;
						inputBuffer.A(ref plain);
                        plain = null;
                    }
                    // The count given here spans everything decrypted plus the tag.
                    source.A((int)(bodyLength + lengthSize + tagLength));
                }
            }
            else {
                byte[] body = source.B((int)bodyLength);
				inputBuffer.A(ref body);
                body = null;
            }
            // A separate MAC is checked only when there is no tag. In the MAC-then-encrypt case it
            // is computed now, over the decrypted contents of inputBuffer.
            if (tagLength == 0 && readMac != null && readMac.a > 0 && encryptionEnabled) {
                if (!encryptThenMac) {
                    mac = readMac.A(readSequence, ref inputBuffer.uo, (int) inputBuffer.up, (int) inputBuffer.A());
                }
                if (mac == null) {
                    return false;
                }
                byte[] receivedMac = source.B(readMac.a);
				int index;
                int difference = 0;
                // Differences are OR-ed together over every byte instead of stopping at the first
                // mismatch, so the loop's running time does not depend on where the two MACs
                // differ.
                for (index = 0; index < receivedMac.Length; index++) {
                    difference |= receivedMac[index] ^ mac[index];
                }
                if (difference != 0) {
                    throw new System.Exception(Localization.StringTable.GetString312());
                }
            }
            if (encryptionEnabled) {
				inputBuffer.A(4);
            }
            // The counter advances before the payload-length check, so a packet rejected there
            // still uses up a sequence number.
            readSequence++;
            // The value from inputBuffer.d() must be at least 4 before it is handed to
            // inputBuffer.C.
            payloadLength = inputBuffer.d();
            if (payloadLength < 4) {
                throw new System.Exception(Localization.StringTable.GetString313());
            }
			inputBuffer.C((int) payloadLength);
            // Decompression applies only when isClient is true together with encryption and
            // compression. The payload goes through Deflate into scratchBuffer, and inputBuffer is
            // rebuilt from it.
            if (encryptionEnabled && compressionEnabled && isClient) {
				scratchBuffer.B();
                this.Deflate(inputBuffer, scratchBuffer);
				inputBuffer.B();
				byte[] unpacked = scratchBuffer.c();
				inputBuffer.A(ref unpacked);
            }
			pendingLength = 0;
            return true;
        }

        /// <summary>
        /// Stages a message of one type byte at index 5, behind five zero bytes. WritePacket reads
        /// the type from offset 5 and later writes the 4-byte length into offsets 0 to 3 and the
        /// padding length into offset 4.
        /// </summary>
        public override void WriteByteMessage(int messageType) {
            var size = 6; 
            var message = new byte[size];
            message[size - 1] = (byte)messageType;
			outputBuffer.B();
			outputBuffer.A(ref message, 0, size);
        }

        /// <summary>
        /// Builds the wire bytes for the staged message using the same layout rules as ReadPacket,
        /// applied to the write direction; outputBuffer.B() is called before returning.
        /// </summary>
        public override byte[] WritePacket() {
            byte messageType;
            byte[] mac = null;
            byte paddingLength;
            byte[] padding;
            int length;
            int blockSize = writeEncryption != null && encryptionEnabled?writeEncryption.tu : 8;
            bool encryptThenMac = this.writeMac != null && this.writeMac.a > 0 && encryptionEnabled && this.writeMac.un;
            int macLength = writeEncryption != null && writeEncryption.B == 0 && this.writeMac != null && encryptionEnabled?this.writeMac.a : 0;
            int lengthSize = encryptThenMac || (writeEncryption != null && writeEncryption.B != 0)?4 : 0;
            int tagLength = writeEncryption != null?writeEncryption.B : 0;
            // The type is read before compression, so the check against 21 below sees the
            // uncompressed type.
            messageType = outputBuffer.A(5, 1)[0];
            // Compression here is gated by macEnabled and isClient. The part after the 5 header
            // bytes goes through Inflate, and outputBuffer is rebuilt as 5 zero bytes followed by
            // the compressed data.
            if (encryptionEnabled && macEnabled && isClient) {
				outputBuffer.A(5);
				scratchBuffer.B();
                this.Inflate(outputBuffer, scratchBuffer);
				outputBuffer.B();
				byte[] header = new byte[5];
				byte[] packed = scratchBuffer.c();
				outputBuffer.A(ref header);
				outputBuffer.A(ref packed);
            }
            length = outputBuffer.A();
            // The padding is sized over everything except the lengthSize bytes.
            length -= lengthSize;
			// paddingLength fills up to the next multiple of blockSize and is raised by blockSize
			// when it comes out below 4. With blockSize 8, length 14 gives 2 and then 10, length
			// 12 gives 4, and length 16 gives 8, so it always lands between 4 and blockSize + 3.
			paddingLength = (byte)(blockSize - (length % blockSize));
            if (paddingLength < 4) {
				paddingLength += (byte)blockSize;
            }
			padding = new System.Byte[paddingLength];
            // Padding bytes are random when encryption is on or the message type is 21, and zero
            // otherwise.
            if (encryptionEnabled || messageType == 21) {
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
                    random.GetBytes(padding);
                }
            }
			outputBuffer.A(ref padding);
			// length now includes the padding and is used below for the encrypt-then-MAC prefix.
			length = outputBuffer.A();
            // The length field holds outputBuffer.A() - 4, so a value of 28 is stamped as 24.
            System.Array.Copy(BigEndianLong.A((long)(uint)(outputBuffer.A() - 4)), 0, outputBuffer.uo, outputBuffer.up, 4);
			outputBuffer.uo[outputBuffer.up + 4] = (System.Byte) (paddingLength & 0xFF);
            // In MAC-then-encrypt mode the MAC covers the whole plaintext packet, header included,
            // under writeSequence.
            if (this.writeMac != null && this.writeMac.a > 0 && encryptionEnabled && !this.writeMac.un) {
                mac = this.writeMac.A(writeSequence, ref outputBuffer.uo, outputBuffer.up, outputBuffer.A());
            }
			MessageBuffer packet = new MessageBuffer();
            if (encryptionEnabled) {
                System.Byte[] plain;
                // With a tag, encryption starts at the length field instead of after it.
                if (tagLength != 0) {
                    plain = outputBuffer.b(outputBuffer.A());
                }
                else {
					// In encrypt-then-MAC mode the packet starts with length - 4 in the clear, and
					// only the bytes after lengthSize are encrypted; a length of 28 gives a prefix
					// of 24.
					if (encryptThenMac && writeEncryption.B == 0) {
						packet.A((long)(length - 4));
                    }
                    plain = outputBuffer.A(lengthSize, (int)(outputBuffer.A() - lengthSize));
                }
                // The output array has room for tagLength extra bytes, which is zero when the
                // cipher has no tag.
                System.Byte[] encrypted = new byte[plain.Length + writeEncryption.B];
                writeEncryption.A(writeSequence, ref plain, ref encrypted);
				packet.A(ref encrypted);
            }
            else {
                System.Byte[] body = outputBuffer.B(outputBuffer.A());
				packet.A(ref body);
                body = null;
            }
            // A separate MAC is appended only when macLength is nonzero, so never alongside a tag.
            // In encrypt-then-MAC mode it is computed only now, over the clear prefix and the
            // ciphertext already in packet.
            if (encryptionEnabled && (macLength > 0 && this.writeMac != null) && this.writeMac.a > 0) {
                if (this.writeMac.un) {
                    byte[] sent = packet.c();
                    mac = this.writeMac.A(writeSequence, ref sent);
                }
				packet.A(ref mac, 0, (int) this.writeMac.a);
            }
            // writeSequence advances once per packet, after every use of the current value.
            writeSequence++;
			outputBuffer.B();
            return packet.D();
        }
		
        public override void InitializeKeys(ProtocolSettings.AlgorithmFamily family, System.Byte[] key, System.Byte[] iv){
		}
		
        /// <summary>
        /// After reader.A(16), reads the peer's name lists from kexInit in a fixed order: six
        /// lists, or eight when kexState is nonzero. For each list it picks the first name in the
        /// caller's comma-separated list that occurs anywhere in the peer's list string. The
        /// caller's order therefore sets priority, and a substring of a longer peer name also
        /// counts as a match. Any slot left without a match throws. The chosen objects are stored
        /// in fields, and the return value is derived from them at the end.
        /// </summary>
        public System.Int32 NegotiateAlgorithms(ref System.Byte[] kexInit, ref System.String keyExchangeNames, ref System.String cipherNames, ref System.String compressionNames, ref System.String codecNames, ref System.Boolean extensionFound) {
            MessageBuffer reader = new MessageBuffer(ref kexInit);
			reader.A(16);
            System.String offered = reader.F();
            System.String[] names = codecNames.Split(new System.Char[] {
                ','
            });
			decoder=null;
            int index;
            // extensionFound is only ever set to true, when codecNames holds GetString314 and the
            // peer list holds GetString315; otherwise the caller's value is left unchanged.
            for (index = 0; index < names.Length; index++) {
                if (names[index] == Localization.StringTable.GetString314() && offered.IndexOf(Localization.StringTable.GetString315()) >= 0) {
                    extensionFound = true;
                }
            }
            // The search stops at the first name that sets either decoder or compressor.
            for (int position = 0; decoder == null && compressor == null && position < names.Length; position++) {
                if (offered.IndexOf(names[position]) >= 0) {
                    if (names[position] == Localization.StringTable.GetString316()) {
                        compressor = new NoneCompressor();
                    }
                    else if (names[position] == Localization.StringTable.GetString317()) {
                        compressor = new ZlibOpenSshCompressor();
                    }
                    else if (names[position] == Localization.StringTable.GetString318()) {
                        decoder = new DeflateStreamK();
                    }
                    else if (names[position] == Localization.StringTable.GetString319()) {
                        decoder = new DeflateStreamN();
                    }
                    else if (names[position] == Localization.StringTable.GetString320()) {
                        decoder = new DeflateStreamL();
                    }
                    else if (names[position] == Localization.StringTable.GetString321()) {
                        decoder = new DeflateStreaml();
                    }
                    else if (names[position] == Localization.StringTable.GetString322()) {
                        decoder = new DeflateStreamM();
                    }
                    else if (names[position] == Localization.StringTable.GetString323()) {
                        decoder = new DeflateStreamm();
                    }
                }
            }
            // If neither decoder nor compressor was chosen, the first list had no name in common.
            if (decoder == null && compressor == null) {
                throw new System.Exception(Localization.StringTable.GetString324());
            }
            offered = reader.F();
            names = keyExchangeNames.Split(new System.Char[] {
                ','
            });
			keyExchange=null;
            // The second list chooses keyExchange from keyExchangeNames.
            for (index = 0; keyExchange == null && index < names.Length; index++) {
                if (offered.IndexOf(names[index]) >= 0) {
                    if (names[index] == Localization.StringTable.GetString325()) {
                        keyExchange = new HmacSha1();
                    }
                    else if (names[index] == Localization.StringTable.GetString326()) {
                        keyExchange = new HmacSha256();
                    }
                    else if (names[index] == Localization.StringTable.GetString327()) {
                        keyExchange = new u();
                    }
                    else if (names[index] == Localization.StringTable.GetString328()) {
                        keyExchange = new HmacMd5();
                    }
                    else if (names[index] == Localization.StringTable.GetString329()) {
                        keyExchange = new HmacRipemd();
                    }
                    else if (names[index] == Localization.StringTable.GetString152()) {
                        keyExchange = new V();
                    }
                    else if (names[index] == Localization.StringTable.GetString249()) {
                        keyExchange = new EcdhKeyExchange();
                    }
                }
            }
            if (keyExchange == null) {
                throw new System.Exception(Localization.StringTable.GetString330());
            }
            offered = reader.F();
            // The third and fourth lists are both matched against cipherNames, the third filling
            // readCipher and the fourth writeCipher. Each match also sets algorithmFamily, so
            // after both passes it reflects writeCipher's choice.
            names = cipherNames.Split(new System.Char[] {
                ','
            });
			readCipher=null;
            for (index = 0; readCipher == null && index < names.Length; index++) {
                if (offered.IndexOf(names[index]) >= 0) {
                    if (names[index] == Localization.StringTable.GetString331()) {
                        readCipher = new AesGcmCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString332()) {
                        readCipher = new AesCbcCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString333()) {
                        readCipher = new ArcfourCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString334()) {
                        readCipher = new BlowfishCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString335()) {
                        readCipher = new TripleDesCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString336()) {
                        readCipher = new TwofishCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString337()) {
                        readCipher = new CastCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString338()) {
                        readCipher = new SeedCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString339()) {
                        readCipher = new NullCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString236()) {
                        readCipher = new Curve25519KeyExchange();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.E;
                    }
                    else if (names[index] == Localization.StringTable.GetString340()) {
                        readCipher = new ArcfourCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString341()) {
                        readCipher = new TwofishCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString342()) {
                        readCipher = new NullCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString343()) {
                        readCipher = new NullCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString231()) {
                        readCipher = new ChaChaPolyCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.B;
                    }
                    else if (!settings.ky && names[index] == Localization.StringTable.GetString230()) {
                        readCipher = new ZlibCompressor();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.b;
                    }
                    else if (!settings.ky && names[index] == Localization.StringTable.GetString203()) {
                        readCipher = new CipherAlgorithm();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.e;
                    }
                }
            }
            if (readCipher == null) {
                throw new System.Exception(Localization.StringTable.GetString344());
            }
            offered = reader.F();
            names = cipherNames.Split(new System.Char[] {
                ','
            });
			writeCipher=null;
            for (index = 0; writeCipher == null && index < names.Length; index++) {
                if (offered.IndexOf(names[index]) >= 0) {
                    if (names[index] == Localization.StringTable.GetString331()) {
                        writeCipher = new AesGcmCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString332()) {
                        writeCipher = new AesCbcCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString333()) {
                        writeCipher = new ArcfourCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString334()) {
                        writeCipher = new BlowfishCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString335()) {
                        writeCipher = new TripleDesCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString336()) {
                        writeCipher = new TwofishCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString337()) {
                        writeCipher = new CastCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString338()) {
                        writeCipher = new SeedCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString339()) {
                        writeCipher = new NullCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString236()) {
                        writeCipher = new Curve25519KeyExchange();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.E;
                    }
                    else if (names[index] == Localization.StringTable.GetString340()) {
                        writeCipher = new ArcfourCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.c;
                    }
                    else if (names[index] == Localization.StringTable.GetString341()) {
                        writeCipher = new TwofishCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.D;
                    }
                    else if (names[index] == Localization.StringTable.GetString342()) {
                        writeCipher = new NullCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString343()) {
                        writeCipher = new NullCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.d;
                    }
                    else if (names[index] == Localization.StringTable.GetString231()) {
                        writeCipher = new ChaChaPolyCipher();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.B;
                    }
                    else if (!settings.ky && names[index] == Localization.StringTable.GetString230()) {
                        writeCipher = new ZlibCompressor();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.b;
                    }
                    else if (!settings.ky && names[index] == Localization.StringTable.GetString203()) {
                        writeCipher = new CipherAlgorithm();
						algorithmFamily=ProtocolSettings.AlgorithmFamily.e;
                    }
                }
            }
            if (writeCipher == null) {
                throw new System.Exception(Localization.StringTable.GetString344());
            }
            // For the two compression lists, the peer string and each candidate are wrapped in
            // GetString175 before searching, unlike the earlier lists.
            offered = Localization.StringTable.GetString175() + reader.F() + Localization.StringTable.GetString175();
            names = compressionNames.Split(new System.Char[] {
                ','
            });
			writeCompression=null;
            for (index = 0; writeCompression == null && index < names.Length; index++) {
                if (offered.IndexOf(Localization.StringTable.GetString175() + names[index] + Localization.StringTable.GetString175()) >= 0) {
                    // Some branches test the peer's whole list instead of the candidate, so when
                    // the peer offers GetString345, any common name yields ZlibStreams. The order
                    // of the branches therefore decides which object results.
                    if (offered.IndexOf(Localization.StringTable.GetString345()) != -1) {
                        writeCompression = new ZlibStreams();
                    }
                    else if (names[index] == Localization.StringTable.GetString346()) {
                        writeCompression = new ZlibWindowStream();
                    }
                    else if (offered.IndexOf(Localization.StringTable.GetString347()) != -1) {
                        writeCompression = new ZlibStreamT();
                    }
                    else if (offered.IndexOf(Localization.StringTable.GetString348()) != -1) {
                        writeCompression = new ZlibStreamS();
                    }
                    else if (names[index] == Localization.StringTable.GetString349()) {
                        writeCompression = new ZlibStreamR();
                    }
                    else if (names[index] == Localization.StringTable.GetString350()) {
                        writeCompression = new ZlibStreamQ();
                        if (largeWindow) {
                            writeCompression.a= 16;
                        }
                    }
                    else if (names[index] == Localization.StringTable.GetString351()) {
                        writeCompression = new ZlibStreamq();
                    }
                    else if (!settings.ky && names[index] == Localization.StringTable.GetString352()) {
                        writeCompression = new ZlibStreamp();
                    }
                }
            }
            if (writeCompression == null) {
                throw new System.Exception(Localization.StringTable.GetString353());
            }
            // The sixth list fills readCompression by the same rules used for writeCompression.
            offered = Localization.StringTable.GetString175() + reader.F() + Localization.StringTable.GetString175();
            names = compressionNames.Split(new System.Char[] {
                ','
            });
            readCompression=null;
            for (index = 0; readCompression == null && index < names.Length; index++) {
                if (offered.IndexOf(Localization.StringTable.GetString175() + names[index] + Localization.StringTable.GetString175()) >= 0) {
                    if (offered.IndexOf(Localization.StringTable.GetString345()) != -1) {
                        readCompression = new ZlibStreams();
                    }
                    else if (names[index] == Localization.StringTable.GetString346()) {
                        readCompression = new ZlibWindowStream();
                    }
                    else if (offered.IndexOf(Localization.StringTable.GetString347()) != -1) {
                        readCompression = new ZlibStreamT();
                    }
                    else if (offered.IndexOf(Localization.StringTable.GetString348()) != -1) {
                        readCompression = new ZlibStreamS();
                    }
                    else if (names[index] == Localization.StringTable.GetString349()) {
                        readCompression = new ZlibStreamR();
                    }
                    else if (names[index] == Localization.StringTable.GetString350()) {
                        readCompression = new ZlibStreamQ();
                        if (largeWindow) {
                            readCompression.a= 16;
                        }
                    }
                    else if (names[index] == Localization.StringTable.GetString351()) {
                        readCompression = new ZlibStreamq();
                    }
                    else if (!settings.ky && names[index] == Localization.StringTable.GetString352()) {
                        readCompression = new ZlibStreamp();
                    }
                }
            }
            if (readCompression == null) {
                throw new System.Exception(Localization.StringTable.GetString353());
            }
            // Two more lists are read only when kexState is nonzero. The first sets strictKex and
            // the second sets strictKexReceived when GetString354 or GetString355 is present, with
            // isClient set true for GetString354 and false for GetString355. A list with neither
            // resets kexState to 0, yet the second list is still read, and isClient keeps the
            // value from the last list that matched.
            if (kexState != 0) {
                offered = Localization.StringTable.GetString175() + reader.F() + Localization.StringTable.GetString175();
                if (offered.IndexOf(Localization.StringTable.GetString354()) != -1) {
                    isClient = true;
                    strictKex = true;
                }
                else if (offered.IndexOf(Localization.StringTable.GetString355()) != -1) {
                    isClient = false;
                    strictKex = true;
                }
                else {
                    kexState = 0;
                }
                offered = Localization.StringTable.GetString175() + reader.F() + Localization.StringTable.GetString175();
                if (offered.IndexOf(Localization.StringTable.GetString354()) != -1) {
                    isClient = true;
                    strictKexReceived = true;
                }
                else if (offered.IndexOf(Localization.StringTable.GetString355()) != -1) {
                    isClient = false;
                    strictKexReceived = true;
                }
                else {
                    kexState = 0;
                }
            }
            // Returns the largest of the tv and tu values of both ciphers and the ul values of
            // both compressions; for example, tv of 32 and 16, tu of 16 and 16, and ul of 20 and
            // 20 give 32.
            int result = writeCipher.tv;
            if (result < readCipher.tv) {
                result = readCipher.tv;
            }
            if (result < writeCipher.tu) {
                result = writeCipher.tu;
            }
            if (result < readCipher.tu) {
                result = readCipher.tu;
            }
            if (result < writeCompression.ul) {
                result = writeCompression.ul;
            }
            if (result < readCompression.ul) {
                result = readCompression.ul;
            }
            return result;
        }
    }
}
