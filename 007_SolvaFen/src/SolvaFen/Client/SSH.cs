/*
 * Exposes an SSH-style remote session as a Windows Forms designer component by handing all work to
 * a single ProtocolSettings instance held in the engine field. Each public property reads or
 * writes a member of that engine, and each public method calls straight into it. The constructor
 * registers eight private callbacks with the engine. Each callback copies the engine's event data
 * into the component's own argument type, raises the matching public event with this component as
 * sender, and for some kinds copies a field the handler may have changed back to the engine's
 * argument. Those copied fields are the banner, the host key acceptance, the cipher acceptance and
 * the challenge response.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ProxyClient;
using SolvaFen.Protocols;
namespace SolvaFen.Client;
/// <summary>
/// Component facade whose public enums, argument types and events wrap engine types one to one. The
/// engine keeps the state and this class only translates values.
/// </summary>
[DefaultProperty("Host")]
[DefaultEvent("DataReceivedEvent")]
[ToolboxBitmap(typeof(Bitmap))]
public class SSH : Component
{
	/// <summary>
	/// Converted to and from ProtocolSettings.AuthenticationMethod by a plain cast in
	/// Authentication, so each member's position must match the engine enum.
	/// </summary>
	public enum Authentications
	{
		None,
		Password,
		PublicKey,
		Both,
		KeyboardInteractive
	}

	/// <summary>
	/// Cast directly to ProtocolSettings.AlgorithmFamily in Encryption, so these explicit numbers
	/// are what the engine receives. Changing one changes the algorithm family selected.
	/// </summary>
	public enum EncryptionMethods
	{
		Auto = 0,
		Des = 2,
		TripleDes = 3,
		Blowfish = 6,
		Aes = 7,
		Aes128 = 8,
		Aes192 = 9,
		Aes256 = 10,
		ChaCha20Poly1305 = 11,
		None = 12
	}

	/// <summary>
	/// Cast by number to ProxyClient.ProxyType in ProxyType, so inserting or reordering members
	/// would shift the mapping.
	/// </summary>
	public enum ProxyTypes
	{
		ProxyNone,
		ProxySocks4,
		ProxySocks5,
		ProxyWEBStandard,
		ProxyRelay,
		ProxySocks4a,
		ProxyWEBNtlmAuth
	}

	/// <summary>
	/// Mirrors ProtocolSettings.SessionState by number. State, StateText(States) and
	/// StateChangedArgs all rely on that by casting.
	/// </summary>
	public enum States
	{
		Disconnected,
		Connecting,
		Connected,
		Disconnecting
	}

	/// <summary>
	/// Cast to and from ProtocolSettings.MacKind in FingerPrintType.
	/// </summary>
	public enum SupportedMACs
	{
		MD5,
		SHA1
	}

	/// <summary>
	/// Cast to and from ProtocolSettings.ProtocolKind in Protocol, so member order must match the
	/// engine enum.
	/// </summary>
	public enum SupportedProtocols
	{
		Raw,
		Telnet,
		SSH1,
		SSH2,
		SSHAuto,
		Rlogin
	}

	/// <summary>
	/// Every event has its own delegate type. The callbacks below always pass this component, not
	/// the engine, as Sender.
	/// </summary>
	public delegate void ConnectedDelegate(object Sender, SSH.ConnectedArgs Args);

	public delegate void CryptoInformationDelegate(object Sender, SSH.CryptoInformationArgs Args);

	public delegate void DataReceivedDelegate(object Sender, SSH.DataReceivedArgs Args);

	public delegate void DisconnectedDelegate(object Sender, EventArgs Args);

	public delegate void FingerPrintDelegate(object Sender, SSH.FingerPrintArgs Args);

	public delegate void LoginChallengeDelegate(object Sender, SSH.LoginChallengeArgs Args);

	public delegate void PromptReceivedDelegate(object Sender, EventArgs Args);

	public delegate void StateChangedDelegate(object Sender, SSH.StateChangedArgs Args);

	/// <summary>
	/// Adds an Error view over the base exception. The inherited Banner is writable, and
	/// OnConnected copies it back to the engine after handlers run.
	/// </summary>
	public class ConnectedArgs : global::SolvaFen.Protocols.ConnectedArgs
	{
		public Exception Error => GetException();

		internal ConnectedArgs(Exception exc)
			: base(exc)
		{
		}
	}

	/// <summary>
	/// Carries only the count reported by the engine. The received bytes themselves are not part of
	/// the arguments.
	/// </summary>
	public class DataReceivedArgs : global::SolvaFen.Protocols.DataReceivedArgs
	{
		public int BytesCount => GetBytesReceived();

		internal DataReceivedArgs(int BytesCount)
			: base(BytesCount)
		{
		}
	}

	/// <summary>
	/// The new members hide the base ones but only forward to them, so both views read and write
	/// the same storage. Accept is what OnFingerPrint hands back to the engine.
	/// </summary>
	public class FingerPrintArgs : global::SolvaFen.Protocols.FingerPrintArgs
	{
		public new byte[] FingerPrint
		{
			get
			{
				return base.FingerPrint;
			}
			set
			{
				base.FingerPrint = value;
			}
		}

		public new bool Accept
		{
			get
			{
				return base.Accept;
			}
			set
			{
				base.Accept = value;
			}
		}

		public new string PublicKeyOpenSSH
		{
			get
			{
				return base.PublicKeyOpenSSH;
			}
			set
			{
				base.PublicKeyOpenSSH = value;
			}
		}

		public new string PublicKeySSH
		{
			get
			{
				return base.PublicKeySSH;
			}
			set
			{
				base.PublicKeySSH = value;
			}
		}

		/// <summary>
		/// Passes the fingerprint array reference on to the base constructor unchanged.
		/// </summary>
		internal FingerPrintArgs(ref byte[] Fingerprint, string KeyType, string PublicKey)
			: base(ref Fingerprint, KeyType, PublicKey)
		{
		}
	}

	/// <summary>
	/// The constructor casts States to SessionState, and the properties cast the base values back.
	/// That only round-trips while the two enums keep the same numbering.
	/// </summary>
	public class StateChangedArgs : global::SolvaFen.Protocols.StateChangedArgs
	{
		public States NewState => (States)OldState2;

		public States OldState => (States)NewState2;

		internal StateChangedArgs(States OldState, States NewState)
			: base((ProtocolSettings.SessionState)OldState, (ProtocolSettings.SessionState)NewState)
		{
		}
	}

	/// <summary>
	/// Re-exposes the base getters under this component's names. Accept reads and writes the base
	/// IsValid flag, which OnCryptoInformation returns to the engine.
	/// </summary>
	public class CryptoInformationArgs : global::SolvaFen.Protocols.CryptoInformationArgs
	{
		public string Protocol => KeyExchangeAlgorithm;

		public string RemoteName => HostKeyAlgorithm;

		public string SCcipher => ClientToServerCipher;

		public string CScipher => ServerToClientCipher;

		public string SCmac => ClientToServerMac;

		public string CSmac => ServerToClientMac;

		public string Keys => ClientToServerCompression;

		public string Kex => ServerToClientCompression;

		public bool Accept
		{
			get
			{
				return IsValid;
			}
			set
			{
				IsValid = value;
			}
		}

		internal CryptoInformationArgs(string Protocol, string RemoteName, string SCcipher, string CScipher, string SCmac, string CSmac, string Keys, string Kex)
			: base(Protocol, RemoteName, SCcipher, CScipher, SCmac, CSmac, Keys, Kex)
		{
		}
	}

	/// <summary>
	/// Prompt is read-only here, while Response can be set by a handler and is copied back in
	/// OnLoginChallenge.
	/// </summary>
	public class LoginChallengeArgs : global::SolvaFen.Protocols.LoginChallengeArgs
	{
		public new string Prompt => base.Prompt;

		public new string Response
		{
			get
			{
				return base.Response;
			}
			set
			{
				base.Response = value;
			}
		}

		internal LoginChallengeArgs(string Prompt, string Response)
			: base(Prompt, Response)
		{
		}
	}

	/// <summary>
	/// Created in the constructor and shared by every property and method. The finalizer drops the
	/// reference.
	/// </summary>
	internal ProtocolSettings engine;

	internal bool isActive;

	/// <summary>
	/// Backing fields for the explicit event accessors below. Each stays null until a handler is
	/// added, and the callbacks test for that before invoking.
	/// </summary>
	private ConnectedDelegate connectedHandlers;

	private DisconnectedDelegate disconnectedHandlers;

	private DataReceivedDelegate dataReceivedHandlers;

	private FingerPrintDelegate fingerPrintHandlers;

	private StateChangedDelegate stateChangedHandlers;

	private CryptoInformationDelegate cryptoInformationHandlers;

	private PromptReceivedDelegate promptReceivedHandlers;

	private LoginChallengeDelegate loginChallengeHandlers;

	/// <summary>
	/// Forwards to the engine's na member through its B getter and A setter. No copy is made here.
	/// </summary>
	[Category("Identity")]
	[Description("Holds your private key.")]
	[DefaultValue("")]
	public byte[] PrivateKey
	{
		get
		{
			return engine.na.B();
		}
		set
		{
			engine.na.A(value);
		}
	}

	[Category("Identity")]
	[Description("Determines if key forwarding is enabled.")]
	[DefaultValue("")]
	public bool KeyFowarding
	{
		get
		{
			return engine.nb;
		}
		set
		{
			engine.nb = value;
		}
	}

	public int ExitStatus
	{
		get
		{
			return engine.lb;
		}
		set
		{
			engine.lb = value;
		}
	}

	public string ExitSignal
	{
		get
		{
			return engine.la;
		}
		set
		{
			engine.la = value;
		}
	}

	public bool FIPS
	{
		get
		{
			return engine.A();
		}
		set
		{
			engine.A(value);
		}
	}

	public string RemoteIdentification => engine.ly;

	[Category("Connection")]
	[Description("Determines type of authentication.")]
	[DefaultValue("")]
	public Authentications Authentication
	{
		get
		{
			return (Authentications)engine.nd;
		}
		set
		{
			engine.nd = (ProtocolSettings.AuthenticationMethod)value;
		}
	}

	[Category("Connection")]
	[Description("Determines hostname where we forward data with SSH tunnelling.")]
	[DefaultValue("")]
	public string ForwardHost
	{
		get
		{
			return engine.mm;
		}
		set
		{
			engine.mm = value;
		}
	}

	[Category("Connection")]
	[Description("Determines if miraRen will only forward data to remote port.")]
	[DefaultValue(0)]
	public int ForwardPort
	{
		get
		{
			return engine.mn;
		}
		set
		{
			engine.mn = value;
		}
	}

	[Category("Connection")]
	[Description("Name of terminal type that will be requested from server.")]
	[DefaultValue("")]
	public string TerminalType
	{
		get
		{
			return engine.ll;
		}
		set
		{
			engine.ll = value;
		}
	}

	[Category("Connection")]
	[Description("Determines the level of compression used.")]
	[DefaultValue("")]
	public int Compression
	{
		get
		{
			return engine.c();
		}
		set
		{
			engine.B(value);
		}
	}

	[Category("Connection")]
	[Description("Automatically removes ANSI codes from received data.")]
	[DefaultValue("")]
	public bool StripANSI
	{
		get
		{
			return engine.kz;
		}
		set
		{
			engine.kz = value;
		}
	}

	[Category("Connection")]
	[Description("Number of columns reported to server.")]
	[DefaultValue("")]
	public int Columns
	{
		get
		{
			return engine.pk();
		}
		set
		{
			engine.A(value);
		}
	}

	[Category("Connection")]
	[Description("Number of rows reported to server.")]
	[DefaultValue("")]
	public int Rows
	{
		get
		{
			return engine.B();
		}
		set
		{
			engine.pk(value);
		}
	}

	[Category("Connection")]
	[Description("Hostname of server where we will connect.")]
	[DefaultValue("127.0.0.1")]
	public string Hostname
	{
		get
		{
			return engine.lp;
		}
		set
		{
			engine.lp = value;
		}
	}

	[Category("Connection")]
	[Description("Port on the server where we will connect.")]
	[DefaultValue(22)]
	public int Port
	{
		get
		{
			return engine.lq;
		}
		set
		{
			engine.lq = value;
		}
	}

	[Category("Connection")]
	[Description("Determine if methods are blocking.")]
	[DefaultValue(false)]
	public bool Blocking
	{
		get
		{
			return engine.ml;
		}
		set
		{
			engine.ml = value;
		}
	}

	/// <summary>
	/// Setting moves the engine counter to the given value by difference. Example: with 10
	/// reported, setting 4 calls ns.A(6), while setting 15 calls ns.a(5).
	/// </summary>
	[Category("Connection")]
	[DefaultValue(0)]
	public int DataReady
	{
		get
		{
			return engine.ns.A();
		}
		set
		{
			if (value <= engine.ns.A())
			{
				engine.ns.A(engine.ns.A() - value);
			}
			else
			{
				engine.ns.a(value - engine.ns.A());
			}
		}
	}

	/// <summary>
	/// Only zero has an effect, which calls le.B(). Any other assigned value is ignored, and
	/// reading returns le.A().
	/// </summary>
	[Category("Connection")]
	[Description("Holds total numbers of bytes waiting to leave local side.")]
	[DefaultValue(0)]
	public long DataOut
	{
		get
		{
			return engine.le.A();
		}
		set
		{
			if (value == 0L)
			{
				engine.le.B();
			}
		}
	}

	/// <summary>
	/// Stores the new limit and also resets engine.lt to 0 on every assignment, even if the value
	/// is unchanged.
	/// </summary>
	[Category("Connection")]
	[Description("Total number of seconds to expire before we are automatically disconnected from the server.")]
	[DefaultValue(30)]
	public int Timeout
	{
		get
		{
			return engine.lr;
		}
		set
		{
			engine.lr = value;
			engine.lt = 0;
		}
	}

	[Category("Connection")]
	[Description("Defines number of seconds of inactivity before KeepAlive ignore packets are sent.")]
	[DefaultValue(20)]
	public short KeepAlives
	{
		get
		{
			return engine.ls;
		}
		set
		{
			engine.ls = value;
		}
	}

	[Category("Connection")]
	[Description("Protocol used for the session.")]
	[DefaultValue(SupportedProtocols.SSHAuto)]
	public SupportedProtocols Protocol
	{
		get
		{
			return (SupportedProtocols)engine.b();
		}
		set
		{
			engine.A((ProtocolSettings.ProtocolKind)value);
		}
	}

	public SupportedMACs FingerPrintType
	{
		get
		{
			return (SupportedMACs)engine.lx;
		}
		set
		{
			engine.lx = (ProtocolSettings.MacKind)value;
		}
	}

	/// <summary>
	/// Also rewrites the flag AllocatePty exposes: a non-empty command clears it, an empty one sets
	/// it. The value must not be null, since Length is read unconditionally.
	/// </summary>
	[Category("Connection")]
	[Description("Command to be executed immediately after successful connection.")]
	[DefaultValue("")]
	public string Command
	{
		get
		{
			return engine.lz;
		}
		set
		{
			engine.lz = value;
			if (value.Length > 0)
			{
				engine.lf = false;
			}
			else
			{
				engine.lf = true;
			}
		}
	}

	public string Subsystem
	{
		get
		{
			return engine.ma;
		}
		set
		{
			engine.ma = value;
		}
	}

	/// <summary>
	/// Shares engine.lf with the Command setter, so assign this after Command if both are set.
	/// </summary>
	[Category("Connection")]
	[Description("Determines if pseudo terminal is allocated.")]
	[DefaultValue("True")]
	public bool AllocatePty
	{
		get
		{
			return engine.lf;
		}
		set
		{
			engine.lf = value;
		}
	}

	[Category("Identity")]
	[Description("Login (username) information that will be sent to the server.")]
	[DefaultValue("")]
	public string Login
	{
		get
		{
			return engine.mb;
		}
		set
		{
			engine.mb = value;
		}
	}

	public string EncryptionList
	{
		get
		{
			return engine.mc;
		}
		set
		{
			engine.mc = value;
		}
	}

	public string HMacList
	{
		get
		{
			return engine.md;
		}
		set
		{
			engine.md = value;
		}
	}

	public string KeyExchangeList
	{
		get
		{
			return engine.me;
		}
		set
		{
			engine.me = value;
		}
	}

	public string KeySignatureList
	{
		get
		{
			return engine.mf;
		}
		set
		{
			engine.mf = value;
		}
	}

	[Category("Identity")]
	[Description("Password that will be sent to the server.")]
	[DefaultValue("")]
	public string Password
	{
		get
		{
			return engine.mh;
		}
		set
		{
			engine.mh = value;
		}
	}

	[Category("Connection")]
	[Description("Determines encryption algorithm to be used with SSH.")]
	[DefaultValue(EncryptionMethods.Auto)]
	public EncryptionMethods Encryption
	{
		get
		{
			return (EncryptionMethods)engine.C();
		}
		set
		{
			engine.A((ProtocolSettings.AlgorithmFamily)value);
		}
	}

	[Category("Connection")]
	[Description("Determines if server's STDERR messages are received.")]
	[DefaultValue(true)]
	public bool ShowStdErrorMessages
	{
		get
		{
			return engine.mp;
		}
		set
		{
			engine.mp = value;
		}
	}

	/// <summary>
	/// Read-only cast of the engine's current SessionState into States.
	/// </summary>
	[Category("Connection")]
	[Description("Read-only property that returns current component state.")]
	[DefaultValue(States.Disconnected)]
	public States State => (States)engine.D();

	/// <summary>
	/// Returns the first table string when no prompt is stored. Otherwise it returns a prefix plus
	/// the stored ASCII prompt, and the prefix switches to the second table string when a regex is
	/// also stored.
	/// </summary>
	[Category("Connection")]
	[Description("Prompt string to expect from server.")]
	[DefaultValue("")]
	public string Prompt
	{
		get
		{
			if (engine.lo != null)
			{
				string text = Localization.StringTable.GetString0();
				if (engine.mo != null)
				{
					text = Localization.StringTable.GetString1();
				}
				return text + new string(Encoding.ASCII.GetChars(engine.lo));
			}
			return Localization.StringTable.GetString0();
		}
		// Always clears the stored regex first. A value starting with the second table string has
		// its first six characters dropped, and the remainder is kept both as a compiled Regex and
		// as ASCII bytes. Null or the first table string clears the prompt, and anything else is
		// stored as ASCII bytes only.
		set
		{
			engine.mo = null;
			if (value != null && value.StartsWith(Localization.StringTable.GetString1()))
			{
				engine.mo = new Regex(value.Substring(6));
				engine.lo = Encoding.ASCII.GetBytes(value.Substring(6).ToCharArray());
			}
			else if (value != Localization.StringTable.GetString0() && value != null)
			{
				engine.lo = Encoding.ASCII.GetBytes(value.ToCharArray());
			}
			else
			{
				engine.lo = null;
			}
		}
	}

	[Category("Debugging")]
	[Description("Name of file where debug will be dumped, if any.")]
	[DefaultValue("")]
	public string DebugFile
	{
		get
		{
			return engine.mk;
		}
		set
		{
			engine.mk = value;
		}
	}

	/// <summary>
	/// Write-only. The value goes to engine.B(string) and cannot be read back through this
	/// component.
	/// </summary>
	public string TempAuthorization
	{
		set
		{
			engine.B(value);
		}
	}

	/// <summary>
	/// Always reports the engine's static version string. The setter exists but discards any value.
	/// </summary>
	[Category("General")]
	[Description("Holds version information.")]
	[DefaultValue("")]
	public string Version
	{
		get
		{
			return ProtocolSettings.kw;
		}
		set
		{
		}
	}

	[Category("Proxy")]
	[Description("Specifies the hostname of proxy to use.")]
	[DefaultValue("")]
	public string ProxyHostname
	{
		get
		{
			return engine.mr;
		}
		set
		{
			engine.mr = value;
		}
	}

	[Category("Proxy")]
	[Description("Specifies the login/username to use when connecting to the proxy server.")]
	[DefaultValue("")]
	public string ProxyLogin
	{
		get
		{
			return engine.mt;
		}
		set
		{
			engine.mt = value;
		}
	}

	[Category("Proxy")]
	[Description("Specifies the password to use when connecting to proxy server.")]
	[DefaultValue("")]
	public string ProxyPassword
	{
		get
		{
			return engine.mu;
		}
		set
		{
			engine.mu = value;
		}
	}

	[Category("Proxy")]
	[Description("Specifies the type of proxy to use.")]
	[DefaultValue(ProxyTypes.ProxyNone)]
	public ProxyTypes ProxyType
	{
		get
		{
			return (ProxyTypes)engine.mq;
		}
		set
		{
			engine.mq = (ProxyClient.ProxyType)value;
		}
	}

	[Category("Proxy")]
	[Description("Specifies the port to use for proxy server.")]
	[DefaultValue(1080)]
	public int ProxyPort
	{
		get
		{
			return engine.ms;
		}
		set
		{
			engine.ms = value;
		}
	}

	/// <summary>
	/// Explicit accessors marked Synchronized, so adding and removing handlers lock on this
	/// instance. Combine and Remove build a new delegate each time.
	/// </summary>
	public event ConnectedDelegate ConnectedEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			connectedHandlers = (ConnectedDelegate)Delegate.Combine(connectedHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			connectedHandlers = (ConnectedDelegate)Delegate.Remove(connectedHandlers, value);
		}
	}

	public event DisconnectedDelegate DisconnectedEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			disconnectedHandlers = (DisconnectedDelegate)Delegate.Combine(disconnectedHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			disconnectedHandlers = (DisconnectedDelegate)Delegate.Remove(disconnectedHandlers, value);
		}
	}

	public event DataReceivedDelegate DataReceivedEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			dataReceivedHandlers = (DataReceivedDelegate)Delegate.Combine(dataReceivedHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			dataReceivedHandlers = (DataReceivedDelegate)Delegate.Remove(dataReceivedHandlers, value);
		}
	}

	public event FingerPrintDelegate FingerPrintEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			fingerPrintHandlers = (FingerPrintDelegate)Delegate.Combine(fingerPrintHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			fingerPrintHandlers = (FingerPrintDelegate)Delegate.Remove(fingerPrintHandlers, value);
		}
	}

	public event StateChangedDelegate StateChangedEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			stateChangedHandlers = (StateChangedDelegate)Delegate.Combine(stateChangedHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			stateChangedHandlers = (StateChangedDelegate)Delegate.Remove(stateChangedHandlers, value);
		}
	}

	public event CryptoInformationDelegate CryptoInformationEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			cryptoInformationHandlers = (CryptoInformationDelegate)Delegate.Combine(cryptoInformationHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			cryptoInformationHandlers = (CryptoInformationDelegate)Delegate.Remove(cryptoInformationHandlers, value);
		}
	}

	public event PromptReceivedDelegate PromptReceivedEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			promptReceivedHandlers = (PromptReceivedDelegate)Delegate.Combine(promptReceivedHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			promptReceivedHandlers = (PromptReceivedDelegate)Delegate.Remove(promptReceivedHandlers, value);
		}
	}

	public event LoginChallengeDelegate LoginChallengeEvent
	{
		[MethodImpl(MethodImplOptions.Synchronized)]
		add
		{
			loginChallengeHandlers = (LoginChallengeDelegate)Delegate.Combine(loginChallengeHandlers, value);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		remove
		{
			loginChallengeHandlers = (LoginChallengeDelegate)Delegate.Remove(loginChallengeHandlers, value);
		}
	}

	/// <summary>
	/// Creates the engine and sets its ku member to this component. It then registers the eight
	/// callbacks through overloads of A that differ only by handler type, and none of them take
	/// effect until this runs.
	/// </summary>
	public SSH()
	{
		engine = new ProtocolSettings();
		engine.ku = this;
		engine.A(new ProtocolSettings.ConnectedHandler(OnConnected));
		engine.A(new ProtocolSettings.DisconnectedHandler(OnDisconnected));
		engine.A(new ProtocolSettings.DataReceivedHandler(OnDataReceived));
		engine.A(new ProtocolSettings.StateChangedHandler(OnStateChanged));
		engine.A(new ProtocolSettings.FingerPrintHandler(OnFingerPrint));
		engine.A(new ProtocolSettings.PromptReceivedHandler(OnPromptReceived));
		engine.A(new ProtocolSettings.CryptoInformationHandler(OnCryptoInformation));
		engine.A(new ProtocolSettings.LoginChallengeHandler(OnLoginChallenge));
	}

	/// <summary>
	/// Only clears the engine reference and calls nothing on the engine.
	/// </summary>
	~SSH()
	{
		engine = null;
	}

	/// <summary>
	/// The short timeout is widened to int, so this overload cannot pass more than 32767.
	/// </summary>
	public string WaitFor(string Pattern, short Timeout)
	{
		return engine.A(Pattern, (int)Timeout);
	}

	/// <summary>
	/// The engine also returns a string through the last ref argument, which this overload
	/// discards. The matched pattern index is returned through MatchedId.
	/// </summary>
	public string MultiWaitFor(string[] Pattern, short Timeout, ref int MatchedId)
	{
		string text = string.Empty;
		return engine.A(Pattern, (int)Timeout, ref MatchedId, ref text);
	}

	/// <summary>
	/// Overload without a timeout, which goes to engine.b(string).
	/// </summary>
	public string WaitFor(string Pattern)
	{
		return engine.b(Pattern);
	}

	/// <summary>
	/// Same as above without a timeout. The extra ref string is again discarded.
	/// </summary>
	public string MultiWaitFor(string[] Pattern, ref int MatchedId)
	{
		string text = string.Empty;
		return engine.A(Pattern, ref MatchedId, ref text);
	}

	/// <summary>
	/// Three overloads forward to different engine methods, depending on whether a prompt and
	/// timeout are given.
	/// </summary>
	public string Execute(string Command, string Prompt, short Timeout)
	{
		return engine.A(Command, Prompt, (int)Timeout);
	}

	public string Execute(string Command, string Prompt)
	{
		return engine.A(Command, Prompt);
	}

	public string Execute(string Command)
	{
		return engine.C(Command);
	}

	/// <summary>
	/// With no argument it describes the engine's current state; otherwise the given States value
	/// is cast to SessionState first.
	/// </summary>
	public string StateText()
	{
		return engine.d();
	}

	public string StateText(States StateID)
	{
		return engine.A((ProtocolSettings.SessionState)StateID);
	}

	public void About()
	{
		engine.f();
	}

	/// <summary>
	/// Record and Play only pass the file name on to engine.c and engine.D.
	/// </summary>
	public void Record(string Filename)
	{
		engine.c(Filename);
	}

	public void Play(string Filename)
	{
		engine.D(Filename);
	}

	/// <summary>
	/// Connect uses the configured Hostname and Port. The overloads pass a host, or a host and a
	/// short port, which limits that port to 32767.
	/// </summary>
	public void Connect()
	{
		engine.G();
	}

	public void Connect(string Hostname)
	{
		engine.d(Hostname);
	}

	public void Connect(string Hostname, short Port)
	{
		engine.A(Hostname, Port);
	}

	/// <summary>
	/// The three Disconnect overloads each call a different engine method. Force goes to pk(bool)
	/// and Message goes to E.
	/// </summary>
	public void Disconnect()
	{
		engine.H();
	}

	public void Disconnect(bool Force)
	{
		engine.pk(Force);
	}

	public void Disconnect(string Message)
	{
		engine.E(Message);
	}

	/// <summary>
	/// Every Send overload passes its argument by ref. The engine receives the caller's string or
	/// array variable and could reassign it.
	/// </summary>
	public void Send(string Text, int Offset, int Len)
	{
		engine.A(ref Text, Offset, Len);
	}

	public void Send(string Text)
	{
		engine.A(ref Text);
	}

	public void Send(byte[] Data)
	{
		engine.A(ref Data);
	}

	public void Send(byte[] Data, int Offset, int Len)
	{
		engine.B(ref Data, Offset, Len);
	}

	/// <summary>
	/// ReceiveData and Receive with a count ask the engine for at most or exactly that many bytes.
	/// Which one depends on engine.b and engine.C.
	/// </summary>
	public byte[] ReceiveData(int BytesCount)
	{
		return engine.b(BytesCount);
	}

	public byte[] ReceiveData()
	{
		return engine.j();
	}

	/// <summary>
	/// The Peek members call separate engine methods from the Receive members.
	/// </summary>
	public byte[] PeekData()
	{
		return engine.J();
	}

	public string Receive()
	{
		return engine.k();
	}

	public string Peek()
	{
		return engine.l();
	}

	public string Receive(int BytesCount)
	{
		return engine.C(BytesCount);
	}

	public string ReceiveLine()
	{
		return engine.K();
	}

	public string PeekLine()
	{
		return engine.L();
	}

	/// <summary>
	/// Forwards to engine.h with no argument.
	/// </summary>
	public void SendEOF()
	{
		engine.h();
	}

	/// <summary>
	/// Copies the engine's banner in, lets handlers change it, then writes it back. With no
	/// handlers the same banner is written back unchanged.
	/// </summary>
	internal void OnConnected(object sender, global::SolvaFen.Protocols.ConnectedArgs e)
	{
		ConnectedArgs connectedArgs = new ConnectedArgs(e.GetException());
		connectedArgs.Banner = e.Banner;
		if (connectedHandlers != null)
		{
			connectedHandlers(this, connectedArgs);
		}
		e.Banner = connectedArgs.Banner;
	}

	internal void OnDisconnected(object sender, EventArgs e)
	{
		if (disconnectedHandlers != null)
		{
			disconnectedHandlers(this, e);
		}
	}

	/// <summary>
	/// Builds a fresh argument holding only the byte count, even when no handler is attached.
	/// </summary>
	internal void OnDataReceived(object sender, global::SolvaFen.Protocols.DataReceivedArgs e)
	{
		DataReceivedArgs args = new DataReceivedArgs(e.GetBytesReceived());
		if (dataReceivedHandlers != null)
		{
			dataReceivedHandlers(this, args);
		}
	}

	/// <summary>
	/// Converts both engine states by cast before raising the component event.
	/// </summary>
	internal void OnStateChanged(object sender, global::SolvaFen.Protocols.StateChangedArgs e)
	{
		StateChangedArgs args = new StateChangedArgs((States)e.GetOldState(), (States)e.GetNewState());
		if (stateChangedHandlers != null)
		{
			stateChangedHandlers(this, args);
		}
	}

	/// <summary>
	/// Accept is copied back even when no handler is attached. In that case the engine receives
	/// whatever the new argument holds initially.
	/// </summary>
	internal void OnFingerPrint(object sender, global::SolvaFen.Protocols.FingerPrintArgs e)
	{
		FingerPrintArgs fingerPrintArgs = new FingerPrintArgs(ref e.FingerPrint, e.KeyBlob, e.KeyType);
		if (fingerPrintHandlers != null)
		{
			fingerPrintHandlers(this, fingerPrintArgs);
		}
		e.Accept = fingerPrintArgs.Accept;
	}

	internal void OnPromptReceived(object sender, EventArgs e)
	{
		if (promptReceivedHandlers != null)
		{
			promptReceivedHandlers(this, e);
		}
	}

	/// <summary>
	/// Renames all eight negotiated values into the component argument. IsValid is written back
	/// only when a handler exists, so the engine's own value stands otherwise.
	/// </summary>
	internal void OnCryptoInformation(object sender, global::SolvaFen.Protocols.CryptoInformationArgs e)
	{
		CryptoInformationArgs cryptoInformationArgs = new CryptoInformationArgs(e.GetKeyExchangeAlgorithm(), e.GetHostKeyAlgorithm(), e.GetClientToServerCipher(), e.GetServerToClientCipher(), e.GetClientToServerMac(), e.GetServerToClientMac(), e.GetClientToServerCompression(), e.GetServerToClientCompression());
		if (cryptoInformationHandlers != null)
		{
			cryptoInformationHandlers(this, cryptoInformationArgs);
			e.IsValid = cryptoInformationArgs.Accept;
		}
	}

	/// <summary>
	/// The engine's response is replaced only when a handler ran. Without one, e.Response keeps its
	/// original value.
	/// </summary>
	internal void OnLoginChallenge(object sender, global::SolvaFen.Protocols.LoginChallengeArgs e)
	{
		LoginChallengeArgs loginChallengeArgs = new LoginChallengeArgs(e.Prompt, e.Response);
		if (loginChallengeHandlers != null)
		{
			loginChallengeHandlers(this, loginChallengeArgs);
			e.Response = loginChallengeArgs.Response;
		}
	}
}
