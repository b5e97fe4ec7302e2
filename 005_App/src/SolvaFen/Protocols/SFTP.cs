/*
 * Runs an SSH-2 client session that opens an SFTP subsystem channel and performs file transfers,
 * directory listings and attribute changes over it, all driven by asynchronous socket callbacks.
 * Connect starts the connect; MethodNotification and ReceiveNotification then move m_State through
 * identification, key exchange, authentication, channel open and the SFTP INIT/VERSION handshake.
 * Decrypted channel data is reassembled into SFTP packets in PlainInbuf and routed by
 * SftpOnReceive according to m_SftpState. Each operation sends one request and, in blocking mode,
 * waits on m_Done, which reply handlers, error paths and the inactivity timers set.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using System.ComponentModel;
using System.IO;

using SolvaFen.Math;
using SolvaFen.Net;
using SolvaFen.Security.Cryptography;
using SolvaFen.Util;
using SolvaFen.Exceptions.SFTP;
using Buffer = SolvaFen.Util.Buffer;

namespace SolvaFen.Protocols
{
    /// <summary>
    /// Holds the whole state of one connection in fields shared by the caller's thread and socket
    /// callback threads. Receive handling and packet sends are serialized by locking on this
    /// instance: ReceiveNotification locks the async state, which is this object as passed to
    /// BeginReceive, and SendPacket locks this directly.
    /// </summary>
    internal class SFTP
    {
	    /// <summary>
	    /// SSH-2 message numbers. Some numbers carry several names (30 and 31 for both the plain
	    /// and group-exchange key exchange messages, 60 for three different user-auth replies), so
	    /// a received 30, 31 or 60 means whatever the current phase implies; DoSSH2Packet tells the
	    /// three meanings of 60 apart only through m_IsPubKeyAuth.
	    /// </summary>
	    private const byte SSH2_MSG_DISCONNECT                =  1;
	    private const byte SSH2_MSG_IGNORE                    =  2;
	    private const byte SSH2_MSG_UNIMPLEMENTED             =  3;
	    private const byte SSH2_MSG_DEBUG                     =  4;
	    private const byte SSH2_MSG_SERVICE_REQUEST           =  5;
	    private const byte SSH2_MSG_SERVICE_ACCEPT            =  6;
	    private const byte SSH2_MSG_KEXINIT                   = 20;
	    private const byte SSH2_MSG_NEWKEYS                   = 21;
	    private const byte SSH2_MSG_KEXDH_INIT                = 30;
	    private const byte SSH2_MSG_KEXDH_REPLY               = 31;
	    private const byte SSH2_MSG_KEX_DH_GEX_REQUEST_OLD    = 30;
	    private const byte SSH2_MSG_KEX_DH_GEX_GROUP          = 31;
	    private const byte SSH2_MSG_KEX_DH_GEX_INIT           = 32;
	    private const byte SSH2_MSG_KEX_DH_GEX_REPLY          = 33;
	    private const byte SSH2_MSG_KEX_DH_GEX_REQUEST        = 34;
	    private const byte SSH2_MSG_USERAUTH_REQUEST          = 50;
	    private const byte SSH2_MSG_USERAUTH_FAILURE          = 51;
	    private const byte SSH2_MSG_USERAUTH_SUCCESS          = 52;
	    private const byte SSH2_MSG_USERAUTH_BANNER           = 53;
	    private const byte SSH2_MSG_USERAUTH_PK_OK            = 60;
	    private const byte SSH2_MSG_USERAUTH_PASSWD_CHANGEREQ = 60;
	    private const byte SSH2_MSG_USERAUTH_INFO_REQUEST     = 60;
	    private const byte SSH2_MSG_USERAUTH_INFO_RESPONSE    = 61;
	    private const byte SSH2_MSG_GLOBAL_REQUEST            = 80;
	    private const byte SSH2_MSG_REQUEST_SUCCESS           = 81;
	    private const byte SSH2_MSG_REQUEST_FAILURE           = 82;
	    private const byte SSH2_MSG_CHANNEL_OPEN              = 90;
	    private const byte SSH2_MSG_CHANNEL_OPEN_CONFIRMATION = 91;
	    private const byte SSH2_MSG_CHANNEL_OPEN_FAILURE      = 92;
	    private const byte SSH2_MSG_CHANNEL_WINDOW_ADJUST     = 93;
	    private const byte SSH2_MSG_CHANNEL_DATA              = 94;
	    private const byte SSH2_MSG_CHANNEL_EXTENDED_DATA     = 95;
	    private const byte SSH2_MSG_CHANNEL_EOF               = 96;
	    private const byte SSH2_MSG_CHANNEL_CLOSE             = 97;
	    private const byte SSH2_MSG_CHANNEL_REQUEST           = 98;
	    private const byte SSH2_MSG_CHANNEL_SUCCESS           = 99;
	    private const byte SSH2_MSG_CHANNEL_FAILURE           =100;
	    
	    /// <summary>
	    /// Reason codes for SSH2_MSG_DISCONNECT; the only one this class puts into a packet is
	    /// SSH2_DISCONNECT_BY_APPLICATION, sent when the server signals channel EOF.
	    /// </summary>
	    private const byte SSH2_DISCONNECT_HOST_NOT_ALLOWED_TO_CONNECT    =  1;
	    private const byte SSH2_DISCONNECT_PROTOCOL_ERROR                 =  2;
	    private const byte SSH2_DISCONNECT_KEY_EXCHANGE_FAILED            =  3;
	    private const byte SSH2_DISCONNECT_HOST_AUTHENTICATION_FAILED     =  4;
	    private const byte SSH2_DISCONNECT_MAC_ERROR                      =  5;
	    private const byte SSH2_DISCONNECT_COMPRESSION_ERROR              =  6;
	    private const byte SSH2_DISCONNECT_SERVICE_NOT_AVAILABLE          =  7;
	    private const byte SSH2_DISCONNECT_PROTOCOL_VERSION_NOT_SUPPORTED =  8;
	    private const byte SSH2_DISCONNECT_HOST_KEY_NOT_VERIFIABLE        =  9;
	    private const byte SSH2_DISCONNECT_CONNECTION_LOST                = 10;
	    private const byte SSH2_DISCONNECT_BY_APPLICATION                 = 11;
	    private const byte SSH2_DISCONNECT_TOO_MANY_CONNECTIONS           = 12;
	    private const byte SSH2_DISCONNECT_AUTH_CANCELLED_BY_USER         = 13;
	    private const byte SSH2_DISCONNECT_NO_MORE_AUTH_METHODS_AVAILABLE = 14;
	    private const byte SSH2_DISCONNECT_ILLEGAL_USER_NAME              = 15;

	    /// <summary>
	    /// SFTP packet type codes: requests are 1 to 18 and 200, server replies 101 to 105 and 201.
	    /// A reply type alone does not say which request it answers; SftpOnReceive relies on
	    /// m_SftpState for that.
	    /// </summary>
	    private const byte SFTP_FXP_INIT =  1;
	    private const byte SFTP_FXP_VERSION =  2;
	    private const byte SFTP_FXP_OPEN =  3;
	    private const byte SFTP_FXP_CLOSE =  4;
	    private const byte SFTP_FXP_READ =  5;
	    private const byte SFTP_FXP_WRITE =  6;
	    private const byte SFTP_FXP_LSTAT =  7;
	    private const byte SFTP_FXP_FSTAT =  8;
	    private const byte SFTP_FXP_SETSTAT =  9;
	    private const byte SFTP_FXP_FSETSTAT = 10;
	    private const byte SFTP_FXP_OPENDIR = 11;
	    private const byte SFTP_FXP_READDIR = 12;
	    private const byte SFTP_FXP_REMOVE = 13;
	    private const byte SFTP_FXP_MKDIR = 14;
	    private const byte SFTP_FXP_RMDIR = 15;
	    private const byte SFTP_FXP_REALPATH = 16;
	    private const byte SFTP_FXP_STAT = 17;
	    private const byte SFTP_FXP_RENAME = 18;
	    private const byte SFTP_FXP_STATUS = 101;
	    private const byte SFTP_FXP_HANDLE = 102;
	    private const byte SFTP_FXP_DATA = 103;
	    private const byte SFTP_FXP_NAME = 104;
	    private const byte SFTP_FXP_ATTRS = 105;
	    private const byte SFTP_FXP_EXTENDED = 200;
	    private const byte SFTP_FXP_EXTENDED_REPLY =201;
	    /// <summary>
	    /// Open flags for SFTP_FXP_OPEN. DoneGetPermissions adds them together, for example WRITE
	    /// plus CREAT plus TRUNC gives 0x02 + 0x08 + 0x10 = 0x1A.
	    /// </summary>
	    private const ulong SFTP_FXF_READ = 0x00000001;
	    private const ulong SFTP_FXF_WRITE = 0x00000002;
	    private const ulong SFTP_FXF_APPEND = 0x00000004;
	    private const ulong SFTP_FXF_CREAT = 0x00000008;
	    private const ulong SFTP_FXF_TRUNC = 0x00000010;
	    private const ulong SFTP_FXF_EXCL =  0x00000020;
	    /// <summary>
	    /// Presence bits of an attribute block: the flags word says which of the size, uid/gid,
	    /// permissions and time groups follow, always in that order, as written by SetAttributes
	    /// and read by ApplyPermissions.
	    /// </summary>
	    private const ulong SFTP_FILEXFER_ATTR_SIZE = 0x00000001;
	    private const ulong SFTP_FILEXFER_ATTR_UIDGID = 0x00000002;
	    private const ulong SFTP_FILEXFER_ATTR_PERMISSIONS = 0x00000004;
	    private const ulong SFTP_FILEXFER_ATTR_ACMODTIME = 0x00000008;
	    private const ulong SFTP_FILEXFER_ATTR_EXTENDED = 0x80000000;
	    /// <summary>
	    /// Receive window advertised in CHANNEL_OPEN and restored by the window adjusts in
	    /// ReceiveChannelData. LOCALMAXPACKET is the advertised largest packet and also caps the
	    /// length asked for in each FXP_READ.
	    /// </summary>
	    internal const int LOCALWINDOWSIZE = 65535;
	    internal const int LOCALMAXPACKET = 32768;
	    /// <summary>
	    /// Bit values for server quirks, combined into m_DataFellows by ExchangeIdentification and
	    /// tested in SendPrivSignature, which also hands them to the key's Sign method.
	    /// </summary>
	    private const int SSH_OLD_SESSIONID = 1;
	    private const int SSH_BUG_SIGBLOB = 2;

	    /// <summary>
	    /// Component name and version strings shown by the About dialog.
	    /// </summary>
	    internal static string ComponentName = "SFTP.NET";
	    internal static string ComponentVersion = "2.1.1.4";

	    /// <summary>
	    /// One SFTP packet. For incoming data, Length is the wire length field, Type the first body
	    /// byte, NeedMore the body bytes still missing and Data the bytes after the type byte. For
	    /// outgoing packets made by SftpStart, Data holds the whole packet, including a four-byte
	    /// length placeholder.
	    /// </summary>
	    internal class SftpPacket
	    {
		    internal int Length;
		    internal byte Type;
		    internal long NeedMore;
		    internal Buffer Data = new Buffer();
	    }
	    
	    /// <summary>
	    /// Signatures of the events raised by the Fire methods near the end of the class.
	    /// </summary>
	    internal delegate void AttributesDataDelegate(object Sender, AttributesArgs[] Args);
	    internal delegate void ProgressDelegate(object Sender, ProgressArgs Args);
	    internal delegate void AttributesDelegate(object Sender, AttributesArgs Args);
	    internal delegate void ListItemsDelegate(object Sender, ListItemsArgs Args);
	    internal delegate void DoneDelegate(object Sender, DoneArgs Args);
	    internal delegate void ConnectedDelegate(object Sender, ConnectedArgs Args);
	    internal delegate void DisconnectedDelegate(object Sender, ConnectedArgs Args);
	    internal delegate void FingerPrintDelegate(object Sender, FingerPrintArgs Args);
	    internal delegate void StateChangedDelegate(object Sender, StateChangedArgs Args);
	    internal delegate void CryptoInformationDelegate(object Sender, CryptoInformationArgs Args);

	    /// <summary>
	    /// Which credentials Connect insists on and which methods CheckUserAuth may enable; Both
	    /// allows password, keyboard-interactive and public key and therefore needs login, password
	    /// and a key.
	    /// </summary>
	    internal enum Authentications
	    {
		    None = 0,
		    Password = 1,
		    PubKey = 2,
		    Both = 3
	    }

	    /// <summary>
	    /// Cipher preference that KexInit turns into the offered cipher lists; Auto and None fall
	    /// to the default list and Des offers 3des-cbc. Connect rejects any value from Aes upward,
	    /// None included, when m_Version is 1.
	    /// </summary>
	    internal enum EncryptionMethods
	    {
		    Auto = 0,
		    Des = 2,
		    TripleDes = 3,
		    Blowfish = 6,
		    Aes = 7,
		    Aes128 = 8,
		    Aes192 = 9,
		    Aes256 = 10,
		    None = 11
	    }

	    /// <summary>
	    /// Fine-grained phase kept in m_State. The numeric order is relied on: m_State &lt;
	    /// ChanOpened means the session never finished opening and errors are reported as a failed
	    /// connect, and _Send accepts only the range ChanFxpInit to ChanOpened.
	    /// </summary>
	    internal enum ExtendedStates
	    {
		    Disconnected = 0,
		    Connecting = 1,
		    ExchangingIdentification = 2,
		    Handshaking = 3,
		    ChanNegotiating = 4,
		    ChanAuth = 5,
		    ChanFxpInit = 6,
		    ChanFxpVersion = 7,
		    ChanOpening = 8,
		    ChanOpened = 9,
		    Connected = 10,
		    ChanClosed = 11,
		    Disconnecting = 12
	    }

	    /// <summary>
	    /// Output form of a listing: Short writes names, Long the server's long-name lines,
	    /// Attributes also raises parsed entries through AttributesDataEvent.
	    /// </summary>
	    internal enum ListDirTypes
	    {
		    Short = 0,
		    Long = 1,
		    Attributes = 2
	    }

	    /// <summary>
	    /// State handed to each timer; timerID is compared with the owner's m_TimerID when the
	    /// timer fires so that a timer replaced by a newer one does nothing.
	    /// </summary>
	    internal struct MyTimerStruct
	    {
		    internal long timerID;
		    internal object state;
	    }

	    /// <summary>
	    /// SFTP attributes as parsed by ApplyPermissions. The size travels as two 32-bit halves
	    /// that RemoteFileSize joins, and times are whole seconds counted from DefaultDate.
	    /// </summary>
	    internal struct SftpAttrs
	    {
		    internal ulong Flags;
		    internal ulong SizeHi;
		    internal ulong SizeLo;
		    internal ulong Uid;
		    internal ulong Gid;
		    internal ulong Permissions;
		    internal ulong Atime;
		    internal ulong Mtime;
	    }

	    /// <summary>
	    /// Per-operation transfer state, replaced by a fresh value at the start and end of most
	    /// operations. RemoteHandle is the server handle from FXP_HANDLE; LocalHandle is closed by
	    /// this class only when LocalFileIsRemoteStream is false, that flag being set when the
	    /// caller supplies the stream; the two positions differ in text mode; Carry holds a CR kept
	    /// back at the end of an upload chunk.
	    /// </summary>
	    internal struct SftpHandle
	    {
		    internal byte[] RemoteHandle;
		    internal Stream LocalHandle;
		    internal ulong LocalFileLength;
		    internal bool HasLocalFileLength;
		    internal bool LocalFileIsRemoteStream;
		    internal ulong LocalFilePos;
		    internal ulong RemoteFilePos;
		    internal SftpAttrs Attrs;
		    internal string LocalPath;
		    internal bool Carry;
	    }

	    /// <summary>
	    /// Coarse state shown to callers through State and StateChangedEvent; SetState raises the
	    /// event only when the value changes.
	    /// </summary>
	    public enum SftpStateTypes
	    {
		    Connecting = 0,
		    Idle = 1,
		    ReceivingFile = 2,
		    SendingFile = 3,
		    Executing = 4,
		    Disconnected = 5
	    }

	    /// <summary>
	    /// Which SFTP request is outstanding; SftpOnReceive routes the next reply by this value.
	    /// </summary>
	    internal enum SftpStates
	    {
		    SftpStateIdle = 0,
		    SftpStateVersion = 1,
		    SftpStateCheckPermissions = 2,
		    SftpStateCheckPermissionsAgain = 3,
		    SftpStateOpenHandle = 4,
		    SftpStateSendFile = 5,
		    SftpStateReceiveFile = 6,
		    SftpStateCloseFile = 7,
		    SftpStateMakeDir = 8,
		    SftpStateRemoveDir = 9,
		    SftpStateRenameDirFile = 10,
		    SftpStateDeleteFile = 11,
		    SftpStateGetAttributes = 12,
		    SftpStateSetAttributes = 13,
		    SftpStateRealPath = 14,
		    SftpStateOpenDir = 15,
		    SftpStateListDir = 16
	    }

	    internal enum States
	    {
		    Disconnected = 0,
		    Connecting = 1,
		    Connected = 2,
		    Disconnecting = 3
	    }

	    /// <summary>
	    /// License obtained from LicenseManager on first use; entry points that check it throw
	    /// LicenseException when none is granted.
	    /// </summary>
	    internal System.ComponentModel.License license = null;
	    internal string LicenseKey;
	    internal object m_Owner;
	    internal string GetAttributesName;
	    internal ListDirTypes m_FullDir;
	    internal string Name;
	    internal string m_Host;
	    internal int m_Port;
	    /// <summary>
	    /// Inactivity timeout in seconds; 0 disables all timers.
	    /// </summary>
	    internal short m_Timeout;
	    /// <summary>
	    /// Requested SSH version; 0 accepts what the server offers, and ExchangeIdentification
	    /// replaces it with 1 or 2 after reading the server's identification line.
	    /// </summary>
	    internal short m_Version;
	    internal string m_Login;
	    /// <summary>
	    /// Password staged for keyboard-interactive authentication, followed by a zero byte.
	    /// </summary>
	    internal Buffer m_Passwrd;
	    internal string m_Password = "";
	    /// <summary>
	    /// True until the first NEWKEYS is processed; only then does NewKeys request the user-auth
	    /// service, so a later key exchange does not restart authentication.
	    /// </summary>
	    internal bool m_FirstKex = true;
	    internal byte[] m_ExIdent;
	    internal string m_DebugFile;
	    /// <summary>
	    /// When true, public operations wait on m_Done until a handler completes them and then
	    /// rethrow m_LastException.
	    /// </summary>
	    internal bool m_Blocking = true;
	    /// <summary>
	    /// Reference point for converting SFTP second counts to and from DateTime.
	    /// </summary>
	    private DateTime DefaultDate = new DateTime(1970, 1, 1, 0, 0, 0, 0, 0);
	    /// <summary>
	    /// Text transfer mode: downloads write every LF as CR LF and uploads turn CR LF into LF.
	    /// </summary>
	    internal bool m_TransferMode = false;
	    internal string m_RemoteIdentification;
	    internal IAsyncResult m_ReceiveNotificationAsyncResult = null;
	    internal IAsyncResult m_SendNotificationAsyncResult = null;
	    internal IAsyncResult m_ConnectNotificationAsyncResult = null;
	    internal bool m_ShowDebugMessages = false;
        internal SolvaFen.Net.Sockets.ProxyTypes ProxyType;
        internal string ProxyHostname;
        internal int ProxyPort;
        internal string ProxyLogin;
        internal string ProxyPassword;
	    internal Keys m_Key = null;
	    internal Authentications m_Authentication = Authentications.Both;
	    /// <summary>
	    /// Authentication methods still to try; SendAuth clears each flag as it sends that method,
	    /// so each is tried at most once after the server's method list enables it.
	    /// </summary>
	    internal bool m_CanNone = true;
	    internal bool m_CanPass = false;
	    internal bool m_CanPubKey = false;
	    internal bool m_CanKeyboardInteractive = false;
	    /// <summary>
	    /// Set when the publickey query goes out and cleared when keyboard-interactive goes out, so
	    /// a reply of type 60 can be read as PK_OK or as an info request.
	    /// </summary>
	    internal bool m_IsPubKeyAuth = false;
	    /// <summary>
	    /// 0 until the first USERAUTH_FAILURE has been parsed; the server's method list is read
	    /// only on that first failure.
	    /// </summary>
	    internal int m_authserviceloop = 0;
	    /// <summary>
	    /// Exchange hash of the first key exchange; kept for the whole connection and used in key
	    /// derivation and in the public key signature.
	    /// </summary>
	    private byte[] m_SessionID;
	    private SolvaFen.Net.Sockets.ProxySocket m_Socket;
	    private SSHPacket m_SSHPacket;
	    private ExtendedStates m_State = ExtendedStates.Disconnected;
	    /// <summary>
	    /// Last coarse state reported; the reply handlers also read it to tell whether the current
	    /// operation is a send, a receive or another command.
	    /// </summary>
	    private SftpStateTypes m_LastState;
	    /// <summary>
	    /// Decrypted channel payload waiting to be cut into SFTP packets by SftpReceive, or read
	    /// raw through Receive and ReceiveData.
	    /// </summary>
	    private Buffer PlainInbuf = new Buffer();
	    /// <summary>
	    /// Raw socket bytes not yet consumed as the identification line or as SSH packets.
	    /// </summary>
	    private Buffer CipherInbuf = new Buffer();
	    /// <summary>
	    /// Client and server identification lines, each as a 32-bit length and the bytes without
	    /// line break; the start of every exchange hash input.
	    /// </summary>
	    private Buffer m_HashBuffer;
	    /// <summary>
	    /// Full exchange hash input for the current key exchange: m_HashBuffer, both KEXINIT
	    /// payloads, then host key, e, f and K.
	    /// </summary>
	    private Buffer m_HashBufferCopy;
	    private System.Threading.Timer m_ReceiveTimer;
	    private System.Threading.Timer m_SendTimer;
	    /// <summary>
	    /// Incremented for every new timer; only the timer carrying the latest value acts when it
	    /// fires.
	    /// </summary>
	    private long m_TimerID;
	    private byte[] recbuff;
	    /// <summary>
	    /// Signalled when a blocking call may return; most blocking calls replace it with a fresh
	    /// event before sending.
	    /// </summary>
	    private AutoResetEvent m_Done;
	    /// <summary>
	    /// Channel flow control: m_RemoteChan is the server's channel number, m_RemoteWindowSize
	    /// the bytes the server still accepts, m_RemoteMaxPacket its largest data chunk, and
	    /// m_LocalWindowSize what this side still accepts before it sends a window adjust.
	    /// </summary>
	    private int m_RemoteChan;
	    private long m_LocalWindowSize;
	    private long m_RemoteWindowSize;
	    /// <summary>
	    /// Outgoing channel data waiting for window space; _Send drains it.
	    /// </summary>
	    private Buffer m_RemoteBuffer;
	    private long m_RemoteMaxPacket;
	    internal Exception m_LastException;
	    /// <summary>
	    /// Passed to the SSH2 packet object in KexInit; set by ExchangeIdentification from the
	    /// server's software version.
	    /// </summary>
	    private bool m_HmacBug;
	    private int m_DataFellows;
	    /// <summary>
	    /// Number of FXP_WRITE requests sent whose status reply has not arrived; an upload closes
	    /// the remote file only when this is back to zero.
	    /// </summary>
	    private int m_SendFileStatusCounter;
	    internal string m_LocalPath;
	    internal string m_RemotePath;
	    internal SftpStateTypes m_SftpStateType;
	    internal SftpStates m_SftpState;
	    internal SftpHandle m_Handle;
	    /// <summary>
	    /// Request id put into each SFTP request; starts at a random value when the channel opens
	    /// and advances each time CheckValidResponseID reads a reply.
	    /// </summary>
	    private long m_SftpReqId;
	    /// <summary>
	    /// Text result of the last listing, real-path query or attribute query.
	    /// </summary>
	    internal string m_ListItem;
	    internal bool m_Resume;
	    internal bool m_Append;
	    
	    /// <summary>
	    /// Appends the instance Name and then the text to m_DebugFile, opening and closing the file
	    /// on each call; any exception, including one from a null Name, is caught and dropped.
	    /// </summary>
	    internal void DumpDebug(string text)
	    {
		    if (m_DebugFile != null && m_DebugFile.Length > 0) {
			    try {
				    FileStream o = File.Open(m_DebugFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
				    byte[] b = Encoding.ASCII.GetBytes(text);
				    if (Name.Length > 0) {
					    o.Write(Encoding.ASCII.GetBytes(Name), 0, Name.Length);
				    }
				    o.Write(b, 0, b.Length);
				    o.Close();
			    } catch (Exception) {
			    }
		    }
	    }

	    /// <summary>
	    /// Releases the license object when called with disposing true and clears the field.
	    /// </summary>
	    protected void Dispose(bool disposing)
	    {
		    if (disposing && license != null) {
			    license.Dispose();
			    license = null;
		    }
	    }

	    /// <summary>
	    /// Stored on the current packet object, so m_SSHPacket must exist before this is set;
	    /// ExchangeIdentification copies the value over when it replaces the packet object.
	    /// </summary>
	    internal EncryptionMethods m_Encryption {
		    get {
			    return m_SSHPacket.EncryptionMethod;
		    } set {
			    m_SSHPacket.EncryptionMethod = value;
		    }
	    }
	    
	    internal SftpStateTypes State {
		    get {
			    return InternalState(m_State);
		    }
	    }

	    /// <summary>
	    /// Collapses the fine phases: Connecting through ChanOpening read as Connecting, ChanOpened
	    /// and Connected as Idle, and closed, closing or unknown phases as Disconnected.
	    /// </summary>
	    internal SftpStateTypes InternalState(ExtendedStates SomeState)
	    {
		    switch (SomeState) {
			    case ExtendedStates.Disconnected:
			    case ExtendedStates.ChanClosed:
				    return SftpStateTypes.Disconnected;
			    case ExtendedStates.Connecting:
			    case ExtendedStates.ExchangingIdentification:
			    case ExtendedStates.Handshaking:
			    case ExtendedStates.ChanNegotiating:
			    case ExtendedStates.ChanAuth:
			    case ExtendedStates.ChanFxpInit:
			    case ExtendedStates.ChanFxpVersion:
			    case ExtendedStates.ChanOpening:
				    return SftpStateTypes.Connecting;
			    case ExtendedStates.Disconnecting:
				    return SftpStateTypes.Disconnected;
			    case ExtendedStates.ChanOpened:
			    case ExtendedStates.Connected:
				    return SftpStateTypes.Idle;
			    default:
				    return SftpStateTypes.Disconnected;
		    }
	    }
	    
	    internal string StateText()
	    {
		    return StateText(InternalState(m_State));
	    }
	    
	    /// <summary>
	    /// Fixed display text for each coarse state, with a fallback for values outside the enum.
	    /// </summary>
	    internal string StateText(SftpStateTypes State)
	    {
		    switch (State) {
			    case SftpStateTypes.Disconnected:
				    return "Disconnected";
			    case SftpStateTypes.Connecting:
				    return "Connecting";
			    case SftpStateTypes.Idle:
				    return "Connected - idle";
			    case SftpStateTypes.Executing:
				    return "Executing command";
			    case SftpStateTypes.ReceivingFile:
				    return "Receiving file";
			    case SftpStateTypes.SendingFile:
				    return "Sending file";
			    default:
				    return "Unknown state";
		    }
	    }
	    
	    /// <summary>
	    /// Closes the socket and drops any exception from doing so.
	    /// </summary>
	    private void DestroySocket()
	    {
		    DumpDebug("DestroySocket\r\n");
		    try {
			    m_Socket.Close();
		    } catch (Exception ex) {
		    }
	    }

	    /// <summary>
	    /// Records NewState and raises StateChangedEvent with the new and old values, but only when
	    /// it differs from m_LastState; repeated calls with the same state raise nothing.
	    /// </summary>
	    private void SetState(SftpStateTypes NewState)
	    {
		    SftpStateTypes State2 = NewState;
		    SftpStateTypes State3 = m_LastState;
		    if (State2 != m_LastState) {
			    m_LastState = State2;
			    FireStateChangedEvent(State2, State3);
		    }
	    }
	    
	    /// <summary>
	    /// Completion callback shared by BeginConnect and BeginSend. EndSend is tried first and its
	    /// failure ignored, since for a connect completion it does not apply; then, unless already
	    /// disconnected, MethodNotification1 acts on m_State.
	    /// </summary>
	    private void MethodNotification(System.IAsyncResult ar)
	    {
		    try {
			    m_Socket.EndSend(ar);
		    } catch (Exception ex) {
		    }

		    if (m_State != ExtendedStates.Disconnected) {
			    MethodNotification1(ar);
		    }
	    }

	    /// <summary>
	    /// In Connecting it finishes the connect and starts the receive loop; in Disconnecting it
	    /// closes the socket and releases a waiter; otherwise only the send is ended. Errors before
	    /// the channel opened are reported through ConnectedEvent, later ones are rethrown after
	    /// m_Done is set.
	    /// </summary>
	    private void MethodNotification1(System.IAsyncResult ar)
	    {
		    DumpDebug("MethodNotification:start\r\n");
		    m_SendTimer = null;
		    try {
			    switch (m_State) {
				    case ExtendedStates.Connecting:
					    DumpDebug("MethodNotification:ExtendedStates.Connecting\r\n");
					    try {
						    m_Socket.EndConnect(ar);
					    } catch (Exception ex) {
						    m_LastException = ex;
						    throw ex;
					    }

					    // The server's identification line is the first thing expected;
					    // ReceiveNotification1 handles it in this phase.
					    m_State = ExtendedStates.ExchangingIdentification;
					    SetState(SftpStateTypes.Connecting);
					    // Arms a one-shot receive timeout of m_Timeout seconds; incrementing
					    // m_TimerID makes the callback of any earlier timer a no-op.
					    if (m_Timeout > 0) {
						    if (m_ReceiveTimer != null) {
							    try {
								    m_ReceiveTimer.Dispose();
							    } catch (Exception ex2) {
							    }
						    }
						    TimerCallback TimerDelegate = new TimerCallback(MyTimerCallback);
						    MyTimerStruct JustSomething = new MyTimerStruct();
						    m_TimerID++;
						    JustSomething.timerID = m_TimerID;
						    JustSomething.state = this;

						    if (m_ReceiveTimer != null) {
							    try {
								    m_ReceiveTimer.Dispose();
								    m_ReceiveTimer = null;
							    } catch (Exception ex2) {
							    }
						    }
						    m_ReceiveTimer = new System.Threading.Timer(TimerDelegate, JustSomething, m_Timeout * 1000, -1);
					    }

					    // Ends any receive still recorded before posting a new BeginReceive into
					    // recbuff, so only one receive is outstanding.
					    try {
						    if (m_ReceiveNotificationAsyncResult != null) {
							    try {
								    m_Socket.EndReceive(m_ReceiveNotificationAsyncResult);
							    } catch (Exception ex3) {
							    }
							    m_ReceiveNotificationAsyncResult = null;
						    }
						    m_ReceiveNotificationAsyncResult = m_Socket.BeginReceive(recbuff, 0, recbuff.Length, SocketFlags.None, new System.AsyncCallback(ReceiveNotification), this);
					    } catch (Exception ex4) {
					    }

					    break;
				    // A send completed while disconnecting: the socket is closed and a blocked
				    // caller released.
				    case ExtendedStates.Disconnecting:
					    DumpDebug("MethodNotification:ExtendedStates.Disconnecting\r\n");
					    DestroySocket();
					    m_State = ExtendedStates.Disconnected;
					    SetState(SftpStateTypes.Disconnected);
					    if (m_Done != null) {
						    m_Done.Set();
					    }

					    break;
				    default:
					    DumpDebug("MethodNotification:ExtendedStates.Default\r\n");
					    try {
						    m_SendNotificationAsyncResult = null;
						    m_Socket.EndSend(ar);
					    } catch (Exception ex5) {
					    }

					    break;
			    }

		    } catch (Exception ex) {
			    DumpDebug("MethodNotification:EXCEPTION" + ex.Message + "\r\n");
			    DestroySocket();
			    m_LastException = ex;
			    // Before ChanOpened the failure belongs to the connect attempt and is raised as
			    // ConnectedEvent carrying the error; afterwards the session is marked disconnected
			    // and the exception propagates.
			    if (m_State < ExtendedStates.ChanOpened) {
				    if (m_State != ExtendedStates.Disconnected) {
					    m_State = ExtendedStates.Disconnected;
					    SetState(SftpStateTypes.Disconnected);
					    FireConnectedEvent(ex);
					    if (m_Done != null) {
						    m_Done.Set();
					    }
				    }
			    } else {
				    m_State = ExtendedStates.Disconnected;
				    SetState(SftpStateTypes.Disconnected);
				    if (m_Done != null) {
					    m_Done.Set();
				    }

				    throw ex;
			    }
		    }
	    }
	    
	    /// <summary>
	    /// Receive callback; runs only while connected, under the instance lock so packet handling
	    /// does not interleave with SendPacket.
	    /// </summary>
	    private void ReceiveNotification(System.IAsyncResult ar)
	    {
		    lock (ar.AsyncState) {
		        if (m_State != ExtendedStates.Disconnected) {
			        ReceiveNotification1(ar, false);
		        }
		    }
	    }

	    /// <summary>
	    /// Handles one receive completion. With hack true it is re-entered right after the
	    /// identification line to parse SSH packets already buffered behind it, without a second
	    /// EndReceive. Afterwards, unless disconnected, it restarts the inactivity timer and posts
	    /// the next BeginReceive, so reading continues one completion at a time.
	    /// </summary>
	    private void ReceiveNotification1(System.IAsyncResult ar, bool hack)
	    {
		    DumpDebug("ReceiveNotification:start\r\n");
		    int bytes = 1;
		    int type = 0;
		    if (m_State == ExtendedStates.Disconnected) {
			    DumpDebug("ReceiveNotification:Disconnected\r\n");
			    return;
		    }
		    try {
			    switch (m_State) {
				    case ExtendedStates.ExchangingIdentification:
					    DumpDebug("ReceiveNotification:ExchangingIdentification\r\n");
					    try {
						    DumpDebug("EndReceive before\r\n");
						    m_ReceiveNotificationAsyncResult = null;
						    bytes = m_Socket.EndReceive(ar);
					    } catch (Exception ex) {
					    }
					    DumpDebug("ReceiveNotification:ExchangingIdentification received " + bytes + " bytes\r\n");

					    // Zero bytes means the peer closed the connection; it becomes a socket
					    // exception that fails the connect.
					    if (bytes == 0) {
						    m_LastException = new SocketException(10054);

						    if (m_Done != null) {
							    m_Done.Set();
						    }
						    throw m_LastException;
					    }

					    CipherInbuf.Append(ref recbuff, 0, bytes);

					    // ExchangeIdentification returns 0 until a complete line has arrived and 1
					    // once it has been handled; only then does the packet phase begin.
					    type = ExchangeIdentification(bytes);
					    if (type != 0) {
						    if (m_Version == 1 && m_Encryption >= EncryptionMethods.Aes) {
							    m_LastException = new ProtocolException("SSH1 protocol does not support AES ciphers.");
							    if (m_Done != null) {
								    m_Done.Set();
							    }

							    throw m_LastException;
						    }
						    m_State = ExtendedStates.Handshaking;
						    SetState(SftpStateTypes.Connecting);

						    // Bytes that arrived behind the identification line are already in
						    // CipherInbuf, so they are parsed now instead of waiting for the next
						    // socket read.
						    if (CipherInbuf.Length > 0) {
							    ReceiveNotification1(ar, true);
							    return;
						    }
					    }
					    break;
				    case ExtendedStates.Connecting:
				    default:
					    DumpDebug("ReceiveNotification:Default\r\n");
					    if (!hack) {
						    try {
							    m_ReceiveNotificationAsyncResult = null;
							    bytes = m_Socket.EndReceive(ar);
						    } catch (Exception ex) {
							    bytes = 0;
						    }

						    DumpDebug(string.Format("Received {0} bytes", bytes) + "\r\n");

						    // A failed or empty read after the identification phase is treated as
						    // a lost connection and reported through DisconnectedEvent.
						    if (bytes <= 0) {
							    m_LastException = new SocketException(10054);
							    SetState(SftpStateTypes.Disconnected);
							    FireDisconnectedEvent(m_LastException);
							    try {
								    m_Socket.Close();
							    } catch (Exception ex) {
							    }
							    if (m_Done != null) {
								    m_Done.Set();
							    }
							    throw m_LastException;
						    }
					    } else {
						    // In the re-entered call no new bytes were read; setting 1 lets the
						    // parse loop run on what CipherInbuf already holds.
						    bytes = 1;
					    }

					    if (bytes > 0 || CipherInbuf.Length > 0) {
						    if (bytes > 0 && !hack) {
							    CipherInbuf.Append(ref recbuff, 0, bytes);
						    }

						    // Decodes as many complete SSH packets as CipherInbuf holds;
						    // FromBuffer returns false when the next packet is incomplete, leaving
						    // its bytes for the next read.
						    do {
							    DumpDebug(string.Format("CipherInbuf len =  {0}", CipherInbuf.Length) + "\r\n");
							    bool done = false;
							    try {
								    done = m_SSHPacket.FromBuffer(CipherInbuf);
							    } catch (Exception ex) {
								    if (m_Done != null) {
									    m_Done.Set();
								    }
								    throw ex;
							    }
							    if (!done) {
								    break;
							    }
							    // The first payload byte is the message type; the rest stays in
							    // IncomingPacket for the handler that DoSSH2Packet selects.
							    type = (int)m_SSHPacket.IncomingPacket.GetByte();
							    int SSHVersion = m_SSHPacket.Version;
							    if (SSHVersion == 2) {
								    DoSSH2Packet(type);
							    } else {
								    m_LastException = new ProtocolException("Unknown packet version");
								    if (m_Done != null) {
									    m_Done.Set();
								    }
								    throw m_LastException;
							    }
						    } while (CipherInbuf.Length > 0);
					    }
					    break;
			    }

		    } catch (Exception ex) {
			    DumpDebug("ReceiveNotification:EXCEPTION " + ex.Message + "\r\n");
			    DestroySocket();
			    m_LastException = ex;
			    // Same split as in MethodNotification1: a connect-phase failure raises
			    // ConnectedEvent, a failure on an open session marks it disconnected and returns
			    // after releasing a waiter.
			    if (m_State < ExtendedStates.ChanOpened) {
				    if (m_State != ExtendedStates.Disconnected) {
					    m_State = ExtendedStates.Disconnected;
					    SetState(SftpStateTypes.Disconnected);
					    FireConnectedEvent(ex);
					    if (m_Done != null) {
						    m_Done.Set();
					    }
				    }
			    } else {
				    m_State = ExtendedStates.Disconnected;
				    SetState(SftpStateTypes.Disconnected);
				    if (m_Done != null) {
					    m_Done.Set();
					    return;
				    }
				    throw ex;
			    }
		    }

		    // Re-arms the inactivity timer and posts the next read.
		    if (m_State != ExtendedStates.Disconnected) {
			    if (m_Timeout > 0) {
				    if (m_ReceiveTimer != null) {
					    try {
						    m_ReceiveTimer.Dispose();
					    } catch (Exception ex) {
					    }
				    }
				    TimerCallback TimerDelegate = new TimerCallback(MyTimerCallback);
				    MyTimerStruct JustSomething = new MyTimerStruct();
				    m_TimerID++;
				    JustSomething.timerID = m_TimerID;
				    JustSomething.state = this;
				    if (m_ReceiveTimer != null) {
					    try {
						    m_ReceiveTimer.Dispose();
						    m_ReceiveTimer = null;
					    } catch (Exception ex) {
					    }
				    }
				    m_ReceiveTimer = new System.Threading.Timer(TimerDelegate, JustSomething, m_Timeout * 1000, -1);
			    }
			    try {
				    if (m_ReceiveNotificationAsyncResult != null) {
					    try {
						    m_Socket.EndReceive(m_ReceiveNotificationAsyncResult);
					    } catch (Exception ex) {
					    }
					    m_ReceiveNotificationAsyncResult = null;
				    }
				    try {
					    // A socket error here ends the session and raises DisconnectedEvent; the
					    // rethrow is absorbed by the enclosing catch, so it does not leave the
					    // callback.
					    m_ReceiveNotificationAsyncResult = m_Socket.BeginReceive(recbuff, 0, recbuff.Length, SocketFlags.None, new System.AsyncCallback(ReceiveNotification), this);
				    } catch (SocketException ex) {
					    m_LastException = ex;
					    m_SftpState = SftpStates.SftpStateIdle;
					    if (m_State != ExtendedStates.Disconnected) {
						    m_State = ExtendedStates.Disconnected;
						    SetState(SftpStateTypes.Disconnected);
						    FireDisconnectedEvent(ex);
						    if (m_Done != null) {
							    m_Done.Set();
						    }

						    throw ex;
					    }
				    }
			    } catch (Exception ex) {
			    }
		    }
	    }

	    /// <summary>
	    /// Static timer entry point that recovers the owner from the state object. If the owner is
	    /// already disconnected it just stops and disposes the timers; otherwise MyTimerCallback1
	    /// handles the timeout.
	    /// </summary>
	    private static void MyTimerCallback(object state)
	    {
		    lock (state) {
			    MyTimerStruct TimerInfo = (MyTimerStruct)state;
			    SFTP Owner = (SFTP)TimerInfo.state;
			    if (Owner.m_State != ExtendedStates.Disconnected) {
				    MyTimerCallback1(state);
			    } else {
				    if (Owner.m_SendTimer != null) {
					    Owner.m_SendTimer.Change(Timeout.Infinite, Timeout.Infinite);
					    Owner.m_SendTimer.Dispose();
				    }
				    Owner.m_SendTimer = null;
				    if (Owner.m_ReceiveTimer != null) {
					    Owner.m_ReceiveTimer.Change(Timeout.Infinite, Timeout.Infinite);
					    Owner.m_ReceiveTimer.Dispose();
				    }
			    }
		    }
	    }

	    /// <summary>
	    /// Returns at once when the timer's id is older than the owner's m_TimerID, because a newer
	    /// timer has replaced it. Otherwise disposes both timers and, unless m_Timeout is 0,
	    /// records a TimeoutException, closes the socket, reports it as a failed connect before
	    /// ChanOpened or as a disconnect afterwards, and releases any blocked caller.
	    /// </summary>
	    private static void MyTimerCallback1(object state)
	    {
		    MyTimerStruct TimerInfo = (MyTimerStruct)state;
		    SFTP Owner = (SFTP)TimerInfo.state;
		    if (TimerInfo.timerID != Owner.m_TimerID) {
			    return;
		    }
		    Owner.DumpDebug("MyTimerCallback:start\r\n");
		    if (Owner.m_SendTimer != null) {
			    Owner.m_SendTimer.Change(Timeout.Infinite, Timeout.Infinite);
			    Owner.m_SendTimer.Dispose();
		    }
		    Owner.m_SendTimer = null;
		    if (Owner.m_ReceiveTimer != null) {
			    Owner.m_ReceiveTimer.Change(Timeout.Infinite, Timeout.Infinite);
			    Owner.m_ReceiveTimer.Dispose();
		    }
		    Owner.m_ReceiveTimer = null;
		    if (Owner.m_Timeout == 0) {
			    return;
		    }
		    bool WasConnected = false;
		    if (Owner.m_State != ExtendedStates.Disconnected) {
			    WasConnected = true;
		    }
		    Owner.m_LastException = new SolvaFen.Exceptions.SFTP.TimeoutException("Timeout occured due to inactivity");
		    Owner.DestroySocket();
		    if (Owner.m_State < ExtendedStates.ChanOpened) {
			    if (Owner.m_State != ExtendedStates.Disconnected) {
				    Owner.m_State = ExtendedStates.Disconnected;
				    Owner.SetState(SftpStateTypes.Disconnected);
				    Owner.FireConnectedEvent(Owner.m_LastException);
			    }
		    } else {
			    Owner.m_State = ExtendedStates.Disconnected;
			    Owner.SetState(SftpStateTypes.Disconnected);
			    if (WasConnected) {
				    Owner.FireDisconnectedEvent(Owner.m_LastException);
			    }
		    }
		    if (Owner.m_Done != null) {
			    Owner.m_Done.Set();
		    }
	    }

	    /// <summary>
	    /// Shows the component's about dialog modally with its button labelled Continue.
	    /// </summary>
	    internal void About()
	    {
		    NagScreen MyScreen = new NagScreen(ComponentName, ComponentVersion, false);
		    MyScreen.button3.Text = "Continue";
		    MyScreen.ShowDialog();
	    }
	    
	    /// <summary>
	    /// Checks license and settings, then starts an asynchronous connect to m_Host and m_Port
	    /// through the proxy settings; MethodNotification takes over from there. Each validation
	    /// failure stores m_LastException, releases any waiter and throws. In blocking mode it
	    /// waits on m_Done until the channel opens or fails, and an abort with no recorded error
	    /// becomes a ServerException.
	    /// </summary>
	    internal void Connect()
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    DumpDebug("Connect::start\r\n");
		    // Clears per-connection state so a reconnect starts over: input buffers, auth
		    // progress, session id, abort flag and queued outgoing data.
		    m_ExIdent = null;
		    CipherInbuf.Clear();
		    PlainInbuf.Clear();
		    m_CanNone = true;
		    m_authserviceloop = 0;
		    m_SessionID = null;
		    m_Aborted = false;
		    m_RemoteIdentification = "";
		    m_RemoteBuffer = new Buffer();

		    if (m_Version == 1 && m_Encryption >= EncryptionMethods.Aes) {
			    m_LastException = new ProtocolException("SSH1 protocol does not support AES ciphers.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    if (m_State != ExtendedStates.Disconnected) {
			    m_LastException = new InvalidStateException("Invalid state. Disconnect first.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    if (m_Host.Length == 0) {
			    m_LastException = new InvalidSettingException("Please set hostname first.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    // Both and Password need login and password; Both and PubKey need a loaded key, so
		    // Both needs all three.
		    if (m_Authentication == Authentications.Both | m_Authentication == Authentications.Password) {
			    if (m_Login.Length == 0 || m_Password.Length == 0) {
				    m_LastException = new InvalidSettingException("Please set login/password combination first.");
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
			    }
		    }
		    if (m_Authentication == Authentications.Both | m_Authentication == Authentications.PubKey) {
			    if (m_Key == null || m_Key.m_Key == null) {
				    m_LastException = new InvalidSettingException("Please set your private key first.");
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
			    }
		    }
		    m_LastException = null;
		    try {
			    if (m_Socket != null) {
				    m_Socket = null;
			    }

		    } catch (Exception ex) {
		    }
		    // A fresh non-blocking socket per connect; the timers and callbacks act on whatever
		    // m_Socket holds at the time.
		    m_Socket = new SolvaFen.Net.Sockets.ProxySocket();
		    m_Socket.Blocking = false;

		    m_HashBuffer = new Buffer();
		    m_HashBufferCopy = new Buffer();
		    m_State = ExtendedStates.Connecting;
		    m_FirstKex = true;
		    SetState(SftpStateTypes.Connecting);
		    // The send timer guards the connect itself: if the connect does not complete within
		    // m_Timeout seconds the attempt fails with a timeout.
		    if (m_Timeout > 0) {
			    if (m_SendTimer != null) {
				    try {
					    m_SendTimer.Dispose();
				    } catch (Exception ex) {
				    }
			    }
			    TimerCallback TimerDelegate = new TimerCallback(MyTimerCallback);
			    MyTimerStruct JustSomething = new MyTimerStruct();
			    m_TimerID++;
			    JustSomething.timerID = m_TimerID;
			    JustSomething.state = this;
			    m_SendTimer = new System.Threading.Timer(TimerDelegate, JustSomething, m_Timeout * 1000, -1);
		    }
		    DumpDebug("Connect::BeginConnect\r\n");
		    // The remote window and packet size stay 0 until CHANNEL_OPEN_CONFIRMATION, so _Send
		    // sends nothing before then.
		    m_LocalWindowSize = 65535;
		    m_RemoteWindowSize = 0;
		    m_RemoteMaxPacket = 0;
		    // Created before BeginConnect so any callback that completes quickly signals this
		    // event.
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }

		    try {
			    // Any previous connect result is ended before the socket is reconfigured; errors
			    // from that are ignored.
			    if (m_ConnectNotificationAsyncResult != null) {
				    try {
					    m_Socket.EndConnect(m_ConnectNotificationAsyncResult);
				    } catch (Exception ex) {
				    }
				    m_ConnectNotificationAsyncResult = null;
			    }
                // Proxy type, host, credentials and port are handed to the socket, which uses them
                // when it connects.
                m_Socket.Type = ProxyType;
                m_Socket.Hostname = ProxyHostname;
                m_Socket.Login = ProxyLogin;
                m_Socket.Password = ProxyPassword;
                m_Socket.Port = ProxyPort;
		    } catch (Exception ex) {
		    }

		    m_ConnectNotificationAsyncResult = m_Socket.BeginConnect(m_Host, m_Port, new System.AsyncCallback(MethodNotification), this);

		    DumpDebug("Connect:end\r\n");

		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_Aborted && m_LastException == null) {
				    m_LastException = new ServerException("Connection was aborted.");
			    }
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    /// <summary>
	    /// Sets the host after the license and state checks, then runs Connect; the Host and Port
	    /// overload does the same for the port first.
	    /// </summary>
	    internal void Connect(string Host)
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (m_State != ExtendedStates.Disconnected) {
			    m_LastException = new InvalidStateException("Invalid state. Disconnect first.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    m_Host = Host;
		    Connect();
	    }
	    
	    internal void Connect(string Host, int Port)
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (m_State != ExtendedStates.Disconnected) {
			    m_LastException = new InvalidStateException("Invalid state. Disconnect first.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    m_Port = Port;
		    Connect(Host);
	    }
	    
	    internal void Disconnect()
	    {
		    Disconnect(true);
	    }
	    
	    /// <summary>
	    /// Does nothing when already disconnected. Force closes the socket at once and raises
	    /// DisconnectedEvent; otherwise Disconnect(string) sends an SSH disconnect, which it does
	    /// only in ChanOpened. Both timers are stopped afterwards in either case.
	    /// </summary>
	    internal void Disconnect(bool Force)
	    {
		    if (m_State == ExtendedStates.Disconnected) {
			    return;
		    }
		    if (Force) {
			    DestroySocket();
			    m_State = ExtendedStates.Disconnected;
			    SetState(SftpStateTypes.Disconnected);
			    FireDisconnectedEvent();
			    if (m_Done != null) {
				    m_Done.Set();
			    }
		    } else {
			    Disconnect("");
		    }
		    if (m_SendTimer != null) {
			    m_SendTimer.Change(Timeout.Infinite, Timeout.Infinite);
			    m_SendTimer.Dispose();
			    m_SendTimer = null;
		    }
		    if (m_ReceiveTimer != null) {
			    m_ReceiveTimer.Change(Timeout.Infinite, Timeout.Infinite);
			    m_ReceiveTimer.Dispose();
			    m_ReceiveTimer = null;
		    }
	    }

	    /// <summary>
	    /// Sends SSH2_MSG_DISCONNECT with Message and marks the session disconnected without
	    /// waiting for the server; ignored unless the channel is open.
	    /// </summary>
	    internal void Disconnect(string Message)
	    {
		    if (m_State != ExtendedStates.ChanOpened) {
			    return;
		    }
		    m_SSHPacket.Start(SSH2_MSG_DISCONNECT);
		    DumpDebug("Startpacket SSH_MSG_DISCONNECT\r\n");
		    m_SSHPacket.OutgoingPacket.PutString(Message);
		    byte[] Data = m_SSHPacket.Send();
		    SendPacket(ref Data);
		    m_State = ExtendedStates.Disconnected;
		    SetState(SftpStateTypes.Disconnected);
		    FireDisconnectedEvent();
		    if (m_Done != null) {
			    m_Done.Set();
		    }
	    }

	    /// <summary>
	    /// Sends part of Text as ASCII channel data; this overload checks for an open channel
	    /// itself, the others rely on _Send's state check.
	    /// </summary>
	    internal void Send(string Text, int Offset, int Len)
	    {
		    if (m_State != ExtendedStates.ChanOpened) {
			    m_LastException = new InvalidStateException("Invalid state. Connect first.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    byte[] Data = Encoding.ASCII.GetBytes(Text.Substring(Offset, Len));
		    Send(ref Data, 0, Data.Length);
	    }

	    internal void Send(string Text)
	    {

		    byte[] Data = Encoding.ASCII.GetBytes(Text);
		    Send(ref Data);
	    }

	    internal void Send(ref byte[] Data)
	    {
		    Send(ref Data, 0, Data.Length);
	    }
	    
	    /// <summary>
	    /// Queues the bytes in m_RemoteBuffer first, so data that does not fit the current window
	    /// waits there until a window adjust runs _Send again.
	    /// </summary>
	    internal void Send(ref byte[] Data, int Offset, int Len)
	    {
		    m_RemoteBuffer.Append(ref Data, Offset, Len);
		    _Send();
	    }
	    
	    /// <summary>
	    /// Sends queued channel data as CHANNEL_DATA packets of at most 4096 bytes and no more than
	    /// the remote window or remote maximum packet, reducing the window by what it sends. Stops
	    /// when the buffer is empty or the limit is 0. Example: 10000 queued bytes with window 3000
	    /// and max packet 32768 send one 3000-byte packet; the window is then 0 and 7000 bytes stay
	    /// queued until AdjustWindowSize calls again.
	    /// </summary>
	    internal void _Send()
	    {
		    // Sending is allowed from the SFTP INIT stage on, so the FXP_INIT packet can go out
		    // before the channel is fully open.
		    if (m_State < ExtendedStates.ChanFxpInit || m_State > ExtendedStates.ChanOpened) {
			    m_LastException = new InvalidStateException("Invalid state. Connect first.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    while (m_RemoteBuffer.Length > 0) {
			    long sendlen = m_RemoteBuffer.Length;
			    if (sendlen > 4096) {
				    sendlen = 4096;
			    }
			    if (sendlen > m_RemoteWindowSize) {
				    sendlen = m_RemoteWindowSize;
			    }
			    if (sendlen > m_RemoteMaxPacket) {
				    sendlen = m_RemoteMaxPacket;
			    }
			    if (sendlen == 0) {
				    return;
			    }
			    m_SSHPacket.Start(SSH2_MSG_CHANNEL_DATA);
			    DumpDebug("Startpacket SSH2_MSG_CHANNEL_DATA\r\n");
			    m_SSHPacket.OutgoingPacket.PutInt(m_RemoteChan);
			    m_SSHPacket.OutgoingPacket.PutInt(sendlen);
			    m_SSHPacket.OutgoingPacket.Append(ref m_RemoteBuffer.buff, m_RemoteBuffer.start, (int)sendlen);
			    m_RemoteBuffer.Consume((int)sendlen);
			    m_RemoteWindowSize -= sendlen;
			    byte[] Data = m_SSHPacket.Send();
			    SendPacket(ref Data);
		    }
	    }
	    
	    /// <summary>
	    /// Returns up to BytesCount bytes of raw channel data from PlainInbuf. In blocking mode
	    /// with nothing buffered it waits on a new m_Done until a handler signals, then rethrows
	    /// any recorded error.
	    /// </summary>
	    internal byte[] ReceiveData(int BytesCount)
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (m_Blocking && PlainInbuf.Length == 0) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
		    return PlainInbuf.GetBytes(BytesCount);
	    }
	    
	    /// <summary>
	    /// Takes whatever PlainInbuf holds at the moment of the call.
	    /// </summary>
	    internal byte[] ReceiveData()
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    return ReceiveData(PlainInbuf.Length);
	    }

	    internal string Receive()
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    return Receive(PlainInbuf.Length);
	    }
	    
	    /// <summary>
	    /// Like ReceiveData, but decodes the returned bytes as ASCII text.
	    /// </summary>
	    internal string Receive(int BytesCount)
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (m_Blocking && PlainInbuf.Length == 0) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }

		    byte[] Data = PlainInbuf.GetBytes(BytesCount);
		    char[] chars = Encoding.ASCII.GetChars(Data, 0, Data.Length);
		    string aux = new string(chars);
		    return aux;
	    }
	    
	    /// <summary>
	    /// Waits for the server's identification line, settles the SSH version, sends the client
	    /// line and records both lines for the exchange hash. Returns 0 while no line feed has
	    /// arrived, throwing once 1024 bytes have gathered without one, and 1 after the line has
	    /// been handled and removed from CipherInbuf.
	    /// </summary>
	    private int ExchangeIdentification(int bytes)
	    {
		    DumpDebug("ExchangeIdentification:start\r\n");
		    int i, j, k;

		    string aux = new string(Encoding.ASCII.GetChars(CipherInbuf.buff, CipherInbuf.start, CipherInbuf.Length));
		    DumpDebug(string.Format("ExchangeIdentification data: {0}", aux) + "\r\n");

		    k = CipherInbuf.Length;

		    // LastPosition stays 0 when no line feed is in the buffer.
		    int LastPosition = 0;
		    for (i = 0; i < CipherInbuf.Length; i++) {
			    if (CipherInbuf.buff[i] == 10) {
				    LastPosition = i;
				    break;
			    }
		    }
		    if (LastPosition == 0) {
			    if (CipherInbuf.Length >= 1024) {
				    m_LastException = new ProtocolException("Server identification string too long (more than 1024 bytes, possibly invalid)");
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
			    }
			    return 0;
		    }
		    m_ExIdent = null;
		    // Version digits are read at fixed offsets from the start of the buffer, after the
		    // four-character SSH prefix, by subtracting ASCII '0': offset 4 is the major digit,
		    // offset 6 the minor, extended by offset 7 if that is also a digit. Example: SSH-1.99
		    // gives major 1 and minor 99; SSH-2.0 gives 2 and 0.
		    j = CipherInbuf.buff[4] - 48;
		    i = CipherInbuf.buff[6] - 48;
		    if ((CipherInbuf.buff[7] - 48) >= 0 && (CipherInbuf.buff[7] - 48) <= 9) {
			    i *= 10;
			    i += CipherInbuf.buff[7] - 48;
		    }
		    // Major 1 with minor 99 offers both versions, so 2 is chosen unless 1 was requested.
		    // Any other 1.x needs a local setting of 0 or 1 and a minor of at least 3; major 2
		    // needs a local setting of 0 or 2; anything else is a mismatch.
		    switch (j) {
			    case 1:
				    if (i == 99) {
					    if (m_Version == 0 || m_Version == 2) {
						    m_Version = 2;
					    } else {
						    m_Version = 1;
					    }
				    } else {
					    if (m_Version != 1 && m_Version != 0) {
						    m_LastException = new ProtocolException("Version mismatch, server version is 1");
						    if (m_Done != null) {
							    m_Done.Set();
						    }
						    throw m_LastException;
					    }
					    if (i < 3) {
						    m_LastException = new ProtocolException("Remote server protocol version too old");
						    if (m_Done != null) {
							    m_Done.Set();
						    }
						    throw m_LastException;
					    }
					    m_Version = 1;

				    }
				    break;
			    case 2:
				    if (m_Version == 2 || m_Version == 0) {
					    m_Version = 2;
				    } else {

					    m_LastException = new ProtocolException("Version mismatch, local server version is 1");
					    if (m_Done != null) {
						    m_Done.Set();
					    }
					    throw m_LastException;
				    }
				    break;
			    default:
				    m_LastException = new ProtocolException("Version mismatch");
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
		    }

		    // A packet object for the chosen version replaces the current one, keeping the
		    // encryption preference set on the old one.
		    string sshversion = "SSH-";
		    if (m_Version == 1) {
			    sshversion += "1.5";
			    SSHPacket packet = m_SSHPacket;
			    m_SSHPacket = new SSH1Packet();
			    m_SSHPacket.EncryptionMethod = packet.EncryptionMethod;
		    } else {
			    sshversion += "2.0";
			    SSHPacket packet = m_SSHPacket;
			    m_SSHPacket = new SSH2Packet();
			    m_SSHPacket.EncryptionMethod = packet.EncryptionMethod;
		    }

		    sshversion += "-SolvaFen.Net\n";

		    DumpDebug("ExchangeIdentification:sent " + sshversion + " \r\n");
		    // For SSH-2 each identification line is stored as a 32-bit length followed by its
		    // bytes up to the first CR or LF, without the terminator; setting k past the end stops
		    // the loop after the first match. The client line goes first, then the server line.
		    if (m_Version == 2) {
			    m_HashBuffer.Clear();
			    byte[] hashdata = Encoding.UTF8.GetBytes(sshversion);
			    for (k = 0; k < hashdata.Length; k++) {
				    if (hashdata[k] == 13 || hashdata[k] == 10) {
					    m_HashBuffer.PutInt(k);
					    m_HashBuffer.Append(ref hashdata, 0, k);
					    k = hashdata.Length + 1;
				    }
			    }

			    // The server line is read from the start of CipherInbuf.buff and also kept in
			    // m_RemoteIdentification for CryptoInformationEvent.
			    for (k = 0; k < bytes; k++) {
				    if (CipherInbuf.buff[k] == 13 || CipherInbuf.buff[k] == 10) {
					    m_HashBuffer.PutInt(k);
					    m_HashBuffer.Append(ref CipherInbuf.buff, 0, k);
					    m_RemoteIdentification = new string(Encoding.ASCII.GetChars(CipherInbuf.buff, 0, k));
					    k = bytes + 1;
				    }
			    }
		    }

		    // Skips past the second hyphen to the server's software version text; for example
		    // SSH-2.0-2.1.0 x leaves 2.1.0 x. Any exception while parsing, such as a text shorter
		    // than five characters, is ignored.
		    try {
			    k = 0;
			    while (CipherInbuf.buff[k] != 45) {
				    k++;
			    }
			    if (CipherInbuf.buff[k] == 45) {
				    k++;
			    }
			    while (CipherInbuf.buff[k] != 45) {
				    k++;
			    }
			    if (CipherInbuf.buff[k] == 45) {
				    k++;
			    }

			    string Version = Encoding.ASCII.GetString(CipherInbuf.buff).Substring(k);

			    k = 0;
			    m_HmacBug = false;
			    // Software versions with these prefixes set m_HmacBug; 2.1.0 also sets both quirk
			    // bits, giving m_DataFellows = 1 + 2 = 3.
			    if (Version.Substring(0, 5) == "2.1.0" | Version.Substring(0, 4) == "2.0." | Version.Substring(0, 5) == "2.3.0" | Version.Substring(0, 5) == "2.2.0" | Version.Substring(0, 5) == "2.1.") {
				    m_HmacBug = true;
			    }

			    if (Version.Substring(0, 5) == "2.1.0") {
				    m_DataFellows = SSH_OLD_SESSIONID + SSH_BUG_SIGBLOB;
			    }
		    } catch
		    {
		    }

		    // The client identification line is sent synchronously, before any SSH packet.
		    byte[] Data = Encoding.ASCII.GetBytes(sshversion);
		    m_Socket.Send(Data);
		    DumpDebug("ExchangeIdentification:end\r\n");
		    try {
			    // Drops the line including its LF so CipherInbuf starts at the first binary
			    // packet.
			    CipherInbuf.Consume(LastPosition + 1);
		    } catch (Exception ex) {
		    }

		    return 1;
	    }

	    /// <summary>
	    /// Serializes sends by locking on the instance, the same lock the receive callback holds
	    /// while it handles packets.
	    /// </summary>
	    private void SendPacket(ref byte[] data)
	    {
		    lock (this) {
			    SendPacketLocked(ref data);
		    }
	    }

	    /// <summary>
	    /// Posts an asynchronous send whose completion goes to MethodNotification. During
	    /// identification exchange or disconnect a send timer is armed first; in other phases only
	    /// the receive timer guards inactivity. Exceptions from BeginSend are dropped here.
	    /// </summary>
	    private void SendPacketLocked(ref byte[] data)
	    {
		    DumpDebug("SendPacket:start\r\n");
		    if (m_State == ExtendedStates.ExchangingIdentification || m_State == ExtendedStates.Disconnecting) {
			    if (m_Timeout > 0) {
				    {
					    if (m_SendTimer != null) {
						    try {
							    m_SendTimer.Dispose();
						    } catch (Exception ex) {
						    }
					    }
					    TimerCallback TimerDelegate = new TimerCallback(MyTimerCallback);
					    MyTimerStruct JustSomething = new MyTimerStruct();
					    m_TimerID++;
					    JustSomething.timerID = m_TimerID;
					    JustSomething.state = this;
					    m_SendTimer = new System.Threading.Timer(TimerDelegate, JustSomething, m_Timeout * 1000, -1);
				    }
			    }
			    try {
				    m_SendNotificationAsyncResult = m_Socket.BeginSend(data, 0, data.Length, SocketFlags.None, new System.AsyncCallback(MethodNotification), this);
			    } catch (Exception ex) {
			    }
		    } else {
			    try {
				    m_SendNotificationAsyncResult = m_Socket.BeginSend(data, 0, data.Length, SocketFlags.None, new System.AsyncCallback(MethodNotification), this);
			    } catch (Exception ex) {
			    }
		    }
		    DumpDebug("SendPacket:end\r\n");
	    }
	    
	    /// <summary>
	    /// MD5 over hostkey_n, servkey_n and cookie concatenated in that order.
	    /// </summary>
	    private byte[] ComputeSessionKey(ref byte[] cookie, ref byte[] hostkey_n, ref byte[] servkey_n)
	    {
		    DumpDebug("ComputeSessionKey:start\r\n");
		    MD5CryptoServiceProvider md5x = new MD5CryptoServiceProvider();
		    byte[] databuf = new byte[hostkey_n.Length + servkey_n.Length + cookie.Length];

		    Array.Copy(hostkey_n, 0, databuf, 0, hostkey_n.Length);
		    Array.Copy(servkey_n, 0, databuf, hostkey_n.Length, servkey_n.Length);
		    Array.Copy(cookie, 0, databuf, hostkey_n.Length + servkey_n.Length, cookie.Length);
		    DumpDebug("ComputeSessionKey:end\r\n");
		    return md5x.ComputeHash(databuf);
	    }

	    /// <summary>
	    /// MD5 over hostkey_n followed by hostexp_n.
	    /// </summary>
	    private byte[] CheckHostKey(ref byte[] hostkey_n, byte[] hostexp_n)
	    {

		    DumpDebug("CheckHostKey:start\r\n");
		    MD5CryptoServiceProvider md5x = new MD5CryptoServiceProvider();

		    byte[] databuf = new byte[hostkey_n.Length + hostexp_n.Length];
		    Array.Copy(hostkey_n, 0, databuf, 0, hostkey_n.Length);
		    Array.Copy(hostexp_n, 0, databuf, hostkey_n.Length, hostexp_n.Length);
		    DumpDebug("CheckHostKey:end\r\n");
		    return md5x.ComputeHash(databuf);
	    }

	    /// <summary>
	    /// MD5 of the raw host key blob; KexReply passes it to FingerPrintEvent as the server
	    /// fingerprint.
	    /// </summary>
	    private byte[] CheckHostKey(ref byte[] hostkey)
	    {

		    DumpDebug("CheckHostKey2:start\r\n");
		    MD5CryptoServiceProvider md5x = new MD5CryptoServiceProvider();
		    DumpDebug("CheckHostKey2:end\r\n");
		    return md5x.ComputeHash(hostkey);
	    }
	    
	    /// <summary>
	    /// Routes one decrypted SSH-2 packet by message type, with IncomingPacket positioned just
	    /// after the type byte. Types with no case throw a ProtocolException, which
	    /// ReceiveNotification1 turns into a failed connect or a disconnect.
	    /// </summary>
	    private void DoSSH2Packet(int type)
	    {
		    DumpDebug("DoSSH2Packet:start type=" + type + "\r\n");
		    switch (type) {
			    case SSH2_MSG_KEXINIT:
				    KexInit();
				    break;
			    case SSH2_MSG_NEWKEYS:
				    NewKeys();
				    break;
			    case SSH2_MSG_SERVICE_ACCEPT:
				    SendAuth();
				    break;
			    case SSH2_MSG_KEXDH_REPLY:
				    KexReply();
				    break;
			    // Type 60 is read as PK_OK after a publickey query, so the signed request follows;
			    // otherwise it is taken as a keyboard-interactive info request.
			    case SSH2_MSG_USERAUTH_PASSWD_CHANGEREQ: //60
				    if (m_IsPubKeyAuth) {
					    SendPrivSignature();
				    } else {
					    SendKeyboardAuthResponse();
				    }
				    break;
			    case SSH2_MSG_USERAUTH_FAILURE: //51
			    case SSH2_MSG_USERAUTH_SUCCESS: //52
			    case SSH2_MSG_USERAUTH_BANNER://53
				    CheckUserAuth(type);
				    break;
			    case SSH2_MSG_CHANNEL_OPEN_FAILURE://92
				    m_LastException = new ProtocolException("Invalid data received from remote server. Could not open channel.");
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
			    // Stores the server's channel number and window, then requests the sftp subsystem
			    // from the Handshaking state.
			    case SSH2_MSG_CHANNEL_OPEN_CONFIRMATION: //91
				    SendChanRequest();
				    StartShell();
				    break;
			    case SSH2_MSG_CHANNEL_FAILURE: //100
				    m_LastException = new ProtocolException("Could not start sftp subsystem on the server.");
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
			    // The subsystem was accepted; StartShell now sends FXP_INIT from the ChanFxpInit
			    // state.
			    case SSH2_MSG_CHANNEL_SUCCESS: //99
				    StartShell();
				    break;
			    case SSH2_MSG_CHANNEL_WINDOW_ADJUST:
				    AdjustWindowSize();
				    break;
			    case SSH2_MSG_CHANNEL_DATA:
				    ReceiveChannelData();
				    break;
			    case SSH2_MSG_CHANNEL_REQUEST:
				    ReceiveChannelRequest();
				    break;
			    // On channel EOF the client answers with an SSH disconnect carrying reason code,
			    // description and language tag.
			    case SSH2_MSG_CHANNEL_EOF:
				    m_SSHPacket.Start(SSH2_MSG_DISCONNECT);
				    DumpDebug("Startpacket SSH_MSG_DISCONNECT\r\n");
				    m_SSHPacket.OutgoingPacket.PutInt(SSH2_DISCONNECT_BY_APPLICATION);
				    m_SSHPacket.OutgoingPacket.PutString("Session closed ok");
				    m_SSHPacket.OutgoingPacket.PutString("en");
				    byte[] Temp = m_SSHPacket.Send();
				    SendPacket(ref Temp);
				    break;
			    // Messages with no effect on this client are read and dropped.
			    case SSH2_MSG_IGNORE:
			    case SSH2_MSG_UNIMPLEMENTED:
			    case SSH2_MSG_DEBUG:
			    case SSH2_MSG_KEXDH_INIT:
			    case SSH2_MSG_CHANNEL_EXTENDED_DATA:
				    break;
			    // Server disconnect or channel close ends the session locally and releases any
			    // waiter.
			    case SSH2_MSG_DISCONNECT:
			    case SSH2_MSG_CHANNEL_CLOSE:
				    m_State = ExtendedStates.Disconnected;
				    SetState(SftpStateTypes.Disconnected);
				    DestroySocket();
				    FireDisconnectedEvent();
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    break;
			    default:
				    string s = "Invalid packet type (";
				    s += type;
				    s += ") received.";
				    m_LastException = new ProtocolException(s);
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw m_LastException;
		    }
		    DumpDebug("DoSSH2Packet:end\r\n");
	    }
	    
	    /// <summary>
	    /// Answers the server's KEXINIT: lets the packet object choose algorithms from the server's
	    /// lists, sends the client KEXINIT, collects both payloads into the exchange hash input,
	    /// then starts Diffie-Hellman by sending KEXDH_INIT with the client's public value.
	    /// KexReply finishes the exchange.
	    /// </summary>
	    private void KexInit()
	    {
		    DumpDebug("KexInit:start\r\n");
		    byte[] str;
		    byte[] cookie = new byte[16];
		    byte[] data;
		    byte[] hankie;

		    // The remainder of the server's KEXINIT, after the type byte, is kept both for
		    // algorithm choice and for the exchange hash.
		    str = m_SSHPacket.IncomingPacket.GetBytes(m_SSHPacket.IncomingPacket.Length);

		    m_SSHPacket.Start(SSH2_MSG_KEXINIT);
		    DumpDebug("Startpacket SSH2_MSG_KEXINIT\r\n");
		    ((SSH2Packet)m_SSHPacket).m_HmacBug = m_HmacBug;
		    ((SSH2Packet)m_SSHPacket).ChooseCrypto(str);
		    // Client KEXINIT body: a random 16-byte cookie, the key exchange method, host key
		    // algorithms narrowed to the one ChooseCrypto picked (both when none was picked), a
		    // cipher list for each direction from m_Encryption, MAC and compression lists, two
		    // empty language lists and zeroed trailing fields.
		    Buffer b = new Buffer();
		    cookie = new byte[16];
		    RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
		    rng.GetBytes(cookie);
		    b.Append(ref cookie);
		    b.PutString("diffie-hellman-group1-sha1");

		    // An algorithm other than ssh-rsa or ssh-dss cannot be offered, so negotiation fails
		    // here.
		    if ((((SSH2Packet)m_SSHPacket).m_KEX == null))
			    b.PutString("ssh-rsa, ssh-dss");
		    else if ((((SSH2Packet)m_SSHPacket).m_KEX.Name == "ssh-rsa"))
			    b.PutString("ssh-rsa");
		    else if ((((SSH2Packet)m_SSHPacket).m_KEX.Name == "ssh-dss"))
			    b.PutString("ssh-dss");
		    else {
			    m_LastException = new ProtocolException("Could not negotiate encryption algorithms");
			    throw m_LastException;
		    }

		    //Ciphers (Client->Server)
		    switch (m_Encryption) {
			    case EncryptionMethods.Blowfish:
				    b.PutString("blowfish-cbc");
				    break;
			    case EncryptionMethods.Des:
			    case EncryptionMethods.TripleDes:
				    b.PutString("3des-cbc");
				    break;
			    case EncryptionMethods.Aes128:
				    b.PutString("aes128-cbc");
				    break;
			    case EncryptionMethods.Aes192:
				    b.PutString("aes192-cbc");
				    break;
			    case EncryptionMethods.Aes256:
				    b.PutString("aes256-cbc");
				    break;
			    case EncryptionMethods.Aes:
				    b.PutString("aes128-cbc,aes192-cbc,aes256-cbc");
				    break;
			    default:
				    b.PutString("aes128-cbc,3des-cbc,blowfish-cbc,aes192-cbc,aes256-cbc");
				    break;
		    }

		    // The same list again for the server-to-client direction.
		    switch (m_Encryption) {
			    case EncryptionMethods.Blowfish:
				    b.PutString("blowfish-cbc");
				    break;
			    case EncryptionMethods.Des:
			    case EncryptionMethods.TripleDes:
				    b.PutString("3des-cbc");
				    break;
			    case EncryptionMethods.Aes128:
				    b.PutString("aes128-cbc");
				    break;
			    case EncryptionMethods.Aes192:
				    b.PutString("aes192-cbc");
				    break;
			    case EncryptionMethods.Aes256:
				    b.PutString("aes256-cbc");
				    break;
			    case EncryptionMethods.Aes:
				    b.PutString("aes128-cbc,aes192-cbc,aes256-cbc");
				    break;
			    default:
				    b.PutString("aes128-cbc,3des-cbc,blowfish-cbc,aes192-cbc,aes256-cbc");
				    break;
		    }

		    //MACs (Client->Server)
		    b.PutString("hmac-sha1,hmac-md5,none");
		    //MACs (Server->Client)
		    b.PutString("hmac-sha1,hmac-md5,none");
		    //Compression (Client->Server)
		    b.PutString("none,none");
		    //Compression (Server->Client)
		    b.PutString("none,none");
		    // Two empty language name-lists followed by zero bytes for the remaining fields.
		    b.PutInt(0);
		    b.PutInt(0);
		    b.PutInt(0);
		    b.PutByte(0);
		    data = b.Copy();
		    m_SSHPacket.OutgoingPacket.Append(ref data);
		    // Hash input so far: both identification lines, then the client KEXINIT and the
		    // server's, each as a length (payload plus one for the type byte), the type byte and
		    // the payload.
		    m_HashBufferCopy.Clear();

		    hankie = m_HashBuffer.Copy(0, m_HashBuffer.Length);
		    m_HashBufferCopy.Append(ref hankie);
		    hankie = null;
		    m_HashBufferCopy.PutInt(b.Length + 1);
		    m_HashBufferCopy.PutByte(SSH2_MSG_KEXINIT);
		    m_HashBufferCopy.Append(ref data);
		    data = null;
		    m_HashBufferCopy.PutInt(str.Length + 1);
		    m_HashBufferCopy.PutByte(SSH2_MSG_KEXINIT);
		    m_HashBufferCopy.Append(ref str);

		    byte[] arg = m_SSHPacket.Send();
		    SendPacket(ref arg);

		    // The DiffieHellman object is kept in m_DH because KexReply needs it to compute K from
		    // the server's f; m_e is the client public value sent here and later hashed as e.
		    m_DH = new DiffieHellman();
		    m_e = m_DH.CreateE(320);
		    m_SSHPacket.Start(SSH2_MSG_KEXDH_INIT);
		    DumpDebug("Startpacket SSH2_MSG_KEXDH_INIT\r\n");
		    m_SSHPacket.OutgoingPacket.PutBignum(m_e);
		    arg = m_SSHPacket.Send();

		    SendPacket(ref arg);
		    DumpDebug("KexInit:end\r\n");
	    }

	    private BigNum m_e;
	    private BigNum m_K;
	    private DiffieHellman m_DH;
	    
	    //Key Exchange Method 'diffie-hellman-group1-sha1'
	    private void KexReply()
	    {
		    // Handles KEXDH_REPLY: checks the host key fingerprint through FingerPrintEvent,
		    // computes the shared secret K, hashes the full exchange input into H, verifies the
		    // server's signature over H, derives keys, IVs and MAC keys, and sends NEWKEYS. The
		    // new algorithms stay in the pending slots until NewKeys switches to them.
		    DumpDebug("KexReply:start\r\n");
		    int keylen;
		    byte[] pubkey;
		    byte[] sig;
		    byte[] hash;
		    BigNum f;
		    byte[] keyblob;

		    keylen = (int)m_SSHPacket.IncomingPacket.GetInt();
		    pubkey = m_SSHPacket.IncomingPacket.GetBytes(keylen);
		    // A handler that sets Accept to false aborts the connection before any key is derived.
		    byte[] fprint = CheckHostKey(ref pubkey);
		    if (!FireFingerPrintEvent(ref fprint)) {
			    m_LastException = new ProtocolException("Server key fingerprint mismatch!");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }

		    f = m_SSHPacket.IncomingPacket.GetBignum();
		    keylen = (int)m_SSHPacket.IncomingPacket.GetInt();
		    sig = m_SSHPacket.IncomingPacket.GetBytes(keylen);
		    // K is computed on a copy so f itself stays unchanged for the hash input.
		    m_K = f.Copy();
		    m_DH.FindK(ref m_K);
		    // Appends host key blob, e, f and K to complete the exchange hash input; H is its
		    // SHA-1 digest.
		    m_HashBufferCopy.PutInt(pubkey.Length);
		    m_HashBufferCopy.Append(ref pubkey);
		    m_HashBufferCopy.PutBignum(m_e);
		    m_HashBufferCopy.PutBignum(f);
		    m_HashBufferCopy.PutBignum(m_K);
		    hash = CalcSHA(m_HashBufferCopy);
		    // Only the first exchange hash becomes the session id; later exchanges keep using it.
		    if (m_SessionID == null) {
			    m_SessionID = hash;
		    }
		    //verify signature
		    if (((SSH2Packet)m_SSHPacket).m_KEX == null) {
			    m_LastException = new ProtocolException("Key exchange algorithm not selected.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    // Loads the host public key from its blob and checks the signature over H; any
		    // failure, including exceptions while parsing, ends in the same ProtocolException.
		    SSH2Kex m_KEX;
		    Buffer bb;
		    try {
			    m_KEX = ((SSH2Packet)m_SSHPacket).m_KEX;
			    bb = new Buffer();
			    bb.Append(ref pubkey);
			    if (!m_KEX.FromSSHBlob(ref bb)) {
				    throw new ProtocolException("Server signature invalid");
			    }
			    if (!m_KEX.Verify(ref hash, ref sig)) {
				    throw new ProtocolException("Server signature does not match.");
			    }
		    } catch (Exception ex) {
			    throw new ProtocolException("Server signature does not match.");
		    }

		    //derive encryption and mac keys
		    SSH2Packet packet = (SSH2Packet)m_SSHPacket;
		    // DeriveKey returns 40 bytes; each value takes as many leading bytes as the cipher or
		    // MAC needs, and a need above 40 fails. The ids used are 67 for the client-to-server
		    // key, 68 for the server-to-client key, 65 and 66 for the two IVs, 69 and 70 for the
		    // two MAC keys.
		    keyblob = DeriveKey(ref hash, ref m_SessionID, 67);
		    if (packet.m_newCScipher.KeyLen > keyblob.Length) {
			    m_LastException = new ProtocolException("CScipher derived key too short");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    pubkey = new byte[packet.m_newCScipher.KeyLen];
		    Array.Copy(keyblob, 0, pubkey, 0, pubkey.Length);
		    packet.m_newCScipher.SetKey(pubkey);

		    keyblob = DeriveKey(ref hash, ref m_SessionID, 68);
		    if (packet.m_newSCcipher.KeyLen > keyblob.Length) {
			    m_LastException = new ProtocolException("SCcipher derived key too short");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    pubkey = new byte[packet.m_newSCcipher.KeyLen];
		    Array.Copy(keyblob, 0, pubkey, 0, pubkey.Length);
		    packet.m_newSCcipher.SetKey(pubkey);

		    keyblob = DeriveKey(ref hash, ref m_SessionID, 65);
		    if (packet.m_newCScipher.BlockSize > keyblob.Length) {
			    m_LastException = new ProtocolException("CScipher derived iv too short");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    pubkey = new byte[packet.m_newCScipher.BlockSize];
		    Array.Copy(keyblob, 0, pubkey, 0, pubkey.Length);
		    packet.m_newCScipher.SetIV(pubkey);

		    keyblob = DeriveKey(ref hash, ref m_SessionID, 66);
		    if (packet.m_newSCcipher.BlockSize > keyblob.Length) {
			    m_LastException = new ProtocolException("SCcipher derived iv too short");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    pubkey = new byte[packet.m_newSCcipher.BlockSize];
		    Array.Copy(keyblob, 0, pubkey, 0, pubkey.Length);
		    packet.m_newSCcipher.SetIV(pubkey);

		    keyblob = DeriveKey(ref hash, ref m_SessionID, 69);
		    if (packet.m_newCSmac.KeyLen > keyblob.Length) {
			    m_LastException = new ProtocolException("CScipher derived mac too short");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    pubkey = new byte[packet.m_newCSmac.KeyLen];
		    Array.Copy(keyblob, 0, pubkey, 0, pubkey.Length);
		    packet.m_newCSmac.SetKey(pubkey);

		    keyblob = DeriveKey(ref hash, ref m_SessionID, 70);
		    if (packet.m_newSCmac.KeyLen > keyblob.Length) {
			    m_LastException = new ProtocolException("SCcipher derived mac too short");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    pubkey = new byte[packet.m_newSCmac.KeyLen];
		    Array.Copy(keyblob, 0, pubkey, 0, pubkey.Length);
		    packet.m_newSCmac.SetKey(pubkey);

		    // NEWKEYS tells the server the client will use the new keys; the server's own NEWKEYS
		    // arrives through NewKeys.
		    m_SSHPacket.Start(SSH2_MSG_NEWKEYS);
		    DumpDebug("Startpacket SSH2_MSG_NEWKEYS\r\n");
		    byte[] Data = m_SSHPacket.Send();
		    SendPacket(ref Data);
		    DumpDebug("KexInit:end\r\n");
	    }

	    /// <summary>
	    /// SHA-1 of a slice of an array; the overloads below hash a whole array or a Buffer's
	    /// contents.
	    /// </summary>
	    internal static byte[] CalcSHA(ref byte[] buf, int start, int len)
	    {
		    SHA1CryptoServiceProvider hash = new SHA1CryptoServiceProvider();
		    return hash.ComputeHash(buf, start, len);
	    }
	    internal static byte[] CalcSHA(ref byte[] buf)
	    {

		    SHA1CryptoServiceProvider hash = new SHA1CryptoServiceProvider();
		    return hash.ComputeHash(buf);
	    }

	    internal static byte[] CalcSHA(Buffer buf)
	    {
		    byte[] Data = buf.GetBytes(buf.Length);
		    return CalcSHA(ref Data);
	    }

	    /// <summary>
	    /// Builds 40 bytes as SHA-1(K, H, id byte, session id) followed by SHA-1(K, H, first
	    /// block). The second block extends the material for algorithms needing more than 20 bytes,
	    /// for example a 32-byte key takes all 20 of the first block and 12 of the second.
	    /// </summary>
	    private byte[] DeriveKey(ref byte[] hash, ref byte[] sessid, int id)
	    {
		    Buffer b = new Buffer();
		    b.PutBignum(m_K);
		    b.Append(ref hash);
		    b.Append((byte)id);
		    b.Append(ref sessid);
		    byte[] key = CalcSHA(b);
		    b.Clear();
		    b.PutBignum(m_K);
		    b.Append(ref hash);
		    b.Append(ref key, 0, 20);
		    byte[] key1 = CalcSHA(b);
		    byte[] finalkeyarray = new byte[key.Length + key1.Length];
		    System.Array.Copy(key, 0, finalkeyarray, 0, key.Length);
		    System.Array.Copy(key1, 0, finalkeyarray, key.Length, key1.Length);
		    return finalkeyarray;
	    }

	    /// <summary>
	    /// On the server's NEWKEYS the pending ciphers and MACs become active and the pending slots
	    /// are cleared for the next exchange. CryptoInformationEvent may refuse the negotiated
	    /// algorithms, which disconnects. After the first exchange the user-auth service is
	    /// requested; its SERVICE_ACCEPT then starts SendAuth.
	    /// </summary>
	    private void NewKeys()
	    {

		    DumpDebug("NewKeys:start\r\n");
		    SSH2Packet packet = (SSH2Packet)m_SSHPacket;
		    packet.m_CScipher = packet.m_newCScipher;
		    packet.m_newCScipher = null;
		    packet.m_SCcipher = packet.m_newSCcipher;
		    packet.m_newSCcipher = null;
		    packet.m_CSmac = packet.m_newCSmac;
		    packet.m_newCSmac = null;
		    packet.m_SCmac = packet.m_newSCmac;
		    packet.m_newSCmac = null;
		    if (!FireCryptoInformationEvent("SSH2", m_RemoteIdentification, packet.m_SCcipher.Name, packet.m_CScipher.Name, packet.m_KEX.Name)) {
			    Disconnect();
			    return;
		    }
		    //let's start using it...
		    packet.CipherActive = true;

		    // Later key exchanges reach this point with m_FirstKex false and request nothing.
		    if (m_FirstKex) {
			    m_SSHPacket.Start(SSH2_MSG_SERVICE_REQUEST);
			    DumpDebug("Startpacket SSH2_MSG_SERVICE_REQUEST\r\n");
			    m_SSHPacket.OutgoingPacket.PutString("ssh-userauth");
			    byte[] Temp = m_SSHPacket.Send();
			    SendPacket(ref Temp);
		    }
		    m_FirstKex = false;
		    DumpDebug("NewKeys:end\r\n");
	    }

	    /// <summary>
	    /// Answers PK_OK with the signed publickey request. The signed data starts with the session
	    /// id (length-prefixed unless the old-session-id quirk is set) and the request type byte;
	    /// after signing that prefix is consumed so the packet body holds just the request fields
	    /// and signature. Example: without the quirk 4 + 20 + 1 = 25 bytes are dropped, with it 20
	    /// + 1 = 21. Any error, a key name mismatch included, is handled as a failure and moves on
	    /// to the next method.
	    /// </summary>
	    private void SendPrivSignature()
	    {
		    try {
			    string pka;
			    int len;
			    byte[] pk;
			    pka = m_SSHPacket.IncomingPacket.GetString();
			    if (pka != m_Key.m_Key.Name) {
				    throw new Exception("");
			    }
			    len = (int)m_SSHPacket.IncomingPacket.GetInt();
			    pk = m_SSHPacket.IncomingPacket.GetBytes(len); //pub key blob
			    Buffer b = new Buffer();
			    b.Append(ref pk, 0, len);

			    Buffer signbuf = new Buffer();
			    m_SSHPacket.Start(SSH2_MSG_USERAUTH_REQUEST);
			    if ((m_DataFellows & SSH_OLD_SESSIONID) == 0) {
				    signbuf.PutInt(20); //m_SessionID.Length
			    }
			    // A 20-byte session id is assumed, the size of a SHA-1 digest.
			    signbuf.Append(ref m_SessionID, 0, 20); //m_SessionID.Length
			    signbuf.PutByte(SSH2_MSG_USERAUTH_REQUEST);
			    signbuf.PutString(m_Login);
			    signbuf.PutString("ssh-connection");
			    signbuf.PutString("publickey");
			    signbuf.PutByte(1); //TRUE
			    signbuf.PutString(m_Key.m_Key.Name);
			    Buffer c = m_Key.m_Key.ToSSHBlob();
			    signbuf.PutInt(c.Length);
			    signbuf.Append(ref c.buff, c.start, c.length);
			    byte[] signature = m_Key.m_Key.Sign(ref signbuf.buff, 0, signbuf.Length, m_DataFellows);
			    signbuf.PutInt(signature.Length);
			    signbuf.Append(ref signature, 0, signature.Length);
			    if ((m_DataFellows & SSH_OLD_SESSIONID) > 0) {
				    signbuf.Consume(1 + 20);
				    // SSH_MSG_USERAUTH_REQUEST + Session.Length
			    } else {
				    signbuf.Consume(1 + 24);
				    // SSH_MSG_USERAUTH_REQUEST + Session.Length + uint32
			    }
			    m_SSHPacket.OutgoingPacket.Append(ref signbuf.buff, signbuf.start, signbuf.Length);
			    byte[] Temp = m_SSHPacket.Send();
			    SendPacket(ref Temp);
			    Temp = null;
		    } catch (Exception ex) {
			    //if there were a failure, go to next step
			    CheckUserAuth(SSH2_MSG_USERAUTH_FAILURE);
			}
	    }

	    /// <summary>
	    /// Answers a keyboard-interactive info request: name, instruction and language are read and
	    /// dropped, then each prompt and its echo byte are read and answered with the next line
	    /// from m_Passwrd, or with its remaining bytes as a length-prefixed string when GetNextLine
	    /// returns null.
	    /// </summary>
	    private void SendKeyboardAuthResponse()
	    {
		    string str;
		    long cnt;
		    str = m_SSHPacket.IncomingPacket.GetString();
		    str = m_SSHPacket.IncomingPacket.GetString();
		    str = m_SSHPacket.IncomingPacket.GetString();
		    cnt = m_SSHPacket.IncomingPacket.GetInt();
		    m_SSHPacket.Start(SSH2_MSG_USERAUTH_INFO_RESPONSE);
		    m_SSHPacket.OutgoingPacket.PutInt(cnt);
		    int j;
		    long i;
		    for (i = 0; i < cnt; i++) {
			    str = m_SSHPacket.IncomingPacket.GetString();
			    j = m_SSHPacket.IncomingPacket.GetByte();
			    str = m_Passwrd.GetNextLine();
			    if (str != null) {
				    m_SSHPacket.OutgoingPacket.PutString(str);
			    } else {
				    m_SSHPacket.OutgoingPacket.PutInt(m_Passwrd.Length);
				    for (j = 0; j < m_Passwrd.Length; j++) {
					    m_SSHPacket.OutgoingPacket.PutByte(m_Passwrd.buff[m_Passwrd.start + j]);
				    }
			    }
		    }
		    byte[] Temp = m_SSHPacket.Send();
		    SendPacket(ref Temp);
		    Temp = null;
	    }

	    /// <summary>
	    /// Sends the next authentication attempt in a fixed order: none, publickey query, password,
	    /// keyboard-interactive. Each attempt clears its own flag; when nothing is left,
	    /// CheckUserAuth's failure path throws an AuthorizationException.
	    /// </summary>
	    private void SendAuth()
	    {
		    DumpDebug("SendAuth:start\r\n");
		    m_SSHPacket.Start(SSH2_MSG_USERAUTH_REQUEST);
		    m_SSHPacket.OutgoingPacket.PutString(m_Login);
		    m_SSHPacket.OutgoingPacket.PutString("ssh-connection");
		    Buffer b;
		    // none goes first so that the failure reply tells which methods the server allows.
		    if (m_CanNone) {
			    m_CanNone = false;
			    DumpDebug("SendAuth:trying 'none'\r\n");
			    m_SSHPacket.OutgoingPacket.PutString("none");
		    } else if (m_CanPubKey) {
			    m_IsPubKeyAuth = true;
			    m_CanPubKey = false;
			    DumpDebug("SendAuth:trying pubkey\r\n");
			    m_SSHPacket.OutgoingPacket.PutString("publickey");
			    // The false flag makes this a query without signature; a server that would accept
			    // the key replies with type 60.
			    m_SSHPacket.OutgoingPacket.PutByte((byte)0);
			    m_SSHPacket.OutgoingPacket.PutString(m_Key.m_Key.Name);
			    b = m_Key.m_Key.ToSSHBlob();
			    m_SSHPacket.OutgoingPacket.PutInt(b.Length);
			    m_SSHPacket.OutgoingPacket.Append(ref b.buff, b.start, b.length);
			    b = null;
		    } else if (m_CanPass) {
			    m_CanPass = false;
			    DumpDebug("SendAuth:trying password\r\n");
			    m_SSHPacket.OutgoingPacket.PutString("password");
			    m_SSHPacket.OutgoingPacket.PutByte((byte)0);
			    m_SSHPacket.OutgoingPacket.PutString(m_Password);
		    } else if (m_CanKeyboardInteractive) {
			    m_IsPubKeyAuth = false;
			    m_CanKeyboardInteractive = false;
			    // Password plus a terminating zero byte is staged for SendKeyboardAuthResponse.
			    m_Passwrd.Clear();
			    m_Passwrd.Append(m_Password);
			    m_Passwrd.Append((byte)0);
			    m_SSHPacket.OutgoingPacket.PutString("keyboard-interactive");
			    m_SSHPacket.OutgoingPacket.PutString("");
			    m_SSHPacket.OutgoingPacket.PutString("");
		    } else {
			    CheckUserAuth(SSH2_MSG_USERAUTH_FAILURE);
			    return;
		    }
		    byte[] Temp = m_SSHPacket.Send();
		    SendPacket(ref Temp);
		    Temp = null;
		    DumpDebug("SendAuth:end\r\n");
	    }

	    /// <summary>
	    /// Success opens a session channel; a banner is read and dropped; a failure is parsed for
	    /// allowed methods only the first time, then the next enabled method is tried or, when none
	    /// remains, an AuthorizationException is thrown.
	    /// </summary>
	    private void CheckUserAuth(int type)
	    {
		    DumpDebug("CheckUserAuth:start\r\n");
		    if (type == SSH2_MSG_USERAUTH_SUCCESS) {
			    m_SSHPacket.Start(SSH2_MSG_CHANNEL_OPEN);
			    m_SSHPacket.OutgoingPacket.PutString("session");
			    // Client channel number 0, window LOCALWINDOWSIZE and max packet LOCALMAXPACKET.
			    m_SSHPacket.OutgoingPacket.PutInt(0);
			    m_SSHPacket.OutgoingPacket.PutInt(LOCALWINDOWSIZE);
			    m_SSHPacket.OutgoingPacket.PutInt(LOCALMAXPACKET);
			    byte[] Temp = m_SSHPacket.Send();
			    SendPacket(ref Temp);
			    Temp = null;
		    } else if (type == SSH2_MSG_USERAUTH_BANNER) {
			    lock (this) {
				    m_SSHPacket.IncomingPacket.GetString();
			    }
		    } else {
			    try {
				    if (m_authserviceloop == 0) {
					    // The server's list is matched by substring; for example
					    // publickey,password with m_Authentication Both enables both methods,
					    // while Password alone enables only password and keyboard-interactive if
					    // listed.
					    string methods = "," + m_SSHPacket.IncomingPacket.GetString();
					    if (methods.IndexOf("password") >= 0) {
						    if (m_Authentication == Authentications.Both | m_Authentication == Authentications.Password) {
							    m_CanPass = true;
						    }
					    }
					    if (methods.IndexOf("keyboard-interactive") >= 0) {
						    if (m_Authentication == Authentications.Both | m_Authentication == Authentications.Password) {
							    m_CanKeyboardInteractive = true;
						    }
					    }
					    if (methods.IndexOf("publickey") >= 0) {
						    if (m_Authentication == Authentications.Both | m_Authentication == Authentications.PubKey) {
							    m_CanPubKey = true;
						    }
					    }
				    }
				    m_authserviceloop = 1;
				    if (m_CanPass | m_CanNone | m_CanPubKey | m_CanKeyboardInteractive) {
					    SendAuth();
					    return;
				    }
			    } catch (Exception ex) {
			    }
			    // Also reached when parsing the failure reply throws.
			    m_LastException = new AuthorizationException("Authentication with the server failed.");
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw m_LastException;
		    }
		    DumpDebug("CheckUserAuth:end\r\n");
	    }

	    /// <summary>
	    /// Reads CHANNEL_OPEN_CONFIRMATION: the client's own channel number is skipped, then the
	    /// server's channel number, initial window and maximum packet are stored for _Send.
	    /// </summary>
	    private void SendChanRequest()
	    {
		    DumpDebug("SendChanRequest:start\r\n");
		    m_SSHPacket.IncomingPacket.GetInt();
		    m_RemoteChan = (int)m_SSHPacket.IncomingPacket.GetInt();
		    m_RemoteWindowSize = m_SSHPacket.IncomingPacket.GetInt();
		    m_RemoteMaxPacket = m_SSHPacket.IncomingPacket.GetInt();
		    DumpDebug("SendChanRequest:end\r\n");
	    }

	    /// <summary>
	    /// Moves channel setup one step per call according to m_State: from Handshaking or
	    /// ChanNegotiating it requests the sftp subsystem with want-reply set, in ChanFxpInit it
	    /// sends FXP_INIT, and in ChanOpening, set when the first SFTP packet arrives, the session
	    /// becomes usable, ConnectedEvent is raised and a blocked Connect returns.
	    /// </summary>
	    private void StartShell()
	    {
		    DumpDebug("StartShell:start\r\n");
		    switch (m_State) {
			    case ExtendedStates.Handshaking:
			    case ExtendedStates.ChanNegotiating:
				    m_SSHPacket.Start(SSH2_MSG_CHANNEL_REQUEST);
				    DumpDebug("Startpacket SSH2_MSG_CHANNEL_REQUEST\r\n");
				    m_SSHPacket.OutgoingPacket.PutInt(m_RemoteChan);
				    m_SSHPacket.OutgoingPacket.PutString("subsystem");
				    m_SSHPacket.OutgoingPacket.PutByte((byte)1);
				    m_SSHPacket.OutgoingPacket.PutString("sftp");
				    m_State = ExtendedStates.ChanFxpInit;
				    SetState(SftpStateTypes.Connecting);
				    byte[] Data = m_SSHPacket.Send();
				    SendPacket(ref Data);
				    break;
			    case ExtendedStates.ChanFxpInit:
				    SftpPacket p = SftpStart(SFTP_FXP_INIT);
				    // The FXP_INIT payload is the client's SFTP protocol version, 3.
				    p.Data.PutInt(3);
				    Send(p);
				    m_State = ExtendedStates.ChanFxpInit;
				    break;
			    case ExtendedStates.ChanOpening:
				    m_State = ExtendedStates.ChanOpened;
				    Random rnd = new System.Random();
				    // The request id sequence starts at a random value for each connection.
				    m_SftpReqId = rnd.Next();
				    SetState(SftpStateTypes.Idle);
				    FireConnectedEvent(null);
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    break;
			    case ExtendedStates.ChanOpened:
			    case ExtendedStates.Connected:
			    case ExtendedStates.ChanClosed:
				    break;
		    }
		    DumpDebug("StartShell:end\r\n");
	    }
	    
	    /// <summary>
	    /// Adds the server's window increment, then sends any data that was waiting for window
	    /// space.
	    /// </summary>
	    private void AdjustWindowSize()
	    {
		    DumpDebug("AdjustWindowsSize:start\r\n");
		    try {
			    m_SSHPacket.IncomingPacket.GetInt();
			    m_RemoteWindowSize += (int)m_SSHPacket.IncomingPacket.GetInt();
		    } catch (Exception ex) {
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    throw ex;
		    }
		    DumpDebug("AdjustWindowSize:end\r\n");
		    _Send();
	    }
	    
	    /// <summary>
	    /// Server channel requests are not supported: when want-reply is set a CHANNEL_FAILURE is
	    /// returned, otherwise the request is dropped.
	    /// </summary>
	    private void ReceiveChannelRequest()
	    {
		    DumpDebug("ReceiveChannelRequest:start\r\n");
		    m_SSHPacket.IncomingPacket.GetInt();
		    m_SSHPacket.IncomingPacket.GetString();
		    if (m_SSHPacket.IncomingPacket.GetByte() != 0) {
			    m_SSHPacket.Start(SSH2_MSG_CHANNEL_FAILURE);
			    m_SSHPacket.OutgoingPacket.PutInt(m_RemoteChan);
			    byte[] Temp = m_SSHPacket.Send();
			    SendPacket(ref Temp);
			    Temp = null;
		    }
		    DumpDebug("ReceiveChannelRequest:end\r\n");
	    }
	    
	    private bool m_Aborted = false;

	    /// <summary>
	    /// Takes the bytes from CHANNEL_DATA and charges them to the local window; when less than
	    /// LOCALMAXPACKET remains it sends a window adjust that refills it to LOCALWINDOWSIZE.
	    /// Example: 65535 - 33000 = 32535 &lt; 32768, so 33000 is granted back. The bytes then go
	    /// to PlainInbuf for SFTP parsing.
	    /// </summary>
	    private void ReceiveChannelData()
	    {
		    DumpDebug("ReceiveChannelData:start\r\n");
		    int j;
		    byte[] Data;

		    m_SSHPacket.IncomingPacket.GetInt();
		    j = (int)m_SSHPacket.IncomingPacket.GetInt();
		    Data = m_SSHPacket.IncomingPacket.GetBytes(j);
		    m_LocalWindowSize -= j;
		    if (m_LocalWindowSize < LOCALMAXPACKET) {
			    m_SSHPacket.Start(SSH2_MSG_CHANNEL_WINDOW_ADJUST);
			    DumpDebug("Startpacket SSH2_MSG_CHANNEL_WINDOW_ADJUST\r\n");
			    m_SSHPacket.OutgoingPacket.PutInt(m_RemoteChan);
			    m_SSHPacket.OutgoingPacket.PutInt(LOCALWINDOWSIZE - m_LocalWindowSize);
			    byte[] Adjust = m_SSHPacket.Send();
			    SendPacket(ref Adjust);
			    m_LocalWindowSize = LOCALWINDOWSIZE;
		    }
		    PlainInbuf.Append(ref Data);
		    DumpDebug("ReceiveChannelData:entering Receive loop, inbuf = " + PlainInbuf.Length + "\r\n");
		    ReceiveChannelDataLoop();
	    }

	    /// <summary>
	    /// Cuts PlainInbuf into SFTP packets while SftpReceive makes progress; a packet whose body
	    /// is complete (NeedMore 0) is dispatched. The first packet after FXP_INIT moves the
	    /// session from ChanFxpInit to open.
	    /// </summary>
	    private void ReceiveChannelDataLoop()
	    {
		    while (PlainInbuf.Length > 0 && SftpReceive(ref PlainInbuf.buff, PlainInbuf.start, PlainInbuf.Length)) {
			    if (m_State == ExtendedStates.ChanFxpInit) {
				    m_State = ExtendedStates.ChanOpening;
				    StartShell();
			    }

			    DumpDebug("ReceiveChannelData:packet.NeedMore = " + m_SPacket.NeedMore + "\r\n");
			    if (m_SPacket.NeedMore == 0) {
				    SftpOnReceive(m_SPacket);
			    }
		    }
		    DumpDebug("ReceiveChannelData:end\r\n");
	    }
	    
	    /// <summary>
	    /// Starts an outgoing SFTP packet with four placeholder bytes for the length and then the
	    /// type byte; callers append fields and pass the packet to Send(SftpPacket).
	    /// </summary>
	    internal SftpPacket SftpStart(byte type)
	    {
		    SftpPacket sp = new SolvaFen.Protocols.SFTP.SftpPacket();
		    sp.Length = 0;
		    sp.Type = type;
		    sp.Data = new Buffer();
		    sp.Data.Append("    ");
		    sp.Data.PutByte(type);
		    return sp;
	    }
	    
	    /// <summary>
	    /// Writes the length of everything after the length field into the placeholder and queues
	    /// the packet as channel data. Example: FXP_INIT is 4 + 1 + 4 = 9 bytes, so the length
	    /// field is 5.
	    /// </summary>
	    internal void Send(SftpPacket sp)
	    {
		    sp.Length = sp.Data.Length - 4;
		    BitTransform.Put32Bit(sp.Length, sp.Data.buff, 0);
		    Send(ref sp.Data.buff, 0, sp.Length + 4);
		    if (m_RemoteWindowSize < 0) {
			    m_RemoteWindowSize = 0;
		    }
	    }
	    
	    private SftpPacket m_SPacket;
	    
	    /// <summary>
	    /// Feeds bytes from PlainInbuf into m_SPacket and consumes what it used. A new packet reads
	    /// the 4-byte length and type byte, then copies up to the rest of the body; an unfinished
	    /// packet takes up to NeedMore more. Returns false when a new packet cannot start (fewer
	    /// than 5 bytes, or length 0). Example: length 9 with 20 bytes available copies 8 body
	    /// bytes and consumes 13; with 10 available it copies 5, consumes 10, and the next call
	    /// fills the remaining 3.
	    /// </summary>
	    internal bool SftpReceive(ref byte[] data, int start, int len)
	    {
		    // A finished packet is dropped so the next bytes start a new one.
		    if (m_SPacket != null && m_SPacket.NeedMore == 0) {
			    m_SPacket = null;
		    }
		    if (m_SPacket != null && m_SPacket.NeedMore != 0) {
			    if (len > m_SPacket.NeedMore) {
				    len = (int)m_SPacket.NeedMore;
			    }
			    m_SPacket.Data.Append(ref data, start, len);
			    m_SPacket.NeedMore -= len;
			    PlainInbuf.Consume(len);
		    } else {
			    m_SPacket = new SftpPacket();
			    m_SPacket.Length = (int)BitTransform.Get32Bit(data, start);
			    if (m_SPacket.Length > 0) {
				    if (len < 5) {
					    return false;
				    }
				    m_SPacket.Type = (byte)data[start + 4];
				    m_SPacket.NeedMore = m_SPacket.Length - 1;
				    if (len > m_SPacket.NeedMore + 5) {
					    len = (int)(m_SPacket.NeedMore + 5);
				    }
				    m_SPacket.Data.Append(ref data, 5 + start, len - 5);
				    m_SPacket.NeedMore -= len - 5;
				    PlainInbuf.Consume((int)(m_SPacket.Length - m_SPacket.NeedMore + 4));
			    } else {
				    return false;
			    }
		    }

		    return true;
	    }

	    /// <summary>
	    /// Text for SFTP status codes 0 to 8; any other code reads as unknown.
	    /// </summary>
	    private string SFTPStatusText(int message)
	    {
		    string text = "";
		    switch (message) {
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
	    /// Ends the current operation with a ServerException built from an SFTP status code: closes
	    /// a local file this class opened, resets the handle and raises DoneEvent before releasing
	    /// the waiter.
	    /// </summary>
	    internal void ShowStatusError(int i)
	    {
		    SetState(SftpStateTypes.Idle);
		    if (m_Handle.LocalHandle != null) {
			    if (!m_Handle.LocalFileIsRemoteStream) {
				    m_Handle.LocalHandle.Close();
			    }
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    string text = "Server returned an error: " + SFTPStatusText(i);
		    SetState(SftpStateTypes.Idle);
		    m_LastException = new ServerException(text);
		    FireDoneEvent(m_LastException);
		    if (m_Done != null) {
			    m_Done.Set();
		    }
	    }

	    /// <summary>
	    /// Routes a complete SFTP packet to the handler for the outstanding request in m_SftpState.
	    /// A STATUS reply is read first: the request id is skipped and the code kept in message. A
	    /// non-zero code ends the operation here, except end-of-file during a listing and errors
	    /// during an upload's permission checks, which the state handlers deal with.
	    /// </summary>
	    internal void SftpOnReceive(SftpPacket sp)
	    {
		    if (sp.Type == SFTP_FXP_VERSION) {
			    return;
		    }
		    int message = 0;
		    if (sp.Type == SFTP_FXP_STATUS) {
			    sp.Data.GetInt();
			    message = (int)sp.Data.GetInt();
			    // During an upload each STATUS answers one FXP_WRITE.
			    if (m_SftpState == SftpStates.SftpStateSendFile && m_SendFileStatusCounter > 0) {
				    m_SendFileStatusCounter--;
			    }
			    if (message == 1 && m_SftpState == SftpStates.SftpStateListDir) {
			    } else if (message != 0) {
				    // An error passes through only when the state is CheckPermissions during an
				    // upload, or CheckPermissionsAgain; every other state, and CheckPermissions
				    // during a download, ends the operation with the error.
				    if (m_SftpState == SftpStates.SftpStateCheckPermissions && m_LastState != SftpStateTypes.SendingFile || m_SftpState != SftpStates.SftpStateCheckPermissions && m_SftpState != SftpStates.SftpStateCheckPermissionsAgain) {
					    ShowStatusError(message);
					    return;
				    }
			    }
		    }

		    switch (m_SftpState) {
			    case SftpStates.SftpStateCheckPermissions:
			    case SftpStates.SftpStateCheckPermissionsAgain:
				    DoneGetPermissions(message);
				    break;
			    case SftpStates.SftpStateOpenHandle:
				    DoneOpenFile(message);
				    break;
			    case SftpStates.SftpStateSendFile:
				    // Do not call SendFile recursively
				    while (m_SftpState == SftpStates.SftpStateSendFile && m_RemoteWindowSize > 0) {
					    // Keeps issuing writes while the server window has room; SendFile returns
					    // false when no more should be sent until the next status arrives.
					    if (!SendFile()) {
						    break;
					    }
				    }
				    break;
			    case SftpStates.SftpStateCloseFile:
				    DoneCloseFile();
				    break;
			    case SftpStates.SftpStateReceiveFile:
				    ReceiveFile(sp);
				    break;
			    case SftpStates.SftpStateRealPath:
				    DoneRealPath();
				    break;
			    case SftpStates.SftpStateOpenDir:
				    DoneOpenFile(message);
				    break;
			    case SftpStates.SftpStateListDir:
				    ListDir(message);
				    break;

			    case SftpStates.SftpStateGetAttributes:
				    DoneGetAttributes();
				    break;
			    case SftpStates.SftpStateSetAttributes:
				    DoneSetAttributes(sp, message);
				    break;
			    case SftpStates.SftpStateMakeDir:
			    case SftpStates.SftpStateRemoveDir:
			    case SftpStates.SftpStateRenameDirFile:
			    case SftpStates.SftpStateDeleteFile:
				    DoneGeneralMethod();
				    break;

			    default:
				    break;
		    }
	    }

	    /// <summary>
	    /// Sets m_Aborted, which transfers check at their next step; during the connect phase a
	    /// blocked Connect is released at once.
	    /// </summary>
	    internal void Abort()
	    {
		    m_Aborted = true;
		    if (m_State == ExtendedStates.Connecting) {
			    if (m_Done != null) {
				    m_Done.Set();
			    }
		    }
	    }

	    /// <summary>
	    /// Throws unless the channel is open and no operation is marked busy.
	    /// </summary>
	    internal void AssumeIdleState()
	    {
		    if (m_State < ExtendedStates.ChanOpened) {
			    m_LastException = new InvalidStateException("Invalid state. Not connected.");
			    throw m_LastException;
		    }
		    if (m_State != ExtendedStates.ChanOpened || m_SftpStateType != SftpStateTypes.Idle) {
			    m_LastException = new InvalidStateException("Invalid state. Component busy.");
			    throw m_LastException;
		    }
	    }
	    
	    /// <summary>
	    /// Sends FXP_MKDIR for m_RemotePath; the status reply goes to DoneGeneralMethod. The same
	    /// pattern, check idle, set Executing and m_SftpState, send, then wait in blocking mode, is
	    /// used by RemoveDir, DeleteFile, Rename, RealPath, OpenDir and GetAttributes.
	    /// </summary>
	    internal void MakeDir()
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_MKDIR);
		    m_SftpState = SftpStates.SftpStateMakeDir;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    // Zero attribute flags: no attribute fields follow.
		    sp.Data.PutInt(0); //no attributes
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void MakeDir(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    MakeDir();
	    }
	    
	    /// <summary>
	    /// Sends FXP_RMDIR for m_RemotePath; completion goes through DoneGeneralMethod.
	    /// </summary>
	    internal void RemoveDir()
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_RMDIR);
		    m_SftpState = SftpStates.SftpStateRemoveDir;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void RemoveDir(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    RemoveDir();
	    }
	    
	    /// <summary>
	    /// Sends FXP_REMOVE for m_RemotePath; completion goes through DoneGeneralMethod.
	    /// </summary>
	    internal void DeleteFile()
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_REMOVE);
		    m_SftpState = SftpStates.SftpStateDeleteFile;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void DeleteFile(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    DeleteFile();
	    }
	    
	    /// <summary>
	    /// Arguments are new path then old path; the request carries the old path first.
	    /// </summary>
	    internal void Rename(string NewRemotePath, string OldRemotePath)
	    {
		    m_RemotePath = OldRemotePath;
		    Rename(NewRemotePath);
	    }
	    
	    internal void Rename(string NewRemotePath)
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_RENAME);
		    m_SftpState = SftpStates.SftpStateRenameDirFile;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    sp.Data.PutUnicodeString(NewRemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }

	    /// <summary>
	    /// Sends FXP_REALPATH; DoneRealPath writes the result to the stream in m_Handle when one is
	    /// set, otherwise raises ListItemsEvent.
	    /// </summary>
	    internal void RealPath()
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_REALPATH);
		    m_SftpState = SftpStates.SftpStateRealPath;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void RealPath(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    RealPath();
	    }
	    
	    internal void RealPath(string RemotePath, Stream OutStream)
	    {
		    m_RemotePath = RemotePath;
		    RealPath(OutStream);
	    }
	    
	    /// <summary>
	    /// The caller's stream receives the resolved path; DoneRealPath drops the reference after
	    /// writing without closing it.
	    /// </summary>
	    internal void RealPath(Stream OutStream)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = OutStream;
		    RealPath();
	    }
	    
	    /// <summary>
	    /// Listing output goes to OutStream, which is marked as caller-owned so this class never
	    /// closes it.
	    /// </summary>
	    internal void ListDir(string RemotePath, Stream OutStream)
	    {
		    m_RemotePath = RemotePath;
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = OutStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    ListDir(ListDirTypes.Long);
	    }
	    
	    internal void ListDir(Stream OutStream)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = OutStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    ListDir(ListDirTypes.Long);
	    }
	    
	    internal void ListDir(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    ListDir(ListDirTypes.Long);
	    }
	    
	    internal void ListAttributes(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    ListDir(ListDirTypes.Attributes);
	    }
	    
	    internal void ListNames(string RemotePath, Stream OutStream)
	    {
		    m_RemotePath = RemotePath;
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = OutStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    ListDir(ListDirTypes.Short);
	    }
	    
	    internal void ListNames(Stream OutStream)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = OutStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    ListDir(ListDirTypes.Short);
	    }
	    
	    internal void ListNames(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    ListDir(ListDirTypes.Short);
	    }
	    
	    /// <summary>
	    /// Records the output form and opens the directory; the listing then runs through
	    /// DoneOpenFile and ListDir(int).
	    /// </summary>
	    internal void ListDir(ListDirTypes fulldir)
	    {
		    m_FullDir = fulldir;
		    m_Aborted = false;
		    OpenDir();
	    }
	    
	    /// <summary>
	    /// Sends FXP_OPENDIR; the handle reply reaches DoneOpenFile, which starts reading entries.
	    /// </summary>
	    internal void OpenDir()
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_OPENDIR);
		    m_SftpState = SftpStates.SftpStateOpenDir;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void GetAttributes()
	    {
		    GetAttributes(false);
	    }
	    
	    internal void GetAttributes(string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    GetAttributes(false);
	    }
	    
	    /// <summary>
	    /// FXP_STAT follows symbolic links, FXP_LSTAT describes the link itself; the path is kept
	    /// in GetAttributesName for AttributesEvent.
	    /// </summary>
	    internal void GetAttributes(bool FollowSymLink)
	    {
		    AssumeIdleState();
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp;
		    if (FollowSymLink) {
			    sp = SftpStart(SFTP_FXP_STAT);
		    } else {
			    sp = SftpStart(SFTP_FXP_LSTAT);
		    }
		    m_SftpState = SftpStates.SftpStateGetAttributes;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    GetAttributesName = m_RemotePath;
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void GetAttributes(string RemotePath, bool FollowSymLink)
	    {
		    AssumeIdleState();
		    m_RemotePath = RemotePath;
		    GetAttributes(FollowSymLink);
	    }
	    
	    internal void SetAttributes(string RemotePath, ulong Size)
	    {
		    m_RemotePath = RemotePath;
		    SetAttributes(Size);
	    }
	    
	    /// <summary>
	    /// Size-only change; each single-attribute overload starts from an empty handle and sets
	    /// exactly one flag.
	    /// </summary>
	    internal void SetAttributes(ulong Size)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.Attrs.SizeLo = Size;
		    m_Handle.Attrs.Flags = SFTP_FILEXFER_ATTR_SIZE;
		    SetAttributes();
	    }
	    
	    internal void SetAttributes(string RemotePath, long Permissions)
	    {
		    m_RemotePath = RemotePath;
		    SetAttributes(Permissions);
	    }
	    
	    internal void SetAttributes(long Permissions)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.Attrs.Permissions = (ulong)Permissions;
		    m_Handle.Attrs.Flags = SFTP_FILEXFER_ATTR_PERMISSIONS;
		    SetAttributes();
	    }

	    internal void SetAttributes(string RemotePath, long Uid, long Gid)
	    {
		    m_RemotePath = RemotePath;
		    SetAttributes(Uid, Gid);
	    }
	    
	    internal void SetAttributes(long Uid, long Gid)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.Attrs.Uid = (ulong)Uid;
		    m_Handle.Attrs.Gid = (ulong)Gid;
		    m_Handle.Attrs.Flags = SFTP_FILEXFER_ATTR_UIDGID;
		    SetAttributes();
	    }
	    
	    internal void SetAttributes(string RemotePath, DateTime AccessTime, DateTime ModificationTime)
	    {
		    m_RemotePath = RemotePath;
		    SetAttributes(AccessTime, ModificationTime);
	    }

	    /// <summary>
	    /// Times are converted to UTC and to whole seconds since DefaultDate; the integer division
	    /// drops fractions of a second.
	    /// </summary>
	    internal void SetAttributes(DateTime AccessTime, DateTime ModificationTime)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.Attrs.Atime = (ulong)(AccessTime.ToUniversalTime().Ticks - DefaultDate.Ticks) / (ulong)TimeSpan.TicksPerSecond;
		    m_Handle.Attrs.Mtime = (ulong)(ModificationTime.ToUniversalTime().Ticks - DefaultDate.Ticks) / (ulong)TimeSpan.TicksPerSecond;
		    m_Handle.Attrs.Flags = SFTP_FILEXFER_ATTR_ACMODTIME;
		    SetAttributes();
	    }
	    
	    internal void SetAttributes(string RemotePath, ulong Size, long Uid, long Gid, long Permissions, DateTime AccessTime, DateTime ModificationTime)
	    {
		    m_RemotePath = RemotePath;
		    SetAttributes(Size, Uid, Gid, Permissions, AccessTime, ModificationTime);
	    }
	    
	    /// <summary>
	    /// All four attribute groups at once; the flags word has all four bits set.
	    /// </summary>
	    internal void SetAttributes(ulong Size, long Uid, long Gid, long Permissions, DateTime AccessTime, DateTime ModificationTime)
	    {
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    m_Handle.Attrs.SizeLo = Size;
		    m_Handle.Attrs.Uid = (ulong)Uid;
		    m_Handle.Attrs.Gid = (ulong)Gid;
		    m_Handle.Attrs.Permissions = (ulong)Permissions;
		    m_Handle.Attrs.Atime = (ulong)(AccessTime.ToUniversalTime().Ticks - DefaultDate.Ticks) / (ulong)TimeSpan.TicksPerSecond;
		    m_Handle.Attrs.Mtime = (ulong)(ModificationTime.ToUniversalTime().Ticks - DefaultDate.Ticks) / (ulong)TimeSpan.TicksPerSecond;
		    m_Handle.Attrs.Flags = SFTP_FILEXFER_ATTR_SIZE | SFTP_FILEXFER_ATTR_UIDGID | SFTP_FILEXFER_ATTR_PERMISSIONS | SFTP_FILEXFER_ATTR_ACMODTIME;
		    SetAttributes();
	    }
	    
	    /// <summary>
	    /// Sends FXP_SETSTAT for m_RemotePath with the flags in m_Handle.Attrs, then each flagged
	    /// group in fixed order: size as high and low words, uid and gid, permissions, access and
	    /// modification times. DoneSetAttributes handles the reply. Unlike most commands it does
	    /// not call AssumeIdleState.
	    /// </summary>
	    internal void SetAttributes()
	    {
		    SetState(SftpStateTypes.Executing);
		    m_LastException = null;
		    SftpPacket sp = SftpStart(SFTP_FXP_SETSTAT);
		    m_SftpState = SftpStates.SftpStateSetAttributes;
		    //packet id
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    sp.Data.PutInt((long)m_Handle.Attrs.Flags);
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_SIZE) > 0ul)
		    {
			    // The overloads fill only SizeLo, so the high word goes out as 0.
			    sp.Data.PutInt((long)m_Handle.Attrs.SizeHi);
			    sp.Data.PutInt((long)m_Handle.Attrs.SizeLo);
		    }
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_UIDGID) > 0ul) {
			    sp.Data.PutInt((long)m_Handle.Attrs.Uid);
			    sp.Data.PutInt((long)m_Handle.Attrs.Gid);
		    }
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_PERMISSIONS) > 0ul)
		    {
			    sp.Data.PutInt((long)m_Handle.Attrs.Permissions);
		    }
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_ACMODTIME) > 0ul) {
			    sp.Data.PutInt((long)m_Handle.Attrs.Atime);
			    sp.Data.PutInt((long)m_Handle.Attrs.Mtime);
		    }

		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }

	    /// <summary>
	    /// Downloads RemoteFile into LocalPath, which may name a directory.
	    /// </summary>
	    internal void GetFile(string LocalPath, string RemoteFile)
	    {
		    AssumeIdleState();
		    m_LocalPath = LocalPath;
		    m_RemotePath = RemoteFile;
		    m_Handle = new SftpHandle();
		    _GetFile();
	    }
	    
	    /// <summary>
	    /// Uses the m_LocalPath set earlier and fails when it is empty.
	    /// </summary>
	    internal void GetFile(string RemoteFile)
	    {
		    if (m_LocalPath.Length == 0) {
			    throw new InvalidSettingException("Local path not specified.");
		    }
		    AssumeIdleState();
		    m_RemotePath = RemoteFile;
		    m_Handle = new SftpHandle();
		    _GetFile();
	    }
	    
	    /// <summary>
	    /// Downloads into a caller stream, which is left open at the end.
	    /// </summary>
	    internal void GetFile(Stream ToStream, string RemoteFile)
	    {
		    AssumeIdleState();
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = ToStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    m_RemotePath = RemoteFile;
		    _GetFile();
	    }
	    
	    internal void GetFile(Stream ToStream)
	    {
		    AssumeIdleState();
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = ToStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    _GetFile();
	    }
	    
	    internal void GetFile()
	    {
		    AssumeIdleState();
		    m_Handle = new SftpHandle();
		    _GetFile();
	    }
	    
	    /// <summary>
	    /// Prepares a download and sends FXP_STAT for the remote file. Without a caller stream it
	    /// resolves the local path, appending the remote file name when it names a directory, and
	    /// deletes an existing file unless m_Resume is set. With m_Resume it measures the existing
	    /// local file so reading starts at its end. DoneGetPermissions handles the STAT reply and
	    /// opens the remote file.
	    /// </summary>
	    private void _GetFile()
	    {
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    FileAttributes attr = FileAttributes.Normal;
		    if (m_Handle.LocalHandle == null) {
			    // GetAttributes throws when the path does not exist; the error is dropped and attr
			    // stays Normal, so the path is used as a file name.
			    try {
				    attr = File.GetAttributes(m_LocalPath);
				    if (!m_Resume) {
					    File.Delete(m_LocalPath);
				    }
			    } catch (Exception ex) {
			    }
		    }
		    if (m_Handle.LocalHandle == null) {
			    int iattr = (int)attr;
			    if ((iattr & (int)FileAttributes.Directory) != 0) {
				    m_Handle.LocalPath = System.IO.Path.Combine(m_LocalPath, System.IO.Path.GetFileName(m_RemotePath));
			    } else {
				    m_Handle.LocalPath = m_LocalPath;
			    }
		    }
		    // Resume: the local length becomes the starting position on both sides; the file is
		    // closed again here and reopened by ReceiveFile.
		    if (m_Resume && m_Handle.LocalHandle == null) {
			    m_Handle.LocalHandle = File.Open(m_Handle.LocalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Write);
			    m_Handle.LocalHandle.Seek(0, SeekOrigin.End);
			    m_Handle.LocalFileLength = m_Handle.LocalFilePos = m_Handle.RemoteFilePos = (ulong)m_Handle.LocalHandle.Length;
			    if (!m_Handle.LocalFileIsRemoteStream) {
				    m_Handle.LocalHandle.Close();
			    }
			    m_Handle.LocalHandle = null;
		    }
		    // Without a local path or stream there is nowhere to write.
		    if (m_Handle.LocalPath == null && m_Handle.LocalHandle == null) {
			    m_LastException = new InvalidSettingException("Could not create local file");
			    throw m_LastException;
		    }

		    m_Aborted = false;
		    SftpPacket sp = SftpStart(SFTP_FXP_STAT);
		    SetState(SftpStateTypes.ReceivingFile);
		    m_SftpState = SftpStates.SftpStateCheckPermissions;
		    //packet id
		    sp.Data.PutInt(m_SftpReqId);
		    //file path to get
		    sp.Data.PutUnicodeString(m_RemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    if (m_Blocking) {
			    m_Done.WaitOne();
			    // An abort that left no error still surfaces as a ServerException.
			    if (m_Aborted && m_LastException == null) {
				    m_LastException = new ServerException("Transfer was aborted.");
			    }
			    if (m_LastException != null) {
				    throw m_LastException;
			    }
		    }
	    }
	    
	    internal void AppendFile(string LocalFile, string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    AppendFile(LocalFile);
	    }
	    
	    internal void AppendFile(string LocalFile)
	    {
		    m_LocalPath = LocalFile;
		    AppendFile();
	    }
	    
	    internal void AppendFile(Stream FromStream, string RemoteFile)
	    {
		    m_RemotePath = RemoteFile;
		    AppendFile(FromStream);
	    }
	    
	    /// <summary>
	    /// Appends a caller stream to the remote file; the stream is left open.
	    /// </summary>
	    internal void AppendFile(Stream FromStream)
	    {
		    m_Handle = new SftpHandle();
		    m_Handle.LocalHandle = FromStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    m_Append = true;
		    _PutFile();
	    }


	    /// <summary>
	    /// Opens the local file read-only and appends it to the end of the remote file.
	    /// </summary>
	    internal void AppendFile()
	    {
		    m_Handle = new SftpHandle();
		    if (m_LocalPath.Length == 0) {
			    throw new InvalidSettingException("Local path not specified.");
		    }
		    m_Handle.LocalHandle = File.Open(m_LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		    m_Append = true;
		    _PutFile();
	    }
	    
	    internal void PutFile(string LocalFile, string RemotePath)
	    {
		    m_RemotePath = RemotePath;
		    PutFile(LocalFile);
	    }
	    
	    internal void PutFile(string LocalFile)
	    {
		    m_LocalPath = LocalFile;
		    PutFile();
	    }
	    
	    internal void PutFile(Stream FromStream, string RemoteFile)
	    {
		    m_RemotePath = RemoteFile;
		    PutFile(FromStream);
	    }
	    
	    /// <summary>
	    /// Uploads a caller stream, replacing the remote file's content; the stream is left open.
	    /// </summary>
	    internal void PutFile(Stream FromStream)
	    {
		    m_Handle = new SftpHandle();

		    m_Handle.LocalHandle = FromStream;
		    m_Handle.LocalFileIsRemoteStream = true;
		    m_Append = false;
		    _PutFile();
	    }


	    /// <summary>
	    /// Opens m_LocalPath read-only and uploads it, replacing the remote file's content.
	    /// </summary>
	    internal void PutFile()
	    {
		    m_Handle = new SftpHandle();
		    if (m_LocalPath.Length == 0) {
			    throw new InvalidSettingException("Local path not specified.");
		    }
		    m_Handle.LocalHandle = File.Open(m_LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
		    m_Append = false;
		    _PutFile();
	    }
	    
	    /// <summary>
	    /// Validates and starts an upload: a seekable stream is measured and rewound, a
	    /// non-seekable one is read until a read returns no data, then FXP_STAT is sent for the
	    /// remote path. DoneGetPermissions settles the final path and open flags, and SendFile
	    /// moves the data.
	    /// </summary>
	    internal void _PutFile()
	    {
		    if (m_Resume && m_Append) {
			    throw new InvalidSettingException("You cannot call AppendFile when Resume property is set.");
		    }
		    if (license == null) {
			    license = LicenseManager.Validate(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (license == null) {
			    throw new LicenseException(typeof(SolvaFen.Client.SFTP), m_Owner);
		    }
		    if (m_RemotePath.Length == 0) {
			    throw new InvalidSettingException("Remote path cannot be empty.");
		    }
		    if (!m_Handle.LocalHandle.CanRead) {
			    throw new InvalidSettingException("Stream is not readable.");
		    }
		    // Seeking to the end gives the length; the stream is then rewound to its start.
		    if (m_Handle.LocalHandle.CanSeek) {
			    m_Handle.LocalHandle.Seek(0, SeekOrigin.End);
			    m_Handle.LocalFileLength = (ulong)m_Handle.LocalHandle.Length;
			    m_Handle.LocalHandle.Seek(0, SeekOrigin.Begin);
			    m_Handle.HasLocalFileLength = true;
		    } else {
			    m_Handle.HasLocalFileLength = false;
		    }
		    SetState(SftpStateTypes.SendingFile);
		    SftpPacket sp = SftpStart(SFTP_FXP_STAT);
		    m_Aborted = false;
		    m_SftpState = SftpStates.SftpStateCheckPermissions;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutUnicodeString(m_RemotePath);
		    if (m_Blocking) {
			    m_Done = new AutoResetEvent(false);
			    m_LastException = null;
		    }
		    Send(sp);
		    // A wake-up with an error while still in the first permission-check stage does not end
		    // the wait: the event is replaced and waiting resumes.
		    if (m_Blocking) {
			    bool ag = false;
			    do {
				    ag = false;
				    m_Done.WaitOne();
				    if (m_Aborted && m_LastException == null) {
					    m_LastException = new ServerException("Transfer was aborted.");
				    }
				    if (m_LastException != null) {
					    if (m_SftpState == SftpStates.SftpStateCheckPermissions) {
						    ag = true;
						    m_Done = new AutoResetEvent(false);
						    m_LastException = null;
					    } else {
						    throw m_LastException;
					    }
				    }
			    } while (ag == true);
		    }
	    }
	    
	    /// <summary>
	    /// Turns backslashes produced by Path.Combine and Path.GetDirectoryName into forward
	    /// slashes for the server; null passes through.
	    /// </summary>
	    private string NameToUnix(string a)
	    {
		    if (a == null) {
			    return a;
		    }
		    return a.Replace("\\", "/");
	    }
	    
	    internal bool CheckValidResponseID()
	    {
		    return CheckValidResponseID(m_SPacket);
	    }
	    
	    /// <summary>
	    /// Reads the reply's request id, compares it with m_SftpReqId and advances m_SftpReqId
	    /// either way. On a mismatch the operation ends with a ProtocolException through DoneEvent
	    /// and false is returned.
	    /// </summary>
	    internal bool CheckValidResponseID(SftpPacket sp)
	    {
		    //Return true if matching the request ID (and incrementing it)
		    long id = sp.Data.GetInt();
		    if (id != m_SftpReqId++) {
			    SetState(SftpStateTypes.Idle);
			    FireDoneEvent(new ProtocolException("Server replied with invalid response ID"));
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    return false;
		    }
		    return true;
	    }
	    
	    /// <summary>
	    /// Completion of mkdir, rmdir, rename and delete; errors were already handled in
	    /// SftpOnReceive, so reaching here means success.
	    /// </summary>
	    private void DoneGeneralMethod()
	    {
		    SetState(SftpStateTypes.Idle);
		    if (m_Handle.LocalHandle != null) {
			    m_Handle.LocalHandle = null;
		    }
		    m_Handle = new SftpHandle();
		    SetState(SftpStateTypes.Idle);
		    FireDoneEvent(null);

		    if (m_Done != null) {
			    m_Done.Set();
		    }
	    }
	    
	    /// <summary>
	    /// Reads the NAME reply's count and first name; with a count of 0 the requested path itself
	    /// is reported.
	    /// </summary>
	    private void DoneRealPath()
	    {
		    string s;
		    int i = 0;
		    int l = 0;
		    if (m_SPacket.Type == SFTP_FXP_NAME) {
			    if (!CheckValidResponseID()) {
				    return;
			    }
			    i = (int)m_SPacket.Data.GetInt();
			    s = m_SPacket.Data.GetString(ref l);
		    } else {
			    SetState(SftpStateTypes.Idle);
			    FireDoneEvent(new ProtocolException("Server returned invalid response to FXP_REALPATH"));
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    return;
		    }
		    SetState(SftpStateTypes.Idle);
		    string item;
		    if (i != 0) {
			    item = s;
		    } else {
			    item = m_RemotePath;
		    }

		    m_ListItem = item;
		    if (m_Handle.LocalHandle != null) {
			    byte[] Data = Encoding.ASCII.GetBytes(item);
			    m_Handle.LocalHandle.Write(Data, 0, Data.Length);
			    Data = null;
			    m_Handle.LocalHandle = null;
			    m_Handle = new SftpHandle();
		    } else {
			    FireListItemsEvent(item);
		    }
		    SetState(SftpStateTypes.Idle);
		    FireDoneEvent(null);
		    if (m_Done != null) {
			    m_Done.Set();
		    }
	    }
	    
	    /// <summary>
	    /// Stores the remote handle from FXP_HANDLE and starts the step that needed it, chosen by
	    /// m_LastState: upload, download or directory listing. A non-zero STATUS ends the operation
	    /// with a ServerException; any other reply type is ignored.
	    /// </summary>
	    internal void DoneOpenFile(int stat)
	    {
		    if (m_SPacket.Type == SFTP_FXP_HANDLE) {
			    if (!CheckValidResponseID()) {
				    return;
			    }
			    int l = (int)m_SPacket.Data.GetInt();
			    m_Handle.RemoteHandle = m_SPacket.Data.GetBytes(l);
			    if (m_LastState == SftpStateTypes.SendingFile) {
				    if (m_Resume) {
					    // Resume skips the bytes already on the server on both sides; append moves
					    // only the remote write offset to the current end and reads the local file
					    // from its start.
					    m_Handle.LocalFilePos = RemoteFileSize();
					    m_Handle.RemoteFilePos = RemoteFileSize();
				    }
				    if (m_Append) {
					    m_Handle.RemoteFilePos = RemoteFileSize();
				    }
				    if (!SendFile()) {
					    return;
				    }
			    }
			    if (m_LastState == SftpStateTypes.ReceivingFile) {
				    ReceiveFile(null);
			    }
			    if (m_LastState == SftpStateTypes.Executing) {
				    m_SPacket = null;
				    // Clearing m_SPacket makes ListDir(int) send the first READDIR instead of
				    // parsing a reply.
				    ListDir(0);
			    }
			    return;
		    }
		    //wasn't a handle packet
		    if (m_SPacket.Type == (byte)SFTP_FXP_STATUS) {
			    if (stat != 0) {
				    string s;
				    s = SFTPStatusText(stat);
				    s = "Server returned an error: " + s;
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new ServerException(s));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
			    }
			
		    } else {
			    return;
		    }
	    }
	    
	    /// <summary>
	    /// Handles replies during a listing. A NAME packet carries entries of name, long name and
	    /// attributes; entries with a non-empty long name are formatted per m_FullDir, the batch
	    /// goes to AttributesDataEvent, the stream or ListItemsEvent, and the next READDIR is sent.
	    /// A STATUS, end of file being code 1, closes the directory handle. Called with no current
	    /// packet it sends the first READDIR.
	    /// </summary>
	    internal void ListDir(int status)
	    {
		    long i;
		    uint l;
		    string s = null;
		    string output = "";
		    string addline;
		    ArrayList a8 = new ArrayList();
		    if (m_SPacket != null) {
			    if (m_SPacket.Type == SFTP_FXP_NAME) {
				    if (!CheckValidResponseID()) {
					    return;
				    }
				    l = (uint)m_SPacket.Data.GetInt();
				    for (i = 0; i < l; i++) {
					    s = m_SPacket.Data.GetString();
					    addline = m_SPacket.Data.GetString();

					    // Attributes are read for every entry to keep the packet position, even
					    // for entries that produce no output.
					    ApplyPermissions();
					    if ((addline != null) && (addline.Length > 0)) {
						    switch (m_FullDir) {
							    case ListDirTypes.Long:
								    output += addline;
								    break;
							    case ListDirTypes.Short:
								    output += s;
								    // The 0x4000 permission bit is what this class treats as a
								    // directory; such names get a trailing slash in short listings
								    // unless they already contain one.
								    if (((m_Handle.Attrs.Permissions & 0x4000ul) != 0) && (s.IndexOf("/") == -1)) {
									    output += "/";
								    }
								    break;
							    case ListDirTypes.Attributes:
								    AttributesArgs NewA = new AttributesArgs(s, (long)m_Handle.Attrs.SizeLo, (long)m_Handle.Attrs.Uid, (long)m_Handle.Attrs.Gid, (long)m_Handle.Attrs.Permissions, DefaultDate.AddSeconds(m_Handle.Attrs.Atime).ToLocalTime(), DefaultDate.AddSeconds(m_Handle.Attrs.Mtime).ToLocalTime());
								    a8.Add(NewA);
								    output += addline;
								    break;
						    }
						    output += "\r\n";
					    }
				    }
				    m_ListItem += output;
				    if (m_FullDir == ListDirTypes.Attributes) {
					    AttributesArgs[] Attribs;
					    Attribs = new AttributesArgs[a8.Count];
					    int Cnt = 0;
					    for (Cnt = 0; Cnt < a8.Count; Cnt++) {
						    Attribs[Cnt] = (AttributesArgs)a8[Cnt];
					    }
					    FireAttributesDataEvent(Attribs);
				    } else if (m_Handle.LocalHandle != null) {
					    byte[] Data = Encoding.ASCII.GetBytes(output);
					    m_Handle.LocalHandle.Write(Data, 0, Data.Length);
					    Data = null;
				    } else {
					    FireListItemsEvent(output);
				    }
				    m_SftpState = SftpStates.SftpStateListDir;
				    SftpPacket sp = SftpStart(SFTP_FXP_READDIR);
				    sp.Data.PutInt(m_SftpReqId);
				    sp.Data.PutInt(m_Handle.RemoteHandle.Length);
				    sp.Data.Append(ref m_Handle.RemoteHandle);
				    Send(sp);
			    } else if (m_SPacket.Type == SFTP_FXP_STATUS) {
				    // Any code but end of file is reported as an error, but the handle is closed
				    // either way.
				    if (status != 1) {
					    SetState(SftpStateTypes.Idle);
					    FireDoneEvent(new ServerException("Server returned an error: " + SFTPStatusText(status)));
					    if (m_Done != null) {
						    m_Done.Set();
					    }
				    }
				    //time to close the directory handle
				    CloseFile();
				    if (m_Handle.LocalHandle != null) {
					    if (!m_Handle.LocalFileIsRemoteStream) {
						    m_Handle.LocalHandle.Close();
					    }
				    }
				    m_Handle = new SftpHandle();
			    } else {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new ProtocolException("Server returned invalid response to FXP_READDIR"));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
			    }
		    } else {
			    m_SftpState = SftpStates.SftpStateListDir;
			    SftpPacket sp = SftpStart(SFTP_FXP_READDIR);
			    sp.Data.PutInt(m_SftpReqId);
			    sp.Data.PutInt(m_Handle.RemoteHandle.Length);
			    sp.Data.Append(ref m_Handle.RemoteHandle);
			    // The accumulated listing text is reset before the first batch.
			    m_ListItem = "";
			    Send(sp);
		    }
	    }
	    
	    /// <summary>
	    /// Reads an attribute block from m_SPacket into m_Handle.Attrs: the flags word, then each
	    /// group its bit announces, in the order size, uid/gid, permissions, times. Fields whose
	    /// bit is clear keep their previous values.
	    /// </summary>
	    internal void ApplyPermissions()
	    {
		    m_Handle.Attrs.Flags = (ulong)m_SPacket.Data.GetInt();
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_SIZE) != 0ul) {
			    m_Handle.Attrs.SizeHi = (ulong)m_SPacket.Data.GetInt();
			    m_Handle.Attrs.SizeLo = (ulong)m_SPacket.Data.GetInt();
		    }
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_UIDGID) != 0ul) {
			    m_Handle.Attrs.Uid = (ulong)m_SPacket.Data.GetInt();
			    m_Handle.Attrs.Gid = (ulong)m_SPacket.Data.GetInt();
		    }
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_PERMISSIONS) != 0ul) {
			    m_Handle.Attrs.Permissions = (ulong)m_SPacket.Data.GetInt();
		    }
		    if ((m_Handle.Attrs.Flags & SFTP_FILEXFER_ATTR_ACMODTIME) != 0ul) {
			    m_Handle.Attrs.Atime = (ulong)m_SPacket.Data.GetInt();
			    m_Handle.Attrs.Mtime = (ulong)m_SPacket.Data.GetInt();
		    }
	    }

	    /// <summary>
	    /// Sends FXP_CLOSE for the current remote handle and closes the local file if this class
	    /// opened it; the reply is handled by DoneCloseFile.
	    /// </summary>
	    internal void CloseFile()
	    {
		    SftpPacket sp = SftpStart(SFTP_FXP_CLOSE);
		    m_SftpState = SftpStates.SftpStateCloseFile;
		    sp.Data.PutInt(m_SftpReqId);
		    sp.Data.PutInt(m_Handle.RemoteHandle.Length);
		    sp.Data.Append(ref m_Handle.RemoteHandle);
		    Send(sp);
		    m_Handle.RemoteHandle = null;
		    if (m_Handle.LocalHandle != null) {
			    if (!m_Handle.LocalFileIsRemoteStream) {
				    m_Handle.LocalHandle.Close();
			    }
			    m_Handle.LocalHandle = null;
		    }
	    }
	    
	    /// <summary>
	    /// After an abort DoneEvent carries the abort exception; otherwise it reports success.
	    /// </summary>
	    internal void DoneCloseFile()
	    {
		    SetState(SftpStateTypes.Idle);
		    //handle m_Aborted
		    if (m_Aborted && m_LastException != null) {
			    FireDoneEvent(m_LastException);
		    } else {
			    FireDoneEvent(null);
		    }
		    if (m_Done != null) {
			    m_Done.Set();
		    }
	    }
	    
	    /// <summary>
	    /// Parses the ATTRS reply, stores a text form in m_ListItem and raises AttributesEvent with
	    /// times counted from DefaultDate; any other reply type is a protocol error.
	    /// </summary>
	    private void DoneGetAttributes()
	    {
		    if (m_SPacket.Type == SFTP_FXP_ATTRS) {
			    if (!CheckValidResponseID()) {
				    return;
			    }
			    ApplyPermissions();
			    // Size, uid, gid, permissions, then access and modification times in sortable date
			    // format, separated by spaces.
			    m_ListItem = string.Format("{0:G} {1:G} {2:G} {3:G} {4:s} {5:s}", m_Handle.Attrs.SizeLo, m_Handle.Attrs.Uid, m_Handle.Attrs.Gid, m_Handle.Attrs.Permissions, DefaultDate.AddSeconds(m_Handle.Attrs.Atime), DefaultDate.AddSeconds(m_Handle.Attrs.Mtime));
			    FireAttributesEvent(GetAttributesName, (long)m_Handle.Attrs.SizeLo, (long)m_Handle.Attrs.Uid, (long)m_Handle.Attrs.Gid, (long)m_Handle.Attrs.Permissions, DefaultDate.AddSeconds(m_Handle.Attrs.Atime), DefaultDate.AddSeconds(m_Handle.Attrs.Mtime));
			    SetState(SftpStateTypes.Idle);
			    FireDoneEvent(null);
			    if (m_Done != null) {
				    m_Done.Set();
			    }
		    } else {
			    SetState(SftpStateTypes.Idle);
			    FireDoneEvent(new ProtocolException("Server returned invalid response to FXP_LSTAT"));
			    if (m_Done != null) {
				    m_Done.Set();
			    }
		    }
	    }

	    /// <summary>
	    /// A STATUS of 0 means success; an error status or any other reply type ends the operation
	    /// with an exception.
	    /// </summary>
	    internal void DoneSetAttributes(SftpPacket sp, int stat)
	    {
		    if (m_SPacket.Type == SFTP_FXP_STATUS) {
			    if (stat != 0) {
				    ShowStatusError(stat);
				    return;
			    }
		    } else {
			    SetState(SftpStateTypes.Idle);
			    FireDoneEvent(new ProtocolException("Failed to set attributes. Invalid response from the server."));
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    return;
		    }
		    FireDoneEvent(null);
		    if (m_Done != null) {
			    m_Done.Set();
		    }
	    }

	    /// <summary>
	    /// Decides how a transfer proceeds after STAT. For an upload, a directory target gets the
	    /// local file name appended and is checked again; a missing target leads to a STAT of its
	    /// parent, which must be a directory; otherwise the file is opened for writing. For a
	    /// download the ATTRS reply supplies the remote size and the file is opened for reading.
	    /// </summary>
	    internal void DoneGetPermissions(int stat)
	    {
		    if (m_SPacket.Type == SFTP_FXP_ATTRS) {
			    if (!CheckValidResponseID()) {
				    return;
			    }
			    ApplyPermissions();
			    if (m_SftpState == SftpStates.SftpStateCheckPermissionsAgain & (m_Handle.Attrs.Permissions & 0x4000ul) == 0 & m_LastState == SftpStateTypes.SendingFile) {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new ServerException("Server cannot write to a given path."));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    return;
			    }

			    //it was a directory we were sending to
			    if (m_SftpState == SftpStates.SftpStateCheckPermissions & (m_Handle.Attrs.Permissions & 0x4000ul) != 0 & m_LastState == SftpStateTypes.SendingFile) {
				    m_RemotePath = NameToUnix(System.IO.Path.Combine(m_RemotePath, System.IO.Path.GetFileName(m_LocalPath)));
				    SftpPacket sp = SftpStart(SFTP_FXP_STAT);
				    m_SftpState = SftpStates.SftpStateCheckPermissions;
				    sp.Data.PutInt(m_SftpReqId);
				    sp.Data.PutUnicodeString(m_RemotePath);
				    Send(sp);
				    return;
			    }
			    if (m_SftpState == SftpStates.SftpStateCheckPermissionsAgain & (m_Handle.Attrs.Permissions & 0x4000ul) != 0 & m_LastState == SftpStateTypes.ReceivingFile) {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new ServerException("Given path on the server is a directory."));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    return;
			    }

		
		    } else if (m_SPacket.Type == SFTP_FXP_STATUS) {
			    if (m_SftpState == SftpStates.SftpStateCheckPermissions && m_LastState == SftpStateTypes.SendingFile) {
				    if (stat != 0) {
					    //check the parent directory of the given path
					    string path = NameToUnix(System.IO.Path.GetDirectoryName(m_RemotePath));
					    if (path == null || path.Length == 0) {
						    path = "/";
					    }

					    SftpPacket sp = SftpStart(SFTP_FXP_STAT);
					    m_SftpState = SftpStates.SftpStateCheckPermissionsAgain;
					    sp.Data.PutInt(m_SftpReqId);
					    sp.Data.PutUnicodeString(path);
					    Send(sp);
					    return;
				    }
			    } else if (stat != 0) {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new ServerException("Server returned an error: " + SFTPStatusText(stat)));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
			    }
			    return;
		    } else {
			    SetState(SftpStateTypes.Idle);
			    if (m_SftpState == SftpStates.SftpStateCheckPermissions) {
				    FireDoneEvent(new ProtocolException("Server returned invalid response to FXP_ATTRS"));
			    } else //m_SftpState = SftpStateCheckPermissionsAgain
			    {
				    FireDoneEvent(new ServerException("Server cannot write to a given path."));
			    }
			    if (m_Done != null) {
				    m_Done.Set();
			    }
			    return;
		    }


		    // Upload: when only the parent was found the target is new, so its size is zeroed;
		    // TRUNC is added unless resuming or appending. Example: a plain upload opens with 0x02
		    // + 0x08 + 0x10 = 26.
		    if (m_LastState == SftpStateTypes.SendingFile) //send
			    {
			    if (m_SftpState == SftpStates.SftpStateCheckPermissionsAgain) {
				    m_Handle.Attrs.SizeLo = 0;
				    m_Handle.Attrs.SizeHi = 0;
			    }
			    OpenFile((long)(SFTP_FXF_WRITE | SFTP_FXF_CREAT) + (((m_Resume | m_Append) ? 0 : (long)SFTP_FXF_TRUNC)));
			
		    }
		    // Download: read-only open; the size just parsed into Attrs bounds the reads.
		    if (m_LastState == SftpStateTypes.ReceivingFile) //recv
			    {
			    OpenFile((long)SFTP_FXF_READ);
		    }
	    }
	    
	    /// <summary>
	    /// Sends FXP_OPEN for m_RemotePath with the given flags and no attributes; DoneOpenFile
	    /// handles the reply.
	    /// </summary>
	    internal void OpenFile(long flags)
	    {
		    SftpPacket sp = SftpStart(SFTP_FXP_OPEN);
		    m_SftpState = SftpStates.SftpStateOpenHandle;
		    //packet id
		    sp.Data.PutInt(m_SftpReqId);
		    //file path to get
		    sp.Data.PutUnicodeString(m_RemotePath);
		    //flags
		    sp.Data.PutInt(flags);
		    //no attributes!
		    sp.Data.PutInt(0);
		    Send(sp);
	    }
	    
	    /// <summary>
	    /// Joins the two 32-bit halves; for example SizeHi 1 and SizeLo 5 give 4294967301.
	    /// </summary>
	    private ulong RemoteFileSize()
	    {
		    return (m_Handle.Attrs.SizeHi << 32) | m_Handle.Attrs.SizeLo;
	    }

	    /// <summary>
	    /// Runs a download one FXP_READ at a time. Called with null right after the open, it opens
	    /// the local file; called with each DATA reply, it writes the bytes and advances positions.
	    /// It then requests the next chunk of at most LOCALMAXPACKET bytes or, when the remote size
	    /// is reached, closes both files.
	    /// </summary>
	    internal void ReceiveFile(SftpPacket sp)
	    {
		    int datalen;
		    // An abort closes the local file and sends FXP_CLOSE; DoneCloseFile then reports the
		    // abort.
		    if (m_Aborted) {
			    m_LastException = new ServerException("Transfer was aborted.");
			    if (m_Handle.LocalHandle != null) {
				    if (!m_Handle.LocalFileIsRemoteStream) {
					    m_Handle.LocalHandle.Close();
				    }
				    m_Handle.LocalHandle = null;
			    }
			    CloseFile();
			    m_Handle = new SftpHandle();
			    return;
		    }
		    if (m_SftpState == SftpStates.SftpStateReceiveFile & sp != null) {
			    if (sp.Type == SFTP_FXP_DATA) {
				    if (!CheckValidResponseID(sp)) {
					    return;
				    }
				    // Undoes the increment made by CheckValidResponseID so the next read carries
				    // the same request id.
				    m_SftpReqId--;
				    uint l = (uint)sp.Data.GetInt();
				    byte[] CipherText = sp.Data.GetBytes((int)l);
				    if (l > 0) {
					    m_Handle.RemoteFilePos += l;
					    if (m_Handle.LocalHandle != null) {
						    // Text mode writes every LF as CR LF, so the output buffer is sized
						    // for doubling; LocalFilePos counts bytes written locally while
						    // RemoteFilePos counts bytes received.
						    if (m_TransferMode) {
							    byte[] CipherText2 = new byte[2 * l];
							    int x = 0;
							    int y = 0;
							    while (x < l) {
								    if (CipherText[x] == 10) {
									    CipherText2[y++] = (byte)13;
								    }
								    CipherText2[y++] = (byte)CipherText[x++];
							    }
							    datalen = CipherText.Length;
							    try {
								    m_Handle.LocalHandle.Write(CipherText2, 0, y);
							    } catch (Exception ex) {
								    datalen = 0;
							    }
							    if (datalen > 0) {
								    m_Handle.LocalFilePos += (ulong)y;
							    }
						    } else {
							    datalen = CipherText.Length;
							    try {
								    m_Handle.LocalHandle.Write(CipherText, 0, CipherText.Length);
							    } catch (Exception ex) {
								    datalen = 0;
							    }
							    if (datalen > 0) {
								    m_Handle.LocalFilePos += (ulong)datalen;
							    }
						    }


						    if (datalen > 0) {
							    //data successfully written locally
							    if (m_Handle.RemoteFilePos < RemoteFileSize()) {
								    FireProgressEvent((long)m_Handle.RemoteFilePos, (long)RemoteFileSize());
							    }
						    } else {
							    SetState(SftpStateTypes.Idle);
							    FireDoneEvent(new InvalidSettingException("Error occured trying to write to local file."));
							    if (m_Done != null) {
								    m_Done.Set();
							    }
							    return;
						    }
					    } else {
						    SetState(SftpStateTypes.Idle);
						    FireDoneEvent(new InvalidSettingException("Error occured trying to open local file."));
						    if (m_Done != null) {
							    m_Done.Set();
						    }
						    return;
					    }
				    }
			    } else {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new ProtocolException("Server returned invalid response to FXP_READ."));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    return;
			    }
		    }
		    if (m_Handle.LocalHandle == null) {
			    try {
				    // Resume opens the existing file without truncating it; otherwise the file is
				    // created fresh.
				    m_Handle.LocalHandle = File.Open(m_Handle.LocalPath, m_Resume ? FileMode.OpenOrCreate : FileMode.Create, FileAccess.Write, FileShare.Write);
			    } catch (Exception ex) {
			    }
			    if (m_Handle.LocalHandle == null) {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new InvalidSettingException("Error occured trying to open local file."));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    return;
			    }
			    // Resume restarts both positions at the local file's current length.
			    if (m_Resume) {
				    m_Handle.LocalFileLength = (ulong)m_Handle.LocalHandle.Seek(0, SeekOrigin.End);
				    m_Handle.LocalFilePos = m_Handle.LocalFileLength;
				    m_Handle.RemoteFilePos = m_Handle.LocalFileLength;
			    } else {
				    m_Handle.LocalFileLength = (ulong)m_Handle.LocalHandle.Seek(0, SeekOrigin.Begin);
				    m_Handle.LocalFilePos = 0;
				    m_Handle.RemoteFilePos = 0;
			    }
		    }
		    m_SftpState = SftpStates.SftpStateReceiveFile;
		    // Example: remote size 100000 with 98304 received gives a last read of 1696 bytes; at
		    // 100000 the length is 0 and the transfer finishes.
		    datalen = (int)System.Math.Min(RemoteFileSize() - m_Handle.RemoteFilePos, (ulong)LOCALMAXPACKET);
		    if (datalen > LOCALMAXPACKET) {
			    datalen = LOCALMAXPACKET;
		    }
		    if (datalen != 0) {
			    SftpPacket ReadPacket = SftpStart(SFTP_FXP_READ);
			    ReadPacket.Data.PutInt(m_SftpReqId);
			    ReadPacket.Data.PutInt(m_Handle.RemoteHandle.Length);
			    ReadPacket.Data.Append(ref m_Handle.RemoteHandle);
			    // The 64-bit offset is sent as high then low 32-bit words.
			    ReadPacket.Data.PutInt((long)(m_Handle.RemoteFilePos >> 32));
			    ReadPacket.Data.PutInt((long)(m_Handle.RemoteFilePos & 0xFFFFFFFFul));
			    ReadPacket.Data.PutInt(datalen);
			    Send(ReadPacket);
		    } else {
			    FireProgressEvent((long)m_Handle.LocalFileLength, (long)RemoteFileSize());
			    if (m_Handle.LocalHandle != null) {
				    if (!m_Handle.LocalFileIsRemoteStream) {
					    m_Handle.LocalHandle.Close();
				    }
			    }
			    m_Handle.LocalHandle = null;
			    CloseFile();
			    m_Handle = new SftpHandle();
		    }
	    }

	    /// <summary>
	    /// Sends the next FXP_WRITE chunk of up to 32768 bytes from the local stream at
	    /// RemoteFilePos. Returns false when no more writes should go out until another status
	    /// arrives, true otherwise. When the local data is used up and no write status is
	    /// outstanding, it closes the remote file.
	    /// </summary>
	    internal bool SendFile()
	    {
		    bool ret = false;
		    long datalen;

		    // An abort sets length and position to 0, so the end-of-data branch runs and the file
		    // is closed once outstanding statuses have arrived.
		    if (m_Aborted) {
			    m_LastException = new ServerException("Transfer was aborted.");
			    m_Handle.LocalFileLength = m_Handle.LocalFilePos = 0;
		    }

		    // With a known length it sends until LocalFilePos reaches it; without one it keeps
		    // reading until a read returns 0.
		    if (m_Handle.HasLocalFileLength ? m_Handle.LocalFilePos < m_Handle.LocalFileLength : true) {
			    if (m_Handle.HasLocalFileLength) {
				    datalen = (long)m_Handle.LocalFileLength - (long)m_Handle.LocalFilePos;
			    } else {
				    datalen = 32768;
			    }

			    if (datalen < 0) {
				    return false;
			    }
			    if (m_Handle.LocalHandle == null) {
				    try {
					    m_Handle.LocalHandle = File.Open(m_LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read);
				    } catch (Exception ex) {
					    SetState(SftpStateTypes.Idle);
					    if (m_Done != null) {
						    m_Done.Set();
					    }
					    throw ex;
				    }
			    }
			    m_SftpState = SftpStates.SftpStateSendFile;
			    if (m_Handle.HasLocalFileLength) {
				    m_Handle.LocalHandle.Seek((long)m_Handle.LocalFilePos, SeekOrigin.Begin);
			    }
			    SftpPacket sp = SftpStart(SFTP_FXP_WRITE);
			    sp.Data.PutInt(m_SftpReqId);
			    sp.Data.PutInt(m_Handle.RemoteHandle.Length);
			    sp.Data.Append(ref m_Handle.RemoteHandle);
			    sp.Data.PutInt((long)(m_Handle.RemoteFilePos >> 32));
			    sp.Data.PutInt((long)(m_Handle.RemoteFilePos & 0xFFFFFFFFul));
			    m_SendFileStatusCounter++;

			    // Buffers slightly above 32768 leave room for a carried CR in front and a zero
			    // byte written after the data in text mode.
			    byte[] HotCookie = new byte[33000];
			    byte[] HotCookie2 = new byte[33000];

			    if (datalen > 32768) {
				    datalen = 32768;
			    }

			    try {
				    // A CR carried from the previous chunk is put back in front so a CR LF split
				    // across reads is still recognised.
				    if (m_Handle.Carry) {
					    HotCookie[0] = 13;
					    datalen = m_Handle.LocalHandle.Read(HotCookie, 1, (int)datalen);
					    if (datalen > 0) {
						    datalen++;
					    }
				    } else {
					    datalen = m_Handle.LocalHandle.Read(HotCookie, 0, (int)datalen);
				    }
			    } catch (Exception ex) {
				    datalen = 0;
				    // For a stream of unknown length a read error is taken as the end of data: the
				    // transfer is closed and reported complete.
				    if (!m_Handle.HasLocalFileLength) {
					    FireProgressEvent((long)m_Handle.LocalFilePos, (long)m_Handle.LocalFilePos);
					    if (m_Handle.LocalHandle != null) {
						    if (!m_Handle.LocalFileIsRemoteStream) {
							    m_Handle.LocalHandle.Close();
						    }
					    }
					    m_Handle.LocalHandle = null;
					    CloseFile();
					    m_Handle = new SftpHandle();
					    return true;
				    }
			    }

			    if (datalen > 0) {
				    FireProgressEvent((long)m_Handle.LocalFilePos, (long)m_Handle.LocalFileLength);
				    // The carried CR was already counted when it was read, so it is not added to
				    // LocalFilePos again.
				    m_Handle.LocalFilePos += (ulong)datalen - (ulong)(m_Handle.Carry ? 1 : 0);
				    m_Handle.Carry = false;
				    // Text mode collapses CR LF to LF and holds a CR at the end of the chunk back
				    // as Carry. Example: bytes a, CR, LF, b, CR give a, LF, b with Carry true; the
				    // CR returns in front of the next chunk.
				    if (m_TransferMode) {
					    HotCookie[datalen] = 0x0;

					    int x;
					    int y;
					    y = 0;
					    x = 0;

					    while (x < datalen) {
						    if ((x == datalen - 1) && (HotCookie[x] == 13)) {
							    m_Handle.Carry = true;
							    x++;
						    }

						    if (!m_Handle.Carry) {
							    if ((HotCookie[x] == 13) && (HotCookie[x + 1] == 10)) {
								    x++;
							    }
							    HotCookie2[y++] = HotCookie[x++];
							    //y is a count of number of bytes actually sent
						    }
					    }

					    sp.Data.PutInt(y);
					    sp.Data.Append(ref HotCookie2, 0, y);
					    m_Handle.RemoteFilePos += (ulong)y;
				    } else {
					    sp.Data.PutInt(datalen);
					    sp.Data.Append(ref HotCookie, 0, (int)datalen);
					    m_Handle.RemoteFilePos += (ulong)datalen;
				    }
				
				    Send(sp);
			    } else if (m_Handle.HasLocalFileLength) {
				    SetState(SftpStateTypes.Idle);
				    FireDoneEvent(new InvalidSettingException("Error occurred trying to read local file."));
				    if (m_Done != null) {
					    m_Done.Set();
				    }
			    } else {
				    // A stream without known length has ended: nothing was sent, so the write
				    // counted above is taken back.
				    if (m_SendFileStatusCounter > 0) {
					    m_SendFileStatusCounter--;
				    }
				
				    ret = true;
			    }
		    } else {
			    ret = true;
			    //end of file already reached
		    }
		    if (ret) {
			    if (m_SendFileStatusCounter == 0) {
				    //finished with file
				    FireProgressEvent((long)m_Handle.LocalFileLength, (long)m_Handle.LocalFileLength);
				    // Finishes only after every write has been acknowledged; otherwise the next
				    // status reply calls SendFile again.
				    if (m_Handle.LocalHandle != null) {
					    if (!m_Handle.LocalFileIsRemoteStream) {
						    m_Handle.LocalHandle.Close();
					    }
				    }
				    m_Handle.LocalHandle = null;
				    CloseFile();
				    m_Handle = new SftpHandle();
			    } else {
				    return false;
			    }
		    }
		    return true;
	    }

	    internal event AttributesDataDelegate AttributesDataEvent;

	    /// <summary>
	    /// Each Fire method invokes its event when a handler is attached and lets handler
	    /// exceptions propagate to the code that raised it.
	    /// </summary>
	    public void FireAttributesDataEvent(AttributesArgs[] Items)
	    {
		    if (AttributesDataEvent != null) {
			    try {
				    AttributesDataEvent(this, Items);
			    } catch (Exception ex) {
				    throw ex;
			    }
		    }
	    }

	    internal event ProgressDelegate ProgressEvent;

	    public void FireProgressEvent(long Position, long Length)
	    {
		    if (ProgressEvent != null) {
			    ProgressArgs Args = new ProgressArgs(Position, Length);
			    try {
				    ProgressEvent(this, Args);
			    } catch (Exception ex) {
				    throw ex;
			    }
		    }
	    }

	    internal event AttributesDelegate AttributesEvent;

	    public void FireAttributesEvent(string Name, long Size, long Uid, long Gid, long Permissions, DateTime AccessTime, DateTime ModificationTime)
	    {
		    if (AttributesEvent != null) {
			    AttributesArgs Args = new AttributesArgs(Name, Size, Uid, Gid, Permissions, AccessTime, ModificationTime);
			    try {
				    AttributesEvent(this, Args);
			    } catch (Exception ex) {
				    throw ex;
			    }
		    }
	    }

	    internal event ListItemsDelegate ListItemsEvent;

	    public void FireListItemsEvent(string FileInfo)
	    {
		    if (ListItemsEvent != null) {
			    ListItemsArgs Args = new ListItemsArgs(FileInfo);
			    try {
				    ListItemsEvent(this, Args);
			    } catch (Exception ex) {
				    throw ex;
			    }
		    }
	    }

	    internal event DoneDelegate DoneEvent;

	    /// <summary>
	    /// Closes a local file this class opened and stores e in m_LastException before notifying,
	    /// so a blocked caller woken through m_Done sees the outcome.
	    /// </summary>
	    public void FireDoneEvent(Exception e)
	    {
		    if (m_Handle.LocalHandle != null) {
			    if (!m_Handle.LocalFileIsRemoteStream) {
				    m_Handle.LocalHandle.Close();
			    }
			    m_Handle.LocalHandle = null;
		    }
		    m_LastException = e;
		    if (DoneEvent != null) {
			    DoneArgs Args = new DoneArgs(e);
			    try {
				    DoneEvent(this, Args);
			    } catch (Exception ex) {
				    throw ex;
			    }
		    }
	    }

	    internal event ConnectedDelegate ConnectedEvent;

	    public void FireConnectedEvent(Exception e)
	    {
		    if (ConnectedEvent != null) {
			    ConnectedArgs Args = new ConnectedArgs(e);
			    try {
				    ConnectedEvent(this, Args);
			    } catch (Exception ex) {
				    throw ex;
			    }
		    }
	    }

	    internal event DisconnectedDelegate DisconnectedEvent;

	    internal void FireDisconnectedEvent()
	    {
		    FireDisconnectedEvent((Exception)null);
	    }

	    /// <summary>
	    /// A handler exception releases any waiter before it propagates.
	    /// </summary>
	    internal void FireDisconnectedEvent(Exception e)
	    {
		    if (DisconnectedEvent != null) {
			    ConnectedArgs Args = new ConnectedArgs(e);
			    try {
				    DisconnectedEvent(this, Args);
			    } catch (Exception ex) {
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw ex;
			    }
		    }
	    }

	    /// <summary>
	    /// Searches source between sourceoffset and sourceend for pattern starting at patternoffset
	    /// and returns the start index or -1. After a partial match it resumes at the first
	    /// mismatching byte. Example: searching ab in aab stops at index 0 after one matching byte,
	    /// resumes at 1 and returns 1.
	    /// </summary>
	    private int IndexOf(ref byte[] source, int sourceoffset, int sourceend, byte[] pattern, int patternoffset)
	    {
		    while (sourceoffset < sourceend) {
			    int s = sourceoffset;
			    int p = patternoffset;
			    for (; p < pattern.Length && source[s] == pattern[p]; p++, s++) {
			    }
			    if (p == pattern.Length) {
				    return sourceoffset;
			    }
			    if (s == sourceoffset) {
				    sourceoffset++;
			    } else {
				    sourceoffset = s;
			    }
		    }
		    return -1;
	    }

	    internal event FingerPrintDelegate FingerPrintEvent;

	    /// <summary>
	    /// Returns the handler's Accept value; with no handler every host key is accepted.
	    /// </summary>
	    internal bool FireFingerPrintEvent(ref byte[] FingerPrint)
	    {
		    if (FingerPrintEvent != null) {
			    FingerPrintArgs Args = new FingerPrintArgs(ref FingerPrint);
			    try {
				    FingerPrintEvent(this, Args);
			    } catch (Exception ex) {
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw ex;
			    }
			    return Args.Accept;
		    }
		    return true;
	    }

	    internal event StateChangedDelegate StateChangedEvent;

	    /// <summary>
	    /// A handler exception releases any waiter before it propagates, so a blocking call does
	    /// not hang.
	    /// </summary>
	    internal void FireStateChangedEvent(SftpStateTypes NewState, SftpStateTypes OldState)
	    {
		    if (StateChangedEvent != null) {
			    StateChangedArgs Args = new StateChangedArgs(NewState, OldState);
			    try {
				    StateChangedEvent(this, Args);
			    } catch (Exception ex) {
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw ex;
			    }
		    }
	    }

	    internal event CryptoInformationDelegate CryptoInformationEvent;

	    /// <summary>
	    /// Returns the handler's Accept value; false makes NewKeys disconnect. Without a handler
	    /// the connection proceeds.
	    /// </summary>
	    internal bool FireCryptoInformationEvent(string Protocol, string RemoteName, string SCcipher, string CScipher, string Keys)
	    {
		    if (CryptoInformationEvent != null) {
			    CryptoInformationArgs Args = new CryptoInformationArgs(Protocol, RemoteName, SCcipher, CScipher, Keys);
			    try {
				    CryptoInformationEvent(this, Args);
			    } catch (Exception ex) {
				    if (m_Done != null) {
					    m_Done.Set();
				    }
				    throw ex;
			    }
			    return Args.Accept;
		    }
		    return true;
	    }
	}
}
