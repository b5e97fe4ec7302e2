/*
 * Event data for a server host key. It holds the fingerprint array (the caller's array, not a
 * copy), an Accept flag that starts true for handlers to change, and two text forms of the key.
 */
using System;

namespace SolvaFen.Protocols {
    public class FingerPrintArgs : EventArgs {
        public byte[] FingerPrint;
        public bool Accept;

        public string PublicKeyOpenSSH;
        public string PublicKeySSH;
        internal string KeyBlob;
        internal string KeyType;

        internal FingerPrintArgs(ref byte[] fingerprint, string keyBlob, string keyType) {
            this.FingerPrint = fingerprint;
            this.Accept = true;
            this.KeyBlob = keyBlob;
            this.KeyType = keyType;
            this.PublicKeyOpenSSH = keyType + Localization.StringTable.GetString106() + keyBlob;
            this.PublicKeySSH = Localization.StringTable.GetString245();
            // This builds the wrapped form by cutting the blob into chunks of at most 70
            // characters, each followed by a table separator. For example, a 150-character blob
            // yields chunks of 70, 70 and then the last 10, which is taken whole.
            while (keyBlob.Length > 0) {
                string t = keyBlob;
                if (t.Length > 70) {
                    t = keyBlob.Substring(0, 70);
                    keyBlob = keyBlob.Substring(70);
                } else {
                    keyBlob = Localization.StringTable.GetString0();
                }
                this.PublicKeySSH += t;
                this.PublicKeySSH += Localization.StringTable.GetString48();
            }
            this.PublicKeySSH += Localization.StringTable.GetString246();
        }
    }
}
