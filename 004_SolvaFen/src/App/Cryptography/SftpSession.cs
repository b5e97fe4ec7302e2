/*
 * Runs an SFTP client session over an SSH-2 connection as an asynchronous state machine driven by
 * socket callbacks and two timers. Connect posts the socket connect, and OnConnected, OnReceive
 * and OnSendCompleted then move the private phase field through identification, key exchange,
 * authentication, channel opening and subsystem start to Ready. Received bytes go from
 * receiveBuffer through Transport into ProcessSshPacket, one SSH message at a time; channel data
 * is rebuilt into SFTP packets by AppendIncoming and routed by HandleResponse according to
 * CurrentOperation. Most public operations first call EnsureIdle, send one SFTP request and finish
 * through Settings.OnDone and ReceiveSignal. An idle timer and a bandwidth timer run on timer
 * threads and call back into the same shared fields.
 */
namespace App.Cryptography
{
    using FtpTls;
    using Ssh.Core;
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using Debug = SolvaFen.Client.Ftp.Debug;

    /// <summary>
    /// Callback threads and timer threads work on the same fields. SendRaw, SendGreeting and
    /// OnIdleTimer serialize on the session object, and receive handling runs inside the lock that
    /// OnReceive takes. Transfers also hold Settings.TransferLock, which the bandwidth timer
    /// competes for.
    /// </summary>
    internal class SftpSession : ClientBase
    {
        /// <summary>
        /// Stream socket for the whole session. Each Connect creates it anew and copies the proxy
        /// settings onto it before BeginConnectHost.
        /// </summary>
        private ProxySocket socket;
        /// <summary>
        /// Outstanding BeginReceive handle. ContinueAfterIo and ProcessReceive end any earlier
        /// handle before posting the next receive, so a new receive is not posted over a stale one.
        /// </summary>
        internal IAsyncResult ReceiveResult;
        /// <summary>
        /// Handle of the last BeginSend. It is cleared after a send completes in any phase other
        /// than Connecting and Closing.
        /// </summary>
        internal IAsyncResult SendResult;
        /// <summary>
        /// Outstanding BeginConnectHost handle. Connect ends a leftover one before starting
        /// another.
        /// </summary>
        internal IAsyncResult ConnectResult;
        /// <summary>
        /// Key length in bytes returned by NegotiateAlgorithms. Times eight, it gives the bit count
        /// passed to GenerateKey and to the preferred group size of a group-exchange request.
        /// </summary>
        private int keyLength = 0;
        /// <summary>
        /// Set when the exec fallback is sent after the server refuses the sftp subsystem. A second
        /// CHANNEL_FAILURE then ends the connection. Connect clears it.
        /// </summary>
        internal bool SubsystemRequested = false;
        /// <summary>
        /// Chosen by Authenticate. When true, HandleReadDirReply lists bare names, with a slash
        /// after directory names, in place of the server's long listing lines.
        /// </summary>
        internal bool ListNamesOnly = false;
        /// <summary>
        /// One-second timer that drives keep-alive messages and the inactivity timeout. Connect
        /// creates it and ResetSendStream stops it.
        /// </summary>
        private Timer idleTimer;
        internal string PendingText = "";
        /// <summary>
        /// Path of the last LSTAT sent by ChangeDirectory.
        /// </summary>
        internal string LastRequestedPath = "";
        /// <summary>
        /// True until the first NEWKEYS has been handled. It ensures the ssh-userauth service
        /// request and the initial compression setting happen after the first key exchange only,
        /// never after a later one.
        /// </summary>
        internal bool ServiceRequestPending = true;
        internal byte[] CachedHostKey = null;
        /// <summary>
        /// Exchange hash of the first key exchange on this connection. Later exchanges keep it,
        /// because key derivation and the public-key signature both need the first session
        /// identifier. Connect clears it.
        /// </summary>
        private byte[] sessionId = null;
        internal bool Enabled = true;
        /// <summary>
        /// Text handed to keyboard-interactive prompts. SendAuthRequest fills it with the password
        /// followed by a zero byte just before that method is tried.
        /// </summary>
        internal LineReader PasswordBuffer;
        internal string ServerIdentification;
        /// <summary>
        /// Holds the connection settings and every event callback (OnConnected, OnDone, OnProgress,
        /// OnListData and others). Connect assigns it, and nearly every handler reads it without a
        /// null check.
        /// </summary>
        internal FtpClientSession Settings = null;
        /// <summary>
        /// Source of the client key pair. Its currentKey must be set for the key-based AuthMode
        /// values, and EXT_INFO handling may replace it with an RSA SHA-2 key type.
        /// </summary>
        internal KeyLoader KeyManager = new KeyLoader();
        /// <summary>
        /// Decides which credentials Connect insists on and which methods from a server's failure
        /// list HandleAuthReply will queue.
        /// </summary>
        internal AuthMode2 AuthMode = AuthMode2.Password;
        /// <summary>
        /// Methods queued for the next SendAuthRequest. Connect sets TryNoneAuth, so the first
        /// request after connecting uses method none; the other flags come from the server's
        /// failure reply.
        /// </summary>
        internal bool TryNoneAuth = false;
        internal bool TryPassword = false;
        internal bool TryPublicKey = false;
        internal bool TryKeyboardInteractive = false;
        /// <summary>
        /// Set when a publickey query without a signature is sent, and cleared only when
        /// keyboard-interactive is tried. While it is set, ProcessSshPacket reads message 60 as
        /// PK_OK and not as an info request.
        /// </summary>
        internal bool publicKeyQueryPending = false;
        /// <summary>
        /// Set when a method's request is sent. A set flag keeps HandleAuthReply from queuing that
        /// method again, and Connect does not clear these flags.
        /// </summary>
        internal bool passwordTried = false;
        internal bool publicKeyTried = false;
        internal bool keyboardInteractiveTried = false;
        /// <summary>
        /// Guards SendGreeting so the identification line goes out once per Connect, even though
        /// both ContinueAfterIo and HandleKexInit call it.
        /// </summary>
        internal bool greetingSent = false;
        /// <summary>
        /// SSH packet layer holding the inbound and outbound buffers, sequence numbers, negotiated
        /// ciphers, MACs and compression. ExchangeIdentification replaces it with a fresh
        /// SshClientTransport that keeps only the selected encryption and the compression level.
        /// </summary>
        internal TransportBase Transport;
        /// <summary>
        /// Client identification line. The part before CR LF also goes into the exchange hash.
        /// </summary>
        internal const string ClientVersionString = "SSH-2.0-SolvaFen.Net\r\n";
        /// <summary>
        /// Connection state machine. Code compares phases with &lt; and &gt;, so the order of the
        /// enum values is part of the logic.
        /// </summary>
        private ConnectionPhase phase = ConnectionPhase.Closed;
        /// <summary>
        /// Channel data received but not yet taken into SFTP packets by AppendIncoming.
        /// </summary>
        private LineReader incomingData = new LineReader();
        /// <summary>
        /// Raw socket bytes not yet consumed, first by identification parsing and afterwards by
        /// Transport.ReceivePacket.
        /// </summary>
        private LineReader receiveBuffer = new LineReader();
        /// <summary>
        /// Client identification line and then server identification line, each without its line
        /// ending and behind a 32-bit length. Together they open the exchange hash input.
        /// </summary>
        private LineReader versionStrings;
        /// <summary>
        /// Exchange hash input, built in protocol order. HandleKexInit writes the identifications
        /// and both KEXINIT payloads; HandleKexReply adds the host key, the group parameters, both
        /// public values and the shared secret.
        /// </summary>
        private LineReader exchangeHashData;
        /// <summary>
        /// Target buffer of every BeginReceive. Its bytes are copied into receiveBuffer before the
        /// next receive reuses it.
        /// </summary>
        private byte[] socketBuffer = new byte[32800];
        /// <summary>
        /// Channel number the server assigned in CHANNEL_OPEN_CONFIRMATION. It is sent in every
        /// channel message.
        /// </summary>
        private int remoteChannel = 0;
        /// <summary>
        /// Bytes the server may still send before it needs a WINDOW_ADJUST. HandleChannelData tops
        /// it back up to 65535.
        /// </summary>
        private long localWindow = 65535L;
        /// <summary>
        /// Bytes this client may still send on the channel. FlushOutgoing never sends more than
        /// this, and HandleWindowAdjust raises it.
        /// </summary>
        private long remoteWindow = 0L;
        /// <summary>
        /// Channel data waiting for window space. FlushOutgoing drains it in packets no larger than
        /// maxRemotePacket.
        /// </summary>
        private LineReader outgoingData = null;
        /// <summary>
        /// Largest channel data packet the server accepts, taken from the open confirmation. It
        /// stays zero until then, which makes FlushOutgoing send nothing.
        /// </summary>
        private long maxRemotePacket = 0L;
        /// <summary>
        /// SFTP attribute flag bits, in the layout that ApplyEndpoint writes and ReadAttributes
        /// parses.
        /// </summary>
        internal const ulong AttrSize = 1UL;
        internal const ulong AttrUidGid = 2UL;
        internal const ulong AttrPermissions = 4UL;
        internal const ulong AttrAccessModTime = 8UL;
        internal const ulong AttrExtended = 2147483648UL;
        /// <summary>
        /// Server quirk flags set from the software part of the identification line. Each one
        /// changes one behaviour: MAC key length, RSA SHA-2 signatures, the parent check before an
        /// upload, or how many requests are pipelined.
        /// </summary>
        private bool legacyMacServer = false;
        private bool prontoServer = false;
        private bool servUServer = false;
        private bool coreFtpServer = false;
        private bool modSftpServer = false;
        private bool sshlibServer = false;
        private bool limitedPipelineServer = false;
        private const int ModePrimary = 1;
        private const int ModeSecondary = 2;
        /// <summary>
        /// READ or WRITE requests sent and not yet answered. The download loop stops at five, and
        /// uploads stop at five when limitedPipelineServer is set.
        /// </summary>
        private int pendingRequests = 0;
        /// <summary>
        /// Set by reference in NegotiateAlgorithms when strict key exchange is agreed. Sequence
        /// numbers then restart at zero on NEWKEYS, and traffic seen before any KEXINIT is refused.
        /// </summary>
        private bool strictKex = false;
        private bool nonKexPacketSeen = false;
        private bool kexInitReceived = false;
        /// <summary>
        /// Which SFTP request is outstanding. HandleResponse routes each reply by this value, and
        /// EnsureIdle refuses new requests unless it is None.
        /// </summary>
        internal PendingOperation CurrentOperation = PendingOperation.None;
        /// <summary>
        /// Value-type state of the current transfer or listing. Assigning a new instance resets it;
        /// fields are changed in place through this field.
        /// </summary>
        internal FileTransfer CurrentTransfer;
        /// <summary>
        /// SFTP request id. AdvanceSession starts it at a random value, and ValidateResponseId
        /// expects each reply to carry it and then advances it by one.
        /// </summary>
        private long requestId = 0L;
        /// <summary>
        /// Text of the last REALPATH reply, or of the listing lines gathered since the first
        /// READDIR of a listing.
        /// </summary>
        internal string ReceivedText = "";
        /// <summary>
        /// SFTP packet being rebuilt by AppendIncoming. Once it is complete, the reply handlers
        /// read their fields from its Payload.
        /// </summary>
        private SshPacket currentPacket = null;
    
        /// <summary>
        /// Initial channel window and largest packet this client announces when it opens the
        /// session channel.
        /// </summary>
        internal const int WindowSize = 0xffff;
        internal const int MaxPacketSize = 0x8000;
    
        /// <summary>
        /// SSH message numbers from the standard. Several names share a value because the meaning
        /// depends on context; for example, 60 is PK_OK after a publickey query and INFO_REQUEST
        /// during keyboard-interactive.
        /// </summary>
        private const byte MsgDisconnect = 1;
        private const byte MsgIgnore = 2;
        private const byte MsgUnimplemented = 3;
        private const byte MsgDebug = 4;
        private const byte MsgServiceRequest = 5;
        private const byte MsgServiceAccept = 6;
        private const byte MsgExtInfo = 7;
        private const byte MsgKexInit = 20;
        private const byte MsgNewKeys = 21;
        private const byte MsgKexDhInit = 30;
        private const byte MsgKexDhReply = 0x1f;
        private const byte MsgKexGexRequestOld = 30;
        private const byte MsgKexGexGroup = 0x1f;
        private const byte MsgKexGexInit = 0x20;
        private const byte MsgKexGexReply = 0x21;
        private const byte MsgKexGexRequest = 0x22;
        private const byte MsgUserAuthRequest = 50;
        private const byte MsgUserAuthFailure = 0x33;
        private const byte MsgUserAuthSuccess = 0x34;
        private const byte MsgUserAuthBanner = 0x35;
        private const byte MsgUserAuthPkOk = 60;
        private const byte MsgUserAuthPasswdChangeReq = 60;
        private const byte MsgUserAuthInfoRequest = 60;
        private const byte MsgUserAuthInfoResponse = 0x3d;
        private const byte MsgGlobalRequest = 80;
        private const byte MsgRequestSuccess = 0x51;
        private const byte MsgRequestFailure = 0x52;
        private const byte MsgChannelOpen = 90;
        private const byte MsgChannelOpenConfirmation = 0x5b;
        private const byte MsgChannelOpenFailure = 0x5c;
        private const byte MsgChannelWindowAdjust = 0x5d;
        private const byte MsgChannelData = 0x5e;
        private const byte MsgChannelExtendedData = 0x5f;
        private const byte MsgChannelEof = 0x60;
        private const byte MsgChannelClose = 0x61;
        private const byte MsgChannelRequest = 0x62;
        private const byte MsgChannelSuccess = 0x63;
        private const byte MsgChannelFailure = 100;
        /// <summary>
        /// Disconnect reason codes. ProcessSshPacket maps codes 4, 13, 14 and 15 to
        /// AuthorizationException.
        /// </summary>
        private const byte DisconnectHostNotAllowed = 1;
        private const byte DisconnectProtocolError = 2;
        private const byte DisconnectKeyExchangeFailed = 3;
        private const byte DisconnectReserved = 4;
        private const byte DisconnectMacError = 5;
        private const byte DisconnectCompressionError = 6;
        private const byte DisconnectServiceNotAvailable = 7;
        private const byte DisconnectProtocolVersionNotSupported = 8;
        private const byte DisconnectHostKeyNotVerifiable = 9;
        private const byte DisconnectConnectionLost = 10;
        private const byte DisconnectByApplication = 11;
        private const byte DisconnectTooManyConnections = 12;
        private const byte DisconnectAuthCancelledByUser = 13;
        private const byte DisconnectNoMoreAuthMethods = 14;
        private const byte DisconnectIllegalUserName = 15;
        /// <summary>
        /// SFTP version 3 packet types, as used by CreatePacket and HandleResponse.
        /// </summary>
        private const byte FxpInit = 1;
        private const byte FxpVersion = 2;
        private const byte FxpOpen = 3;
        private const byte FxpClose = 4;
        private const byte FxpRead = 5;
        private const byte FxpWrite = 6;
        private const byte FxpLstat = 7;
        private const byte FxpFstat = 8;
        private const byte FxpSetstat = 9;
        private const byte FxpFsetstat = 10;
        private const byte FxpOpendir = 11;
        private const byte FxpReaddir = 12;
        private const byte FxpRemove = 13;
        private const byte FxpMkdir = 14;
        private const byte FxpRmdir = 15;
        private const byte FxpRealpath = 0x10;
        private const byte FxpStat = 0x11;
        private const byte FxpRename = 0x12;
        private const byte FxpStatus = 0x65;
        private const byte FxpHandle = 0x66;
        private const byte FxpData = 0x67;
        private const byte FxpName = 0x68;
        private const byte FxpAttrs = 0x69;
        private const byte FxpExtended = 200;
        private const byte FxpExtendedReply = 0xc9;
        /// <summary>
        /// SFTP open flag bits. HandleWriteStatusReply combines write, create and truncate into the
        /// value passed to SendFstatRequest.
        /// </summary>
        private const ulong OpenRead = 1L;
        private const ulong OpenWrite = 2L;
        private const ulong OpenAppend = 4L;
        private const ulong OpenCreate = 8L;
        private const ulong OpenTruncate = 16L;
        private const ulong OpenExclusive = 0x20L;
    
        /// <summary>
        /// Credentials that Connect requires: Password needs a login and a password, PrivateKey
        /// needs a loaded key, and PasswordAndKey needs both.
        /// </summary>
        internal enum AuthMode2
        {
            None = 0,
            Password = 1,
            PrivateKey = 2,
            PasswordAndKey = 3
        }
    
        /// <summary>
        /// Phases in connection order. Checks such as phase &lt; Ready treat every earlier phase as
        /// still connecting, and FlushOutgoing accepts StartingSubsystem through Ready.
        /// </summary>
        internal enum ConnectionPhase
        {
            Closed = 0,
            Connecting = 1,
            ExchangingIdentification = 2,
            Negotiating = 3,
            Authenticating = 4,
            ChannelOpening = 5,
            StartingSubsystem = 6,
            SubsystemReady = 7,
            ResolvingHome = 8,
            Initializing = 9,
            Ready = 10,
            Busy = 11,
            Transferring = 12,
            Listing = 13,
            Closing = 14
        }
    
        internal enum ProtocolFlag
        {
            None = 0,
            Partial = 1,
            Full = 2
        }
    
        /// <summary>
        /// Request awaiting a reply. Each sender sets it before calling SendPacketEnvelope.
        /// </summary>
        internal enum PendingOperation
        {
            None = 0,
            Initializing = 1,
            StatForTransfer = 2,
            StatParent = 3,
            OpeningFile = 4,
            Writing = 5,
            Reading = 6,
            Closing = 7,
            MakingDirectory = 8,
            RemovingDirectory = 9,
            Renaming = 10,
            RemovingFile = 11,
            GettingAttributes = 12,
            SettingAttributes = 13,
            ResolvingPath = 14,
            OpeningDirectory = 15,
            ReadingDirectory = 0x10
        }
    
        /// <summary>
        /// SFTP file attributes. Each field has meaning only when its bit is set in Flags.
        /// </summary>
        internal struct RemoteAttributes
        {
            internal ulong Flags;
            internal ulong Size;
            internal ulong Uid;
            internal ulong Gid;
            internal ulong Permissions;
            internal ulong AccessTime;
            internal ulong ModifyTime;
        }
    
        /// <summary>
        /// Positions are kept twice because ASCII conversion changes the byte count. LocalPosition
        /// counts local file bytes, RemotePosition is the remote write or read offset, and
        /// RequestOffset is the next offset asked for by pipelined reads. PendingCarriageReturn
        /// carries a CR held back at a chunk boundary.
        /// </summary>
        internal struct FileTransfer
        {
            internal byte[] Handle;
            internal ulong TotalSize;
            internal bool IsSeekable;
            internal ulong LocalPosition;
            internal ulong RemotePosition;
            internal ulong RequestOffset;
            internal RemoteAttributes Attributes;
            internal string LocalPath;
            internal bool PendingCarriageReturn;
        }
    
        /// <summary>
        /// One SFTP packet. For a received packet, Length is the header value, Payload starts after
        /// the type byte and Remaining counts bytes still to arrive. For an outgoing packet,
        /// Payload holds a length placeholder and the type byte first.
        /// </summary>
        internal class SshPacket
        {
            internal int Length;
            internal byte Type;
            internal LineReader Payload = new LineReader();
            internal long Remaining;
        }
    
        /// <summary>
        /// Starts closed with a fresh transport. PasswordBuffer begins as a single zero byte until
        /// keyboard-interactive refills it.
        /// </summary>
        internal SftpSession()
        {
            Debug.Log.WriteEntry("SFTP::Constructor start ----------------------------- NEW SESSION -----\r\n");
            this.socket = null;
            this.Transport = new SshClientTransport();
            this.Transport.CompressionLevel = this.MaxRetries;
            this.SetState(SolvaFen.Client.States.Disconnected);
            this.phase = ConnectionPhase.Closed;
            this.PasswordBuffer = new LineReader();
            this.PasswordBuffer.AppendByte(0);
            this.outgoingData = new LineReader();
            Debug.Log.WriteEntry("SFTP::Constructor end\r\n");
        }
    
        /// <summary>
        /// Drops every buffer and reference and closes the socket when one exists; the session
        /// cannot be used afterwards.
        /// </summary>
        public override void Dispose()
        {
            this.outgoingData = null;
            this.PasswordBuffer = null;
            this.ConnectResult = null;
            this.ReceiveResult = null;
            this.SendResult = null;
            this.versionStrings = null;
            this.exchangeHashData = null;
            this.receiveBuffer = null;
            if (this.socket != null)
            {
                this.socket.Close();
                this.socket = null;
            }
            this.currentPacket = null;
            this.Transport = null;
            this.Settings = null;
            this.incomingData = null;
            this.socketBuffer = null;
        }
    
        /// <summary>
        /// Any change of secure mode ends the connection at once.
        /// </summary>
        internal override void SetSecureMode(bool secure)
        {
            this.Terminate(true);
        }
    
        /// <summary>
        /// Ends the connection. immediate chooses a local close over sending an SSH disconnect
        /// message.
        /// </summary>
        internal override void ConnectWithMode(FtpClientSession settings, bool immediate)
        {
            this.Terminate(immediate);
        }
    
        /// <summary>
        /// Errors while closing are ignored. ResetSendStream then stops both timers, so every path
        /// through CloseSocket also ends keep-alive and bandwidth ticks.
        /// </summary>
        private void CloseSocket()
        {
            try
            {
                this.socket.Close();
            }
            catch (Exception)
            {
            }

            this.ResetSendStream();
        }
    
        /// <summary>
        /// Stops the idle timer and the bandwidth timer. Change(-1, -1) disables each timer before
        /// it is disposed. If Settings is null, the second block throws and the exception is
        /// swallowed.
        /// </summary>
        internal new void ResetSendStream()
        {
            try
            {
                if (this.idleTimer != null)
                {
                    this.idleTimer.Change(-1, -1);
                    this.idleTimer.Dispose();
                }
            }
            catch (Exception)
            {
            }
            this.idleTimer = null;

            try
            {
                if (this.Settings.BandwidthTimer != null)
                {
                    this.Settings.BandwidthUsed = 0L;
                    this.Settings.BandwidthTimer.Change(-1, -1);
                    this.Settings.BandwidthTimer.Dispose();
                    this.Settings.BandwidthTimer = null;
                }
            }
            catch (Exception)
            {
            }
        }
    
        /// <summary>
        /// Closes and forgets the local file stream, ignoring close errors. It closes the stream
        /// whatever IsBusy says.
        /// </summary>
        private void CloseDataStream()
        {
            if (this.DataStream != null)
            {
                try
                {
                    this.DataStream.Close();
                }
                catch (Exception)
                {
                }
                this.DataStream = null;
            }
        }
    
        /// <summary>
        /// Entering Connected clears CurrentOperation even when the state is already Connected, so
        /// handlers may call it twice. OnStateChanged fires only on a real change and receives the
        /// new and previous states.
        /// </summary>
        internal override void SetState(SolvaFen.Client.States state)
        {
            if (state == SolvaFen.Client.States.Connected)
            {
                this.CurrentOperation = PendingOperation.None;
            }
            if (this.State != state)
            {
                SolvaFen.Client.States previous = this.State;
                this.State = state;
                this.Settings.OnStateChanged(this.State, previous);
            }
        }
    
        /// <summary>
        /// Completes a BeginSend and resets the keep-alive counter, because the link was just used.
        /// ContinueAfterIo then acts on the current phase.
        /// </summary>
        private void OnSendCompleted(IAsyncResult result)
        {
            ProxySocket asyncSocket = (ProxySocket) result.AsyncState;
            lock (asyncSocket.SyncRoot)
            {
                try
                {
                    ((SslSocket) this.socket).EndSend(result);
                }
                catch (Exception)
                {
                }
            }
            this.Settings.KeepAliveCounter = 0;
            if (this.phase != ConnectionPhase.Closed)
            {
                this.ContinueAfterIo(result);
            }
        }
    
        /// <summary>
        /// Connect callback. It runs CompleteConnect under the lock of the async state object.
        /// </summary>
        private void OnConnected(IAsyncResult result)
        {
            ProxySocket asyncSocket = (ProxySocket) result.AsyncState;
            lock (asyncSocket.SyncRoot)
            {
                this.CompleteConnect(result);
            }
        }
    
        /// <summary>
        /// A failed connect closes the socket, goes to Settings.OnConnected with the exception and
        /// wakes any waiter. On success, ContinueAfterIo sends the identification line.
        /// </summary>
        private void CompleteConnect(IAsyncResult result)
        {
            try
            {
                this.socket.EndConnect(result);
            }
            catch (Exception exception)
            {
                this.CloseSocket();
                this.LastError = exception;
                this.SetState(SolvaFen.Client.States.Disconnected);
                this.Settings.OnConnected(exception);
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                return;
            }
            if (this.State != SolvaFen.Client.States.Disconnected)
            {
                this.ContinueAfterIo(result);
            }
        }
    
        /// <summary>
        /// Called after the connect and after each finished send. In Connecting it sends the
        /// identification line, moves to ExchangingIdentification and starts receiving. In Closing
        /// it closes the socket and reports Disconnected. In any other phase it only clears
        /// SendResult.
        /// </summary>
        private void ContinueAfterIo(IAsyncResult result)
        {
            try
            {
                switch (this.phase)
                {
                    case ConnectionPhase.Connecting:
                        this.SendGreeting();
                        this.phase = ConnectionPhase.ExchangingIdentification;
                        try
                        {
                            // The earlier receive handle is ended first, so a new receive is not
                            // posted over a stale one.
                            if (this.ReceiveResult != null)
                            {
                                try
                                {
                                    this.socket.EndReceive(this.ReceiveResult);
                                }
                                catch (Exception)
                                {
                                }
                                this.ReceiveResult = null;
                            }
                            this.ReceiveResult = this.socket.BeginReceive(this.socketBuffer, 0, this.socketBuffer.Length, SocketFlags.None, new AsyncCallback(this.OnReceive), this);
                        }
                        catch (Exception)
                        {
                        }
                        return;
    
                    case ConnectionPhase.Closing:
                        this.CloseSocket();
                        this.SetState(SolvaFen.Client.States.Disconnected);
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                        return;
    
                    default:
                        try
                        {
                            this.SendResult = null;
                        }
                        catch (Exception)
                        {
                        }
                        return;
                }
            }
            catch (Exception exception)
            {
                // Before Ready, a failure counts as a failed connect and goes to OnConnected. From
                // Ready on, the exception is rethrown after the state change.
                this.CloseSocket();
                this.LastError = exception;
                if (this.phase < ConnectionPhase.Ready)
                {
                    if (this.phase != ConnectionPhase.Closed)
                    {
                        this.SetState(SolvaFen.Client.States.Disconnected);
                        this.Settings.OnConnected(exception);
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                    }
                    return;
                }
                this.SetState(SolvaFen.Client.States.Disconnected);
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw exception;
            }
        }
    
        /// <summary>
        /// Receive callback. It ignores data once the phase is Closed; otherwise it processes the
        /// data under the lock of the async state object.
        /// </summary>
        private void OnReceive(IAsyncResult result)
        {
            ProxySocket asyncSocket = (ProxySocket) result.AsyncState;
            lock (asyncSocket.SyncRoot)
            {
                if (this.phase != ConnectionPhase.Closed)
                {
                    this.ProcessReceive(result, false);
                }
            }
        }
    
        /// <summary>
        /// Consumes one completed receive. pending is true when the method re-enters itself to
        /// parse bytes already in receiveBuffer, so that pass does not call EndReceive. Errors
        /// before Ready fail the connect through OnConnected; later errors set Disconnected. Unless
        /// the phase ended as Closed, a new receive is posted at the end.
        /// </summary>
        private void ProcessReceive(IAsyncResult result, bool pending)
        {
            int received = 1;
            int identified = 0;
            try
            {
                switch (this.phase)
                {
                    case ConnectionPhase.ExchangingIdentification:
                        try
                        {
                            this.ReceiveResult = null;
                            received = this.socket.EndReceive(result);
                            this.Settings.IdleCounter = 0;
                        }
                        catch (Exception)
                        {
                        }
                        Debug.Log.WriteEntry("ReceiveNotification:ExchangingIdentification received " + received.ToString() + " bytes\r\n");
                        // Zero bytes means the peer closed the connection before identifying
                        // itself.
                        if (received == 0)
                        {
                            this.LastError = new SocketException(0x2746);
                            if (this.ReceiveSignal != null)
                            {
                                this.ReceiveSignal.Set();
                            }
                            throw this.LastError;
                        }
                        this.receiveBuffer.AppendBytes(ref this.socketBuffer, 0, received);
                        // Returns 0 while no complete identification line is present. Up to 20
                        // lines without the SSH prefix may be skipped before it.
                        identified = this.ExchangeIdentification(received, 0x14);
                        if (identified == 0)
                        {
                            break;
                        }
                        this.phase = ConnectionPhase.Negotiating;
                        this.SetState(SolvaFen.Client.States.Connecting);
                        // Bytes after the identification line are already SSH packets, so the
                        // method re-enters with pending set to parse them now. The inner call
                        // posts the next receive, and this call returns.
                        if (this.receiveBuffer.Length() > 0)
                        {
                            this.ProcessReceive(result, true);
                            return;
                        }
                        break;
    
                    case ConnectionPhase.Closed:
                        return;
    
                    default:
                    {
                        // A zero-byte or failed EndReceive means the connection is lost; it is
                        // reported through OnConnectionLost and the phase becomes Closed.
                        if (!pending)
                        {
                            try
                            {
                                this.ReceiveResult = null;
                                if (this.socket != null)
                                {
                                    received = this.socket.EndReceive(result);
                                }
                                this.Settings.IdleCounter = 0;
                            }
                            catch (Exception)
                            {
                                received = 0;
                            }
                            if (received <= 0)
                            {
                                this.LastError = new SocketException(0x2746);
                                this.SetState(SolvaFen.Client.States.Disconnected);
                                this.phase = ConnectionPhase.Closed;
                                if (this.Settings != null)
                                {
                                    this.Settings.OnConnectionLost(this.LastError);
                                }
                                try
                                {
                                    this.socket.Close();
                                }
                                catch (Exception)
                                {
                                }
                                if (this.ReceiveSignal != null)
                                {
                                    this.ReceiveSignal.Set();
                                }
                                throw this.LastError;
                            }
                        }
                        else
                        {
                            received = 1;
                        }
                        if ((received > 0) || (this.receiveBuffer.Length() > 0))
                        {
                            if ((received > 0) && !pending)
                            {
                                this.receiveBuffer.AppendBytes(ref this.socketBuffer, 0, received);
                            }
                            // Each pass lets Transport take one packet from receiveBuffer. A false
                            // result is treated as an incomplete packet, and the loop waits for
                            // more bytes.
                            while (this.receiveBuffer.Length() > 0)
                            {
                                bool complete = false;
                                try
                                {
                                    complete = this.Transport.ReceivePacket(this.receiveBuffer);
                                }
                                catch (Exception exception3)
                                {
                                    if (this.ReceiveSignal != null)
                                    {
                                        this.ReceiveSignal.Set();
                                    }
                                    throw exception3;
                                }
                                if (!complete)
                                {
                                    break;
                                }
                                // The first payload byte is the SSH message number.
                                int messageType = this.Transport.InboundBuffer.ReadByte();
                                if (this.Transport.ProtocolVersion == 2)
                                {
                                    this.ProcessSshPacket(messageType);
                                    continue;
                                }
                                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Unknown packet version");
                                if (this.ReceiveSignal != null)
                                {
                                    this.ReceiveSignal.Set();
                                }
                                throw this.LastError;
                            }
                        }
                        break;
                    }
                }
            }
            catch (Exception exception)
            {
                this.CloseSocket();
                this.LastError = exception;
                // Before Ready, the failure ends the connect attempt and sets the phase to Closed.
                // From Ready on, the exception is passed on only when no ReceiveSignal waiter
                // exists.
                if (this.phase < ConnectionPhase.Ready)
                {
                    if (this.phase != ConnectionPhase.Closed)
                    {
                        this.phase = ConnectionPhase.Closed;
                        this.SetState(SolvaFen.Client.States.Disconnected);
                        this.Settings.OnConnected(exception);
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                    }
                }
                else
                {
                    this.SetState(SolvaFen.Client.States.Disconnected);
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                        return;
                    }
                    throw exception;
                }
            }
            // Re-arms the receive for the next bytes. A socket error here is reported as a lost
            // connection.
            if (this.phase != ConnectionPhase.Closed)
            {
                try
                {
                    if (this.ReceiveResult != null)
                    {
                        try
                        {
                            this.socket.EndReceive(this.ReceiveResult);
                        }
                        catch (Exception)
                        {
                        }
                        this.ReceiveResult = null;
                    }
                    try
                    {
                        this.ReceiveResult = this.socket.BeginReceive(this.socketBuffer, 0, this.socketBuffer.Length, SocketFlags.None, new AsyncCallback(this.OnReceive), this);
                    }
                    catch (SocketException exception2)
                    {
                        this.LastError = exception2;
                        this.CurrentOperation = PendingOperation.None;
                        if (this.phase != ConnectionPhase.Closed)
                        {
                            this.SetState(SolvaFen.Client.States.Disconnected);
                            this.Settings.OnConnectionLost(exception2);
                            if (this.ReceiveSignal != null)
                            {
                                this.ReceiveSignal.Set();
                            }
                            throw exception2;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    
        /// <summary>
        /// Runs every second on a timer thread, locked on the session like SendRaw. When
        /// KeepAliveInterval is set, it sends SSH_MSG_IGNORE after more than that many ticks
        /// without a completed send; OnSendCompleted then resets the counter. IdleCounter counts
        /// ticks since the last activity, and once it passes Settings.Timeout, HandleTimeout takes
        /// over.
        /// </summary>
        private static void OnIdleTimer(object state)
        {
            lock (state)
            {
                SftpSession session = (SftpSession) state;
                if ((session == null) || (session.Settings == null))
                {
                    return;
                }
                if (session.Settings.KeepAliveInterval != 0)
                {
                    session.Settings.KeepAliveCounter++;
                    if (session.Settings.KeepAliveInterval < session.Settings.KeepAliveCounter)
                    {
                        // Example: an interval of 30 sends on the 31st quiet tick and drops the
                        // counter to 29. If that send never completes, the next send follows two
                        // ticks later.
                        session.Settings.KeepAliveCounter -= 2;
                        session.Transport.SendMessageId(2);
                        Debug.Log.WriteEntry("Startpacket SSH_MSG_IGNORE\r\n");
                        byte[] packet = session.Transport.BuildPacket();
                        session.SendRaw(ref packet);
                        // The keep-alive also restarts the inactivity count, so an interval
                        // shorter than Timeout keeps the timeout from firing on a quiet link.
                        session.Settings.IdleCounter = 0;
                    }
                }
                session.Settings.IdleCounter++;
                // With Timeout at zero, the count passes it on the first tick, but HandleTimeout
                // then does nothing, so zero disables the timeout.
                if (session.Settings.IdleCounter <= session.Settings.Timeout)
                {
                    return;
                }
                if (session.phase != ConnectionPhase.Closed)
                {
                    SftpSession.HandleTimeout(state);
                }
                else
                {
                    session.ResetSendStream();
                }
            }
        }
    
        /// <summary>
        /// Acts only when Timeout is nonzero. It stops the timers, closes the socket and reports a
        /// TimeoutException, through OnConnected before Ready or OnConnectionLost afterwards, then
        /// wakes any waiter.
        /// </summary>
        private static void HandleTimeout(object state)
        {
            SftpSession session = (SftpSession) state;
            Debug.Log.WriteEntry("MyTimerCallback:start\r\n");
            if (session.Settings.Timeout != 0)
            {
                session.ResetSendStream();
                bool wasOpen = false;
                if (session.phase != ConnectionPhase.Closed)
                {
                    wasOpen = true;
                }
                session.idleTimer = null;
                session.LastError = new SolvaFen.Exceptions.FtpDLX.TimeoutException("Timeout occured due to inactivity");
                session.CloseSocket();
                if (session.phase < ConnectionPhase.Ready)
                {
                    if (session.phase != ConnectionPhase.Closed)
                    {
                        session.SetState(SolvaFen.Client.States.Disconnected);
                        session.Settings.OnConnected(session.LastError);
                    }
                }
                else
                {
                    session.SetState(SolvaFen.Client.States.Disconnected);
                    if (wasOpen)
                    {
                        session.Settings.OnConnectionLost(session.LastError);
                    }
                }
                if (session.ReceiveSignal != null)
                {
                    session.ReceiveSignal.Set();
                }
            }
        }
    
        /// <summary>
        /// Accepts the key either as an XML key string or as an AsymmetricAlgorithm, whose private
        /// parameters are exported as XML. A value that fits neither form raises
        /// InvalidSettingException.
        /// </summary>
        internal void ImportPrivateKey(object key)
        {
            Exception exception = null;
            try
            {
                string text = (string) key;
                this.KeyManager.LoadFromXml(text);
            }
            catch (Exception)
            {
                exception = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import private key.");
                try
                {
                    exception = null;
                    AsymmetricAlgorithm algorithm = (AsymmetricAlgorithm) key;
                    this.KeyManager.LoadFromXml(algorithm.ToXmlString(true));
                }
                catch (Exception)
                {
                    exception = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import private key.");
                }
            }
            if (exception != null)
            {
                throw exception;
            }
        }
    
        /// <summary>
        /// Starts a connection. It resets the per-connection fields, checks the settings, creates
        /// the socket and the one-second idle timer, and posts BeginConnectHost. The handshake
        /// continues in the callbacks, so the method returns before the link is up; success or
        /// failure arrives through Settings.OnConnected.
        /// </summary>
        internal override void Connect(FtpClientSession settings)
        {
            this.Settings = settings;
            this.CachedHostKey = null;
            this.SubsystemRequested = false;
            this.receiveBuffer.Clear();
            this.incomingData.Clear();
            this.TryNoneAuth = true;
            this.sessionId = null;
            this.ServerIdentification = "";
            this.outgoingData = new LineReader();
            this.pendingRequests = 0;
            this.Settings.IdleCounter = 0;
            this.greetingSent = false;
            // A session whose phase is not Closed must be terminated before it can connect again.
            if (this.phase != ConnectionPhase.Closed)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidStateException("Invalid state. Disconnect first.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            if (this.Settings.Hostname.Length == 0)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Please set hostname first.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            // Password modes need a login and a password; key modes need a loaded key;
            // PasswordAndKey needs all of them.
            if ((this.AuthMode == AuthMode2.PasswordAndKey) || (this.AuthMode == AuthMode2.Password))
            {
                if ((this.Settings.Login.Length == 0) || (this.Settings.Password.Length == 0))
                {
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Please set login/password combination first.");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
                }
            }
            if ((this.AuthMode == AuthMode2.PasswordAndKey) || (this.AuthMode == AuthMode2.PrivateKey))
            {
                if ((this.KeyManager == null) || (this.KeyManager.currentKey == null))
                {
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Please set your private key first.");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
                }
            }
            this.LastError = null;
            try
            {
                if (this.socket != null)
                {
                    this.socket = null;
                }
            }
            catch (Exception)
            {
            }
            AddressFamily family = AddressFamily.InterNetwork;
            // With SOCKS4a or SOCKS5 the proxy resolves the host name, so the local address-family
            // lookup is skipped and IPv4 is used.
            if (this.Settings.DetectAddressFamily && this.Settings.ProxyType != SolvaFen.Net.Sockets.ProxyTypes.ProxySocks4a && this.Settings.ProxyType != SolvaFen.Net.Sockets.ProxyTypes.ProxySocks5)
            {
                family = base.GetAddressFamily(this.Settings.Hostname);
            }
            this.socket = new ProxySocket(family, SocketType.Stream, ProtocolType.Tcp);
            this.Settings.IdleCounter = 0;
            // Stops any timers left from an earlier connection before the new idle timer starts.
            this.ResetSendStream();
            TimerCallback callback = new TimerCallback(SftpSession.OnIdleTimer);
            this.idleTimer = new Timer(callback, this, 0x3e8, 0x3e8);
            this.versionStrings = new LineReader();
            this.exchangeHashData = new LineReader();
            this.SetState(SolvaFen.Client.States.Connecting);
            this.phase = ConnectionPhase.Connecting;
            this.ServiceRequestPending = true;
            // Channel counters start fresh. remoteWindow and maxRemotePacket stay zero until the
            // channel open is confirmed.
            this.localWindow = 0xffffL;
            this.remoteWindow = 0L;
            this.maxRemotePacket = 0L;
            try
            {
                if (this.ConnectResult != null)
                {
                    try
                    {
                        this.socket.EndConnect(this.ConnectResult);
                    }
                    catch (Exception)
                    {
                    }
                    this.ConnectResult = null;
                }
                this.socket.ProxyType = this.Settings.ProxyType;
                this.socket.ProxyHost = this.Settings.ProxyHost;
                this.socket.ProxyLogin = this.Settings.ProxyLogin;
                this.socket.ProxyPassword = this.Settings.ProxyPassword;
                this.socket.ProxyPort = this.Settings.ProxyPort;
            }
            catch (Exception)
            {
            }

            this.ConnectResult = this.socket.BeginConnectHost(this.Settings.Hostname, this.Settings.Port, new AsyncCallback(this.OnConnected), this);
        }
    
        internal void Shutdown()
        {
            this.Terminate(true);
        }
    
        /// <summary>
        /// Ends the session. immediate closes the socket and reports OnDisconnected at once;
        /// otherwise GetAddressFamily sends an SSH disconnect, which happens only in the Ready
        /// phase. A Closed session is left untouched.
        /// </summary>
        internal void Terminate(bool immediate)
        {
            if (this.phase == ConnectionPhase.Closed)
            {
                return;
            }
            this.CurrentOperation = PendingOperation.None;
            if (this.DataStream != null)
            {
                // The local stream is closed only when IsBusy is false; the reference is dropped
                // either way.
                if (!this.IsBusy)
                {
                    this.DataStream.Close();
                }
                this.DataStream = null;
            }
            if (immediate)
            {
                this.SetState(SolvaFen.Client.States.Disconnected);
                this.CloseSocket();
                this.Settings.OnDisconnected();
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
            }
            else
            {
                this.GetAddressFamily("");
            }
            this.ResetSendStream();
        }
    
        /// <summary>
        /// In Ready, sends SSH_MSG_DISCONNECT carrying reason, closes the socket and reports
        /// OnDisconnected. In any other phase it does nothing.
        /// </summary>
        internal new void GetAddressFamily(string reason)
        {
            if (this.phase == ConnectionPhase.Ready)
            {
                if (this.DataStream != null)
                {
                    if (!this.IsBusy)
                    {
                        this.DataStream.Close();
                    }
                    this.DataStream = null;
                }
                this.Transport.SendMessageId(1);
                Debug.Log.WriteEntry("Startpacket SSH_MSG_DISCONNECT\r\n");
                this.Transport.OutboundBuffer.WriteString(reason);
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
                this.CloseSocket();
                this.SetState(SolvaFen.Client.States.Disconnected);
                this.Settings.OnDisconnected();
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
            }
        }
    
        /// <summary>
        /// Sends part of text as raw channel data, and only once the session is Ready. ASCII
        /// encoding turns characters outside ASCII into question marks.
        /// </summary>
        internal void SendSubstring(string text, int start, int length)
        {
            if (this.phase != ConnectionPhase.Ready)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidStateException("Invalid state. Connect first.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            byte[] data = Encoding.ASCII.GetBytes(text.Substring(start, length));
            this.SendBytesRange(ref data, 0, data.Length);
        }
    
        internal void SendString(string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            this.SendBytes(ref data);
        }
    
        internal void SendBytes(ref byte[] data)
        {
            this.SendBytesRange(ref data, 0, data.Length);
        }
    
        /// <summary>
        /// Queues the bytes and tries to send them now. Whatever does not fit the window stays in
        /// outgoingData until a WINDOW_ADJUST arrives.
        /// </summary>
        internal void SendBytesRange(ref byte[] data, int offset, int count)
        {
            this.outgoingData.AppendBytes(ref data, offset, count);
            this.FlushOutgoing();
        }
    
        /// <summary>
        /// Sends queued bytes as CHANNEL_DATA, each packet limited by the remaining window and by
        /// maxRemotePacket. Example: 40000 bytes with window 65535 and maximum 32768 go out as
        /// 32768 and then 7232 bytes, leaving window 25535. A limit of zero returns with the rest
        /// still queued.
        /// </summary>
        internal void FlushOutgoing()
        {
            // Valid only from StartingSubsystem to Ready, once the channel exists.
            if ((this.phase < ConnectionPhase.StartingSubsystem) || (this.phase > ConnectionPhase.Ready))
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidStateException("Invalid state. Connect first.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            while (this.outgoingData.Length() > 0L)
            {
                long count = this.outgoingData.Length();
                if (count > this.remoteWindow)
                {
                    count = this.remoteWindow;
                }
                if (count > this.maxRemotePacket)
                {
                    count = this.maxRemotePacket;
                }
                if (count == 0L)
                {
                    return;
                }
                this.Settings.IdleCounter = 0;
                this.Transport.SendMessageId(0x5e);
                Debug.Log.WriteEntry("Startpacket SSH2_MSG_CHANNEL_DATA\r\n");
                this.Transport.OutboundBuffer.WriteUInt32((long) this.remoteChannel);
                this.Transport.OutboundBuffer.WriteUInt32(count);
                // Copies straight from the queue's backing array at its current offset, then skips
                // those bytes so the next pass continues after them.
                this.Transport.OutboundBuffer.AppendBytes(ref this.outgoingData.Data, this.outgoingData.Offset, (int) count);
                this.outgoingData.Skip((int) count);
                this.remoteWindow -= count;
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
            }
        }
    
        /// <summary>
        /// Takes count bytes of received channel data directly from incomingData.
        /// </summary>
        internal byte[] Throttle(int count)
        {
            return this.incomingData.ReadBytes(count);
        }
    
        internal byte[] ReadAvailableBytes()
        {
            return this.Throttle(this.incomingData.Length());
        }
    
        internal string ReadAvailableString()
        {
            return this.ReadString(this.incomingData.Length());
        }
    
        internal string ReadString(int count)
        {
            byte[] data = this.incomingData.ReadBytes(count);
            char[] chars = Encoding.ASCII.GetChars(data, 0, data.Length);
            return new string(chars);
        }
    
        /// <summary>
        /// Parses the server identification line in receiveBuffer. It returns 0 when more data is
        /// needed and 1 once the line is accepted. By then the line has been consumed,
        /// versionStrings holds both identifications for the exchange hash, Transport has been
        /// replaced and the quirk flags are set. Lines before it without the SSH prefix are
        /// dropped, at most attemptsLeft of them.
        /// </summary>
        private int ExchangeIdentification(int received, int attemptsLeft = 20)
        {
            if (attemptsLeft == 0)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server identification string too long (possibly invalid SSH greeting)");
                throw this.LastError;
            }
            Debug.Log.WriteEntry("ExchangeIdentification:start\r\n");
            string text = new string(Encoding.ASCII.GetChars(this.receiveBuffer.Data, this.receiveBuffer.Offset, this.receiveBuffer.Length()));
            Debug.Log.WriteEntry(string.Format("ExchangeIdentification data: {0}", text) + "\r\n");
            int position = this.receiveBuffer.Length();
            int lineEnd = 0;
            for (int i = 0; (i < this.receiveBuffer.Length()) && (lineEnd == 0); i++)
            {
                if (this.receiveBuffer.Data[i] == 10)
                {
                    lineEnd = i;
                }
            }
            // No line end yet, so wait for more data, unless 1024 bytes have arrived without one.
            if (lineEnd == 0)
            {
                if (this.receiveBuffer.Length() >= 0x400)
                {
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server identification string too long (more than 1024 bytes, possibly invalid)");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
                }
                return 0;
            }
            // The SSH standard lets a server send other text lines before its identification. Such
            // a line is dropped, and the rest is examined again with one attempt fewer.
            if (((this.receiveBuffer.Data[0] != 0x53) || (this.receiveBuffer.Data[1] != 0x53)) || ((this.receiveBuffer.Data[2] != 0x48) || (this.receiveBuffer.Data[3] != 0x2d)))
            {
                this.receiveBuffer.ReadLine();
                if (this.receiveBuffer.Length() > 0)
                {
                    byte[] rest = new byte[this.receiveBuffer.Length()];
                    Array.Copy(this.receiveBuffer.Data, this.receiveBuffer.Offset, rest, 0, this.receiveBuffer.Length());
                    this.receiveBuffer.Clear();
                    this.receiveBuffer.AppendBytes(ref rest);
                    return this.ExchangeIdentification(0, attemptsLeft - 1);
                }
                return 0;
            }
            this.CachedHostKey = null;
            // Digits become values by subtracting ASCII zero. Example: SSH-2.0 gives major 2 and
            // minor 0; SSH-1.99 gives minor 9 from the first digit, then 99 once the second digit
            // is added.
            int majorVersion = this.receiveBuffer.Data[4] - 0x30;
            int minorVersion = this.receiveBuffer.Data[6] - 0x30;
            if (((this.receiveBuffer.Data[7] - 0x30) >= 0) && ((this.receiveBuffer.Data[7] - 0x30) <= 9))
            {
                minorVersion *= 10;
                minorVersion += this.receiveBuffer.Data[7] - 0x30;
            }
            switch (majorVersion)
            {
                // A 1.x server is accepted only as 1.99, the compatibility form of a server that
                // also speaks version 2.
                case 1:
                    if (minorVersion != 0x63)
                    {
                        this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Version mismatch, server version is 1");
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                        throw this.LastError;
                    }
                    break;

                case 2:
                    break;

                default:
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Version mismatch");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
            }
            // Each accepted identification starts a fresh transport, carrying over only the
            // selected encryption and the compression level.
            TransportBase previousTransport = this.Transport;
            this.Transport = new SshClientTransport();
            this.Transport.SelectedEncryption = previousTransport.SelectedEncryption;
            this.Transport.CompressionLevel = this.MaxRetries;
            // Client identification first, then the server's, each as a 32-bit length and the
            // bytes before its first CR or LF. This is the order the exchange hash requires.
            this.versionStrings.Clear();
            byte[] clientVersion = Encoding.UTF8.GetBytes("SSH-2.0-SolvaFen.Net\r\n");
            position = 0;
            while (position < clientVersion.Length)
            {
                if ((clientVersion[position] == 13) || (clientVersion[position] == 10))
                {
                    this.versionStrings.WriteUInt32((long) position);
                    this.versionStrings.AppendBytes(ref clientVersion, 0, position);
                    break;
                }
                position++;
            }
            position = 0;
            // The server line is also kept in ServerIdentification as plain text.
            while (position < this.receiveBuffer.Length())
            {
                if ((this.receiveBuffer.Data[position] == 13) || (this.receiveBuffer.Data[position] == 10))
                {
                    this.versionStrings.WriteUInt32((long) position);
                    this.versionStrings.AppendBytes(ref this.receiveBuffer.Data, 0, position);
                    this.ServerIdentification = new string(Encoding.ASCII.GetChars(this.receiveBuffer.Data, 0, position));
                    break;
                }
                position++;
            }
            try
            {
                // Skips past the second hyphen to the software field. Example: SSH-2.0-abc_1
                // leaves abc_1, followed by whatever else the buffer's array holds.
                position = 0;
                while (this.receiveBuffer.Data[position] != 0x2d)
                {
                    position++;
                }
                if (this.receiveBuffer.Data[position] == 0x2d)
                {
                    position++;
                }
                while (this.receiveBuffer.Data[position] != 0x2d)
                {
                    position++;
                }
                if (this.receiveBuffer.Data[position] == 0x2d)
                {
                    position++;
                }
                // Substring throws when the text is shorter than a checked prefix. The catch then
                // ends the checks, and the flags not yet reached keep their earlier values.
                string software = Encoding.ASCII.GetString(this.receiveBuffer.Data).Substring(position);
                position = 0;
                if (software.Substring(0, 10) == "prontosftp")
                {
                    this.prontoServer = true;
                }
                this.servUServer = false;
                if ((software.Substring(0, 7) == "Serv-U_") || (software.Substring(0, 4) == "SRT_"))
                {
                    this.servUServer = true;
                }
                this.coreFtpServer = false;
                if (software.Substring(0, 8) == "CoreFTP-")
                {
                    this.coreFtpServer = true;
                }
                this.modSftpServer = false;
                if (software.Substring(0, 14) == "mod_sftp/0.9.8")
                {
                    this.modSftpServer = true;
                }
                this.limitedPipelineServer = false;
                if ((software.Substring(0, 0x11) == "SFTP Server ready") || (software.Substring(0, 0x10) == "FTP Server ready"))
                {
                    this.limitedPipelineServer = true;
                }
                this.sshlibServer = false;
                if (software.IndexOf("_sshlib ") > 0)
                {
                    this.sshlibServer = true;
                }
                this.legacyMacServer = false;
                if ((((software.Substring(0, 5) == "2.1.0") || (software.Substring(0, 4) == "2.0.")) || (software.Substring(0, 5) == "2.3.0")) || ((software.Substring(0, 5) == "2.2.0") || (software.Substring(0, 4) == "2.1.")))
                {
                    this.legacyMacServer = true;
                }
            }
            catch
            {
            }
            try
            {
                // Consumes the identification line including its LF. Any following bytes stay in
                // receiveBuffer for packet parsing.
                this.receiveBuffer.Skip(lineEnd + 1);
            }
            catch (Exception)
            {
            }
            return 1;
        }
    
        /// <summary>
        /// Serializes BeginSend calls with the keep-alive timer and SendGreeting, which lock the
        /// same session object.
        /// </summary>
        private void SendRaw(ref byte[] packet)
        {
            lock (this)
            {
                this.WriteToSocket(ref packet);
            }
        }
    
        /// <summary>
        /// Posts an asynchronous send. Exceptions thrown by BeginSend are swallowed here.
        /// </summary>
        private void WriteToSocket(ref byte[] packet)
        {
            if ((this.phase == ConnectionPhase.ExchangingIdentification) || (this.phase == ConnectionPhase.Closing))
            {
                try
                {
                    this.SendResult = this.socket.BeginSend(packet, 0, packet.Length, SocketFlags.None, new AsyncCallback(this.OnSendCompleted), this);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {
                    this.SendResult = this.socket.BeginSend(packet, 0, packet.Length, SocketFlags.None, new AsyncCallback(this.OnSendCompleted), this);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// MD5 over first, second and third joined in that order, whatever the order of the
        /// parameters.
        /// </summary>
        private byte[] ComputeMd5(ref byte[] third, ref byte[] first, ref byte[] second)
        {
            MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
            byte[] combined = new byte[(first.Length + second.Length) + third.Length];
            Array.Copy(first, 0, combined, 0, first.Length);
            Array.Copy(second, 0, combined, first.Length, second.Length);
            Array.Copy(third, 0, combined, first.Length + second.Length, third.Length);
            return md.ComputeHash(combined);
        }
    
        private byte[] ComputeMd5(ref byte[] first, byte[] second)
        {
            MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
            byte[] combined = new byte[first.Length + second.Length];
            Array.Copy(first, 0, combined, 0, first.Length);
            Array.Copy(second, 0, combined, first.Length, second.Length);
            return md.ComputeHash(combined);
        }
    
        /// <summary>
        /// MD5 of the whole array. HandleKexReply uses it for the host key fingerprint it passes to
        /// Settings.VerifyHostKey.
        /// </summary>
        private byte[] ComputeMd5(ref byte[] data)
        {
            MD5CryptoServiceProvider md = new MD5CryptoServiceProvider();
            return md.ComputeHash(data);
        }
    
        /// <summary>
        /// Handles one decoded SSH message whose number is messageType and whose body remains in
        /// Transport.InboundBuffer. Key exchange, authentication and channel messages each move the
        /// handshake one step. Any number without a case ends the session with a ProtocolException.
        /// </summary>
        private void ProcessSshPacket(int messageType)
        {
            // Any message other than KEXINIT (and number 0) marks that non-key-exchange traffic
            // has been seen.
            if ((messageType != 0) && (messageType != 20))
            {
                this.nonKexPacketSeen = true;
            }
            // Under strict key exchange, such traffic while no KEXINIT has been received ends the
            // session.
            if ((this.strictKex && this.nonKexPacketSeen) && !this.kexInitReceived)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Invalid data received from remote server.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            Debug.Log.WriteEntry("DoSSH2Packet:start type=" + messageType.ToString() + "\r\n");
            switch (messageType)
            {
                case 20:
                    this.kexInitReceived = true;
                    this.HandleKexInit();
                    return;
    
                case 0x21:
                    this.HandleKexReply();
                    return;
    
                // Number 31 is the DH reply for fixed groups and the GROUP message for group
                // exchange, so the chosen algorithm decides which handler runs.
                case 0x1f:
                    if ((this.Transport.KeyExchangeAlgorithm != null) && (this.Transport.KeyExchangeAlgorithm.IsGroupExchange))
                    {
                        this.HandleGexGroup();
                    }
                    else
                    {
                        this.HandleKexReply();
                    }
                    return;
    
                // Strict key exchange restarts the inbound sequence number at NEWKEYS;
                // HandleKexReply does the same for the outbound one.
                case 0x15:
                    if (this.strictKex)
                    {
                        this.Transport.InboundSequence = 0;
                    }
                    this.HandleNewKeys();
                    return;
    
                // SERVICE_ACCEPT for ssh-userauth starts authentication, except for a
                // coreFtpServer after a publickey attempt.
                case 6:
                    if (this.publicKeyTried && this.coreFtpServer)
                    {
                        return;
                    }
                    this.SendAuthRequest();
                    return;
    
                // Message 60 means PK_OK after a publickey query; otherwise it is a
                // keyboard-interactive INFO_REQUEST.
                case 0x3c:
                    if (this.publicKeyQueryPending)
                    {
                        this.SendPublicKeySignature();
                        return;
                    }
                    this.HandleInfoRequest();
                    return;
    
                case 0x35:
                case 0x34:
                case 0x33:
                    this.HandleAuthReply(messageType);
                    return;
    
                case 0x5c:
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Invalid data received from remote server. Could not open channel.");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
    
                // Records the server's channel data, then AdvanceSession requests the sftp
                // subsystem.
                case 0x5b:
                    this.HandleChannelOpenConfirmation();
                    this.AdvanceSession();
                    return;
    
                // The first refusal is answered with an exec request that starts an sftp-server
                // binary from a few common install paths. If that is refused too, the session
                // fails.
                case 100:
                    if (!this.SubsystemRequested)
                    {
                        this.SubsystemRequested = true;
                        this.Transport.SendMessageId(0x62);
                        this.Transport.OutboundBuffer.WriteUInt32((long) this.remoteChannel);
                        this.Transport.OutboundBuffer.WriteString("exec");
                        this.Transport.OutboundBuffer.WriteByte(1);
                        this.Transport.OutboundBuffer.WriteString("test -x /usr/lib/sftp-server && exec /usr/lib/sftp-server\ntest -x /usr/local/lib/sftp-server && exec /usr/local/lib/sftp-server\nexec sftp-server");
                        byte[] execPacket = this.Transport.BuildPacket();
                        this.SendRaw(ref execPacket);
                        return;
                    }
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not start sftp subsystem on the server.");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
    
                // CHANNEL_SUCCESS confirms the subsystem or exec request, and AdvanceSession then
                // sends FXP_INIT.
                case 0x63:
                    this.AdvanceSession();
                    return;
    
                case 0x5d:
                    this.HandleWindowAdjust();
                    return;
    
                case 0x5e:
                    this.HandleChannelData();
                    return;
    
                case 0x62:
                    this.HandleChannelRequest();
                    return;
    
                // On channel EOF the client answers with a DISCONNECT giving reason 11, by
                // application.
                case 0x60:
                    this.Transport.SendMessageId(1);
                    Debug.Log.WriteEntry("Startpacket SSH_MSG_DISCONNECT\r\n");
                    this.Transport.OutboundBuffer.WriteUInt32(11L);
                    this.Transport.OutboundBuffer.WriteString("Session closed ok");
                    this.Transport.OutboundBuffer.WriteString("en");
                    byte[] disconnectPacket = this.Transport.BuildPacket();
                    this.SendRaw(ref disconnectPacket);
                    return;
    
                case 0x61:
                    this.SetState(SolvaFen.Client.States.Disconnected);
                    this.CloseSocket();
                    this.Settings.OnDisconnected();
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;
    
                // Before the subsystem starts, a DISCONNECT is a handshake failure: reasons 4, 13,
                // 14 and 15 raise AuthorizationException, and all others raise ProtocolException.
                // Later, it is an orderly remote disconnect.
                case 1:
                    if (this.phase < ConnectionPhase.StartingSubsystem)
                    {
                        long reasonCode = this.Transport.InboundBuffer.ReadUInt32();
                        string description = this.Transport.InboundBuffer.ReadString();
                        if ((((reasonCode == 4L) || (reasonCode == 13L)) || (reasonCode == 14L)) || (reasonCode == 15L))
                        {
                            this.LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException(description);
                        }
                        else
                        {
                            this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(description);
                        }
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                        throw this.LastError;
                    }
                    this.SetState(SolvaFen.Client.States.Disconnected);
                    this.CloseSocket();
                    this.Settings.OnDisconnected();
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;

                // Extended channel data is discarded.
                case 0x5f:
                    return;

                // EXT_INFO: when server-sig-algs lists an RSA SHA-2 algorithm, an ssh-rsa client
                // key is copied into the matching SHA-2 key type. The SHA-512 check runs first,
                // and the SHA-256 copy applies only if the key's Name is still ssh-rsa afterwards.
                // prontoServer skips the whole message.
                case 7:
                {
                    if (!this.prontoServer)
                    {
                        long extensionCount = this.Transport.InboundBuffer.ReadUInt32();
                        long index = 0L;
                        while (index < extensionCount)
                        {
                            string extensionName = this.Transport.InboundBuffer.ReadString();
                            string extensionValue = this.Transport.InboundBuffer.ReadString();
                            if (extensionName == "server-sig-algs")
                            {
                                extensionValue = "," + extensionValue + ",";
                                if (extensionValue.Contains(",rsa-sha2-512,"))
                                {
                                    if ((this.KeyManager != null) && (this.KeyManager.currentKey != null))
                                    {
                                        if (this.KeyManager.currentKey.Name == "ssh-rsa")
                                        {
                                            RsaSha512Key rsa512 = new RsaSha512Key();
                                            LineReader parameters = this.KeyManager.currentKey.ExportPublicParameters();
                                            rsa512.ImportPublicParameters(ref parameters);
                                            parameters = this.KeyManager.currentKey.ExportPrivateParameters();
                                            rsa512.ImportPrivateParameters(ref parameters);
                                            this.KeyManager.currentKey = rsa512;
                                        }
                                    }
                                    this.Transport.IsKeyExchangeComplete = true;
                                }
                                if (extensionValue.Contains(",rsa-sha2-256,"))
                                {
                                    if ((this.KeyManager != null) && (this.KeyManager.currentKey != null))
                                    {
                                        if (this.KeyManager.currentKey.Name == "ssh-rsa")
                                        {
                                            RsaSha256Key rsa256 = new RsaSha256Key();
                                            LineReader parameters2 = this.KeyManager.currentKey.ExportPublicParameters();
                                            rsa256.ImportPublicParameters(ref parameters2);
                                            parameters2 = this.KeyManager.currentKey.ExportPrivateParameters();
                                            rsa256.ImportPrivateParameters(ref parameters2);
                                            this.KeyManager.currentKey = rsa256;
                                        }
                                    }
                                    this.Transport.IsDelayedCompressionPending = true;
                                }
                            }
                            index += 1L;
                        }
                    }
                    return;
                }

                // IGNORE, UNIMPLEMENTED and DEBUG need no action.
                case 2:
                case 3:
                case 4:
                    return;
                // A global request that wants a reply is refused with REQUEST_FAILURE; its name is
                // read and discarded.
                case 80:
                {
                    this.Transport.InboundBuffer.ReadString();
                    if (this.Transport.InboundBuffer.ReadByte() != 0)
                    {
                        this.Transport.SendMessageId(0x52);
                        byte[] failurePacket = this.Transport.BuildPacket();
                        this.SendRaw(ref failurePacket);
                    }
                    return;
                }
            }
            string message = "Invalid packet type (";
            message += messageType.ToString();
            message += ") received.";
            this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(message);
            if (this.ReceiveSignal != null)
            {
                this.ReceiveSignal.Set();
            }
            throw this.LastError;
        }
    
        /// <summary>
        /// Sends the identification line at most once per connection, posted directly on the socket
        /// under the session lock.
        /// </summary>
        private void SendGreeting()
        {
            lock (this)
            {
                if (!this.greetingSent)
                {
                    this.greetingSent = true;
                    byte[] greeting = Encoding.ASCII.GetBytes("SSH-2.0-SolvaFen.Net\r\n");
                    this.socket.BeginSend(greeting, 0, greeting.Length, SocketFlags.None, new AsyncCallback(this.OnSendCompleted), this);
                }
            }
        }
    
        /// <summary>
        /// Answers the server's KEXINIT. NegotiateAlgorithms picks algorithms from the server
        /// lists; the client KEXINIT is then built and sent, both payloads are stored for the
        /// exchange hash, and the first key-exchange message follows at once. Group exchange sends
        /// GEX_REQUEST; fixed groups generate the key pair and send KEXDH_INIT.
        /// </summary>
        private void HandleKexInit()
        {
            this.SendGreeting();
            Debug.Log.WriteEntry("KexInit:start\r\n");
            // Everything after the message number is kept, because the exchange hash needs the
            // server payload byte for byte.
            byte[] serverKexInit = this.Transport.InboundBuffer.ReadBytes(this.Transport.InboundBuffer.Length());
            this.Transport.SendMessageId(20);
            Debug.Log.WriteEntry("Startpacket SSH2_MSG_KEXINIT\r\n");
            // The quirk flags tune the transport before negotiation.
            this.Transport.UseFullLengthMacKey = this.legacyMacServer;
            this.Transport.DisableRsaSha2Signatures = this.prontoServer;
            SshClientTransport transport = (SshClientTransport) this.Transport;
            transport.SelectedEncryption = this.Settings.Encryption;
            // strictKex is set by reference during negotiation, and Settings.Encryption is updated
            // with the chosen cipher afterwards.
            this.keyLength = transport.NegotiateAlgorithms(serverKexInit, ref this.strictKex);
            this.Settings.Encryption = transport.SelectedEncryption;
            LineReader kexInit = new LineReader();
            // Sixteen random cookie bytes open every KEXINIT.
            byte[] cookie = new byte[0x10];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            {
                generator.GetBytes(cookie);
            }
            kexInit.AppendBytes(ref cookie);
            // Key exchange list; its last entry is the strict key exchange marker.
            kexInit.WriteString("diffie-hellman-group14-sha256,diffie-hellman-group18-sha512,diffie-hellman-group-exchange-sha256,diffie-hellman-group-exchange-sha1,diffie-hellman-group1-sha1,diffie-hellman-group14-sha1,kex-strict-c-v00@openssh.com");
            // With no host key algorithm chosen yet, the full list is offered; otherwise only the
            // chosen name.
            if ((!this.prontoServer) && (transport.HostKeyAlgorithm == null))
            {
                kexInit.WriteString("rsa-sha2-256,rsa-sha2-512,ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,ssh-rsa,ssh-dss");
            }
            else if ((!this.prontoServer) && (transport.HostKeyAlgorithm.Name == "rsa-sha2-256"))
            {
                kexInit.WriteString("rsa-sha2-256");
            }
            else if ((!this.prontoServer) && (transport.HostKeyAlgorithm.Name == "rsa-sha2-512"))
            {
                kexInit.WriteString("rsa-sha2-512");
            }
            else if (transport.HostKeyAlgorithm.Name == "ssh-ed25519")
            {
                kexInit.WriteString("ssh-ed25519");
            }
            else if (transport.HostKeyAlgorithm.Name == "ecdsa-sha2-nistp256")
            {
                kexInit.WriteString("ecdsa-sha2-nistp256");
            }
            else if (transport.HostKeyAlgorithm.Name == "ecdsa-sha2-nistp384")
            {
                kexInit.WriteString("ecdsa-sha2-nistp384");
            }
            else if (transport.HostKeyAlgorithm.Name == "ecdsa-sha2-nistp521")
            {
                kexInit.WriteString("ecdsa-sha2-nistp521");
            }
            else if (transport.HostKeyAlgorithm.Name == "ssh-dss")
            {
                kexInit.WriteString("");
            }
            else if (transport.HostKeyAlgorithm.Name == "ssh-dss")
            {
                kexInit.WriteString("");
            }
            else
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Could not negotiate encryption algorithms");
                throw this.LastError;
            }
            // Settings.Encryption narrows the cipher list, and the same list is offered for both
            // directions.
            LineReader ciphers = new LineReader();
            switch (this.Settings.Encryption)
            {
                case SolvaFen.Client.EncryptionMethods.Blowfish:
                    ciphers.WriteString("blowfish-cbc");
                    break;

                case SolvaFen.Client.EncryptionMethods.Des:
                case SolvaFen.Client.EncryptionMethods.TripleDes:
                    ciphers.WriteString("3des-cbc");
                    break;

                case SolvaFen.Client.EncryptionMethods.Aes128:
                    ciphers.WriteString("aes128-ctr,aes128-cbc,aes128-gcm@openssh.com");
                    break;

                case SolvaFen.Client.EncryptionMethods.Aes192:
                    ciphers.WriteString("aes192-ctr,aes192-cbc,aes192-gcm@openssh.com");
                    break;

                case SolvaFen.Client.EncryptionMethods.Aes256:
                    ciphers.WriteString("aes256-ctr,aes256-cbc,aes256-gcm@openssh.com,rijndael-cbc@lysator.liu.se");
                    break;

                case SolvaFen.Client.EncryptionMethods.Aes:
                    ciphers.WriteString("aes128-ctr,aes128-cbc,aes128-gcm@openssh.com,aes192-ctr,aes192-cbc,aes192-gcm@openssh.com,aes256-ctr,aes256-cbc,aes256-gcm@openssh.com,rijndael-cbc@lysator.liu.se");
                    break;

                default:
                    ciphers.WriteString("aes128-ctr,aes128-cbc,aes128-gcm@openssh.com,3des-cbc,blowfish-cbc,aes192-ctr,aes192-cbc,aes192-gcm@openssh.com,aes256-ctr,aes256-cbc,aes256-gcm@openssh.com,rijndael-cbc@lysator.liu.se");
                    break;
            }
            byte[] cipherList = ciphers.ToNameList();
            kexInit.AppendBytes(ref cipherList);
            kexInit.AppendBytes(ref cipherList);
            // MAC lists for both directions, then compression lists: the zlib variants when a
            // compression level is set, otherwise none only.
            kexInit.WriteString("hmac-sha2-256-etm@openssh.com,hmac-sha2-256,hmac-sha2-512-etm@openssh.com,hmac-sha1-etm@openssh.com,hmac-sha2-512,hmac-sha1,hmac-sha1-96,hmac-md5");
            kexInit.WriteString("hmac-sha2-256-etm@openssh.com,hmac-sha2-256,hmac-sha2-512-etm@openssh.com,hmac-sha1-etm@openssh.com,hmac-sha2-512,hmac-sha1,hmac-sha1-96,hmac-md5");
            if (this.Transport.CompressionLevel != 0)
            {
                kexInit.WriteString("zlib,zlib@openssh.com,none");
                kexInit.WriteString("zlib,zlib@openssh.com,none");
            }
            else
            {
                kexInit.WriteString("none,none");
                kexInit.WriteString("none,none");
            }
            // Two empty language lists, then five zero bytes for the first_kex_packet_follows flag
            // and the reserved word.
            kexInit.WriteUInt32(0L);
            kexInit.WriteUInt32(0L);
            kexInit.WriteUInt32(0L);
            kexInit.WriteByte(0);
            byte[] clientKexInit = kexInit.ToArray();
            this.Transport.OutboundBuffer.AppendBytes(ref clientKexInit);

            // The exchange hash input so far: both identifications, then each KEXINIT as a length,
            // message number 20 and its payload, client first.
            this.exchangeHashData.Clear();
            byte[] versions = this.versionStrings.GetRange(0, this.versionStrings.Length());
            this.exchangeHashData.AppendBytes(ref versions);
            versions = null;
            this.exchangeHashData.WriteUInt32((long) (kexInit.Length() + 1));
            this.exchangeHashData.WriteByte(20);
            this.exchangeHashData.AppendBytes(ref clientKexInit);
            clientKexInit = null;
            this.exchangeHashData.WriteUInt32((long) (serverKexInit.Length + 1));
            this.exchangeHashData.WriteByte(20);
            this.exchangeHashData.AppendBytes(ref serverKexInit);
            byte[] kexInitPacket = this.Transport.BuildPacket();
            this.SendRaw(ref kexInitPacket);
            Debug.Log.WriteEntry("Startpacket SSH2_MSG_KEXDH_INIT\r\n");
            // Group exchange asks for a group between 1024 and 8192 bits, preferring one sized
            // from the key length.
            if ((this.Transport.KeyExchangeAlgorithm != null) && (this.Transport.KeyExchangeAlgorithm.IsGroupExchange))
            {
                this.Transport.SendMessageId(0x22);
                this.Transport.OutboundBuffer.WriteUInt32(0x400L);
                this.Transport.OutboundBuffer.WriteUInt32((long) this.Transport.KeyExchangeAlgorithm.GetGroupSize(this.keyLength * 8));
                this.Transport.OutboundBuffer.WriteUInt32(0x2000L);
            }
            else
            {
                this.Transport.KeyExchangeAlgorithm.GenerateKey(this.keyLength * 8);
                this.Transport.SendMessageId(0x1e);
                this.Transport.OutboundBuffer.WriteMpint(this.Transport.KeyExchangeAlgorithm.PublicValue);
            }
            byte[] kexPacket = this.Transport.BuildPacket();
            this.SendRaw(ref kexPacket);
        }
    
        /// <summary>
        /// Takes the server's prime and generator for group exchange. A prime from 1024 to 8192
        /// bits is stored and the client key pair is generated for it, then GEX_INIT carries the
        /// public value. A prime of any other size ends the session.
        /// </summary>
        private void HandleGexGroup()
        {
            CryptoHelper prime = this.Transport.InboundBuffer.ReadMpint();
            CryptoHelper generator = this.Transport.InboundBuffer.ReadMpint();
            if ((prime.BitLength() >= 0x400) && (prime.BitLength() <= 0x2000))
            {
                this.Transport.KeyExchangeAlgorithm.Prime = prime;
                this.Transport.KeyExchangeAlgorithm.Generator = generator;
                this.Transport.KeyExchangeAlgorithm.PrimeBytes = prime.ToByteArray();
                this.Transport.KeyExchangeAlgorithm.GeneratorBytes = generator.ToByteArray();
                this.Transport.KeyExchangeAlgorithm.Initialize();
                this.Transport.SendMessageId(0x20);
                this.Transport.KeyExchangeAlgorithm.GenerateKey(this.keyLength * 8);
                this.Transport.OutboundBuffer.WriteMpint(this.Transport.KeyExchangeAlgorithm.PublicValue);
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
            }
            else
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server DH value invalid");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
        }

        /// <summary>
        /// Finishes a key exchange from the server reply. It checks the host key fingerprint with
        /// Settings.VerifyHostKey, computes the shared secret, completes the exchange hash, derives
        /// the keys, IVs and MAC keys, verifies the server signature over the hash and sends
        /// NEWKEYS. The new keys wait in the negotiated slots until HandleNewKeys activates them.
        /// </summary>
        private void HandleKexReply()
        {
            Debug.Log.WriteEntry("KexReply:start\r\n");
            byte[] exchangeHash = null;
            byte[] signature = null;
            byte[] derived;
            byte[] keyMaterial;
            SshClientTransport transport = (SshClientTransport) this.Transport;
            int length = (int) this.Transport.InboundBuffer.ReadUInt32();
            // The host key blob enters the exchange hash as a length-prefixed string.
            byte[] hostKey = this.Transport.InboundBuffer.ReadBytes(length);
            this.exchangeHashData.WriteUInt32((long) hostKey.Length);
            this.exchangeHashData.AppendBytes(ref hostKey);
            // The MD5 of the blob is the fingerprint that the settings object accepts or rejects.
            byte[] fingerprint = this.ComputeMd5(ref hostKey);
            if (!this.Settings.VerifyHostKey(ref fingerprint))
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server key fingerprint mismatch!");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            if (transport.HostKeyAlgorithm == null)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Key exchange algorithm not selected.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            HostKeyAlgorithm hostKeyAlgorithm = transport.HostKeyAlgorithm;
            try
            {
                LineReader hostKeyData = new LineReader();
                hostKeyData.AppendBytes(ref hostKey);
                if (!hostKeyAlgorithm.LoadPublicKey(ref hostKeyData))
                {
                    throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server signature invalid");
                }
            }
            catch (Exception)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server signature does not match.");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            // Server public value f, then the signature over the exchange hash.
            CryptoHelper serverValue = this.Transport.InboundBuffer.ReadMpint();
            length = (int) this.Transport.InboundBuffer.ReadUInt32();
            signature = this.Transport.InboundBuffer.ReadBytes(length);
            // The shared secret is computed in place from the server value.
            this.Transport.KeyExchangeAlgorithm.SharedSecret = serverValue.ToByteArray();
            this.Transport.KeyExchangeAlgorithm.ComputeSharedSecret(ref this.Transport.KeyExchangeAlgorithm.SharedSecret);
            // For group exchange, the request sizes, prime and generator sit between the host key
            // and the public values, matching what HandleKexInit sent.
            if (this.Transport.KeyExchangeAlgorithm.IsGroupExchange)
            {
                this.exchangeHashData.WriteUInt32(0x400L);
                this.exchangeHashData.WriteUInt32((long) this.Transport.KeyExchangeAlgorithm.GetGroupSize(this.keyLength * 8));
                this.exchangeHashData.WriteUInt32(0x2000L);
                this.exchangeHashData.WriteMpint(this.Transport.KeyExchangeAlgorithm.PrimeBytes);
                this.exchangeHashData.WriteMpint(this.Transport.KeyExchangeAlgorithm.GeneratorBytes);
            }
            this.exchangeHashData.WriteMpint(this.Transport.KeyExchangeAlgorithm.PublicValue);
            this.exchangeHashData.WriteMpint(serverValue);
            this.exchangeHashData.WriteMpint(this.Transport.KeyExchangeAlgorithm.SharedSecret);
            exchangeHash = this.Transport.KeyExchangeAlgorithm.Hash.ComputeHash(this.exchangeHashData.Data, 0, this.exchangeHashData.Length());
            // Only the first exchange sets the session id; later exchanges keep it.
            if (this.sessionId == null)
            {
                this.sessionId = exchangeHash;
            }
            // Six derivations use the standard letters: A and B for IVs, C and D for encryption
            // keys, E and F for MAC keys. C, A and E fill the Inbound negotiated slots, and D, B
            // and F the Outbound ones; HandleNewKeys swaps them when activating. Each result is
            // cut to the size the algorithm needs, and a shorter result ends the session.
            derived = this.DeriveKey(this.Transport.KeyExchangeAlgorithm.CreateHash(), ref exchangeHash, ref this.sessionId, 0x43);
            if (transport.InboundCipherNegotiated.KeySize > derived.Length)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("CScipher derived key too short");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            keyMaterial = new byte[transport.InboundCipherNegotiated.KeySize];
            Array.Copy(derived, 0, keyMaterial, 0, keyMaterial.Length);
            transport.InboundCipherNegotiated.SetKey(ref keyMaterial);
            derived = this.DeriveKey(this.Transport.KeyExchangeAlgorithm.CreateHash(), ref exchangeHash, ref this.sessionId, 0x44);
            if (transport.OutboundCipherNegotiated.KeySize > derived.Length)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("SCcipher derived key too short");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            keyMaterial = new byte[transport.OutboundCipherNegotiated.KeySize];
            Array.Copy(derived, 0, keyMaterial, 0, keyMaterial.Length);
            transport.OutboundCipherNegotiated.SetKey(ref keyMaterial);
            derived = this.DeriveKey(this.Transport.KeyExchangeAlgorithm.CreateHash(), ref exchangeHash, ref this.sessionId, 0x41);
            if (transport.InboundCipherNegotiated.IvSize > derived.Length)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("CScipher derived iv too short");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            keyMaterial = new byte[transport.InboundCipherNegotiated.IvSize];
            Array.Copy(derived, 0, keyMaterial, 0, keyMaterial.Length);
            transport.InboundCipherNegotiated.SetIv(ref keyMaterial);
            derived = this.DeriveKey(this.Transport.KeyExchangeAlgorithm.CreateHash(), ref exchangeHash, ref this.sessionId, 0x42);
            if (transport.OutboundCipherNegotiated.IvSize > derived.Length)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("SCcipher derived iv too short");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            keyMaterial = new byte[transport.OutboundCipherNegotiated.IvSize];
            Array.Copy(derived, 0, keyMaterial, 0, keyMaterial.Length);
            transport.OutboundCipherNegotiated.SetIv(ref keyMaterial);
            derived = this.DeriveKey(this.Transport.KeyExchangeAlgorithm.CreateHash(), ref exchangeHash, ref this.sessionId, 0x45);
            if (transport.InboundMacNegotiated.KeySize > derived.Length)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("CScipher derived mac too short");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            keyMaterial = new byte[transport.InboundMacNegotiated.KeySize];
            Array.Copy(derived, 0, keyMaterial, 0, keyMaterial.Length);
            transport.InboundMacNegotiated.SetKey(ref keyMaterial);
            derived = this.DeriveKey(this.Transport.KeyExchangeAlgorithm.CreateHash(), ref exchangeHash, ref this.sessionId, 70);
            if (transport.OutboundMacNegotiated.KeySize > derived.Length)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("SCcipher derived mac too short");
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
            keyMaterial = new byte[transport.OutboundMacNegotiated.KeySize];
            Array.Copy(derived, 0, keyMaterial, 0, keyMaterial.Length);
            transport.OutboundMacNegotiated.SetKey(ref keyMaterial);
            // Any failure during verification, including an exception from the algorithm, is
            // reported as a signature mismatch.
            try
            {
                if (!hostKeyAlgorithm.VerifySignature(ref exchangeHash, ref signature))
                {
                    this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server signature does not match.");
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    throw this.LastError;
                }
            }
            catch (Exception)
            {
                throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server signature does not match.");
            }
            this.Transport.SendMessageId(0x15);
            Debug.Log.WriteEntry("Startpacket SSH2_MSG_NEWKEYS\r\n");
            byte[] newKeysPacket = this.Transport.BuildPacket();
            this.SendRaw(ref newKeysPacket);
            // Strict key exchange restarts the outbound sequence number after NEWKEYS is sent.
            if (this.strictKex)
            {
                this.Transport.OutboundSequence = 0;
            }
        }
    
        /// <summary>
        /// SHA-1 helpers. Sha1HashBuffer consumes the buffer it hashes.
        /// </summary>
        internal static byte[] Sha1HashRange(ref byte[] data, int offset, int count)
        {
            SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
            return sha.ComputeHash(data, offset, count);
        }

        internal static byte[] Sha1Hash(ref byte[] data)
        {
            SHA1CryptoServiceProvider sha = new SHA1CryptoServiceProvider();
            return sha.ComputeHash(data);
        }
    
        internal static byte[] Sha1HashBuffer(LineReader buffer)
        {
            byte[] data = buffer.ReadBytes(buffer.Length());
            return SftpSession.Sha1Hash(ref data);
        }
    
        /// <summary>
        /// Derives key material as the SSH transport standard describes. K1 hashes the shared
        /// secret as an mpint, the exchange hash, the letter and the session id; K2 hashes the
        /// secret, the exchange hash and K1. The result is K1 followed by K2, so SHA-256 gives 64
        /// bytes and SHA-1 gives 40; larger needs fail the size checks in HandleKexReply.
        /// </summary>
        private byte[] DeriveKey(HashAlgorithm hash, ref byte[] exchangeHash, ref byte[] session, int letter)
        {
            LineReader input = new LineReader();
            input.WriteMpint(this.Transport.KeyExchangeAlgorithm.SharedSecret);
            input.AppendBytes(ref exchangeHash);
            input.AppendByte((byte) letter);
            input.AppendBytes(ref session);
            byte[] first = hash.ComputeHash(input.Data, 0, input.Length());
            input.Clear();
            input.WriteMpint(this.Transport.KeyExchangeAlgorithm.SharedSecret);
            input.AppendBytes(ref exchangeHash);
            input.AppendBytes(ref first, 0, first.Length);
            byte[] second = hash.ComputeHash(input.Data, 0, input.Length());
            byte[] result = new byte[first.Length + second.Length];
            Array.Copy(first, 0, result, 0, first.Length);
            Array.Copy(second, 0, result, first.Length, second.Length);
            return result;
        }
    
        /// <summary>
        /// Activates the keys from the last exchange. The Inbound negotiated slots become the
        /// outbound cipher and MAC, the Outbound slots become the inbound ones, and the slots are
        /// cleared. Compression switches to the negotiated state and the streams are reset. After
        /// the first exchange only, the ssh-userauth service request is sent.
        /// </summary>
        private void HandleNewKeys()
        {
            Debug.Log.WriteEntry("NewKeys:start\r\n");
            SshClientTransport transport = (SshClientTransport) this.Transport;
            transport.OutboundCipher = transport.InboundCipherNegotiated;
            transport.InboundCipherNegotiated = null;
            transport.InboundCipher = transport.OutboundCipherNegotiated;
            transport.OutboundCipherNegotiated = null;
            transport.OutboundMac = transport.InboundMacNegotiated;
            transport.InboundMacNegotiated = null;
            transport.InboundMac = transport.OutboundMacNegotiated;
            transport.OutboundMacNegotiated = null;
            transport.EncryptionActive = true;
            this.Transport.OutboundCompressionActive = this.Transport.OutboundCompressionNegotiated;
            this.Transport.InboundCompressionActive = this.Transport.InboundCompressionNegotiated;
            this.Transport.OutboundCompressionNegotiated = false;
            this.Transport.InboundCompressionNegotiated = false;
            // CompressImmediately decides whether compression starts now or waits for
            // CompressionAllowed, which HandleAuthReply sets on success.
            if (this.ServiceRequestPending)
            {
                this.Transport.CompressionAllowed = this.Transport.CompressImmediately;
            }
            if (this.Transport.CompressionInitialized)
            {
                this.Transport.Deflater.Reset();
                this.Transport.Inflater.Reset();
            }
            this.Transport.SetCompressionLevel(this.MaxRetries);
            if (this.ServiceRequestPending)
            {
                this.Transport.SendMessageId(5);
                Debug.Log.WriteEntry("Startpacket SSH2_MSG_SERVICE_REQUEST\r\n");
                this.Transport.OutboundBuffer.WriteString("ssh-userauth");
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
            }
            this.ServiceRequestPending = false;
        }
    
        /// <summary>
        /// Answers PK_OK with the signed publickey request. The signed data is the session id as a
        /// string followed by the request fields exactly as sent, with has-signature true, and
        /// currentKey signs it. A different algorithm name or any error is handled as an
        /// authentication failure.
        /// </summary>
        private void SendPublicKeySignature()
        {
            try
            {
                string algorithmName = Transport.InboundBuffer.ReadString();
                if (algorithmName != KeyManager.currentKey.Name)
                    throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("Unable to send private signature.");

                int keyBlobLength = (int)Transport.InboundBuffer.ReadUInt32();
                byte[] keyBlob = Transport.InboundBuffer.ReadBytes(keyBlobLength);
                LineReader offeredKey = new LineReader();
                offeredKey.AppendBytes(ref keyBlob, 0, keyBlobLength);
                LineReader signedData = new LineReader();
                Transport.SendMessageId(50);
                Transport.OutboundBuffer.WriteString(Settings.Login);
                Transport.OutboundBuffer.WriteString("ssh-connection");
                Transport.OutboundBuffer.WriteString("publickey");
                Transport.OutboundBuffer.WriteByte(0x01);
                Transport.OutboundBuffer.WriteString(KeyManager.currentKey.Name);
                // The session id leads the signed data but is not part of the packet itself.
                signedData.WriteUInt32((long)sessionId.Length);
                signedData.AppendBytes(ref sessionId, 0, sessionId.Length);
                signedData.WriteByte(50);
                signedData.WriteString(Settings.Login);
                signedData.WriteString("ssh-connection");
                signedData.WriteString("publickey");
                signedData.WriteByte(0x01);
                signedData.WriteString(KeyManager.currentKey.Name);
                LineReader publicKey = KeyManager.currentKey.GetPublicKeyBlob();
                Transport.OutboundBuffer.WriteUInt32((long)publicKey.Length());
                Transport.OutboundBuffer.AppendBytes(ref publicKey.Data, publicKey.Offset, publicKey.Count);
                signedData.WriteUInt32((long)publicKey.Length());
                signedData.AppendBytes(ref publicKey.Data, publicKey.Offset, publicKey.Count);

                byte[] signature = KeyManager.currentKey.Sign(ref signedData.Data, 0, signedData.Length(), 0);
                Transport.OutboundBuffer.WriteUInt32((long)signature.Length);
                Transport.OutboundBuffer.AppendBytes(ref signature, 0, signature.Length);

                byte[] packet = Transport.BuildPacket();
                SendRaw(ref packet);
                packet = null;
            }
            catch
            {
                HandleAuthReply(0x33);
            }
        }
    
        /// <summary>
        /// Answers a keyboard-interactive INFO_REQUEST. Name, instruction and language are skipped.
        /// Each prompt gets the next line from PasswordBuffer, or its remaining text when ReadLine
        /// gives null, and Settings.OnPrompt may replace the answer before it is written.
        /// </summary>
        private void HandleInfoRequest()
        {
            string text = this.Transport.InboundBuffer.ReadString();
            text = this.Transport.InboundBuffer.ReadString();
            text = this.Transport.InboundBuffer.ReadString();
            // The reply carries as many answers as there were prompts, in the same order.
            long promptCount = this.Transport.InboundBuffer.ReadUInt32();
            this.Transport.SendMessageId(0x3d);
            this.Transport.OutboundBuffer.WriteUInt32(promptCount);
            for (int i = 0; i < promptCount; i++)
            {
                string response;
                string prompt = null;
                prompt = this.Transport.InboundBuffer.ReadString();
                this.Transport.InboundBuffer.ReadByte();
                text = this.PasswordBuffer.ReadLine();
                if (text != null)
                {
                    response = text;
                }
                else
                {
                    response = Encoding.ASCII.GetString(this.PasswordBuffer.Data, this.PasswordBuffer.Offset, this.PasswordBuffer.Length());
                }
                this.Settings.OnPrompt(prompt, ref response);
                this.Transport.OutboundBuffer.WriteString(response);
            }
            byte[] packet = this.Transport.BuildPacket();
            this.SendRaw(ref packet);
        }
    
        /// <summary>
        /// Sends the next USERAUTH_REQUEST, trying none first, then a publickey query without a
        /// signature, then password, then keyboard-interactive; a method is used only when it is
        /// queued and not yet tried. When nothing is left, it goes to HandleAuthReply as a failure.
        /// </summary>
        private void SendAuthRequest()
        {
            this.SetState(SolvaFen.Client.States.LogonInProgress);
            Debug.Log.WriteEntry("SendAuth:start\r\n");
            this.Transport.SendMessageId(50);
            this.Transport.OutboundBuffer.WriteString(Settings.Login);
            this.Transport.OutboundBuffer.WriteString("ssh-connection");
            if (this.TryNoneAuth)
            {
                this.TryNoneAuth = false;
                Debug.Log.WriteEntry("SendAuth:trying 'none'\r\n");
                this.Transport.OutboundBuffer.WriteString("none");
            }
            else if ((this.TryPublicKey && !this.publicKeyTried))
            {
                // A positive answer comes as PK_OK, which SendPublicKeySignature answers with the
                // signed request.
                this.publicKeyQueryPending = true;
                this.TryPublicKey = false;
                this.publicKeyTried = true;
                Debug.Log.WriteEntry("SendAuth:trying pubkey\r\n");
                this.Transport.OutboundBuffer.WriteString("publickey");
                this.Transport.OutboundBuffer.WriteByte(0);
                this.Transport.OutboundBuffer.WriteString(this.KeyManager.currentKey.Name);
                LineReader publicKey = this.KeyManager.currentKey.GetPublicKeyBlob();
                this.Transport.OutboundBuffer.WriteUInt32((long)publicKey.Length());
                this.Transport.OutboundBuffer.AppendBytes(ref publicKey.Data, publicKey.Offset, publicKey.Count);
                publicKey = null;
            }
            else if ((this.TryPassword && !this.passwordTried))
            {
                this.TryPassword = false;
                this.passwordTried = true;
                Debug.Log.WriteEntry("SendAuth:trying password\r\n");
                this.Transport.OutboundBuffer.WriteString("password");
                this.Transport.OutboundBuffer.WriteByte(0);
                this.Transport.OutboundBuffer.WriteString(this.Settings.Password);
            }
            else if (this.TryKeyboardInteractive && !this.keyboardInteractiveTried) {
                // PasswordBuffer is refilled with the password and a closing zero byte for the
                // prompts that follow.
                this.PasswordBuffer.Clear();

                this.PasswordBuffer.AppendString(Settings.Password);
                this.PasswordBuffer.AppendByte(0);
                publicKeyQueryPending = false;
                TryKeyboardInteractive = false;
                keyboardInteractiveTried = true;
                this.Transport.OutboundBuffer.WriteString("keyboard-interactive");
                this.Transport.OutboundBuffer.WriteString("");
                this.Transport.OutboundBuffer.WriteString("");
            }
            else
            {
                this.HandleAuthReply(0x33);
                return;
            }
            byte[] packet = this.Transport.BuildPacket();
            this.SendRaw(ref packet);
        }
    
        /// <summary>
        /// Handles USERAUTH SUCCESS, BANNER and FAILURE. Success allows compression and opens a
        /// session channel with sender channel 0, window 65535 and packet size 32768. A banner is
        /// read and dropped. A failure queues the untried methods the server lists that AuthMode
        /// allows and tries again; when none remain, or parsing fails, AuthorizationException ends
        /// the session.
        /// </summary>
        private void HandleAuthReply(int messageType)
        {
            Debug.Log.WriteEntry("CheckUserAuth:start\r\n");
            if (messageType == 0x34)
            {
                this.Transport.CompressionAllowed = true;
                this.Transport.SendMessageId(90);
                this.Transport.OutboundBuffer.WriteString("session");
                this.Transport.OutboundBuffer.WriteUInt32(0L);
                this.Transport.OutboundBuffer.WriteUInt32(65535L);
                this.Transport.OutboundBuffer.WriteUInt32(32768L);
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
            }
            else if (messageType == 0x35)
            {
                lock (this)
                {
                    this.Transport.InboundBuffer.ReadString();
                }
            }
            else
            {
                try
                {
                    // Example: a list of publickey,password under AuthMode Password queues only
                    // password, and only if it was not tried yet.
                    string methods = "," + this.Transport.InboundBuffer.ReadString();
                    if ((methods.IndexOf("password") >= 0) && ((this.AuthMode == AuthMode2.PasswordAndKey) || (this.AuthMode == AuthMode2.Password)))
                    {
                        if (!this.passwordTried)
                        {
                            this.TryPassword = true;
                        }
                    }
                    if ((methods.IndexOf("keyboard-interactive") >= 0) && ((this.AuthMode == AuthMode2.PasswordAndKey) || (this.AuthMode == AuthMode2.Password)))
                    {
                        if (!this.keyboardInteractiveTried)
                        {
                            this.TryKeyboardInteractive = true;
                        }
                    }
                    if ((methods.IndexOf("publickey") >= 0) && ((this.AuthMode == AuthMode2.PasswordAndKey) || (this.AuthMode == AuthMode2.PrivateKey)))
                    {
                        if (!this.publicKeyTried)
                        {
                            this.TryPublicKey = true;
                        }
                    }
                    if ((this.TryPassword || this.TryNoneAuth) || this.TryPublicKey || this.TryKeyboardInteractive)
                    {
                        this.SendAuthRequest();
                        return;
                    }
                }
                catch (Exception)
                {
                }

                this.LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Authentication with the server failed.");

                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw this.LastError;
            }
        }
    
        /// <summary>
        /// Skips the recipient channel (this client's 0) and records the server's channel number,
        /// initial window and maximum packet size.
        /// </summary>
        private void HandleChannelOpenConfirmation()
        {
            Debug.Log.WriteEntry("SendChanRequest:start\r\n");
            this.Transport.InboundBuffer.ReadUInt32();
            this.remoteChannel = (int) this.Transport.InboundBuffer.ReadUInt32();
            this.remoteWindow = this.Transport.InboundBuffer.ReadUInt32();
            this.maxRemotePacket = this.Transport.InboundBuffer.ReadUInt32();
        }
    
        /// <summary>
        /// Moves the session on after each handshake step. Negotiating or Authenticating: request
        /// the sftp subsystem. StartingSubsystem: send FXP_INIT asking for version 3. Initializing:
        /// pick a random request id and REALPATH the current directory. ResolvingHome: mark the
        /// session Ready and report OnConnected(null).
        /// </summary>
        private void AdvanceSession()
        {
            Debug.Log.WriteEntry("StartShell:start\r\n");
            switch (this.phase)
            {
                case ConnectionPhase.Negotiating:
                case ConnectionPhase.Authenticating:
                    this.Transport.SendMessageId(0x62);
                    Debug.Log.WriteEntry("Startpacket SSH2_MSG_CHANNEL_REQUEST\r\n");
                    this.Transport.OutboundBuffer.WriteUInt32((long) this.remoteChannel);
                    this.Transport.OutboundBuffer.WriteString("subsystem");
                    this.Transport.OutboundBuffer.WriteByte(1);
                    this.Transport.OutboundBuffer.WriteString("sftp");
                    this.phase = ConnectionPhase.StartingSubsystem;
                    byte[] packet = this.Transport.BuildPacket();
                    this.SendRaw(ref packet);
                    return;

                case ConnectionPhase.StartingSubsystem:
                {
                    SshPacket init = this.CreatePacket(1);
                    init.Payload.WriteUInt32(3L);
                    this.SendPacketEnvelope(init);
                    // The phase stays StartingSubsystem; ProcessIncomingPackets moves it on when
                    // the VERSION reply arrives.
                    this.phase = ConnectionPhase.StartingSubsystem;
                    return;
                }

                case ConnectionPhase.Initializing:
                {
                    this.phase = ConnectionPhase.ResolvingHome;
                    Random random = new Random();
                    // Random.Next is never negative, so the id fits the 32-bit field.
                    this.requestId = random.Next();
                    SshPacket realPath = this.CreatePacket(0x10);
                    this.CurrentOperation = PendingOperation.ResolvingPath;
                    realPath.Payload.WriteUInt32(this.requestId);
                    // The resolved dot becomes Settings.RemotePath in HandleRealPathReply, which
                    // then calls back here in ResolvingHome.
                    realPath.Payload.WriteUtf8String(".");
                    this.SendPacketEnvelope(realPath);
                    return;
                }

                case ConnectionPhase.ResolvingHome:
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.phase = ConnectionPhase.Ready;
                    this.Settings.OnConnected(null);
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;

                case ConnectionPhase.Ready:
                    return;

                case ConnectionPhase.Transferring:
                    return;
            }
        }
    
        /// <summary>
        /// Adds the granted bytes to remoteWindow and sends whatever was waiting for window space.
        /// </summary>
        private void HandleWindowAdjust()
        {
            Debug.Log.WriteEntry("AdjustWindowsSize:start\r\n");
            try
            {
                this.Transport.InboundBuffer.ReadUInt32();
                this.remoteWindow += (int) this.Transport.InboundBuffer.ReadUInt32();
            }
            catch (Exception exception)
            {
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                throw exception;
            }
            this.FlushOutgoing();
        }
    
        /// <summary>
        /// Channel requests from the server are not supported; one that wants a reply gets
        /// CHANNEL_FAILURE.
        /// </summary>
        private void HandleChannelRequest()
        {
            Debug.Log.WriteEntry("ReceiveChannelRequest:start\r\n");
            this.Transport.InboundBuffer.ReadUInt32();
            this.Transport.InboundBuffer.ReadString();
            if (this.Transport.InboundBuffer.ReadByte() != 0)
            {
                this.Transport.SendMessageId(100);
                this.Transport.OutboundBuffer.WriteUInt32((long) this.remoteChannel);
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
            }
        }
    
        /// <summary>
        /// Takes one CHANNEL_DATA message into incomingData and parses SFTP packets from it. When
        /// the local window falls below 32768, it is topped up to 65535. Example: two 20000-byte
        /// messages take it to 45535 and then 25535, so an adjustment of 40000 is sent.
        /// </summary>
        private void HandleChannelData()
        {
            Debug.Log.WriteEntry("ReceiveChannelData:start\r\n");
            this.Transport.InboundBuffer.ReadUInt32();
            int length = (int) this.Transport.InboundBuffer.ReadUInt32();

            byte[] data = this.Transport.InboundBuffer.ReadBytes(length);
            this.localWindow -= length;
            if (this.localWindow < 0x8000L)
            {
                this.Transport.SendMessageId(0x5d);
                Debug.Log.WriteEntry("Startpacket SSH2_MSG_CHANNEL_WINDOW_ADJUST\r\n");
                this.Transport.OutboundBuffer.WriteUInt32((long) this.remoteChannel);
                this.Transport.OutboundBuffer.WriteUInt32(0xffffL - this.localWindow);
                byte[] packet = this.Transport.BuildPacket();
                this.SendRaw(ref packet);
                this.localWindow = 0xffffL;
            }
            this.incomingData.AppendBytes(ref data);
            this.ProcessIncomingPackets();
        }

        /// <summary>
        /// Feeds incomingData to AppendIncoming until it makes no progress. The first packet seen
        /// in StartingSubsystem is the VERSION reply, which moves the phase to Initializing and
        /// starts the home lookup. Each completed packet goes to HandleResponse.
        /// </summary>
        private void ProcessIncomingPackets()
        {
            while ((this.incomingData.Length() > 0L) && this.AppendIncoming(ref this.incomingData.Data, this.incomingData.Offset, this.incomingData.Length()))
            {
                if (this.phase == ConnectionPhase.StartingSubsystem)
                {
                    this.phase = ConnectionPhase.Initializing;
                    this.AdvanceSession();
                }
                if (this.currentPacket.Remaining == 0L)
                {
                    this.HandleResponse(this.currentPacket);
                }
            }
        }
    
        /// <summary>
        /// Starts an outgoing SFTP packet with four placeholder bytes for the length, then the
        /// type. SendPacketEnvelope writes the real length later.
        /// </summary>
        internal SshPacket CreatePacket(byte type)
        {
            SshPacket result = new SshPacket();
            result.Length = 0;
            result.Type = type;
            result.Payload = new LineReader();
            result.Payload.AppendString("    ");
            result.Payload.WriteByte(type);
            return result;
        }
    
        /// <summary>
        /// Writes the length, counted from the type byte on, into the placeholder and sends the
        /// whole packet as channel data. Example: a 14-byte payload buffer gets length 10, and all
        /// 14 bytes are queued.
        /// </summary>
        internal void SendPacketEnvelope(SshPacket packet)
        {
            packet.Length = packet.Payload.Length() - 4;
            ByteConverter.WriteUInt32((long) packet.Length, ref packet.Payload.Data, 0);
            this.SendBytesRange(ref packet.Payload.Data, 0, packet.Length + 4);
            if (this.remoteWindow < 0L)
            {
                this.remoteWindow = 0L;
            }
        }
    
        /// <summary>
        /// Adds channel bytes at data[offset] onward to the SFTP packet in progress and skips the
        /// bytes it used in incomingData. It returns false only when a new packet cannot start: a
        /// length that is not positive, or fewer than five bytes. Example: length 100 with 30 bytes
        /// present copies 25 bytes after the header, leaves Remaining at 74 and skips 30; a later
        /// call appends up to 74 more.
        /// </summary>
        internal bool AppendIncoming(ref byte[] data, int offset, int count)
        {
            if ((this.currentPacket != null) && (this.currentPacket.Remaining == 0L))
            {
                this.currentPacket = null;
            }
            if ((this.currentPacket != null) && (this.currentPacket.Remaining != 0L))
            {
                if (count > this.currentPacket.Remaining)
                {
                    count = (int) this.currentPacket.Remaining;
                }
                this.currentPacket.Payload.AppendBytes(ref data, offset, count);
                this.currentPacket.Remaining -= count;
                this.incomingData.Skip(count);
            }
            else
            {
                this.currentPacket = new SshPacket();
                this.currentPacket.Length = (int) ByteConverter.ReadUInt32(ref data, offset);
                if (this.currentPacket.Length <= 0)
                {
                    return false;
                }
                if (count < 5)
                {
                    return false;
                }
                this.currentPacket.Type = data[offset + 4];
                this.currentPacket.Remaining = this.currentPacket.Length - 1;
                // Takes no more than this packet's bytes, so the next packet stays in
                // incomingData.
                if (count > (this.currentPacket.Remaining + 5L))
                {
                    count = (int) (this.currentPacket.Remaining + 5L);
                }
                this.currentPacket.Payload.AppendBytes(ref data, 5 + offset, count - 5);
                this.currentPacket.Remaining -= count - 5;
                // The bytes skipped are the 4-byte header plus the Length minus Remaining bytes
                // taken so far, type byte included.
                this.incomingData.Skip((int) ((this.currentPacket.Length - this.currentPacket.Remaining) + 4L));
            }
            return true;
        }
    
        /// <summary>
        /// Text for SFTP status codes 0 to 8; any other code gives &lt;unknown&gt;.
        /// </summary>
        private string GetStatusText(int status)
        {
            string text = "";
            switch (status)
            {
                case 0:
                    text = "OK";
                    break;

                case 1:
                    text = "End of file";
                    break;

                case 2:
                    text = "No such file or folder";
                    break;

                case 3:
                    text = "Permission denied";
                    break;

                case 4:
                    text = "General failure";
                    break;

                case 5:
                    text = "Bad message";
                    break;

                case 6:
                    text = "No connection";
                    break;

                case 7:
                    text = "Connection lost";
                    break;

                case 8:
                    text = "Operation unsupported";
                    break;

                default:
                    text = "<unknown>";
                    break;
            }
            return text;
        }
    
        /// <summary>
        /// Ends the current operation on an error status. It drops the local stream, resets the
        /// transfer, returns to Ready and reports a ServerException through OnDone.
        /// </summary>
        internal void ReportServerError(int status)
        {
            if (this.DataStream != null)
            {
                if (!this.IsBusy)
                {
                    this.DataStream.Close();
                }
                this.DataStream = null;
            }
            this.CurrentTransfer = new FileTransfer();
            string message = "Server returned an error: " + this.GetStatusText(status);
            this.SetState(SolvaFen.Client.States.Connected);
            this.phase = ConnectionPhase.Ready;
            this.CurrentOperation = PendingOperation.None;
            this.LastError = new SolvaFen.Exceptions.FtpDLX.ServerException(message);
            this.Settings.OnDone(this.LastError);
            if (this.ReceiveSignal != null)
            {
                this.ReceiveSignal.Set();
            }
        }
    
        /// <summary>
        /// Routes a complete SFTP reply by CurrentOperation, skipping the VERSION reply. For
        /// STATUS, the id is skipped and the code read. Error codes are reported at once except EOF
        /// while reading a directory, STATUS during pipelined writes or reads, EOF during a
        /// download, and STAT errors that HandleWriteStatusReply handles itself while setting up an
        /// upload.
        /// </summary>
        internal void HandleResponse(SshPacket packet)
        {
            if (packet.Type != 2)
            {
                long status = 0L;
                if (packet.Type == 0x65)
                {
                    packet.Payload.ReadUInt32();
                    status = packet.Payload.ReadInt32();
                    // Each STATUS during writing acknowledges one WRITE.
                    if ((this.CurrentOperation == PendingOperation.Writing) && (this.pendingRequests > 0))
                    {
                        this.pendingRequests--;
                    }
                    else if ((this.CurrentOperation == PendingOperation.Reading) && (this.pendingRequests > 0))
                    {
                    }
                    else if ((this.CurrentOperation == PendingOperation.Reading) && (status == 1L))
                    {
                    }
                    else if (((status != 1L) || (this.CurrentOperation != PendingOperation.ReadingDirectory)) && ((status != 0L) && (((this.CurrentOperation == PendingOperation.StatForTransfer) && (this.State != SolvaFen.Client.States.Sending)) || ((this.CurrentOperation != PendingOperation.StatForTransfer) && (this.CurrentOperation != PendingOperation.StatParent)))))
                    {
                        this.ReportServerError((int) status);
                        return;
                    }
                }
                switch (this.CurrentOperation)
                {
                    case PendingOperation.Initializing:
                        return;

                    case PendingOperation.StatForTransfer:
                    case PendingOperation.StatParent:
                        this.HandleWriteStatusReply((int) status);
                        return;

                    case PendingOperation.OpeningFile:
                        this.HandleOpenDirReply((int) status);
                        return;

                    // Under TransferLock, keeps sending WRITE chunks while window space remains,
                    // the limit for limitedPipelineServer allows, and PumpUploadChunk succeeds.
                    // modSftpServer and sshlibServer get one chunk per reply.
                    case PendingOperation.Writing:
                        Monitor.Enter(this.Settings.TransferLock);
                        while (((this.CurrentOperation == PendingOperation.Writing) && (this.remoteWindow > 0L)) && ((!this.limitedPipelineServer || (this.pendingRequests < 5)) && this.PumpUploadChunk()))
                        {
                            if (!this.modSftpServer && !this.sshlibServer)
                            {
                                continue;
                            }
                            break;
                        }                            
                        Monitor.Exit(this.Settings.TransferLock);
                        return;
    
                    // The CLOSE reply completes a transfer or listing.
                    case PendingOperation.Closing:
                        this.FinishTransfer();
                        return;
    
                    // Runs under TransferLock, which the bandwidth timer also takes.
                    case PendingOperation.Reading:
                        Monitor.Enter(this.Settings.TransferLock);
                        this.HandleReadData(packet, (int) status);
                        Monitor.Exit(this.Settings.TransferLock);
                        return;
    
                    case PendingOperation.ResolvingPath:
                        this.HandleRealPathReply();
                        return;
    
                    case PendingOperation.GettingAttributes:
                        this.HandleStatReply();
                        return;
    
                    case PendingOperation.SettingAttributes:
                        this.HandleSetAttributesReply(packet, (int) status);
                        return;
    
                    case PendingOperation.MakingDirectory:
                    case PendingOperation.RemovingDirectory:
                    case PendingOperation.Renaming:
                    case PendingOperation.RemovingFile:
                        this.CompleteOperation();
                        return;
    
                    case PendingOperation.OpeningDirectory:
                        this.HandleOpenDirReply((int) status);
                        return;
    
                    case PendingOperation.ReadingDirectory:
                        this.HandleReadDirReply((int) status);
                        return;
                }
            }
        }
    
        /// <summary>
        /// Wakes a waiter while the connect is still in progress.
        /// </summary>
        internal override void Reset()
        {
            if ((this.phase == ConnectionPhase.Connecting) && (this.ReceiveSignal != null))
            {
                this.ReceiveSignal.Set();
            }
        }
    
        /// <summary>
        /// Throws InvalidStateException unless the session is Ready with no request outstanding.
        /// </summary>
        internal void EnsureIdle()
        {
            if (this.phase < ConnectionPhase.Ready)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidStateException("Invalid state. Not connected.");
                throw this.LastError;
            }
            if ((this.phase != ConnectionPhase.Ready) || (this.CurrentOperation != PendingOperation.None))
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidStateException("Invalid state. Component busy.");
                throw this.LastError;
            }
        }
    
        /// <summary>
        /// Sends an LSTAT for path.
        /// </summary>
        internal override void ReportError(string path)
        {
            this.ChangeDirectory(path);
        }
    
        /// <summary>
        /// Sends FXP_MKDIR for Settings.RemotePath with an empty attribute set; a STATUS OK
        /// finishes through CompleteOperation.
        /// </summary>
        internal void ResolveRemotePath()
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.Executing);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(14);
            this.CurrentOperation = PendingOperation.MakingDirectory;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            packet.Payload.WriteUInt32(0L);
            this.SendPacketEnvelope(packet);
        }
    
        internal override void SendCommand(string path)
        {
            this.Settings.RemotePath = path;
            this.ResolveRemotePath();
        }
    
        /// <summary>
        /// Sends FXP_RMDIR for Settings.RemotePath; a STATUS OK finishes through CompleteOperation.
        /// </summary>
        internal void SendMkdirRequest()
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.MakingDirectory);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(15);
            this.CurrentOperation = PendingOperation.RemovingDirectory;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            this.SendPacketEnvelope(packet);
        }
    
        internal override void SendText(string path)
        {
            this.Settings.RemotePath = path;
            this.SendMkdirRequest();
        }
    
        internal override void Close()
        {
            throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("ClearCommandChannel not supported in SFTP protocol.");
        }
    
        internal override void CheckIntegrity(SolvaFen.Client.IntegrityCheckTypes type, string path, int start, int length)
        {
            throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("RawSend not supported in SFTP protocol.");
        }
    
        internal override void ReportStatus(string text)
        {
            throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("RawSend not supported in SFTP protocol.");
        }
    
        /// <summary>
        /// Sends FXP_REMOVE for Settings.RemotePath.
        /// </summary>
        internal void SendRemoveRequest()
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.RemovingFile);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(13);
            this.CurrentOperation = PendingOperation.RemovingFile;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            this.SendPacketEnvelope(packet);
        }
    
        internal override void SendRequest(string path)
        {
            this.Settings.RemotePath = path;
            this.SendRemoveRequest();
        }
    
        /// <summary>
        /// Sends FXP_RENAME from oldPath to newPath; the parameters come in new, old order.
        /// </summary>
        internal override void Login(string newPath, string oldPath)
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.RenamingFile);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(0x12);
            this.CurrentOperation = PendingOperation.Renaming;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(oldPath);
            packet.Payload.WriteUtf8String(newPath);
            this.SendPacketEnvelope(packet);
        }
    
        /// <summary>
        /// Sends FXP_REALPATH for Settings.RemotePath; HandleRealPathReply delivers the answer to
        /// DataStream or the list callbacks.
        /// </summary>
        internal void SendRenameRequest()
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.Executing);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(0x10);
            this.CurrentOperation = PendingOperation.ResolvingPath;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            this.SendPacketEnvelope(packet);
        }
    
        internal void ResolvePath(string path)
        {
            this.Settings.RemotePath = path;
            this.SendRenameRequest();
        }
    
        /// <summary>
        /// Starts a directory listing of Settings.RemotePath: OPENDIR, then READDIR until EOF, then
        /// CLOSE.
        /// </summary>
        internal override void Authenticate(bool namesOnly, string mask)
        {
            this.ListNamesOnly = namesOnly;
            this.CurrentTransfer = new FileTransfer();
            this.ListNamesOnly = namesOnly;
            this.SendRealPathRequest();
        }
    
        internal void SendRealPathRequest()
        {
            this.SendFileAttrRequest();
        }
    
        /// <summary>
        /// Sends FXP_OPENDIR; the handle reply leads to the first READDIR.
        /// </summary>
        internal void SendFileAttrRequest()
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.Executing);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(11);
            this.CurrentOperation = PendingOperation.OpeningDirectory;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            this.SendPacketEnvelope(packet);
        }

        internal override void Open()
        {
            this.ChangeDirectory(this.Settings.RemotePath);
        }
    
        /// <summary>
        /// Sends FXP_LSTAT for path. In SettingDate the session is finishing a download, so the
        /// idle check and the state change are skipped.
        /// </summary>
        internal void ChangeDirectory(string path)
        {
            if (this.State != SolvaFen.Client.States.SettingDate)
            {
                this.EnsureIdle();
                this.SetState(SolvaFen.Client.States.Executing);
            }
            this.LastError = null;
            SshPacket packet = this.CreatePacket(7);
            this.CurrentOperation = PendingOperation.GettingAttributes;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(path);
            this.LastRequestedPath = path;
            this.SendPacketEnvelope(packet);
        }
    
        /// <summary>
        /// Sends FXP_SETSTAT for Settings.RemotePath with the fields whose flags are set, in the
        /// order the flags define. The size goes as two 32-bit halves, so 5000000000 is sent as 1
        /// and 705032704.
        /// </summary>
        internal override void ApplyEndpoint(RemoteAttributes attributes)
        {
            this.EnsureIdle();
            this.SetState(SolvaFen.Client.States.Executing);
            this.LastError = null;
            SshPacket packet = this.CreatePacket(9);
            this.CurrentOperation = PendingOperation.SettingAttributes;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            packet.Payload.WriteUInt32((long) attributes.Flags);
            if ((attributes.Flags & 1L) != 0L)
            {
                packet.Payload.WriteUInt32((long) (attributes.Size >> 0x20));
                packet.Payload.WriteUInt32((long) (attributes.Size & 0xffffffffL));
            }
            if ((attributes.Flags & 2L) != 0L)
            {
                packet.Payload.WriteUInt32((long) attributes.Uid);
                packet.Payload.WriteUInt32((long) attributes.Gid);
            }
            if ((attributes.Flags & 4L) != 0L)
            {
                packet.Payload.WriteUInt32((long) attributes.Permissions);
            }
            if ((attributes.Flags & 8L) != 0L)
            {
                packet.Payload.WriteUInt32((long) attributes.AccessTime);
                packet.Payload.WriteUInt32((long) attributes.ModifyTime);
            }
            this.SendPacketEnvelope(packet);
        }
    
        /// <summary>
        /// Starts a download of Settings.RemotePath into Settings.LocalPath.
        /// </summary>
        internal override void SendHeader(string path)
        {
            this.EnsureIdle();
            this.CurrentTransfer = new FileTransfer();
            this.StartDownload();
        }
    
        /// <summary>
        /// Prepares a download. It picks the local file, measures it for resume, starts the
        /// bandwidth timer when limited and sends STAT for the remote file. The flow then runs
        /// through HandleWriteStatusReply, OPEN, HandleOpenDirReply and HandleReadData.
        /// </summary>
        private void StartDownload()
        {
            // If GetAttributes fails, this default lacks the directory bit, so LocalPath is taken
            // as a file name.
            FileAttributes attributes = FileAttributes.Temporary;
            if (this.DataStream == null)
            {
                try
                {
                    // Without Resume, an existing local file is deleted. Errors, such as a missing
                    // file, are ignored.
                    attributes = File.GetAttributes(this.Settings.LocalPath);
                    if (!this.Settings.Resume)
                    {
                        File.Delete(this.Settings.LocalPath);
                    }
                }
                catch (Exception)
                {
                }
            }
            if (this.DataStream == null)
            {
                int attributeBits = (int) attributes;
                // For a local directory, the remote file name is appended. Example: folder dl with
                // remote /a/b.txt gives dl combined with b.txt.
                if ((attributeBits & 0x10) != 0)
                {
                    this.CurrentTransfer.LocalPath = Path.Combine(this.Settings.LocalPath, Path.GetFileName(this.Settings.RemotePath));
                }
                else
                {
                    this.CurrentTransfer.LocalPath = this.Settings.LocalPath;
                }
            }
            // Resume opens the local file only to measure it. The stream is closed again, and
            // HandleReadData reopens it once the remote file is open.
            if (this.Settings.Resume && (this.DataStream == null))
            {
                this.DataStream = File.Open(this.CurrentTransfer.LocalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
                this.DataStream.Seek(0L, SeekOrigin.End);
                this.CurrentTransfer.TotalSize = this.CurrentTransfer.LocalPosition = this.CurrentTransfer.RemotePosition = (ulong) this.DataStream.Length;
                this.Settings.TransferStart = this.Settings.LastProgressTime = DateTime.Now;
                this.Settings.LastProgressBytes = 0L;
                if (this.DataStream != null)
                {
                    if (!this.IsBusy)
                    {
                        this.DataStream.Close();
                    }
                    this.DataStream = null;
                }
            }
            if ((this.CurrentTransfer.LocalPath == null) && (this.DataStream == null))
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Could not create local file");
                throw this.LastError;
            }
            SshPacket packet = this.CreatePacket(0x11);
            // A bandwidth limit restarts the 100 ms allowance timer with a fresh allowance.
            if (this.Settings.GetBandwidthLimit() != 0L)
            {
                if (this.Settings.BandwidthTimer != null)
                {
                    this.Settings.BandwidthUsed = 0L;
                    this.Settings.BandwidthTimer.Change(-1, -1);
                    this.Settings.BandwidthTimer.Dispose();
                    this.Settings.BandwidthTimer = null;
                }
                this.Settings.BandwidthAllowance = this.Settings.BandwidthLimit;
                TimerCallback callback = new TimerCallback(SftpSession.OnBandwidthTimer);
                this.Settings.BandwidthTimer = new Timer(callback, this, 100, 100);
            }
            this.SetState(SolvaFen.Client.States.Receiving);
            this.CurrentOperation = PendingOperation.StatForTransfer;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            this.SendPacketEnvelope(packet);
        }
    
        internal override void SendPath(string path)
        {
            this.PrepareUpload();
        }
    
        /// <summary>
        /// Opens Settings.LocalPath for reading unless a busy caller already supplied DataStream,
        /// then starts the upload.
        /// </summary>
        internal void PrepareUpload()
        {
            this.CurrentTransfer = new FileTransfer();
            if (!this.IsBusy || (this.DataStream == null))
            {
                if (this.Settings.LocalPath.Length == 0)
                {
                    throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Local path not specified.");
                }
                this.DataStream = File.Open(this.Settings.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                this.Settings.TransferStart = this.Settings.LastProgressTime = DateTime.Now;
                this.Settings.LastProgressBytes = 0L;
            }
            this.StartUpload();
        }
    
        /// <summary>
        /// Checks the upload settings, measures a seekable source, starts the bandwidth timer when
        /// limited and sends STAT for the remote path. From the reply, HandleWriteStatusReply
        /// decides whether the path is a directory, a new file, or needs a parent check.
        /// </summary>
        internal void StartUpload()
        {
            if (this.Settings.Resume && this.Settings.Appending)
            {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("You cannot call AppendFile when Resume property is set.");
            }
            if (this.Settings.RemotePath.Length == 0)
            {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Remote path cannot be empty.");
            }
            if (!this.DataStream.CanRead)
            {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Stream is not readable.");
            }
            // A seekable source has a known size, which PumpUploadChunk uses as the end. Other
            // sources are read until they return no data.
            if (this.DataStream.CanSeek)
            {
                this.DataStream.Seek(0L, SeekOrigin.End);
                this.CurrentTransfer.TotalSize = (ulong) this.DataStream.Length;
                this.DataStream.Seek(0L, SeekOrigin.Begin);
                this.CurrentTransfer.IsSeekable = true;
            }
            else
            {
                this.CurrentTransfer.IsSeekable = false;
            }
            this.SetState(SolvaFen.Client.States.Sending);
            if (this.Settings.BandwidthLimit != 0L)
            {
                if (this.Settings.BandwidthTimer != null)
                {
                    this.Settings.BandwidthTimer.Change(-1, -1);
                    this.Settings.BandwidthTimer.Dispose();
                    this.Settings.BandwidthTimer = null;
                }
                this.Settings.BandwidthAllowance = this.Settings.BandwidthLimit;
                this.Settings.BandwidthUsed = 0L;
                TimerCallback callback = new TimerCallback(SftpSession.OnBandwidthTimer);
                this.Settings.BandwidthTimer = new Timer(callback, this, 100, 100);
            }
            SshPacket packet = this.CreatePacket(0x11);
            this.CurrentOperation = PendingOperation.StatForTransfer;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            this.SendPacketEnvelope(packet);
        }

        /// <summary>
        /// Turns the backslashes that Path.Combine may produce into forward slashes for the server;
        /// null passes through.
        /// </summary>
        private string ToUnixPath(string path)
        {
            if (path == null)
            {
                return path;
            }
            return path.Replace("\\", "/");
        }

        internal bool CheckResponseId()
        {
            return this.ValidateResponseId(this.currentPacket);
        }

        /// <summary>
        /// Reads the reply id and compares it with requestId, which advances either way. A mismatch
        /// ends the operation through OnDone with a ProtocolException and returns false.
        /// </summary>
        internal bool ValidateResponseId(SshPacket packet)
        {
            long responseId = packet.Payload.ReadUInt32();
            long expectedId = this.requestId++;
            if (responseId != expectedId)
            {
                this.SetState(SolvaFen.Client.States.Connected);
                this.CloseDataStream();
                this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server replied with invalid response ID"));
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                return false;
            }
            return true;
        }
    
        /// <summary>
        /// Finishes a simple request as a success.
        /// </summary>
        private void CompleteOperation()
        {
            this.SetState(SolvaFen.Client.States.Connected);
            this.CloseDataStream();
            this.CurrentTransfer = new FileTransfer();
            this.SetState(SolvaFen.Client.States.Connected);
            this.Settings.OnDone(null);
            if (this.ReceiveSignal != null)
            {
                this.ReceiveSignal.Set();
            }
        }
    
        /// <summary>
        /// Handles a REALPATH reply. During connect, the first resolved name becomes
        /// Settings.RemotePath and the session becomes Ready. Otherwise the path, or
        /// Settings.RemotePath when the reply lists no names, goes to DataStream or the list
        /// callbacks, except in CheckingDirectory state, and the request ends with OnDone(null).
        /// </summary>
        private void HandleRealPathReply()
        {
            string resolvedPath;
            int nameCount = 0;
            int nameLength = 0;
            if (this.currentPacket.Type == 0x68)
            {
                if (!this.CheckResponseId())
                {
                    return;
                }
                nameCount = (int) this.currentPacket.Payload.ReadUInt32();
                resolvedPath = this.currentPacket.Payload.ReadString(ref nameLength);
            }
            else
            {
                this.SetState(SolvaFen.Client.States.Connected);
                this.CloseDataStream();
                this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server returned invalid response to FXP_REALPATH"));
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                return;
            }
            if (this.phase == ConnectionPhase.ResolvingHome)
            {
                this.Settings.RemotePath = resolvedPath;
                this.AdvanceSession();
            }
            else
            {
                bool checkingDirectory = false;
                if (this.State == SolvaFen.Client.States.CheckingDirectory)
                {
                    checkingDirectory = true;
                }
                this.SetState(SolvaFen.Client.States.Connected);
                if (!checkingDirectory)
                {
                    string text;
                    if (nameCount != 0)
                    {
                        text = resolvedPath;
                    }
                    else
                    {
                        text = this.Settings.RemotePath;
                    }

                    ReceivedText = text;

                    // Text written to a caller's DataStream is UTF-8; the stream reference is then
                    // dropped without closing it.
                    byte[] buffer = Encoding.UTF8.GetBytes(text);
                    if (this.DataStream != null)
                    {
                        this.DataStream.Write(buffer, 0, buffer.Length);
                        this.DataStream = null;
                        this.CurrentTransfer = new FileTransfer();
                    }
                    else
                    {
                        this.Settings.OnListData(ref buffer, 0, buffer.Length);
                        this.Settings.ListBuffer.AppendBytes(ref buffer, 0, buffer.Length);
                    }
                    buffer = null;
                }
                this.SetState(SolvaFen.Client.States.Connected);
                this.Settings.OnDone(null);
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
            }
        }
    
        /// <summary>
        /// Handles the reply to OPEN or OPENDIR. A HANDLE is stored and the next step depends on
        /// the state: Sending sets the resume or append offsets and sends the first WRITE,
        /// Receiving opens the local file and sends READs, and Executing starts READDIR. An error
        /// STATUS ends the operation.
        /// </summary>
        internal void HandleOpenDirReply(int status)
        {
            if (this.currentPacket.Type == 0x66)
            {
                if (!this.CheckResponseId())
                {
                    return;
                }
                int length = (int) this.currentPacket.Payload.ReadUInt32();
                this.CurrentTransfer.Handle = this.currentPacket.Payload.ReadBytes(length);
            }
            else
            {
                if (this.currentPacket.Type == 0x65)
                {
                    if (status != 0)
                    {
                        string message = this.GetStatusText(status);
                        message = "Server returned an error: " + message;
                        this.SetState(SolvaFen.Client.States.Connected);
                        this.CloseDataStream();
                        this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ServerException(message));
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                    }
                }
                return;
            }
            if (this.State == SolvaFen.Client.States.Sending)
            {
                // Resume continues both sides at the remote size, skipping that many local bytes.
                // Appending only starts writing at the remote end.
                if (this.Settings.Resume)
                {
                    this.CurrentTransfer.LocalPosition = this.CurrentTransfer.Attributes.Size;
                    this.CurrentTransfer.RemotePosition = this.CurrentTransfer.Attributes.Size;
                }
                if (this.Settings.Appending)
                {
                    this.CurrentTransfer.RemotePosition = this.CurrentTransfer.Attributes.Size;
                }
                Monitor.Enter(this.Settings.TransferLock);
                bool proceed = this.PumpUploadChunk();
                Monitor.Exit(this.Settings.TransferLock);
                if (!proceed)
                {
                    return;
                }
            }
            if (this.State == SolvaFen.Client.States.Receiving)
            {
                Monitor.Enter(this.Settings.TransferLock);
                this.HandleReadData(null);
                Monitor.Exit(this.Settings.TransferLock);
            }
            if (this.State == SolvaFen.Client.States.Executing)
            {
                // A null currentPacket tells HandleReadDirReply to send the first READDIR.
                this.currentPacket = null;
                this.HandleReadDirReply(0);
            }
        }
    
        /// <summary>
        /// Runs the READDIR loop. With no packet, it sends the first request. A NAME reply is
        /// formatted into listing lines, delivered and followed by another READDIR. A STATUS reply
        /// ends the listing by closing the handle, and FinishTransfer completes it when the CLOSE
        /// reply arrives. Any other reply ends it with an error.
        /// </summary>
        internal void HandleReadDirReply(int status)
        {
            if (this.currentPacket != null)
            {
                string fileName = null;
                string listing = "";
                if (this.currentPacket.Type == 0x68)
                {
                    if (!this.CheckResponseId())
                    {
                        return;
                    }
                    uint count = (uint) this.currentPacket.Payload.ReadUInt32();
                    uint index = 0;
                    while (index < count)
                    {
                        string longName;
                        fileName = this.currentPacket.Payload.ReadString();
                        longName = this.currentPacket.Payload.ReadString();
                        // Trailing NUL characters are trimmed from the long name.
                        while ((longName.Length > 0) && (longName[longName.Length - 1] == '\0'))
                        {
                            longName = longName.Substring(0, longName.Length - 1);
                        }
                        this.ReadAttributes();
                        // Entries without a long name are left out of the listing.
                        if ((longName != null) && (longName.Length > 0))
                        {
                            if (this.ListNamesOnly)
                            {
                                listing = listing + fileName;
                                // The directory type bit in the permissions adds a slash to the
                                // name unless the name already contains one.
                                if ((this.CurrentTransfer.Attributes.Permissions & 0x4000L) != 0L)
                                {
                                    if (fileName.IndexOf("/") == -1)
                                    {
                                        listing = listing + "/";
                                    }
                                }
                            }
                            else
                            {
                                listing = listing + longName;
                            }
                            listing = listing + "\r\n";
                        }
                        index += 1;
                    }

                    ReceivedText = ReceivedText + listing;

                    // Each batch of lines goes to DataStream when one is set; otherwise to
                    // OnListData and ListBuffer.
                    byte[] buffer = Encoding.UTF8.GetBytes(listing);
                    if (this.DataStream != null)
                    {
                        this.DataStream.Write(buffer, 0, buffer.Length);
                    }
                    else
                    {
                        this.Settings.OnListData(ref buffer, 0, buffer.Length);
                        this.Settings.ListBuffer.AppendBytes(ref buffer, 0, buffer.Length);
                    }
                    buffer = null;
                    this.CurrentOperation = PendingOperation.ReadingDirectory;
                    SshPacket request = this.CreatePacket(12);
                    request.Payload.WriteUInt32(this.requestId);
                    request.Payload.WriteUInt32((long) this.CurrentTransfer.Handle.Length);
                    request.Payload.AppendBytes(ref this.CurrentTransfer.Handle);
                    this.SendPacketEnvelope(request);
                }
                else if (this.currentPacket.Type == 0x65)
                {
                    // Any status other than EOF is reported. The handle is closed either way, and
                    // FinishTransfer then finds the state Connected and does nothing more.
                    if (status != 1)
                    {
                        this.CloseDataStream();
                        this.SetState(SolvaFen.Client.States.Connected);
                        this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ServerException("Server returned an error: " + this.GetStatusText(status)));
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                    }
                    this.CloseRemoteHandle();
                    if (this.DataStream != null)
                    {
                        if (!this.IsBusy)
                        {
                            this.DataStream.Close();
                        }
                        this.DataStream = null;
                    }
                    this.CurrentTransfer = new FileTransfer();
                }
                else
                {
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.CloseDataStream();
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server returned invalid response to FXP_READDIR"));
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                }
            }
            else
            {
                this.CurrentOperation = PendingOperation.ReadingDirectory;
                SshPacket request = this.CreatePacket(12);
                request.Payload.WriteUInt32(this.requestId);
                request.Payload.WriteUInt32((long) this.CurrentTransfer.Handle.Length);
                request.Payload.AppendBytes(ref this.CurrentTransfer.Handle);
                ReceivedText = "";
                this.SendPacketEnvelope(request);
            }
        }
    
        /// <summary>
        /// Parses an attribute block from currentPacket into CurrentTransfer.Attributes. A field
        /// whose flag is absent keeps its previous value. Extended pairs are read and discarded.
        /// </summary>
        internal void ReadAttributes()
        {
            this.CurrentTransfer.Attributes.Flags = (ulong) this.currentPacket.Payload.ReadUInt32();
            if ((this.CurrentTransfer.Attributes.Flags & 1L) != 0L)
            {
                // The size arrives as the high 32-bit word, then the low one.
                this.CurrentTransfer.Attributes.Size = (ulong) this.currentPacket.Payload.ReadUInt32();
                this.CurrentTransfer.Attributes.Size = this.CurrentTransfer.Attributes.Size << 0x20;
                this.CurrentTransfer.Attributes.Size += (ulong) this.currentPacket.Payload.ReadUInt32();
            }
            if ((this.CurrentTransfer.Attributes.Flags & 2L) != 0L)
            {
                this.CurrentTransfer.Attributes.Uid = (ulong) this.currentPacket.Payload.ReadUInt32();
                this.CurrentTransfer.Attributes.Gid = (ulong) this.currentPacket.Payload.ReadUInt32();
            }
            if ((this.CurrentTransfer.Attributes.Flags & 4L) != 0L)
            {
                this.CurrentTransfer.Attributes.Permissions = (ulong) this.currentPacket.Payload.ReadUInt32();
            }
            if ((this.CurrentTransfer.Attributes.Flags & 8L) != 0L)
            {
                this.CurrentTransfer.Attributes.AccessTime = (ulong) this.currentPacket.Payload.ReadUInt32();
                this.CurrentTransfer.Attributes.ModifyTime = (ulong) this.currentPacket.Payload.ReadUInt32();
            }
            if ((this.CurrentTransfer.Attributes.Flags & 0x80000000L) != 0L)
            {
                long count = this.currentPacket.Payload.ReadUInt32();
                long index = 0L;
                while (index < count)
                {
                    this.currentPacket.Payload.ReadString();
                    this.currentPacket.Payload.ReadString();
                    index += 1L;
                }
            }
        }
    
        /// <summary>
        /// Sends FXP_CLOSE for the current handle; the reply reaches FinishTransfer. The handle is
        /// cleared and the local stream released.
        /// </summary>
        internal void CloseRemoteHandle()
        {
            SshPacket packet = this.CreatePacket(4);
            this.CurrentOperation = PendingOperation.Closing;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUInt32((long) this.CurrentTransfer.Handle.Length);
            packet.Payload.AppendBytes(ref this.CurrentTransfer.Handle);
            this.SendPacketEnvelope(packet);
            this.CurrentTransfer.Handle = null;
            if (this.DataStream != null)
            {
                if (!this.IsBusy)
                {
                    this.DataStream.Close();
                }
                this.DataStream = null;
            }
        }
    
        /// <summary>
        /// Runs on the CLOSE reply. Unless the transfer was aborted, PreserveDates copies times:
        /// after an upload, SETSTAT sends the local times; after a download, LSTAT fetches the
        /// remote ones for HandleStatReply. Otherwise, or once the date step ends, the session
        /// returns to Ready and reports OnDone, with LastError for an aborted transfer. A state
        /// already Connected means nothing is left to do.
        /// </summary>
        internal void FinishTransfer()
        {
            if (this.State != SolvaFen.Client.States.Connected)
            {
                if (!this.Settings.Aborted)
                {
                    if (this.Settings.PreserveDates)
                    {
                        FileInfo info = null;
                        switch (this.State)
                        {
                            case SolvaFen.Client.States.Sending:
                                info = new FileInfo(this.Settings.LocalPath);
                                RemoteAttributes times = new RemoteAttributes();
                                if (this.Settings.Timezone == SolvaFen.Client.TimezonesEnum.ZoneLocal)
                                {
                                    // Ticks since Epoch divided by 10000000, the number of ticks
                                    // in one second, give whole seconds.
                                    times.AccessTime = ((ulong) (info.LastAccessTime.ToLocalTime().Ticks - this.Epoch.Ticks)) / ((ulong) 0x989680L);
                                    times.ModifyTime = ((ulong) (info.LastWriteTime.ToLocalTime().Ticks - this.Epoch.Ticks)) / ((ulong) 0x989680L);
                                }
                                else
                                {
                                    times.AccessTime = ((ulong) (info.LastAccessTime.ToUniversalTime().Ticks - this.Epoch.Ticks)) / ((ulong) 0x989680L);
                                    times.ModifyTime = ((ulong) (info.LastWriteTime.ToUniversalTime().Ticks - this.Epoch.Ticks)) / ((ulong) 0x989680L);
                                }
                                times.Flags = 8L;
                                this.LastError = null;
                                SshPacket packet = this.CreatePacket(9);
                                this.CurrentOperation = PendingOperation.SettingAttributes;
                                packet.Payload.WriteUInt32(this.requestId);
                                packet.Payload.WriteUtf8String(this.Settings.RemotePath);
                                packet.Payload.WriteUInt32((long) times.Flags);
                                packet.Payload.WriteUInt32((long) times.AccessTime);
                                packet.Payload.WriteUInt32((long) times.ModifyTime);
                                // SettingDate routes the SETSTAT reply through
                                // HandleSetAttributesReply to the final OnDone.
                                this.SetState(SolvaFen.Client.States.SettingDate);
                                this.SendPacketEnvelope(packet);
                                return;
    
                            case SolvaFen.Client.States.Receiving:
                                this.SetState(SolvaFen.Client.States.SettingDate);
                                // Open issues LSTAT on the remote path; in SettingDate,
                                // ChangeDirectory skips the idle check.
                                this.Open();
                                return;
                        }
                    }
                }
                this.SetState(SolvaFen.Client.States.Connected);
                this.phase = ConnectionPhase.Ready;
                this.CloseDataStream();
                if (this.Settings.Aborted && (this.LastError != null))
                {
                    this.Settings.OnDone(this.LastError);
                }
                else
                {
                    this.Settings.OnDone(null);
                }
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
            }
        }
    
        /// <summary>
        /// Handles the LSTAT reply. In SettingDate, the remote times are applied to
        /// Settings.DateLocalPath, converted to local time for ZoneUTC. Otherwise the attributes go
        /// to OnFileAttributes. Either way the request ends with OnDone.
        /// </summary>
        private void HandleStatReply()
        {
            if (this.currentPacket.Type == 0x69)
            {
                if (!this.CheckResponseId())
                {
                    return;
                }
                this.ReadAttributes();
                if (this.State == SolvaFen.Client.States.SettingDate)
                {
                    FileInfo info = new FileInfo(this.Settings.DateLocalPath);
                    if (this.Settings.Timezone == SolvaFen.Client.TimezonesEnum.ZoneUTC)
                    {
                        info.LastAccessTime = this.Epoch.AddSeconds(this.CurrentTransfer.Attributes.AccessTime).ToLocalTime();
                        info.LastWriteTime = this.Epoch.AddSeconds(this.CurrentTransfer.Attributes.ModifyTime).ToLocalTime();
                    }
                    else
                    {
                        info.LastAccessTime = this.Epoch.AddSeconds(this.CurrentTransfer.Attributes.AccessTime);
                        info.LastWriteTime = this.Epoch.AddSeconds(this.CurrentTransfer.Attributes.ModifyTime);
                    }
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.CloseDataStream();
                    this.Settings.OnDone(null);
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                }
                else
                {
                    this.Settings.OnFileAttributes(this.Settings.RemotePath, (long) this.CurrentTransfer.Attributes.Size, (long) this.CurrentTransfer.Attributes.Uid, (long) this.CurrentTransfer.Attributes.Gid, (long) this.CurrentTransfer.Attributes.Permissions, this.Epoch.AddSeconds((double) this.CurrentTransfer.Attributes.AccessTime), this.Epoch.AddSeconds((double) this.CurrentTransfer.Attributes.ModifyTime));
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.CloseDataStream();
                    this.Settings.OnDone(null);
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                }
            }
            else
            {
                this.SetState(SolvaFen.Client.States.Connected);
                this.CloseDataStream();
                this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server returned invalid response to FXP_LSTAT"));
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
            }
        }
    
        /// <summary>
        /// Ends a SETSTAT. OK succeeds, an error status goes to ReportServerError, and any other
        /// reply type is a protocol error.
        /// </summary>
        internal void HandleSetAttributesReply(SshPacket packet, int status)
        {
            if (packet.Type == 0x65)
            {
                if (status != 0)
                {
                    this.ReportServerError(status);
                    return;
                }
            }
            else
            {
                this.SetState(SolvaFen.Client.States.Connected);
                this.CloseDataStream();
                this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Failed to set attributes. Invalid response from the server."));
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                return;
            }
            this.SetState(SolvaFen.Client.States.Connected);
            this.CloseDataStream();
            this.Settings.OnDone(null);
            if (this.ReceiveSignal != null)
            {
                this.ReceiveSignal.Set();
            }
        }
    
        /// <summary>
        /// Handles the STAT replies that come before a transfer, then sends OPEN. For uploads, a
        /// directory target gets the local file name appended, a missing target leads to a STAT of
        /// its parent, and a parent that is not a directory stops the upload. For downloads, the
        /// STAT only has to succeed.
        /// </summary>
        internal void HandleWriteStatusReply(int status)
        {
            if (this.currentPacket.Type == 0x69)
            {
                if (!this.CheckResponseId())
                {
                    return;
                }
                this.ReadAttributes();
                if ((((this.CurrentOperation == PendingOperation.StatParent) && ((this.CurrentTransfer.Attributes.Permissions & 0x4000L) == 0L)) && (this.State == SolvaFen.Client.States.Sending)))
                {
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.CloseDataStream();
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ServerException("Server cannot write to a given path."));
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;
                }
                if (((this.CurrentOperation == PendingOperation.StatForTransfer) && ((this.CurrentTransfer.Attributes.Permissions & 0x4000L) != 0L)) && (this.State == SolvaFen.Client.States.Sending))
                {
                    // Example: remote /up with local file a.txt becomes /up/a.txt.
                    this.Settings.RemotePath = this.ToUnixPath(Path.Combine(this.Settings.RemotePath, Path.GetFileName(this.Settings.LocalPath)));
                }
                if (((this.CurrentOperation == PendingOperation.StatParent) && ((this.CurrentTransfer.Attributes.Permissions & 0x4000L) != 0L)) && (this.State == SolvaFen.Client.States.Receiving))
                {
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.CloseDataStream();
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ServerException("Given path on the server is a directory."));
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;
                }
            }
            else if (this.currentPacket.Type == 0x65)
            {
                // servUServer skips the parent check and opens the missing target directly.
                if (!((this.CurrentOperation == PendingOperation.StatForTransfer) && (this.State == SolvaFen.Client.States.Sending) && this.servUServer))
                {
                    if ((this.CurrentOperation == PendingOperation.StatForTransfer) && (this.State == SolvaFen.Client.States.Sending))
                    {
                        if (status != 0)
                        {
                            // Example: a missing /up/a.txt leads to STAT /up, and a bare name
                            // leads to STAT /.
                            string parentPath = this.ToUnixPath(Path.GetDirectoryName(this.Settings.RemotePath));
                            if ((parentPath == null) || (parentPath.Length == 0))
                            {
                                parentPath = "/";
                            }
                            SshPacket packet = this.CreatePacket(0x11);
                            this.CurrentOperation = PendingOperation.StatParent;
                            packet.Payload.WriteUInt32(this.requestId);
                            packet.Payload.WriteUtf8String(parentPath);
                            this.SendPacketEnvelope(packet);
                        }
                        return;
                    }
                    // A parent reported as missing (status 2) still falls through to OPEN.
                    if (!((this.CurrentOperation == PendingOperation.StatParent) && (status == 2)))
                    {
                        if (status != 0)
                        {
                            this.SetState(SolvaFen.Client.States.Connected);
                            this.CloseDataStream();
                            this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ServerException("Server returned an error: " + this.GetStatusText(status)));
                            if (this.ReceiveSignal != null)
                            {
                                this.ReceiveSignal.Set();
                            }
                        }
                        return;
                    }
                }
            }
            else
            {
                this.SetState(SolvaFen.Client.States.Connected);
                this.CloseDataStream();
                if (this.CurrentOperation == PendingOperation.StatForTransfer)
                {
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server returned invalid response to FXP_ATTRS"));
                }
                else
                {
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ServerException("Server cannot write to a given path."));
                }
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                return;
            }
            if (this.State == SolvaFen.Client.States.Sending)
            {
                if (this.CurrentOperation == PendingOperation.StatParent)
                {
                    // A new file starts at remote size zero.
                    this.CurrentTransfer.Attributes.Size = 0L;
                }
                // 10 is write plus create. Truncate (16) is added unless resuming or appending,
                // which gives 26.
                this.SendFstatRequest(10L | ((this.Settings.Resume || this.Settings.Appending) ? 0L : 16L));
            }
            if (this.State == SolvaFen.Client.States.Receiving)
            {
                // 1 is read only.
                this.SendFstatRequest(1L);
            }
        }
    
        /// <summary>
        /// Sends FXP_OPEN for Settings.RemotePath with openFlags and an empty attribute set.
        /// </summary>
        internal void SendFstatRequest(long openFlags)
        {
            SshPacket packet = this.CreatePacket(3);
            this.CurrentOperation = PendingOperation.OpeningFile;
            packet.Payload.WriteUInt32(this.requestId);
            packet.Payload.WriteUtf8String(this.Settings.RemotePath);
            packet.Payload.WriteUInt32(openFlags);
            packet.Payload.WriteUInt32(0L);
            this.SendPacketEnvelope(packet);
        }
    
        /// <summary>
        /// Download pump, called with the first HANDLE (packet null), with each DATA or STATUS
        /// reply, and by the bandwidth timer. It writes received data to the local file, opens that
        /// file on the first call, then sends READ requests from RequestOffset until the window,
        /// the limit of five pending requests or the bandwidth allowance stops it. After EOF with
        /// nothing pending, it closes both files.
        /// </summary>
        internal void HandleReadData(SshPacket packet, int status = 0)
        {
            int chunk;
            bool finished = false;
            if (this.Settings.Aborted)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ServerException("Transfer was aborted.");
                if (this.DataStream != null)
                {
                    if (!this.IsBusy)
                    {
                        this.DataStream.Close();
                    }
                    this.DataStream = null;
                }
                this.CloseRemoteHandle();
                this.CurrentTransfer = new FileTransfer();
                return;
            }
            if ((this.CurrentOperation == PendingOperation.Reading) && (packet != null))
            {
                if (packet.Type == 0x67)
                {
                    if (!this.ValidateResponseId(packet))
                    {
                        return;
                    }
                    // Every pipelined READ carries the same requestId, so the increment made by
                    // validation is undone.
                    this.requestId -= 1L;
                    this.pendingRequests--;
                    uint dataLength = (uint) packet.Payload.ReadUInt32();
                    byte[] data = packet.Payload.ReadBytes((int) dataLength);
                    if (dataLength != 0)
                    {
                        this.CurrentTransfer.RemotePosition += dataLength;
                        if (this.DataStream != null)
                        {
                            // ASCII mode inserts a CR before each LF not already preceded by a CR.
                            // Example: a LF b becomes a CR LF b. The buffer holds twice the input,
                            // enough even if every byte gains a CR.
                            if (this.Settings.TransferMode == SolvaFen.Client.TransferModes.AscII)
                            {
                                byte[] converted = new byte[Math.Max(0xfde8, data.Length * 2)];
                                int index = 0;
                                int written = 0;
                                while (index < data.Length)
                                {
                                    if ((index == (data.Length - 1)) && (data[index] == 13))
                                    {
                                        this.CurrentTransfer.PendingCarriageReturn = true;
                                    }
                                    else
                                    {
                                        this.CurrentTransfer.PendingCarriageReturn = false;
                                    }
                                    if (index > 0)
                                    {
                                        if ((data[index - 1] != 13) && (data[index] == 10))
                                        {
                                            converted[written++] = 13;
                                        }
                                        else if (this.CurrentTransfer.PendingCarriageReturn && (data[index] == 10))
                                        {
                                            converted[written++] = 13;
                                        }
                                    }
                                    converted[written++] = data[index++];
                                }
                                chunk = data.Length;
                                try
                                {
                                    this.DataStream.Write(converted, 0, written);
                                }
                                catch (Exception)
                                {
                                    chunk = 0;
                                }
                                if (chunk > 0)
                                {
                                    this.CurrentTransfer.LocalPosition += (ulong) written;
                                }
                            }
                            else
                            {
                                chunk = data.Length;
                                try
                                {
                                    this.DataStream.Write(data, 0, data.Length);
                                }
                                catch (Exception)
                                {
                                    chunk = 0;
                                }
                                if (chunk > 0)
                                {
                                    this.CurrentTransfer.LocalPosition += (ulong) chunk;
                                }
                            }
                            if (chunk > 0)
                            {
                                // Progress is reported while the position is short of the remote
                                // size; the final report comes when the download completes.
                                if (this.CurrentTransfer.RemotePosition < this.CurrentTransfer.Attributes.Size)
                                {
                                    this.Settings.OnProgress((long) this.CurrentTransfer.RemotePosition, (long) this.CurrentTransfer.Attributes.Size);
                                }
                            }
                            else
                            {
                                this.SetState(SolvaFen.Client.States.Connected);
                                this.CloseDataStream();
                                this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Error occured trying to write to local file."));
                                if (this.ReceiveSignal != null)
                                {
                                    this.ReceiveSignal.Set();
                                }
                                return;
                            }
                        }
                        else
                        {
                            this.CloseDataStream();
                            this.SetState(SolvaFen.Client.States.Connected);
                            this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Error occured trying to open local file."));
                            if (this.ReceiveSignal != null)
                            {
                                this.ReceiveSignal.Set();
                            }
                            return;
                        }
                    }
                }
                else if ((packet.Type == 0x65) && (status == 1))
                {
                    if (this.pendingRequests > 0)
                    {
                        this.pendingRequests--;
                    }
                    finished = true;
                }
                else
                {
                    this.CloseDataStream();
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.ProtocolException("Server returned invalid response to FXP_READ."));
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;
                }
            }
            // First call: open the local file, truncating it unless resuming.
            if (this.DataStream == null)
            {
                try
                {
                    this.DataStream = File.Open(this.CurrentTransfer.LocalPath, this.Settings.Resume ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Write);
                    this.Settings.TransferStart = this.Settings.LastProgressTime = DateTime.Now;
                    this.Settings.LastProgressBytes = 0L;
                }
                catch (Exception)
                {
                }
                if (this.DataStream == null)
                {
                    this.CloseDataStream();
                    this.SetState(SolvaFen.Client.States.Connected);
                    this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Error occured trying to open local file."));
                    if (this.ReceiveSignal != null)
                    {
                        this.ReceiveSignal.Set();
                    }
                    return;
                }
                if (this.Settings.Resume)
                {
                    // Resume starts both positions at the local length, so reads continue where
                    // the local file ends.
                    this.CurrentTransfer.TotalSize = (ulong) this.DataStream.Seek(0L, SeekOrigin.End);
                    this.CurrentTransfer.LocalPosition = this.CurrentTransfer.TotalSize;
                    this.CurrentTransfer.RemotePosition = this.CurrentTransfer.TotalSize;
                }
                else
                {
                    this.CurrentTransfer.TotalSize = (ulong) this.DataStream.Seek(0L, SeekOrigin.Begin);
                    this.CurrentTransfer.LocalPosition = 0L;
                    this.CurrentTransfer.RemotePosition = 0L;
                }
                this.CurrentTransfer.RequestOffset = this.CurrentTransfer.RemotePosition;
                if (this.Settings.GetBandwidthLimit() != 0L)
                {
                    if (this.Settings.BandwidthTimer != null)
                    {
                        this.Settings.BandwidthUsed = 0L;
                        this.Settings.BandwidthTimer.Change(-1, -1);
                        this.Settings.BandwidthTimer.Dispose();
                        this.Settings.BandwidthTimer = null;
                    }
                    this.Settings.BandwidthAllowance = this.Settings.BandwidthLimit;
                    TimerCallback callback = new TimerCallback(SftpSession.OnBandwidthTimer);
                    this.Settings.BandwidthTimer = new Timer(callback, this, 100, 100);
                }
            }
            this.CurrentOperation = PendingOperation.Reading;
            ulong requested = 0L;
            // Each pass asks for 32768 bytes, cut by the bandwidth allowance and MaxBlockSize. The
            // loop continues while the channel window exceeds the bytes requested in this call and
            // fewer than five requests are pending. Example: a window of 65535 allows two
            // requests, since after the second one 65536 bytes have been asked for.
            do
            {
                if (!finished)
                {
                    chunk = 0x8000;
                }
                else
                {
                    chunk = 0;
                }
                if (this.Settings.BandwidthLimit != 0L)
                {
                    this.Settings.DownloadThrottled = false;
                    // Out of allowance: stop here with DownloadThrottled set, so OnBandwidthTimer
                    // resumes the download.
                    if ((chunk + this.Settings.BandwidthUsed) > this.Settings.BandwidthAllowance)
                    {
                        chunk = (int) (this.Settings.BandwidthAllowance - this.Settings.BandwidthUsed);
                        this.Settings.DownloadThrottled = true;
                        if (chunk <= 0)
                        {
                            return;
                        }
                    }
                    this.Settings.BandwidthUsed += (long) chunk;
                }
                if (this.Settings.MaxBlockSize > 0)
                {
                    if (chunk > this.Settings.MaxBlockSize)
                    {
                        chunk = this.Settings.MaxBlockSize;
                    }
                }
                if (chunk != 0)
                {
                    requested += (ulong) chunk;
                    SshPacket request = this.CreatePacket(5);
                    request.Payload.WriteUInt32(this.requestId);
                    request.Payload.WriteUInt32((long) this.CurrentTransfer.Handle.Length);
                    request.Payload.AppendBytes(ref this.CurrentTransfer.Handle);
                    // The 64-bit offset is sent as high and low halves.
                    ulong offsetHigh = this.CurrentTransfer.RequestOffset;
                    offsetHigh = offsetHigh >> 0x20;
                    request.Payload.WriteUInt32((long) offsetHigh);
                    uint offsetLow = (uint) this.CurrentTransfer.RequestOffset;
                    request.Payload.WriteUInt32((long) offsetLow);
                    request.Payload.WriteUInt32((long) chunk);
                    this.pendingRequests++;
                    this.CurrentTransfer.RequestOffset += (ulong) chunk;
                    this.SendPacketEnvelope(request);
                }
                else
                {
                    // With chunk 0 (after EOF) and nothing pending, the download is complete.
                    if (this.pendingRequests == 0)
                    {
                        this.Settings.OnProgress((long) this.CurrentTransfer.Attributes.Size, (long) this.CurrentTransfer.Attributes.Size);
                        if (this.DataStream != null)
                        {
                            if (!this.IsBusy)
                            {
                                this.DataStream.Close();
                            }
                            this.DataStream = null;
                        }
                        this.CloseRemoteHandle();
                        this.CurrentTransfer = new FileTransfer();
                    }
                }
                // sshlibServer gets one request per call.
                if (this.sshlibServer)
                {
                    return;
                }
            }
            while (((chunk > 0) && (this.remoteWindow > (long) requested)) && (this.pendingRequests < 5));
        }
    
        /// <summary>
        /// Upload pump: reads one chunk from the local source and sends it as a WRITE at
        /// RemotePosition. It returns false when aborted, out of bandwidth allowance, or finished
        /// with replies still pending. It returns true after sending a chunk or completing the
        /// upload; completion closes both files and sends CLOSE.
        /// </summary>
        internal bool PumpUploadChunk()
        {
            bool finished;
            if (this.Settings.Aborted)
            {
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ServerException("Transfer was aborted.");
                this.CurrentTransfer.TotalSize = 0L;
                this.CurrentTransfer.LocalPosition = 0L;
                this.SetState(SolvaFen.Client.States.Connected);
                this.CloseDataStream();
                this.Settings.OnDone(this.LastError);
                if (this.ReceiveSignal != null)
                {
                    this.ReceiveSignal.Set();
                }
                return false;
            }
            finished = false;
            // For a seekable source the loop ends at TotalSize; a non-seekable one always tries
            // another 32768 bytes.
            if (this.CurrentTransfer.IsSeekable ? (this.CurrentTransfer.LocalPosition < this.CurrentTransfer.TotalSize) : true)
            {
                long count;
                if (this.CurrentTransfer.IsSeekable)
                {
                    count = (long) (this.CurrentTransfer.TotalSize - this.CurrentTransfer.LocalPosition);
                }
                else
                {
                    count = 0x8000L;
                }
                if (count < 0L)
                {
                    return false;
                }
                if (this.DataStream == null)
                {
                    try
                    {
                        this.DataStream = File.Open(this.Settings.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        this.Settings.TransferStart = this.Settings.LastProgressTime = DateTime.Now;
                        this.Settings.LastProgressBytes = 0L;
                    }
                    catch (Exception exception)
                    {
                        this.SetState(SolvaFen.Client.States.Connected);
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                        throw exception;
                    }
                }
                this.CurrentOperation = PendingOperation.Writing;
                // Seeks only when no WRITE is outstanding; otherwise the stream already stands
                // just after the last chunk read.
                if (this.pendingRequests == 0)
                {
                    if (this.CurrentTransfer.IsSeekable)
                    {
                        this.DataStream.Seek((long) this.CurrentTransfer.LocalPosition, SeekOrigin.Begin);
                    }
                }
                // The buffers are larger than the 32768-byte maximum, so a held-back CR and the
                // zero sentinel still fit.
                byte[] buffer = new byte[0x80e8];
                byte[] converted = new byte[0x80e8];
                if (count > 0x8000L)
                {
                    count = 0x8000L;
                }
                // Leaves 30 bytes of the server's maximum packet for framing. Example: a maximum
                // of 32768 allows 32738 data bytes.
                if (count > (this.maxRemotePacket - 30L))
                {
                    count = this.maxRemotePacket - 30L;
                }
                if (this.Settings.MaxBlockSize > 0)
                {
                    if (count > this.Settings.MaxBlockSize)
                    {
                        count = this.Settings.MaxBlockSize;
                    }
                }
                // With a bandwidth limit, the chunk is cut to the remaining allowance. When none
                // is left, it returns false with UploadThrottled set for OnBandwidthTimer.
                if ((count > 0L) && (this.Settings.GetBandwidthLimit() != 0L))
                {
                    this.Settings.UploadThrottled = false;
                    if (this.Settings.BandwidthTimer == null)
                    {
                        this.Settings.BandwidthUsed = 0L;
                        this.Settings.BandwidthAllowance = this.Settings.BandwidthLimit;
                        TimerCallback callback = new TimerCallback(SftpSession.OnBandwidthTimer);
                        this.Settings.BandwidthTimer = new Timer(callback, this, 100, 100);
                    }
                    if ((count + this.Settings.BandwidthUsed) > this.Settings.BandwidthAllowance)
                    {
                        count = this.Settings.BandwidthAllowance - this.Settings.BandwidthUsed;
                        this.Settings.UploadThrottled = true;
                        if (count == 0L)
                        {
                            return false;
                        }
                    }
                    this.Settings.BandwidthUsed += count;
                }
                SshPacket packet = this.CreatePacket(6);
                packet.Payload.WriteUInt32(this.requestId);
                packet.Payload.WriteUInt32((long) this.CurrentTransfer.Handle.Length);
                packet.Payload.AppendBytes(ref this.CurrentTransfer.Handle);
                packet.Payload.WriteUInt32((long) (this.CurrentTransfer.RemotePosition >> 0x20));
                packet.Payload.WriteUInt32((long) (this.CurrentTransfer.RemotePosition & 0xffffffffL));
                // Counted before reading; if the source turns out to be exhausted, the count is
                // taken back further down.
                this.pendingRequests++;
                try
                {
                    // A CR held back from the previous chunk goes first, so a CR LF pair split
                    // across chunks is still seen as a pair.
                    if (this.CurrentTransfer.PendingCarriageReturn)
                    {
                        buffer[0] = 13;
                        count = this.DataStream.Read(buffer, 1, (int) count);
                        if (count > 0L)
                        {
                            count += 1L;
                        }
                    }
                    else
                    {
                        count = this.DataStream.Read(buffer, 0, (int) count);
                    }
                }
                catch (Exception)
                {
                    count = 0L;
                    // A read error on a source without a known size is taken as its end.
                    if (!this.CurrentTransfer.IsSeekable)
                    {
                        this.Settings.OnProgress((long) this.CurrentTransfer.LocalPosition, (long) this.CurrentTransfer.LocalPosition);
                        if (this.DataStream != null)
                        {
                            if (!this.IsBusy)
                            {
                                this.DataStream.Close();
                            }
                            this.DataStream = null;
                        }
                        this.CloseRemoteHandle();
                        this.CurrentTransfer = new FileTransfer();
                        return true;
                    }
                }
                if (count > 0L)
                {
                    this.Settings.OnProgress((long) this.CurrentTransfer.LocalPosition, (long) this.CurrentTransfer.TotalSize);
                    // LocalPosition leaves out the re-sent CR, which was already counted with the
                    // previous chunk.
                    this.CurrentTransfer.LocalPosition += (ulong) count - (ulong) (this.CurrentTransfer.PendingCarriageReturn ? 1 : 0);
                    this.CurrentTransfer.PendingCarriageReturn = false;
                    // ASCII mode turns CR LF into LF and holds back a CR that ends the chunk.
                    // Example: a CR LF b CR sends a LF b and keeps the CR; a next chunk of LF c
                    // then sends LF c. The zero after the data keeps the one-byte look-ahead from
                    // reading stale buffer contents.
                    if (this.Settings.TransferMode == SolvaFen.Client.TransferModes.AscII)
                    {
                        buffer[count] = 0;
                        int index = 0;
                        int written = 0;
                        while (index < count)
                        {
                            if ((index == (count - 1)) && (buffer[index] == 13))
                            {
                                this.CurrentTransfer.PendingCarriageReturn = true;
                                index++;
                            }
                            if (!this.CurrentTransfer.PendingCarriageReturn)
                            {
                                if ((buffer[index] == 13) && (buffer[index + 1] == 10))
                                {
                                    index++;
                                }
                                converted[written++] = buffer[index++];
                            }
                        }
                        packet.Payload.WriteUInt32((long) written);
                        packet.Payload.AppendBytes(ref converted, 0, written);
                        this.CurrentTransfer.RemotePosition += (ulong) written;
                    }
                    else
                    {
                        packet.Payload.WriteUInt32(count);
                        packet.Payload.AppendBytes(ref buffer, 0, (int) count);
                        this.CurrentTransfer.RemotePosition += (ulong) count;
                    }
                    this.SendPacketEnvelope(packet);
                }
                else
                {
                    // A seekable source that returns no data before its size is reached is an
                    // error; a non-seekable one has simply ended.
                    if (this.CurrentTransfer.IsSeekable)
                    {
                        this.CloseDataStream();
                        this.SetState(SolvaFen.Client.States.Connected);
                        this.Settings.OnDone(new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Error occurred trying to read local file."));
                        if (this.ReceiveSignal != null)
                        {
                            this.ReceiveSignal.Set();
                        }
                    }
                    else
                    {
                        if (this.pendingRequests > 0)
                        {
                            this.pendingRequests--;
                        }
                        finished = true;
                    }
                }
            }
            else
            {
                finished = true;
            }
            if (finished)
            {
                // The upload completes only when every WRITE has been acknowledged; until then,
                // later STATUS replies call this method again.
                if (this.pendingRequests == 0)
                {
                    this.Settings.OnProgress((long) this.CurrentTransfer.TotalSize, (long) this.CurrentTransfer.TotalSize);
                    if (this.DataStream != null)
                    {
                        if (!this.IsBusy)
                        {
                            this.DataStream.Close();
                        }
                        this.DataStream = null;
                    }
                    this.CloseRemoteHandle();
                    this.CurrentTransfer = new FileTransfer();
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs every 100 ms and grants another BandwidthLimit bytes. Allowance and used bytes both
        /// accumulate, so on average about BandwidthLimit bytes go out per tick; for example, 10000
        /// gives about 100000 bytes per second. A throttled upload or download resumes only if
        /// TransferLock is free; otherwise the next tick tries again.
        /// </summary>
        private static void OnBandwidthTimer(object state)
        {
            SftpSession session = (SftpSession) state;
            session.Settings.BandwidthAllowance += session.Settings.BandwidthLimit;
            if (session.Settings.UploadThrottled && (session.CurrentOperation == PendingOperation.Writing))
            {
                if (Monitor.TryEnter(session.Settings.TransferLock))
                {
                    session.Settings.UploadThrottled = false;
                    session.PumpUploadChunk();
                    Monitor.Exit(session.Settings.TransferLock);
                }
            }
            if (session.Settings.DownloadThrottled && (session.CurrentOperation == PendingOperation.Reading))
            {
                if (Monitor.TryEnter(session.Settings.TransferLock))
                {
                    session.Settings.DownloadThrottled = false;
                    session.HandleReadData(null);
                    Monitor.Exit(session.Settings.TransferLock);
                }
            }
        }
    }
}
