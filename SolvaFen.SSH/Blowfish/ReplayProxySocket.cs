/*
 * Lets the proxy socket run from a recorded session: when ReplayBuffer is set, connect and send
 * complete at once without the network, and received data comes from entries made of a line "<
 * sequence length" followed by that many bytes. BeginProxyConnect sets Replaying and creates the
 * shared ReplayResult. BeginProxyReceive starts a poller that waits for the entry numbered
 * ReplaySequence and then invokes the stored callback. OnProxyConnected copies that entry into the
 * caller's buffer and advances the sequence. With ReplayBuffer null, each method passes through to
 * ProxySocket.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Blowfish
{
    internal class ReplayProxySocket : Core.ProxySocket
    {
        internal ReplayProxySocket() : this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        { }

        /// <summary>
        /// A non-null buffer switches every method below into replay mode; entries are read from
        /// its Start position.
        /// </summary>
        internal Core.SshBuffer ReplayBuffer = null;
        /// <summary>
        /// Created only by BeginProxyConnect and reused for receive and send, so in replay mode
        /// that call must come first or callbacks receive null.
        /// </summary>
        internal Core.AsyncResult ReplayResult = null;
        internal bool Replaying = false;
        /// <summary>
        /// Number of the next recorded entry to deliver; incremented after each entry is copied
        /// out.
        /// </summary>
        internal int ReplaySequence = 0;
        internal byte[] ReplayData = null;
        internal AsyncCallback ReplayCallback = null;
        private int sentLength = 0;

        internal ReplayProxySocket(AddressFamily family, SocketType socketType, ProtocolType protocol) : base(family, socketType, protocol)
        { }

        internal IAsyncResult BeginProxyConnect(string host, int port, AsyncCallback callback, object state)
        {
            if (ReplayBuffer != null)
            {
                Replaying = true;
                ReplayResult = new Core.AsyncResult(null, state);
                callback(ReplayResult);
                return ReplayResult;
            }
            return base.BeginProxyConnect(host, port, callback, state);
        }

        internal void EndProxyConnect(IAsyncResult result)
        {
            if (ReplayBuffer == null)
            {
                base.EndProxyConnect(result);
            }
        }

        internal void PollReplayResponses()
        {
            // Checks every 500 ms until a line with three fields and the expected sequence
            // appears, or until StopReplay clears Replaying; the line is only inspected here, and
            // OnProxyConnected reads and parses it again with ReadLine.
            while (Replaying)
            {
                Thread.Sleep(500);
                string line = ReplayBuffer.PeekLine();
                if (line != null && line.Length > 0)
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length != 0)
                    {
                        if (parts[0] == "<")
                        {
                            if (parts.Length > 1)
                            {
                                int sequence = System.Convert.ToInt32(parts[1]);
                                if (parts.Length > 2 && sequence == ReplaySequence)
                                {
                                    if (ReplayCallback != null)
                                    {
                                        ReplayCallback(ReplayResult);
                                    }
                                    return ;
                                }
                            }    
                        }
                    }
                }    
            }
        }

        internal int OnProxyConnected(IAsyncResult result)
        {
            if (ReplayBuffer != null)
            {
                // Example: the line "< 3 120" with ReplaySequence 3 copies the next 120 bytes into
                // ReplayData, skips them, sets the sequence to 4 and returns 120; any other line
                // is read and 0 is returned.
                string line = ReplayBuffer.ReadLine();
                if (line != null && line.Length > 0)
                {
                    string[] parts = line.Split(' ');
                    if (parts.Length != 0)
                    {
                        if (parts[0] == "<")
                        {
                            if (parts.Length > 1)
                            {
                                int sequence = System.Convert.ToInt32(parts[1]);
                                if (parts.Length > 2 && sequence == ReplaySequence)
                                {
                                    int length = System.Convert.ToInt32(parts[2]);
                                    // ReplayData is the buffer given to BeginProxyReceive, filled
                                    // from index 0; it must hold at least length bytes or
                                    // Array.Copy throws.
                                    Array.Copy(ReplayBuffer.Data, ReplayBuffer.Start, ReplayData, 0, length);
                                    ReplayBuffer.Skip(length);
                                    ReplaySequence += 1;
                                    return length;
                                }
                            }
                        }
                    }
                }  
                return 0;
            }
            // Outside replay mode ReceiveBuffered first serves bytes left over from the proxy
            // handshake before reading the socket.
            return ReceiveBuffered(result);
        }

        internal IAsyncResult BeginProxyReceive(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            if (ReplayBuffer != null)
            {
                ReplayData = buffer;
                ReplayCallback = callback;
                // Each call starts a new thread, which ends after invoking the callback once or
                // when Replaying is cleared.
                Thread poller = new Thread(new ThreadStart(this.PollReplayResponses));
                poller.Start();
                return ReplayResult;
            }
            return base.BeginProxyReceive(buffer, offset, size, flags, callback, state);
        }

        internal void StopReplay()
        {
            // A poller in the middle of its wait still checks one more line and may invoke the
            // callback once.
            Replaying = false;
            Close();
        }

        internal int ReplaySend(byte[] buffer)
        {
            if (ReplayBuffer != null)
            {
                return buffer.Length;
            }
            return Send(buffer);
        }

        internal IAsyncResult BeginReplaySend(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object state)
        {
            if (ReplayBuffer != null)
            {
                // The callback runs before this method returns, so sentLength is already set when
                // OnProxyReceived is called from it.
                sentLength = size;
                callback(ReplayResult);
                return ReplayResult;
            }
            return BeginSend(buffer, offset, size, flags, callback, state);
        }

        /// <summary>
        /// Ends a send: returns the size recorded by BeginReplaySend, or the EndSend result outside
        /// replay mode.
        /// </summary>
        internal int OnProxyReceived(IAsyncResult result)
        {
            if (ReplayBuffer != null)
            {
                return sentLength;
            }
            return EndSend(result);
        }
    }
}
