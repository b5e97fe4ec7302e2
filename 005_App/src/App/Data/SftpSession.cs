/*
 * Runs an SSH file transfer client session. Connect starts a non-blocking socket connect, and the
 * callbacks OnConnected, OnReceived and OnSendCompleted move the private stage through version
 * exchange, key exchange, authentication and channel setup until it reaches Ready. Outgoing
 * packets pass from transport.WritePacket through outgoingQueue into sendBuffer. Incoming bytes
 * gather in incoming, are split by transport.TryReadPacket and routed by HandleMessage; channel
 * payload is split again by ParsePacket and routed by DispatchPacket according to
 * PendingRequestKind. Each operation sets PendingRequestKind and ActiveTransfer and sends one
 * request, and when IsBlocking is set it waits on CompletionEvent; results arrive through the
 * events of the Raise methods.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using App.Strings;
using Ciphers;
using SolvaFen.Protocols;
using SolvaFen.Exceptions.SFTP;

namespace App.Data
{
    /// <summary>
    /// Holds all connection, protocol and transfer state for one session. Socket callbacks and
    /// timers run on pool threads and guard their work with SyncLock or with a lock on the session
    /// object itself, so the fields here are shared between the calling thread and those callbacks.
    /// </summary>
    internal class SftpSession
    {
        /// <summary>
        /// Caller-facing open flags. OpenFile maps them onto different bit values for the open
        /// request: Read to 1, Write to 2, Create to 8 and Truncate to 16. An empty set is sent as
        /// 1.
        /// </summary>
        internal enum OpenFlags
        {
            Read = 0x1,
            Write = 0x2,
            Create = 0x4,
            Truncate = 0x8
        }

        // The possible states of the SFTP client
        public enum SessionState
        {
            /// <summary>
            /// The getter State only ever yields Disconnected, Connecting or Connected, because it
            /// derives them from the stage. Downloading, Uploading, Executing and FileAccess reach
            /// the private state field and StateChanged only through SetState calls made by the
            /// operations.
            /// </summary>
            Connecting = 0,
            Connected = 1,
            Downloading = 2,
            Uploading = 3,
            Executing = 4,
            FileAccess = 5,
            Disconnected = 6,
        }

        // The stages of the protocol
        internal enum ProtocolStage2
        {
            /// <summary>
            /// Stages are compared by number (stage&lt;Ready, stage&gt;=ExchangingVersion, the
            /// OpeningSubsystem..Ready range in FlushChannelData), so a new value must keep that
            /// order meaningful. ResolvingHome (8) is entered after SubsystemStarted (9); both
            /// still count as below Ready.
            /// </summary>
            Closed = 0,
            SocketConnecting = 1,
            ExchangingVersion = 2,
            Negotiating = 3,
            Authenticating = 4,
            AuthFailed = 5,
            OpeningSubsystem = 6,
            OpeningData = 7,
            ResolvingHome = 8,
            SubsystemStarted = 9,
            Ready = 10,
            DataDone = 11,
            TimedOut = 12,
            /// <summary>
            /// When a send completes in this stage, ContinueAfterIo closes the socket and moves to
            /// Closed. BeginSendBuffer also arms a send timeout in this stage, and MapStage already
            /// reports it as Disconnected.
            /// </summary>
            ClosingDelayed = 13,
        }

        /// <summary>
        /// Selects how OnDirectoryEntries formats each entry. NameList uses the short name and
        /// appends CachedText55 to directories that lack it. FullListing uses the long name.
        /// Attributes also builds an AttributesArgs per entry for RaiseAttributesList.
        /// </summary>
        internal enum TransferDirection
        {
            NameList = 0,
            FullListing = 1,
            Attributes = 2
        };

        /// <summary>
        /// Stored in transport.CompressionMode through VersionMode, and ApplyVersionName turns it
        /// into ServerSoftwareName. Values from Legacy upward are refused when ProtocolRevision is
        /// 1, so the numeric order of the members matters.
        /// </summary>
        internal enum ServerVersion
        {
            None = 0,
            Standard = 2,
            Delayed = 3,
            Immediate = 6,
            Legacy = 7,
            Outbound = 8,
            Inbound = 9,
            Both = 10,
            Extended = 11,
            Off = 12
        };

        /// <summary>
        /// Chooses which credentials Connect validates and which methods HandleAuthResult may mark
        /// pending. Password covers the password and keyboard attempts, PublicKey covers the key
        /// attempt, and Both, the bitwise union of the two, allows all of them.
        /// </summary>
        internal enum SecurityMode
        {
            None = 0x00,
            Password = 0x01,
            PublicKey = 0x02,
            Both = 0x03
        }

        internal enum ChannelMode
        {
            None = 0x00,
            Session = 0x01,
            Direct = 0x02,
            Forwarded = 0x03
        }

        /// <summary>
        /// Picks the digest ComputeFingerprint applies to the server's host key: Sha1 selects SHA-1
        /// and any other value MD5.
        /// </summary>
        internal enum HashMethod
        {
            Md5, Sha1
        }

        /// <summary>
        /// Kind of entry reported in LoopArgs during tree walks. Directory entries are reported as
        /// Link instead while CurrentTransfer.LinkPass is above zero, and each file entry is
        /// reported as File.
        /// </summary>
        internal enum LoopMode
        {
            Directory = 0x00,
            Link = 0x01,
            File = 0x02
        }

        /// <summary>
        /// Names the one outstanding SFTP request. DispatchPacket routes every reply by this value
        /// rather than by request id, so each operation sets it before sending. StatTarget and
        /// StatParent are the two stat steps that precede opening a file for transfer.
        /// </summary>
        internal enum PendingRequest
        {
            None = 0,
            Idle = 1,
            StatTarget = 2,
            StatParent = 3,
            Open = 4,
            Write = 5,
            Read = 6,
            Close = 7,
            MakeDir = 8,
            RemoveDir = 9,
            Rename = 10,
            Remove = 11,
            Stat = 12,
            SetStat = 13,
            RealPath = 14,
            OpenDir = 15,
            ReadDir = 16,
        }

        /// <summary>
        /// State of one recursive tree operation (list, delete, upload or download), held in
        /// CurrentTransfer while the walk runs. Directories, Files and Links hold paths relative to
        /// the walk roots; RaiseAttributesList or EnqueueLocalDirectory add to them through a(),
        /// and StepLoop takes from them through E().
        /// </summary>
        internal class ChannelState
        {
            /// <summary>
            /// Depth limit for the walk. StepLoop lowers a copy of it once for each separator in a
            /// directory's relative path, and 0 means no limit: depth is then forced to 1 and
            /// children are always queued.
            /// </summary>
            internal int MaxDepth = 5;
            internal string LocalRoot = StringTable.CachedText32();
            internal string RemoteRoot = StringTable.CachedText32();
            internal string RelativePath = StringTable.CachedText32();
            /// <summary>
            /// Walk kind set by the entry points: 0 from ListDirectoryTree, 1 from DeleteTree, 2
            /// from UploadTree and 3 from DownloadTree.
            /// </summary>
            internal int Operation;
            internal string Pattern = StringTable.CachedText32();
            /// <summary>
            /// Set to 2 when StepLoop queues a link path both as a directory and as a file. While
            /// it is 2, files are skipped and the directory step lowers it and reports the entry as
            /// LoopMode.Link. A later success while it is still non-zero takes one extra entry from
            /// Files, and a failure is not offered to LoopError.
            /// </summary>
            internal int LinkPass;
            /// <summary>
            /// Source, Target and Kind are copied from the last LoopArgs by RaiseLoopItem, so a
            /// LoopError raised on the next StepLoop call names the entry whose request just
            /// failed.
            /// </summary>
            internal string Source;
            internal string Target;
            internal LoopMode Kind;
            internal MessageBuffer Directories;
            internal MessageBuffer Files;
            internal MessageBuffer Links;
            /// <summary>
            /// For delete walks (Operation 1), each directory that is about to be listed is pushed
            /// here. Once every other buffer is empty, StepLoop pops them one per step and removes
            /// each, so directories pushed later, which lie deeper, are removed first.
            /// </summary>
            internal System.Collections.Stack CreatedDirectories;

            internal ChannelState() 
            {
                this.Directories=new MessageBuffer();
                this.Files=new MessageBuffer();
                this.Links=new MessageBuffer();
                this.CreatedDirectories=new System.Collections.Stack();
                this.Operation=0;
            }
        }

        /// <summary>
        /// One SFTP message. For incoming packets, Data holds the body after the type byte, and
        /// Remaining counts the body bytes still to arrive when a packet spans several channel data
        /// messages. For outgoing packets, CreatePacket puts CachedText121 and the type first, and
        /// SendSftpPacket fills in Length.
        /// </summary>
        internal class SftpPacket
        {
            internal int Length;
            internal byte Type;
            internal long Remaining;
            internal MessageBuffer Data = new MessageBuffer();

            public SftpPacket()
            {
            }
        }

        /// <summary>
        /// Passed as the timer state so TimeoutTick and HandleTimeout can find the session and
        /// ignore stale timers. HandleTimeout acts only when Generation equals the session's
        /// timerGeneration, which is incremented each time a timeout timer is created.
        /// </summary>
        internal struct TimerContext
        {
            internal long Generation;
            internal object Owner;
        }

        /// <summary>
        /// Attribute values read by ReadAttributes and written by SendSetStat. Flags says which
        /// groups are present: 1 size, 2 user and group id, 4 permissions, 8 access and modify
        /// times (seconds after unixEpoch), and bit 2147483648 extended pairs, which ReadAttributes
        /// skips.
        /// </summary>
        internal struct FileAttributeBlock
        {
            internal ulong Flags;
            internal ulong Size;
            internal ulong UserId;
            internal ulong GroupId;
            internal ulong Permissions;
            internal ulong AccessTime;
            internal ulong ModifyTime;
        }

        /// <summary>
        /// Per-operation transfer state. Most operations replace it whole with new TransferState()
        /// when they start and finish. Because it is a struct, each change goes through the
        /// ActiveTransfer field directly.
        /// </summary>
        internal struct TransferState
        {
            internal byte[] Handle;
            internal Stream Stream;
            internal ulong Length;
            internal bool CanSeek;
            /// <summary>
            /// Set when the caller supplied the stream. The close paths check it and then only drop
            /// the reference, so a caller's stream stays open after the transfer.
            /// </summary>
            internal bool KeepStreamOpen;
            /// <summary>
            /// True for ReadFile reads, whose chunks go to ReceiveQueue instead of a stream.
            /// ContinueDownload caps each request by Remaining, ContinueUpload draws from
            /// ReceiveQueue, and RaiseDone returns at once while it is set.
            /// </summary>
            internal bool InMemory;
            /// <summary>
            /// Remaining is the number of bytes still to request for an in-memory read.
            /// LocalPosition counts bytes handled locally. RemotePosition is the remote offset
            /// reached by data written or received. ReadOffset is the offset of the next read
            /// request, so it runs ahead of RemotePosition while up to five reads are outstanding.
            /// </summary>
            internal ulong Remaining;
            internal ulong LocalPosition;
            internal ulong RemotePosition;
            internal ulong ReadOffset;
            internal FileAttributeBlock Attributes;
            internal string LocalFile;
            /// <summary>
            /// Text-mode upload state. It is set when a chunk ends in byte 13; that byte is held
            /// back and sent at the front of the next chunk, so a 13,10 pair split across two reads
            /// still collapses to 10.
            /// </summary>
            internal bool PendingCarriageReturn;
        }

        /// <summary>
        /// Signatures for the events raised by the Raise methods near the end of the class; each
        /// one passes this session as the sender.
        /// </summary>
        internal delegate void AttributesHandler(object sender, AttributesArgs[] e);
        internal delegate void ProgressHandler(object sender, ProgressArgs e);
        internal delegate void RemoteDataHandler(object sender, RemoteDataArgs e);
        internal delegate void AttributesItemHandler(object sender, AttributesArgs e);
        internal delegate void LoopHandler(object sender, LoopArgs e);
        internal delegate void ListItemsHandler(object sender, ListItemsArgs e);
        internal delegate void DoneHandler(object sender, DoneArgs e);
        internal delegate void ConnectedHandler(object sender, ConnectedArgs e);
        internal delegate void ConnectedHandlerBase(object sender, ConnectedArgs e);
        internal delegate void FingerPrintHandler(object sender, FingerPrintArgs e);
        internal delegate void StateChangedHandler(object sender, StateChangedArgs e);
        internal delegate void CryptoInformationHandler(object sender, CryptoInformationArgs e);

        /// <summary>
        /// Static StringTable values. They are appended to the registry key path in the license
        /// checks and passed to the A object that ShowLicenseNotice and the gated methods build.
        /// </summary>
        internal static string LicenseKey=StringTable.CachedText166();
        internal static string LicenseUrl=StringTable.CachedText167();
        internal string ClientIdentity = StringTable.CachedText32();

        /// <summary>
        /// Set only by the constructor or by LicenseCode once a signature and age check passes.
        /// While it is false, each gated method runs the registry check before doing its work.
        /// </summary>
        internal bool IsLicensed;
        internal object Tag;
        /// <summary>
        /// Length returned by NegotiateAlgorithms. Cipher calls receive it multiplied by 8, and key
        /// derivation takes it as the minimum amount of material to produce.
        /// </summary>
        private int keyLength;
        internal Encoding TextEncoding = Encoding.UTF8;
        /// <summary>
        /// Connect recomputes these values from DefaultPacket. MaxReceiveSize, DefaultPacket*2,
        /// becomes the local window. DefaultWindow, DefaultPacket capped at 32768, is the level
        /// below which a window adjust is sent. With the default 32768, the window is 65536 and an
        /// adjust is sent once it drops below 32768.
        /// </summary>
        internal int MaxReceiveSize = 65535;
        internal int DefaultWindow = 32768;
        internal int DefaultPacket = 32768;
        /// <summary>
        /// Exchange hash of the first key exchange. It is assigned only while null, so later
        /// exchanges keep it, and it is mixed into the derived keys and into the data signed for
        /// public key authentication.
        /// </summary>
        private byte[] sessionId;
        private SocksSocket socket;
        /// <summary>
        /// Starts as a SessionBase and is replaced by a CipherChannel in ExchangeVersion, with
        /// CompressionMode and ExchangeStep carried over. Code that runs after the version exchange
        /// casts it to CipherChannel.
        /// </summary>
        private SessionBase transport;
        /// <summary>
        /// Only the upload loop in DispatchPacket reads this flag: when it is false, one write is
        /// sent per status reply instead of filling the window. Connect resets it to true, and
        /// ExchangeVersion clears it for some server identifications.
        /// </summary>
        internal bool IsUsingPty = true;
        /// <summary>
        /// Elapsed and TransferRate use the difference between these two times. Transfer starts
        /// reset both to now, and RaiseProgress moves LastActivityTime forward.
        /// </summary>
        internal DateTime ConnectStartTime;
        internal DateTime LastActivityTime;

        internal long BytesTransferred;
        /// <summary>
        /// Throttle step added to ThrottleBudget by each 100 ms ThrottleTick; 0 disables
        /// throttling. BandwidthLimit exposes it multiplied by 10.
        /// </summary>
        internal long BytesPerTick;
        internal short KeepAliveSeconds;
        internal string ServerSoftwareName;
        internal string ServerVersionText;
        internal string ClientVersionText;
        internal string ClientBanner;
        /// <summary>
        /// Response bytes for keyboard prompts. SendAuthRequest loads it with Password and a 0 byte
        /// before the keyboard request, and OnInfoRequest draws from it for each prompt.
        /// </summary>
        internal MessageBuffer KeyboardResponses;
        internal byte[] ReceiveBuffer;
        internal string ServerBanner;
        internal string CurrentPath;
        private DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);
        internal string RemoteDirectory = StringTable.CachedText32();
        internal TransferDirection TransferMode = TransferDirection.FullListing;
        /// <summary>
        /// When true, operations create a fresh CompletionEvent before sending and wait on it. Tree
        /// walks switch it off while they run, so the requests the walk issues do not wait, and
        /// switch it back on afterwards.
        /// </summary>
        internal bool IsBlocking;
        internal string LocalPath = StringTable.CachedText32();
        internal string HostName = StringTable.CachedText33();
        internal int HostPort = 22;
        /// <summary>
        /// Seconds before the one-shot timeout timers fire; 0 disables them.
        /// </summary>
        internal short TimeoutSeconds = 30;
        /// <summary>
        /// Requested protocol major version. 0 accepts whatever the server offers, 2 requires 2.x
        /// or 1.99, and 1 requires 1.x with minor 3 or more. ExchangeVersion overwrites it with the
        /// revision that was settled.
        /// </summary>
        internal short ProtocolRevision = 2;
        internal string UserName = StringTable.CachedText32();
        internal string Password = StringTable.CachedText32();
        internal bool IsFirstConnect = true;
        internal bool IsTextMode;
        internal bool IsEnabledFlag = true;
        internal HashMethod HashMethodSetting;
        internal string LastResponseLine;
        internal object SyncLock = new object();
        /// <summary>
        /// TerminalType, TerminalModes, TerminalSpeed and TerminalWidth are copied into the
        /// socket's proxyHost, username, password and proxyPort just before BeginProxyConnect.
        /// </summary>
        internal string TerminalType = StringTable.CachedText32();
        internal int TerminalWidth = 1080;
        /// <summary>
        /// PendingSendResult holds the outstanding BeginProxyReceive result, not a send.
        /// PendingWriteResult holds the BeginSend result, and PendingConnectResult holds the
        /// BeginProxyConnect result.
        /// </summary>
        internal IAsyncResult PendingSendResult;
        internal IAsyncResult PendingWriteResult;
        internal IAsyncResult PendingConnectResult;
        /// <summary>
        /// Copied into socket.act before connecting. When it equals Level.First, ContinueAfterIo
        /// also drops connect completions that come from an earlier connection.
        /// </summary>
        internal Level ChannelOptions;
        internal string TerminalModes = StringTable.CachedText32();
        internal string TerminalSpeed = StringTable.CachedText32();
        /// <summary>
        /// Guards SendKexInit. It is set when our key exchange init is sent and cleared when the
        /// server's new-keys message arrives, so the 2000 ms timer and OnKexInit cannot both send
        /// an init within one exchange.
        /// </summary>
        internal bool IsDisconnecting;

        /// <summary>
        /// receiveTimer is replaced after every receive. sendTimer covers the connect and the sends
        /// made during the version exchange and closing stages. Each new timer gets a TimerContext
        /// carrying a fresh timerGeneration.
        /// </summary>
        private Timer receiveTimer;
        private Timer sendTimer;
        private Timer keepAliveTimer;
        private long timerGeneration;

        /// <summary>
        /// Holds the timer started after the version exchange. It sends our key exchange init after
        /// 2000 ms if the server's init has not triggered one first, and KexInitTimerTick disposes
        /// it on its first run.
        /// </summary>
        internal Timer TimerKeepAlive;
        /// <summary>
        /// ThrottleBudget grows by BytesPerTick every tick and ThrottleUsed counts the bytes
        /// requested or sent. When a chunk would exceed the budget, it is cut to the remainder and
        /// ThrottleEngaged (download) or ThrottlePending (upload) is set, so ThrottleTick resumes
        /// the transfer.
        /// </summary>
        internal Timer ThrottleTimer;
        internal bool ThrottleEngaged;
        internal bool ThrottlePending;
        internal long ThrottleBudget;
        internal long ThrottleUsed;
        /// <summary>
        /// True between OpenFile and CloseFile. Reads and writes then use the open handle, and each
        /// reply completes the call instead of continuing a transfer.
        /// </summary>
        internal bool IsTransferOpen;
        internal byte[] LastReadData;
        /// <summary>
        /// Incremented for every BeginProxyConnect, BeginProxyReceive and BeginSend and passed as
        /// the async state. Connect resets it to 0, so callbacks left over from a previous
        /// connection carry larger values and are dropped by the AsyncState &gt; RequestCounter
        /// checks.
        /// </summary>
        internal int RequestCounter;
        /// <summary>
        /// Non-null while a tree walk runs. RaiseDone and RaiseAttributesList then feed results
        /// back into the walk instead of raising Done or AttributesListReceived.
        /// </summary>
        internal ChannelState CurrentTransfer;
        /// <summary>
        /// Key material for public key authentication. Connect requires Credentials.State whenever
        /// AuthMethod includes PublicKey, and the auth code reads its MessageType, WriteRecord and
        /// Derive.
        /// </summary>
        internal HandshakeReader Credentials = new HandshakeReader();
        internal SecurityMode AuthMethod = SecurityMode.Password;
        /// <summary>
        /// IsFirstAuthPending makes the first request a CachedText114 probe. HandleAuthResult sets
        /// the Pending flags from the server's method list, and SendAuthRequest sends each kind at
        /// most once per connection, recorded in the Sent flags.
        /// </summary>
        internal bool IsFirstAuthPending;
        internal bool IsPasswordAuthPending;
        internal bool IsKeyAuthPending;
        internal bool IsKeyboardAuthPending;
        /// <summary>
        /// Decides whether a type 60 message goes to OnPublicKeyOk (key offer outstanding) or to
        /// OnInfoRequest (keyboard prompts).
        /// </summary>
        internal bool IsKeyAuthResponding;
        internal bool IsPasswordAuthSent;
        internal bool IsKeyAuthSent;
        internal bool IsKeyboardAuthSent;
        internal bool IsCancelled;
        private ProtocolStage2 stage;
        /// <summary>
        /// Channel payload not yet consumed. It holds SFTP bytes waiting for ParsePacket, and
        /// Receive and ReceiveText return from it.
        /// </summary>
        private MessageBuffer channelData = new MessageBuffer();
        /// <summary>
        /// Raw bytes from the socket, waiting to be split into SSH packets or, during the version
        /// exchange, scanned for the identification line.
        /// </summary>
        private MessageBuffer incoming = new MessageBuffer();
        /// <summary>
        /// sendBuffer holds the bytes of the one BeginSend in flight. Packets written meanwhile
        /// stay in outgoingQueue until HandleSendCompleted moves them over, so sends never overlap.
        /// </summary>
        private MessageBuffer outgoingQueue = new MessageBuffer();
        private MessageBuffer sendBuffer = new MessageBuffer();
        /// <summary>
        /// versionExchange keeps both identification lines, each preceded by its length.
        /// SendKexInit copies it into exchangeHash, which then gathers the init payloads, the host
        /// key and the exchanged values that OnKexReply hashes.
        /// </summary>
        private MessageBuffer versionExchange;
        private MessageBuffer exchangeHash;
        /// <summary>
        /// Destination of ReadFile chunks and source of in-memory upload data.
        /// </summary>
        internal MessageBuffer ReceiveQueue;
        /// <summary>
        /// Receive buffer handed to every BeginProxyReceive; each completed read is appended from
        /// it to incoming.
        /// </summary>
        private byte[] socketBuffer = new byte[32800];
        internal AutoResetEvent CompletionEvent;
        /// <summary>
        /// Channel bookkeeping from the open confirmation. remoteWindow is the credit the server
        /// granted: FlushChannelData spends it and OnWindowAdjust adds to it. maxPacketSize caps
        /// each data message and sizes upload chunks. localWindow tracks our receive credit.
        /// </summary>
        private int remoteChannel;
        private long localWindow = 32768;
        private long remoteWindow;
        /// <summary>
        /// Bytes queued by Send until the remote window and packet size let them out.
        /// </summary>
        private MessageBuffer pendingChannelData = new MessageBuffer();
        private long maxPacketSize;
        /// <summary>
        /// Value last passed to SetState. Operations compare it directly, for example to Uploading
        /// or Downloading, while the State getter ignores it.
        /// </summary>
        private SessionState state = SessionState.Disconnected;
        internal Exception LastException;
        /// <summary>
        /// Server-specific behaviours chosen in ExchangeVersion from the server identification.
        /// usesDelayedCompression feeds CipherChannel.DelayedCompression. isLenientServer lets an
        /// upload continue after a failed stat. skipsServiceAccept ignores type 6 once a key
        /// request was sent. limitsPipelining caps upload writes. signatureFlavor is passed to
        /// Credentials.State.Derive.
        /// </summary>
        private bool usesDelayedCompression;
        private bool isLenientServer;
        private bool skipsServiceAccept;
        private bool limitsPipelining;
        private int signatureFlavor;
        internal string RemoteSourcePath = StringTable.CachedText32();
        internal string RemoteTargetPath = StringTable.CachedText32();
        /// <summary>
        /// Read or write requests sent and not yet answered. Downloads keep fewer than five in
        /// flight, and upload completion waits for it to reach zero.
        /// </summary>
        private int outstandingRequests;
        /// <summary>
        /// Set through NegotiateAlgorithms. When set, any message other than types 0 and 20 that
        /// arrives before the server's init aborts the connection, and both sequence numbers
        /// restart at the new-keys step.
        /// </summary>
        private bool strictKex;
        /// <summary>
        /// EnsureReady refuses any operation unless this equals Connected.
        /// </summary>
        internal SessionState PreviousState = SessionState.Connected;
        private bool nonKexMessageSeen;
        private bool kexInitReceived;
        /// <summary>
        /// SFTP packet being assembled by ParsePacket. The reply handlers read its Data directly.
        /// </summary>
        private SftpPacket currentPacket;
        internal PendingRequest PendingRequestKind;
        internal TransferState ActiveTransfer;
        /// <summary>
        /// Id written into the next request. It starts at a random value when the subsystem starts,
        /// and CheckRequestId advances it for each reply it checks.
        /// </summary>
        private long requestId;
        internal string LastOperationResult = StringTable.CachedText32();
        internal bool IsResume;
        internal bool IsUpload;
        /// <summary>
        /// Lets RaiseDisconnected fire only once per connection; Connect sets it back to true.
        /// </summary>
        private bool canRaiseDisconnected = true;

        /// <summary>
        /// Reads a license string from the application settings and sets IsLicensed if its
        /// signature and time stamp pass. A failure to read the setting is kept in readError and
        /// leaves IsLicensed false; a valid signature with a bad age throws instead. Then it resets
        /// socket, transport, state and stage, gives KeyboardResponses a 0 byte and fills the name
        /// and banner strings that SendKexInit sends.
        /// </summary>
        internal SftpSession()
        {
            string setting=StringTable.CachedText32();
            Exception readError=null;
            try
            {
                System.Configuration.AppSettingsReader reader=new System.Configuration.AppSettingsReader();
                setting=(string)reader.GetValue(StringTable.CachedText34(), Type.GetType(StringTable.CachedText35()));
            }
            catch(Exception e)
            {
                readError=e;
            }
            string stamp, signature;
            int separator;
            long age;
            DateTime now;

            if(readError==null)
            {
                // The setting is split at CachedText36; if the separator is missing or at index 0,
                // the check is skipped without error.
                separator=setting.IndexOf(StringTable.CachedText36());
                if(separator>0)
                {
                    stamp=setting.Substring(0, separator-1).Trim();
                    signature=setting.Substring(separator+1).Trim();

                    // The signature part must equal the Base64 HmacSha1Prf tag of CachedText37
                    // followed by the stamp, encoded as ASCII.
                    if(Convert.ToBase64String(new HmacSha1Prf().ComputeTag(Encoding.ASCII.GetBytes((StringTable.CachedText37()+stamp).ToCharArray())))==signature)
                    {
                        now=DateTime.Now;
                        // The stamp is parsed as a DateTime tick count. Its age relative to now
                        // must be between 0 and 26784003750000 ticks, otherwise the constructor
                        // throws LicenseInvalidException.
                        age=now.Ticks-Convert.ToInt64(stamp);
                        if(age>26784003750000 || age<0)
                            throw new LicenseInvalidException(StringTable.CachedText38());
                        IsLicensed=true;
                    }
                }
            }

            this.socket=null;
            this.transport=new SessionBase();
            // state already starts as Disconnected, so SetState sees no change here and raises no
            // StateChanged event.
            this.SetState(SessionState.Disconnected);
            this.stage=ProtocolStage2.Closed;

            this.KeyboardResponses=new MessageBuffer();
            this.KeyboardResponses.A((byte)0);

            // Equal times make Elapsed zero, so TransferRate returns 0 until a transfer reports
            // progress.
            this.LastActivityTime=this.ConnectStartTime=DateTime.Now;

            this.ApplyVersionName();
            this.InitServerVersionText();
            this.InitClientVersionText();
            this.InitClientBanner();
        }

        /// <summary>
        /// Time between the start of the current transfer and its last progress report, not the
        /// time since connecting.
        /// </summary>
        internal TimeSpan Elapsed
        {
            get { return(this.LastActivityTime-this.ConnectStartTime); }
        }

        /// <summary>
        /// Average bytes per second: BytesTransferred divided by the elapsed seconds and truncated.
        /// For example, 1000000 bytes over 4 seconds gives 250000. Zero elapsed time returns 0
        /// instead of dividing.
        /// </summary>
        internal long TransferRate
        {
            get
            {
                if(this.Elapsed.TotalSeconds>0)
                    return((long)(this.BytesTransferred/this.Elapsed.TotalSeconds));
                return(0);
            }
        }

        /// <summary>
        /// Per-second view of BytesPerTick, since ThrottleTick adds BytesPerTick every 100 ms.
        /// Setting 1005 stores 100, so the stored limit rounds down to a multiple of 10.
        /// </summary>
        internal long BandwidthLimit
        {
            get { return(this.BytesPerTick*10); }
            set { this.BytesPerTick=value/10; }
        }

        /// <summary>
        /// Setting a different value disposes the old timer and starts KeepAliveTick with that many
        /// seconds as both due time and period. The tick sends only while the stage is Ready, so
        /// the timer can safely run across disconnects.
        /// </summary>
        internal short KeepAlive
        {
            get { return(this.KeepAliveSeconds); }
            set
            {
                if(value!=this.KeepAliveSeconds)
                {
                    this.KeepAliveSeconds=value;

                    if(this.keepAliveTimer!=null)
                    {
                        this.keepAliveTimer.Change(-1, -1);
                        this.keepAliveTimer.Dispose();
                        this.keepAliveTimer=null;
                    }
                    // For example, 30 makes the first keep-alive go out 30000 ms after the setter
                    // runs and then every 30000 ms.
                    this.keepAliveTimer=new Timer(new TimerCallback(KeepAliveTick), this, this.KeepAliveSeconds*1000, this.KeepAliveSeconds*1000);
                }
            }
        }

        /// <summary>
        /// Stored in transport.ExchangeStep, which ExchangeVersion carries over to the new
        /// CipherChannel. SendKexInit offers CachedText96 when it is non-zero and CachedText97 when
        /// it is 0, and OnNewKeys passes it to StartCompression.
        /// </summary>
        internal int CompressionLevel
        {
            get { return(this.transport.ExchangeStep); }
            set { this.transport.ExchangeStep=value; }
        }

        /// <summary>
        /// Stored in transport.CompressionMode. The setter refreshes ServerSoftwareName, which
        /// SendKexInit writes twice into the init payload.
        /// </summary>
        internal ServerVersion VersionMode
        {
            get { return(this.transport.CompressionMode); }
            set
            {
                this.transport.CompressionMode=value;
                this.ApplyVersionName();
            }
        }

        internal SessionState State
        {
            get { return(this.MapStage(this.stage)); }
        }

        /// <summary>
        /// Collapses a protocol stage into the three connection states. Closed, TimedOut and
        /// ClosingDelayed read as Disconnected, the handshake stages as Connecting, and Ready and
        /// DataDone as Connected. Any stage not listed, ResolvingHome included, falls to the
        /// default, Disconnected.
        /// </summary>
        internal SessionState MapStage(ProtocolStage2 value)
        {
            switch(value)
            {
                case ProtocolStage2.Closed:
                case ProtocolStage2.TimedOut:
                    return(SessionState.Disconnected);
                case ProtocolStage2.SocketConnecting:
                case ProtocolStage2.ExchangingVersion:
                case ProtocolStage2.Negotiating:
                case ProtocolStage2.Authenticating:
                case ProtocolStage2.AuthFailed:
                case ProtocolStage2.OpeningSubsystem:
                case ProtocolStage2.OpeningData:
                case ProtocolStage2.SubsystemStarted:
                    return(SessionState.Connecting);
                case ProtocolStage2.ClosingDelayed:
                    return(SessionState.Disconnected);
                case ProtocolStage2.Ready:
                case ProtocolStage2.DataDone:
                    return(SessionState.Connected);
                default:
                    return(SessionState.Disconnected);
            }
        }

        /// <summary>
        /// Applies the constructor's license check to a code supplied by the caller. A code with no
        /// usable separator or a wrong signature leaves IsLicensed unchanged and raises no error. A
        /// correct signature with an age outside 0..26784003750000 ticks throws
        /// LicenseInvalidException.
        /// </summary>
        internal string LicenseCode
        {
            set
            {
                string code=value;
                string stamp, signature;
                int separator=code.IndexOf(StringTable.CachedText36());
                if(separator>0)
                {
                    stamp=code.Substring(0, separator-1).Trim();
                    signature=code.Substring(separator+1).Trim();
                    HmacSha1Prf prf=new HmacSha1Prf();
                    byte[] data=Encoding.ASCII.GetBytes((StringTable.CachedText37()+stamp).ToCharArray());
                    if(Convert.ToBase64String(prf.ComputeTag(ref data))==signature)
                    {
                        long age=DateTime.Now.Ticks-Convert.ToInt64(stamp);
                        if(age>26784003750000 || age<0)
                            throw new LicenseInvalidException(StringTable.CachedText38());
                        IsLicensed=true;
                    }
                }
            }
        }

        /// <summary>
        /// Describes the stage-derived state, so it only ever returns the Disconnected, Connecting
        /// or Connected text.
        /// </summary>
        internal string StateText()
        {
            return(this.DescribeState(this.MapStage(this.stage)));
        }
        
        /// <summary>
        /// Maps a SessionState to a display string from StringTable. FileAccess and any other
        /// unlisted value get the default text.
        /// </summary>
        internal string DescribeState(SessionState value)
        {
            switch(value)
            {
                case SessionState.Disconnected:
                    return(StringTable.CachedText39());
                case SessionState.Connecting:
                    return(StringTable.CachedText40());
                case SessionState.Connected:
                    return(StringTable.CachedText41());
                case SessionState.Executing:
                    return(StringTable.CachedText42());
                case SessionState.Downloading:
                    return(StringTable.CachedText43());
                case SessionState.Uploading:
                    return(StringTable.CachedText44());
                default:
                    return(StringTable.CachedText45());
            }
        }

        /// <summary>
        /// Closes the socket and ignores any exception, including the one raised when no socket has
        /// been created yet.
        /// </summary>
        private void CloseSocket()
        {
            try{this.socket.Close();}catch(Exception){}
        }

        /// <summary>
        /// Raises StateChanged with the new and old values only when the value actually changes, so
        /// repeated calls with the same state stay silent.
        /// </summary>
        private void SetState(SessionState value)
        {
            SessionState newState=value;
            SessionState oldState=this.state;
            if(newState!=this.state)
            {
                this.state=newState;
                this.RaiseStateChanged(newState, oldState);
            }
        }

        /// <summary>
        /// BeginSend callback; it holds SyncLock while the send is finished.
        /// </summary>
        private void OnSendCompleted(IAsyncResult result)
        {
            lock(this.SyncLock)
                this.HandleSendCompleted(result);
        }

        /// <summary>
        /// Ends the completed send, then, under the session lock shared with SendPacket, calls
        /// sendBuffer.B(). If outgoingQueue.A() is positive, the queued bytes are copied into
        /// sendBuffer and the next send starts, and the method returns. ContinueAfterIo runs only
        /// once nothing is queued, and only if the session is not Closed.
        /// </summary>
        private void HandleSendCompleted(IAsyncResult result)
        {
            try{this.socket.EndSend(result);}catch(Exception){}
            
            lock(this)
            {
                this.sendBuffer.B();

                if(this.outgoingQueue.A()>0)
                {
                    this.sendBuffer.A(ref this.outgoingQueue.xu, this.outgoingQueue.xv, this.outgoingQueue.A());
                    this.outgoingQueue.B();
                    this.BeginSendBuffer();
                    return;
                }
            }

            if(this.stage!=ProtocolStage2.Closed)
                this.ContinueAfterIo(result);
        }

        /// <summary>
        /// Ends the proxy connect. On failure it records the error, closes the stage, raises
        /// Connected with the error and releases a waiting Connect. On success ContinueAfterIo
        /// starts the version exchange.
        /// </summary>
        private void OnConnected(IAsyncResult result)
        {
            try{this.socket.EndProxyConnect(result);}
            catch(Exception e)
            {
                this.LastException=e;
                this.SetState(SessionState.Disconnected);
                this.stage=ProtocolStage2.Closed;
                this.RaiseConnected(e);
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return;                
            }
            
            if(this.stage!=ProtocolStage2.Closed)
                this.ContinueAfterIo(result);
        }

        /// <summary>
        /// Continuation after a connect or send completes, chosen by stage. After SocketConnecting
        /// it arms the receive timeout and posts the first receive. In ClosingDelayed it closes the
        /// socket. Other stages only clear PendingWriteResult. Errors before Ready close the
        /// session and are reported through Connected; errors from Ready on are rethrown after the
        /// waiter is released.
        /// </summary>
        private void ContinueAfterIo(IAsyncResult result)
        {
            // sendTimer is forgotten without being disposed. On the SocketConnecting path, the
            // receive timer created below takes a newer generation, so HandleTimeout ignores the
            // old timer's tick.
            this.sendTimer=null;

            try
            {
                switch(this.stage)
                {
                    case ProtocolStage2.SocketConnecting:
                        this.stage=ProtocolStage2.ExchangingVersion;
                        this.SetState(SessionState.Connecting);
                        if(this.TimeoutSeconds>0)
                        {
                            if(this.receiveTimer!=null)
                            {
                                try{this.receiveTimer.Dispose();}
                                catch(Exception){}
                            }

                            TimerCallback callback=new TimerCallback(TimeoutTick);
                            TimerContext context;
                            // A fresh generation makes the tick of any earlier timer stale.
                            context.Generation=++this.timerGeneration;
                            context.Owner=this;
                                                    
                            if(this.receiveTimer!=null)
                            {
                                try{this.receiveTimer.Dispose();
                                    this.receiveTimer=null;}
                                catch(Exception){}
                            }

                            // One-shot timer: the period of -1 means it fires once, after
                            // TimeoutSeconds*1000 ms. Each completed receive replaces it, so it
                            // fires only after that long without incoming data.
                            this.receiveTimer=new Timer(callback, context, this.TimeoutSeconds*1000, -1);
                        }
                        try
                        {
                            if(this.PendingSendResult!=null)
                            {
                                // A receive still pending is ended first. If the completing
                                // operation's state is above RequestCounter, it came from before
                                // the last Connect reset, and nothing new is posted.
                                try{this.socket.EndProxyReceive(this.PendingSendResult);}
                                catch(Exception){}
                                if(((int)result.AsyncState)>this.RequestCounter) return;
                                this.PendingSendResult=null;
                            }
                            try{if(this.ChannelOptions==Level.First && ((int)result.AsyncState)>this.RequestCounter) return;}
                            catch(Exception){}
                            // First read of the server's identification line. RequestCounter++
                            // passes the current value as the async state used by the staleness
                            // checks.
                            this.PendingSendResult=this.socket.BeginProxyReceive(this.socketBuffer, 0, this.socketBuffer.Length, SocketFlags.None, 
                                new AsyncCallback(this.OnReceived), this.RequestCounter++);
                        }
                        catch(Exception)
                        {
                        }
                        break;
                    case ProtocolStage2.ClosingDelayed:
                        this.CloseSocket();
                        this.stage=ProtocolStage2.Closed;
                        this.SetState(SessionState.Disconnected);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        break;
                    default:
                        try
                        {
                            this.PendingWriteResult=null;
                        }
                        catch(Exception){}
                        break;
                }
            }
            catch(Exception e)
            {
                this.CloseSocket();

                this.LastException=e;
                // The stage decides who learns of the failure. Before Ready the Connected event
                // carries it; from Ready on it is rethrown to the code that completed the I/O.
                if(this.stage<ProtocolStage2.Ready)
                {
                    if(this.stage!=ProtocolStage2.Closed)
                    {
                        this.stage=ProtocolStage2.Closed;
                        this.SetState(SessionState.Disconnected);

                        this.RaiseConnected(e);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                    }
                }
                else
                {
                    this.stage=ProtocolStage2.Closed;
                    this.SetState(SessionState.Disconnected);

                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();

                    throw;
                }
            }
        }

        /// <summary>
        /// Receive callback. Under SyncLock it drops results from an earlier connection and hands
        /// the rest to HandleReceive.
        /// </summary>
        private void OnReceived(IAsyncResult result)
        {
            lock(this.SyncLock)
            {
                if((int)result.AsyncState>this.RequestCounter) return;
                this.HandleReceive(result, false);
            }
        }

        /// <summary>
        /// Handles one completed receive, or, with buffered true, bytes already held in incoming.
        /// During ExchangingVersion it waits for the identification line; later it splits incoming
        /// into SSH packets and passes each to HandleMessage. Unless the session is Closed, it then
        /// re-arms the receive timeout and posts the next receive. signal collects whether a
        /// handler asked for the blocking waiter to be woken.
        /// </summary>
        private void HandleReceive(IAsyncResult result, bool buffered)
        {
            bool signal=false;
            // Starts at 1 so the buffered path, which reads nothing from the socket, still passes
            // the received>0 checks.
            int received=1;

            try
            {
                ProtocolStage2 current=this.stage;
                if(current==ProtocolStage2.Closed)
                    return;
                if(current==ProtocolStage2.ExchangingVersion)
                {
                    try
                    {
                        this.PendingSendResult=null;
                        received=this.socket.EndProxyReceive(result);
                    }
                    catch(Exception){}

                    if(((int)result.AsyncState)>this.RequestCounter)
                        return;
                    // Zero bytes during the version exchange means the peer closed the connection.
                    // It is recorded as SocketException(10054) and thrown into the catch below,
                    // which reports it through Connected.
                    if(received==0)
                    {
                        this.LastException=new SocketException(10054);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        throw this.LastException;
                    }

                    this.incoming.A(ref this.socketBuffer, 0, received);
                    // ExchangeVersion returns 0 until a whole line has arrived. The stage then
                    // stays ExchangingVersion, and the next receive appends more bytes.
                    if(this.ExchangeVersion(received)!=0)
                    {
                        // Our own key exchange init goes out 2000 ms later through
                        // KexInitTimerTick, unless the server's init arrives first and OnKexInit
                        // sends it.
                        this.TimerKeepAlive=new Timer(new TimerCallback(KexInitTimerTick), this, 2000, 1);
                        if(this.ProtocolRevision==1 && this.VersionMode>=ServerVersion.Legacy)
                        {
                            this.LastException=new ProtocolException(StringTable.CachedText46());
                            if(this.CompletionEvent!=null)
                                this.CompletionEvent.Set();
                            throw this.LastException;
                        }

                        this.stage=ProtocolStage2.Negotiating;
                        this.SetState(SessionState.Connecting);

                        // Bytes after the identification line may already hold the server's first
                        // packet, so they are parsed now with buffered true instead of waiting for
                        // more data.
                        if(this.incoming.A()>0)
                        {
                            this.HandleReceive(result, true);
                            return;
                        }
                    }
                }
                else
                {
                    if(!buffered)
                    {
                        try
                        {
                            received=this.socket.EndProxyReceive(result);
                        }
                        catch(ObjectDisposedException)
                        {
                            //the connection was canceled
                            return;
                        }
                        catch(SocketException)
                        {
                            // A socket error is treated like an orderly close and handled by the
                            // received<=0 path below.
                            received=0;
                        }
                        catch(Exception error)
                        {
                            // Any other error is written to the console and the method returns
                            // without posting a new read, which ends the receive loop for this
                            // connection.
                            Console.WriteLine(StringTable.CachedText47()+error.Message);
                            return;
                        }
                    
                        if(((int)result.AsyncState)>this.RequestCounter)
                            return;
                        this.PendingSendResult=null;
                        if(received<=0)
                        {
                            //Socket dead, connection closed
                            if(this.stage!=ProtocolStage2.Closed)
                                this.LastException=new SocketException(10054);
                            // Disconnected fires here even before Ready. The rethrow below then
                            // enters the catch, which moves the stage to Closed and, before Ready,
                            // also raises Connected.
                            this.SetState(SessionState.Disconnected);
                            this.RaiseDisconnected(this.LastException);

                            try{this.socket.Close();}
                            catch(Exception){}
                            
                            if(this.CompletionEvent!=null)
                                this.CompletionEvent.Set();
                            if(this.LastException!=null)
                                throw this.LastException;
                            return;
                        }
                    }
                    else
                        received=1;

                    if(received>0 || this.incoming.A()>0)
                    {
                        if(received>0 && !buffered)
                            this.incoming.A(ref this.socketBuffer, 0, received);

                        // One receive can hold several packets or part of one. TryReadPacket
                        // returns false for a partial packet, which stays in incoming until the
                        // next receive completes it.
                        while(this.incoming.A() > 0)
                        {
                            bool hasPacket=false;

                            try
                            {
                                hasPacket=this.transport.TryReadPacket(ref this.incoming);
                            }
                            catch(Exception error)
                            {
                                this.LastException=error;
                                throw;
                            }

                            if(!hasPacket)
                                break;

                            // The value from transport.InBuffer.c() is the message type that
                            // selects the handler; the handler reads the rest of InBuffer.
                            int messageType=this.transport.InBuffer.c();
                            if(this.transport.ProtocolVersion==2)
                            {
                                switch(messageType)
                                {
                                    case 0:
                                    case 20:
                                        break;
                                    default:
                                        this.nonKexMessageSeen=true;
                                        break;
                                }

                                // With strict key exchange, a message of any type other than 0 or
                                // 20 seen before the server's init ends the connection.
                                if(this.strictKex && this.nonKexMessageSeen && !this.kexInitReceived)
                                {
                                    this.LastException=new ProtocolException(StringTable.CachedText48());
                                    if(this.CompletionEvent!=null)
                                        this.CompletionEvent.Set();
                                    throw this.LastException;
                                }

                                // Results are OR-ed, so a wake-up request from an earlier packet
                                // in this receive is not lost when later packets report false.
                                signal|=this.HandleMessage(messageType);
                            }
                            else
                            {
                                this.LastException=new ProtocolException(StringTable.CachedText49());
                                    
                                if(this.CompletionEvent!=null)
                                    this.CompletionEvent.Set();
                                throw this.LastException;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                this.CloseSocket();

                this.LastException=e;
                if(this.stage<ProtocolStage2.Ready)
                {
                    if(this.stage!=ProtocolStage2.Closed)
                    {
                        this.stage=ProtocolStage2.Closed;
                        this.SetState(SessionState.Disconnected);
                        this.RaiseConnected(e);
                        signal=true;
                    }
                }
                else
                {
                    this.stage=ProtocolStage2.Closed;
                    this.SetState(SessionState.Disconnected);
                    if(this.CompletionEvent!=null)
                    {
                        this.CompletionEvent.Set();
                        return;
                    }
                }
            }

            // After a pass without failure the timeout restarts, so TimeoutSeconds measures idle
            // time between receives, not the length of an operation.
            if(this.stage!=ProtocolStage2.Closed)
            {
                if(this.TimeoutSeconds>0)
                {
                    if(this.receiveTimer!=null)
                    {
                        try{this.receiveTimer.Dispose();}
                        catch(Exception){}
                    }

                    TimerCallback callback=new TimerCallback(TimeoutTick);
                    TimerContext context;
                    context.Generation=++this.timerGeneration;
                    context.Owner=this;
                                                    
                    if(this.receiveTimer!=null)
                    {
                        try{this.receiveTimer.Dispose();
                            this.receiveTimer=null;}
                        catch(Exception){}
                    }

                    this.receiveTimer=new Timer(callback, context, this.TimeoutSeconds*1000, -1);
                }

                try
                {
                    if(this.PendingSendResult!=null)
                    {
                        try{this.socket.EndProxyReceive(this.PendingSendResult);}
                        catch(Exception){}
                        this.PendingSendResult=null;
                    }
                    try
                    {
                        // A result from an earlier connection delivers only the pending signal and
                        // does not post a new read.
                        if(((int)result.AsyncState)>this.RequestCounter)
                        {
                            if(signal && this.CompletionEvent!=null)
                                this.CompletionEvent.Set();
                            return;
                        }
                        // Reads are posted only once the version exchange has begun, so a session
                        // still at SocketConnecting does not start one here.
                        if(this.stage>=ProtocolStage2.ExchangingVersion)
                        {
                            this.PendingSendResult=this.socket.BeginProxyReceive(this.socketBuffer, 0, this.socketBuffer.Length, SocketFlags.None,
                                new AsyncCallback(this.OnReceived), this.RequestCounter++);
                        }
                    }
                    catch(SocketException e)
                    {
                        this.LastException=e;
                        this.PendingRequestKind=PendingRequest.None;
                        if(this.stage!=ProtocolStage2.Closed)
                        {
                            this.stage=ProtocolStage2.Closed;
                            this.SetState(SessionState.Disconnected);
                        
                            this.RaiseDisconnected(e);
                            if(this.CompletionEvent!=null)
                                this.CompletionEvent.Set();
                        }
                    }
                }
                catch(Exception){}
            }

            // Wakes a blocking caller when a handler finished an operation during this receive.
            if(signal && this.CompletionEvent!=null)
                this.CompletionEvent.Set();
        }

        /// <summary>
        /// Every KeepAliveSeconds while the stage is Ready, it sends an SFTP packet of type 2 built
        /// by CreatePacket with no further body. DispatchPacket ignores incoming type 2 packets.
        /// </summary>
        private static void KeepAliveTick(object owner)
        {
            SftpSession session=(SftpSession)owner;
            lock(owner)
            {
                if(session.stage==ProtocolStage2.Ready)
                {
                    SftpPacket packet=session.CreatePacket((byte)2);
                    session.SendSftpPacket(packet);
                }
            }
        }

        /// <summary>
        /// Runs every 100 ms while a throttled transfer is active. It adds BytesPerTick to
        /// ThrottleBudget and resumes an upload or download that stopped for lack of budget.
        /// Monitor.TryEnter skips the resume if another thread holds SyncLock, and the flag stays
        /// set for the next tick.
        /// </summary>
        private static void ThrottleTick(object owner)
        {
            SftpSession session=(SftpSession)owner;
            session.ThrottleBudget+=session.BytesPerTick;

            if(session.ThrottlePending && Monitor.TryEnter(session.SyncLock))
            {
                session.ThrottlePending=false;
                session.ContinueUpload();
                Monitor.Exit(session.SyncLock);
            }

            if(session.ThrottleEngaged && Monitor.TryEnter(session.SyncLock))
            {
                session.ThrottleEngaged=false;
                session.ContinueDownload(null);
                Monitor.Exit(session.SyncLock);
            }
        }

        /// <summary>
        /// Fires 2000 ms after the version exchange. It disposes its timer and, if no init has been
        /// sent yet and the channel is not yet encrypted, sends ours.
        /// </summary>
        private static void KexInitTimerTick(object owner)
        {
            SftpSession session=(SftpSession)owner;
            lock(session)
            {
                session.TimerKeepAlive.Dispose();

                if(!session.IsDisconnecting && !session.transport.Encrypted)
                    session.SendKexInit();
            }
        }

        /// <summary>
        /// Timer callback whose owner is the boxed TimerContext. While the session is not Closed,
        /// it hands the tick to HandleTimeout and swallows any error. Once the session is Closed,
        /// it only stops and disposes both timers.
        /// </summary>
        private static void TimeoutTick(object owner)
        {
            lock(owner)
            {
                SftpSession session=(SftpSession)((TimerContext)owner).Owner;
                if(session.stage!=ProtocolStage2.Closed)
                {
                    try{HandleTimeout(owner);}catch(Exception){}
                    return;
                }
            
                if(session.sendTimer!=null)
                {
                    try
                    {
                        session.sendTimer.Change(-1, -1);
                        session.sendTimer.Dispose();
                    }
                    catch(Exception){}
                }

                session.sendTimer=null;
                if(session.receiveTimer!=null)
                {
                    try
                    {
                        session.receiveTimer.Change(-1, -1);
                        session.receiveTimer.Dispose();
                    }
                    catch(Exception){}
                }
            }
        }

        /// <summary>
        /// Acts only for the newest timer generation. It disposes both timers and then, unless
        /// TimeoutSeconds is 0, records a TimeoutException, closes the socket and moves to Closed.
        /// Before Ready the failure is reported through Connected, from Ready on through
        /// Disconnected; the waiting caller is released in both cases.
        /// </summary>
        private static void HandleTimeout(object owner)
        {
            TimerContext context=(TimerContext)owner;
            SftpSession session=(SftpSession)(context.Owner);
            if(context.Generation!=session.timerGeneration)
                return;

            if(session.sendTimer!=null)
            {
                session.sendTimer.Change(-1, -1);
                session.sendTimer.Dispose();
            }
            session.sendTimer=null;
            if(session.receiveTimer!=null)
            {
                session.receiveTimer.Change(-1, -1);
                session.receiveTimer.Dispose();
            }
            session.receiveTimer=null;

            // If the timeout was switched off after the timer was armed, only the timers are
            // stopped and the connection stays open.
            if(session.TimeoutSeconds==0)
                return;
            
            bool wasOpen=false;
            if(session.stage!=ProtocolStage2.Closed)
                wasOpen=true;

            session.sendTimer=null;
            session.receiveTimer=null;
            session.LastException=new SolvaFen.Exceptions.SFTP.TimeoutException(StringTable.CachedText50());
            session.CloseSocket();

            if(session.stage<ProtocolStage2.Ready)
            {
                if(session.stage!=ProtocolStage2.Closed)
                {
                    session.stage=ProtocolStage2.Closed;
                    session.SetState(SessionState.Disconnected);
                    session.RaiseConnected(session.LastException);
                }
            }
            else
            {
                session.stage=ProtocolStage2.Closed;
                session.SetState(SessionState.Disconnected);
                if(wasOpen)
                    session.RaiseDisconnected(session.LastException);
            }

            if(session.CompletionEvent!=null)
                session.CompletionEvent.Set();
        }

        /// <summary>
        /// Makes sure a local directory exists and returns false if it cannot be created. With
        /// recursive set and a direct create failing, it drops one trailing CachedText51, creates
        /// the parent first and then retries the path once without recursion. It gives up when the
        /// separator is at index 2 and the character at index 1 equals CachedText52.
        /// </summary>
        private bool EnsureLocalDirectory(string path, bool recursive)
        {
            if(Directory.Exists(path)) return(true);

            bool created=true;
            try{Directory.CreateDirectory(path);}
            catch(Exception){created=false;}
            if(created){return(true);}

            if(!recursive)
                return(false);
            if(path.Length>1 && path.EndsWith(StringTable.CachedText51()))
                path=path.Substring(0, path.Length-1);
            int separator=path.LastIndexOf(StringTable.CachedText51());
            if(separator>0)
            {
                if(separator==2 && path.Substring(1, 1)==StringTable.CachedText52())
                    return(false);
                if(!this.EnsureLocalDirectory(path.Substring(0, separator-1), true))
                    return(false);
                return(this.EnsureLocalDirectory(path, false));
            }

            return(false);
        }

        /// <summary>
        /// Reads the local directory LocalRoot plus RelativePath. Each subdirectory except the
        /// CachedText53 and CachedText54 names goes to Directories and each file to Files, as a
        /// path relative to LocalRoot joined with CachedText51. Upload walks call it to seed the
        /// walk and to descend into a directory they are about to create remotely.
        /// </summary>
        private void EnqueueLocalDirectory()
        {
            string path=this.CurrentTransfer.LocalRoot;
            if(this.CurrentTransfer.RelativePath!=null && this.CurrentTransfer.RelativePath!=StringTable.CachedText32())
                path+=this.CurrentTransfer.RelativePath;

            DirectoryInfo folder=new DirectoryInfo(path);
            DirectoryInfo[] directories=folder.GetDirectories();
            FileInfo[] files;
            for(int i=0; i<directories.Length; i++)
            {
                if(directories[i].Name!=StringTable.CachedText53() && directories[i].Name!=StringTable.CachedText54())
                {
                    string entry=this.CurrentTransfer.RelativePath;
                    if(entry!=null && entry.Length>0)
                        entry+=StringTable.CachedText51();
                    entry+=directories[i].Name;
                    this.CurrentTransfer.Directories.a(entry);
                }
            }
            files=folder.GetFiles();
            for(int i=0; i<files.Length; i++)
            {
                string entry=this.CurrentTransfer.RelativePath;
                if(entry!=null && entry.Length>0)
                    entry+=StringTable.CachedText51();
                entry+=files[i].Name;
                this.CurrentTransfer.Files.a(entry);
            }
        }

        /// <summary>
        /// Drives the tree walk. StepLoop returns true when it handled an entry without starting a
        /// request, so the loop continues. It returns false when a request is outstanding, whose
        /// completion re-enters through RaiseDone, or when the walk has ended.
        /// </summary>
        internal void ContinueLoop(Exception error)
        {
            do
            {
            } while(this.StepLoop(ref error));
        }

        /// <summary>
        /// Advances the current walk by one entry; error is the outcome of the request that just
        /// finished. Upload walks (Operation 2) take files before directories and create each
        /// directory remotely. The other walks take files, then directories to list, then links,
        /// and a delete walk finally removes the directories it listed.
        /// </summary>
        internal bool StepLoop(ref Exception error)
        {
            if(this.CurrentTransfer.LinkPass!=0 && error==null)
                this.CurrentTransfer.Files.E();

            // A failure outside a link attempt is offered to LoopError. A handler that clears
            // failed.Error lets the walk skip the entry and continue; otherwise the walk stops.
            if(this.CurrentTransfer.LinkPass==0 && error!=null)
            {
                LoopArgs failed=new LoopArgs(this.CurrentTransfer.Source, this.CurrentTransfer.Target, this.CurrentTransfer.Kind, false, error);
                this.RaiseLoopError(failed);
                if(failed.Error!=null)
                {
                    this.LastException=failed.Error;
                    // CurrentTransfer is cleared before RaiseDone, so RaiseDone raises Done with
                    // the original error instead of re-entering the walk.
                    this.CurrentTransfer=null;
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(error);
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    return(false);
                }
            }

            // Upload walk: remote paths use CachedText55 and local paths CachedText51 as the
            // separator, and both roots are normalised with Replace before the relative path is
            // appended.
            if(this.CurrentTransfer.Operation==2)
            {
                if(this.CurrentTransfer.Files.A()>0)
                {
                    string file=this.CurrentTransfer.Files.E();
                    if(file!=null && file.Length>0)
                    {
                        string remote=this.CurrentTransfer.RemoteRoot.Replace(StringTable.CachedText51(), StringTable.CachedText55());
                        string local=this.CurrentTransfer.LocalRoot.Replace(StringTable.CachedText55(), StringTable.CachedText51());
                        remote+=file.Replace(StringTable.CachedText51(), StringTable.CachedText55());
                        LoopArgs item=new LoopArgs(local+file.Replace(StringTable.CachedText55(), StringTable.CachedText51()), remote, LoopMode.File, false, null);
                        this.RaiseLoopItem(item);
                        // Unless a LoopItem handler sets Succeeded, the file is uploaded from
                        // item.Host (the local path) to item.Port (the remote path). The walk then
                        // pauses until that upload's Done re-enters it.
                        if(!item.Succeeded)
                        {
                            this.Upload(item.Host, item.Port);
                            return(false);
                        }
                    }
                    // A skipped or empty entry returns true, so ContinueLoop moves straight to the
                    // next one.
                    error=null;
                    return(true);
                }

                if(this.CurrentTransfer.Directories.A()>0)
                {
                    string directory=this.CurrentTransfer.Directories.E().Replace(StringTable.CachedText51(), StringTable.CachedText55());
                    // Each separator found in the relative path lowers depth by one, stopping at
                    // 0. For example, MaxDepth 5 and a path with two separators leave 3; five or
                    // more separators leave 0.
                    int depth=this.CurrentTransfer.MaxDepth;
                    if(depth>0)
                    {
                        string rest=directory;
                        while(depth>0 && rest.Length>0)
                        {
                            try
                            {
                                int index=rest.IndexOf(StringTable.CachedText55());
                                if(index>=0)
                                {
                                    depth--;
                                    rest=rest.Substring(index+1);
                                }
                                else
                                    rest=StringTable.CachedText32();
                            }
                            catch(Exception)
                            {
                                break;
                            }
                        }
                    }
                    else
                        depth=1;

                    // A depth of 0 means the directory is beyond the limit, so it is dropped
                    // without being created.
                    if(depth>0)
                    {
                        this.CurrentTransfer.RelativePath=directory;
                        string remote=this.CurrentTransfer.RemoteRoot.Replace(StringTable.CachedText51(), StringTable.CachedText55());
                        remote+=directory.Replace(StringTable.CachedText51(), StringTable.CachedText55());
                        LoopArgs item=new LoopArgs(this.CurrentTransfer.LocalRoot.Replace(StringTable.CachedText55(), StringTable.CachedText51())+directory.Replace(StringTable.CachedText55(), StringTable.CachedText51()), remote, this.CurrentTransfer.LinkPass>0?LoopMode.Link:LoopMode.Directory, false, null);
                        this.RaiseLoopItem(item);
                        if(!item.Succeeded)
                        {
                            // Children are queued only when another level is allowed. The
                            // directory itself is then created remotely, and the walk resumes when
                            // MakeDirectory's Done arrives.
                            if(depth>1 || this.CurrentTransfer.MaxDepth==0)
                                this.EnqueueLocalDirectory();
                            this.MakeDirectory(item.Port);
                            return(false);
                        }
                        error=null;
                        return(true);
                    }
                }

                // When both Files and Directories are empty the upload walk ends with Done;
                // otherwise the loop goes on to the next entry.
                if(this.CurrentTransfer.Files.A()==0 && this.CurrentTransfer.Directories.A()==0)
                {
                    this.CurrentTransfer=null;
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(null);
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                }
                else
                {
                    error=null;
                    return(true);
                }
                return(false);
            }

            // Non-upload walks handle files first, except while a link is being tried as a
            // directory (LinkPass 2). Taking a file resets LinkPass to 0.
            if(this.CurrentTransfer.Files.A()>0 && this.CurrentTransfer.LinkPass<2)
            {
                this.CurrentTransfer.LinkPass=0;
                string file=this.CurrentTransfer.Files.E();
                string remote=this.CurrentTransfer.RemoteRoot+file.Replace(StringTable.CachedText51(), StringTable.CachedText55());
                LoopArgs item=new LoopArgs(this.CurrentTransfer.LocalRoot+file.Replace(StringTable.CachedText55(), StringTable.CachedText51()), remote, LoopMode.File, false, null);
                this.RaiseLoopItem(item);
                // A delete walk removes the file and waits for the reply. A download walk creates
                // the local folder and downloads into it. A listing walk only reports the entry
                // and continues.
                if(!item.Succeeded && this.CurrentTransfer.Operation==1)
                {
                    this.DeleteFile(item.Port);
                    return(false);
                }
                if(!item.Succeeded && this.CurrentTransfer.Operation==3)
                {
                    string folder=this.CurrentTransfer.LocalRoot;
                    folder+=file.Replace(StringTable.CachedText55(), StringTable.CachedText51());
                    // The local folder is everything before the last CachedText51 in the local
                    // file path.
                    int index=folder.LastIndexOf(StringTable.CachedText51());
                    if(index>=0)
                        folder=folder.Substring(0, index);
                    // If the local folder cannot be made, the file is skipped silently and the
                    // walk continues.
                    if(this.EnsureLocalDirectory(folder, true))
                        this.Download(item.Host, item.Port);
                    else
                    {
                        error=null;
                        return(true);
                    }
                    return(false);
                }
                error=null;
                return(true);
            }

            if(this.CurrentTransfer.Directories.A()>0)
            {
                // Each directory step taken while trying a link uses up one LinkPass.
                if(this.CurrentTransfer.LinkPass>0)
                    this.CurrentTransfer.LinkPass--;
                string directory=this.CurrentTransfer.Directories.E().Replace(StringTable.CachedText51(), StringTable.CachedText55());
                if(directory!=null && directory.Length>0)
                {
                    int depth=this.CurrentTransfer.MaxDepth;
                    if(depth>0)
                    {
                        string rest=directory;
                        while(depth>0 && rest.Length>0)
                        {
                            try
                            {
                                int index=rest.IndexOf(StringTable.CachedText55());
                                if(index>=0)
                                {
                                    depth--;
                                    rest=rest.Substring(index+1);
                                }
                                else
                                    rest=StringTable.CachedText32();
                            }
                            catch(Exception)
                            {
                                break;
                            }
                        }
                    }
                    else
                        depth=1;

                    if(depth>0)
                    {
                        this.CurrentTransfer.RelativePath=directory;
                        string remote=this.CurrentTransfer.RemoteRoot;
                        remote+=directory;
                        remote=remote.Replace(StringTable.CachedText51(), StringTable.CachedText55());
                        LoopArgs item=new LoopArgs((this.CurrentTransfer.LocalRoot+directory).Replace(StringTable.CachedText55(), StringTable.CachedText51()), remote, this.CurrentTransfer.LinkPass>0?LoopMode.Link:LoopMode.Directory, false, null);
                        this.RaiseLoopItem(item);
                        if(!item.Succeeded)
                        {
                            // A delete walk remembers each directory it is about to list, so that
                            // it can remove the directory after its contents.
                            if(this.CurrentTransfer.LinkPass==0 && this.CurrentTransfer.Operation==1)
                                this.CurrentTransfer.CreatedDirectories.Push(item.Port);
                            // At the depth limit the directory is reported but its contents are
                            // not listed.
                            if(depth>1 || this.CurrentTransfer.MaxDepth==0)
                                this.ListAttributes(item.Port);
                            else
                            {
                                error=null;
                                return(true);
                            }
                            return(false);
                        }
                        error=null;
                        return(true);
                    }
                    error=null;
                    return(true);
                }
                error=null;
                return(true);
            }

            // Links are tried after files and directories. The path is queued as both a directory
            // and a file with LinkPass 2, and error is set to a new Exception, so the next step
            // neither takes an extra Files entry nor reports an error.
            if(this.CurrentTransfer.Links.A()>0)
            {
                string link=this.CurrentTransfer.Links.E();
                if(link!=null && link.Length>0)
                {
                    this.CurrentTransfer.Directories.a(link);
                    this.CurrentTransfer.Files.a(link);
                    this.CurrentTransfer.LinkPass=2;
                    error=new Exception();
                    return(true);
                }
            }
            else
            {
                // Once everything else is done, a delete walk removes the directories it listed,
                // one per step, starting with the one pushed last.
                if(this.CurrentTransfer.Operation==1 && this.CurrentTransfer.CreatedDirectories.Count>0)
                {
                    string created=(string)this.CurrentTransfer.CreatedDirectories.Pop();
                    if(created!=null && created.Length>0)
                    {
                        this.RemoveDirectory(created);
                        return(false);
                    }
                }
                // The walk ends. CurrentTransfer is cleared before Done, so RaiseDone does not
                // re-enter ContinueLoop.
                this.CurrentTransfer=null;
                this.SetState(SessionState.Connected);
                this.RaiseDone(null);
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return(false);
            }
            return(false);
        }

        /// <summary>
        /// Builds an A from LicenseKey and LicenseUrl with jc.Text set to CachedText56 and calls
        /// jl(); the gated methods build the same object inline.
        /// </summary>
        internal void ShowLicenseNotice()
        {
            new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
        }

        /// <summary>
        /// Starts a connection to HostName and HostPort. It runs the license check, resets
        /// per-connection state and validates the settings, throwing and setting CompletionEvent on
        /// failure. It then creates a non-blocking SocksSocket, arms the connect timeout and begins
        /// the proxy connect; the rest happens in callbacks. With IsBlocking it waits on
        /// CompletionEvent and rethrows LastException.
        /// </summary>
        internal void Connect()
        {
            AddressFamily family;
            // Without a license, a tick value stored under the registry key is read (LocalMachine
            // first, CurrentUser if opening fails), the current tick is written back, and the
            // notice is built when no earlier value exists, more than 3600000000 ticks have
            // passed, or the stored value lies in the future. Failing to open or write the key
            // throws LicenseInvalidException.
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }

            // Per-connection state is reset so the same session can reconnect after Closed.
            // RequestCounter returns to 0, which makes callbacks from the previous socket look
            // stale.
            this.canRaiseDisconnected=true;
            this.IsPasswordAuthSent=false;
            this.keyLength=0;
            this.IsKeyAuthSent=false;
            this.IsKeyboardAuthSent=false;
            this.ReceiveBuffer=null;
            this.ServerBanner=StringTable.CachedText32();
            this.incoming.B();
            this.channelData.B();
            this.outgoingQueue.B();
            this.sendBuffer.B();
            this.IsFirstAuthPending=true;
            this.sessionId=null;
            this.IsCancelled=false;
            this.LastResponseLine=StringTable.CachedText32();
            this.pendingChannelData=new MessageBuffer();
            this.outstandingRequests=0;
            this.RequestCounter=0;
            this.IsUsingPty=true;

            // Revision 1 combined with VersionMode Legacy or higher is refused before any socket
            // is created.
            if(this.ProtocolRevision==1 && this.VersionMode>=ServerVersion.Legacy)
            {
                this.LastException=new ProtocolException(StringTable.CachedText46());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            // Only a Closed session may connect. Calling Connect again while connecting or
            // connected throws InvalidStateException.
            if(this.stage!=ProtocolStage2.Closed)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText59());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            if(this.HostName.Length==0)
            {
                this.LastException=new InvalidSettingException(StringTable.CachedText60());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            // Password and Both require non-empty UserName and Password; PublicKey and Both
            // require Credentials.State.
            if(this.AuthMethod==SecurityMode.Both || this.AuthMethod==SecurityMode.Password)
            {
                if(this.UserName.Length==0 || this.Password.Length==0)
                {
                    this.LastException=new InvalidSettingException(StringTable.CachedText61());
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
            }
            if(this.AuthMethod==SecurityMode.Both || this.AuthMethod==SecurityMode.PublicKey)
            {
                if(this.Credentials==null || this.Credentials.State==null)
                {
                    this.LastException=new InvalidSettingException(StringTable.CachedText62());
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
            }
            this.LastException=null;
            try
            {
                if(this.socket!=null)
                    this.socket=null;
            }
            catch(Exception){}

            // The socket is created for the address family of HostName, resolved without DNS for
            // literal addresses.
            family=this.GetAddressFamily(this.HostName);
            this.socket=new SocksSocket(family, SocketType.Stream, ProtocolType.Tcp);
            this.socket.Blocking=false;
            this.versionExchange=new MessageBuffer();
            this.exchangeHash=new MessageBuffer();
            this.stage=ProtocolStage2.SocketConnecting;
            this.IsFirstConnect=true;
            this.SetState(SessionState.Connecting);

            // sendTimer covers the whole connect; ContinueAfterIo switches to the receive timer
            // once the socket is connected.
            if(this.TimeoutSeconds>0)
            {
                if(this.sendTimer!=null)
                {
                    try{this.sendTimer.Dispose();}
                    catch(Exception){}
                }
                TimerCallback callback=new TimerCallback(TimeoutTick);
                TimerContext context;
                context.Generation=++this.timerGeneration;
                context.Owner=this;
                this.sendTimer=new Timer(callback, context, this.TimeoutSeconds*1000, -1);
            }

            // Window sizes are derived from DefaultPacket. With 32768, the local window starts at
            // 65536 and adjusts are sent below 32768. The remote window and packet size stay 0
            // until the channel open reply, so FlushChannelData sends nothing before then.
            this.DefaultWindow=this.DefaultPacket;
            this.MaxReceiveSize=this.DefaultPacket*2;
            if(this.DefaultWindow>32768)
                this.DefaultWindow=32768;
            this.localWindow=this.MaxReceiveSize;
            this.remoteWindow=0;
            this.maxPacketSize=0;

            // The event must exist before the connect begins, because the callbacks can complete
            // before BeginProxyConnect returns.
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            try
            {
                if(this.PendingConnectResult!=null)
                    this.PendingConnectResult=null;
                // Copies ChannelOptions and the Terminal fields into the socket's act, proxyHost,
                // username, password and proxyPort just before the connect.
                this.socket.act=this.ChannelOptions;
                this.socket.proxyHost=this.TerminalType;
                this.socket.username=this.TerminalModes;
                this.socket.password=this.TerminalSpeed;
                this.socket.proxyPort=this.TerminalWidth;
            }
            catch(Exception){}

            // RequestCounter++ makes 0 the async state of the connect; each later async call takes
            // the next value.
            this.PendingConnectResult=this.socket.BeginProxyConnect(this.HostName, this.HostPort, new AsyncCallback(this.OnConnected), this.RequestCounter++);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                // Cancel sets the event while connecting; with no recorded error that turns into a
                // ServerException.
                if(this.IsCancelled && this.LastException==null)
                    this.LastException=new ServerException(StringTable.CachedText63());
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Sets HostName and connects. The license and stage checks run first, so a refused call
        /// leaves HostName unchanged; Connect then repeats both checks.
        /// </summary>
        internal void Connect(string host)
        {
            // Same registry check as in Connect. Because Connect runs it again, an unlicensed
            // connect through this overload records the run time twice.
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            if(this.stage!=ProtocolStage2.Closed)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText59());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            this.HostName=host;
            this.Connect();
        }

        /// <summary>
        /// Sets HostPort and delegates to Connect(host). A refused stage check leaves HostPort
        /// unchanged, and the license check runs again in each overload along the chain.
        /// </summary>
        internal void Connect(string host, int port)
        {
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            if(this.stage!=ProtocolStage2.Closed)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText59());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            this.HostPort=port;
            this.Connect(host);
        }

        internal void Disconnect()
        {
            this.Disconnect(true);
        }

        /// <summary>
        /// Does nothing once Closed. It closes a stream the session opened and resets
        /// ActiveTransfer. With immediate set, it sends a type 97 message for remoteChannel, closes
        /// the socket and reports Disconnected. Otherwise SendDisconnect does the work, but only in
        /// Ready. Either way the keep-alive and timeout timers are stopped and disposed.
        /// </summary>
        internal void Disconnect(bool immediate)
        {
            if(this.stage==ProtocolStage2.Closed)
                return;
            if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                this.ActiveTransfer.Stream.Close();
            this.ActiveTransfer=new TransferState();

            if(immediate)
            {
                this.transport.SendByte(97);
                this.transport.OutBuffer.A((long)this.remoteChannel);
                this.SendPacket();
                this.CloseSocket();
                this.stage=ProtocolStage2.Closed;
                this.SetState(SessionState.Disconnected);
                this.RaiseDisconnected();
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
            }
            else
                this.SendDisconnect(StringTable.CachedText32());

            if(this.keepAliveTimer!=null)
            {
                try
                {
                    this.keepAliveTimer.Change(-1, -1);
                    this.keepAliveTimer.Dispose();
                    this.keepAliveTimer=null;
                }
                catch(Exception){}
            }
            if(this.sendTimer!=null)
            {
                try
                {
                    this.sendTimer.Change(-1, -1);
                    this.sendTimer.Dispose();
                    this.sendTimer=null;
                }
                catch(Exception){}
            }
            if(this.receiveTimer!=null)
            {
                try
                {
                    this.receiveTimer.Change(-1, -1);
                    this.receiveTimer.Dispose();
                    this.receiveTimer=null;
                }
                catch(Exception){}
            }
        }

        /// <summary>
        /// Orderly close, acting only in Ready. It sends a type 97 message for the channel, then a
        /// type 1 message with code 11, the reason text and CachedText64, marks the session Closed
        /// and raises Disconnected. The socket itself is left to the remaining sends and is not
        /// closed here.
        /// </summary>
        internal void SendDisconnect(string reason)
        {
            if(this.stage!=ProtocolStage2.Ready)
                return;
            this.transport.SendByte(97);
            this.transport.OutBuffer.A((long)this.remoteChannel);
            this.SendPacket();
            this.transport.SendByte(1);
            this.transport.OutBuffer.A(11L);
            this.transport.OutBuffer.A(reason, this.TextEncoding);
            this.transport.OutBuffer.a(StringTable.CachedText64());
            this.SendPacket();
            this.stage=ProtocolStage2.Closed;
            this.SetState(SessionState.Disconnected);
            this.RaiseDisconnected();
            if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                this.ActiveTransfer.Stream.Close();
            this.ActiveTransfer=new TransferState();
            if(this.CompletionEvent!=null)
                this.CompletionEvent.Set();
        }

        /// <summary>
        /// Sends part of text over the channel as ASCII. This overload checks for Ready before
        /// encoding; the others leave the stage check to FlushChannelData, which also accepts the
        /// subsystem setup stages.
        /// </summary>
        internal void Send(string text, int start, int length)
        {
            if(this.stage!=ProtocolStage2.Ready)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText65());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            byte[] data=Encoding.ASCII.GetBytes(text.Substring(start, length));
            this.Send(ref data, 0, data.Length);
        }

        internal void Send(string text)
        {
            byte[] data=Encoding.ASCII.GetBytes(text);
            this.Send(ref data);
        }

        internal void Send(ref byte[] data)
        {
            this.Send(ref data, 0, data.Length);
        }

        /// <summary>
        /// Queues the bytes in pendingChannelData and sends as much as the window allows. The
        /// caller's array variable is set to null afterwards because it is passed by ref.
        /// </summary>
        internal void Send(ref byte[] data, int offset, int count)
        {
            this.pendingChannelData.A(ref data, offset, count);
            this.FlushChannelData();
            data=null;
        }

        /// <summary>
        /// Sends queued bytes as type 94 messages of at most min(remoteWindow, maxPacketSize) bytes
        /// each, deducting them from remoteWindow. At zero window it returns, and OnWindowAdjust
        /// calls it again later. For example, 70000 bytes with a 100000 window and 32768 packets go
        /// out as 32768, 32768 and 4464.
        /// </summary>
        internal void FlushChannelData()
        {
            if(this.stage<ProtocolStage2.OpeningSubsystem || this.stage>ProtocolStage2.Ready)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText65());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            while(this.pendingChannelData.A()>0)
            {
                long count=this.pendingChannelData.A();
                if(count>this.remoteWindow)
                    count=this.remoteWindow;
                if(count>this.maxPacketSize)
                    count=this.maxPacketSize;
                if(count==0)
                    return;

                this.transport.SendByte(94);
                this.transport.OutBuffer.A((long)this.remoteChannel);
                this.transport.OutBuffer.A(count);
                this.transport.OutBuffer.A(ref this.pendingChannelData.xu, this.pendingChannelData.xv, (int)count);
                this.pendingChannelData.A((int)count);
                this.remoteWindow-=count;
                this.SendPacket();
            }
        }

        /// <summary>
        /// Returns channelData.B(count). With IsBlocking and nothing buffered, it first waits on a
        /// new CompletionEvent, which any completing handler may set; an error recorded meanwhile
        /// is thrown.
        /// </summary>
        internal byte[] Receive(int count)
        {
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            // The event is replaced just before waiting, so a signal given before this point does
            // not end the wait.
            if(this.IsBlocking && this.channelData.A()==0)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
            return(this.channelData.B(count));
        }

        /// <summary>
        /// Passes channelData.A() to Receive(count), which runs the license check again.
        /// </summary>
        internal byte[] Receive()
        {
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            return(this.Receive(this.channelData.A()));
        }

        /// <summary>
        /// ASCII text version of Receive(); ReceiveText(count) repeats the license check and the
        /// blocking wait.
        /// </summary>
        internal string ReceiveText()
        {
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            return(this.ReceiveText(this.channelData.A()));
        }

        /// <summary>
        /// Same wait as Receive(count), then decodes the returned bytes as ASCII, so bytes above
        /// 127 do not survive as their original values.
        /// </summary>
        internal string ReceiveText(int count)
        {
            byte[] data;
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            if(this.IsBlocking && this.channelData.A()==0)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
            data=this.channelData.B(count);
            return(new string(Encoding.ASCII.GetChars(data, 0, data.Length)));
        }

        /// <summary>
        /// Opens a remote file for ReadFile and WriteFile. A file that is already open is closed
        /// first. IsTransferOpen is set before the open request, so OnOpenResult only stores the
        /// handle and completes.
        /// </summary>
        internal void OpenFile(string path, OpenFlags flags)
        {
            this.EnsureReady();
            if(this.IsTransferOpen)
                this.CloseFile();
            this.IsTransferOpen=true;
            this.LastReadData=null;
            this.SetState(SessionState.FileAccess);

            // Flags are mapped onto open mode bits. For example, Write|Create|Truncate gives
            // 2|8|16 = 26, and no flags gives 1.
            ulong mode=0;
            if((flags&OpenFlags.Read)==OpenFlags.Read)
                mode|=1;
            if((flags&OpenFlags.Write)==OpenFlags.Write)
                mode|=2;
            if((flags&OpenFlags.Truncate)==OpenFlags.Truncate)
                mode|=16;
            if((flags&OpenFlags.Create)==OpenFlags.Create)
                mode|=8;
            if(mode==0)
                mode=1;

            // The event is created before the request is sent, so a fast reply cannot be missed.
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            this.OpenRemote(path, (long)mode);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Reads from the open file at offset. ContinueDownload sends a single read request for
        /// min(count, 32768) bytes and, for an open file, stops after that one request. In blocking
        /// mode the result is LastReadData from the data reply; otherwise null is returned and the
        /// bytes arrive through RemoteDataReceived.
        /// </summary>
        internal byte[] ReadFile(long offset, int count)
        {
            this.EnsureReady();
            if(!this.IsTransferOpen)
                throw new InvalidStateException(StringTable.CachedText66());
            // A count of 0 sends nothing and returns null.
            if(count!=0)
            {
                this.SetState(SessionState.FileAccess);
                this.PendingRequestKind=PendingRequest.Read;
                if(this.IsBlocking)
                {
                    this.CompletionEvent=new AutoResetEvent(false);
                    this.LastException=null;
                }
                this.ActiveTransfer.Remaining=(ulong)count;
                this.ActiveTransfer.InMemory=true;
                this.ActiveTransfer.ReadOffset=(ulong)offset;
                this.ContinueDownload(null);
                if(this.IsBlocking)
                {
                    this.CompletionEvent.WaitOne();
                    if(this.LastException!=null)
                        throw this.LastException;
                    return(this.LastReadData);
                }
            }
            return(null);
        }

        internal void WriteFile(byte[] data, long offset)
        {
            this.WriteFile(data, 0, data.Length, offset);
        }

        /// <summary>
        /// Writes bytes at offset into the open file with a single type 6 request. Its status reply
        /// lowers outstandingRequests in DispatchPacket and, because IsTransferOpen is set,
        /// completes the call with Done.
        /// </summary>
        internal void WriteFile(byte[] data, int start, int count, long offset)
        {
            this.EnsureReady();
            if(!this.IsTransferOpen)
                throw new InvalidStateException(StringTable.CachedText66());
            this.PendingRequestKind=PendingRequest.Write;
            SftpPacket packet=this.CreatePacket((byte)6);
            packet.Data.A(this.requestId);
            packet.Data.A((long)this.ActiveTransfer.Handle.Length);
            packet.Data.A(ref this.ActiveTransfer.Handle);
            // The 64-bit offset is sent as two 32-bit values. For example, 5000000000 gives high 1
            // and low 705032704.
            ulong high=(ulong)offset;
            high>>=32;
            packet.Data.A((long)high);
            uint low=(uint)offset;
            packet.Data.A((long)low);
            this.outstandingRequests++;
            packet.Data.A((long)count);
            packet.Data.A(ref data, start, count);
            this.LastException=null;
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Text is encoded as ASCII before writing.
        /// </summary>
        internal void WriteFile(string text, long offset)
        {
            this.WriteFile(Encoding.ASCII.GetBytes(text.ToCharArray()), offset);
        }

        /// <summary>
        /// Closes the handle from OpenFile; it does nothing when no file is open. The close reply
        /// reaches OnHandleClosed through PendingRequest.Close.
        /// </summary>
        internal void CloseFile()
        {
            if(this.IsTransferOpen)
            {
                this.IsTransferOpen=false;
                this.LastReadData=null;
                this.SetState(SessionState.FileAccess);
                if(this.IsBlocking)
                {
                    this.CompletionEvent=new AutoResetEvent(false);
                    this.LastException=null;
                }
                this.CloseHandle();
                if(this.IsBlocking)
                {
                    this.CompletionEvent.WaitOne();
                    if(this.LastException!=null)
                        throw this.LastException;
                }
            }
        }

        /// <summary>
        /// Lists the remote tree under RemoteTargetPath to a depth of five as walk Operation 0;
        /// entries arrive through LoopItem.
        /// </summary>
        internal void ListDirectoryTree()
        {
            this.ListDirectoryTree(this.RemoteTargetPath, 5);
        }

        internal void ListDirectoryTree(string path)
        {
            this.ListDirectoryTree(path, 5);
        }

        internal void ListDirectoryTree(string path, int depth)
        {
            this.RunRemoteLoop(path, depth, 0);
        }

        /// <summary>
        /// Starts a walk rooted at a remote path (list, delete or download). The path is normalised
        /// to CachedText55 separators with a trailing separator, stored in a new ChannelState, and
        /// its attributes are listed. RaiseAttributesList fills the walk buffers and RaiseDone
        /// drives StepLoop. IsBlocking is off while the walk runs, so requests the walk issues do
        /// not block.
        /// </summary>
        internal void RunRemoteLoop(string path, int depth, int operation)
        {
            this.EnsureReady();
            // Same registry check as in Connect, run once for the whole walk before it starts.
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            this.IsCancelled=false;
            this.CurrentTransfer=new ChannelState();
            this.RemoteTargetPath=path.Replace(StringTable.CachedText51(), StringTable.CachedText55());
            if(!this.RemoteTargetPath.EndsWith(StringTable.CachedText55()))
                this.RemoteTargetPath+=StringTable.CachedText55();
            this.CurrentTransfer.RemoteRoot=this.RemoteTargetPath;
            this.CurrentTransfer.Operation=operation;
            this.CurrentTransfer.MaxDepth=depth;

            bool wasBlocking=this.IsBlocking;
            this.IsBlocking=false;
            if(wasBlocking)
                this.CompletionEvent=new AutoResetEvent(false);
            this.LastException=null;
            this.ListAttributes(this.RemoteTargetPath);
            if(wasBlocking)
            {
                // CompletionEvent is set after every step of the walk, not only at its end, so the
                // wait repeats until CurrentTransfer is cleared or the walk is cancelled.
                while(!this.IsCancelled && this.CurrentTransfer!=null)
                    this.CompletionEvent.WaitOne();
                this.IsBlocking=true;
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Uploads the tree from RemoteSourcePath to RemoteTargetPath to a depth of five.
        /// </summary>
        internal void UploadTree()
        {
            this.UploadTree(5);
        }

        internal void UploadTree(int depth)
        {
            this.UploadTree(this.RemoteSourcePath, this.RemoteTargetPath, depth);
        }

        /// <summary>
        /// Uploads a local tree. Unlike the remote walks, it starts by reading the local root with
        /// EnqueueLocalDirectory and runs ContinueLoop directly. IsBlocking is restored in finally,
        /// even when the walk throws.
        /// </summary>
        internal void UploadTree(string localPath, string remotePath, int depth)
        {
            this.EnsureReady();
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            this.IsCancelled=false;
            this.CurrentTransfer=new ChannelState();
            this.RemoteTargetPath=remotePath.Replace(StringTable.CachedText51(), StringTable.CachedText55());
            if(!this.RemoteTargetPath.EndsWith(StringTable.CachedText55()))
                this.RemoteTargetPath+=StringTable.CachedText55();
            this.RemoteSourcePath=localPath.Replace(StringTable.CachedText55(), StringTable.CachedText51());
            if(!this.RemoteSourcePath.EndsWith(StringTable.CachedText51()))
                this.RemoteSourcePath+=StringTable.CachedText51();
            this.CurrentTransfer.RemoteRoot=this.RemoteTargetPath;
            this.CurrentTransfer.LocalRoot=this.RemoteSourcePath;
            this.CurrentTransfer.MaxDepth=depth;
            this.CurrentTransfer.Operation=2;

            bool wasBlocking=this.IsBlocking;
            this.IsBlocking=false;
            try
            {
            if(wasBlocking)
                this.CompletionEvent=new AutoResetEvent(false);
            this.LastException=null;
            // Local entries are queued before the first step; each remote directory the walk
            // creates queues its own children later.
            this.EnqueueLocalDirectory();
            this.ContinueLoop(null);
            if(wasBlocking)
            {
                while(!this.IsCancelled && this.CurrentTransfer!=null)
                    this.CompletionEvent.WaitOne();
                this.IsBlocking=true;
                if(this.LastException!=null)
                    throw this.LastException;
            }
            }
            finally
            {
                this.IsBlocking=wasBlocking;
            }
        }

        /// <summary>
        /// Deletes the remote tree under RemoteTargetPath as walk Operation 1. Files are removed as
        /// they are found and directories after their contents.
        /// </summary>
        internal void DeleteTree()
        {
            this.DeleteTree(this.RemoteTargetPath, 5);
        }

        internal void DeleteTree(string path)
        {
            this.DeleteTree(path, 5);
        }

        internal void DeleteTree(string path, int depth)
        {
            this.RunRemoteLoop(path, depth, 1);
        }

        /// <summary>
        /// Downloads the remote tree into RemoteSourcePath to a depth of five.
        /// </summary>
        internal void DownloadTree()
        {
            this.DownloadTree(5);
        }

        internal void DownloadTree(int depth)
        {
            this.DownloadTree(this.RemoteSourcePath, this.RemoteTargetPath, depth);
        }

        /// <summary>
        /// Downloads a remote tree into localPath as walk Operation 3. Local folders are created
        /// when each file is reached.
        /// </summary>
        internal void DownloadTree(string localPath, string remotePath, int depth)
        {
            this.EnsureReady();
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }
            this.IsCancelled=false;
            this.CurrentTransfer=new ChannelState();
            this.RemoteTargetPath=remotePath.Replace(StringTable.CachedText51(), StringTable.CachedText55());
            if(!this.RemoteTargetPath.EndsWith(StringTable.CachedText55()))
                this.RemoteTargetPath+=StringTable.CachedText55();
            this.RemoteSourcePath=localPath.Replace(StringTable.CachedText55(), StringTable.CachedText51());
            if(!this.RemoteSourcePath.EndsWith(StringTable.CachedText51()))
                this.RemoteSourcePath+=StringTable.CachedText51();
            this.CurrentTransfer.RemoteRoot=this.RemoteTargetPath;
            this.CurrentTransfer.LocalRoot=this.RemoteSourcePath;
            this.CurrentTransfer.MaxDepth=depth;
            this.CurrentTransfer.Operation=3;

            bool wasBlocking=this.IsBlocking;
            this.IsBlocking=false;
            if(wasBlocking)
                this.CompletionEvent=new AutoResetEvent(false);
            this.LastException=null;
            this.ListAttributes(this.RemoteTargetPath);
            if(wasBlocking)
            {
                while(!this.IsCancelled && this.CurrentTransfer!=null)
                    this.CompletionEvent.WaitOne();
                this.IsBlocking=true;
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        internal AddressFamily GetAddressFamily(string host)
        {
            bool isIPv4 = true;
            char[] chars = host.ToCharArray();

            // The single & evaluates the flag on each pass, so the loop still stops as soon as a
            // character rules the format out.
            for (int i = 0; i < chars.Length & isIPv4; i++)
            {
                if (chars[i] < '0' || chars[i] > '9')
                {
                    if (chars[i] != '.')
                        isIPv4 = false;
                }
            }
            if (isIPv4)
                return (AddressFamily.InterNetwork);

            char[] upper = host.ToUpper().ToCharArray();
            bool isIPv6 = true;

            for (int i = 0; i < upper.Length & isIPv6; i++)
            {
                if (upper[i] < '0' || upper[i] > '9')
                {
                    if (upper[i] < 'A' || upper[i] > 'F')
                    {
                        if (upper[i] != ':' && upper[i] != '%')
                            isIPv6 = false;
                    }
                }
            }
            if (isIPv6 && host.IndexOf(':') >= 0)
                return (AddressFamily.InterNetworkV6);

            return(System.Net.Dns.GetHostEntry(host).AddressList[0].AddressFamily);
        }

        //Handle the version exchange
        //return 1 when the server version line was handled
        //return 0 while still waiting for it
        private int ExchangeVersion(int received)
        {
            // Waits until incoming.xu holds byte 10. Lines that do not start with SSH- are dropped
            // and the search repeats. The protocol digits settle ProtocolRevision, transport is
            // replaced by a CipherChannel, both identification lines go into versionExchange, the
            // server software text selects quirk flags, and our banner is sent.
            int minor, major;
            int index = this.incoming.A();

            int lineEnd=0;
            string banner;
            byte[] bannerBytes;
            int position;
            
            for(position=0; position<this.incoming.A() && lineEnd==0; position++)
                if(this.incoming.xu[position]==10)
                    lineEnd=position;
            if(lineEnd==0)
            {
                // 1024 or more buffered bytes without a line end are rejected as an invalid
                // identification.
                if(this.incoming.A()>=1024)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText67());
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }

                return(0);
            }

            byte[] rest;
            // Other lines may come before the identification. incoming.F() is called, any
            // remaining bytes are repacked into incoming, and a recursive call parses them again.
            if(this.incoming.xu[0]!='S' || this.incoming.xu[1]!='S' || this.incoming.xu[2]!='H' || this.incoming.xu[3]!='-')
            {
                this.incoming.F();
                if(this.incoming.A()>0)
                {
                    rest=this.incoming.C();
                    this.incoming.B();
                    this.incoming.A(ref rest);
                    return(this.ExchangeVersion(0));
                }
                return(0);
            }
            this.ReceiveBuffer=null;

            // Digits are read by subtracting 48 from their byte values: major from index 4, minor
            // from index 6 with an optional second digit at index 7. For example, SSH-1.99-x gives
            // 1 and 99, while in SSH-2.0-x the '-' at index 7 falls outside 0..9, giving 2 and 0.
            major=this.incoming.xu[4]-48;
            minor=this.incoming.xu[6]-48;
            if((this.incoming.xu[7]-48)>=0 && (this.incoming.xu[7]-48)<=9)
            {
                minor*=10;
                minor+=this.incoming.xu[7]-48;
            }
            // 1.99 counts as revision 2 unless revision 1 was requested. Plain 1.x needs minor 3
            // or more and a request of 0 or 1. Major 2 needs a request of 0 or 2, and any other
            // major fails.
            switch (major)
            {
                case 1:
                    if (minor == 99)
                    {
                        if(this.ProtocolRevision==0 || this.ProtocolRevision==2)
                            this.ProtocolRevision=2;
                        else
                            this.ProtocolRevision=1;
                    }
                    else
                    {
                        if (this.ProtocolRevision != 1 && this.ProtocolRevision != 0)
                        {
                            this.LastException = new ProtocolException(StringTable.CachedText68());
                            if (this.CompletionEvent != null)
                                this.CompletionEvent.Set();
                            throw this.LastException;
                        }
                        if (minor < 3)
                        {
                            this.LastException = new ProtocolException(StringTable.CachedText69());
                            if (this.CompletionEvent != null)
                                this.CompletionEvent.Set();
                            throw this.LastException;
                        }
                        this.ProtocolRevision = 1;
                    }
                    break;
                case 2:
                    if(this.ProtocolRevision==2 || this.ProtocolRevision==0)
                        this.ProtocolRevision=2;
                    else
                    {
                        this.LastException=new ProtocolException(StringTable.CachedText70());
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        throw this.LastException;
                    }
                    break;
                default:
                    this.LastException=new ProtocolException(StringTable.CachedText71());
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
            }
            // Our identification line is assembled from three StringTable parts; the transport
            // swap happens in between.
            banner=StringTable.CachedText72();
            banner+=StringTable.CachedText73();
            // The plain SessionBase is replaced by a CipherChannel that keeps CompressionMode and
            // ExchangeStep; later code casts transport to CipherChannel.
            SessionBase previous=this.transport;
            this.transport=new CipherChannel();
            this.transport.CompressionMode=previous.CompressionMode;
            this.transport.ExchangeStep=previous.ExchangeStep;
            banner+=StringTable.CachedText74();
            
            //To verify the signature, we must hash the following items
            //Client Banner string
            //Server Banner string
            //Client Key exchange payload
            //Server Key exchanage payload
            //Cilent pub key
            //Server pub key
            //Final DH secret

            if(this.ProtocolRevision==2)
            {
                // For revision 2, each line goes into versionExchange without its line end,
                // preceded by its length, to open the exchange hash. The server line is also kept
                // in LastResponseLine for RaiseCryptoInformation.
                this.versionExchange.B();
                byte[] clientLine=Encoding.UTF8.GetBytes(banner);

                for(index=0; index<clientLine.Length; index++)
                {
                    if(clientLine[index]==13 || clientLine[index]==10)
                    {
                        this.versionExchange.A((long)index);
                        this.versionExchange.A(ref clientLine, 0, index);
                        break;
                    }
                }
                for(index=0; index<this.incoming.A(); index++)
                {
                    if(this.incoming.xu[index]==13 || this.incoming.xu[index]==10)
                    {
                        this.versionExchange.A((long)index);
                        this.versionExchange.A(ref this.incoming.xu, 0, index);
                        this.LastResponseLine=new string(Encoding.ASCII.GetChars(this.incoming.xu, 0, index));
                        break;
                    }
                }
            }
            try
            {
                // Moves past the second '-' of the server line to reach the software part. A
                // Substring that runs past the end of the decoded text throws, and the catch then
                // skips the remaining quirk checks.
                for(index=0; this.incoming.xu[index]!='-'; index++);
                index++;
                while(this.incoming.xu[index]!='-')
                    index++;
                if(this.incoming.xu[index]=='-')
                    index++;
            
                string software=Encoding.ASCII.GetString(this.incoming.xu, 0, this.incoming.xu.Length).Substring(index);
                index=0;            
                // Each prefix comparison against a StringTable value selects one server quirk; the
                // flags take effect later during key exchange, authentication and uploads.
                this.isLenientServer=false;
                if(software.Substring(0, 7)==StringTable.CachedText75() || software.Substring(0, 4)==StringTable.CachedText76())
                    this.isLenientServer=true;
                if(software.IndexOf(StringTable.CachedText77())>0)
                    this.IsUsingPty=false;

                this.skipsServiceAccept=false;            
                if(software.Substring(0, 8)==StringTable.CachedText78())
                    this.skipsServiceAccept=true;
                if(software.Substring(0, 8)==StringTable.CachedText79())
                    this.IsUsingPty=false;

                if(software.Substring(0, 17)==StringTable.CachedText80())
                    this.limitsPipelining=true;

                this.usesDelayedCompression=false;            
                if(software.Substring(0, 5)==StringTable.CachedText81() ||  
                    software.Substring(0, 4)==StringTable.CachedText82() ||
                    software.Substring(0, 5)==StringTable.CachedText83() ||
                    software.Substring(0, 5)==StringTable.CachedText84() ||
                    software.Substring(0, 5)==StringTable.CachedText85())
                    this.usesDelayedCompression=true;            
            
                if(software.Substring(0, 5)==StringTable.CachedText81())
                    this.signatureFlavor=3;
            }
            catch
            {
            }
            bannerBytes=Encoding.ASCII.GetBytes(banner);

            // The banner is sent synchronously, with the socket made blocking for this call only,
            // so it is written before anything queued through SendPacket.
            this.socket.Blocking=true;
            this.socket.Send(bannerBytes);
            this.socket.Blocking=false;

            try{this.incoming.A(lineEnd+1);}
            catch(Exception){}

            return(1);
        }

        /// <summary>
        /// Finishes the packet built in transport through WritePacket into outgoingQueue. A send
        /// starts only when sendBuffer.A() is 0; otherwise HandleSendCompleted sends the packet
        /// after the current one. It runs under the same session lock as HandleSendCompleted.
        /// </summary>
        private void SendPacket()
        {
            lock(this)
            {
                this.transport.WritePacket(ref this.outgoingQueue);

                if(this.sendBuffer.A()==0)
                {
                    this.sendBuffer.A(ref this.outgoingQueue.xu, this.outgoingQueue.xv, this.outgoingQueue.A());
                    this.outgoingQueue.B();
                    this.BeginSendBuffer();
                }
            }
        }

        /// <summary>
        /// Starts one asynchronous send of sendBuffer; in ExchangingVersion and ClosingDelayed it
        /// first arms a send timeout. Errors from BeginSend are swallowed, so a failed send shows
        /// up later through the timeout or the receive path.
        /// </summary>
        private void BeginSendBuffer()
        {
            if(this.stage==ProtocolStage2.ExchangingVersion || this.stage==ProtocolStage2.ClosingDelayed)
            {
                if(this.TimeoutSeconds>0)
                {
                    if(this.sendTimer!=null)
                    {
                        try{this.sendTimer.Dispose();}
                        catch(Exception){}
                    }

                    TimerCallback callback=new TimerCallback(TimeoutTick);
                    TimerContext context;
                    context.Generation=++this.timerGeneration;
                    context.Owner=this;

                    this.sendTimer=new Timer(callback, context, TimeoutSeconds*1000, -1);
                }
                try{this.PendingWriteResult=this.socket.BeginSend(this.sendBuffer.xu, this.sendBuffer.xv, this.sendBuffer.A(), SocketFlags.None, new AsyncCallback(this.OnSendCompleted), this.RequestCounter++);}                     
                catch(Exception){}
            }
            else
            {
                try{this.PendingWriteResult=this.socket.BeginSend(this.sendBuffer.xu, this.sendBuffer.xv,this.sendBuffer.A(),SocketFlags.None,new AsyncCallback(this.OnSendCompleted),this.RequestCounter++);}
                catch(Exception){}
            }
        }

        /// <summary>
        /// Hashes the raw host key blob with SHA-1 or MD5 according to HashMethodSetting;
        /// FingerPrintReceived decides whether the result is accepted.
        /// </summary>
        private byte[] ComputeFingerprint(ref byte[] key)
        {
            System.Security.Cryptography.HashAlgorithm hash=null;
            if(this.HashMethodSetting==HashMethod.Sha1)
            {
                hash=new System.Security.Cryptography.SHA1CryptoServiceProvider();
            }
            else
            {
                hash=new System.Security.Cryptography.MD5CryptoServiceProvider();
            }

            return(hash.ComputeHash(key));
        }
        
        /// <summary>
        /// Dispatches one decrypted SSH message by type. Key exchange types go to OnKexInit,
        /// OnKexReply or OnGexGroup and OnNewKeys. Authentication replies go to SendAuthRequest,
        /// OnPublicKeyOk or OnInfoRequest, and HandleAuthResult. Channel types go to the channel
        /// handlers. The return value is the OR of the handlers' results, and unknown types throw a
        /// ProtocolException that HandleReceive turns into a disconnect.
        /// </summary>
        private bool HandleMessage(int messageType)
        {
            bool signal=false;

            switch(messageType)
            {
                case 20:
                    this.kexInitReceived=true;
                    this.OnKexInit();
                    break;
                case 33:
                    this.OnKexReply();
                    break;
                case 31:
                    // Type 31 is read as a group reply when transport.Cipher.wj is true; otherwise
                    // it is handled by OnKexReply, the same path as type 33.
                    if(this.transport.Cipher!=null && this.transport.Cipher.wj)
                        this.OnGexGroup();
                    else
                        this.OnKexReply();
                    break;
                case 21:
                    // With strict key exchange, the outgoing sequence number restarts at 0 when
                    // the server's type 21 arrives. Clearing IsDisconnecting afterwards allows a
                    // later re-exchange to send a new init.
                    if(this.strictKex)
                        this.transport.sendSequence=0;
                    this.OnNewKeys();
                    this.IsDisconnecting=false;
                    break;
                case 6:
                    // Type 6 normally starts authentication. For a server flagged
                    // skipsServiceAccept it is ignored once a key request has gone out.
                    if(this.IsKeyAuthSent && this.skipsServiceAccept)
                        break;
                    this.SendAuthRequest();
                    break;
                case 60:
                    // Type 60 is shared. It answers our key offer while IsKeyAuthResponding is
                    // set, and otherwise carries keyboard prompts.
                    if(this.IsKeyAuthResponding)
                        this.OnPublicKeyOk();
                    else
                        this.OnInfoRequest();
                    break;
                case 51:
                case 52:
                case 53:
                    this.HandleAuthResult(messageType);
                    break;
                case 92:
                    this.LastException = new ProtocolException(StringTable.CachedText86());
                    if (this.CompletionEvent != null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                case 91:
                    // Type 91 records the server's channel number, window and packet size;
                    // AdvanceChannel then sends the subsystem request.
                    this.OnChannelOpened();
                    signal |= this.AdvanceChannel();
                    break;
                case 100:
                    this.LastException = new ProtocolException(StringTable.CachedText87());
                    if (this.CompletionEvent != null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                case 99:
                    // Type 99 confirms a channel request and moves the setup on by one step.
                    signal |= this.AdvanceChannel();
                    break;
                case 93:
                    this.OnWindowAdjust();
                    break;
                case 94:
                    signal |= this.OnChannelData();
                    break;
                case 98:
                    this.OnChannelRequest();
                    break;
                case 96:
                    // Type 96 is answered with a type 1 message carrying code 11 and two
                    // StringTable strings; the stage is not changed here.
                    this.transport.SendByte(1);
                    this.transport.OutBuffer.A(11L);
                    this.transport.OutBuffer.a(StringTable.CachedText88());
                    this.transport.OutBuffer.a(StringTable.CachedText64());
                    this.SendPacket();
                    break;
                case 1:
                    // Before the subsystem is being opened, a type 1 message fails the connection:
                    // codes 4, 13, 14 and 15 become AuthorizationException and others
                    // ProtocolException with the server's text. Later in the session it just
                    // closes and raises Disconnected.
                    if(this.stage<ProtocolStage2.OpeningSubsystem)
                    {
                        long reason=this.transport.InBuffer.D();
                        string description=this.transport.InBuffer.E();
                        if(reason==4 || reason==13 || reason==14 || reason==15)
                        {
                            this.LastException=new AuthorizationException(description);
                        }
                        else
                        {
                            this.LastException=new ProtocolException(description);
                        }

                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        throw this.LastException;
                    }
                    this.stage=ProtocolStage2.Closed;
                    this.SetState(SessionState.Disconnected);
                    this.CloseSocket();

                    this.RaiseDisconnected();

                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    break;
                case 97:
                    this.stage=ProtocolStage2.Closed;
                    this.SetState(SessionState.Disconnected);
                    this.CloseSocket();

                    this.RaiseDisconnected();

                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    break;
                case 7:
                    {
                        // Type 7 carries name/value pairs. For the CachedText89 name, the value
                        // wrapped in CachedText90 is searched for two feature names. Each match
                        // replaces a Credentials.State of type CachedText92 with a new global::B.m
                        // or global::B.M built from its header and body, and sets
                        // transport.Disconnected or transport.Closed.
                        long count=this.transport.InBuffer.D();
                        for(long i=0; i<count; i++)
                        {
                            string name=this.transport.InBuffer.E();
                            string value=this.transport.InBuffer.E();
                            if(name==StringTable.CachedText89())
                            {
                                value=StringTable.CachedText90()+value+StringTable.CachedText90();
                                if(value.Contains(StringTable.CachedText91()))
                                {
                                    if(this.Credentials!=null && this.Credentials.State!=null && this.Credentials.State.MessageType==StringTable.CachedText92())
                                    {
                                        global::B.m replacement=new global::B.m();
                                        MessageBuffer part=this.Credentials.State.WriteHeader();
                                        replacement.A(ref part);
                                        part=this.Credentials.State.WriteBody();
                                        replacement.B(ref part);

                                        this.Credentials.State=replacement;
                                    }
                                    this.transport.Disconnected=true;
                                }
                                if (value.Contains(StringTable.CachedText93()))
                                {
                                    if (this.Credentials != null && this.Credentials.State != null && this.Credentials.State.MessageType == StringTable.CachedText92())
                                    {
                                        global::B.M replacement = new global::B.M();
                                        MessageBuffer part = this.Credentials.State.WriteHeader();
                                        replacement.A(ref part);
                                        part = this.Credentials.State.WriteBody();
                                        replacement.B(ref part);

                                        this.Credentials.State = replacement;
                                    }
                                    this.transport.Closed = true;
                                }
                            }
                        }
                        break;
                    }
                case 80:
                    // Type 80: after the name, a non-zero byte is answered with an empty type 82
                    // message.
                    this.transport.InBuffer.E();
                    if(this.transport.InBuffer.c()==0)
                        break;

                    this.transport.SendByte(82);
                    this.SendPacket();
                    break;
                // These types are accepted and ignored.
                case 2:
                case 3:
                case 4:
                case 5:
                case 32:
                case 34:
                case 50:
                case 61:
                case 81:
                case 82:
                case 95:
                    break;
                default:
                    {
                        // Any other type ends the connection with a ProtocolException that names
                        // the type number.
                        string text=StringTable.CachedText94();
                        text+=messageType.ToString();
                        text+=StringTable.CachedText95();
                        this.LastException=new ProtocolException(text);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        throw this.LastException;
                    }
            }
            return(signal);
        }

        /// <summary>
        /// Sends our key exchange init once per exchange, guarded by IsDisconnecting. The payload
        /// is a random 16-byte cookie, six name lists from ClientVersionText, ClientBanner,
        /// ServerSoftwareName (twice) and ServerVersionText (twice), a compression choice from
        /// CompressionLevel, three zero values and a 0 byte. exchangeHash restarts with
        /// versionExchange followed by this payload.
        /// </summary>
        private void SendKexInit()
        {
            if(!this.IsDisconnecting)
            {
                this.IsDisconnecting=true;

                this.transport.SendByte(20);
                MessageBuffer payload=new MessageBuffer();
                byte[] cookie=new byte[16];
                // The cookie comes from the platform's cryptographic random number generator.
                using(System.Security.Cryptography.RandomNumberGenerator random=System.Security.Cryptography.RandomNumberGenerator.Create())
                    random.GetBytes(cookie);
                payload.A(ref cookie);
                payload.a(this.ClientVersionText);
                payload.a(this.ClientBanner);
                payload.a(this.ServerSoftwareName);
                payload.a(this.ServerSoftwareName);
                payload.a(this.ServerVersionText);
                payload.a(this.ServerVersionText);
                if (this.CompressionLevel != 0)
                {
                    payload.a(StringTable.CachedText96());
                    payload.a(StringTable.CachedText96());
                }
                else
                {
                    payload.a(StringTable.CachedText97());
                    payload.a(StringTable.CachedText97());
                }
                payload.A(0L);
                payload.A(0L);
                payload.A(0L);
                payload.a((byte)0);
                byte[] data=payload.b();
                this.transport.OutBuffer.A(ref data);
            
                // exchangeHash is rebuilt for each exchange. The client payload, preceded by its
                // length plus one and type 20, goes in before OnKexInit appends the server's
                // payload in the same form.
                this.exchangeHash.B();
                byte[] versions=this.versionExchange.A(0, this.versionExchange.A());
                this.exchangeHash.A(ref versions);
                versions=null;

                this.exchangeHash.A((long)(payload.A()+1));
                this.exchangeHash.a((byte)20);
                this.exchangeHash.A(ref data);
                data=null;

                this.SendPacket();
            }
        }

        /// <summary>
        /// Handles the server's init. Ours is sent first if it has not gone out yet, so
        /// exchangeHash starts with the client part. NegotiateAlgorithms then picks the algorithms
        /// and reports strictKex and the key length, the server payload is appended to
        /// exchangeHash, and the first exchange message is sent in one of three forms chosen below.
        /// </summary>
        private void OnKexInit()
        {
            this.SendKexInit();
            
            byte[] payload=this.transport.InBuffer.B(this.transport.InBuffer.A());
            ((CipherChannel)this.transport).DelayedCompression=this.usesDelayedCompression;
            this.keyLength=((CipherChannel)this.transport).NegotiateAlgorithms(ref payload, ref this.ClientBanner, ref this.ServerSoftwareName, ref this.ServerVersionText, ref this.ClientVersionText, ref this.strictKex);

            this.exchangeHash.A((long)(payload.Length+1));
            this.exchangeHash.a((byte)20);
            this.exchangeHash.A(ref payload);
            // Group exchange (Cipher.wj) sends type 34 with 1024, the size Cipher.a derives from
            // the key length, and 8192. A Mac-based exchange sends type 30 with Mac.A()'s bytes
            // behind a 4 byte. Otherwise Cipher.A runs and type 30 carries Cipher.d.
            if(this.transport.Cipher!=null && this.transport.Cipher.wj)
            {
                this.transport.SendByte(34);
                this.transport.OutBuffer.A(1024L);
                this.transport.OutBuffer.A((long)this.transport.Cipher.a(this.keyLength*8));
                this.transport.OutBuffer.A(8192L);
            }
            else if(this.transport.Mac!=null)
            {
                this.transport.SendByte(30);
                byte[] publicKey=this.transport.Mac.A();
                if(publicKey!=null)
                {
                    this.transport.OutBuffer.A((long)(publicKey.Length+1));
                    this.transport.OutBuffer.a((byte)4);
                    this.transport.OutBuffer.A(ref publicKey);
                }
            }
            else
            {
                this.transport.Cipher.A(this.keyLength*8);
                this.transport.SendByte(30);
                this.transport.OutBuffer.A(this.transport.Cipher.d);
            }

            this.SendPacket();
        }

        /// <summary>
        /// Takes the server's prime and generator. Only a prime whose prime.c() lies within
        /// 1024..8192, the bounds sent in OnKexInit, is accepted. The values are stored in Cipher,
        /// our value is computed, and it is sent as type 32.
        /// </summary>
        private void OnGexGroup()
        {
            ModularNumber prime=this.transport.InBuffer.e();
            ModularNumber generator=this.transport.InBuffer.e();
            if(prime.c()>=1024 && prime.c()<=8192)
            {
                this.transport.Cipher.wg=prime;
                this.transport.Cipher.D=generator;
                this.transport.Cipher.b=prime.b();
                this.transport.Cipher.C=generator.b();
                this.transport.Cipher.a();
                this.transport.SendByte(32);
                this.transport.Cipher.A(this.keyLength*8);
                this.transport.OutBuffer.A(this.transport.Cipher.d);
                this.SendPacket();
                return;
            }
            this.LastException=new ProtocolException(StringTable.CachedText98());
            if(this.CompletionEvent!=null)
                this.CompletionEvent.Set();
            throw this.LastException;
        }

        /// <summary>
        /// Completes the key exchange. The host key is added to exchangeHash, its fingerprint is
        /// offered to FingerPrintReceived, and it is parsed with the negotiated host key algorithm.
        /// The exchange hash is then computed, six keys are derived with the letter bytes 0x41 to
        /// 0x46, the server's signature over the hash is verified, and type 21 is sent.
        /// </summary>
        private void OnKexReply()
        {
            byte[] hash=null;
            byte[] signature=null;
            byte[] derived, key;

            CipherChannel channel=(CipherChannel)this.transport;

            int length=(int)this.transport.InBuffer.D();
            byte[] hostKey=this.transport.InBuffer.B(length);
            this.exchangeHash.A((long)hostKey.Length);
            this.exchangeHash.A(ref hostKey);
            
            byte[] fingerprint=this.ComputeFingerprint(ref hostKey);
            // A handler that leaves accepted false aborts the connection before any key is
            // derived.
            if(!this.RaiseFingerPrint(ref fingerprint))
            {
                this.LastException=new ProtocolException(StringTable.CachedText99());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }

            if(((CipherChannel)this.transport).KeyExchangeAlgorithm==null)
            {
                this.LastException=new ProtocolException(StringTable.CachedText100());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
            ProtocolMessage algorithm=((CipherChannel)this.transport).KeyExchangeAlgorithm;

            try
            {
                MessageBuffer keyData=new MessageBuffer();
                keyData.A(ref hostKey);
                // ReadRecord loads the host key into the algorithm object so VerifyServerKey can
                // check the signature later; any failure is reported as a ProtocolException.
                if(!algorithm.ReadRecord(ref keyData))
                    throw new ProtocolException(StringTable.CachedText101());
            }
            catch(Exception)
            {
                throw new ProtocolException(StringTable.CachedText102());
            }

            if(this.transport.Mac!=null)
            {
                length=(int)this.transport.InBuffer.D();
                // Only a server value that starts with byte 4 is accepted; the length is reduced
                // by one for that leading byte.
                if(this.transport.InBuffer.c()==4)
                {
                    length--;
                    byte[] serverPoint=this.transport.InBuffer.B(length);
                    int signatureLength=(int)this.transport.InBuffer.D();
                    signature=this.transport.InBuffer.B(signatureLength);

                    try
                    {
                        // The hash is first computed with truncated false. If the signature does
                        // not verify against it, it is recomputed with truncated true, and that
                        // variant is used for all the derived keys.
                        bool truncated=false;
                            
                        hash=this.transport.Mac.A(ref this.exchangeHash, ref serverPoint, truncated);
                        if(!algorithm.VerifyServerKey(ref hash, ref signature))
                        {
                            truncated=true;
                            hash=this.transport.Mac.A(ref this.exchangeHash, ref serverPoint, truncated);
                        }
                        // sessionId keeps the first exchange's hash across re-exchanges.
                        if(this.sessionId==null)
                            this.sessionId=hash;

                        // Each key uses its own letter byte (0x43, 0x44, 0x41, 0x42, 0x45, 0x46)
                        // and is cut to the size the receiving object reports through xb, xa or
                        // xr.
                        derived=this.transport.Mac.A(ref hash, ref this.sessionId, 0x43, this.keyLength, truncated);
                        key=new byte[channel.InboundCipher.xb];
                        Array.Copy(derived, 0, key, 0, key.Length);
                        channel.InboundCipher.a(ref key);
                        
                        derived=this.transport.Mac.A(ref hash, ref this.sessionId, 0x44, this.keyLength, truncated);
                        key=new byte[channel.OutboundCipher.xb];
                        Array.Copy(derived, 0, key, 0, key.Length);
                        channel.OutboundCipher.a(ref key);
                        
                        derived=this.transport.Mac.A(ref hash, ref this.sessionId, 0x41, this.keyLength, truncated);
                        key=new byte[channel.InboundCipher.xa];
                        Array.Copy(derived, 0, key, 0, key.Length);
                        channel.InboundCipher.A(ref key);
                        
                        derived=this.transport.Mac.A(ref hash, ref this.sessionId, 0x42, this.keyLength, truncated);
                        key=new byte[channel.OutboundCipher.xa];
                        Array.Copy(derived, 0, key, 0, key.Length);
                        channel.OutboundCipher.A(ref key);
                        
                        derived=this.transport.Mac.A(ref hash, ref this.sessionId, 0x45, this.keyLength, truncated);
                        key=new byte[channel.WriteCompressor.xr];
                        Array.Copy(derived, 0, key, 0, key.Length);
                        channel.WriteCompressor.A(ref key);
                        
                        derived=this.transport.Mac.A(ref hash, ref this.sessionId, 0x46, this.keyLength, truncated);
                        key=new byte[channel.ReadCompressor.xr];
                        Array.Copy(derived, 0, key, 0, key.Length);
                        channel.ReadCompressor.A(ref key);
                    }
                    catch(Exception)
                    {
                        this.LastException=new ProtocolException(StringTable.CachedText103());    
                    
                        if (this.CompletionEvent != null)
                            this.CompletionEvent.Set();
                        throw this.LastException;
                    }
                }  
                else
                {
                    this.LastException=new ProtocolException(StringTable.CachedText103());    
                    
                    if (this.CompletionEvent != null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
            }
            else
            {
                // Path without Mac: the server's value and signature are read, Cipher computes E
                // from the server's value, and the hash input is completed. Group exchange first
                // adds the requested sizes and the group's prime and generator, then our value,
                // the server's value and E.
                ModularNumber serverValue=this.transport.InBuffer.e();
                length=(int)this.transport.InBuffer.D();
                signature=this.transport.InBuffer.B(length);

                this.transport.Cipher.E=serverValue.b();
                this.transport.Cipher.A(ref this.transport.Cipher.E);
                if(this.transport.Cipher.wj)
                {
                    this.exchangeHash.A(1024L);
                    this.exchangeHash.A((long)this.transport.Cipher.a(this.keyLength*8));
                    this.exchangeHash.A(8192L);
                    this.exchangeHash.A(this.transport.Cipher.b);
                    this.exchangeHash.A(this.transport.Cipher.C);
                }
                this.exchangeHash.A(this.transport.Cipher.d);
                this.exchangeHash.A(serverValue);
                this.exchangeHash.A(this.transport.Cipher.E);
                // Cipher.wi hashes the collected bytes into the exchange hash used for key
                // derivation and the signature check.
                hash=this.transport.Cipher.wi.ComputeHash(this.exchangeHash.xu, 0, this.exchangeHash.A());

                if(this.sessionId==null)
                    this.sessionId=hash;
                // Each derived block is checked for sufficient length before copying; a short
                // block fails with its own message.
                derived=this.DeriveKey(this.transport.Cipher.A(), this.transport.Cipher.E, ref hash, 0x43, this.keyLength);
                if(channel.InboundCipher.xb>derived.Length)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText104());    
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
                key=new byte[channel.InboundCipher.xb];
                Array.Copy(derived, 0, key, 0, key.Length);
                channel.InboundCipher.a(ref key);

                derived=this.DeriveKey(this.transport.Cipher.A(), this.transport.Cipher.E, ref hash, 0x44, this.keyLength);
                if(channel.OutboundCipher.xb>derived.Length)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText105());    
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
                key=new byte[channel.OutboundCipher.xb];
                Array.Copy(derived, 0, key, 0, key.Length);
                channel.OutboundCipher.a(ref key);

                derived=this.DeriveKey(this.transport.Cipher.A(), this.transport.Cipher.E, ref hash, 0x41, this.keyLength);
                if(channel.InboundCipher.xa>derived.Length)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText106());    
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
                key=new byte[channel.InboundCipher.xa];
                Array.Copy(derived, 0, key, 0, key.Length);
                channel.InboundCipher.A(ref key);
        
                derived=this.DeriveKey(this.transport.Cipher.A(), this.transport.Cipher.E, ref hash, 0x42, this.keyLength);
                if(channel.OutboundCipher.xa>derived.Length)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText107());    
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
                key=new byte[channel.OutboundCipher.xa];
                Array.Copy(derived, 0, key, 0, key.Length);
                channel.OutboundCipher.A(ref key);
        
                derived=this.DeriveKey(this.transport.Cipher.A(), this.transport.Cipher.E, ref hash, 0x45, this.keyLength);
                if(channel.WriteCompressor.xr>derived.Length)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText108());    
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
                key=new byte[channel.WriteCompressor.xr];
                Array.Copy(derived, 0, key, 0, key.Length);
                channel.WriteCompressor.A(ref key);
        
                derived=this.DeriveKey(this.transport.Cipher.A(), this.transport.Cipher.E, ref hash, 0x46, this.keyLength);
                if(channel.ReadCompressor.xr>derived.Length)
                {
                    this.LastException=new ProtocolException(StringTable.CachedText109());    
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw this.LastException;
                }
                key=new byte[channel.ReadCompressor.xr];
                Array.Copy(derived, 0, key, 0, key.Length);
                channel.ReadCompressor.A(ref key);
            }

            try
            {
                // Verification runs after the keys are derived but before type 21 is sent, so a
                // bad signature aborts before new keys come into use.
                if(!algorithm.VerifyServerKey(ref hash, ref signature))
                    throw new ProtocolException(StringTable.CachedText102());
            }
            catch(Exception)
            {
                throw new ProtocolException(StringTable.CachedText102());
            }

            this.transport.SendByte(21);
            this.SendPacket();

            // With strict key exchange, the incoming sequence number restarts once our type 21 has
            // been queued.
            if(this.strictKex)
                this.transport.receiveSequence=0;
        }

        /// <summary>
        /// SHA-1 helpers over an array slice, a whole array, or the bytes returned by a
        /// MessageBuffer's B(A()).
        /// </summary>
        internal static byte[] Sha1(ref byte[] data, int offset, int count)
        {
            System.Security.Cryptography.SHA1CryptoServiceProvider hash=new System.Security.Cryptography.SHA1CryptoServiceProvider();
            return(hash.ComputeHash(data, offset, count));
        }

        internal static byte[] Sha1(ref byte[] data)
        {
            System.Security.Cryptography.SHA1CryptoServiceProvider hash=new System.Security.Cryptography.SHA1CryptoServiceProvider();
            return(hash.ComputeHash(data)); 
        }

        internal static byte[] Sha1(MessageBuffer buffer)
        {
            byte[] data = buffer.B(buffer.A());
            return(Sha1(ref data));
        }

        /// <summary>
        /// Produces at least length bytes of key material. The first digest hashes the shared
        /// secret, the exchange hash, the letter and sessionId. Each further round hashes the
        /// secret, the exchange hash and all material so far, and the new digest is appended. For
        /// example, SHA-1 (20 bytes) with length 32 takes two rounds and returns 40 bytes, and
        /// callers copy only what they need.
        /// </summary>
        private byte[] DeriveKey(System.Security.Cryptography.HashAlgorithm hash, ModularNumber secret, ref byte[] exchange, int letter, int length)
        {
            MessageBuffer buffer = new MessageBuffer();
            int hashLength=hash.HashSize/8;

            buffer.A(secret); 
            buffer.A(ref exchange);
            buffer.A((byte)letter);
            buffer.A(ref this.sessionId);
            byte[] result=hash.ComputeHash(buffer.xu, 0, buffer.A());

            for(int produced=hashLength; produced<length; produced+=hashLength)
            {
                buffer.B();
                buffer.A(secret);
                buffer.A(ref exchange);
                buffer.A(ref result);

                byte[] more=hash.ComputeHash(buffer.xu, 0, buffer.A());
                byte[] joined=new byte[result.Length+more.Length];
                Array.Copy(result, 0, joined, 0, result.Length);
                Array.Copy(more, 0, joined, result.Length, more.Length);
                result=joined;
            }

            return(result);
        }

        /// <summary>
        /// Switches to the new keys when the server's type 21 arrives. The pending cipher and
        /// integrity objects move into the active slots and the pending slots are cleared.
        /// CryptoInformationReceived may veto and disconnect. Encryption is marked on, compression
        /// restarts at CompressionLevel, and on the first exchange a type 5 request with
        /// CachedText111 starts authentication.
        /// </summary>
        private void OnNewKeys()
        {
            CipherChannel channel=(CipherChannel)this.transport;

            channel.WriteCipher=channel.InboundCipher;
            channel.InboundCipher=null;
            channel.ReadCipher=channel.OutboundCipher;
            channel.OutboundCipher=null;
            channel.WriteIntegrity=channel.WriteCompressor;
            channel.WriteCompressor=null;
            channel.ReadIntegrity=channel.ReadCompressor;
            channel.ReadCompressor=null;

            // A handler that returns Complete false disconnects immediately, before encryption is
            // marked on.
            if(!this.RaiseCryptoInformation(StringTable.CachedText110(), this.LastResponseLine, channel.ReadCipher.wz, channel.WriteCipher.wz, channel.ReadIntegrity.xq, channel.WriteIntegrity.xq, channel.KeyExchangeAlgorithm.MessageType))
            {                   
                this.Disconnect(true);
                return;
            }

            channel.Encrypted=true;
            // Flushing and HasPendingAuth take the values gathered during the exchange, and those
            // sources are then reset for the next exchange.
            this.transport.Flushing=this.transport.ExchangeStarted;
            this.transport.HasPendingAuth=this.transport.Finished;

            this.transport.ExchangeStarted=false;
            this.transport.Finished=false;

            // Ready copies ServerMode only on the first exchange.
            if(this.IsFirstConnect)
                this.transport.Ready=this.transport.ServerMode;

            // If compression was already running, Inflater.b() and Deflater.a() are called before
            // StartCompression.
            if(this.transport.Started)
            {
                this.transport.Inflater.b();
                this.transport.Deflater.a();
            }
            this.transport.StartCompression(this.CompressionLevel);
            if(this.IsFirstConnect)
            {
                this.transport.SendByte(5);
                this.transport.OutBuffer.a(StringTable.CachedText111());
                this.SendPacket();
            }

            this.IsFirstConnect=false;
        }

        /// <summary>
        /// Answers the server's acceptance of our offered key. It checks that the named key type
        /// matches Credentials.State, then sends a type 50 request with flag 1, the key type and
        /// the key blob, followed by a signature from Credentials.State.Derive using
        /// signatureFlavor. Any failure goes to HandleAuthResult(51).
        /// </summary>
        private void OnPublicKeyOk()
        {
            try
            {
                if(this.transport.InBuffer.E()!=this.Credentials.State.MessageType)
                {
                    throw new Exception(StringTable.CachedText32());
                }

                int length=(int)this.transport.InBuffer.D();
                byte[] blob=this.transport.InBuffer.B(length);
                MessageBuffer received=new MessageBuffer();
                received.A(ref blob, 0, length);

                MessageBuffer signed=new MessageBuffer();

                this.transport.SendByte(50);
                this.transport.OutBuffer.A(this.UserName, this.TextEncoding);
                this.transport.OutBuffer.a(StringTable.CachedText112());
                this.transport.OutBuffer.a(StringTable.CachedText113());
                this.transport.OutBuffer.a((byte)1);   
                this.transport.OutBuffer.a(this.Credentials.State.MessageType);
                // The signed data is the request fields preceded by the length-prefixed sessionId;
                // it does not include the signature itself.
                signed.A((long)this.sessionId.Length);
                signed.A(ref this.sessionId, 0, this.sessionId.Length);
                signed.a((byte)50);
                signed.A(this.UserName, this.TextEncoding);
                signed.a(StringTable.CachedText112());
                signed.a(StringTable.CachedText113());
                signed.a((byte)1);
                signed.a(this.Credentials.State.MessageType);

                MessageBuffer publicKey=this.Credentials.State.WriteRecord();
                this.transport.OutBuffer.A((long)publicKey.A());
                this.transport.OutBuffer.A(ref publicKey.xu, publicKey.xv, publicKey.xx);
                signed.A((long)publicKey.A());
                signed.A(ref publicKey.xu, publicKey.xv, publicKey.xx);

                byte[] signature=this.Credentials.State.Derive(ref signed.xu, 0, signed.A(), this.signatureFlavor);
                this.transport.OutBuffer.A((long)signature.Length);
                this.transport.OutBuffer.A(ref signature, 0, signature.Length);
                
                this.SendPacket();
            }
            catch(Exception)
            {
                //Since we can't use the pub key provided, we will just go back
                //      propose a different pub key
                this.HandleAuthResult(51);
            }
        }

        /// <summary>
        /// Answers keyboard prompts. Three leading strings are read and discarded. For each prompt,
        /// its text and flag byte are read and a response from KeyboardResponses.F() is sent; if
        /// that returns null, KeyboardResponses' bytes are written directly after their A() count.
        /// </summary>
        private void OnInfoRequest()
        {
            string text=this.transport.InBuffer.E();
            text=this.transport.InBuffer.E();
            text=this.transport.InBuffer.E();
            long prompts=this.transport.InBuffer.D();

            this.transport.SendByte(61);
            this.transport.OutBuffer.A(prompts);
            for(int i=0; i<prompts; i++)
            {
                text=this.transport.InBuffer.E();
                this.transport.InBuffer.c();
                
                text=this.KeyboardResponses.F();

                if(text!=null)
                {
                    this.transport.OutBuffer.A(text, this.TextEncoding);
                }
                else
                {                   
                    this.transport.OutBuffer.A((long)this.KeyboardResponses.A());
                    for(int j=0; j<this.KeyboardResponses.A(); j++)
                        this.transport.OutBuffer.a(this.KeyboardResponses.xu[this.KeyboardResponses.xv+j]);
                }
            }

            this.SendPacket();
        }

        /// <summary>
        /// Builds the next type 50 authentication request with UserName and CachedText112. The
        /// order is a CachedText114 probe first, then an unsent key offer, then the password, then
        /// the keyboard method. With none of these pending, it calls HandleAuthResult(51) instead
        /// of sending.
        /// </summary>
        private void SendAuthRequest()
        {
            //Write out service request
            this.transport.SendByte(50);
            this.transport.OutBuffer.A(this.UserName, this.TextEncoding);
            this.transport.OutBuffer.a(StringTable.CachedText112());

            if(this.IsFirstAuthPending)
            {
                this.IsFirstAuthPending=false;
                this.transport.OutBuffer.a(StringTable.CachedText114());
            }
            else if(this.IsKeyAuthPending && !this.IsKeyAuthSent)
            {
                this.IsKeyAuthResponding=true;
                this.IsKeyAuthPending=false;
                this.IsKeyAuthSent=true;
                this.transport.OutBuffer.a(StringTable.CachedText113());
                // The 0 byte here, compared with the 1 in OnPublicKeyOk, sends the key without a
                // signature. IsKeyAuthResponding routes the server's type 60 reply to
                // OnPublicKeyOk, which then signs.
                this.transport.OutBuffer.a((byte)0);
                this.transport.OutBuffer.a(this.Credentials.State.MessageType);
                MessageBuffer publicKey=this.Credentials.State.WriteRecord();
                this.transport.OutBuffer.A((long)publicKey.A());
                this.transport.OutBuffer.A(ref publicKey.xu, publicKey.xv, publicKey.xx);
                publicKey=null;
            }
            else if(this.IsPasswordAuthPending && !this.IsPasswordAuthSent)
            {
                this.IsPasswordAuthPending=false;
                this.IsPasswordAuthSent=true;
                this.transport.OutBuffer.a(StringTable.CachedText115());
                this.transport.OutBuffer.a((byte)0);
                this.transport.OutBuffer.A(this.Password, this.TextEncoding);
            }
            else if(this.IsKeyboardAuthPending && !this.IsKeyboardAuthSent)
            {
                this.IsKeyAuthResponding=false;
                this.IsKeyboardAuthPending=false;
                this.IsKeyboardAuthSent=true;

                // KeyboardResponses is given Password and a 0 byte for OnInfoRequest to draw from.
                this.KeyboardResponses.B();
                this.KeyboardResponses.A(this.Password);
                this.KeyboardResponses.A((byte)0);
                this.transport.OutBuffer.a(StringTable.CachedText116());
                this.transport.OutBuffer.a(StringTable.CachedText32());
                this.transport.OutBuffer.a(StringTable.CachedText32());
            }
            else
            {
                this.HandleAuthResult(51);
                return;
            }

            this.SendPacket();
        }

        /// <summary>
        /// Handles the result of an authentication request. 52 means success: a type 90 message
        /// with CachedText117, 0, MaxReceiveSize and DefaultWindow opens the channel. 53 stores the
        /// server's banner text. Any other type reads the allowed method list, marks each allowed,
        /// unsent method that AuthMethod permits as pending and sends the next request; with
        /// nothing pending it throws AuthorizationException.
        /// </summary>
        private void HandleAuthResult(int messageType)
        {
            if(messageType==52)
            {
                this.transport.SendByte(90);
                this.transport.OutBuffer.a(StringTable.CachedText117());
                this.transport.OutBuffer.A(0L);
                this.transport.OutBuffer.A((long)this.MaxReceiveSize);
                this.transport.OutBuffer.A((long)this.DefaultWindow);
                this.transport.Ready=true;
            
                this.SendPacket();
                return;
            }
            // Type 53 only stores ServerBanner, which RaiseConnected later passes on, and does not
            // change any authentication state.
            if(messageType==53)
            {
                lock(this)
                    this.ServerBanner=this.transport.InBuffer.E();
            }
            else
            {
                //Auth failed, try something new!
                try
                {
                    string methods=StringTable.CachedText90() + this.transport.InBuffer.E();

                    if(methods.IndexOf(StringTable.CachedText115())>=0)
                    {
                        if(this.AuthMethod==SecurityMode.Both || this.AuthMethod==SecurityMode.Password)
                        {
                            if(!this.IsPasswordAuthSent)
                                this.IsPasswordAuthPending=true;
                        }
                    }
                    if(methods.IndexOf(StringTable.CachedText116())>=0)
                    {
                        if(this.AuthMethod==SecurityMode.Both || this.AuthMethod==SecurityMode.Password)
                        {
                            if(!this.IsKeyboardAuthSent)
                                this.IsKeyboardAuthPending=true;
                        }
                    }
                    if(methods.IndexOf(StringTable.CachedText113())>=0)
                    {
                        if(this.AuthMethod==SecurityMode.Both || this.AuthMethod==SecurityMode.PublicKey)
                        {
                            if(!this.IsKeyAuthSent)
                                this.IsKeyAuthPending=true;
                        }
                    }

                    // IsFirstAuthPending is already false after the probe, so the next request
                    // goes out only when a method was newly marked.
                    if(this.IsPasswordAuthPending || this.IsFirstAuthPending || this.IsKeyAuthPending || this.IsKeyboardAuthPending)
                    {
                        this.SendAuthRequest();
                        return;
                    }
                }
                catch(Exception)
                {
                }
                // Reached when no method is left or when reading the list failed, so both cases
                // produce the same AuthorizationException.
                this.LastException=new AuthorizationException(StringTable.CachedText118());
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw this.LastException;
            }
        }

        /// <summary>
        /// Reads the channel open reply. The first value is skipped, then remoteChannel,
        /// remoteWindow and maxPacketSize are stored; FlushChannelData needs the last two before it
        /// can send anything.
        /// </summary>
        private void OnChannelOpened()
        {
            this.transport.InBuffer.D();
            this.remoteChannel=(int)this.transport.InBuffer.D();
            this.remoteWindow=this.transport.InBuffer.D();
            this.maxPacketSize=this.transport.InBuffer.D();
        }

        /// <summary>
        /// Advances the channel setup one stage per call. Negotiating or Authenticating sends a
        /// type 98 request (CachedText119, 1, CachedText120) and moves to OpeningSubsystem.
        /// OpeningSubsystem sends an SFTP type 1 packet carrying 3. SubsystemStarted picks a random
        /// requestId, sends RealPath for CachedText53 and moves to ResolvingHome. ResolvingHome
        /// becomes Ready, raises Connected and releases Connect. It always returns false.
        /// </summary>
        private bool AdvanceChannel()
        {
            switch(this.stage)
            {
                case ProtocolStage2.Negotiating:
                case ProtocolStage2.Authenticating:
                    //Begin subsystem request
                    this.transport.SendByte(98);
                    this.transport.OutBuffer.A((long)this.remoteChannel);
                    this.transport.OutBuffer.a(StringTable.CachedText119());
                    this.transport.OutBuffer.a((byte)1);
                    this.transport.OutBuffer.a(StringTable.CachedText120());
                    this.stage=ProtocolStage2.OpeningSubsystem;
                    this.SetState(SessionState.Connecting);
                    this.SendPacket();
                    break;
                case ProtocolStage2.OpeningSubsystem:
                    SftpPacket init=this.CreatePacket((byte)1);
                    init.Data.A(3L);
                    this.SendSftpPacket(init);
                    this.stage=ProtocolStage2.OpeningSubsystem;
                    break;
                case ProtocolStage2.SubsystemStarted:
                    this.stage=ProtocolStage2.ResolvingHome;
                    SftpPacket packet;
                    Random random=new Random();

                    // Request ids start at a random non-negative int; CheckRequestId advances the
                    // id after each reply it checks.
                    this.requestId=random.Next();

                    packet=this.CreatePacket((byte)16);
                    this.PendingRequestKind=PendingRequest.RealPath;
                    
                    packet.Data.A(this.requestId);
                    packet.Data.b(StringTable.CachedText53());
                    this.SendSftpPacket(packet);
                    break;
                case ProtocolStage2.ResolvingHome:
                    this.SetState(SessionState.Connected);
                    this.stage=ProtocolStage2.Ready;
                    this.RaiseConnected(null);
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    break;
                case ProtocolStage2.Ready:
                    break;
                case ProtocolStage2.DataDone:
                    break;
                case ProtocolStage2.TimedOut:
                    break;
            }

            return(false);
        }
        
        /// <summary>
        /// Adds the server's window increment to remoteWindow and retries pending channel data. The
        /// channel number is read and ignored, and a failed read releases the waiter before
        /// rethrowing.
        /// </summary>
        private void OnWindowAdjust()
        {
            try
            {
                this.transport.InBuffer.D();
                this.remoteWindow+=(int)this.transport.InBuffer.D();
            }
            catch(Exception)
            {
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                throw;
            }
            this.FlushChannelData();
        }

        /// <summary>
        /// Server channel requests are not acted on; a non-zero byte after the request name gets a
        /// type 100 message back.
        /// </summary>
        private void OnChannelRequest()
        {
            this.transport.InBuffer.D();
            this.transport.InBuffer.E();
            if(this.transport.InBuffer.c()!=0)
            {
                this.transport.SendByte(100);
                this.transport.OutBuffer.A((long)this.remoteChannel);
                this.SendPacket();
            }
        }

        /// <summary>
        /// Appends channel data to channelData after updating the receive window. Each message
        /// lowers localWindow by its length, and once the window drops below DefaultWindow, a type
        /// 93 adjust tops it back up to MaxReceiveSize. For example, window 65536 and three
        /// messages of 11000 bytes leave 32536, so 33000 is granted.
        /// </summary>
        private bool OnChannelData()
        {
            this.transport.InBuffer.D();

            int length=(int)this.transport.InBuffer.D();
            byte[] data=this.transport.InBuffer.B(length);

            this.localWindow-=length;
            if(this.localWindow < this.DefaultWindow)
            {
                this.transport.SendByte(93);
                this.transport.OutBuffer.A((long)this.remoteChannel);
                this.transport.OutBuffer.A(this.MaxReceiveSize-this.localWindow);
                this.SendPacket();

                this.localWindow=this.MaxReceiveSize;
            }
 
            this.channelData.A(ref data);
            return(this.ProcessChannelData());
        }

        /// <summary>
        /// Pulls complete SFTP packets out of channelData. The first packet seen while
        /// OpeningSubsystem moves the stage to SubsystemStarted and continues the setup. A packet
        /// is dispatched only once its Remaining reaches 0; a partial one keeps growing in
        /// currentPacket across calls.
        /// </summary>
        private bool ProcessChannelData()
        {
            bool signal=false;

            while(this.channelData.A()>0 && this.ParsePacket(ref this.channelData.xu, this.channelData.xv, this.channelData.A()))
            {
                if(this.stage==ProtocolStage2.OpeningSubsystem)
                {
                    this.stage=ProtocolStage2.SubsystemStarted;
                    signal=this.AdvanceChannel();
                }

                if(this.currentPacket.Remaining==0)
                    this.DispatchPacket(this.currentPacket);
            }

            return(signal);
        }

        /// <summary>
        /// Starts an outgoing SFTP packet with CachedText121 and then the type byte; callers append
        /// the request fields to Data.
        /// </summary>
        internal SftpPacket CreatePacket(byte type)
        {
            SftpPacket packet=new SftpPacket();
            packet.Length=0;
            packet.Type=type;
            packet.Data=new MessageBuffer();
            packet.Data.A(StringTable.CachedText121());
            packet.Data.a(type);
            return(packet);
        }

        /// <summary>
        /// Sends the packet as channel data. Length is Data.A() minus 4, BufferWriter.A receives it
        /// with Data.xu at offset 0, and Length+4 bytes go to Send, where FlushChannelData may hold
        /// part of them until the window opens.
        /// </summary>
        internal void SendSftpPacket(SftpPacket packet)
        {
            packet.Length=packet.Data.A()-4;
            BufferWriter.A((long)packet.Length, ref packet.Data.xu, 0);
            this.Send(ref packet.Data.xu, 0, packet.Length+4);

            if (this.remoteWindow<0) this.remoteWindow = 0;
        }

        /// <summary>
        /// Feeds channel bytes into currentPacket and returns false when more data is needed. A new
        /// packet reads its length through BufferWriter.B and its type from the fifth byte, copies
        /// up to Length-1 body bytes, and records the rest in Remaining. A continuing packet takes
        /// at most Remaining bytes. For example, Length 100 with 60 bytes available copies 55 and
        /// leaves Remaining 44.
        /// </summary>
        internal bool ParsePacket(ref byte[] data, int offset, int count)
        {
            if(this.currentPacket!=null && this.currentPacket.Remaining==0)
                this.currentPacket=null;
            
            if(this.currentPacket!=null && this.currentPacket.Remaining!=0)
            {
                if(count>this.currentPacket.Remaining)
                    count=(int)this.currentPacket.Remaining;

                this.currentPacket.Data.A(ref data, offset, count);
                this.currentPacket.Remaining-=count;
                this.channelData.A(count);
            }
            else
            {
                this.currentPacket=new SftpPacket();
                this.currentPacket.Length=(int)BufferWriter.B(ref data, offset);
                if(this.currentPacket.Length>0)
                {
                    // With fewer than 5 bytes, currentPacket stays allocated with Remaining 0, so
                    // the next call discards it and starts over from the same bytes.
                    if(count<5)
                        return(false);
                    this.currentPacket.Type=data[offset+4];
                    this.currentPacket.Remaining=this.currentPacket.Length-1;
                    if(count>(this.currentPacket.Remaining + 5))
                        count=(int)(this.currentPacket.Remaining+5);

                    this.currentPacket.Data.A(ref data, 5+offset, count-5);
                    this.currentPacket.Remaining-=count-5;
                    this.channelData.A((int)(this.currentPacket.Length-this.currentPacket.Remaining+4));
                }
                else
                {
                    return(false);                    
                }
            }

            return(true);
        }

        /// <summary>
        /// Text for SFTP status codes 0 to 8; any other code gets the default text.
        /// </summary>
        private string DescribeStatus(int status)
        {
            string text=StringTable.CachedText32();
            switch(status)
            {
                case 0:
                    text = StringTable.CachedText122();
                    break;
                case 1:
                    text = StringTable.CachedText123();
                    break;
                case 2:
                    text = StringTable.CachedText124();
                    break;
                case 3:
                    text = StringTable.CachedText125();
                    break;
                case 4:
                    text = StringTable.CachedText126();
                    break;
                case 5:
                    text = StringTable.CachedText127();
                    break;
                case 6:
                    text = StringTable.CachedText128();
                    break;
                case 7:
                    text = StringTable.CachedText129();
                    break;
                case 8:
                    text = StringTable.CachedText130();
                    break;
                default:
                    text = StringTable.CachedText131();
                    break;
            }
            return(text);
        }

        /// <summary>
        /// Ends the current operation with a status error. It closes a session-owned stream, resets
        /// ActiveTransfer, records a ServerException made of CachedText132 and the status text,
        /// raises Done and releases the waiter.
        /// </summary>
        internal void FailWithStatus(int status)
        {
            this.SetState(SessionState.Connected);
            if(this.ActiveTransfer.Stream!=null)
            {
                if(!this.ActiveTransfer.KeepStreamOpen)
                    this.ActiveTransfer.Stream.Close();
                this.ActiveTransfer.Stream=null;
            }
            this.ActiveTransfer=new TransferState();

            string text=StringTable.CachedText132() + this.DescribeStatus(status);

            this.SetState(SessionState.Connected);

            this.LastException = new ServerException(text);
            this.RaiseDone(this.LastException);

            if(this.CompletionEvent!=null)
                this.CompletionEvent.Set();
        }

        /// <summary>
        /// Routes a complete SFTP reply by PendingRequestKind. Status replies (type 101) are
        /// screened first. A write acknowledgement with writes outstanding only lowers the count.
        /// Other error statuses end the operation through FailWithStatus, except status 1 for reads
        /// and directory reads, any status on StatParent, StatTarget during an upload, a file
        /// opened with OpenFile, and reads with requests outstanding.
        /// </summary>
        internal void DispatchPacket(SftpPacket packet)
        {
            // Type 2 packets, the same type KeepAliveTick sends, are ignored.
            if (packet.Type == 2)
                return;

            long status=0;

            if(packet.Type==101)
            {
                packet.Data.D();
                status=packet.Data.d();

                if(this.PendingRequestKind==PendingRequest.Write && this.outstandingRequests > 0)
                {
                    this.outstandingRequests--;
                }
                else if(this.PendingRequestKind!=PendingRequest.Read || this.outstandingRequests<=0)
                {
                    if(this.PendingRequestKind!=PendingRequest.Read || status!=1)
                    {
                        if(status!=1 || this.PendingRequestKind!=PendingRequest.ReadDir)
                        {
                            if(status!=0)
                            {
                                if((this.PendingRequestKind==PendingRequest.StatTarget && this.state!=SessionState.Uploading)
                                    || (this.PendingRequestKind!=PendingRequest.StatTarget && this.PendingRequestKind!=PendingRequest.StatParent))
                                    if(!this.IsTransferOpen)
                                    {
                                        this.FailWithStatus((int)status);
                                        return;
                                    }
                            }
                        }
                    }
                }
            }
            
            switch(this.PendingRequestKind)
            {
                case PendingRequest.StatTarget:
                case PendingRequest.StatParent:
                    this.OnStatForTransfer((int)status);
                    break;
                case PendingRequest.Open:
                    this.OnOpenResult((int)status);
                    break;
                // For an OpenFile write, one status completes the call. For uploads, each status
                // lets more writes go out while remoteWindow is positive; with limitsPipelining
                // this also needs sendBuffer.A() below 32768 and fewer than 5 outstanding. When
                // IsUsingPty is false, one write is sent per reply.
                case PendingRequest.Write:
                    if(this.IsTransferOpen)
                    {
                        this.SetState(SessionState.Connected);
                        this.RaiseDone(null);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        break;
                    }

                    lock(this.SyncLock)
                        while(this.PendingRequestKind==PendingRequest.Write && this.remoteWindow>0
                            && (!this.limitsPipelining || (this.sendBuffer.A()<32768 && this.outstandingRequests<5)))
                        {
                            if(!this.ContinueUpload())
                                break;
                            if(!this.IsUsingPty)
                                break;
                        }
                    break;
                case PendingRequest.Close:
                    this.OnHandleClosed();
                    break;
                case PendingRequest.Read:
                    lock(this.SyncLock)
                        this.ContinueDownload(packet);
                    break;
                case PendingRequest.RealPath:
                    this.OnRealPath();
                    break;
                case PendingRequest.Stat:
                    this.OnStatResult();
                    break;
                case PendingRequest.SetStat:
                    this.OnSetStatResult(packet, (int)status);
                    break;
                case PendingRequest.MakeDir:
                case PendingRequest.RemoveDir:
                case PendingRequest.Rename:
                case PendingRequest.Remove:
                    this.CompleteSimpleRequest();
                    break;
                case PendingRequest.OpenDir:
                    this.OnOpenResult((int)status);
                    break;
                case PendingRequest.ReadDir:
                    this.OnDirectoryEntries((int)status);
                    break;
            }
        }

        /// <summary>
        /// Sets IsCancelled, which transfers check on their next step. While the socket is still
        /// connecting, it also releases a blocked Connect, which then throws a ServerException.
        /// </summary>
        internal void Cancel()
        {
            this.IsCancelled=true;
            if(this.stage==ProtocolStage2.SocketConnecting && this.CompletionEvent != null)
                this.CompletionEvent.Set();
        }

        /// <summary>
        /// Called at the start of operations. Before Ready it throws one InvalidStateException
        /// message; after Ready, or when PreviousState is not Connected, it throws another.
        /// </summary>
        internal void EnsureReady()
        {
            if(this.stage<ProtocolStage2.Ready)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText133());
                throw this.LastException;
            }
            if(this.stage!=ProtocolStage2.Ready || this.PreviousState!=SessionState.Connected)
            {
                this.LastException=new InvalidStateException(StringTable.CachedText134());
                throw this.LastException;
            }
        }

        /// <summary>
        /// Sends a type 14 request for RemoteTargetPath followed by a 0 value. The status reply
        /// reaches CompleteSimpleRequest, or FailWithStatus on error.
        /// </summary>
        internal void MakeDirectory()
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)14);
            this.PendingRequestKind=PendingRequest.MakeDir;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);
            packet.Data.A(0L);
            
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);

            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// The path overloads set RemoteTargetPath first, so the field stays changed after the call
        /// returns.
        /// </summary>
        internal void MakeDirectory(string path)
        {
            this.RemoteTargetPath = path;
            this.MakeDirectory();
        }

        /// <summary>
        /// Type 15 request for RemoteTargetPath, completing the same way as MakeDirectory.
        /// </summary>
        internal void RemoveDirectory()
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)15);
            this.PendingRequestKind=PendingRequest.RemoveDir;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);            
            
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);

            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        internal void RemoveDirectory(string path)
        {
            this.RemoteTargetPath = path;
            this.RemoveDirectory();
        }

        /// <summary>
        /// Type 13 request removing the file at RemoteTargetPath, completing the same way as
        /// MakeDirectory.
        /// </summary>
        internal void DeleteFile()
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)13);
            this.PendingRequestKind=PendingRequest.Remove;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);            

            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        internal void DeleteFile(string path)
        {
            this.RemoteTargetPath = path;
            this.DeleteFile();
        }

        /// <summary>
        /// Argument order: the new path comes first and the old path second.
        /// </summary>
        internal void Rename(string newPath, string oldPath)
        {
            this.RemoteTargetPath = oldPath;
            this.Rename(newPath);
        }

        /// <summary>
        /// Type 18 request carrying the old path (RemoteTargetPath) and then newPath.
        /// </summary>
        internal void Rename(string newPath)
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)18);
            this.PendingRequestKind=PendingRequest.Rename;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);
            packet.Data.A(newPath, this.TextEncoding);

            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);

            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Type 16 request for RemoteTargetPath. OnRealPath stores the resolved name in
        /// LastOperationResult and writes it to ActiveTransfer.Stream or raises it through
        /// ListItemsReceived.
        /// </summary>
        internal void ResolvePath()
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)16);
            this.PendingRequestKind=PendingRequest.RealPath;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);          

            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        internal void ResolvePath(string path)
        {
            this.RemoteTargetPath = path;
            this.ResolvePath();
        }
        
        internal void ResolvePath(string path, Stream output)
        {
            this.RemoteTargetPath = path;
            this.ResolvePath(output);
        }

        /// <summary>
        /// The result is written to output as ASCII; the stream is not closed, and the session
        /// drops its reference afterwards.
        /// </summary>
        internal void ResolvePath(Stream output)
        {   
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;

            this.ResolvePath();
        }

        /// <summary>
        /// Long-name listing written to output as ASCII; KeepStreamOpen leaves the caller's stream
        /// open after the listing.
        /// </summary>
        internal void ListDetailed(string path, Stream output)
        {
            this.RemoteTargetPath = path;
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.List(TransferDirection.FullListing);
        }

        internal void ListDetailed(Stream output)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.List(TransferDirection.FullListing);
        }

        internal void ListDetailed(string path)
        {
            this.RemoteTargetPath=path;
            this.List(TransferDirection.FullListing);
        }

        /// <summary>
        /// Attribute listing. Each entry becomes an AttributesArgs, and the tree walks use this to
        /// fill their buffers.
        /// </summary>
        internal void ListAttributes(string path)
        {
            this.RemoteTargetPath=path;
            this.List(TransferDirection.Attributes);
        }

        /// <summary>
        /// Short-name listing; directories get CachedText55 appended, as decided in
        /// OnDirectoryEntries.
        /// </summary>
        internal void ListNames(string path, Stream output)
        {
            this.RemoteTargetPath=path;
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.List(TransferDirection.NameList);
        }

        internal void ListNames(Stream output)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.List(TransferDirection.NameList);
        }

        internal void ListNames(string path)
        {
            this.RemoteTargetPath=path;
            this.List(TransferDirection.NameList);
        }

        /// <summary>
        /// Sets the listing format and clears IsCancelled, then opens the directory. OnOpenResult
        /// starts the read loop in OnDirectoryEntries.
        /// </summary>
        internal void List(TransferDirection mode)
        {
            this.TransferMode=mode;
            this.IsCancelled=false;

            this.OpenDirectory();
        }
        
        /// <summary>
        /// Type 11 request for RemoteTargetPath. Because the state is Executing, OnOpenResult goes
        /// on to read the entries, and the blocking wait ends when the handle is closed or an error
        /// is reported.
        /// </summary>
        internal void OpenDirectory()
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)11);
            this.PendingRequestKind=PendingRequest.OpenDir;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);

            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        internal void GetAttributes()
        {
            this.GetAttributes(false);
        }

        internal void GetAttributes(string path)
        {
            this.RemoteTargetPath = path;
            this.GetAttributes(false);
        }

        /// <summary>
        /// followLinks selects type 17 instead of type 7. RemoteDirectory keeps the path so
        /// OnStatResult can name it in AttributesReceived.
        /// </summary>
        internal void GetAttributes(bool followLinks)
        {
            this.EnsureReady();
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet;

            if(followLinks)
                packet=this.CreatePacket((byte)17);
            else
                packet=this.CreatePacket((byte)7);

            this.PendingRequestKind=PendingRequest.Stat;

            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);
            this.RemoteDirectory = this.RemoteTargetPath;
            
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Unlike GetAttributes(path), this overload checks EnsureReady before changing
        /// RemoteTargetPath.
        /// </summary>
        internal void GetAttributes(string path, bool followLinks)
        {
            this.EnsureReady();
            this.RemoteTargetPath = path;
            this.GetAttributes(followLinks);
        }
        
        internal void SetSize(string path, ulong size)
        {
            this.RemoteTargetPath=path;
            this.SetSize(size);
        }

        /// <summary>
        /// Each attribute setter starts a fresh ActiveTransfer, dropping without closing any stream
        /// reference, so only its own flag group is sent.
        /// </summary>
        internal void SetSize(ulong size)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
                
            this.ActiveTransfer.Attributes.Size=size;
            this.ActiveTransfer.Attributes.Flags=1;
            this.SendSetStat();
        }

        internal void SetPermissions(string path, long permissions)
        {
            this.RemoteTargetPath=path;
            this.SetPermissions(permissions);
        }

        internal void SetPermissions(long permissions)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
                
            this.ActiveTransfer.Attributes.Permissions=((ulong)permissions);
            this.ActiveTransfer.Attributes.Flags=4;
            this.SendSetStat();
        }

        internal void SetOwner(string path, long userId, long groupId)
        {
            this.RemoteTargetPath = path;
            this.SetOwner(userId, groupId);
        }

        internal void SetOwner(long userId, long groupId)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();
                
            this.ActiveTransfer.Attributes.UserId=((ulong)userId);
            this.ActiveTransfer.Attributes.GroupId=((ulong)groupId);
            this.ActiveTransfer.Attributes.Flags=2;
            this.SendSetStat();
        }

        internal void SetTimes(string path, DateTime accessed, DateTime modified)
        {
            this.RemoteTargetPath = path;
            this.SetTimes(accessed, modified);
        }

        internal void SetTimes(DateTime accessed, DateTime modified)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();

            // Times are converted to UTC and sent as whole seconds after unixEpoch: the tick
            // difference divided by 10000000 ticks per second. A time 90.5 seconds after unixEpoch
            // gives 90.
            this.ActiveTransfer.Attributes.AccessTime=((ulong)(accessed.ToUniversalTime().Ticks-this.unixEpoch.Ticks))/10000000;
            this.ActiveTransfer.Attributes.ModifyTime=((ulong)(modified.ToUniversalTime().Ticks-this.unixEpoch.Ticks))/10000000;
            this.ActiveTransfer.Attributes.Flags=8;
            this.SendSetStat();
        }

        internal void SetAttributes(string path, ulong size, long userId, long groupId, long permissions, DateTime accessed, DateTime modified)
        {
            this.RemoteTargetPath = path;
            this.SetAttributes(size, userId, groupId, permissions, accessed, modified);
        }

        internal void SetAttributes(ulong size, long userId, long groupId, long permissions, DateTime accessed, DateTime modified)
        {
            if(this.ActiveTransfer.Stream!=null)
                this.ActiveTransfer.Stream=null;
            this.ActiveTransfer=new TransferState();

            this.ActiveTransfer.Attributes.Size=size;
            this.ActiveTransfer.Attributes.UserId=((ulong)userId);
            this.ActiveTransfer.Attributes.GroupId=((ulong)groupId);
            this.ActiveTransfer.Attributes.Permissions=((ulong)permissions);
            this.ActiveTransfer.Attributes.AccessTime=((ulong)(accessed.ToUniversalTime().Ticks-this.unixEpoch.Ticks))/10000000;
            this.ActiveTransfer.Attributes.ModifyTime=((ulong)(modified.ToUniversalTime().Ticks-this.unixEpoch.Ticks))/10000000;
            // 15 is 1|2|4|8, so all four attribute groups are sent.
            this.ActiveTransfer.Attributes.Flags=15;
            this.SendSetStat();            
        }

        /// <summary>
        /// Sends a type 9 request for RemoteTargetPath with the flag word and the groups it
        /// selects, in the order size, ids, permissions, times. The reply goes to OnSetStatResult.
        /// </summary>
        internal void SendSetStat()
        {
            this.SetState(SessionState.Executing);

            this.LastException=null;
            SftpPacket packet=this.CreatePacket((byte)9);
            this.PendingRequestKind=PendingRequest.SetStat;
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);
            packet.Data.A((long)this.ActiveTransfer.Attributes.Flags);
            
            if((this.ActiveTransfer.Attributes.Flags&1)>0)
            {
                // The size is written as two values, the upper 32 bits and then the lower 32 bits;
                // 5000000000 gives 1 and 705032704.
                packet.Data.A((long)this.ActiveTransfer.Attributes.Size >> 32);
                int low = (int)this.ActiveTransfer.Attributes.Size;
                packet.Data.A((long)low);
            }
            if((this.ActiveTransfer.Attributes.Flags&2)>0)
            {
                packet.Data.A((long)this.ActiveTransfer.Attributes.UserId);
                packet.Data.A((long)this.ActiveTransfer.Attributes.GroupId);
            }
            if((this.ActiveTransfer.Attributes.Flags&4)>0)
            {
                packet.Data.A((long)this.ActiveTransfer.Attributes.Permissions);
            }
            if((this.ActiveTransfer.Attributes.Flags&8)>0)
            {
                packet.Data.A((long)this.ActiveTransfer.Attributes.AccessTime);
                packet.Data.A((long)this.ActiveTransfer.Attributes.ModifyTime);
            }

            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// RemoteSourcePath holds the local path for downloads too. It may name a folder, in which
        /// case StartDownload saves the file under the remote file name inside it.
        /// </summary>
        internal void Download(string localPath, string remotePath)
        {
            this.EnsureReady();
            this.RemoteSourcePath = localPath;
            this.RemoteTargetPath = remotePath;
            this.ActiveTransfer=new TransferState();
            this.StartDownload();
        }

        /// <summary>
        /// Requires RemoteSourcePath to be set beforehand; the local target comes from that field.
        /// </summary>
        internal void Download(string remotePath)
        {
            if (this.RemoteSourcePath.Length == 0)
                throw new InvalidSettingException(StringTable.CachedText135());
            this.EnsureReady();
            this.RemoteTargetPath=remotePath;
            this.ActiveTransfer=new TransferState();
            this.StartDownload();
        }

        /// <summary>
        /// Downloads into the caller's stream, which stays open afterwards because KeepStreamOpen
        /// is set.
        /// </summary>
        internal void Download(Stream output, string remotePath)
        {
            this.EnsureReady();
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;
            this.RemoteTargetPath=remotePath;

            this.StartDownload();
        }

        internal void Download(Stream output)
        {
            this.EnsureReady();
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=output;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.StartDownload();
        }

        internal void Download()
        {
            this.EnsureReady();
            this.ActiveTransfer=new TransferState();

            this.StartDownload();
        }
        
        /// <summary>
        /// Prepares the local target and starts the download with a type 17 stat of
        /// RemoteTargetPath. Without a caller stream, the local file is RemoteSourcePath itself or,
        /// when that is an existing folder, the remote file name inside it. OnStatForTransfer then
        /// opens the remote file and ContinueDownload reads it.
        /// </summary>
        private void StartDownload()
        {
            // Same registry check as in Connect, run for each single-file download.
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }

            DirectoryInfo folder=null;
            try
            {
                folder=new DirectoryInfo(this.RemoteSourcePath);
            }
            catch(Exception)
            {
            }

            // Unless resuming, an existing local file is deleted first, because ContinueDownload
            // later opens it with OpenOrCreate and would otherwise keep stale bytes past the new
            // end.
            if(this.ActiveTransfer.Stream==null)
            {
                try
                {
                    if(!folder.Exists && !this.IsResume)
                        File.Delete(this.RemoteSourcePath);
                }
                catch(Exception){}
            }

            if(this.ActiveTransfer.Stream==null)
            {
                if(folder.Exists)
                {
                    this.ActiveTransfer.LocalFile=Path.Combine(this.RemoteSourcePath, Path.GetFileName(this.RemoteTargetPath));
                    try
                    {
                        if(!this.IsResume)
                            File.Delete(this.ActiveTransfer.LocalFile);
                    }
                    catch(Exception){}
                }
                else
                {
                    this.ActiveTransfer.LocalFile=this.RemoteSourcePath;
                }                
            }

            // Resume: the existing local length becomes LocalPosition, RemotePosition and Length,
            // and the file is closed again. ContinueDownload reopens it and seeks to the end.
            if(this.IsResume && this.ActiveTransfer.Stream==null)
            {
                this.ActiveTransfer.Stream=File.Open(this.ActiveTransfer.LocalFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
                this.ActiveTransfer.Stream.Seek(0, SeekOrigin.End);
                this.ActiveTransfer.RemotePosition=this.ActiveTransfer.LocalPosition=this.ActiveTransfer.Length=((ulong)this.ActiveTransfer.Stream.Length);
                if(!this.ActiveTransfer.KeepStreamOpen)
                    this.ActiveTransfer.Stream.Close();
                this.ActiveTransfer.Stream=null;

                this.ConnectStartTime=this.LastActivityTime=DateTime.Now;
                this.BytesTransferred=0;
            }            

            // Neither a local file nor a stream means there is nowhere to write, so the download
            // is refused before any request.
            if(this.ActiveTransfer.LocalFile==null && this.ActiveTransfer.Stream==null)
            {
                this.LastException=new InvalidSettingException(StringTable.CachedText136());
                throw this.LastException;
            }
            this.IsCancelled=false;

            // The download starts with a stat. Its reply decides whether to open and read; an
            // error status fails the download in DispatchPacket.
            SftpPacket packet=this.CreatePacket((byte)17);
            this.SetState(SessionState.Downloading);
            this.PendingRequestKind=PendingRequest.StatTarget;
            
            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);
            
            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            if(this.IsBlocking)
            {
                this.CompletionEvent.WaitOne();
                if(this.IsCancelled && this.LastException==null)
                {
                    this.LastException=new ServerException(StringTable.CachedText29());
                }
                if(this.LastException!=null)
                    throw this.LastException;
            }
        }

        /// <summary>
        /// Append uploads set IsUpload. They write starting at the remote file's current size from
        /// the stat, and the open leaves out the truncate bit.
        /// </summary>
        internal void Append(string localPath, string remotePath)
        {
            this.RemoteTargetPath = remotePath;
            this.Append(localPath);
        }

        internal void Append(string localPath)
        {
            this.RemoteSourcePath = localPath;
            this.Append();
        }
        
        internal void Append(Stream input, string remotePath)
        {
            this.RemoteTargetPath = remotePath;
            this.Append(input);
        }

        /// <summary>
        /// Appends from the caller's stream, which stays open afterwards.
        /// </summary>
        internal void Append(Stream input)
        {
            this.ActiveTransfer=new TransferState();
            this.ActiveTransfer.Stream=input;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.IsUpload=true;
            this.StartUpload();
        }
        
        /// <summary>
        /// Opens RemoteSourcePath for reading with FileShare.Read and resets the transfer counters
        /// before appending it.
        /// </summary>
        internal void Append()
        {
            this.ActiveTransfer=new TransferState();

            if (this.RemoteSourcePath.Length==0)
                throw new InvalidSettingException(StringTable.CachedText135());
              
            this.ActiveTransfer.Stream=File.Open(this.RemoteSourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            this.ConnectStartTime=this.LastActivityTime=DateTime.Now;
            this.BytesTransferred=0;

            this.IsUpload=true;
            this.StartUpload();
        }

        internal void Upload(string localPath, string remotePath)
        {
            this.RemoteTargetPath = remotePath;
            this.Upload(localPath);
        }

        internal void Upload(string localPath)
        {
            this.RemoteSourcePath = localPath;
            this.Upload();
        }

        internal void Upload(Stream input, string remotePath)
        {
            this.RemoteTargetPath = remotePath;
            this.Upload(input);
        }

        /// <summary>
        /// Uploads from the caller's stream, replacing the remote file; the stream stays open
        /// afterwards.
        /// </summary>
        internal void Upload(Stream input)
        {
            this.ActiveTransfer=new TransferState();

            this.ActiveTransfer.Stream=input;
            this.ActiveTransfer.KeepStreamOpen=true;
            this.ActiveTransfer.InMemory=false;

            this.IsUpload=false;
            this.StartUpload();
        }

        /// <summary>
        /// Uploads the local file at RemoteSourcePath, opened for reading, to RemoteTargetPath.
        /// </summary>
        internal void Upload()
        {
            this.ActiveTransfer=new TransferState();

            if (this.RemoteSourcePath.Length == 0)
                throw new InvalidSettingException(StringTable.CachedText135());
            
            this.ActiveTransfer.Stream=File.Open(this.RemoteSourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            this.ConnectStartTime=this.LastActivityTime=DateTime.Now;
            this.BytesTransferred=0;

            this.IsUpload=false;
            this.StartUpload();
        }

        /// <summary>
        /// Validates the source, measures a seekable stream's length and rewinds it to 0, and sets
        /// the Uploading state. It starts the throttle timer when BytesPerTick is set and sends a
        /// type 17 stat of RemoteTargetPath. OnStatForTransfer then decides whether the target is a
        /// directory or its parent must be checked, and opens the remote file.
        /// </summary>
        internal void StartUpload()
        {
            // Resume and append together are refused.
            if(this.IsResume && this.IsUpload)
                throw new InvalidSettingException(StringTable.CachedText137());

            SftpPacket packet;
            if(!IsLicensed)
            {
                long lastRun=0;
                DateTime now=DateTime.Now;
                string keyPath=StringTable.CachedText0();
                keyPath+=LicenseKey;
                Microsoft.Win32.RegistryKey key=null;
                try
                {
                    key=Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath,true);
                }
                catch(Exception)
                {
                    try
                    {
                        if(key==null)
                            key=Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath,true);
                    }
                    catch(Exception)
                    {
                        throw new LicenseInvalidException(StringTable.CachedText57());
                    }
                }
                try
                {
                    if(key!=null)
                        lastRun=Convert.ToInt64(key.GetValue(StringTable.CachedText58(), StringTable.CachedText2()));
                    else
                        key=Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                }
                catch(Exception)
                {
                    try
                    {
                        key=Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    }
                    catch(Exception)
                    {
                    }
                }
                try
                {
                    key.SetValue(StringTable.CachedText58(), now.Ticks);
                    key.Close();
                    if(lastRun==0 || (now.Ticks-lastRun)/3600000000>0 || lastRun>now.Ticks)
                        new A(LicenseKey, LicenseUrl){jc={Text=StringTable.CachedText56()}}.jl();
                }
                catch(Exception)
                {
                    throw new LicenseInvalidException(StringTable.CachedText57());
                }
            }

            if (this.RemoteTargetPath.Length==0)
                throw new InvalidSettingException(StringTable.CachedText138());
            if(!this.ActiveTransfer.Stream.CanRead)
                throw new InvalidSettingException(StringTable.CachedText139());

            // Non-seekable streams are uploaded in reads of up to 32768 bytes until a read returns
            // 0.
            if(this.ActiveTransfer.Stream.CanSeek)
            {
                this.ActiveTransfer.Stream.Seek(0, SeekOrigin.End);
                this.ActiveTransfer.Length=((ulong)this.ActiveTransfer.Stream.Length);
                this.ActiveTransfer.Stream.Seek(0, SeekOrigin.Begin);
                this.ActiveTransfer.CanSeek=true;
            }
            else
            {
                this.ActiveTransfer.CanSeek=false;
            }
            this.SetState(SessionState.Uploading);

            // A throttled upload restarts its timer and budget here, before the first write.
            if(this.BytesPerTick!=0)
            {
                if(this.ThrottleTimer!=null)
                {
                    this.ThrottleTimer.Change(-1,-1);
                    this.ThrottleTimer.Dispose();
                    this.ThrottleTimer=null;
                }
                this.ThrottleBudget=this.BytesPerTick;
                this.ThrottleUsed=0;
                this.ThrottleTimer=new Timer(new TimerCallback(ThrottleTick), this, 100, 100);
            }

            packet=this.CreatePacket((byte)17);

            this.IsCancelled=false;
            this.PendingRequestKind=PendingRequest.StatTarget;

            packet.Data.A(this.requestId);
            packet.Data.A(this.RemoteTargetPath, this.TextEncoding);

            if(this.IsBlocking)
            {
                this.CompletionEvent=new AutoResetEvent(false);
                this.LastException=null;
            }
            this.SendSftpPacket(packet);
            
            // While the pending request is still StatTarget, a recorded error is cleared and the
            // wait repeats; other errors are thrown. A Closed stage ends the wait with a
            // ServerException.
            if(this.IsBlocking)
            {
                bool retry=false;
                do
                {
                    retry=false;
                    this.CompletionEvent.WaitOne();
                    if(this.IsCancelled && this.LastException==null)
                    {
                        this.LastException=new ServerException(StringTable.CachedText29());
                    }
                    if(this.LastException!=null)
                    {
                        if(this.PendingRequestKind==PendingRequest.StatTarget)
                        {
                            this.CompletionEvent=new AutoResetEvent(false);
                            this.LastException=null;
                            retry=true;
                        }
                        else
                            throw this.LastException;
                    }
                    if(this.stage==ProtocolStage2.Closed)
                    {
                        this.LastException=new ServerException(StringTable.CachedText63());
                        throw this.LastException;
                    }
                }while(retry);
            }
        }

        /// <summary>
        /// Converts CachedText51 separators to CachedText55; null passes through unchanged.
        /// </summary>
        private string ToRemotePath(string path)
        {
            if (path == null)
            {
                return(path);
            }
            return(path.Replace(StringTable.CachedText51(), StringTable.CachedText55()));
        }

        internal bool CheckRequestId()
        {
            return(this.CheckRequestId(this.currentPacket));
        }

        /// <summary>
        /// Compares the value from packet.Data.D() with requestId, which is incremented whether or
        /// not they match. A mismatch ends the operation with a ProtocolException through Done and
        /// returns false.
        /// </summary>
        internal bool CheckRequestId(SftpPacket packet)
        {
            long received = packet.Data.D();
            long expected = this.requestId;
            this.requestId = expected + 1;
            if(received!=expected)
            {           
                this.SetState(SessionState.Connected);
                this.RaiseDone(new ProtocolException(StringTable.CachedText140()));
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return(false);
            }
            return(true);
        }

        /// <summary>
        /// Ends a request whose only reply is a status. The state returns to Connected,
        /// ActiveTransfer is reset with its stream reference dropped, Done is raised without error
        /// and the waiter is released. DispatchPacket diverts error statuses to FailWithStatus
        /// first, except while a file is open.
        /// </summary>
        private void CompleteSimpleRequest()
        {
            this.SetState(SessionState.Connected);
            
            if(this.ActiveTransfer.Stream!=null)
            {
                this.ActiveTransfer.Stream=null;
            }
            this.ActiveTransfer=new TransferState();
            
            this.SetState(SessionState.Connected);
            this.RaiseDone(null);
            if(this.CompletionEvent!=null)
                this.CompletionEvent.Set();
        }

        private void OnRealPath()
        {
            string path;
            int count=0;
            int length=0;
            if(this.currentPacket.Type==104)
            {
                if(!this.CheckRequestId())
                    return;
                count=(int)this.currentPacket.Data.D();
                path=this.currentPacket.Data.A(ref length);
            }
            else
            {
                this.SetState(SessionState.Connected);
                this.RaiseDone(new ProtocolException(StringTable.CachedText141()));
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return;
            }

            if(this.stage!=ProtocolStage2.ResolvingHome)
            {
                this.SetState(SessionState.Connected);
                string result;
                if(count!=0)
                    result=path;
                else
                    result=this.RemoteTargetPath;
                this.LastOperationResult=result;

                if(this.ActiveTransfer.Stream!=null)
                {
                    byte[] data=Encoding.ASCII.GetBytes(result);
                    this.ActiveTransfer.Stream.Write(data, 0, data.Length);
                    data=null;
                    this.ActiveTransfer.Stream=null;
                    this.ActiveTransfer=new TransferState();
                }
                else
                    this.RaiseListItems(result);

                this.SetState(SessionState.Connected);
                this.RaiseDone(null);
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
            }
            else
            {
                this.RemoteTargetPath = path;
                this.AdvanceChannel();
            }
        }

        internal void OnOpenResult(int status)
        {
            if(this.currentPacket.Type==102)
            {
                if(!this.CheckRequestId())
                    return;

                int length=(int)this.currentPacket.Data.D();
                this.ActiveTransfer.Handle=this.currentPacket.Data.B(length);
            }
            else
            {
                if(this.currentPacket.Type==101 && status != 0)
                {
                    this.IsTransferOpen=false;
                    this.LastReadData=null;
                    string text=this.DescribeStatus(status);
                    text = StringTable.CachedText132() + text;

                    this.SetState(SessionState.Connected);
                    this.RaiseDone(new ServerException(text));
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                }
                return;
            }

            if(this.IsTransferOpen)
            {
                this.SetState(SessionState.Connected);
                this.RaiseDone(null);
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return;
            }
            
            if(this.state==SessionState.Uploading)
            {
                if(this.IsResume)
                {
                    this.ActiveTransfer.LocalPosition=this.ActiveTransfer.Attributes.Size;
                    this.ActiveTransfer.RemotePosition=this.ActiveTransfer.Attributes.Size;
                }
                if(this.IsUpload)
                {
                    this.ActiveTransfer.RemotePosition=this.ActiveTransfer.Attributes.Size;
                }

                bool more;
                lock(this.SyncLock)
                    more=this.ContinueUpload();
                if(!more)
                    return;
            }
            
            if(this.state==SessionState.Downloading)
            {
                lock(this.SyncLock)
                    this.ContinueDownload(null);
            }

            if(this.state==SessionState.Executing)
            {
                this.currentPacket=null;
                this.OnDirectoryEntries(0);
            }
        }

        internal void OnDirectoryEntries(int status)
        {
            uint count;
            string fileName=null;
            string listing=StringTable.CachedText32();
            string longName;
            System.Collections.ArrayList items=new System.Collections.ArrayList();

            if(this.currentPacket!=null)
            {
                if(this.currentPacket.Type==104)
                {
                    if(!this.CheckRequestId())
                        return;
                    count=((uint)this.currentPacket.Data.D());
                    SftpPacket next;
                    for(int i=0; i<count; i++)
                    {
                        fileName=this.currentPacket.Data.A(this.TextEncoding);
                        longName=this.currentPacket.Data.A(this.TextEncoding);
                        this.ReadAttributes();

                        if (longName != null && longName.Length > 0)
                        {
                            switch (this.TransferMode)
                            {
                                case TransferDirection.FullListing:
                                    listing += longName;
                                    break;
                                case TransferDirection.NameList:
                                    listing += fileName;
                                    if((this.ActiveTransfer.Attributes.Permissions&16384)!=0 && fileName.IndexOf(StringTable.CachedText55())==-1)
                                        listing += StringTable.CachedText55();
                                    break;
                                case TransferDirection.Attributes:
                                    AttributesArgs item = new AttributesArgs(fileName,
                                        (long)this.ActiveTransfer.Attributes.Size,
                                        (long)this.ActiveTransfer.Attributes.UserId,
                                        (long)this.ActiveTransfer.Attributes.GroupId,
                                        (long)this.ActiveTransfer.Attributes.Permissions,
                                        this.unixEpoch.AddSeconds(this.ActiveTransfer.Attributes.AccessTime).ToLocalTime(),
                                        this.unixEpoch.AddSeconds(this.ActiveTransfer.Attributes.ModifyTime).ToLocalTime());
                                    items.Add(item);
                                    listing += longName;
                                    break;
                            }
                            listing += StringTable.CachedText142();
                        }
                    }                    
                    this.LastOperationResult += listing;

                    if(this.TransferMode==TransferDirection.Attributes)
                    {
                        AttributesArgs[] list=new AttributesArgs[items.Count];
                        for(int i=0; i<items.Count; i++)
                            list[i]=(AttributesArgs)items[i];

                        this.RaiseAttributesList(list);
                    }
                    else if(this.ActiveTransfer.Stream!=null)
                    {
                        byte[] data=Encoding.ASCII.GetBytes(listing);
                        this.ActiveTransfer.Stream.Write(data, 0, data.Length);
                        data=null;
                    }
                    else
                        this.RaiseListItems(listing); 

                    this.PendingRequestKind=PendingRequest.ReadDir;
                    next=this.CreatePacket((byte)12);
                    next.Data.A(this.requestId);
                    next.Data.A((long)this.ActiveTransfer.Handle.Length);
                    next.Data.A(ref this.ActiveTransfer.Handle);
                    this.SendSftpPacket(next);
                    return;
                }
                if(this.currentPacket.Type==101)
                {
                    if(status!=1)
                    {                    
                        this.SetState(SessionState.Connected);
                        this.RaiseDone(new ServerException(StringTable.CachedText132() + this.DescribeStatus(status)));
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                    }
                    this.CloseHandle();
                    if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                        this.ActiveTransfer.Stream.Close();
                    this.ActiveTransfer=new TransferState();
                    return;
                }
                this.SetState(SessionState.Connected);
                this.RaiseDone(new ProtocolException(StringTable.CachedText143()));
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
            }
            else
            {
                this.PendingRequestKind=PendingRequest.ReadDir;
                SftpPacket request=this.CreatePacket((byte)12);
                request.Data.A(this.requestId);
                request.Data.A((long)this.ActiveTransfer.Handle.Length);
                request.Data.A(ref this.ActiveTransfer.Handle);

                this.LastOperationResult=StringTable.CachedText32();
                this.SendSftpPacket(request);
            }
        }

        internal void ReadAttributes()
        {
            this.ActiveTransfer.Attributes.Flags=(ulong)this.currentPacket.Data.D();
            if((this.ActiveTransfer.Attributes.Flags&1)!=0)
            {
                long size=this.currentPacket.Data.D()<<32;
                size+=this.currentPacket.Data.D();
                this.ActiveTransfer.Attributes.Size=((ulong)size);
            }
            
            if((this.ActiveTransfer.Attributes.Flags&2)!=0)
            {
                this.ActiveTransfer.Attributes.UserId=(ulong)this.currentPacket.Data.D();
                this.ActiveTransfer.Attributes.GroupId=(ulong)this.currentPacket.Data.D();
            }
            
            if((this.ActiveTransfer.Attributes.Flags&4)!=0)
            {
                this.ActiveTransfer.Attributes.Permissions=(ulong)this.currentPacket.Data.D();
            }
            
            if((this.ActiveTransfer.Attributes.Flags&8)!=0)
            {
                this.ActiveTransfer.Attributes.AccessTime=(ulong)this.currentPacket.Data.D();
                this.ActiveTransfer.Attributes.ModifyTime=(ulong)this.currentPacket.Data.D();
            }
            
            if((this.ActiveTransfer.Attributes.Flags&2147483648)!=0)
            {
                int extended=(int)this.currentPacket.Data.D();
                for(int i=0; i<extended; i++)
                {
                    this.currentPacket.Data.E();
                    this.currentPacket.Data.E();
                }
            }
        }

        internal void CloseHandle()
        {
            SftpPacket packet=this.CreatePacket((byte)4);
            this.PendingRequestKind=PendingRequest.Close;
            packet.Data.A(this.requestId);
            packet.Data.A((long)this.ActiveTransfer.Handle.Length);
            packet.Data.A(ref this.ActiveTransfer.Handle);

            this.SendSftpPacket(packet);
            
            this.ActiveTransfer.Handle=null;
            if(this.ActiveTransfer.Stream!=null)
            {
                if(!this.ActiveTransfer.KeepStreamOpen)
                    this.ActiveTransfer.Stream.Close();
                this.ActiveTransfer.Stream=null;
            }
        }

        internal void OnHandleClosed()
        {
            if(this.state!=SessionState.Connected)
            {
                this.SetState(SessionState.Connected);
                if(this.IsCancelled && this.LastException!=null)
                    this.RaiseDone(this.LastException);
                else
                    this.RaiseDone(null);
            }
            if(this.CompletionEvent!=null)
                this.CompletionEvent.Set();
        }

        private void OnStatResult()
        {
            if(this.currentPacket.Type==105)
            {
                if(!this.CheckRequestId())
                    return;
                this.ReadAttributes();

                this.LastOperationResult = string.Format(StringTable.CachedText144(), new object[]{
                    this.ActiveTransfer.Attributes.Size,
                    this.ActiveTransfer.Attributes.UserId,
                    this.ActiveTransfer.Attributes.GroupId,
                    this.ActiveTransfer.Attributes.Permissions,
                    this.unixEpoch.AddSeconds(this.ActiveTransfer.Attributes.AccessTime),
                    this.unixEpoch.AddSeconds(this.ActiveTransfer.Attributes.ModifyTime)});
                
                this.RaiseAttributes(this.RemoteDirectory, 
                     (long)this.ActiveTransfer.Attributes.Size, 
                     (long)this.ActiveTransfer.Attributes.UserId, 
                     (long)this.ActiveTransfer.Attributes.GroupId, 
                     (long)this.ActiveTransfer.Attributes.Permissions, 
                     this.unixEpoch.AddSeconds(this.ActiveTransfer.Attributes.AccessTime).ToLocalTime(),
                     this.unixEpoch.AddSeconds(this.ActiveTransfer.Attributes.ModifyTime).ToLocalTime() );

                this.SetState(SessionState.Connected);
                this.RaiseDone(null);
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
            }
            else
            {
                this.SetState(SessionState.Connected);
                this.RaiseDone(new ProtocolException(StringTable.CachedText145()));
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
            }
        }

        internal void OnSetStatResult(SftpPacket packet, int status)
        {
            if(this.currentPacket.Type==101)
            {
                if(status!=0)
                {
                    this.FailWithStatus(status);
                    return;
                }
            }
            else
            {
                this.SetState(SessionState.Connected);
                this.RaiseDone(new ProtocolException(StringTable.CachedText146()));
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return;
            }

            this.RaiseDone(null);

            if(this.CompletionEvent!=null)
                this.CompletionEvent.Set();
        }

        internal void OnStatForTransfer(int status)
        {
            if(this.currentPacket.Type==105)
            {                
                if(!this.CheckRequestId())
                    return;
                this.ReadAttributes();

                if(this.PendingRequestKind==PendingRequest.StatParent && (this.ActiveTransfer.Attributes.Permissions&16384)==0 && this.state == SessionState.Uploading)
                {
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(new ServerException(StringTable.CachedText147()));
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    return;
                }

                if(this.PendingRequestKind==PendingRequest.StatTarget && (this.ActiveTransfer.Attributes.Permissions&16384)!=0 && this.state == SessionState.Uploading)
                {   
                    if(this.ActiveTransfer.KeepStreamOpen)
                    {
                        this.SetState(SessionState.Connected);
                        this.PendingRequestKind=PendingRequest.None;
                        this.RaiseDone(new InvalidSettingException(StringTable.CachedText148()));
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        return;
                    }

                    this.RemoteTargetPath=this.ToRemotePath(Path.Combine(this.RemoteTargetPath, Path.GetFileName(this.RemoteSourcePath)));

                    if (this.IsResume)
                    {
                        this.ActiveTransfer.Attributes.Size=0;
                        
                        SftpPacket packet=this.CreatePacket((byte)17);
                        this.PendingRequestKind=PendingRequest.StatTarget;

                        packet.Data.A(this.requestId);
                        packet.Data.A(this.RemoteTargetPath, this.TextEncoding);

                        this.SendSftpPacket(packet);

                        return;
                    }
                }
                if(this.PendingRequestKind==PendingRequest.StatParent && (this.ActiveTransfer.Attributes.Permissions&16384)!=0 && this.state == SessionState.Downloading)
                {               
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(new ServerException(StringTable.CachedText149()));
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    return;
                }
            }
            else if(this.currentPacket.Type == 101)
            {
                if(this.PendingRequestKind!=PendingRequest.StatTarget || this.state!=SessionState.Uploading || !this.isLenientServer)
                {
                    if(this.PendingRequestKind==PendingRequest.StatTarget && this.state==SessionState.Uploading)
                    {
                        if(status!=0)
                        {
                            string parent=this.ToRemotePath(Path.GetDirectoryName(this.RemoteTargetPath));
                            if(parent==null || parent.Length==0)
                                parent=StringTable.CachedText55();
                            SftpPacket packet=this.CreatePacket((byte)17);
                            this.PendingRequestKind=PendingRequest.StatParent;

                            packet.Data.A(this.requestId);
                            packet.Data.A(parent, this.TextEncoding);

                            this.SendSftpPacket(packet);
                        }
                        return;
                    }
                    if(this.PendingRequestKind!=PendingRequest.StatParent || status!=2)
                    {
                        if(status!=0)
                        {
                            this.SetState(SessionState.Connected);
                            this.RaiseDone(new ServerException(StringTable.CachedText132() + this.DescribeStatus(status)));
                            if(this.CompletionEvent!=null)
                                this.CompletionEvent.Set();
                        }
                        return;
                    }
                }
            }
            else
            {
                this.SetState(SessionState.Connected);
                if(this.PendingRequestKind==PendingRequest.StatTarget)
                    this.RaiseDone(new ProtocolException(StringTable.CachedText150()));
                else
                    this.RaiseDone(new ServerException(StringTable.CachedText147()));
                if(this.CompletionEvent!=null)
                    this.CompletionEvent.Set();
                return;
            }

            if(this.state==SessionState.Uploading)
            {
                if(this.PendingRequestKind==PendingRequest.StatParent)
                    this.ActiveTransfer.Attributes.Size=0;
                this.OpenRemote(10L | ((this.IsResume || this.IsUpload)?0L:16L));
            }                

            if(this.state==SessionState.Downloading)
            {
                this.OpenRemote(1L);
            }
        }

        internal void OpenRemote(long mode)
        {
            this.OpenRemote(this.RemoteTargetPath, mode);
        }
        
        internal void OpenRemote(string path, long mode)
        {
            SftpPacket packet=this.CreatePacket((byte)3);
            this.PendingRequestKind=PendingRequest.Open;
            packet.Data.A(this.requestId);
            packet.Data.A(path, this.TextEncoding);
            packet.Data.A(mode);
            packet.Data.A(0L);

            this.SendSftpPacket(packet);
        }

        internal void ContinueDownload(SftpPacket packet)
        {
            int chunk;
            bool finished=false;

            if(this.IsCancelled)
            {
                this.outstandingRequests=0;
                this.LastException=new ServerException(StringTable.CachedText29());
                if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                   this.ActiveTransfer.Stream.Close();
                this.ActiveTransfer.Stream=null;
                this.CloseHandle();
                this.ActiveTransfer=new TransferState();                
                return;
            }

            ulong requested;
            if(this.IsTransferOpen)
            {
                this.LastReadData=null;
                if(packet!=null && packet.Type==103)
                {
                    if(!this.CheckRequestId(packet))
                        return;
                    this.requestId--;
                    this.outstandingRequests--;
                    uint length=((uint)packet.Data.D());
                    this.LastReadData=packet.Data.B((int)length);
                    if(length>0)
                        this.RaiseRemoteData(this.LastReadData);
                    
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(null);
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    return;
                }
            }

            if(this.PendingRequestKind==PendingRequest.Read && packet!=null)
            {
                if(packet.Type==103)
                {
                    if(!this.CheckRequestId(packet))
                        return;
                    this.requestId--;
                    this.outstandingRequests--;

                    uint length=((uint)packet.Data.D());
                    byte[] data=packet.Data.B((int)length);
                    if(length>0)
                    {
                        this.ActiveTransfer.RemotePosition+=length;

                        if(this.ActiveTransfer.Stream!=null || this.ActiveTransfer.InMemory)
                        {
                            if(this.IsTextMode)
                            {
                                byte[] converted=new byte[length*2];
                                int source=0;
                                int target=0;
                                while(source<length)
                                {
                                    if(data[source]==10)
                                        converted[target++]=13;
                                    converted[target++]=data[source++];
                                }
                                chunk=data.Length;
                                if(this.ActiveTransfer.InMemory)
                                {
                                    this.ReceiveQueue.A(ref converted, 0, target);
                                }
                                else
                                {
                                    try
                                    {
                                        this.ActiveTransfer.Stream.Write(converted, 0, target);
                                    }
                                    catch(Exception)
                                    {
                                        chunk=0;
                                    }
                                    if(chunk>0)
                                        this.ActiveTransfer.LocalPosition+=(ulong)target;
                                    converted=null;
                                }
                            }
                            else
                            {
                                chunk=data.Length;
                                if(this.ActiveTransfer.InMemory)
                                {
                                    this.ReceiveQueue.A(ref data, 0, chunk);
                                }
                                else
                                {
                                    try
                                    {
                                        this.ActiveTransfer.Stream.Write(data, 0, data.Length);
                                    }
                                    catch(Exception)
                                    {
                                        chunk=0;
                                    }
                                    if(chunk>0)
                                        this.ActiveTransfer.LocalPosition+=(ulong)chunk;
                                }
                            }
                            if(!this.ActiveTransfer.InMemory)
                            {
                                if(chunk>0)
                                {
                                    if(this.ActiveTransfer.RemotePosition < this.ActiveTransfer.Attributes.Size)
                                        this.RaiseProgress((long)this.ActiveTransfer.RemotePosition, (long)this.ActiveTransfer.Attributes.Size);
                                }
                                else
                                {
                                    this.SetState(SessionState.Connected);
                                    this.RaiseDone(new InvalidSettingException(StringTable.CachedText151()));
                                    if(this.CompletionEvent!=null)
                                        this.CompletionEvent.Set();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            this.SetState(SessionState.Connected);
                            this.RaiseDone(new InvalidSettingException(StringTable.CachedText152()));
                            if(this.CompletionEvent!=null)
                                this.CompletionEvent.Set();
                            return;
                        }
                    }
                }
                else if(packet.Type==101 && packet.Data.D()==1)
                {
                    if(this.outstandingRequests>0)
                        this.outstandingRequests--;
                    finished=true;
                }
                else
                {
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(new ProtocolException(StringTable.CachedText153()));
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    return;
                }
            }

            if(this.ActiveTransfer.Stream==null && !this.ActiveTransfer.InMemory && !this.IsTransferOpen)
            {
                try
                {
                    this.ActiveTransfer.Stream=File.Open(this.ActiveTransfer.LocalFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
                    this.ConnectStartTime=this.LastActivityTime=DateTime.Now;
                    this.BytesTransferred=0;
                }
                catch(Exception)
                {
                }

                if(this.ActiveTransfer.Stream==null)
                {
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(new InvalidSettingException(StringTable.CachedText152()));
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    return;
                }

                if(this.IsResume)
                {
                    this.ActiveTransfer.Length=((ulong)this.ActiveTransfer.Stream.Seek(0, SeekOrigin.End));
                    this.ActiveTransfer.LocalPosition=this.ActiveTransfer.Length;
                    this.ActiveTransfer.RemotePosition=this.ActiveTransfer.Length;
                }
                else
                {
                    this.ActiveTransfer.Length=((ulong)this.ActiveTransfer.Stream.Seek(0, SeekOrigin.Begin));
                    this.ActiveTransfer.LocalPosition=0;
                    this.ActiveTransfer.RemotePosition=0;
                }
                this.ActiveTransfer.ReadOffset=this.ActiveTransfer.RemotePosition;

                if(this.BandwidthLimit != 0)
                {
                    if(this.ThrottleTimer!=null)
                    {
                        this.ThrottleUsed=0;
                        this.ThrottleTimer.Change(-1, -1);
                        this.ThrottleTimer.Dispose();
                        this.ThrottleTimer=null;
                    }
                    this.ThrottleBudget=this.BytesPerTick;
                    this.ThrottleTimer=new Timer(new TimerCallback(ThrottleTick), this, 100, 100);
                }
            }

            this.PendingRequestKind=PendingRequest.Read;
            requested=0;
            do
            {
                if(!finished)
                    chunk=32768;
                else
                    chunk=0;

                if(this.BytesPerTick!=0 && !this.IsTransferOpen)
                {
                    this.ThrottleEngaged=false;
                    if(chunk+this.ThrottleUsed>this.ThrottleBudget)
                    {
                        chunk=(int)(this.ThrottleBudget-this.ThrottleUsed);
                        this.ThrottleEngaged=true;
                        if(chunk<=0)
                        {
                            return;
                        }
                    }
                    this.ThrottleUsed+=chunk;
                }

                if(this.ActiveTransfer.InMemory && chunk > (int)this.ActiveTransfer.Remaining)
                {
                    chunk=(int)this.ActiveTransfer.Remaining;
                }

                if(chunk>0)
                {
                    requested += ((ulong)chunk);
                    SftpPacket request=this.CreatePacket((byte)5);
                    request.Data.A(this.requestId);
                    request.Data.A((long)this.ActiveTransfer.Handle.Length);
                    request.Data.A(ref this.ActiveTransfer.Handle);
                    ulong high=this.ActiveTransfer.ReadOffset;
                    high >>= 32;
                    request.Data.A((long)high);
                    uint low=((uint)this.ActiveTransfer.ReadOffset);
                    request.Data.A((long)low);                    
                    request.Data.A((long)chunk);
                    this.outstandingRequests++;

                    this.ActiveTransfer.ReadOffset+=(ulong)chunk;
                    if(this.ActiveTransfer.InMemory)
                        this.ActiveTransfer.Remaining-=(ulong)chunk;

                    this.SendSftpPacket(request);
                }
                else if(this.outstandingRequests==0)
                {
                    if(!this.ActiveTransfer.InMemory)
                    {
                        this.RaiseProgress((long)this.ActiveTransfer.Attributes.Size, (long)this.ActiveTransfer.Attributes.Size);
                        if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                            this.ActiveTransfer.Stream.Close();
                        this.ActiveTransfer.Stream=null;
                        this.CloseHandle();
                        this.ActiveTransfer=new TransferState();
                    }
                    else
                    {
                        this.SetState(SessionState.Connected);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                    }
                }
            } while(chunk>0 && this.remoteWindow>(long)requested && this.outstandingRequests<5 && !this.IsTransferOpen);
        }

        internal void ApplyVersionName()
        {
            switch(this.VersionMode)
            {
                case ServerVersion.Immediate:
                    this.ServerSoftwareName=StringTable.CachedText154();
                    return;
                case ServerVersion.Standard:
                case ServerVersion.Delayed:
                    this.ServerSoftwareName=StringTable.CachedText155();
                    return;
                case ServerVersion.Outbound:
                    this.ServerSoftwareName=StringTable.CachedText156();
                    return;
                case ServerVersion.Inbound:
                    this.ServerSoftwareName=StringTable.CachedText157();
                    return;
                case ServerVersion.Both:
                    this.ServerSoftwareName=StringTable.CachedText158();
                    return;
                case ServerVersion.Legacy:
                    this.ServerSoftwareName=StringTable.CachedText159();
                    return;
                case ServerVersion.Extended:
                    this.ServerSoftwareName=StringTable.CachedText160();
                    return;
                default:
                    this.ServerSoftwareName=StringTable.CachedText161();
                    return;
            }
        }

        internal void InitServerVersionText()
        {
            this.ServerVersionText=StringTable.CachedText162();
        }

        internal void InitClientVersionText()
        {
            this.ClientVersionText=StringTable.CachedText163();
        }

        internal void InitClientBanner()
        {
            this.ClientBanner=StringTable.CachedText164();
        }

        internal bool ContinueUpload()
        {
            bool finished;
            if(this.IsCancelled)
            {
                this.LastException=new ServerException(StringTable.CachedText29());
                this.ActiveTransfer.Length = 0;
                this.ActiveTransfer.LocalPosition = 0;
            }

            finished=false;
            if(!this.ActiveTransfer.CanSeek || this.ActiveTransfer.LocalPosition < this.ActiveTransfer.Length)
            {
                long count;
                if(this.ActiveTransfer.CanSeek)
                    count=(long)(this.ActiveTransfer.Length-this.ActiveTransfer.LocalPosition);
                else
                    count=32768;

                if(count<0)
                    return(false);

                if(this.ActiveTransfer.Stream==null && !this.ActiveTransfer.InMemory)
                {
                    try
                    {
                        this.ActiveTransfer.Stream=File.Open(this.RemoteSourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        this.ConnectStartTime=this.LastActivityTime=DateTime.Now;
                        this.BytesTransferred=0;
                    }
                    catch(Exception)
                    {
                        this.SetState(SessionState.Connected);
                        if(this.CompletionEvent!=null)
                            this.CompletionEvent.Set();

                        throw;
                    }
                }

                this.PendingRequestKind=PendingRequest.Write;
                if(this.ActiveTransfer.CanSeek && !this.ActiveTransfer.InMemory)
                    this.ActiveTransfer.Stream.Seek((long)this.ActiveTransfer.LocalPosition, SeekOrigin.Begin);
                SftpPacket packet=this.CreatePacket((byte)6);
                packet.Data.A(this.requestId);
                packet.Data.A((long)this.ActiveTransfer.Handle.Length);
                packet.Data.A(ref this.ActiveTransfer.Handle);
                ulong high=this.ActiveTransfer.RemotePosition;
                high >>= 32;
                packet.Data.A((long)high);
                uint low=((uint)this.ActiveTransfer.RemotePosition);
                packet.Data.A((long)low);
                
                byte[] data=new byte[33000];
                byte[] converted=new byte[33000];

                if(count>32726)
                    count=32726;
                if(count>this.maxPacketSize-42)
                    count=this.maxPacketSize-42;

                if(this.BandwidthLimit != 0)
                {
                    this.ThrottlePending=false;
                    if(this.ThrottleTimer==null)
                    {
                        this.ThrottleUsed=0;
                        this.ThrottleBudget=this.BytesPerTick;
                        this.ThrottleTimer=new Timer(new TimerCallback(ThrottleTick), this, 100, 100);
                    }
                    if(count+this.ThrottleUsed > this.ThrottleBudget)
                    {
                        count=this.ThrottleBudget-this.ThrottleUsed;
                        this.ThrottlePending=true;
                        if(count==0)
                        {
                            return(false);
                        }
                    }
                    this.ThrottleUsed+=count;
                }
                this.outstandingRequests++;

                if(this.ActiveTransfer.InMemory)
                {
                    if(count>this.ReceiveQueue.A())
                    {
                        count=this.ReceiveQueue.A();
                    }
                    if(count==0)
                    {
                        this.outstandingRequests--;
                        if(this.outstandingRequests==0 && this.CompletionEvent!=null)
                            this.CompletionEvent.Set();
                        return(false);
                    }
                }
                try
                {
                    if(this.ActiveTransfer.PendingCarriageReturn)
                    {
                        data[0]=13;
                        if(this.ActiveTransfer.InMemory)
                        {
                            Array.Copy(this.ReceiveQueue.xu, this.ReceiveQueue.xv, data, 1, (int)count);
                            this.ReceiveQueue.A((int)count);
                        }
                        else
                        {
                            count=this.ActiveTransfer.Stream.Read(data, 1, (int)count);
                        }

                        if(count>0)
                            count++;
                    }
                    else  if(this.ActiveTransfer.InMemory)
                    {
                        Array.Copy(this.ReceiveQueue.xu, this.ReceiveQueue.xv, data, 0, (int)count);
                        this.ReceiveQueue.A((int)count); 
                    }
                    else
                    {
                        count=this.ActiveTransfer.Stream.Read(data, 0, (int)count);
                    }
                }
                catch(Exception)
                {
                    count=0;
                    if(!this.ActiveTransfer.CanSeek)
                    {
                        if(!this.ActiveTransfer.InMemory)
                        {
                            this.RaiseProgress((long)this.ActiveTransfer.LocalPosition, (long)this.ActiveTransfer.LocalPosition);
                            if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                                this.ActiveTransfer.Stream.Close();
                            this.ActiveTransfer.Stream=null;
                            this.CloseHandle();
                            this.ActiveTransfer=new TransferState();
                        }
                        else
                        {
                            this.ReceiveQueue.B();
                        }
                        return(true); 
                    }
                }

                if(count>0)
                {
                    if(!this.ActiveTransfer.InMemory)
                        this.RaiseProgress((long)this.ActiveTransfer.LocalPosition, (long)this.ActiveTransfer.Length);

                    this.ActiveTransfer.LocalPosition+=((ulong)count)-((ulong)(this.ActiveTransfer.PendingCarriageReturn?1:0));
                    this.ActiveTransfer.PendingCarriageReturn=false;
                    
                    if(this.IsTextMode)
                    {
                        data[count]=0;
                        int source=0;
                        int target=0;
                        while(source<count)
                        {
                            if(source==count-1 && data[source]==13)
                            {
                                this.ActiveTransfer.PendingCarriageReturn=true;
                                source++;
                            }

                            if(!this.ActiveTransfer.PendingCarriageReturn)
                            {
                                if(data[source]==13 && data[source+1]==10)
                                    source++;
                                converted[target++]=data[source++];
                            }
                        }
                        packet.Data.A((long)target);
                        packet.Data.A(ref converted, 0, target);
                        this.ActiveTransfer.RemotePosition+=((ulong)target);
                    }
                    else
                    {
                        packet.Data.A(count);
                        packet.Data.A(ref data, 0, (int)count);
                        this.ActiveTransfer.RemotePosition+=((ulong)count);
                    }
                    this.SendSftpPacket(packet);
                }
                else if(this.ActiveTransfer.CanSeek)
                {
                    this.SetState(SessionState.Connected);
                    this.RaiseDone(new InvalidSettingException(StringTable.CachedText165()));
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                }
                else
                {
                    if(this.outstandingRequests > 0)
                        this.outstandingRequests--;
                    finished=true;
                }

                data=null;
                converted=null;
            }
            else
                finished=true;

            if(finished)
            {
                if(this.outstandingRequests==0)
                {
                    this.RaiseProgress((long)this.ActiveTransfer.Length, (long)this.ActiveTransfer.Length);
                    if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                        this.ActiveTransfer.Stream.Close();
                    this.ActiveTransfer.Stream=null;
                    this.CloseHandle();
                    this.ActiveTransfer=new TransferState();
                }
                else
                {
                    return(false);
                }
            }

            return(true);
        }
        
        internal event AttributesHandler AttributesListReceived;

        public void RaiseAttributesList(AttributesArgs[] items)
        {           
            if (this.CurrentTransfer != null)
            {
                string name, path;
                long mode;
                for (int i = 0; i < items.Length; i++)
                {
                    name = items[i].Name();
                    mode = items[i].GroupId();

                    if (name != StringTable.CachedText53() && name != StringTable.CachedText54())
                    {
                        path = StringTable.CachedText32();
                        if (this.CurrentTransfer.RelativePath != null && this.CurrentTransfer.RelativePath.Length > 0)
                            path = this.CurrentTransfer.RelativePath + StringTable.CachedText55();
                        path += name;

                        if ((mode & 40960) == 40960) // Symbolic Link
                            this.CurrentTransfer.Links.a(path);
                        else if ((mode & 16384) == 16384) // Directory
                            this.CurrentTransfer.Directories.a(path);
                        else if ((mode & 32768) == 32768 || mode < 512) // Regular File
                            this.CurrentTransfer.Files.a(path);
                    }
                }
                return;
            }
            if (AttributesListReceived != null)
            {
                try
                {
                    AttributesListReceived(this, items);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        internal event ProgressHandler ProgressChanged;

        public void RaiseProgress(long position, long total)
        {
            this.BytesTransferred = position;
            this.LastActivityTime = DateTime.Now;
            if (ProgressChanged != null)
            {
                ProgressArgs args=new ProgressArgs(position, total);
                try
                {
                    ProgressChanged(this, args);
                }
                catch(Exception)
                {
                    throw;
                }
            }
        }
        
        internal event RemoteDataHandler RemoteDataReceived;

        public void RaiseRemoteData(byte[] data)
        {
            if (RemoteDataReceived != null)
            {
                RemoteDataArgs args = new RemoteDataArgs(data);
                try
                {
                    RemoteDataReceived(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }

        internal event AttributesItemHandler AttributesReceived;

        public void RaiseAttributes(string name, long size, long userId, long groupId, long permissions, DateTime accessed, DateTime modified)
        {
            if (AttributesReceived != null)
            {
                AttributesArgs args = new AttributesArgs(
                    name, size, userId, groupId, permissions, accessed, modified);
                try
                {
                    AttributesReceived(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        internal event LoopHandler LoopItem;

        public void RaiseLoopItem(LoopArgs args)
        {
            this.CurrentTransfer.Source = args.Host;
            this.CurrentTransfer.Target = args.Port;
            this.CurrentTransfer.Kind = args.Stage;
            if (this.LoopItem != null)
            {
                try
                {
                    this.LoopItem(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        internal event LoopHandler LoopError;

        public void RaiseLoopError(LoopArgs args)
        {
            if (this.LoopError != null)
            {
                try
                {
                    this.LoopError(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        internal event ListItemsHandler ListItemsReceived;

        public void RaiseListItems(string items)
        {
            if (ListItemsReceived != null)
            {
                ListItemsArgs args = new ListItemsArgs(items);
                try
                {
                    ListItemsReceived(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }        
        
        internal event DoneHandler Done;

        public void RaiseDone(Exception error)
        {
            if (this.ActiveTransfer.InMemory)
            {
                return;
            }
            if(this.ActiveTransfer.Stream!=null)
            {
                if(!this.ActiveTransfer.KeepStreamOpen)
                    this.ActiveTransfer.Stream.Close();
                this.ActiveTransfer.Stream=null;
            }

            if (this.CurrentTransfer != null)
            {
                if (this.CompletionEvent != null)
                    this.CompletionEvent.Set();
                this.ContinueLoop(error);
                return;
            }
            
            this.LastException=error;
            if (this.Done != null)
            {
                DoneArgs args = new DoneArgs(error);
                try
                {
                    this.Done(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
                
        internal event ConnectedHandler Connected;

        public void RaiseConnected(Exception error)
        {
            if (Connected != null)
            {
                ConnectedArgs args = new ConnectedArgs(error);
                args.Banner = this.ServerBanner;
                try
                {
                    Connected(this, args);
                }
                catch (Exception)
                {
                    throw;
                }
            }
        }
        
        internal event ConnectedHandlerBase Disconnected;

        internal void RaiseDisconnected()
        {
            this.RaiseDisconnected(null);
        }

        internal void RaiseDisconnected(Exception error)
        {
            if (!this.canRaiseDisconnected)
                return;
            this.canRaiseDisconnected=false;

            if(this.ActiveTransfer.Stream!=null && !this.ActiveTransfer.KeepStreamOpen)
                this.ActiveTransfer.Stream.Close();
            this.ActiveTransfer.Stream=null;
            if(this.Disconnected!=null)
            {
                ConnectedArgs args=new ConnectedArgs(error);
                try
                {
                    this.Disconnected(this, args);
                }
                catch(Exception)
                {
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw;
                }
            }
        }

        internal event FingerPrintHandler FingerPrintReceived;

        internal bool RaiseFingerPrint(ref byte[] fingerprint)
        {
            if (this.FingerPrintReceived != null)
            {
                FingerPrintArgs args = new FingerPrintArgs(ref fingerprint);
                try
                {
                    this.FingerPrintReceived(this, args);
                }
                catch (Exception)
                {
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw;
                }
                return args.accepted;
            }
            return true;
        }
        
        internal event StateChangedHandler StateChanged;

        internal void RaiseStateChanged(SessionState newState, SessionState oldState)
        {
            if (this.StateChanged != null)
            {
                StateChangedArgs args = new StateChangedArgs(newState, oldState);
                try
                {
                    this.StateChanged(this, args);
                }
                catch (Exception)
                {
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw;
                }
            }
        } 

        internal event CryptoInformationHandler CryptoInformationReceived;

        internal bool RaiseCryptoInformation(string exchange, string serverLine, string readCipher, string writeCipher, string readMac, string writeMac, string hostKeyType)
        {
            if (this.CryptoInformationReceived != null)
            {
                CryptoInformationArgs args = new CryptoInformationArgs(exchange, serverLine, readCipher, writeCipher, readMac, writeMac, hostKeyType);
                try
                {
                    this.CryptoInformationReceived(this, args);
                }
                catch (Exception)
                {
                    if(this.CompletionEvent!=null)
                        this.CompletionEvent.Set();
                    throw;
                }
                return args.Complete;
            }
            return true;
        }
    }
}
