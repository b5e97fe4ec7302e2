/*
 * Event data holding the algorithm names negotiated for a session: key exchange, host key, and a
 * cipher, MAC and compression name for each direction. The constructor stores all eight names and
 * sets IsValid to true. The getters return each name as stored.
 */
using System;

namespace SolvaFen.Protocols {
    public class CryptoInformationArgs : EventArgs {
        internal string KeyExchangeAlgorithm;
        internal string HostKeyAlgorithm;
        internal string ClientToServerCipher;
        internal string ServerToClientCipher;
        internal string ClientToServerCompression;
        internal string ServerToClientMac;
        internal string ClientToServerMac;
        internal string ServerToClientCompression;
        /// <summary>
        /// Set to true in the constructor, which is the only place this class assigns it.
        /// </summary>
        internal bool IsValid;
        /// <summary>
        /// Parameters run cipher pair, then MAC pair, then compression pair, each client-to-server
        /// first. This differs from the field declaration order, so callers must follow this
        /// signature or names land in the wrong fields.
        /// </summary>
        internal CryptoInformationArgs(string keyExchange, string hostKey, string clientToServerCipher, string serverToClientCipher, string clientToServerMac, string serverToClientMac, string clientToServerCompression, string serverToClientCompression) {
            this.KeyExchangeAlgorithm = keyExchange;
            this.HostKeyAlgorithm = hostKey;
            this.ClientToServerCipher = clientToServerCipher;
            this.ServerToClientCipher = serverToClientCipher;
            this.ClientToServerMac = clientToServerMac;
            this.ServerToClientMac = serverToClientMac;
            this.ClientToServerCompression = clientToServerCompression;
            this.ServerToClientCompression = serverToClientCompression;
            this.IsValid = true;
        }
        /// <summary>
        /// Each getter returns its field exactly as the constructor stored it, including null.
        /// </summary>
        internal string GetKeyExchangeAlgorithm() {
            return this.KeyExchangeAlgorithm;
        }
        internal string GetHostKeyAlgorithm() {
            return this.HostKeyAlgorithm;
        }
        internal string GetClientToServerCipher() {
            return this.ClientToServerCipher;
        }
        internal string GetServerToClientCipher() {
            return this.ServerToClientCipher;
        }
        internal string GetClientToServerMac() {
            return this.ClientToServerMac;
        }
        internal string GetServerToClientMac() {
            return this.ServerToClientMac;
        }
        internal string GetClientToServerCompression() {
            return this.ClientToServerCompression;
        }
        internal string GetServerToClientCompression() {
            return this.ServerToClientCompression;
        }
    }
}
