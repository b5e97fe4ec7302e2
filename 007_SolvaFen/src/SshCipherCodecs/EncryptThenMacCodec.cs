/*
 * Frames packets as a length header followed by a body padded in 8-byte units and closed by a
 * Crc32 checksum, with the body optionally encrypted by a pair of CipherTransformK objects chosen
 * in InitializeKeys. ReadPacket parses one frame from the front of a source buffer into
 * inputBuffer and rejects a bad length or checksum. WriteByteMessage stages a message in
 * outputBuffer, and WritePacket pads, checksums and encrypts it into the returned bytes. Every
 * constructor sets modeId to 1.
 */
using System.Security.Cryptography;
using ProxyClient;
namespace SshCipherCodecs {
    class EncryptThenMacCodec: PacketTransform {
        internal CipherTransformK decryptor;
        internal CipherTransformK encryptor;

        public EncryptThenMacCodec(ProtocolSettings protocolSettings) : base(protocolSettings) {
            modeId = 1;
        }
		
        public EncryptThenMacCodec(System.Byte[] data) : base(data, data.Length) {
            modeId = 1;
        }
		
        public EncryptThenMacCodec(System.Byte[] data, System.Int32 length) : base(data, length) {
            modeId = 1;
        }
		
        /// <summary>
        /// Returns false while source.A() is below 12, and again while it is below 4 + blockLength,
        /// before any data is consumed. Past those checks it either fills inputBuffer with one
        /// checked frame or throws.
        /// </summary>
        public override System.Boolean ReadPacket(MessageBuffer source) {
            if (source.A() < 12) {
                return false;
            }
            long length = BigEndianLong.a(source.A(0, 4));
            if (length < 5L || length > 262144L) {
                throw new System.Exception(Localization.StringTable.GetString307());
            }
            // blockLength rounds length + 8 down to a multiple of 8: length 13 gives 16, and
            // length 16 gives 24.
            System.Int32 blockLength = (System.Int32) (length + 8L & unchecked((System.Int64) 0xFFFFFFF8));
            if (source.A() < 4 + blockLength) {
                return false;
            }
            source.A(4);
			inputBuffer.B();
            if (encryptionEnabled) {
                System.Byte[] encrypted = source.B(blockLength);
                System.Byte[] decrypted = new byte[blockLength];
                decryptor.a(encrypted, decrypted);
				inputBuffer.A(ref decrypted);
            }
            else {
                System.Byte[] plain = source.B(blockLength);
				inputBuffer.A(ref plain);
                plain = null;
            }
            // The checksum input is fixed before inputBuffer.A(8 - length % 8) runs; that argument
            // is 3 for length 13 and 8 for length 16.
            long computed = Crc32.Compute(inputBuffer.A(0, inputBuffer.A() - 4));
            inputBuffer.A((System.Int32) (8L - length % 8L));
            if (length != inputBuffer.A()) {
                throw new System.Exception(Localization.StringTable.GetString308());
            }
            // The stored value is read at offset length - 4 and must equal the computed checksum,
            // or the frame is rejected.
            long stored = BigEndianLong.a(inputBuffer.A((System.Int32) (length - 4), 4));
            if (computed != stored) {
                throw new System.Exception(Localization.StringTable.GetString309());
            }
            inputBuffer.C(4);
            // With encryption and compression both enabled, the checked body runs through Deflate
            // into scratchBuffer, and inputBuffer is rebuilt from the result.
            if (encryptionEnabled && compressionEnabled) {
				scratchBuffer.B();
                this.Deflate(inputBuffer, scratchBuffer);
                inputBuffer.B();
				byte[] unpacked = scratchBuffer.c();
				inputBuffer.A(ref unpacked);
            }
            return true;
        }
		
        public override void WriteByteMessage(System.Int32 messageType) {
            // Stages a one-byte message of eight zero bytes with the type at index 8, which
            // matches the 8 passed to outputBuffer.A in WritePacket.
            var size = 9;
            var message = new System.Byte[size];
            message[size - 1] = (System.Byte)messageType;
            outputBuffer.B();
			outputBuffer.A(ref message, 0, size);
        }
		
        public override System.Byte[] WritePacket() {
            System.Byte[] header = new System.Byte[8];
            if (encryptionEnabled && macEnabled) {
                outputBuffer.A(8);
				scratchBuffer.B();
				scratchBuffer.A(Localization.StringTable.GetString310());
                this.Inflate(outputBuffer, scratchBuffer);
				outputBuffer.B();
				byte[] packed = scratchBuffer.c();
				outputBuffer.A(ref packed);
            }
			var length = outputBuffer.A() - 4;
			// padding runs from 1 to 8 and is never 0: length 9 gives 7, and length 16 gives 8.
			var padding = 8 - length % 8;
            System.Byte[] checksum;
            if (encryptionEnabled) {
                System.Byte[] randomBytes = new System.Byte[padding];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
                    random.GetBytes(randomBytes);
                }
                int index;
                // With encryption on, random bytes overwrite uo from up + 7 downward, padding
                // bytes in all, inside the first eight bytes of outputBuffer. Without encryption
                // those bytes stay as staged.
                for (index = 0; index < padding; index++) {
					outputBuffer.uo[outputBuffer.up + 7 - index] = randomBytes[index];
                }
            }
			outputBuffer.A(8 - padding);
			// The checksum is computed after padding and added to outputBuffer before encryption,
			// so ReadPacket finds it inside the decrypted frame.
			checksum = BigEndianLong.A(Crc32.Compute(outputBuffer.c()));
			outputBuffer.A(ref checksum);
			checksum = null;
            header = BigEndianLong.A((System.Int64) length);
			var packet = new MessageBuffer();
			packet.A(ref header);
			packet.up += header.Length;
            if (encryptionEnabled) {
                // Encryption covers the rest of outputBuffer, checksum included, while the length
                // header was already placed in packet in the clear.
                var plain = outputBuffer.B(outputBuffer.A());
                var encrypted = new System.Byte[plain.Length];
                encryptor.A(plain, encrypted);
				packet.A(ref encrypted);
            }
            else {
                var body = outputBuffer.B(outputBuffer.A());
				packet.A(ref body);
                body = null;
            }
			outputBuffer.B();
            return packet.D();
        }
		
        /// <summary>
        /// Both directions get a transform of the same type, built from the same key. Any family
        /// other than b, B and a throws.
        /// </summary>
        public override void InitializeKeys(ProtocolSettings.AlgorithmFamily family, System.Byte[] key, System.Byte[] iv) {
            switch (family){
                case ProtocolSettings.AlgorithmFamily.b:
                    decryptor = new AesCtrTransform(key);
                    encryptor = new AesCtrTransform(key);
                    break;
                case ProtocolSettings.AlgorithmFamily.B:
                    decryptor = new Aes256CtrTransform(key);
                    encryptor = new Aes256CtrTransform(key);
                    break;
                case ProtocolSettings.AlgorithmFamily.a:
                    decryptor = new ChaCha20Transform(key);
                    encryptor = new ChaCha20Transform(key);
                    break;
                default:
                    throw new System.Exception(Localization.StringTable.GetString311());
            }
        }
    }
}
