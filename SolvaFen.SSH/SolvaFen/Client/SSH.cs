using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SolvaFen.Client;
using Core;

namespace SolvaFen.Client
{
	public partial class SSH : global::System.ComponentModel.Component
	{

		/// <summary>
		/// Drops the reference to the session engine when the component is finalized; the engine
		/// itself is not closed here.
		/// </summary>
		~SSH()
		{
			this.Engine = null;
		}

		/// <summary>
		/// Reads and writes the raw key bytes through the engine's key holder, so the format is
		/// whatever that holder accepts.
		/// </summary>
		public byte[] PrivateKey {
			get {
				return this.Engine.privateKey.GetKeyData ();
			}
			set {
				this.Engine.privateKey.SetKeyData (value);
			}
		}
		public bool KeyFowarding {
			get {
				return this.Engine.agentForwarding;
			}
			set {
				this.Engine.agentForwarding = value;
			}
		}
		public int ExitStatus {
			get {
				return this.Engine.ExitStatus;
			}
			set {
				this.Engine.ExitStatus = value;
			}
		}
		public string ExitSignal {
			get {
				return this.Engine.ExitSignalText;
			}
			set {
				this.Engine.ExitSignalText = value;
			}
		}
		public string RemoteIdentification {
			get {
				return this.Engine.serverVersion;
			}
		}
		/// <summary>
		/// The cast relies on Authentications having the same numeric values as
		/// SshSession.AuthMethod; reordering either enum changes meaning silently.
		/// </summary>
		public Authentications Authentication {
			get {
				return (Authentications)this.Engine.authMethod;
			}
			set {
				this.Engine.authMethod = (SshSession.AuthMethod)value;
			}
		}

		public string ForwardHost {
			get {
				return this.Engine.forwardHost;
			}
			set {
				this.Engine.forwardHost = value;
			}
		}
		public int ForwardPort {
			get {
				return this.Engine.forwardPort;
			}
			set {
				this.Engine.forwardPort = value;
			}
		}
		public string TerminalType {
			get {
				return this.Engine.terminalType;
			}
			set {
				this.Engine.terminalType = value;
			}
		}
		public int Compression {
			get {
				return this.Engine.GetCompression ();
			}
			set {
				this.Engine.SetCompression (value);
			}
		}
		public bool StripANSI {
			get {
				return this.Engine.stripEscapes;
			}
			set {
				this.Engine.stripEscapes = value;
			}
		}
		public int Columns {
			get {
				return this.Engine.GetWindowWidth ();
			}
			set {
				this.Engine.SetWindowWidth (value);
			}
		}
		public int Rows {
			get {
				return this.Engine.GetWindowHeight ();
			}
			set {
				this.Engine.SetWindowHeight (value);
			}
		}
		public string Hostname {
			get {
				return this.Engine.hostname;
			}
			set {
				this.Engine.hostname = value;
			}
		}
		public int Port {
			get {
				return this.Engine.port;
			}
			set {
				this.Engine.port = value;
			}
		}
		public bool Blocking {
			get {
				return this.Engine.blocking;
			}
			set {
				this.Engine.blocking = value;
			}
		}
		/// <summary>
		/// Reading gives the number of bytes waiting in the receive buffer.
		/// </summary>
		public int DataReady {
			get {
				return this.Engine.receiveBuffer.Available ();
			}
			// Setting resizes the buffer to the given length. A larger value expands it by the
			// difference, and a smaller value discards the difference. For example, with 10 bytes
			// buffered, setting 4 discards 6.
			set {
				if (value > this.Engine.receiveBuffer.Available ())
					this.Engine.receiveBuffer.EnsureCapacity (value - this.Engine.receiveBuffer.Available ());
				else
					this.Engine.receiveBuffer.Consume (this.Engine.receiveBuffer.Available () - value);
			}
		}
		/// <summary>
		/// Reading gives the number of bytes still queued for sending.
		/// </summary>
		public long DataOut {
			get {
				return this.Engine.outgoingBuffer.Available ();
			}
			// Only zero has an effect, and it clears the outgoing queue; any other value is
			// ignored.
			set {
				if (value == 0)
					this.Engine.outgoingBuffer.Reset ();
			}
		}
		public int Timeout {
			get {
				return this.Engine.waitTimeout;
			}
			// Setting a timeout also restarts the elapsed counter, so a wait already in progress
			// measures from zero again.
			set {
				this.Engine.waitTimeout = value;
				this.Engine.idleSeconds = 0;
			}
		}
		public short KeepAlives {
			get {
				return this.Engine.keepAliveInterval;
			}
			set {
				this.Engine.keepAliveInterval = value;
			}
		}
		/// <summary>
		/// The cast assumes SupportedProtocols matches SshSession.ProtocolVersion value for value.
		/// </summary>
		public SupportedProtocols Protocol {
			get {
				return (SupportedProtocols) this.Engine.GetProtocol ();
			}
			set {
				this.Engine.SetProtocol ((SshSession.ProtocolVersion) value);
			}
		}
		/// <summary>
		/// The cast assumes SupportedMACs matches SshSession.HostKeyAlgorithm value for value.
		/// </summary>
		public SupportedMACs FingerPrintType {
			get {
				return (SupportedMACs) this.Engine.HostKeyAlgo;
			}
			set {
				this.Engine.HostKeyAlgo = (SshSession.HostKeyAlgorithm) value;
			}
		}
		public string Command {
			get {
				return this.Engine.command;
			}
			// A non-empty command turns off pseudo-terminal allocation, and an empty one turns it
			// back on. A null value throws on the Length check.
			set {
				this.Engine.command = value;
				if (value.Length > 0)
					this.Engine.requestPty = false;
				else
					this.Engine.requestPty = true;
			}
		}
		public string Subsystem {
			get {
				return this.Engine.subsystem;
			}
			set {
				this.Engine.subsystem = value;
			}
		}
		/// <summary>
		/// Setting Command afterwards overrides this value.
		/// </summary>
		public bool AllocatePty {
			get {
				return this.Engine.requestPty;
			}
			set {
				this.Engine.requestPty = value;
			}
		}
		public string Login {
			get {
				return this.Engine.login;
			}
			set {
				this.Engine.login = value;
			}
		}
		public string EncryptionList {
			get {
				return this.Engine.cipherList;
			}
			set {
				this.Engine.cipherList = value;
			}
		}
		public string HMacList {
			get {
				return this.Engine.macList;
			}
			set {
				this.Engine.macList = value;
			}
		}
		public string KeyExchangeList {
			get {
				return this.Engine.kexList;
			}
			set {
				this.Engine.kexList = value;
			}
		}
		public string KeySignatureList {
			get {
				return this.Engine.hostKeyList;
			}
			set {
				this.Engine.hostKeyList = value;
			}
		}
		public string Password {
			get {
				return this.Engine.password;
			}
			set {
				this.Engine.password = value;
			}
		}
		public EncryptionMethods Encryption {
			get {
				return (EncryptionMethods) this.Engine.GetCipher ();
			}
			set {
				this.Engine.SetCipher ((SshSession.CipherType) value);
			}
		}
		public bool ShowStdErrorMessages {
			get {
				return this.Engine.includeStdErr;
			}
			set {
				this.Engine.includeStdErr = value;
			}
		}
		public States State {
			get {
				return (States) this.Engine.GetConnectionState ();
			}
		}
		/// <summary>
		/// The prompt is returned as it was set. A regex prompt gets the "regex:" prefix back, so
		/// reading and then writing keeps the same mode.
		/// </summary>
		public String Prompt {
			get {
				String t = "";
				if (this.Engine.prompt != null) {
					if (this.Engine.promptRegex != null) {
						t = "regex:";
					}
					t = t
						+ new String (Encoding.ASCII.GetChars (this.Engine.prompt));
					return t;
				} else {
					return "";

				}
			}
			// The regex is cleared first, so a plain prompt never keeps an earlier pattern.
			set {
				this.Engine.promptRegex = null;
				// A "regex:" prefix (6 characters) selects pattern matching. The text after it is
				// both compiled and stored as ASCII bytes.
				if (value != null && value.StartsWith ("regex:")) {
					this.Engine.promptRegex = new Regex (value.Substring (6));
					this.Engine.prompt = Encoding.ASCII.GetBytes (value.Substring (6).ToCharArray ());
				} else {
					// An empty or null value removes the prompt entirely. Other text is stored as
					// ASCII bytes, so non-ASCII characters do not survive.
					if (value != "" && value != null)
						this.Engine.prompt = Encoding.ASCII.GetBytes (value.ToCharArray ());
					else
						this.Engine.prompt = null;
				}
			}
		}
		public string DebugFile {
			get {
				return this.Engine.logPath;
			}
			set {
				this.Engine.logPath = value;
			}
		}
		/// <summary>
		/// This is write-only; the value goes straight to the engine and cannot be read back.
		/// </summary>
		public string TempAuthorization {
			set {
				this.Engine.SetLicenseKey (value);
			}
		}
		/// <summary>
		/// The licence key the program hands over; the engine checks it.
		/// </summary>
		public string LicenseKey {
			set {
				this.Engine.SetLicenseKey (value);
			}
		}
		/// <summary>
		/// The version comes from the engine, and assignments are ignored.
		/// </summary>
		public string Version {
			get {
				return SshSession.ProductVersion;
			}
			set {
			}
		}
		public string ProxyHostname {
			get {
				return this.Engine.proxyHost;
			}
			set {
				this.Engine.proxyHost = value;
			}
		}
		public string ProxyLogin {
			get {
				return this.Engine.proxyUser;
			}
			set {
				this.Engine.proxyUser = value;
			}
		}
		public string ProxyPassword {
			get {
				return this.Engine.proxyPassword;
			}
			set {
				this.Engine.proxyPassword = value;
			}
		}
		/// <summary>
		/// The cast assumes ProxyTypes matches Core.ProxyType value for value.
		/// </summary>
		public ProxyTypes ProxyType {
			get {
				return (ProxyTypes) this.Engine.proxyType;
			}
			set {
				this.Engine.proxyType = (global::Core.ProxyType) value;
			}
		}
		public int ProxyPort {
			get {
				return this.Engine.proxyPort;
			}
			set {
				this.Engine.proxyPort = value;
			}
		}
		/// <summary>
		/// The short timeout is widened to int for the engine.
		/// </summary>
		public string WaitFor (string Pattern, short Timeout)
		{
			return this.Engine.Expect (Pattern, (int) Timeout);
		}
		/// <summary>
		/// The engine returns an extra string through a ref parameter; it is received into a local
		/// and discarded.
		/// </summary>
		public string MultiWaitFor (string[] Pattern, short Timeout, ref int MatchedId)
		{
			string browserpadding2 = String.Empty;
			return this.Engine.Expect (Pattern, (int) Timeout, ref MatchedId, ref browserpadding2);
		}
		public string WaitFor (string Pattern)
		{
			return this.Engine.Expect (Pattern);
		}
		public string MultiWaitFor (string[] Pattern, ref int MatchedId)
		{
			string browserpadding2 = String.Empty;
			return this.Engine.Expect (Pattern, ref MatchedId, ref browserpadding2);
		}
		public string Execute (string Command, string Prompt, short Timeout)
		{
			return this.Engine.Execute (Command, Prompt, (int) Timeout);
		}
		public string Execute (string Command, string Prompt)
		{
			return this.Engine.Execute (Command, Prompt);
		}
		public string Execute (string Command)
		{
			return this.Engine.ExecutePrompt (Command);
		}
		public string StateText ()
		{
			return this.Engine.GetStateText ();
		}
		public string StateText (States StateID)
		{
			return this.Engine.StateToText ((SshSession.ConnectionState) StateID);
		}
		public void About ()
		{
			this.Engine.ShowAbout ();
		}
		public void Record (string Filename)
		{
			this.Engine.SetDumpFile (Filename);
		}
		public void Play (string Filename)
		{
			this.Engine.LoadReplayFile (Filename);
		}
		public void Connect ()
		{
			this.Engine.Connect ();
		}
		public void Connect (string Hostname)
		{
			this.Engine.Connect (Hostname);
		}
		public void Connect (string Hostname, short Port)
		{
			this.Engine.Connect (Hostname, Port);
		}
		public void Disconnect ()
		{
			this.Engine.Disconnect ();
		}
		public void Disconnect (bool Force)
		{
			this.Engine.Close (Force);
		}
		public void Disconnect (string Message)
		{
			this.Engine.Disconnect (Message);
		}
		/// <summary>
		/// Text is passed by ref because the engine's Send signature requires it. Offset and Len
		/// select the part to send.
		/// </summary>
		public void Send (string Text, int Offset, int Len)
		{
			this.Engine.Send (ref Text, Offset, Len);
		}
		public void Send (string Text)
		{
			this.Engine.Send (ref Text);
		}
		public void Send (byte[] Data)
		{
			this.Engine.Send (ref Data);
		}
		public void Send (byte[] Data, int Offset, int Len)
		{
			this.Engine.SendLocked (ref Data, Offset, Len);
		}
		public byte[] ReceiveData (int BytesCount)
		{
			return this.Engine.Read (BytesCount);
		}
		public byte[] ReceiveData ()
		{
			return this.Engine.ReadAll ();
		}
		public byte[] PeekData ()
		{
			return this.Engine.PeekAll ();
		}
		public string Receive ()
		{
			return this.Engine.ReadText ();
		}
		public string Peek ()
		{
			return this.Engine.PeekText ();
		}
		public string Receive (int BytesCount)
		{
			return this.Engine.ReadText (BytesCount);
		}
		public string ReceiveLine ()
		{
			return this.Engine.ReadLine ();
		}
		public string PeekLine ()
		{
			return this.Engine.PeekLine ();
		}
		public void SendEOF ()
		{
			this.Engine.SendEof ();
		}

		public event ConnectedDelegate ConnectedEvent;

		public event DisconnectedDelegate DisconnectedEvent;

		public event DataReceivedDelegate DataReceivedEvent;

		public event FingerPrintDelegate FingerPrintEvent;

		public event StateChangedDelegate StateChangedEvent;

		public event CryptoInformationDelegate CryptoInformationEvent;

		public event PromptReceivedDelegate PromptReceivedEvent;

		public event LoginChallengeDelegate LoginChallengeEvent;

		/// <summary>
		/// The wrappers below expose engine event data under this component's names.
		/// </summary>
		public class ConnectedArgs : Protocols.ConnectedArgs
		{
			internal ConnectedArgs (Exception e)
				: base (e)
			{
			}
			public Exception Error {
				get {
					return base.GetFault ();
				}
			}
		}
		public class DataReceivedArgs : Protocols.DataReceivedArgs
		{
			internal DataReceivedArgs (int c)
				: base (c)
			{
			}
			public int BytesCount {
				get {
					return base.GetByteCount ();
				}
			}
		}
		public class FingerPrintArgs : Protocols.FingerPrintArgs
		{
			internal FingerPrintArgs (ref byte[] fingerprint, string publickeyopenssh, string publickeyssh)
				: base (ref fingerprint, publickeyopenssh, publickeyssh)
			{
			}
			public byte[] FingerPrint {
				get {
					return base.FingerPrint;
				}
				set {
					base.FingerPrint = value;
				}
			}
			public bool Accept {
				get {
					return base.Accept;
				}
				set {
					base.Accept = value;
				}
			}
			public string PublicKeyOpenSSH {
				get {
					return base.PublicKeyOpenSSH;
				}
				set {
					base.PublicKeyOpenSSH = value;
				}
			}
			public string PublicKeySSH {
				get {
					return base.PublicKeySSH;
				}
				set {
					base.PublicKeySSH = value;
				}
			}
		}
		public class StateChangedArgs : Protocols.StateChangedArgs
		{
			internal StateChangedArgs (States newState, States oldState)
				: base ((SshSession.ConnectionState) newState, (SshSession.ConnectionState) oldState)
			{
			}
			public States NewState {
				get {
					return (States) base.NewState2;
				}
			}
			public States OldState {
				get {
					return (States) base.OldState2;
				}
			}
		}

		public class CryptoInformationArgs : Protocols.CryptoInformationArgs
		{
			internal CryptoInformationArgs (string Protocol, string remotename, string cscipher, string sccipher, string keys, string csmac, string scmac, string kex)
				: base (Protocol, remotename, cscipher, sccipher, keys, csmac, scmac, kex)
			{
			}
			public string Protocol {
				get {
					return base.KeyExchange;
				}
			}
			public string RemoteName {
				get {
					return base.HostKey;
				}
			}
			public string SCcipher {
				get {
					return base.ClientToServerCipher;
				}
			}
			public string CScipher {
				get {
					return base.ClientToServerMac;
				}
			}
			public string SCmac {
				get {
					return base.ServerToClientCipher;
				}
			}
			public string CSmac {
				get {
					return base.ServerToClientMac;
				}
			}
			public string Keys {
				get {
					return base.ClientToServerCompression;
				}
			}
			public string Kex {
				get {
					return base.ServerToClientCompression;
				}
			}
			public bool Accept {
				get {
					return base.IsComplete;
				}
				set {
					base.IsComplete = value;
				}
			}
		}

		public class LoginChallengeArgs : Protocols.LoginChallengeArgs
		{
			internal LoginChallengeArgs (string p, string r)
				: base (p, r)
			{
			}
			public string Prompt {
				get {
					return base.Prompt;
				}
			}
			public string Response {
				get {
					return base.Response;
				}
				set {
					base.Response = value;
				}
			}
		}

		public enum SupportedProtocols : int
		{
			Raw,
			Telnet,
			SSH1,
			SSH2,
			SSHAuto,
			Rlogin,
		}
		public enum ProxyTypes : int
		{
			ProxyNone,
			ProxySocks4,
			ProxySocks5,
			ProxyWEBStandard,
			ProxyRelay,
			ProxySocks4a,
			ProxyWEBNtlmAuth,
		}
		public enum Authentications : int
		{
			None,
			Password,
			PublicKey,
			Both,
			KeyboardInteractive,
		}
		/// <summary>
		/// The explicit values (Des = 2, Blowfish = 6) leave gaps on purpose. The setter casts
		/// these numbers directly to SshSession.CipherType, so each value must stay as it is.
		/// </summary>
		public enum EncryptionMethods : int
		{
			Auto,
			Des = 2,
			TripleDes,
			Blowfish = 6,
			Aes,
			Aes128,
			Aes192,
			Aes256,
			ChaCha20Poly1305,
			None,
		}
		public enum SupportedMACs : int
		{
			MD5,
			SHA1,
		}
		/// <summary>
		/// GetState results are cast to this enum, so the order has to match
		/// SshSession.ConnectionState.
		/// </summary>
		public enum States : int
		{
			Disconnected,
			Connecting,
			Connected,
			Disconnecting,
			Closed = Disconnected,
		}
		public delegate void ConnectedDelegate (Object Sender, ConnectedArgs Args);
		public delegate void DisconnectedDelegate (Object Sender, EventArgs Args);
		public delegate void DataReceivedDelegate (Object Sender, DataReceivedArgs Args);
		public delegate void FingerPrintDelegate (Object Sender, FingerPrintArgs Args);
		public delegate void StateChangedDelegate (Object Sender, StateChangedArgs Args);
		public delegate void CryptoInformationDelegate (Object Sender, CryptoInformationArgs Args);
		public delegate void PromptReceivedDelegate (Object Sender, EventArgs Args);
		public delegate void LoginChallengeDelegate (Object Sender, LoginChallengeArgs Args);
	}
}
