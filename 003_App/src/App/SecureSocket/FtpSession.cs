/*
 * Runs the client side of an SSH-2 connection and an SFTP session over one channel, driven by
 * asynchronous socket callbacks. ProcessResponse checks settings, arms a one-second watchdog and
 * starts connecting. Completions then move the phase field through banner exchange, key exchange,
 * authentication, channel open and SFTP start, with DispatchMessage routing each decrypted
 * message. Once phase is Idle, the request methods build SFTP packets with CreatePacket and
 * SendPacketNow and set pendingOperation, which HandlePacket uses to route each reassembled reply.
 * Failures go into LastError, are reported through transferContext and are signalled by setting
 * CompletionEvent.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using App.Text;
using Checksums;
using SolvaFen.Client;
using SolvaFen.Client.Ftp.Debug;
using SolvaFen.Exceptions.FtpDLX;
using SolvaFen.Net.Sockets;

namespace App.SecureSocket
{
	/// <summary>
	/// Keeps one connection's state in fields shared by socket callbacks and two timer callbacks.
	/// QueuePacket and SendVersionBanner lock the instance. Transfer steps run under
	/// transferContext.SyncRoot, so the throttle timer cannot run a transfer step while a reply
	/// handler holds it.
	/// </summary>
	internal class FtpSession : TransferSessionBase
	{
		/// <summary>
		/// One SFTP packet. Length is the byte count after the 4-byte length field and Kind is the
		/// type byte. Remaining counts payload bytes still to arrive when a packet is split across
		/// channel data messages. Payload collects the incoming body, or, for an outgoing packet,
		/// the whole packet including its length field.
		/// </summary>
		internal class Packet
		{
			internal int Length;

			internal byte Kind;

			/// <summary>
			/// ProcessSftpBuffer hands the packet to HandlePacket only once this reaches zero.
			/// </summary>
			internal long Remaining;

			internal LineReader Payload = new LineReader();

			public Packet()
			{
			}
		}

		/// <summary>
		/// Chooses which credentials ProcessResponse requires and which server-offered methods
		/// HandleAuthResult may enable. Implicit or Both need a user name and a password and allow
		/// password and keyboard prompts. Explicit or Both need a loaded key and allow public-key
		/// login. None passes both checks and enables none of these methods.
		/// </summary>
		internal enum SecurityMode
		{
			None,
			Implicit,
			Explicit,
			Both
		}

		internal enum AuthMode
		{
			Plain,
			Secure,
			Mixed
		}

		/// <summary>
		/// Names the request whose reply is awaited; HandlePacket switches on it. Multi-step
		/// operations move it on as each reply arrives. A download goes Retrieve (stat), List
		/// (open), Store (reads), then ListResponse (close). An upload uses Send instead of Store
		/// and may pass through RetrieveData when the parent directory is checked. A listing goes
		/// NameList, then Finished for each directory read.
		/// </summary>
		internal enum PendingOperation
		{
			Idle,
			Connect,
			Retrieve,
			RetrieveData,
			List,
			Send,
			Store,
			ListResponse,
			Remove,
			MakeDirectory,
			Rename,
			Delete,
			Stat,
			SetTimes,
			Execute,
			NameList,
			Finished
		}

		/// <summary>
		/// Per-transfer progress, reset with default(TransferState) when an operation starts or
		/// ends. Buffer holds the remote handle from the open reply and is embedded in every read,
		/// write, directory read and close request. Offset counts local bytes read or written, and
		/// Position is the remote byte position. ResumePosition is the offset of the next read
		/// request and runs ahead of Position while reads are outstanding.
		/// </summary>
		internal struct TransferState
		{
			internal byte[] Buffer;

			internal ulong TotalSize;

			internal bool CanSeek;

			internal ulong Offset;

			internal ulong Position;

			internal ulong ResumePosition;

			internal FileTimeInfo Times;

			internal string LocalPath;

			/// <summary>
			/// In ASCII mode, marks that the last byte handled from a chunk was 13. SendNextChunk
			/// holds such a trailing byte back and puts it at the front of the next read, so a
			/// 13,10 pair split across reads is still seen as a pair.
			/// </summary>
			internal bool CarriageReturnPending;
		}

		/// <summary>
		/// The order of these values matters because the code compares phases with &lt; and &gt;.
		/// Everything below Idle counts as connection setup, where errors are reported through
		/// RaiseExceptionRaised rather than rethrown. FlushSendBuffer accepts Prompting through
		/// Idle, and Closed makes the callbacks stop.
		/// </summary>
		internal enum ConnectionPhase
		{
			Closed,
			Connecting,
			ReadingBanner,
			KeyExchange,
			Credentials,
			Negotiating,
			Prompting,
			ReadyStep,
			Authenticated,
			Acquired,
			Idle,
			Busy,
			Finishing,
			Stopping,
			Failed
		}

		/// <summary>
		/// An SFTP attribute block, as read by ReadTransferHeader and written by ProcessListing.
		/// Flag bit 1 covers Size, bit 2 Permissions and Group, bit 4 Uid, and bit 8 AccessTime and
		/// ModifyTime; a field is meaningful only when its bit is set. The listing and transfer
		/// code treats bit 0x4000 of Uid as marking a directory.
		/// </summary>
		internal struct FileTimeInfo
		{
			internal ulong Flags;

			internal ulong Size;

			internal ulong Permissions;

			internal ulong Group;

			internal ulong Uid;

			internal ulong AccessTime;

			internal ulong ModifyTime;
		}

		/// <summary>
		/// SSH message numbers. DispatchMessage switches on the literal values. Some names share a
		/// number because the meaning depends on the step: 31 is a DH reply or a group offer, and
		/// 60 is a key acceptance or a prompt request.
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

		private const byte MsgKexDhReply = 31;

		private const byte MsgKexGexRequestOld = 30;

		private const byte MsgKexGexGroup = 31;

		private const byte MsgKexGexInit = 32;

		private const byte MsgKexGexReply = 33;

		private const byte MsgKexGexRequest = 34;

		private const byte MsgUserAuthRequest = 50;

		private const byte MsgUserAuthFailure = 51;

		private const byte MsgUserAuthSuccess = 52;

		private const byte MsgUserAuthBanner = 53;

		private const byte MsgUserAuthPkOk = 60;

		private const byte MsgUserAuthPasswordChange = 60;

		private const byte MsgUserAuthInfoRequest = 60;

		private const byte MsgUserAuthInfoResponse = 61;

		private const byte MsgGlobalRequest = 80;

		private const byte MsgRequestSuccess = 81;

		private const byte MsgRequestFailure = 82;

		private const byte MsgChannelOpen = 90;

		private const byte MsgChannelOpenConfirmation = 91;

		private const byte MsgChannelOpenFailure = 92;

		private const byte MsgChannelWindowAdjust = 93;

		private const byte MsgChannelData = 94;

		private const byte MsgChannelExtendedData = 95;

		private const byte MsgChannelEof = 96;

		private const byte MsgChannelClose = 97;

		private const byte MsgChannelRequest = 98;

		private const byte MsgChannelSuccess = 99;

		private const byte MsgChannelFailure = 100;

		/// <summary>
		/// Disconnect reason codes. During setup DispatchMessage maps a server disconnect with 4,
		/// 13, 14 or 15 to AuthorizationException and any other code to ProtocolException. A
		/// channel EOF is answered with 11.
		/// </summary>
		private const byte ReasonHostNotAllowed = 1;

		private const byte ReasonProtocolError = 2;

		private const byte ReasonKeyExchangeFailed = 3;

		private const byte ReasonReserved = 4;

		private const byte ReasonMacError = 5;

		private const byte ReasonCompressionError = 6;

		private const byte ReasonServiceNotAvailable = 7;

		private const byte ReasonVersionNotSupported = 8;

		private const byte ReasonHostKeyNotVerifiable = 9;

		private const byte ReasonConnectionLost = 10;

		private const byte ReasonByApplication = 11;

		private const byte ReasonTooManyConnections = 12;

		private const byte ReasonAuthCancelled = 13;

		private const byte ReasonNoMoreAuthMethods = 14;

		private const byte ReasonIllegalUserName = 15;

		/// <summary>
		/// SFTP packet types. The request builders pass them as literals to CreatePacket, and the
		/// reply handlers compare Kind against 101 to 105.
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

		private const byte FxpRealpath = 16;

		private const byte FxpStat = 17;

		private const byte FxpRename = 18;

		private const byte FxpStatus = 101;

		private const byte FxpHandle = 102;

		private const byte FxpData = 103;

		private const byte FxpName = 104;

		private const byte FxpAttrs = 105;

		private const byte FxpExtended = 200;

		private const byte FxpExtendedReply = 201;

		/// <summary>
		/// SFTP open flags. SendRestartOffset receives them already combined: 1 for a download, and
		/// 10 (write plus create) or 26 (also truncate) for an upload.
		/// </summary>
		private const ulong OpenRead = 1uL;

		private const ulong OpenWrite = 2uL;

		private const ulong OpenAppend = 4uL;

		private const ulong OpenCreate = 8uL;

		private const ulong OpenTruncate = 16uL;

		private const ulong OpenExclusive = 32uL;

		/// <summary>
		/// Attribute flag bits, the same values ProcessListing and ReadTransferHeader test.
		/// OptionExtended introduces name/value pairs that ReadTransferHeader reads and discards.
		/// </summary>
		internal const ulong OptionSize = 1uL;

		internal const ulong OptionTimes = 2uL;

		internal const ulong OptionPermissions = 4uL;

		internal const ulong OptionOwner = 8uL;

		internal const ulong OptionExtended = 2147483648uL;

		/// <summary>
		/// Key size returned by NegotiateAlgorithms. Multiplied by 8 it sizes the group-exchange
		/// request and the DH private value, and it is passed to each key derivation call.
		/// </summary>
		private int keyLength;

		/// <summary>
		/// Set once a CHANNEL_FAILURE has been answered with the second channel request; a further
		/// failure ends the session.
		/// </summary>
		internal bool channelOpenSent;

		/// <summary>
		/// When true, directory reads output short names, with a separator added for directories;
		/// otherwise they output the server's long listing lines.
		/// </summary>
		internal bool nameListOnly;

		internal const int DefaultWindowSize = 65535;

		internal const int MaxPacketSize = 32768;

		/// <summary>
		/// Once keyboard-interactive login starts, holds the password followed by a zero byte;
		/// HandleKeyboardPrompt offers it as the default answer to each prompt.
		/// </summary>
		internal LineReader pathBuffer;

		internal byte[] pendingData;

		/// <summary>
		/// The server identification line without its line ending, captured by ParseVersionBanner.
		/// </summary>
		internal string lastReplyText;

		internal IAsyncResult pendingConnectResult;

		internal IAsyncResult pendingWriteResult;

		internal IAsyncResult pendingReadResult;

		/// <summary>
		/// The owning client object, which carries settings, transfer options, events, timers and
		/// the SyncRoot that transfer steps lock. It is set by ProcessResponse, so the handlers
		/// need a connect to have been started.
		/// </summary>
		internal global::Checksums.FtpSession transferContext;

		/// <summary>
		/// True until the first authentication request is sent. That request uses method name VC,
		/// and the failure reply to it supplies the method list HandleAuthResult parses.
		/// </summary>
		internal bool sendUserName;

		/// <summary>
		/// Set by HandleAuthResult from the server's method list and cleared by SendAuthRequest as
		/// each method is tried. The matching Done flags stop a method from being tried again.
		/// </summary>
		internal bool needsPasswordAuth;

		internal bool needsPublicKeyAuth;

		internal bool needsKeyboardAuth;

		/// <summary>
		/// Tells DispatchMessage whether a message 60 is a public-key acceptance (true) or a
		/// keyboard prompt request (false).
		/// </summary>
		internal bool publicKeyPhase;

		internal bool passwordAuthDone;

		internal bool publicKeyAuthDone;

		internal bool keyboardAuthDone;

		/// <summary>
		/// The exchange hash of the first key exchange, kept across later exchanges. It is used in
		/// key derivation and in the data signed for public-key login, and ProcessResponse clears
		/// it.
		/// </summary>
		private byte[] sessionId;

		private ProxySocket socket;

		/// <summary>
		/// Packet layer. Outgoing packets are built through WriteHeader, OutputBuffer and
		/// BuildPacket, and incoming ones are decoded into InputBuffer. ParseVersionBanner replaces
		/// it with a fresh CipherChannel for each connection.
		/// </summary>
		internal ChannelBase protocol;

		/// <summary>
		/// Guards SendVersionBanner, which both ContinueAfterIo and HandleKexInit call, so the
		/// identification line goes out once per connection.
		/// </summary>
		internal bool versionBannerSent;

		internal const string VersionBanner = "SSH-2.0-SolvaFen.Net\r\n";

		private ConnectionPhase phase;

		/// <summary>
		/// The client and server identification lines, each length-prefixed and cut at its line
		/// ending. They start the exchange hash input.
		/// </summary>
		private LineReader versionData;

		/// <summary>
		/// Exchange hash input, collected in order: identification lines, both KEXINIT payloads,
		/// the host key, then the method-specific values appended in HandleKexReply.
		/// </summary>
		private LineReader exchangeHashData;

		/// <summary>
		/// One-second timer that runs OnWatchdogTick for keepalives and the inactivity timeout.
		/// </summary>
		private Timer watchdogTimer;

		/// <summary>
		/// The server's channel number from the open confirmation, written into every channel
		/// message.
		/// </summary>
		private int remoteChannel;

		/// <summary>
		/// Bytes the server will still accept on the channel. FlushSendBuffer spends it and window
		/// adjusts add to it; it is 0 until the open confirmation.
		/// </summary>
		private long remoteWindow;

		/// <summary>
		/// Bytes waiting for channel window. SendBytesRange appends to it and FlushSendBuffer
		/// drains it.
		/// </summary>
		private LineReader sendQueue;

		/// <summary>
		/// The largest channel data payload the server accepts, from the open confirmation. It caps
		/// each flush and each write chunk.
		/// </summary>
		private long remoteMaxPacket;

		/// <summary>
		/// Server-specific switches set by ParseVersionBanner from the server's software version.
		/// LargeBlock and RestrictCiphers feed cipher negotiation, and RestrictCiphers also skips
		/// extension info. SkipAccept ignores a later service accept, and DirectoryFallback skips
		/// the parent-directory check on upload. SingleWrite, SerialTransfer and LimitPending
		/// restrict how many transfer requests run at once.
		/// </summary>
		private bool quirkLargeBlock;

		private bool quirkRestrictCiphers;

		private bool quirkDirectoryFallback;

		private bool quirkSkipAccept;

		private bool quirkSingleWrite;

		private bool quirkSerialTransfer;

		private bool quirkLimitPending;

		private const int PhaseFirst = 1;

		private const int PhaseSecond = 2;

		/// <summary>
		/// Reads or writes sent whose reply has not yet been handled. A transfer finishes only when
		/// this is back at zero, and the send loops keep it below 5 where limits apply.
		/// </summary>
		private int pendingRequests;

		/// <summary>
		/// Set by NegotiateAlgorithms. When true, any message other than 0 or 20 before the
		/// server's KEXINIT is fatal, and both sequence numbers restart at zero around each
		/// NEWKEYS.
		/// </summary>
		private bool strictKeyExchange;

		private bool nonKexMessageSeen;

		private bool kexInitReceived;

		/// <summary>
		/// The SFTP packet ReadPacket is assembling. The reply handlers read it directly rather
		/// than the packet passed to HandlePacket.
		/// </summary>
		private Packet currentPacket;

		internal PendingOperation pendingOperation;

		internal TransferState transferState;

		/// <summary>
		/// The id placed in each SFTP request. ValidateSequence checks each reply against it and
		/// then advances it; it is seeded with a random value during start-up.
		/// </summary>
		private long requestId;

		internal string listingPath = StringTable.GetText000();

		internal string workingPath = StringTable.GetText000();

		/// <summary>
		/// True until the first NEWKEYS of a connection. Only then does HandleNewKeys set
		/// CompressIncoming and send the service request, so later key exchanges do not repeat
		/// them.
		/// </summary>
		internal bool needsDirectoryInit = true;

		internal bool allowRetry = true;

		/// <summary>
		/// Key material loaded by SetSettings. Its activeCodec is the key used for public-key login
		/// and is required in Explicit and Both modes.
		/// </summary>
		internal KeyHolder sessionSettings = new KeyHolder();

		internal SecurityMode securityMode = SecurityMode.Implicit;

		/// <summary>
		/// Channel data not yet parsed into SFTP packets; ReadPacket consumes from its front.
		/// </summary>
		private LineReader sftpBuffer = new LineReader();

		/// <summary>
		/// Raw socket bytes not yet parsed into SSH packets or into the identification line.
		/// </summary>
		private LineReader inputBuffer = new LineReader();

		/// <summary>
		/// The socket operations use the whole of this buffer, which is a little larger than the
		/// 32768-byte packet limit.
		/// </summary>
		private byte[] readBuffer = new byte[32800];

		/// <summary>
		/// Bytes the client still lets the server send; HandleChannelData tops it back up to 65535.
		/// </summary>
		private long localWindow = 65535L;

		/// <summary>
		/// The last realpath result, or the accumulated lines of the current directory listing.
		/// </summary>
		internal string currentPath = StringTable.GetText000();

		/// <summary>
		/// Closes the socket and drops the buffers, so later callbacks find nulls. No SSH
		/// disconnect message is sent.
		/// </summary>
		public override void Dispose()
		{
			sendQueue = null;
			pathBuffer = null;
			pendingReadResult = null;
			pendingConnectResult = null;
			pendingWriteResult = null;
			versionData = null;
			exchangeHashData = null;
			inputBuffer = null;
			if (socket != null)
			{
				socket.Close();
				socket = null;
			}
			currentPacket = null;
			protocol = null;
			transferContext = null;
			sftpBuffer = null;
			readBuffer = null;
		}

		/// <summary>
		/// Starts Disconnected, in phase Closed, with a CipherChannel using the current
		/// CompressionLevel. pathBuffer starts with a single zero byte.
		/// </summary>
		internal FtpSession()
		{
			Log.Write(StringTable.Wj());
			socket = null;
			protocol = new CipherChannel();
			protocol.Stage = CompressionLevel;
			ChangeState(States.Disconnected);
			phase = ConnectionPhase.Closed;
			pathBuffer = new LineReader();
			pathBuffer.A((byte)0);
			sendQueue = new LineReader();
			Log.Write(StringTable.WK());
		}

		/// <summary>
		/// Stops and disposes the watchdog and the throttle timer, and zeroes the throttle counter
		/// act. Each timer is handled in its own try, so a failure on the first, or a null
		/// transferContext, does not keep the watchdog field from being cleared.
		/// </summary>
		internal void ResetInflate()
		{
			try
			{
				if (watchdogTimer != null)
				{
					watchdogTimer.Change(-1, -1);
					watchdogTimer.Dispose();
				}
			}
			catch (Exception)
			{
			}
			watchdogTimer = null;
			try
			{
				if (transferContext.KeepAliveTimer != null)
				{
					transferContext.act = 0L;
					transferContext.KeepAliveTimer.Change(-1, -1);
					transferContext.KeepAliveTimer.Dispose();
					transferContext.KeepAliveTimer = null;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Closes the local file stream, ignoring close errors, and drops it.
		/// </summary>
		private void CloseDataStream()
		{
			if (DataStream != null)
			{
				try
				{
					DataStream.Close();
				}
				catch (Exception)
				{
				}
				DataStream = null;
			}
		}

		/// <summary>
		/// Closes the connection at once, as Disconnect(true) does.
		/// </summary>
		internal override void SetPassive(bool passive)
		{
			Disconnect(true);
		}

		internal override void ProcessResponseFlagged(global::Checksums.FtpSession session, bool graceful)
		{
			Disconnect(graceful);
		}

		/// <summary>
		/// Closes the socket, ignoring errors, then stops both timers.
		/// </summary>
		private void CloseSocket()
		{
			try
			{
				socket.Close();
			}
			catch (Exception)
			{
			}
			ResetInflate();
		}

		/// <summary>
		/// Raises StateChanged only when the state really changes. Entering Connected also clears
		/// pendingOperation, so after a completed or failed operation EnsureReady accepts the next
		/// request.
		/// </summary>
		internal override void ChangeState(States newState)
		{
			if (newState == States.Connected)
			{
				pendingOperation = PendingOperation.Idle;
			}
			if (State != newState)
			{
				States previous = State;
				State = newState;
				transferContext.RaiseStateChanged(State, previous);
			}
		}

		/// <summary>
		/// Completion of a queued send. Resetting ReconnectAttempts makes OnWatchdogTick count idle
		/// ticks from the last completed send. Unless the session is closed, ContinueAfterIo then
		/// runs; in most phases it only clears pendingWriteResult.
		/// </summary>
		private void OnSendComplete(IAsyncResult result)
		{
			lock (((ProxySocket)result.AsyncState).syncLock)
			{
				try
				{
					((SecureSocketClient)socket).EndSend(result);
				}
				catch (Exception)
				{
				}
			}
			transferContext.ReconnectAttempts = 0;
			if (phase != ConnectionPhase.Closed)
			{
				ContinueAfterIo(result);
			}
		}

		private void OnConnectComplete(IAsyncResult result)
		{
			lock (((ProxySocket)result.AsyncState).syncLock)
			{
				HandleConnect(result);
			}
		}

		/// <summary>
		/// Ends the connect. On failure it closes the socket, stores and reports the error and sets
		/// CompletionEvent. On success, ContinueAfterIo in phase Connecting sends the
		/// identification line and starts the first receive.
		/// </summary>
		private void HandleConnect(IAsyncResult result)
		{
			try
			{
				socket.EndConnect(result);
			}
			catch (Exception ex)
			{
				CloseSocket();
				LastError = ex;
				ChangeState(States.Disconnected);
				transferContext.RaiseExceptionRaised(ex);
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			}
			if (State != States.Disconnected)
			{
				ContinueAfterIo(result);
			}
		}

		/// <summary>
		/// Takes the next step after a connect or send completes, chosen by phase. An error before
		/// Idle is reported as a connection failure. After Idle, CompletionEvent is set and the
		/// error is rethrown to the callback's caller.
		/// </summary>
		private void ContinueAfterIo(IAsyncResult result)
		{
			try
			{
				switch (phase)
				{
				case ConnectionPhase.Connecting:
					SendVersionBanner();
					phase = ConnectionPhase.ReadingBanner;
					try
					{
						// Any earlier pending socket operation is ended and its outcome ignored. A
						// new operation is then started on readBuffer, and its completion runs
						// OnReceiveComplete.
						if (pendingConnectResult != null)
						{
							try
							{
								socket.EndReceive(pendingConnectResult);
							}
							catch (Exception)
							{
							}
							pendingConnectResult = null;
						}
						pendingConnectResult = socket.BeginSend(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceiveComplete), this);
					}
					catch (Exception)
					{
					}
					break;
				case ConnectionPhase.Failed:
					CloseSocket();
					ChangeState(States.Disconnected);
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					break;
				default:
					try
					{
						pendingWriteResult = null;
					}
					catch (Exception)
					{
					}
					break;
				}
			}
			catch (Exception ex)
			{
				CloseSocket();
				LastError = ex;
				if (phase < ConnectionPhase.Idle)
				{
					if (phase != ConnectionPhase.Closed)
					{
						ChangeState(States.Disconnected);
						transferContext.RaiseExceptionRaised(ex);
						if (CompletionEvent != null)
						{
							CompletionEvent.Set();
						}
					}
				}
				else
				{
					ChangeState(States.Disconnected);
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw ex;
				}
			}
		}

		/// <summary>
		/// Handles a receive completion under syncLock, unless the session was closed meanwhile.
		/// </summary>
		private void OnReceiveComplete(IAsyncResult result)
		{
			lock (((ProxySocket)result.AsyncState).syncLock)
			{
				if (phase != ConnectionPhase.Closed)
				{
					ProcessReceived(result, false);
				}
			}
		}

		/// <summary>
		/// Moves received bytes into inputBuffer and parses them. Until the identification line is
		/// complete it only looks for that line; afterwards it extracts whole SSH packets with
		/// TryReadPacket and dispatches each one. alreadyBuffered is true on the recursive call for
		/// bytes left after the identification line, so no socket result is ended and nothing is
		/// appended. Unless the session is closed, the next socket operation is then started.
		/// </summary>
		private void ProcessReceived(IAsyncResult result, bool alreadyBuffered)
		{
			int received = 1;
			try
			{
				ConnectionPhase current = phase;
				if (current == ConnectionPhase.Closed)
				{
					return;
				}
				if (current == ConnectionPhase.ReadingBanner)
				{
					try
					{
						pendingConnectResult = null;
						received = socket.EndReceive(result);
						transferContext.TimeoutCounter = 0;
					}
					catch (Exception)
					{
					}
					Log.Write(StringTable.Wk() + received + StringTable.WL());
					// A zero-byte receive means the peer closed the connection; it is reported as
					// SocketException 10054, a connection reset.
					if (received == 0)
					{
						LastError = new SocketException(10054);
						if (CompletionEvent != null)
						{
							CompletionEvent.Set();
						}
						throw LastError;
					}
					inputBuffer.A(ref readBuffer, 0, received);
					// ParseVersionBanner returns nonzero once it has consumed a complete
					// identification line. Packet bytes that arrived in the same read are handled
					// at once by the recursive call.
					if (ParseVersionBanner(received, 20) != 0)
					{
						phase = ConnectionPhase.KeyExchange;
						ChangeState(States.Connecting);
						if (inputBuffer.A() > 0)
						{
							ProcessReceived(result, true);
							return;
						}
					}
				}
				else
				{
					if (!alreadyBuffered)
					{
						try
						{
							pendingConnectResult = null;
							if (socket != null)
							{
								received = socket.EndReceive(result);
							}
							transferContext.TimeoutCounter = 0;
						}
						catch (Exception)
						{
							received = 0;
						}
						// A failed or empty receive after setup ends the session. Setting phase to
						// Closed before throwing means the catch below does not report the error a
						// second time.
						if (received <= 0)
						{
							LastError = new SocketException(10054);
							ChangeState(States.Disconnected);
							phase = ConnectionPhase.Closed;
							if (transferContext != null)
							{
								transferContext.RaiseTransferFinished(LastError);
							}
							try
							{
								socket.Close();
							}
							catch (Exception)
							{
							}
							if (CompletionEvent != null)
							{
								CompletionEvent.Set();
							}
							throw LastError;
						}
					}
					else
					{
						received = 1;
					}
					if (received > 0 || inputBuffer.A() > 0)
					{
						if (received > 0 && !alreadyBuffered)
						{
							inputBuffer.A(ref readBuffer, 0, received);
						}
						while (inputBuffer.A() > 0)
						{
							bool packetReady = false;
							try
							{
								// TryReadPacket returns false while inputBuffer holds only part of
								// a packet; the rest stays buffered for the next receive.
								packetReady = protocol.TryReadPacket(inputBuffer);
							}
							catch (Exception ex)
							{
								if (CompletionEvent != null)
								{
									CompletionEvent.Set();
								}
								throw ex;
							}
							if (!packetReady)
							{
								break;
							}
							int messageType = protocol.InputBuffer.c();
							// Only protocol version 2 is handled; any other version ends the
							// session.
							if (protocol.Version == 2)
							{
								DispatchMessage(messageType);
								continue;
							}
							LastError = new ProtocolException(StringTable.Wl());
							if (CompletionEvent != null)
							{
								CompletionEvent.Set();
							}
							throw LastError;
						}
					}
				}
			}
			catch (Exception ex3)
			{
				CloseSocket();
				LastError = ex3;
				if (phase < ConnectionPhase.Idle)
				{
					if (phase != ConnectionPhase.Closed)
					{
						phase = ConnectionPhase.Closed;
						ChangeState(States.Disconnected);
						transferContext.RaiseExceptionRaised(ex3);
						if (CompletionEvent != null)
						{
							CompletionEvent.Set();
						}
					}
				}
				else
				{
					ChangeState(States.Disconnected);
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
						return;
					}
					throw ex3;
				}
			}
			// Re-arms the socket operation unless the session closed. A socket error here drops
			// the session and reports it as a finished transfer.
			if (phase != ConnectionPhase.Closed)
			{
				try
				{
					if (pendingConnectResult != null)
					{
						try
						{
							socket.EndReceive(pendingConnectResult);
						}
						catch (Exception)
						{
						}
						pendingConnectResult = null;
					}
					try
					{
						pendingConnectResult = socket.BeginSend(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceiveComplete), this);
					}
					catch (SocketException socketError)
					{
						LastError = socketError;
						pendingOperation = PendingOperation.Idle;
						if (phase != ConnectionPhase.Closed)
						{
							ChangeState(States.Disconnected);
							transferContext.RaiseTransferFinished(socketError);
							if (CompletionEvent != null)
							{
								CompletionEvent.Set();
							}
							throw socketError;
						}
					}
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Runs once a second under a lock on the session. With Retries nonzero it counts ticks in
		/// ReconnectAttempts, which OnSendComplete resets, and sends an ignore message (type 2)
		/// once the count exceeds Retries. With Retries 3, that is the fourth tick after the last
		/// completed send. TimeoutCounter is cleared by receives and data sends, and the session
		/// times out once it exceeds ConnectTimeout.
		/// </summary>
		private static void OnWatchdogTick(object state)
		{
			lock (state)
			{
				FtpSession session = (FtpSession)state;
				if (session == null || session.transferContext == null)
				{
					return;
				}
				if (session.transferContext.Retries != 0)
				{
					session.transferContext.ReconnectAttempts++;
					if (session.transferContext.Retries < session.transferContext.ReconnectAttempts)
					{
						// Dropping the count by 2 rather than to 0 makes another ignore message
						// due two ticks later if no send completes meanwhile.
						session.transferContext.ReconnectAttempts -= 2;
						session.protocol.WriteHeader(2);
						Log.Write(StringTable.WM());
						byte[] array = session.protocol.BuildPacket();
						session.QueuePacket(ref array);
						session.transferContext.TimeoutCounter = 0;
					}
				}
				session.transferContext.TimeoutCounter++;
				if (session.transferContext.TimeoutCounter <= session.transferContext.ConnectTimeout)
				{
					return;
				}
				if (session.phase != ConnectionPhase.Closed)
				{
					HandleTimeout(state);
					return;
				}
				session.ResetInflate();
			}
		}

		/// <summary>
		/// Ends a session that saw no traffic for more than ConnectTimeout ticks. With
		/// ConnectTimeout 0 the first tick already exceeds it, so this path only stops the timers,
		/// and keepalives with them. Otherwise the socket is closed with a TimeoutException,
		/// reported through RaiseExceptionRaised during setup and through RaiseTransferFinished
		/// afterwards.
		/// </summary>
		private static void HandleTimeout(object state)
		{
			FtpSession session = (FtpSession)state;
			Log.Write(StringTable.Wm());
			session.ResetInflate();
			if (session.transferContext.ConnectTimeout == 0)
			{
				return;
			}
			bool wasActive = false;
			if (session.phase != ConnectionPhase.Closed)
			{
				wasActive = true;
			}
			session.watchdogTimer = null;
			session.LastError = new SolvaFen.Exceptions.FtpDLX.TimeoutException(StringTable.WJ());
			session.CloseSocket();
			if (session.phase < ConnectionPhase.Idle)
			{
				if (session.phase != ConnectionPhase.Closed)
				{
					session.ChangeState(States.Disconnected);
					session.transferContext.RaiseExceptionRaised(session.LastError);
				}
			}
			else
			{
				session.ChangeState(States.Disconnected);
				if (wasActive)
				{
					session.transferContext.RaiseTransferFinished(session.LastError);
				}
			}
			if (session.CompletionEvent != null)
			{
				session.CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Loads the login key from an XML string, or from an AsymmetricAlgorithm by exporting its
		/// private parameters with ToXmlString(true). Any other object, or XML that KeyHolder
		/// rejects, throws InvalidSettingException.
		/// </summary>
		internal void SetSettings(object settings)
		{
			Exception ex = null;
			try
			{
				string text = (string)settings;
				sessionSettings.LoadXml(text);
			}
			catch (Exception)
			{
				ex = new InvalidSettingException(StringTable.WN());
				try
				{
					ex = null;
					AsymmetricAlgorithm algorithm = (AsymmetricAlgorithm)settings;
					sessionSettings.LoadXml(algorithm.ToXmlString(true));
				}
				catch (Exception)
				{
					ex = new InvalidSettingException(StringTable.WN());
				}
			}
			if (ex != null)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Starts a connection. It resets per-connection state, requires phase Closed, and checks
		/// that the host and the credentials the security mode needs are present. It then creates
		/// the socket, arms the watchdog and begins an asynchronous connect through the configured
		/// proxy. Everything after that runs in callbacks, and the caller learns the outcome
		/// through events and CompletionEvent.
		/// </summary>
		internal override void ProcessResponse(global::Checksums.FtpSession session)
		{
			transferContext = session;
			pendingData = null;
			channelOpenSent = false;
			inputBuffer.B();
			sftpBuffer.B();
			sendUserName = true;
			sessionId = null;
			lastReplyText = StringTable.GetText000();
			sendQueue = new LineReader();
			pendingRequests = 0;
			transferContext.TimeoutCounter = 0;
			versionBannerSent = false;
			if (phase != ConnectionPhase.Closed)
			{
				LastError = new InvalidStateException(StringTable.Wn());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			if (transferContext.Host3.Length == 0)
			{
				LastError = new InvalidSettingException(StringTable.WO());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			// Implicit and Both need a user name and a password; Explicit and Both need a loaded
			// key.
			if (securityMode == SecurityMode.Both || securityMode == SecurityMode.Implicit)
			{
				if (transferContext.UserName2.Length == 0 || transferContext.Password2.Length == 0)
				{
					LastError = new InvalidSettingException(StringTable.Wo());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
			}
			if (securityMode == SecurityMode.Both || securityMode == SecurityMode.Explicit)
			{
				if (sessionSettings == null || sessionSettings.activeCodec == null)
				{
					LastError = new InvalidSettingException(StringTable.WP());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
			}
			LastError = null;
			try
			{
				if (socket != null)
				{
					socket = null;
				}
			}
			catch (Exception)
			{
			}
			// The address family defaults to IPv4. It is resolved from the host name only with
			// AutoRetry set and no SOCKS4a or SOCKS5 proxy.
			AddressFamily addressFamily = AddressFamily.InterNetwork;
			if (transferContext.AutoRetry && transferContext.ProxyType != ProxyTypes.ProxySocks4a && transferContext.ProxyType != ProxyTypes.ProxySocks5)
			{
				addressFamily = base.ResolveAddressFamily(transferContext.Host3);
			}
			socket = new ProxySocket(addressFamily, SocketType.Stream, ProtocolType.Tcp);
			transferContext.TimeoutCounter = 0;
			ResetInflate();
			// The watchdog starts before connecting, so a connect that never completes still times
			// out after about ConnectTimeout seconds.
			TimerCallback callback = new TimerCallback(OnWatchdogTick);
			watchdogTimer = new Timer(callback, this, 1000, 1000);
			versionData = new LineReader();
			exchangeHashData = new LineReader();
			ChangeState(States.Connecting);
			phase = ConnectionPhase.Connecting;
			needsDirectoryInit = true;
			// Channel windows restart for the new connection: the client offers 65535, and the
			// server's window and packet size stay zero until its open confirmation.
			localWindow = 65535L;
			remoteWindow = 0L;
			remoteMaxPacket = 0L;
			try
			{
				if (pendingReadResult != null)
				{
					try
					{
						socket.EndConnect(pendingReadResult);
					}
					catch (Exception)
					{
					}
					pendingReadResult = null;
				}
				socket.proxyType = transferContext.ProxyType;
				socket.proxyHost = transferContext.ProxyHost;
				socket.username = transferContext.ProxyUser;
				socket.password = transferContext.ProxyPassword;
				socket.proxyPort = transferContext.ProxyPort;
			}
			catch (Exception)
			{
			}
			pendingReadResult = socket.BeginConnectToHost(transferContext.Host3, transferContext.Port2, new AsyncCallback(OnConnectComplete), this);
		}

		internal void DisconnectGracefully()
		{
			Disconnect(true);
		}

		/// <summary>
		/// Leaves the session. With immediate true, the socket is closed at once and the transfer
		/// is finished. Otherwise ResolveAddressFamily sends a disconnect message first, but only
		/// from phase Idle, so in any other phase this path only stops the timers. In both cases
		/// the local stream is closed unless IsComplete is set, and it is dropped either way.
		/// </summary>
		internal void Disconnect(bool immediate)
		{
			if (phase == ConnectionPhase.Closed)
			{
				return;
			}
			pendingOperation = PendingOperation.Idle;
			if (DataStream != null)
			{
				if (!IsComplete)
				{
					DataStream.Close();
				}
				DataStream = null;
			}
			if (immediate)
			{
				ChangeState(States.Disconnected);
				CloseSocket();
				transferContext.FinishTransfer();
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
			}
			else
			{
				ResolveAddressFamily(StringTable.GetText000());
			}
			ResetInflate();
		}

		/// <summary>
		/// Sends an SSH disconnect (type 1) carrying reason, then closes the socket and reports
		/// Disconnected. It does nothing unless phase is Idle.
		/// </summary>
		internal void ResolveAddressFamily(string reason)
		{
			if (phase != ConnectionPhase.Idle)
			{
				return;
			}
			if (DataStream != null)
			{
				if (!IsComplete)
				{
					DataStream.Close();
				}
				DataStream = null;
			}
			protocol.WriteHeader(1);
			Log.Write(StringTable.Wp());
			protocol.OutputBuffer.b(reason);
			byte[] array = protocol.BuildPacket();
			QueuePacket(ref array);
			CloseSocket();
			ChangeState(States.Disconnected);
			transferContext.FinishTransfer();
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Sends length characters of text, starting at start, as ASCII channel data; requires
		/// phase Idle.
		/// </summary>
		internal void SendText(string text, int start, int length)
		{
			if (phase != ConnectionPhase.Idle)
			{
				LastError = new InvalidStateException(StringTable.WQ());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			byte[] bytes = Encoding.ASCII.GetBytes(text.Substring(start, length));
			SendBytesRange(ref bytes, 0, bytes.Length);
		}

		internal void SendAscii(string text)
		{
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			SendBytes(ref bytes);
		}

		internal void SendBytes(ref byte[] data)
		{
			SendBytesRange(ref data, 0, data.Length);
		}

		/// <summary>
		/// Queues the bytes and sends as much as the window allows; the rest goes out when a window
		/// adjust arrives.
		/// </summary>
		internal void SendBytesRange(ref byte[] data, int offset, int count)
		{
			sendQueue.A(ref data, offset, count);
			FlushSendBuffer();
		}

		/// <summary>
		/// Sends sendQueue as CHANNEL_DATA messages, each limited by the remaining window and by
		/// the server's maximum packet size. With 40000 bytes queued, a 100000-byte window and
		/// 32768-byte packets, it sends 32768 and then 7232 bytes. When the window runs out it
		/// returns with data still queued, and HandleWindowAdjust calls it again.
		/// </summary>
		internal void FlushSendBuffer()
		{
			// Channel data is accepted only from Prompting, when the channel is open, through
			// Idle.
			if (phase < ConnectionPhase.Prompting || phase > ConnectionPhase.Idle)
			{
				LastError = new InvalidStateException(StringTable.WQ());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			while (sendQueue.A() > 0)
			{
				long num = sendQueue.A();
				if (num > remoteWindow)
				{
					num = remoteWindow;
				}
				if (num > remoteMaxPacket)
				{
					num = remoteMaxPacket;
				}
				if (num == 0)
				{
					return;
				}
				transferContext.TimeoutCounter = 0;
				protocol.WriteHeader(94);
				Log.Write(StringTable.Wq());
				protocol.OutputBuffer.A((long)remoteChannel);
				protocol.OutputBuffer.A(num);
				protocol.OutputBuffer.A(ref sendQueue.arb, sendQueue.arc, (int)num);
				sendQueue.A((int)num);
				remoteWindow -= num;
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
			}
		}

		/// <summary>
		/// Returns count bytes read from the channel data buffer.
		/// </summary>
		internal byte[] Configure(int count)
		{
			return sftpBuffer.B(count);
		}

		internal byte[] ReadAllBytes()
		{
			return Configure(sftpBuffer.A());
		}

		internal string ReadAllAscii()
		{
			return ReadAscii(sftpBuffer.A());
		}

		internal string ReadAscii(int count)
		{
			byte[] bytes = sftpBuffer.B(count);
			return new string(Encoding.ASCII.GetChars(bytes, 0, bytes.Length));
		}

		/// <summary>
		/// Looks for the server identification line in inputBuffer. It returns 0 while no line
		/// ending has arrived and throws if 1024 bytes arrive without one. Lines without the fixed
		/// prefix are dropped and the parse retried, up to 20 times, and major versions other than
		/// 2 and 1.99 are rejected. On success it records both lines for the exchange hash, sets
		/// the quirk flags, removes the line from inputBuffer and returns 1.
		/// </summary>
		private int ParseVersionBanner(int received, int attemptsLeft = 20)
		{
			if (attemptsLeft == 0)
			{
				LastError = new ProtocolException(StringTable.WR());
				throw LastError;
			}
			Log.Write(StringTable.Wr());
			string value = new string(Encoding.ASCII.GetChars(inputBuffer.arb, inputBuffer.arc, inputBuffer.A()));
			Log.Write(string.Format(StringTable.WS(), value) + StringTable.GetText001());
			int lineEnd = 0;
			for (int i = 0; i < inputBuffer.A() && lineEnd == 0; i++)
			{
				if (inputBuffer.arb[i] == 10)
				{
					lineEnd = i;
				}
			}
			if (lineEnd == 0)
			{
				if (inputBuffer.A() >= 1024)
				{
					LastError = new ProtocolException(StringTable.Ws());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				return 0;
			}
			// When bytes 0 to 3 do not match the prefix, inputBuffer.F() is called. Any remaining
			// bytes are then copied to the start of a cleared buffer and the parse runs again,
			// using up one of attemptsLeft.
			if (inputBuffer.arb[0] != 83 || inputBuffer.arb[1] != 83 || inputBuffer.arb[2] != 72 || inputBuffer.arb[3] != 45)
			{
				inputBuffer.F();
				if (inputBuffer.A() > 0)
				{
					byte[] array = new byte[inputBuffer.A()];
					Array.Copy(inputBuffer.arb, inputBuffer.arc, array, 0, inputBuffer.A());
					inputBuffer.B();
					inputBuffer.A(ref array);
					return ParseVersionBanner(0, attemptsLeft - 1);
				}
				return 0;
			}
			pendingData = null;
			// Version digits are read at fixed offsets: byte 4 is the major digit, byte 6 the
			// minor, and a digit at byte 7 extends the minor. For 1.99 this gives major 1 and
			// minor 9*10+9 = 99, which is treated like 2; for 2.0 the major is 2.
			int major = inputBuffer.arb[4] - 48;
			int minor = inputBuffer.arb[6] - 48;
			if (inputBuffer.arb[7] - 48 >= 0 && inputBuffer.arb[7] - 48 <= 9)
			{
				minor *= 10;
				minor += inputBuffer.arb[7] - 48;
			}
			switch (major)
			{
			case 1:
				if (minor == 99)
				{
					goto case 2;
				}
				LastError = new ProtocolException(StringTable.WT());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			default:
				LastError = new ProtocolException(StringTable.Wt());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			case 2:
			{
				// Each connection gets a new CipherChannel with no keys, keeping only the chosen
				// cipher method.
				ChannelBase previous = protocol;
				protocol = new CipherChannel();
				protocol.CipherMethod = previous.CipherMethod;
				protocol.Stage = CompressionLevel;
				// versionData receives the client line from StringTable.WU() and then the server
				// line, each cut at its first 13 or 10 and preceded by its length.
				versionData.B();
				byte[] bytes = Encoding.UTF8.GetBytes(StringTable.WU());
				int index;
				for (index = 0; index < bytes.Length; index++)
				{
					if (bytes[index] == 13 || bytes[index] == 10)
					{
						versionData.A((long)index);
						versionData.A(ref bytes, 0, index);
						break;
					}
				}
				for (index = 0; index < inputBuffer.A(); index++)
				{
					if (inputBuffer.arb[index] == 13 || inputBuffer.arb[index] == 10)
					{
						versionData.A((long)index);
						versionData.A(ref inputBuffer.arb, 0, index);
						lastReplyText = new string(Encoding.ASCII.GetChars(inputBuffer.arb, 0, index));
						break;
					}
				}
				// The software version is the text after the second byte 45. Each quirk flag is
				// decided by comparing the leading characters with a fixed string. If the text is
				// too short, Substring throws and the catch leaves the remaining flags as they
				// were.
				try
				{
					index = 0;
					while (inputBuffer.arb[index] != 45)
					{
						index++;
					}
					index++;
					while (inputBuffer.arb[index] != 45)
					{
						index++;
					}
					index++;
					string text = Encoding.ASCII.GetString(inputBuffer.arb).Substring(index);
					if (text.Substring(0, 10) == StringTable.Wu())
					{
						quirkRestrictCiphers = true;
					}
					quirkDirectoryFallback = false;
					if (text.Substring(0, 7) == StringTable.WV() || text.Substring(0, 4) == StringTable.Wv())
					{
						quirkDirectoryFallback = true;
					}
					quirkSkipAccept = false;
					if (text.Substring(0, 8) == StringTable.WW())
					{
						quirkSkipAccept = true;
					}
					quirkSingleWrite = false;
					if (text.Substring(0, 14) == StringTable.Ww())
					{
						quirkSingleWrite = true;
					}
					quirkLimitPending = false;
					if (text.Substring(0, 17) == StringTable.WX() || text.Substring(0, 16) == StringTable.Wx())
					{
						quirkLimitPending = true;
					}
					quirkSerialTransfer = false;
					if (text.IndexOf(StringTable.WY()) > 0)
					{
						quirkSerialTransfer = true;
					}
					quirkLargeBlock = false;
					if (text.Substring(0, 5) == StringTable.Wy() || text.Substring(0, 4) == StringTable.WZ() || text.Substring(0, 5) == StringTable.Wz() || text.Substring(0, 5) == StringTable.wA() || text.Substring(0, 5) == StringTable.wa())
					{
						quirkLargeBlock = true;
					}
				}
				catch
				{
				}
				// Removes the identification line, including its line feed, so only packet data
				// remains in inputBuffer.
				try
				{
					inputBuffer.A(lineEnd + 1);
				}
				catch (Exception)
				{
				}
				return 1;
			}
			}
		}

		/// <summary>
		/// Serializes sends on the session lock, so concurrent callers start their sends one at a
		/// time.
		/// </summary>
		private void QueuePacket(ref byte[] data)
		{
			lock (this)
			{
				SendRaw(ref data);
			}
		}

		/// <summary>
		/// Starts an asynchronous queued send whose completion runs OnSendComplete. An error while
		/// starting the send is swallowed.
		/// </summary>
		private void SendRaw(ref byte[] data)
		{
			if (phase == ConnectionPhase.ReadingBanner || phase == ConnectionPhase.Failed)
			{
				try
				{
					pendingWriteResult = socket.BeginQueueSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(OnSendComplete), this);
				}
				catch (Exception)
				{
				}
			}
			else
			{
				try
				{
					pendingWriteResult = socket.BeginQueueSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(OnSendComplete), this);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Returns the MD5 of first, then second, then tail, in that order, although tail is the
		/// first parameter.
		/// </summary>
		private byte[] Md5Concat(ref byte[] tail, ref byte[] first, ref byte[] second)
		{
			MD5 hasher = new MD5CryptoServiceProvider();
			byte[] array = new byte[first.Length + second.Length + tail.Length];
			Array.Copy(first, 0, array, 0, first.Length);
			Array.Copy(second, 0, array, first.Length, second.Length);
			Array.Copy(tail, 0, array, first.Length + second.Length, tail.Length);
			return hasher.ComputeHash(array);
		}

		private byte[] Md5Concat(ref byte[] first, byte[] second)
		{
			MD5 hasher = new MD5CryptoServiceProvider();
			byte[] array = new byte[first.Length + second.Length];
			Array.Copy(first, 0, array, 0, first.Length);
			Array.Copy(second, 0, array, first.Length, second.Length);
			return hasher.ComputeHash(array);
		}

		/// <summary>
		/// Used for the host-key fingerprint passed to RaiseDataSending.
		/// </summary>
		private byte[] Md5Hash(ref byte[] data)
		{
			MD5 hasher = new MD5CryptoServiceProvider();
			return hasher.ComputeHash(data);
		}

		/// <summary>
		/// Handles one decrypted SSH message whose type byte has already been read from
		/// InputBuffer. Each handler reads the rest of the payload itself and queues any reply
		/// built in OutputBuffer. Fatal conditions set LastError, set CompletionEvent and throw;
		/// ProcessReceived catches the exception and ends the session.
		/// </summary>
		private void DispatchMessage(int messageType)
		{
			switch (messageType)
			{
			case 0:
			case 20:
				break;
			default:
				nonKexMessageSeen = true;
				break;
			}
			// Under strict key exchange, only message types 0 and 20 may arrive before the
			// server's KEXINIT.
			if (strictKeyExchange && nonKexMessageSeen && !kexInitReceived)
			{
				LastError = new ProtocolException(StringTable.wB());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			Log.Write(StringTable.wb() + messageType + StringTable.GetText001());
			switch (messageType)
			{
			case 20:
				kexInitReceived = true;
				HandleKexInit();
				return;
			case 33:
				HandleKexReply();
				return;
			// Message 31 is a group offer when group exchange is in use (KeyDerivation.apc) and a
			// DH reply otherwise.
			case 31:
				if (protocol.KeyDerivation != null && protocol.KeyDerivation.apc)
				{
					HandleGexGroup();
					return;
				}
				HandleKexReply();
				return;
			// Under strict key exchange, the inbound sequence number restarts before the new keys
			// take effect.
			case 21:
				if (strictKeyExchange)
				{
					protocol.SequenceNumber = 0;
				}
				HandleNewKeys();
				return;
			// A service accept starts authentication. With quirkSkipAccept set, an accept arriving
			// after public-key login has been tried is ignored.
			case 6:
				if (publicKeyAuthDone && quirkSkipAccept)
				{
					return;
				}
				SendAuthRequest();
				return;
			case 60:
				if (publicKeyPhase)
				{
					HandlePublicKeyOk();
					return;
				}
				HandleKeyboardPrompt();
				return;
			case 51:
			case 52:
			case 53:
				HandleAuthResult(messageType);
				return;
			case 92:
				LastError = new ProtocolException(StringTable.wC());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			case 91:
				HandleChannelOpenConfirmation();
				AdvanceChannelSetup();
				return;
			// The first CHANNEL_FAILURE is answered with a second channel request that asks for a
			// reply; a failure after that ends the session.
			case 100:
			{
				if (!channelOpenSent)
				{
					channelOpenSent = true;
					protocol.WriteHeader(98);
					protocol.OutputBuffer.A((long)remoteChannel);
					protocol.OutputBuffer.b(StringTable.wc());
					protocol.OutputBuffer.a((byte)1);
					protocol.OutputBuffer.b(StringTable.wD());
					byte[] array = protocol.BuildPacket();
					QueuePacket(ref array);
					return;
				}
				LastError = new ProtocolException(StringTable.wd());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			case 99:
				AdvanceChannelSetup();
				return;
			case 93:
				HandleWindowAdjust();
				return;
			case 94:
				HandleChannelData();
				return;
			case 98:
				HandleChannelRequest();
				return;
			// A channel EOF is answered with a disconnect using reason 11 and two strings.
			case 96:
			{
				protocol.WriteHeader(1);
				Log.Write(StringTable.Wp());
				protocol.OutputBuffer.A(11L);
				protocol.OutputBuffer.b(StringTable.wE());
				protocol.OutputBuffer.b(StringTable.we());
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
				return;
			}
			case 97:
				ChangeState(States.Disconnected);
				CloseSocket();
				transferContext.FinishTransfer();
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			// During setup, a server disconnect becomes an exception carrying the server's text,
			// and reasons 4, 13, 14 and 15 count as authorization failures. After setup it just
			// closes the session.
			case 1:
			{
				if (phase < ConnectionPhase.Prompting)
				{
					long reason = protocol.InputBuffer.D();
					string text = protocol.InputBuffer.E();
					if (reason == 4 || reason == 13 || reason == 14 || reason == 15)
					{
						LastError = new AuthorizationException(text);
					}
					else
					{
						LastError = new ProtocolException(text);
					}
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				ChangeState(States.Disconnected);
				CloseSocket();
				transferContext.FinishTransfer();
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			}
			// Extension info is ignored when quirkRestrictCiphers is set. Otherwise each
			// name/value pair is read, and for name wF the value is wrapped in wf before substring
			// tests. A match converts a loaded key of type GetText130 into a KeyAuthProfile or a
			// CertAuthProfile built from its two parts, and sets Flushed or IsFinished on the
			// channel.
			case 7:
			{
				if (quirkRestrictCiphers)
				{
					return;
				}
				long count = protocol.InputBuffer.D();
				for (long i = 0L; i < count; i++)
				{
					string name = protocol.InputBuffer.E();
					string value = protocol.InputBuffer.E();
					if (name == StringTable.wF())
					{
						value = StringTable.wf() + value + StringTable.wf();
						if (value.Contains(StringTable.wG()))
						{
							if (sessionSettings != null && sessionSettings.activeCodec != null && sessionSettings.activeCodec.aqg == StringTable.GetText130())
							{
								global::FtpClient.KeyAuthProfile keyProfile = new global::FtpClient.KeyAuthProfile();
								LineReader part = sessionSettings.activeCodec.A();
								keyProfile.A(ref part);
								part = sessionSettings.activeCodec.B();
								keyProfile.B(ref part);
								sessionSettings.activeCodec = keyProfile;
							}
							protocol.Flushed = true;
						}
						if (value.Contains(StringTable.wg()))
						{
							if (sessionSettings != null && sessionSettings.activeCodec != null && sessionSettings.activeCodec.aqg == StringTable.GetText130())
							{
								global::FtpClient.CertAuthProfile certProfile = new global::FtpClient.CertAuthProfile();
								LineReader part = sessionSettings.activeCodec.A();
								certProfile.A(ref part);
								part = sessionSettings.activeCodec.B();
								certProfile.B(ref part);
								sessionSettings.activeCodec = certProfile;
							}
							protocol.IsFinished = true;
						}
					}
				}
				return;
			}
			// For a global request the name is skipped, and when a reply is wanted a
			// REQUEST_FAILURE (82) is returned.
			case 80:
			{
				protocol.InputBuffer.E();
				if (protocol.InputBuffer.c() == 0)
				{
					return;
				}
				protocol.WriteHeader(82);
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
				return;
			}
			default:
			{
				string value = StringTable.wH();
				value += messageType;
				value += StringTable.wh();
				LastError = new ProtocolException(value);
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			// Ignore, unimplemented, debug and extended-data messages are dropped.
			case 2:
			case 3:
			case 4:
			case 95:
				return;
			}
		}

		/// <summary>
		/// Sends the client identification line once per connection, under the session lock.
		/// </summary>
		private void SendVersionBanner()
		{
			lock (this)
			{
				if (!versionBannerSent)
				{
					versionBannerSent = true;
					byte[] array = Encoding.ASCII.GetBytes(StringTable.WU());
					socket.BeginQueueSend(array, 0, array.Length, SocketFlags.None, new AsyncCallback(OnSendComplete), this);
				}
			}
		}

		/// <summary>
		/// Answers the server's KEXINIT. It negotiates algorithms, sends the client KEXINIT and
		/// records both KEXINIT payloads in exchangeHashData. It then sends the first key-exchange
		/// message of the chosen method.
		/// </summary>
		private void HandleKexInit()
		{
			SendVersionBanner();
			Log.Write(StringTable.wI());
			// The server payload is saved without its type byte, which DispatchMessage already
			// read; the hash input adds byte 20 back.
			byte[] serverKexInit = protocol.InputBuffer.B(protocol.InputBuffer.A());
			protocol.WriteHeader(20);
			Log.Write(StringTable.wi());
			CipherChannel channel = (CipherChannel)protocol;
			channel.UseLargeBlock = quirkLargeBlock;
			channel.RestrictCiphers = quirkRestrictCiphers;
			channel.CipherMethod = transferContext.Encryption2;
			// NegotiateAlgorithms picks algorithms from the server's lists and reports the key
			// length and whether strict key exchange applies. The chosen cipher is written back to
			// the context.
			keyLength = channel.NegotiateAlgorithms(serverKexInit, ref strictKeyExchange);
			transferContext.Encryption2 = channel.CipherMethod;
			LineReader kexInit = new LineReader();
			// 16 random cookie bytes start the KEXINIT payload.
			byte[] cookie = new byte[16];
			using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
			{
				generator.GetBytes(cookie);
			}
			kexInit.A(ref cookie);
			kexInit.b(StringTable.wJ());
			// The host-key algorithm offered matches the codec already chosen on the channel, with
			// a default when none is set and quirkRestrictCiphers is clear. Some names are offered
			// only without quirkRestrictCiphers, and an unmatched choice aborts.
			if (!quirkRestrictCiphers && channel.InboundCodec == null)
			{
				kexInit.b(StringTable.wj());
			}
			else if (!quirkRestrictCiphers && channel.InboundCodec.aqg == StringTable.wK())
			{
				kexInit.b(StringTable.wK());
			}
			else if (!quirkRestrictCiphers && channel.InboundCodec.aqg == StringTable.wk())
			{
				kexInit.b(StringTable.wk());
			}
			else if (channel.InboundCodec.aqg == StringTable.wL())
			{
				kexInit.b(StringTable.wL());
			}
			else if (channel.InboundCodec.aqg == StringTable.wl())
			{
				kexInit.b(StringTable.wl());
			}
			else if (channel.InboundCodec.aqg == StringTable.wM())
			{
				kexInit.b(StringTable.wM());
			}
			else if (channel.InboundCodec.aqg == StringTable.wm())
			{
				kexInit.b(StringTable.wm());
			}
			else if (channel.InboundCodec.aqg == StringTable.GetText131())
			{
				kexInit.b(StringTable.GetText131());
			}
			else
			{
				LastError = new ProtocolException(StringTable.wN());
				throw LastError;
			}
			LineReader cipherNames = new LineReader();
			switch (transferContext.Encryption2)
			{
			case EncryptionMethods.Blowfish:
				cipherNames.b(StringTable.wn());
				break;
			case EncryptionMethods.Des:
			case EncryptionMethods.TripleDes:
				cipherNames.b(StringTable.wO());
				break;
			case EncryptionMethods.Aes128:
				cipherNames.b(StringTable.wo());
				break;
			case EncryptionMethods.Aes192:
				cipherNames.b(StringTable.wP());
				break;
			case EncryptionMethods.Aes256:
				cipherNames.b(StringTable.wp());
				break;
			case EncryptionMethods.Aes:
				cipherNames.b(StringTable.wQ());
				break;
			default:
				cipherNames.b(StringTable.wq());
				break;
			}
			// The same cipher list is written twice and the same MAC list twice, once per
			// direction. The compression names depend on whether Stage is nonzero.
			byte[] cipherList = cipherNames.C();
			kexInit.A(ref cipherList);
			kexInit.A(ref cipherList);
			kexInit.b(StringTable.wR());
			kexInit.b(StringTable.wR());
			if (protocol.Stage != 0)
			{
				kexInit.b(StringTable.wr());
				kexInit.b(StringTable.wr());
			}
			else
			{
				kexInit.b(StringTable.wS());
				kexInit.b(StringTable.wS());
			}
			// Language lists and the trailing fields are written as zeros.
			kexInit.A(0L);
			kexInit.A(0L);
			kexInit.A(0L);
			kexInit.a((byte)0);
			byte[] clientKexInit = kexInit.b();
			protocol.OutputBuffer.A(ref clientKexInit);
			// exchangeHashData restarts with each exchange: the identification lines, then each
			// KEXINIT as length, type byte 20 and payload. The length counts the type byte, hence
			// the +1.
			exchangeHashData.B();
			byte[] versions = versionData.A(0, versionData.A());
			exchangeHashData.A(ref versions);
			versions = null;
			exchangeHashData.A((long)(kexInit.A() + 1));
			exchangeHashData.a((byte)20);
			exchangeHashData.A(ref clientKexInit);
			clientKexInit = null;
			exchangeHashData.A((long)(serverKexInit.Length + 1));
			exchangeHashData.a((byte)20);
			exchangeHashData.A(ref serverKexInit);
			byte[] kexPacket = protocol.BuildPacket();
			QueuePacket(ref kexPacket);
			Log.Write(StringTable.ws());
			// Group exchange asks for a group of 1024 to 8192 bits, with a preferred size derived
			// from keyLength*8.
			if (protocol.KeyDerivation != null && protocol.KeyDerivation.apc)
			{
				protocol.WriteHeader(34);
				protocol.OutputBuffer.A(1024L);
				protocol.OutputBuffer.A((long)protocol.KeyDerivation.a(keyLength * 8));
				protocol.OutputBuffer.A(8192L);
			}
			else if (protocol.HashFunction != null)
			{
				// With HashFunction set, the client public key is sent prefixed by byte 4, and the
				// length includes that byte.
				protocol.WriteHeader(30);
				byte[] publicKey = protocol.HashFunction.A();
				if (publicKey != null)
				{
					protocol.OutputBuffer.A((long)(publicKey.Length + 1));
					protocol.OutputBuffer.a((byte)4);
					protocol.OutputBuffer.A(ref publicKey);
				}
			}
			else
			{
				// Otherwise a DH private value sized from keyLength*8 is generated and the public
				// value d is sent.
				protocol.KeyDerivation.A(keyLength * 8);
				protocol.WriteHeader(30);
				protocol.OutputBuffer.A(protocol.KeyDerivation.d);
			}
			byte[] request = protocol.BuildPacket();
			QueuePacket(ref request);
		}

		/// <summary>
		/// Accepts the server's group only if the prime is 1024 to 8192 bits long. It stores the
		/// prime and generator, generates the client value and sends it in message 32.
		/// </summary>
		private void HandleGexGroup()
		{
			BigIntValue prime = protocol.InputBuffer.e();
			BigIntValue generator = protocol.InputBuffer.e();
			if (prime.c() >= 1024 && prime.c() <= 8192)
			{
				protocol.KeyDerivation.aoy = prime;
				protocol.KeyDerivation.D = generator;
				protocol.KeyDerivation.apa = prime.b();
				protocol.KeyDerivation.C = generator.b();
				protocol.KeyDerivation.a();
				protocol.WriteHeader(32);
				protocol.KeyDerivation.A(keyLength * 8);
				protocol.OutputBuffer.A(protocol.KeyDerivation.d);
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
				return;
			}
			LastError = new ProtocolException(StringTable.wT());
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
			throw LastError;
		}

		/// <summary>
		/// Completes a key exchange. It adds the host key to the hash input and lets the
		/// application accept its MD5 fingerprint through RaiseDataSending. It then computes the
		/// exchange hash, derives six keys into the pending cipher and MAC objects, checks the
		/// server's signature over the hash and sends NEWKEYS. The keys take effect only in
		/// HandleNewKeys.
		/// </summary>
		private void HandleKexReply()
		{
			Log.Write(StringTable.wt());
			byte[] exchangeHash = null;
			byte[] signature = null;
			byte[] derived;
			byte[] key;
			CipherChannel channel = (CipherChannel)protocol;
			int length = (int)protocol.InputBuffer.D();
			byte[] hostKey = protocol.InputBuffer.B(length);
			exchangeHashData.A((long)hostKey.Length);
			exchangeHashData.A(ref hostKey);
			// The fingerprint is passed by reference; if RaiseDataSending returns false, the host
			// is rejected and the connection ends.
			byte[] fingerprint = Md5Hash(ref hostKey);
			if (!transferContext.RaiseDataSending(ref fingerprint))
			{
				LastError = new ProtocolException(StringTable.wU());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			if (channel.InboundCodec == null)
			{
				LastError = new ProtocolException(StringTable.wu());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			// The host key blob must load into the codec negotiated for host keys; any load
			// failure aborts.
			CodecBase hostKeyCodec = channel.InboundCodec;
			try
			{
				LineReader keyData = new LineReader();
				keyData.A(ref hostKey);
				if (!hostKeyCodec.a(ref keyData))
				{
					throw new ProtocolException(StringTable.wV());
				}
			}
			catch (Exception)
			{
				LastError = new ProtocolException(StringTable.wv());
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw LastError;
			}
			if (protocol.HashFunction != null)
			{
				length = (int)protocol.InputBuffer.D();
				// The server's public value must begin with byte 4. That byte is read here, so the
				// remaining length is one less.
				if (protocol.InputBuffer.c() == 4)
				{
					length--;
					byte[] serverPublic = protocol.InputBuffer.B(length);
					int signatureLength = (int)protocol.InputBuffer.D();
					signature = protocol.InputBuffer.B(signatureLength);
					try
					{
						// The hash is computed in one form and, if the signature does not verify,
						// recomputed in the alternate form. Whichever form was used is passed on
						// to key derivation.
						bool alternate = false;
						exchangeHash = protocol.HashFunction.A(ref exchangeHashData, ref serverPublic, alternate);
						if (!hostKeyCodec.A(ref exchangeHash, ref signature))
						{
							alternate = true;
							exchangeHash = protocol.HashFunction.A(ref exchangeHashData, ref serverPublic, alternate);
						}
						// Only the first exchange sets sessionId; later exchanges keep it.
						if (sessionId == null)
						{
							sessionId = exchangeHash;
						}
						// Each key uses its own label byte (67, 68, 65, 66, 69, 70) and is cut to
						// the size its object needs (aqf, aqe or aqw). HandleNewKeys installs the
						// objects keyed with 67 and 65 as the outbound ciphers and those keyed
						// with 68 and 66 as the inbound ones.
						derived = protocol.HashFunction.A(ref exchangeHash, ref sessionId, 67, keyLength, alternate);
						key = new byte[channel.InboundStreamCipher.aqf];
						Array.Copy(derived, 0, key, 0, key.Length);
						channel.InboundStreamCipher.a(ref key);
						derived = protocol.HashFunction.A(ref exchangeHash, ref sessionId, 68, keyLength, alternate);
						key = new byte[channel.OutboundStreamCipher.aqf];
						Array.Copy(derived, 0, key, 0, key.Length);
						channel.OutboundStreamCipher.a(ref key);
						derived = protocol.HashFunction.A(ref exchangeHash, ref sessionId, 65, keyLength, alternate);
						key = new byte[channel.InboundStreamCipher.aqe];
						Array.Copy(derived, 0, key, 0, key.Length);
						channel.InboundStreamCipher.A(ref key);
						derived = protocol.HashFunction.A(ref exchangeHash, ref sessionId, 66, keyLength, alternate);
						key = new byte[channel.OutboundStreamCipher.aqe];
						Array.Copy(derived, 0, key, 0, key.Length);
						channel.OutboundStreamCipher.A(ref key);
						derived = protocol.HashFunction.A(ref exchangeHash, ref sessionId, 69, keyLength, alternate);
						key = new byte[channel.OutboundFilter.aqw];
						Array.Copy(derived, 0, key, 0, key.Length);
						channel.OutboundFilter.A(ref key);
						derived = protocol.HashFunction.A(ref exchangeHash, ref sessionId, 70, keyLength, alternate);
						key = new byte[channel.InboundFilter.aqw];
						Array.Copy(derived, 0, key, 0, key.Length);
						channel.InboundFilter.A(ref key);
					}
					catch (Exception)
					{
						LastError = new ProtocolException(StringTable.wW());
						if (CompletionEvent != null)
						{
							CompletionEvent.Set();
						}
						throw LastError;
					}
				}
				else
				{
					LastError = new ProtocolException(StringTable.wW());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
			}
			else
			{
				// DH path. It reads the server's public value and signature and combines the
				// server value with the client private value through KeyDerivation.A. For group
				// exchange it first adds min, preferred, max, prime and generator to the hash
				// input, then e, f and KeyDerivation.E.
				BigIntValue serverPublic = protocol.InputBuffer.e();
				length = (int)protocol.InputBuffer.D();
				signature = protocol.InputBuffer.B(length);
				protocol.KeyDerivation.E = serverPublic.b();
				protocol.KeyDerivation.A(ref protocol.KeyDerivation.E);
				if (protocol.KeyDerivation.apc)
				{
					exchangeHashData.A(1024L);
					exchangeHashData.A((long)protocol.KeyDerivation.a(keyLength * 8));
					exchangeHashData.A(8192L);
					exchangeHashData.A(protocol.KeyDerivation.apa);
					exchangeHashData.A(protocol.KeyDerivation.C);
				}
				exchangeHashData.A(protocol.KeyDerivation.d);
				exchangeHashData.A(serverPublic);
				exchangeHashData.A(protocol.KeyDerivation.E);
				// The exchange hash is computed with the method's hash algorithm (apb) over
				// everything collected since KEXINIT.
				exchangeHash = protocol.KeyDerivation.apb.ComputeHash(exchangeHashData.arb, 0, exchangeHashData.A());
				if (sessionId == null)
				{
					sessionId = exchangeHash;
				}
				// DeriveKey returns two hash blocks, and each key length is checked against that.
				// With a 20-byte hash the result is 40 bytes, enough for a 32-byte key; a 48-byte
				// key aborts the exchange.
				derived = DeriveKey(protocol.KeyDerivation.A(), ref exchangeHash, ref sessionId, 67);
				if (channel.InboundStreamCipher.aqf > derived.Length)
				{
					LastError = new ProtocolException(StringTable.ww());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				key = new byte[channel.InboundStreamCipher.aqf];
				Array.Copy(derived, 0, key, 0, key.Length);
				channel.InboundStreamCipher.a(ref key);
				derived = DeriveKey(protocol.KeyDerivation.A(), ref exchangeHash, ref sessionId, 68);
				if (channel.OutboundStreamCipher.aqf > derived.Length)
				{
					LastError = new ProtocolException(StringTable.wX());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				key = new byte[channel.OutboundStreamCipher.aqf];
				Array.Copy(derived, 0, key, 0, key.Length);
				channel.OutboundStreamCipher.a(ref key);
				derived = DeriveKey(protocol.KeyDerivation.A(), ref exchangeHash, ref sessionId, 65);
				if (channel.InboundStreamCipher.aqe > derived.Length)
				{
					LastError = new ProtocolException(StringTable.wx());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				key = new byte[channel.InboundStreamCipher.aqe];
				Array.Copy(derived, 0, key, 0, key.Length);
				channel.InboundStreamCipher.A(ref key);
				derived = DeriveKey(protocol.KeyDerivation.A(), ref exchangeHash, ref sessionId, 66);
				if (channel.OutboundStreamCipher.aqe > derived.Length)
				{
					LastError = new ProtocolException(StringTable.wY());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				key = new byte[channel.OutboundStreamCipher.aqe];
				Array.Copy(derived, 0, key, 0, key.Length);
				channel.OutboundStreamCipher.A(ref key);
				derived = DeriveKey(protocol.KeyDerivation.A(), ref exchangeHash, ref sessionId, 69);
				if (channel.OutboundFilter.aqw > derived.Length)
				{
					LastError = new ProtocolException(StringTable.wy());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				key = new byte[channel.OutboundFilter.aqw];
				Array.Copy(derived, 0, key, 0, key.Length);
				channel.OutboundFilter.A(ref key);
				derived = DeriveKey(protocol.KeyDerivation.A(), ref exchangeHash, ref sessionId, 70);
				if (channel.InboundFilter.aqw > derived.Length)
				{
					LastError = new ProtocolException(StringTable.wZ());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
				key = new byte[channel.InboundFilter.aqw];
				Array.Copy(derived, 0, key, 0, key.Length);
				channel.InboundFilter.A(ref key);
			}
			// The signature is checked again here for both paths, and any exception from the check
			// becomes a ProtocolException.
			try
			{
				if (!hostKeyCodec.A(ref exchangeHash, ref signature))
				{
					LastError = new ProtocolException(StringTable.wv());
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					throw LastError;
				}
			}
			catch (Exception)
			{
				throw new ProtocolException(StringTable.wv());
			}
			protocol.WriteHeader(21);
			Log.Write(StringTable.wz());
			byte[] newKeys = protocol.BuildPacket();
			QueuePacket(ref newKeys);
			// Under strict key exchange, the outbound sequence number restarts after NEWKEYS is
			// sent.
			if (strictKeyExchange)
			{
				protocol.OutSequenceNumber = 0;
			}
		}

		/// <summary>
		/// SHA-1 helpers over a byte range, a whole array, or the unread bytes of a buffer.
		/// </summary>
		internal static byte[] ComputeSha1Range(ref byte[] data, int offset, int count)
		{
			SHA1 hasher = new SHA1CryptoServiceProvider();
			return hasher.ComputeHash(data, offset, count);
		}

		internal static byte[] ComputeSha1(ref byte[] data)
		{
			SHA1 hasher = new SHA1CryptoServiceProvider();
			return hasher.ComputeHash(data);
		}

		internal static byte[] ComputeSha1OfBuffer(LineReader buffer)
		{
			byte[] array = buffer.B(buffer.A());
			return ComputeSha1(ref array);
		}

		/// <summary>
		/// Builds key material as hash(E, H, label, sessionId) followed by hash(E, H, first block),
		/// where E is KeyDerivation.E. The output is exactly two hash lengths, for example 40 bytes
		/// for a 20-byte hash.
		/// </summary>
		private byte[] DeriveKey(HashAlgorithm hash, ref byte[] exchangeHash, ref byte[] sessionIdentifier, int letter)
		{
			LineReader buffer = new LineReader();
			buffer.A(protocol.KeyDerivation.E);
			buffer.A(ref exchangeHash);
			buffer.A((byte)letter);
			buffer.A(ref sessionIdentifier);
			byte[] first = hash.ComputeHash(buffer.arb, 0, buffer.A());
			buffer.B();
			buffer.A(protocol.KeyDerivation.E);
			buffer.A(ref exchangeHash);
			buffer.A(ref first, 0, first.Length);
			byte[] second = hash.ComputeHash(buffer.arb, 0, buffer.A());
			byte[] array = new byte[first.Length + second.Length];
			Array.Copy(first, 0, array, 0, first.Length);
			Array.Copy(second, 0, array, first.Length, second.Length);
			return array;
		}

		/// <summary>
		/// Switches to the keys prepared in HandleKexReply. Pending ciphers and MACs become active
		/// and the pending slots are cleared for the next exchange. NoChecksum and ChecksumEnabled
		/// move into CompressOutgoing and HasMac and are cleared, and compression is reset if
		/// initialized and configured again. On the first exchange of a connection it also sends
		/// the service request that leads to authentication.
		/// </summary>
		private void HandleNewKeys()
		{
			Log.Write(StringTable.XA());
			CipherChannel channel = (CipherChannel)protocol;
			channel.OutboundBlockCipher = channel.InboundStreamCipher;
			channel.InboundStreamCipher = null;
			channel.InboundBlockCipher = channel.OutboundStreamCipher;
			channel.OutboundStreamCipher = null;
			channel.OutboundAuthenticator = channel.OutboundFilter;
			channel.OutboundFilter = null;
			channel.InboundAuthenticator = channel.InboundFilter;
			channel.InboundFilter = null;
			channel.Active = true;
			protocol.CompressOutgoing = protocol.NoChecksum;
			protocol.HasMac = protocol.ChecksumEnabled;
			protocol.NoChecksum = false;
			protocol.ChecksumEnabled = false;
			if (needsDirectoryInit)
			{
				protocol.CompressIncoming = protocol.ForwardMode;
			}
			if (protocol.IsInitialized)
			{
				protocol.Inflater.b();
				protocol.Deflater.a();
			}
			protocol.Configure(CompressionLevel);
			if (needsDirectoryInit)
			{
				protocol.WriteHeader(5);
				Log.Write(StringTable.Xa());
				protocol.OutputBuffer.b(StringTable.XB());
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
			}
			needsDirectoryInit = false;
		}

		/// <summary>
		/// The server accepted the key offered without a signature, so the signed request is sent
		/// now. The signed data is the session id as a length-prefixed string, followed by the
		/// request fields (type 50, user, service, method, flag 1, algorithm, public key); the
		/// signature goes last. A mismatched algorithm name, or any error, is treated as an
		/// authentication failure.
		/// </summary>
		private void HandlePublicKeyOk()
		{
			try
			{
				if (protocol.InputBuffer.E() != sessionSettings.activeCodec.aqg)
				{
					throw new ProtocolException(StringTable.Xb());
				}
				int length = (int)protocol.InputBuffer.D();
				protocol.InputBuffer.B(length);
				LineReader signedData = new LineReader();
				protocol.WriteHeader(50);
				protocol.OutputBuffer.b(transferContext.UserName2);
				protocol.OutputBuffer.b(StringTable.XC());
				protocol.OutputBuffer.b(StringTable.Xc());
				protocol.OutputBuffer.a((byte)1);
				protocol.OutputBuffer.b(sessionSettings.activeCodec.aqg);
				signedData.A((long)sessionId.Length);
				signedData.A(ref sessionId, 0, sessionId.Length);
				signedData.a((byte)50);
				signedData.b(transferContext.UserName2);
				signedData.b(StringTable.XC());
				signedData.b(StringTable.Xc());
				signedData.a((byte)1);
				signedData.b(sessionSettings.activeCodec.aqg);
				LineReader publicKey = sessionSettings.activeCodec.a();
				protocol.OutputBuffer.A((long)publicKey.A());
				protocol.OutputBuffer.A(ref publicKey.arb, publicKey.arc, publicKey.are);
				signedData.A((long)publicKey.A());
				signedData.A(ref publicKey.arb, publicKey.arc, publicKey.are);
				byte[] signature = sessionSettings.activeCodec.A(ref signedData.arb, 0, signedData.A(), 0);
				protocol.OutputBuffer.A((long)signature.Length);
				protocol.OutputBuffer.A(ref signature, 0, signature.Length);
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
			}
			catch (Exception)
			{
				HandleAuthResult(51);
			}
		}

		/// <summary>
		/// Answers a prompt request. It skips the name, instruction and language, and for each
		/// prompt reads its text and echo flag. Each prompt is answered with the stored password
		/// unless a RaiseAuthRequested handler changes the response.
		/// </summary>
		private void HandleKeyboardPrompt()
		{
			protocol.InputBuffer.E();
			protocol.InputBuffer.E();
			protocol.InputBuffer.E();
			long count = protocol.InputBuffer.D();
			protocol.WriteHeader(61);
			protocol.OutputBuffer.A(count);
			for (int i = 0; i < count; i++)
			{
				string prompt = null;
				string response = null;
				prompt = protocol.InputBuffer.E();
				protocol.InputBuffer.c();
				// When pathBuffer.F() returns null, the buffer's unread bytes are decoded as ASCII
				// instead.
				string stored = pathBuffer.F();
				if (stored != null)
				{
					response = stored;
				}
				else
				{
					response = Encoding.ASCII.GetString(pathBuffer.arb, pathBuffer.arc, pathBuffer.A());
				}
				transferContext.RaiseAuthRequested(prompt, ref response);
				protocol.OutputBuffer.b(response);
			}
			byte[] array = protocol.BuildPacket();
			QueuePacket(ref array);
		}

		/// <summary>
		/// Sends the next authentication attempt, in a fixed order: the initial request with method
		/// VC, then public key offered without a signature, then password, then
		/// keyboard-interactive. Each method is tried at most once. When none is left it calls
		/// HandleAuthResult(51), which ends in AuthorizationException unless an untried method
		/// becomes allowed.
		/// </summary>
		private void SendAuthRequest()
		{
			ChangeState(States.LogonInProgress);
			Log.Write(StringTable.XD());
			protocol.WriteHeader(50);
			protocol.OutputBuffer.b(transferContext.UserName2);
			protocol.OutputBuffer.b(StringTable.XC());
			if (sendUserName)
			{
				sendUserName = false;
				Log.Write(StringTable.Xd());
				protocol.OutputBuffer.b(StringTable.VC());
			}
			else if (needsPublicKeyAuth && !publicKeyAuthDone)
			{
				publicKeyPhase = true;
				needsPublicKeyAuth = false;
				publicKeyAuthDone = true;
				Log.Write(StringTable.XE());
				protocol.OutputBuffer.b(StringTable.Xc());
				protocol.OutputBuffer.a((byte)0);
				protocol.OutputBuffer.b(sessionSettings.activeCodec.aqg);
				LineReader publicKey = sessionSettings.activeCodec.a();
				protocol.OutputBuffer.A((long)publicKey.A());
				protocol.OutputBuffer.A(ref publicKey.arb, publicKey.arc, publicKey.are);
			}
			else if (needsPasswordAuth && !passwordAuthDone)
			{
				needsPasswordAuth = false;
				passwordAuthDone = true;
				Log.Write(StringTable.Xe());
				protocol.OutputBuffer.b(StringTable.XF());
				protocol.OutputBuffer.a((byte)0);
				protocol.OutputBuffer.b(transferContext.Password2);
			}
			else if (needsKeyboardAuth && !keyboardAuthDone)
			{
				publicKeyPhase = false;
				needsKeyboardAuth = false;
				keyboardAuthDone = true;
				// The password and a terminating zero byte are kept in pathBuffer for the prompts
				// that follow.
				pathBuffer.B();
				pathBuffer.A(transferContext.Password2);
				pathBuffer.A((byte)0);
				protocol.OutputBuffer.b(StringTable.Xf());
				protocol.OutputBuffer.b(StringTable.GetText000());
				protocol.OutputBuffer.b(StringTable.GetText000());
			}
			else
			{
				HandleAuthResult(51);
				return;
			}
			byte[] array = protocol.BuildPacket();
			QueuePacket(ref array);
		}

		/// <summary>
		/// On 52 (success) it opens a channel (type 90) with window 65535 and maximum packet 32768.
		/// On 53 (banner) the text is read and ignored. On 51 (failure) it enables the allowed,
		/// untried methods from the server's list and tries the next one; with nothing left, or on
		/// a parse error, it throws AuthorizationException.
		/// </summary>
		private void HandleAuthResult(int messageType)
		{
			Log.Write(StringTable.XG());
			if (messageType == 52)
			{
				protocol.CompressIncoming = true;
				protocol.WriteHeader(90);
				protocol.OutputBuffer.b(StringTable.Xg());
				protocol.OutputBuffer.A(0L);
				protocol.OutputBuffer.A(65535L);
				protocol.OutputBuffer.A(32768L);
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
				return;
			}
			if (messageType == 53)
			{
				lock (this)
				{
					protocol.InputBuffer.E();
				}
				return;
			}
			// Method names are found by substring search in the failure list, and the security
			// mode decides which of them may be enabled.
			try
			{
				string text = StringTable.wf() + protocol.InputBuffer.E();
				if (text.IndexOf(StringTable.XF()) >= 0 && (securityMode == SecurityMode.Both || securityMode == SecurityMode.Implicit) && !passwordAuthDone)
				{
					needsPasswordAuth = true;
				}
				if (text.IndexOf(StringTable.Xf()) >= 0 && (securityMode == SecurityMode.Both || securityMode == SecurityMode.Implicit) && !keyboardAuthDone)
				{
					needsKeyboardAuth = true;
				}
				if (text.IndexOf(StringTable.Xc()) >= 0 && (securityMode == SecurityMode.Both || securityMode == SecurityMode.Explicit) && !publicKeyAuthDone)
				{
					needsPublicKeyAuth = true;
				}
				if (needsPasswordAuth || sendUserName || needsPublicKeyAuth || needsKeyboardAuth)
				{
					SendAuthRequest();
					return;
				}
			}
			catch (Exception)
			{
			}
			LastError = new AuthorizationException(StringTable.XH());
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
			throw LastError;
		}

		/// <summary>
		/// Skips the client channel id, then stores the server's channel number, initial window and
		/// maximum packet size.
		/// </summary>
		private void HandleChannelOpenConfirmation()
		{
			Log.Write(StringTable.Xh());
			protocol.InputBuffer.D();
			remoteChannel = (int)protocol.InputBuffer.D();
			remoteWindow = protocol.InputBuffer.D();
			remoteMaxPacket = protocol.InputBuffer.D();
		}

		/// <summary>
		/// Steps through SFTP start-up by phase. After the channel opens it sends a channel request
		/// asking for a reply and moves to Prompting. When that succeeds it sends FxpInit with
		/// version 3. After the version reply (phase Acquired) it sends a realpath request. After
		/// that reply (phase Authenticated) the session becomes Connected and Idle and
		/// CompletionEvent is set.
		/// </summary>
		private void AdvanceChannelSetup()
		{
			Log.Write(StringTable.XI());
			switch (phase)
			{
			default:
				return;
			case ConnectionPhase.KeyExchange:
			case ConnectionPhase.Credentials:
			{
				protocol.WriteHeader(98);
				Log.Write(StringTable.Xi());
				protocol.OutputBuffer.A((long)remoteChannel);
				protocol.OutputBuffer.b(StringTable.XJ());
				protocol.OutputBuffer.a((byte)1);
				protocol.OutputBuffer.b(StringTable.Xj());
				phase = ConnectionPhase.Prompting;
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
				return;
			}
			case ConnectionPhase.Prompting:
			{
				Packet initPacket = CreatePacket(1);
				initPacket.Payload.A(3L);
				SendPacketNow(initPacket);
				phase = ConnectionPhase.Prompting;
				return;
			}
			case ConnectionPhase.Acquired:
			{
				phase = ConnectionPhase.Authenticated;
				// requestId is seeded randomly here; every later id follows from it through
				// ValidateSequence.
				requestId = new Random().Next();
				Packet pathPacket = CreatePacket(16);
				pendingOperation = PendingOperation.Execute;
				pathPacket.Payload.A(requestId);
				pathPacket.Payload.a(StringTable.GetText052());
				SendPacketNow(pathPacket);
				return;
			}
			case ConnectionPhase.Authenticated:
				break;
			case ConnectionPhase.Negotiating:
			case ConnectionPhase.ReadyStep:
			case ConnectionPhase.Idle:
			case ConnectionPhase.Busy:
			case ConnectionPhase.Finishing:
				return;
			}
			ChangeState(States.Connected);
			phase = ConnectionPhase.Idle;
			// Connection success is reported by raising the exception event with null.
			transferContext.RaiseExceptionRaised(null);
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Adds the server's window increment, after skipping the channel id, and sends any queued
		/// data the larger window now allows.
		/// </summary>
		private void HandleWindowAdjust()
		{
			Log.Write(StringTable.XK());
			try
			{
				protocol.InputBuffer.D();
				remoteWindow += (int)protocol.InputBuffer.D();
			}
			catch (Exception ex)
			{
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				throw ex;
			}
			FlushSendBuffer();
		}

		/// <summary>
		/// Server channel requests are refused: when a reply is wanted, CHANNEL_FAILURE (100) is
		/// sent.
		/// </summary>
		private void HandleChannelRequest()
		{
			Log.Write(StringTable.Xk());
			protocol.InputBuffer.D();
			protocol.InputBuffer.E();
			if (protocol.InputBuffer.c() != 0)
			{
				protocol.WriteHeader(100);
				protocol.OutputBuffer.A((long)remoteChannel);
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
			}
		}

		/// <summary>
		/// Takes the data from a CHANNEL_DATA message, replenishes the client window and feeds the
		/// SFTP parser. The window is topped up once it falls below 32768. From 65535, receiving
		/// 33000 bytes leaves 32535, so an adjust of 33000 is sent and the window is reset to
		/// 65535.
		/// </summary>
		private void HandleChannelData()
		{
			Log.Write(StringTable.XL());
			protocol.InputBuffer.D();
			int length = (int)protocol.InputBuffer.D();
			byte[] data = protocol.InputBuffer.B(length);
			localWindow -= length;
			if (localWindow < 32768)
			{
				protocol.WriteHeader(93);
				Log.Write(StringTable.Xl());
				protocol.OutputBuffer.A((long)remoteChannel);
				protocol.OutputBuffer.A(65535 - localWindow);
				byte[] array = protocol.BuildPacket();
				QueuePacket(ref array);
				localWindow = 65535L;
			}
			sftpBuffer.A(ref data);
			ProcessSftpBuffer();
		}

		/// <summary>
		/// Parses as many SFTP packets as sftpBuffer holds. The first packet after FxpInit (phase
		/// Prompting) moves start-up on. Each packet goes to HandlePacket once all its bytes have
		/// arrived, while a partial packet keeps collecting on later calls.
		/// </summary>
		private void ProcessSftpBuffer()
		{
			while (sftpBuffer.A() > 0 && ReadPacket(ref sftpBuffer.arb, sftpBuffer.arc, sftpBuffer.A()))
			{
				if (phase == ConnectionPhase.Prompting)
				{
					phase = ConnectionPhase.Acquired;
					AdvanceChannelSetup();
				}
				if (currentPacket.Remaining == 0L)
				{
					HandlePacket(currentPacket);
				}
			}
		}

		/// <summary>
		/// Starts an outgoing SFTP packet with the XM prefix and the type byte. SendPacketNow later
		/// writes the length over the first four bytes.
		/// </summary>
		internal Packet CreatePacket(byte kind)
		{
			Packet packet = new Packet();
			packet.Length = 0;
			packet.Kind = kind;
			packet.Payload = new LineReader();
			packet.Payload.A(StringTable.XM());
			packet.Payload.a(kind);
			return packet;
		}

		/// <summary>
		/// Writes Length (payload size minus the 4 length bytes) at offset 0 and sends the packet
		/// as channel data, so it is subject to the window and packet-size limits.
		/// </summary>
		internal void SendPacketNow(Packet packet)
		{
			packet.Length = packet.Payload.A() - 4;
			ByteOrder.A((long)packet.Length, ref packet.Payload.arb, 0);
			SendBytesRange(ref packet.Payload.arb, 0, packet.Length + 4);
			if (remoteWindow < 0)
			{
				remoteWindow = 0L;
			}
		}

		/// <summary>
		/// Copies bytes from the front of sftpBuffer into currentPacket and consumes them. A new
		/// packet needs at least 5 bytes (length and type), and Remaining is Length-1 less what was
		/// copied. Example: Length 9 with 10 bytes available copies 5 payload bytes, leaves
		/// Remaining 3 and consumes 9-3+4 = 10 bytes; the next call appends up to 3 more. Returns
		/// false when too few bytes are available or the length is zero.
		/// </summary>
		internal bool ReadPacket(ref byte[] data, int offset, int count)
		{
			// A finished packet is dropped, so the next bytes start a new one.
			if (currentPacket != null && currentPacket.Remaining == 0)
			{
				currentPacket = null;
			}
			if (currentPacket != null && currentPacket.Remaining != 0)
			{
				if (count > currentPacket.Remaining)
				{
					count = (int)currentPacket.Remaining;
				}
				currentPacket.Payload.A(ref data, offset, count);
				currentPacket.Remaining -= count;
				sftpBuffer.A(count);
			}
			else
			{
				currentPacket = new Packet();
				currentPacket.Length = (int)ByteOrder.B(ref data, offset);
				if (currentPacket.Length > 0)
				{
					if (count < 5)
					{
						return false;
					}
					currentPacket.Kind = data[offset + 4];
					currentPacket.Remaining = currentPacket.Length - 1;
					if (count > currentPacket.Remaining + 5)
					{
						count = (int)(currentPacket.Remaining + 5);
					}
					currentPacket.Payload.A(ref data, 5 + offset, count - 5);
					currentPacket.Remaining -= count - 5;
					sftpBuffer.A((int)(currentPacket.Length - currentPacket.Remaining + 4));
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Text for SFTP status codes 0 to 8; any other code gets a generic text.
		/// </summary>
		private string DescribeStatus(int status)
		{
			string text = StringTable.GetText000();
			switch (status)
			{
			case 0:
				text = StringTable.eY();
				break;
			case 1:
				text = StringTable.Xm();
				break;
			case 2:
				text = StringTable.XN();
				break;
			case 3:
				text = StringTable.Xn();
				break;
			case 4:
				text = StringTable.XO();
				break;
			case 5:
				text = StringTable.Xo();
				break;
			case 6:
				text = StringTable.XP();
				break;
			case 7:
				text = StringTable.Xp();
				break;
			case 8:
				text = StringTable.XQ();
				break;
			default:
				text = StringTable.Xq();
				break;
			}
			return text;
		}

		/// <summary>
		/// Ends the current operation after a failure status. It closes an unfinished local stream,
		/// clears transfer state, returns to Connected and Idle, and reports a ServerException with
		/// the status text.
		/// </summary>
		internal void HandleServerError(int status)
		{
			if (DataStream != null)
			{
				if (!IsComplete)
				{
					DataStream.Close();
				}
				DataStream = null;
			}
			transferState = default(TransferState);
			string value = StringTable.XR() + DescribeStatus(status);
			ChangeState(States.Connected);
			phase = ConnectionPhase.Idle;
			pendingOperation = PendingOperation.Idle;
			LastError = new ServerException(value);
			transferContext.ReportError(LastError);
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Routes one complete SFTP packet by pendingOperation; version replies (type 2) are
		/// ignored. For status replies the id and code are read first, and a nonzero code ends the
		/// operation through HandleServerError unless the operation expects it. Expected cases are
		/// write and read replies while requests are pending, end of file (1) during reads or
		/// directory reads, and failures on an upload's stat steps.
		/// </summary>
		internal void HandlePacket(Packet packet)
		{
			if (packet.Kind == 2)
			{
				return;
			}
			long status = 0L;
			if (packet.Kind == 101)
			{
				packet.Payload.D();
				status = packet.Payload.d();
				if (pendingOperation == PendingOperation.Send && pendingRequests > 0)
				{
					pendingRequests--;
				}
				else if (pendingOperation != PendingOperation.Store || pendingRequests <= 0)
				{
					if (pendingOperation != PendingOperation.Store || status != 1L)
					{
						if (status != 1L || pendingOperation != PendingOperation.Finished)
						{
							if (status != 0L)
							{
								if ((pendingOperation == PendingOperation.Retrieve && State != States.Sending) || (pendingOperation != PendingOperation.Retrieve && pendingOperation != PendingOperation.RetrieveData))
								{
									HandleServerError((int)status);
									return;
								}
							}
						}
					}
				}
			}
			switch (pendingOperation)
			{
			default:
				return;
			case PendingOperation.Retrieve:
			case PendingOperation.RetrieveData:
				HandleDataStatus((int)status);
				return;
			case PendingOperation.List:
				HandleControlReply((int)status);
				return;
			// Write acknowledgements keep the pipeline filled while the window is open.
			// quirkLimitPending caps outstanding writes at 5, and the single-write and serial
			// quirks send only one chunk per reply.
			case PendingOperation.Send:
				Monitor.Enter(transferContext.SyncRoot);
				while (pendingOperation == PendingOperation.Send && remoteWindow > 0 && (!quirkLimitPending || pendingRequests < 5))
				{
					if (!SendNextChunk())
					{
						Monitor.Exit(transferContext.SyncRoot);
						return;
					}
					if (quirkSingleWrite || quirkSerialTransfer)
					{
						break;
					}
				}
				Monitor.Exit(transferContext.SyncRoot);
				return;
			case PendingOperation.ListResponse:
				CheckTransferCompletion();
				return;
			case PendingOperation.Store:
				Monitor.Enter(transferContext.SyncRoot);
				HandleTransferData(packet);
				Monitor.Exit(transferContext.SyncRoot);
				return;
			case PendingOperation.Execute:
				HandleRealPath();
				return;
			case PendingOperation.Stat:
				HandleAttributes();
				return;
			case PendingOperation.SetTimes:
				HandleCommandReply(packet, (int)status);
				return;
			case PendingOperation.Remove:
			case PendingOperation.MakeDirectory:
			case PendingOperation.Rename:
			case PendingOperation.Delete:
				CompleteSimpleRequest();
				return;
			case PendingOperation.NameList:
				HandleControlReply((int)status);
				return;
			case PendingOperation.Finished:
				break;
			case PendingOperation.Connect:
				return;
			}
			HandleDataReply((int)status);
		}

		/// <summary>
		/// Only sets CompletionEvent, and only while connecting.
		/// </summary>
		internal override void Abort()
		{
			if (phase == ConnectionPhase.Connecting && CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Precondition for most requests: phase Idle and no operation in progress, otherwise
		/// InvalidStateException.
		/// </summary>
		internal void EnsureReady()
		{
			if (phase < ConnectionPhase.Idle)
			{
				LastError = new InvalidStateException(StringTable.Xr());
				throw LastError;
			}
			if (phase != ConnectionPhase.Idle || pendingOperation != PendingOperation.Idle)
			{
				LastError = new InvalidStateException(StringTable.XS());
				throw LastError;
			}
		}

		internal override void RemoveItem(string path)
		{
			StartListing(path);
		}

		/// <summary>
		/// Sends FxpMkdir (14) for RemotePath with an empty attribute set (flags 0); a success
		/// reply ends in CompleteSimpleRequest.
		/// </summary>
		internal void StartDownload()
		{
			EnsureReady();
			ChangeState(States.Executing);
			LastError = null;
			Packet packet = CreatePacket(14);
			pendingOperation = PendingOperation.Remove;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			packet.Payload.A(0L);
			SendPacketNow(packet);
		}

		internal override void SendCommand(string path)
		{
			transferContext.RemotePath = path;
			StartDownload();
		}

		/// <summary>
		/// Sends FxpRmdir (15) for RemotePath; a success reply ends in CompleteSimpleRequest.
		/// </summary>
		internal void StartCreateDirectory()
		{
			EnsureReady();
			ChangeState(States.MakingDirectory);
			LastError = null;
			Packet packet = CreatePacket(15);
			pendingOperation = PendingOperation.MakeDirectory;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			SendPacketNow(packet);
		}

		internal override void ReceiveLine(string path)
		{
			transferContext.RemotePath = path;
			StartCreateDirectory();
		}

		/// <summary>
		/// This parameterless override always throws ProtocolException.
		/// </summary>
		internal override void Disconnect()
		{
			throw new ProtocolException(StringTable.Xs());
		}

		internal override void VerifyIntegrity(IntegrityCheckTypes checkType, string path, int start, int length)
		{
			throw new ProtocolException(StringTable.XT());
		}

		internal override void ChangeDirectory(string path)
		{
			throw new ProtocolException(StringTable.XT());
		}

		/// <summary>
		/// Sends FxpRemove (13) for RemotePath; a success reply ends in CompleteSimpleRequest.
		/// </summary>
		internal void StartDelete()
		{
			EnsureReady();
			ChangeState(States.RemovingFile);
			LastError = null;
			Packet packet = CreatePacket(13);
			pendingOperation = PendingOperation.Delete;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			SendPacketNow(packet);
		}

		internal override void SendText(string path)
		{
			transferContext.RemotePath = path;
			StartDelete();
		}

		/// <summary>
		/// Sends FxpRename (18) with oldPath first and then newPath.
		/// </summary>
		internal override void SendCommandWithArgument(string newPath, string oldPath)
		{
			EnsureReady();
			ChangeState(States.RenamingFile);
			LastError = null;
			Packet packet = CreatePacket(18);
			pendingOperation = PendingOperation.Rename;
			packet.Payload.A(requestId);
			packet.Payload.a(oldPath);
			packet.Payload.a(newPath);
			SendPacketNow(packet);
		}

		/// <summary>
		/// Sends FxpRealpath (16) for RemotePath; HandleRealPath outputs the resolved path.
		/// </summary>
		internal void StartExecute()
		{
			EnsureReady();
			ChangeState(States.Executing);
			LastError = null;
			Packet packet = CreatePacket(16);
			pendingOperation = PendingOperation.Execute;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			SendPacketNow(packet);
		}

		internal void Execute(string path)
		{
			transferContext.RemotePath = path;
			StartExecute();
		}

		/// <summary>
		/// Lists transferContext.RemotePath with fresh transfer state; namesOnly selects short
		/// names.
		/// </summary>
		internal override void ReportStatus(bool namesOnly, string path)
		{
			nameListOnly = namesOnly;
			transferState = default(TransferState);
			nameListOnly = namesOnly;
			StartNameList();
		}

		internal void StartNameList()
		{
			StartNameListing();
		}

		/// <summary>
		/// Sends FxpOpendir (11); the handle reply leads HandleControlReply to start directory
		/// reads.
		/// </summary>
		internal void StartNameListing()
		{
			EnsureReady();
			ChangeState(States.Executing);
			LastError = null;
			Packet packet = CreatePacket(11);
			pendingOperation = PendingOperation.NameList;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			SendPacketNow(packet);
		}

		internal override void Connect()
		{
			StartListing(transferContext.RemotePath);
		}

		/// <summary>
		/// Sends FxpLstat (7) for path, and HandleAttributes handles the reply. In state
		/// SettingDate this is the follow-up step of a download, so the Idle check and the state
		/// change are skipped.
		/// </summary>
		internal void StartListing(string path)
		{
			if (State != States.SettingDate)
			{
				EnsureReady();
				ChangeState(States.Executing);
			}
			LastError = null;
			Packet packet = CreatePacket(7);
			pendingOperation = PendingOperation.Stat;
			packet.Payload.A(requestId);
			packet.Payload.a(path);
			listingPath = path;
			SendPacketNow(packet);
		}

		/// <summary>
		/// Sends FxpSetstat (9) for RemotePath with the fields selected by info.Flags, in the
		/// layout ReadTransferHeader reads. Size goes as two 32-bit halves: 5000000000 is sent as
		/// high 1 and low 705032704.
		/// </summary>
		internal override void ProcessListing(FileTimeInfo info)
		{
			EnsureReady();
			ChangeState(States.Executing);
			LastError = null;
			Packet packet = CreatePacket(9);
			pendingOperation = PendingOperation.SetTimes;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			packet.Payload.A((long)info.Flags);
			if ((info.Flags & 1uL) > 0uL)
			{
				packet.Payload.A((long)(info.Size >> 32));
				packet.Payload.A((long)(info.Size & 4294967295uL));
			}
			if ((info.Flags & 2uL) > 0uL)
			{
				packet.Payload.A((long)info.Permissions);
				packet.Payload.A((long)info.Group);
			}
			if ((info.Flags & 4uL) > 0uL)
			{
				packet.Payload.A((long)info.Uid);
			}
			if ((info.Flags & 8uL) > 0uL)
			{
				packet.Payload.A((long)info.AccessTime);
				packet.Payload.A((long)info.ModifyTime);
			}
			SendPacketNow(packet);
		}

		internal override void LogMessage(string path)
		{
			EnsureReady();
			transferState = default(TransferState);
			StartReceiveFile();
		}

		/// <summary>
		/// Prepares a download and sends FxpStat (17) for RemotePath. The local target is
		/// LocalPath, or LocalPath joined with the remote file name when LocalPath is a directory.
		/// Without resume an existing local file is deleted; with resume its length becomes the
		/// starting offset. HandleTransferData opens the file later.
		/// </summary>
		private void StartReceiveFile()
		{
			FileAttributes attributes = FileAttributes.Temporary;
			// attributes stays Temporary when GetAttributes fails, which counts as not a
			// directory.
			if (DataStream == null)
			{
				try
				{
					attributes = File.GetAttributes(transferContext.LocalPath);
					if (!transferContext.ResumeTransfers)
					{
						File.Delete(transferContext.LocalPath);
					}
				}
				catch (Exception)
				{
				}
			}
			if (DataStream == null)
			{
				if ((attributes & FileAttributes.Directory) != 0)
				{
					transferState.LocalPath = Path.Combine(transferContext.LocalPath, Path.GetFileName(transferContext.RemotePath));
				}
				else
				{
					transferState.LocalPath = transferContext.LocalPath;
				}
			}
			// The resume probe opens the file, measures it and closes it again; with IsComplete
			// set the stream is dropped without Close.
			if (transferContext.ResumeTransfers && DataStream == null)
			{
				DataStream = File.Open(transferState.LocalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
				DataStream.Seek(0L, SeekOrigin.End);
				long length = DataStream.Length;
				transferState.Position = (ulong)length;
				transferState.TotalSize = transferState.Offset = (ulong)length;
				transferContext.StartTime = transferContext.LastActivity = DateTime.Now;
				transferContext.BytesTransferred = 0L;
				if (DataStream != null)
				{
					if (!IsComplete)
					{
						DataStream.Close();
					}
					DataStream = null;
				}
			}
			if (transferState.LocalPath == null && DataStream == null)
			{
				LastError = new InvalidSettingException(StringTable.Xt());
				throw LastError;
			}
			Packet packet = CreatePacket(17);
			// With a throughput limit, the throttle timer restarts with a fresh budget that
			// OnThrottleTick refills every 100 ms.
			if (transferContext.Timeout() != 0L)
			{
				if (transferContext.KeepAliveTimer != null)
				{
					transferContext.act = 0L;
					transferContext.KeepAliveTimer.Change(-1, -1);
					transferContext.KeepAliveTimer.Dispose();
					transferContext.KeepAliveTimer = null;
				}
				transferContext.BytesTotal = transferContext.TimeoutTicks;
				transferContext.KeepAliveTimer = new Timer(new TimerCallback(OnThrottleTick), this, 100, 100);
			}
			ChangeState(States.Receiving);
			pendingOperation = PendingOperation.Retrieve;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			SendPacketNow(packet);
		}

		internal override void OpenRemoteFile(string path)
		{
			StartSendFile();
		}

		/// <summary>
		/// Starts an upload. The local file is opened here only when transferContext.IsConnected is
		/// true; otherwise DataStream must already hold a readable stream, because
		/// BeginSendTransfer reads from it.
		/// </summary>
		internal void StartSendFile()
		{
			transferState = default(TransferState);
			if (!IsComplete || DataStream == null)
			{
				if (transferContext.LocalPath.Length == 0)
				{
					throw new InvalidSettingException(StringTable.XU());
				}
				if (transferContext.IsConnected)
				{
					DataStream = File.Open(transferContext.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
					transferContext.StartTime = transferContext.LastActivity = DateTime.Now;
					transferContext.BytesTransferred = 0L;
				}
			}
			BeginSendTransfer();
		}

		/// <summary>
		/// Checks the options, measures a seekable source and sends FxpStat (17) for RemotePath.
		/// HandleDataStatus then decides whether RemotePath is a directory and opens the target
		/// file. Resume together with IsConnected is rejected.
		/// </summary>
		internal void BeginSendTransfer()
		{
			if (transferContext.ResumeTransfers && transferContext.IsConnected)
			{
				throw new InvalidSettingException(StringTable.Xu());
			}
			if (transferContext.RemotePath.Length == 0)
			{
				throw new InvalidSettingException(StringTable.XV());
			}
			if (!DataStream.CanRead)
			{
				throw new InvalidSettingException(StringTable.Xv());
			}
			// For a seekable stream the total size is measured and the stream rewound, so
			// SendNextChunk can count down the remaining bytes. Other streams are read until a
			// read returns no bytes.
			if (DataStream.CanSeek)
			{
				DataStream.Seek(0L, SeekOrigin.End);
				transferState.TotalSize = (ulong)DataStream.Length;
				DataStream.Seek(0L, SeekOrigin.Begin);
				transferState.CanSeek = true;
			}
			else
			{
				transferState.CanSeek = false;
			}
			ChangeState(States.Sending);
			if (transferContext.TimeoutTicks != 0L)
			{
				if (transferContext.KeepAliveTimer != null)
				{
					transferContext.KeepAliveTimer.Change(-1, -1);
					transferContext.KeepAliveTimer.Dispose();
					transferContext.KeepAliveTimer = null;
				}
				transferContext.BytesTotal = transferContext.TimeoutTicks;
				transferContext.act = 0L;
				transferContext.KeepAliveTimer = new Timer(new TimerCallback(OnThrottleTick), this, 100, 100);
			}
			Packet packet = CreatePacket(17);
			pendingOperation = PendingOperation.Retrieve;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			SendPacketNow(packet);
		}

		/// <summary>
		/// Replaces every GetText012 with GetText009, the separator also appended to directory
		/// names; null passes through.
		/// </summary>
		private string NormalizePath(string path)
		{
			if (path == null)
			{
				return path;
			}
			return path.Replace(StringTable.GetText012(), StringTable.GetText009());
		}

		internal bool ReceiveNext()
		{
			return ValidateSequence(currentPacket);
		}

		/// <summary>
		/// Reads a reply's id and compares it with requestId, which advances either way. A mismatch
		/// ends the operation with a ProtocolException and returns false, and the caller stops
		/// handling the packet.
		/// </summary>
		internal bool ValidateSequence(Packet packet)
		{
			long received = packet.Payload.D();
			long expected = requestId;
			requestId = expected + 1;
			if (received != expected)
			{
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(new ProtocolException(StringTable.XW()));
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Success path for mkdir, rmdir, remove and rename replies: back to Connected, with a null
		/// error report.
		/// </summary>
		private void CompleteSimpleRequest()
		{
			ChangeState(States.Connected);
			CloseDataStream();
			transferState = default(TransferState);
			ChangeState(States.Connected);
			transferContext.ReportError(null);
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Handles the name reply to realpath. During start-up (phase Authenticated) the resolved
		/// path goes into RemotePath and setup continues. Otherwise, unless the state was
		/// CheckingDirectory, the resolved path is written to DataStream or raised as received data
		/// and appended to ResponseBuffer. When the reply has no names, RemotePath is used instead.
		/// </summary>
		private void HandleRealPath()
		{
			string resolved;
			int count = 0;
			int consumed = 0;
			if (currentPacket.Kind == 104)
			{
				if (!ReceiveNext())
				{
					return;
				}
				count = (int)currentPacket.Payload.D();
				resolved = currentPacket.Payload.A(ref consumed);
			}
			else
			{
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(new ProtocolException(StringTable.Xw()));
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			}
			if (phase != ConnectionPhase.Authenticated)
			{
				bool checkingDirectory = false;
				if (State == States.CheckingDirectory)
				{
					checkingDirectory = true;
				}
				ChangeState(States.Connected);
				if (!checkingDirectory)
				{
					string value = ((count != 0) ? resolved : transferContext.RemotePath);
					currentPath = value;
					byte[] bytes = Encoding.UTF8.GetBytes(value);
					if (DataStream != null)
					{
						DataStream.Write(bytes, 0, bytes.Length);
						DataStream = null;
						transferState = default(TransferState);
					}
					else
					{
						transferContext.RaiseDataReceived(ref bytes, 0, bytes.Length);
						transferContext.ResponseBuffer.A(ref bytes, 0, bytes.Length);
					}
				}
				ChangeState(States.Connected);
				transferContext.ReportError(null);
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
			}
			else
			{
				transferContext.RemotePath = resolved;
				AdvanceChannelSetup();
			}
		}

		/// <summary>
		/// Handles the reply to an open or opendir request. A handle reply stores the handle in
		/// transferState.Buffer and continues by state: Sending starts writing, Receiving starts
		/// reading, and Executing starts directory reads. A failure status ends the operation;
		/// other kinds are ignored.
		/// </summary>
		internal void HandleControlReply(int status)
		{
			if (currentPacket.Kind == 102)
			{
				if (!ReceiveNext())
				{
					return;
				}
				int length = (int)currentPacket.Payload.D();
				transferState.Buffer = currentPacket.Payload.B(length);
			}
			else
			{
				if (currentPacket.Kind == 101 && status != 0)
				{
					string value = DescribeStatus(status);
					value = StringTable.XR() + value;
					ChangeState(States.Connected);
					CloseDataStream();
					transferContext.ReportError(new ServerException(value));
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
				}
				return;
			}
			if (State == States.Sending)
			{
				// With resume, both positions start at the remote size from the earlier stat; with
				// IsConnected only the remote write position does.
				if (transferContext.ResumeTransfers)
				{
					transferState.Offset = transferState.Times.Size;
					transferState.Position = transferState.Times.Size;
				}
				if (transferContext.IsConnected)
				{
					transferState.Position = transferState.Times.Size;
				}
				Monitor.Enter(transferContext.SyncRoot);
				bool sent = SendNextChunk();
				Monitor.Exit(transferContext.SyncRoot);
				if (!sent)
				{
					return;
				}
			}
			if (State == States.Receiving)
			{
				Monitor.Enter(transferContext.SyncRoot);
				HandleTransferData(null);
				Monitor.Exit(transferContext.SyncRoot);
			}
			// Clearing currentPacket makes HandleDataReply take its first-read branch.
			if (State == States.Executing)
			{
				currentPacket = null;
				HandleDataReply(0);
			}
		}

		/// <summary>
		/// Drives directory reads. With no current packet it clears currentPath and sends the first
		/// FxpReaddir (12). A name reply appends one line per entry to the output and to
		/// currentPath, then asks for more. A status reply ends the listing: a code other than 1 is
		/// reported, and the handle is closed either way.
		/// </summary>
		internal void HandleDataReply(int status)
		{
			string name = null;
			string text = StringTable.GetText000();
			if (currentPacket != null)
			{
				if (currentPacket.Kind == 104)
				{
					if (!ReceiveNext())
					{
						return;
					}
					uint count = (uint)currentPacket.Payload.D();
					for (uint i = 0u; i < count; i++)
					{
						name = currentPacket.Payload.E();
						string longName = currentPacket.Payload.E();
						// Trailing NUL characters are stripped from the long name, and entries
						// whose long name ends up empty are skipped.
						while (longName.Length > 0 && longName[longName.Length - 1] == '\0')
						{
							longName = longName.Substring(0, longName.Length - 1);
						}
						ReadTransferHeader();
						if (longName != null && longName.Length > 0)
						{
							if (nameListOnly)
							{
								text += name;
								// In short-name mode, a directory gets the separator appended
								// unless its name already contains one.
								if ((transferState.Times.Uid & 0x4000uL) != 0 && name.IndexOf(StringTable.GetText009()) == -1)
								{
									text += StringTable.GetText009();
								}
							}
							else
							{
								text += longName;
							}
							text += StringTable.GetText001();
						}
					}
					currentPath += text;
					byte[] bytes = Encoding.UTF8.GetBytes(text);
					if (DataStream != null)
					{
						DataStream.Write(bytes, 0, bytes.Length);
					}
					else
					{
						transferContext.RaiseDataReceived(ref bytes, 0, bytes.Length);
						transferContext.ResponseBuffer.A(ref bytes, 0, bytes.Length);
					}
					// With pendingOperation at Finished, HandlePacket routes the next reply back
					// here.
					pendingOperation = PendingOperation.Finished;
					Packet nextPacket = CreatePacket(12);
					nextPacket.Payload.A(requestId);
					nextPacket.Payload.A((long)transferState.Buffer.Length);
					nextPacket.Payload.A(ref transferState.Buffer);
					SendPacketNow(nextPacket);
					return;
				}
				if (currentPacket.Kind == 101)
				{
					if (status != 1)
					{
						CloseDataStream();
						ChangeState(States.Connected);
						transferContext.ReportError(new ServerException(StringTable.XR() + DescribeStatus(status)));
						if (CompletionEvent != null)
						{
							CompletionEvent.Set();
						}
					}
					SendTransferComplete();
					if (DataStream != null)
					{
						if (!IsComplete)
						{
							DataStream.Close();
						}
						DataStream = null;
					}
					transferState = default(TransferState);
					return;
				}
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(new ProtocolException(StringTable.XX()));
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
			}
			else
			{
				pendingOperation = PendingOperation.Finished;
				Packet firstPacket = CreatePacket(12);
				firstPacket.Payload.A(requestId);
				firstPacket.Payload.A((long)transferState.Buffer.Length);
				firstPacket.Payload.A(ref transferState.Buffer);
				currentPath = StringTable.GetText000();
				SendPacketNow(firstPacket);
			}
		}

		/// <summary>
		/// Reads an attribute block from currentPacket into transferState.Times, consuming only the
		/// fields whose flag bits are set. Size comes as high then low 32-bit words, bit 2 brings
		/// two words, bit 4 one, and bit 8 two times. Bit 0x80000000 brings a count of name/value
		/// string pairs, which are read and discarded. For example, flags 5 reads the size and then
		/// the bit-4 word only.
		/// </summary>
		internal void ReadTransferHeader()
		{
			transferState.Times.Flags = (ulong)currentPacket.Payload.D();
			if ((transferState.Times.Flags & 1uL) != 0)
			{
				transferState.Times.Size = (ulong)currentPacket.Payload.D();
				transferState.Times.Size <<= 32;
				transferState.Times.Size += (ulong)currentPacket.Payload.D();
			}
			if ((transferState.Times.Flags & 2uL) != 0)
			{
				transferState.Times.Permissions = (ulong)currentPacket.Payload.D();
				transferState.Times.Group = (ulong)currentPacket.Payload.D();
			}
			if ((transferState.Times.Flags & 4uL) != 0)
			{
				transferState.Times.Uid = (ulong)currentPacket.Payload.D();
			}
			if ((transferState.Times.Flags & 8uL) != 0)
			{
				transferState.Times.AccessTime = (ulong)currentPacket.Payload.D();
				transferState.Times.ModifyTime = (ulong)currentPacket.Payload.D();
			}
			if ((transferState.Times.Flags & 0x80000000uL) != 0)
			{
				int count = (int)currentPacket.Payload.D();
				for (int i = 0; i < count; i++)
				{
					currentPacket.Payload.E();
					currentPacket.Payload.E();
				}
			}
		}

		/// <summary>
		/// Sends FxpClose (4) for the current handle, with the reply awaited in ListResponse. The
		/// handle and the local stream are released straight away.
		/// </summary>
		internal void SendTransferComplete()
		{
			Packet packet = CreatePacket(4);
			pendingOperation = PendingOperation.ListResponse;
			packet.Payload.A(requestId);
			packet.Payload.A((long)transferState.Buffer.Length);
			packet.Payload.A(ref transferState.Buffer);
			SendPacketNow(packet);
			transferState.Buffer = null;
			if (DataStream != null)
			{
				if (!IsComplete)
				{
					DataStream.Close();
				}
				DataStream = null;
			}
		}

		/// <summary>
		/// Runs on the close reply. With Recursive set and no failure, a finished download goes on
		/// to copy the remote times to the local file (stat in state SettingDate). A finished
		/// upload instead sends the local file times to the server (setstat). Otherwise the session
		/// returns to Connected and Idle, reporting LastError only if the transfer failed.
		/// </summary>
		internal void CheckTransferCompletion()
		{
			if (State != States.Connected)
			{
				if (!transferContext.Failed && transferContext.Recursive)
				{
					FileInfo fileInfo = null;
					switch (State)
					{
					case States.Receiving:
						ChangeState(States.SettingDate);
						Connect();
						return;
					case States.Sending:
					{
						fileInfo = new FileInfo(transferContext.LocalPath);
						FileTimeInfo times = default(FileTimeInfo);
						DateTime value;
						// Times are whole seconds since UnixEpoch, and ticks are 100 ns, so a time
						// 10 s after the epoch gives 100000000 / 10000000 = 10. ZoneLocal converts
						// to local time first, and any other zone to UTC.
						if (transferContext.abs == TimezonesEnum.ZoneLocal)
						{
							value = fileInfo.LastAccessTime;
							value = value.ToLocalTime();
							times.AccessTime = (ulong)(value.Ticks - UnixEpoch.Ticks) / 10000000uL;
							value = fileInfo.LastWriteTime;
							value = value.ToLocalTime();
							times.ModifyTime = (ulong)(value.Ticks - UnixEpoch.Ticks) / 10000000uL;
						}
						else
						{
							value = fileInfo.LastAccessTime;
							value = value.ToUniversalTime();
							times.AccessTime = (ulong)(value.Ticks - UnixEpoch.Ticks) / 10000000uL;
							value = fileInfo.LastWriteTime;
							value = value.ToUniversalTime();
							times.ModifyTime = (ulong)(value.Ticks - UnixEpoch.Ticks) / 10000000uL;
						}
						// Only flag 8 is set, so the setstat carries just the access and modify
						// times.
						times.Flags = 8uL;
						LastError = null;
						Packet packet = CreatePacket(9);
						pendingOperation = PendingOperation.SetTimes;
						packet.Payload.A(requestId);
						packet.Payload.a(transferContext.RemotePath);
						packet.Payload.A((long)times.Flags);
						packet.Payload.A((long)times.AccessTime);
						packet.Payload.A((long)times.ModifyTime);
						ChangeState(States.SettingDate);
						SendPacketNow(packet);
						return;
					}
					}
				}
				ChangeState(States.Connected);
				phase = ConnectionPhase.Idle;
				CloseDataStream();
				if (transferContext.Failed && LastError != null)
				{
					transferContext.ReportError(LastError);
				}
				else
				{
					transferContext.ReportError(null);
				}
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
			}
		}

		/// <summary>
		/// Handles the FxpAttrs reply to a stat. In state SettingDate the times are applied to the
		/// local ResultPath, converted to local time when the zone is ZoneUTC. Otherwise the
		/// attributes are raised as a directory item for RemotePath. Either way the operation then
		/// completes.
		/// </summary>
		private void HandleAttributes()
		{
			if (currentPacket.Kind != 105)
			{
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(new ProtocolException(StringTable.Xx()));
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			}
			if (!ReceiveNext())
			{
				return;
			}
			ReadTransferHeader();
			if (State == States.SettingDate)
			{
				FileInfo fileInfo = new FileInfo(transferContext.ResultPath);
				if (transferContext.abs == TimezonesEnum.ZoneUTC)
				{
					fileInfo.LastAccessTime = UnixEpoch.AddSeconds(transferState.Times.AccessTime).ToLocalTime();
					fileInfo.LastWriteTime = UnixEpoch.AddSeconds(transferState.Times.ModifyTime).ToLocalTime();
				}
				else
				{
					fileInfo.LastAccessTime = UnixEpoch.AddSeconds(transferState.Times.AccessTime);
					fileInfo.LastWriteTime = UnixEpoch.AddSeconds(transferState.Times.ModifyTime);
				}
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(null);
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
			}
			else
			{
				transferContext.RaiseDirItem(transferContext.RemotePath, (long)transferState.Times.Size, (long)transferState.Times.Permissions, (long)transferState.Times.Group, (long)transferState.Times.Uid, UnixEpoch.AddSeconds(transferState.Times.AccessTime), UnixEpoch.AddSeconds(transferState.Times.ModifyTime));
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(null);
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
			}
		}

		/// <summary>
		/// Ends a setstat. A zero status completes it, a nonzero one goes through
		/// HandleServerError, and any non-status reply is a protocol error.
		/// </summary>
		internal void HandleCommandReply(Packet packet, int status)
		{
			if (currentPacket.Kind != 101)
			{
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(new ProtocolException(StringTable.XY()));
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			}
			if (status != 0)
			{
				HandleServerError(status);
				return;
			}
			ChangeState(States.Connected);
			CloseDataStream();
			transferContext.ReportError(null);
			if (CompletionEvent != null)
			{
				CompletionEvent.Set();
			}
		}

		/// <summary>
		/// Handles replies to the stat steps of a transfer. An attrs reply is checked against the
		/// direction: a RetrieveData target that is not a directory fails an upload, and one that
		/// is a directory fails a download. Uploading onto a directory appends the local file name
		/// to RemotePath. The cases that pass open the remote file through SendRestartOffset.
		/// </summary>
		internal void HandleDataStatus(int status)
		{
			if (currentPacket.Kind == 105)
			{
				if (!ReceiveNext())
				{
					return;
				}
				ReadTransferHeader();
				if (pendingOperation == PendingOperation.RetrieveData && (transferState.Times.Uid & 0x4000uL) == 0 && State == States.Sending)
				{
					ChangeState(States.Connected);
					CloseDataStream();
					transferContext.ReportError(new ServerException(StringTable.Xy()));
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					return;
				}
				if (pendingOperation == PendingOperation.Retrieve && (transferState.Times.Uid & 0x4000uL) != 0 && State == States.Sending)
				{
					transferContext.RemotePath = NormalizePath(Path.Combine(transferContext.RemotePath, Path.GetFileName(transferContext.LocalPath)));
				}
				if (pendingOperation == PendingOperation.RetrieveData && (transferState.Times.Uid & 0x4000uL) != 0 && State == States.Receiving)
				{
					ChangeState(States.Connected);
					CloseDataStream();
					transferContext.ReportError(new ServerException(StringTable.XZ()));
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					return;
				}
			}
			else if (currentPacket.Kind == 101)
			{
				// A nonzero status on an upload's stat leads to a stat of the parent directory, or
				// of the root separator when there is none, unless quirkDirectoryFallback sends it
				// straight on to the open. On the parent stat, status 2 still goes on to the open,
				// and other nonzero codes are reported.
				if (pendingOperation != PendingOperation.Retrieve || State != States.Sending || !quirkDirectoryFallback)
				{
					if (pendingOperation == PendingOperation.Retrieve && State == States.Sending)
					{
						if (status != 0)
						{
							string directory = NormalizePath(Path.GetDirectoryName(transferContext.RemotePath));
							if (directory == null || directory.Length == 0)
							{
								directory = StringTable.GetText009();
							}
							Packet packet = CreatePacket(17);
							pendingOperation = PendingOperation.RetrieveData;
							packet.Payload.A(requestId);
							packet.Payload.a(directory);
							SendPacketNow(packet);
						}
						return;
					}
					if (pendingOperation != PendingOperation.RetrieveData || status != 2)
					{
						if (status != 0)
						{
							ChangeState(States.Connected);
							CloseDataStream();
							transferContext.ReportError(new ServerException(StringTable.XR() + DescribeStatus(status)));
							if (CompletionEvent != null)
							{
								CompletionEvent.Set();
							}
						}
						return;
					}
				}
			}
			else
			{
				ChangeState(States.Connected);
				CloseDataStream();
				if (pendingOperation == PendingOperation.Retrieve)
				{
					transferContext.ReportError(new ProtocolException(StringTable.Xz()));
				}
				else
				{
					transferContext.ReportError(new ServerException(StringTable.Xy()));
				}
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return;
			}
			if (State == States.Sending)
			{
				if (pendingOperation == PendingOperation.RetrieveData)
				{
					transferState.Times.Size = 0uL;
				}
				// Upload open flags are write and create (2|8), plus truncate (16) unless resuming
				// or IsConnected; a download opens with read (1). After a RetrieveData check the
				// remote size is taken as 0.
				SendRestartOffset(10L | ((transferContext.ResumeTransfers || transferContext.IsConnected) ? 0L : 16L));
			}
			if (State == States.Receiving)
			{
				SendRestartOffset(1L);
			}
		}

		internal void SendRestartOffset(long openFlags)
		{
			Packet packet = CreatePacket(3);
			pendingOperation = PendingOperation.List;
			packet.Payload.A(requestId);
			packet.Payload.a(transferContext.RemotePath);
			packet.Payload.A(openFlags);
			packet.Payload.A(0L);
			SendPacketNow(packet);
		}

		/// <summary>
		/// Download step. A data reply (103) is checked, counted off pendingRequests and written to
		/// the local file, converted in ASCII mode; an end-of-file status (1) stops new reads. The
		/// local file is opened on the first call. It then requests reads of up to 32768 bytes at
		/// ResumePosition, bounded by the throttle budget and BufferSize2, while the window allows
		/// and fewer than 5 are pending. With nothing left to read and none pending, it closes the
		/// handle.
		/// </summary>
		internal void HandleTransferData(Packet packet)
		{
			int written;
			bool endOfFile = false;
			if (transferContext.Failed)
			{
				LastError = new ServerException(StringTable.vx());
				if (DataStream != null)
				{
					if (!IsComplete)
					{
						DataStream.Close();
					}
					DataStream = null;
				}
				SendTransferComplete();
				transferState = default(TransferState);
				return;
			}
			if (pendingOperation == PendingOperation.Store && packet != null)
			{
				if (packet.Kind == 103)
				{
					if (!ValidateSequence(packet))
					{
						return;
					}
					// ValidateSequence advanced requestId, but every outstanding read carries the
					// same id, so it is moved back.
					requestId--;
					pendingRequests--;
					uint length = (uint)packet.Payload.D();
					byte[] data = packet.Payload.B((int)length);
					if (length > 0)
					{
						transferState.Position += length;
						if (DataStream != null)
						{
							// ASCII mode inserts 13 before each 10 that is not preceded by 13,
							// skipping the first byte of a chunk. converted is at least twice the
							// data length, so every byte can gain one. Example: 'a', 10, 'b'
							// becomes 'a', 13, 10, 'b', so Offset grows by 4 while Position grows
							// by 3.
							if (transferContext.TransferMode == TransferModes.AscII)
							{
								byte[] converted = new byte[Math.Max(65000, data.Length * 2)];
								int source = 0;
								int target = 0;
								while (source < length && source < data.Length)
								{
									if (source == length - 1 && data[source] == 13)
									{
										transferState.CarriageReturnPending = true;
									}
									else
									{
										transferState.CarriageReturnPending = false;
									}
									if (source > 0)
									{
										if (data[source - 1] != 13 && data[source] == 10)
										{
											converted[target++] = 13;
										}
										else if (transferState.CarriageReturnPending && data[source] == 10)
										{
											converted[target++] = 13;
										}
									}
									converted[target++] = data[source++];
								}
								written = data.Length;
								try
								{
									DataStream.Write(converted, 0, target);
								}
								catch (Exception)
								{
									written = 0;
								}
								if (written > 0)
								{
									transferState.Offset += (ulong)target;
								}
							}
							else
							{
								written = data.Length;
								try
								{
									DataStream.Write(data, 0, data.Length);
								}
								catch (Exception)
								{
									written = 0;
								}
								if (written > 0)
								{
									transferState.Offset += (ulong)written;
								}
							}
							// Progress is raised only while Position is below the remote size; the
							// completion path makes the final full report.
							if (written > 0)
							{
								if (transferState.Position < transferState.Times.Size)
								{
									transferContext.RaiseProgressChanged((long)transferState.Position, (long)transferState.Times.Size);
								}
							}
							else
							{
								ChangeState(States.Connected);
								CloseDataStream();
								transferContext.ReportError(new InvalidSettingException(StringTable.xA()));
								if (CompletionEvent != null)
								{
									CompletionEvent.Set();
								}
								return;
							}
						}
						else
						{
							CloseDataStream();
							ChangeState(States.Connected);
							transferContext.ReportError(new InvalidSettingException(StringTable.xa()));
							if (CompletionEvent != null)
							{
								CompletionEvent.Set();
							}
							return;
						}
					}
				}
				else if (packet.Kind == 101 && packet.Payload.D() == 1)
				{
					if (pendingRequests > 0)
					{
						pendingRequests--;
					}
					endOfFile = true;
				}
				else
				{
					CloseDataStream();
					ChangeState(States.Connected);
					transferContext.ReportError(new ProtocolException(StringTable.xB()));
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					return;
				}
			}
			// The local file is opened at the first read step. With resume it is reopened and the
			// offsets start at its current length; otherwise it is created or truncated.
			if (DataStream == null)
			{
				try
				{
					DataStream = File.Open(transferState.LocalPath, transferContext.ResumeTransfers ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Write);
					transferContext.StartTime = transferContext.LastActivity = DateTime.Now;
					transferContext.BytesTransferred = 0L;
				}
				catch (Exception)
				{
				}
				if (DataStream == null)
				{
					CloseDataStream();
					ChangeState(States.Connected);
					transferContext.ReportError(new InvalidSettingException(StringTable.xa()));
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
					return;
				}
				if (transferContext.ResumeTransfers)
				{
					transferState.TotalSize = (ulong)DataStream.Seek(0L, SeekOrigin.End);
					transferState.Offset = transferState.TotalSize;
					transferState.Position = transferState.TotalSize;
				}
				else
				{
					transferState.TotalSize = (ulong)DataStream.Seek(0L, SeekOrigin.Begin);
					transferState.Offset = 0uL;
					transferState.Position = 0uL;
				}
				// Reads are requested from ResumePosition, which runs ahead of Position by the
				// bytes requested but not yet received.
				transferState.ResumePosition = transferState.Position;
				if (transferContext.Timeout() != 0L)
				{
					if (transferContext.KeepAliveTimer != null)
					{
						transferContext.act = 0L;
						transferContext.KeepAliveTimer.Change(-1, -1);
						transferContext.KeepAliveTimer.Dispose();
						transferContext.KeepAliveTimer = null;
					}
					transferContext.BytesTotal = transferContext.TimeoutTicks;
					transferContext.KeepAliveTimer = new Timer(new TimerCallback(OnThrottleTick), this, 100, 100);
				}
			}
			pendingOperation = PendingOperation.Store;
			ulong requested = 0uL;
			int chunk;
			// Each pass requests one chunk. The loop stops after one pass with
			// quirkSerialTransfer, when no chunk was requested, when the window does not exceed
			// the bytes requested so far in this call, or once 5 reads are pending.
			do
			{
				chunk = (!endOfFile) ? 32768 : 0;
				// Throttling: act counts bytes requested, and BytesTotal is the budget
				// OnThrottleTick raises every 100 ms. A chunk that would exceed the budget shrinks
				// to what remains, and UseSsl is set so the timer resumes reading; with no budget
				// left it returns. Example: budget 50000 and act 40000 give a chunk of 10000.
				if (transferContext.TimeoutTicks != 0)
				{
					transferContext.UseSsl = false;
					if (chunk + transferContext.act > transferContext.BytesTotal)
					{
						chunk = (int)(transferContext.BytesTotal - transferContext.act);
						transferContext.UseSsl = true;
						if (chunk <= 0)
						{
							return;
						}
					}
					transferContext.act += chunk;
				}
				if (transferContext.BufferSize2 > 0 && chunk > transferContext.BufferSize2)
				{
					chunk = transferContext.BufferSize2;
				}
				if (chunk != 0)
				{
					requested += (ulong)chunk;
					Packet readPacket = CreatePacket(5);
					readPacket.Payload.A(requestId);
					readPacket.Payload.A((long)transferState.Buffer.Length);
					readPacket.Payload.A(ref transferState.Buffer);
					// The 64-bit read offset is sent as high and low 32-bit words.
					readPacket.Payload.A((long)(transferState.ResumePosition >> 32));
					readPacket.Payload.A((long)(uint)transferState.ResumePosition);
					readPacket.Payload.A((long)chunk);
					pendingRequests++;
					transferState.ResumePosition += (ulong)chunk;
					SendPacketNow(readPacket);
				}
				else if (pendingRequests == 0)
				{
					// No chunk and nothing pending means end of file was reached and every reply
					// handled, so full progress is reported and the handle closed.
					transferContext.RaiseProgressChanged((long)transferState.Times.Size, (long)transferState.Times.Size);
					if (DataStream != null)
					{
						if (!IsComplete)
						{
							DataStream.Close();
						}
						DataStream = null;
					}
					SendTransferComplete();
					transferState = default(TransferState);
				}
			}
			while (!quirkSerialTransfer && chunk > 0 && remoteWindow > (long)requested && pendingRequests < 5);
		}

		/// <summary>
		/// Upload step. It reads up to one chunk from the local stream and sends it as FxpWrite (6)
		/// at transferState.Position. It returns false when the transfer fails, when the throttle
		/// budget is used up, or at the end while writes are still pending. Once all data is sent
		/// and acknowledged, it closes the remote handle.
		/// </summary>
		internal bool SendNextChunk()
		{
			bool finished;
			if (transferContext.Failed)
			{
				LastError = new ServerException(StringTable.vx());
				transferState.TotalSize = 0uL;
				transferState.Offset = 0uL;
				ChangeState(States.Connected);
				CloseDataStream();
				transferContext.ReportError(LastError);
				if (CompletionEvent != null)
				{
					CompletionEvent.Set();
				}
				return false;
			}
			finished = false;
			// A seekable source sends TotalSize - Offset bytes in all; a non-seekable one is read
			// in 32768-byte pieces until a read returns nothing.
			if (!transferState.CanSeek || transferState.Offset < transferState.TotalSize)
			{
				long count;
				if (transferState.CanSeek)
				{
					count = (long)(transferState.TotalSize - transferState.Offset);
				}
				else
				{
					count = 32768L;
				}
				if (count < 0)
				{
					return false;
				}
				if (DataStream == null)
				{
					try
					{
						DataStream = File.Open(transferContext.LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
						transferContext.StartTime = transferContext.LastActivity = DateTime.Now;
						transferContext.BytesTransferred = 0L;
					}
					catch (Exception)
					{
						ChangeState(States.Connected);
						if (CompletionEvent != null)
						{
							CompletionEvent.Set();
						}
						throw;
					}
				}
				pendingOperation = PendingOperation.Send;
				// With no writes outstanding, the stream is moved to Offset before reading; while
				// writes are pending, reading continues from where the last read stopped.
				if (pendingRequests == 0 && transferState.CanSeek)
				{
					DataStream.Seek((long)transferState.Offset, SeekOrigin.Begin);
				}
				byte[] readData = new byte[33000];
				byte[] converted = new byte[33000];
				// The chunk is capped at 32768, at remoteMaxPacket minus 30, and at BufferSize2.
				// With remoteMaxPacket 32768, a full chunk is 32738 bytes.
				if (count > 32768)
				{
					count = 32768L;
				}
				if (count > remoteMaxPacket - 30)
				{
					count = remoteMaxPacket - 30;
				}
				if (transferContext.BufferSize2 > 0 && count > transferContext.BufferSize2)
				{
					count = transferContext.BufferSize2;
				}
				// Throttling works as in HandleTransferData, with UseProxy as the flag that makes
				// OnThrottleTick resume writing.
				if (count > 0 && transferContext.Timeout() != 0L)
				{
					transferContext.UseProxy = false;
					if (transferContext.KeepAliveTimer == null)
					{
						transferContext.act = 0L;
						transferContext.BytesTotal = transferContext.TimeoutTicks;
						transferContext.KeepAliveTimer = new Timer(new TimerCallback(OnThrottleTick), this, 100, 100);
					}
					if (count + transferContext.act > transferContext.BytesTotal)
					{
						count = transferContext.BytesTotal - transferContext.act;
						transferContext.UseProxy = true;
						if (count == 0)
						{
							return false;
						}
					}
					transferContext.act += count;
				}
				Packet packet = CreatePacket(6);
				packet.Payload.A(requestId);
				packet.Payload.A((long)transferState.Buffer.Length);
				packet.Payload.A(ref transferState.Buffer);
				// The write offset goes as high and low 32-bit words; the data length and data
				// follow after the read.
				packet.Payload.A((long)(transferState.Position >> 32));
				packet.Payload.A((long)(transferState.Position & 4294967295uL));
				pendingRequests++;
				try
				{
					// A 13 held back from the previous chunk goes first and the read fills the
					// rest, so count grows by one.
					if (transferState.CarriageReturnPending)
					{
						readData[0] = 13;
						count = DataStream.Read(readData, 1, (int)count);
						if (count > 0)
						{
							count++;
						}
					}
					else
					{
						count = DataStream.Read(readData, 0, (int)count);
					}
				}
				catch (Exception)
				{
					count = 0L;
					if (!transferState.CanSeek)
					{
						transferContext.RaiseProgressChanged((long)transferState.Offset, (long)transferState.Offset);
						if (DataStream != null)
						{
							if (!IsComplete)
							{
								DataStream.Close();
							}
							DataStream = null;
						}
						SendTransferComplete();
						transferState = default(TransferState);
						return true;
					}
				}
				if (count > 0)
				{
					transferContext.RaiseProgressChanged((long)transferState.Offset, (long)transferState.TotalSize);
					// Offset counts source bytes, so the re-inserted 13, already counted with the
					// earlier chunk, is subtracted.
					transferState.Offset += (ulong)count - (ulong)(transferState.CarriageReturnPending ? 1 : 0);
					transferState.CarriageReturnPending = false;
					// ASCII mode turns each 13,10 pair into 10 and holds back a final 13 for the
					// next chunk, and Position advances by the converted length. Example: 'a', 13,
					// 10, 'b' sends 'a', 10, 'b', so Position grows by 3 while Offset grows by 4.
					if (transferContext.TransferMode == TransferModes.AscII)
					{
						// The zero after the last byte gives the look-ahead at source + 1 a
						// defined value.
						readData[count] = 0;
						int source = 0;
						int target = 0;
						while (source < count)
						{
							if (source == count - 1 && readData[source] == 13)
							{
								transferState.CarriageReturnPending = true;
								source++;
							}
							if (!transferState.CarriageReturnPending)
							{
								if (readData[source] == 13 && readData[source + 1] == 10)
								{
									source++;
								}
								converted[target++] = readData[source++];
							}
						}
						packet.Payload.A((long)target);
						packet.Payload.A(ref converted, 0, target);
						transferState.Position += (ulong)target;
					}
					else
					{
						packet.Payload.A(count);
						packet.Payload.A(ref readData, 0, (int)count);
						transferState.Position += (ulong)count;
					}
					SendPacketNow(packet);
				}
				else if (transferState.CanSeek)
				{
					// A seekable source that returns no bytes before TotalSize is reached is
					// reported as a local read error.
					CloseDataStream();
					ChangeState(States.Connected);
					transferContext.ReportError(new InvalidSettingException(StringTable.xb()));
					if (CompletionEvent != null)
					{
						CompletionEvent.Set();
					}
				}
				else
				{
					if (pendingRequests > 0)
					{
						pendingRequests--;
					}
					finished = true;
				}
			}
			else
			{
				finished = true;
			}
			// At the end the handle is closed only after every pending write is acknowledged.
			// Until then false is returned, and a later acknowledgement in HandlePacket calls back
			// here.
			if (finished)
			{
				if (pendingRequests == 0)
				{
					transferContext.RaiseProgressChanged((long)transferState.TotalSize, (long)transferState.TotalSize);
					if (DataStream != null)
					{
						if (!IsComplete)
						{
							DataStream.Close();
						}
						DataStream = null;
					}
					SendTransferComplete();
					transferState = default(TransferState);
				}
				else
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Every 100 ms adds TimeoutTicks bytes to the budget, so TimeoutTicks 10000 allows about
		/// 100000 bytes per second. If an upload or a download paused for budget (UseProxy or
		/// UseSsl), it is resumed, but only when SyncRoot is free; otherwise the next tick tries
		/// again.
		/// </summary>
		private static void OnThrottleTick(object state)
		{
			FtpSession session = (FtpSession)state;
			session.transferContext.BytesTotal += session.transferContext.TimeoutTicks;
			if (session.transferContext.UseProxy && session.pendingOperation == PendingOperation.Send && Monitor.TryEnter(session.transferContext.SyncRoot))
			{
				session.transferContext.UseProxy = false;
				session.SendNextChunk();
				Monitor.Exit(session.transferContext.SyncRoot);
			}
			if (session.transferContext.UseSsl && session.pendingOperation == PendingOperation.Store && Monitor.TryEnter(session.transferContext.SyncRoot))
			{
				session.transferContext.UseSsl = false;
				session.HandleTransferData(null);
				Monitor.Exit(session.transferContext.SyncRoot);
			}
		}
	}
}
