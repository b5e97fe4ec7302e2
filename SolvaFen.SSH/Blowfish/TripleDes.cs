/*
 * Implements DES in encrypt-decrypt-encrypt form on top of DesEngine, with block-by-block and CBC
 * modes, and wraps it as an SSH cipher suite named "3des-cbc". TripleDesCipher forwards SetKey,
 * SetIv, Encrypt and Decrypt to a single engine. The CBC chaining value lives in the third DES
 * engine's Iv and carries over from one call to the next. SetKey must run before SetIv, since the
 * DES engines do not exist until then.
 */
using System;

namespace Blowfish {
    internal class TripleDesEngine : Core.BlockCipherBase {
        public TripleDesEngine() {
            this.Label = "3des-cbc";
        }
        public TripleDesEngine(byte[] key) : base(key) {
            this.SetKey(key);
            this.Label = "3des-cbc";
        }

        /// <summary>
        /// Scratch blocks pass data between the three DES stages. They are instance fields, so one
        /// instance must not process two streams at once.
        /// </summary>
        private byte[] key1 = new byte[8], key2 = new byte[8], key3 = new byte[8], buffer1 = new byte[8], buffer2 = new byte[8];
        private DesEngine des1, des2, des3;

        /// <summary>
        /// Bytes 0–7 and 8–15 become the first two keys. A key of 16 bytes or fewer reuses the
        /// first key as the third, which is the two-key form. A longer key takes bytes 16–23 as the
        /// third. A key shorter than 16 bytes makes Array.Copy throw.
        /// </summary>
        public override void SetKey(byte[] key) {
            Array.Copy(key, 0, this.key1, 0, 8);
            Array.Copy(key, 8, this.key2, 0, 8);
            if (key.Length <= 16)
                Array.Copy(key, 0, this.key3, 0, 8);
            else
                Array.Copy(key, 16, this.key3, 0, 8);
            this.des1 = new DesEngine(this.key1);
            this.des2 = new DesEngine(this.key2);
            this.des3 = new DesEngine(this.key3);
        }
        public virtual void SetIv(byte[] iv) {
            if (this.des3 == null) {
                throw new Exception("Key must be set first in order to initialize algorithm");
            }
            // Copies iv.Length bytes into des3.Iv, which both CBC paths read and update as their
            // chaining register.
            Array.Copy(iv, this.des3.Iv, iv.Length);
        }

        /// <summary>
        /// Computes E(k3, D(k2, E(k1, block))) for one 8-byte block.
        /// </summary>
        public void EncryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset) {
            this.des1.Encrypt(input, inputOffset, this.buffer1, 0);
            this.des2.Decrypt(this.buffer1, 0, this.buffer2, 0);
            this.des3.Encrypt(this.buffer2, 0, output, outputOffset);
        }

        /// <summary>
        /// XORs the chaining value into the caller's input in place, so the plaintext buffer is
        /// altered. The resulting ciphertext block becomes the next chaining value.
        /// </summary>
        public void EncryptCbcBlock(byte[] input, int inputOffset, byte[] output, int outputOffset) {
            int i = 0;
            for (; i < 8; i++)
                input[i + inputOffset] ^= this.des3.Iv[i];
            this.des1.EncryptRaw(input, inputOffset, this.buffer1, 0);
            this.des2.DecryptRaw(this.buffer1, 0, this.buffer2, 0);
            this.des3.EncryptRaw(this.buffer2, 0, output, outputOffset);
            i = 0;
            for (; i < 8; i++)
                this.des3.Iv[i] = output[outputOffset + i];
        }
        /// <summary>
        /// The loops step 8 bytes at a time, so input length must be a multiple of 8 and output
        /// must be at least as long.
        /// </summary>
        public override void EncryptBlock(byte[] input, byte[] output) {
            for (int offset = 0; offset < input.Length; offset += 8)
                this.EncryptBlock(input, offset, output, offset);
        }
        public void EncryptCbc(byte[] input, byte[] output) {
            for (int offset = 0; offset < input.Length; offset += 8)
                this.EncryptCbcBlock(input, offset, output, offset);
        }
        public override void DecryptBlock(byte[] input, byte[] output) {
            for (int offset = 0; offset < input.Length; offset += 8)
                this.DecryptBlock(input, offset, output, offset);
        }

        public void DecryptCbc(byte[] input, byte[] output) {
            for (int offset = 0; offset < input.Length; offset += 8)
                DecryptCbcBlock(input, offset, output, offset);
        }
        public void DecryptBlock(byte[] input, int inputOffset, byte[] output, int outputOffset) {
            this.des3.Decrypt(input, inputOffset, this.buffer1, 0);
            this.des2.Encrypt(this.buffer1, 0, this.buffer2, 0);
            this.des1.Decrypt(this.buffer2, 0, output, outputOffset);
        }

        /// <summary>
        /// Runs the EDE steps in reverse order, then XORs the previous ciphertext block (held in
        /// des3.Iv) into the result. It then saves this input block as the next chaining value.
        /// </summary>
        public void DecryptCbcBlock(byte[] input, int inputOffset, byte[] output, int outputOffset) {
            this.des3.DecryptRaw(input, inputOffset, this.buffer1, 0);
            this.des2.EncryptRaw(this.buffer1, 0, this.buffer2, 0);
            this.des1.DecryptRaw(this.buffer2, 0, output, outputOffset);
            for (int i = 0; i < 8; i++) {
                output[outputOffset + i] ^= this.des3.Iv[i];
                this.des3.Iv[i] = input[inputOffset + i];
            }
        }
    }
    internal class TripleDesCipher : Core.CipherSuite {
        private TripleDesEngine engine = new TripleDesEngine();
        public TripleDesCipher() {
            this.DecryptionBlockSize = 24;
            this.EncryptionBlockSize = 8;
            this.CipherName = "3des-cbc";
        }
        internal override void SetIv(ref byte[] iv) {
            this.engine.SetIv(iv);
        }
        internal override void SetKey(ref byte[] key) {
            this.engine.SetKey(key);
        }

        /// <summary>
        /// sequenceNumber is ignored. Chaining continues from the last block of the previous call
        /// because the engine keeps des3.Iv.
        /// </summary>
        internal override void Encrypt(uint sequenceNumber, ref byte[] input, ref byte[] output) {
            this.engine.EncryptCbc(input, output);
        }

        internal override void Decrypt(uint sequenceNumber, ref byte[] input, ref byte[] output) {
            this.engine.DecryptCbc(input, output);
        }
    }
}
