using Algorithms;
using Blowfish;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using SolvaFen.Protocols;
using SolvaFen.Exceptions.SSH;

namespace Core {
	internal class SshSession {
		public string ToHex(string text)
		{
			string result = "";
			string source = text;
			for(int index = 0; index < source.Length; index++)
			{
				char character = source[index];
				int code = character;
				result += string.Format("{0:x2}",Convert.ToUInt32(code.ToString()));
			}
			return result;
		}
		internal void Log(string message)
		{
			Log(message,true);
		}
		internal void Log(string message, bool withTime)
		{
			// logging stuff
			withTime = false;
			
			if(logPath!=null && logPath.Length > 0)
			{
				lock(logLock)
				{
					try
					{
						string line = "";
						if(withTime)
						{
							System.DateTime now = System.DateTime.Now;
							line = now.Minute.ToString();
							line += ":";
							line += now.Second.ToString();
							line += ":";
							line += now.Millisecond.ToString();
							line += " - ";
						}
						line += message;
						//Try to open the file for writing @ end
						FileStream file = File.Open(logPath,FileMode.Append,FileAccess.Write,FileShare.ReadWrite);
						byte[] bytes = System.Text.Encoding.ASCII.GetBytes(line);
						file.Write(bytes,0,bytes.Length);
						file.Close();
					}
					catch(System.Exception)
					{
					}
				}
			}
		}
		// You can set a filename for debug output logging
		// Afterwards, debugging messages will be sent to that file
		// NOTE: the file is opened for append
		internal string logPath = "";
		internal bool blocking = false;
		internal string forwardHost = "";
		internal int forwardPort = 0;
		internal System.Text.RegularExpressions.Regex promptRegex = null;
		internal bool includeStdErr = true;
		internal ProxyType proxyType = ProxyType.None;
		internal string proxyHost = "";
		internal int proxyPort = 1080;
		internal string proxyUser = "";
		internal string proxyPassword = "";

		private ArrayList channels;

		internal string serverVersion;
		internal struct ChannelInfo
		{
			internal long LocalId;
			internal long RemoteId;
			internal SshBuffer Buffer;
		}
		internal String ExitSignalText;
		internal int ExitStatus;
		internal const int MaxBufferSize = 65535;
		internal const int ChunkSize = 32768;
		internal SshBuffer identBuffer;
		internal SshBuffer outgoingBuffer;
		internal object logLock = new object();

		public string Tag = "";

		internal string cipherList;
		internal string macList;
		internal string kexList;
		internal string hostKeyList;
		internal SshBuffer interactiveResponses;
		internal string clientIdentification;
		internal bool identSent;
		internal string banner;
		internal object Owner = null;
		internal bool licenseValid = false;
		internal bool fipsMode = false;
		internal bool stripEscapes = false;
		internal bool telnetCommandPending = false;
		internal bool requestPty = true;
		internal long remoteWindow = 0;
		internal long remoteMaxPacket = 0;
		internal long localWindow = 65535;
		internal string terminalType = "vt100";
		internal int WindowHeight = 25;
		internal int WindowWidth = 80;
		internal byte[] prompt = null;
		internal string hostname = "127.0.0.1";
		internal int port = 22;
		internal int waitTimeout = 30;
		internal short keepAliveInterval = 0;
		internal short idleSeconds = 0;
		private short loginStep = 0;
		internal ProtocolVersion Protocol = ProtocolVersion.Ssh2;
		internal HostKeyAlgorithm HostKeyAlgo = HostKeyAlgorithm.Md5;
		internal string command = "";
		internal string subsystem = "";
		internal string login = "";
		internal string password = null;
		internal bool initialKex = true;
		internal byte[] cachedKey = null;
		private Thread ownerThread = null;
		private Thread receiveThread = null;
		internal KeyContainer privateKey = new KeyContainer();
		internal bool agentForwarding = false;
		private TransportBase transport;
		private int channelCounter = 0;
		internal AuthMethod authMethod = AuthMethod.Password;
		internal bool tryNone = false;
		internal bool tryPassword = false;
		internal bool tryPublicKey = false;
		internal bool tryKeyboard = false;
		internal bool publicKeyPending = false;
		internal bool passwordTried = false;
		internal bool publicKeyTried = false;
		internal bool keyboardTried = false;
		private bool closeRequested = false;
		private byte[] sessionId = null;
		private SessionState state;
		private ReplayProxySocket socket = null;
		private ConnectionState connectionState = ConnectionState.Disconnected;
		internal SshBuffer receiveBuffer = new SshBuffer();
		private SshBuffer packetBuffer = new SshBuffer();
		private SshBuffer identData;
		private SshBuffer hashData;
		public enum ConnectionState
		{
			Disconnected = 0,
			Connecting = 1,
			Connected = 2,
			Disconnecting = 3
		}
		private byte[] readBuffer = new byte[32768];
		private ManualResetEvent connectEvent = null;
		private AutoResetEvent waitEvent = null;
		private AutoResetEvent dataEvent = new AutoResetEvent(false);
		private object waitLock = new object();
		private int channelId = 0;
		private Exception lastError = null;
		private bool legacyServer = false;
		private bool suppressSendLog = false;
		private Timer timer;
		const byte TelnetTerminalType = 24;
		const byte TelnetWindowSize = 31;
		const byte TelnetTerminalSpeed = 32;
		const byte TelnetOptionCount = 39;
		private int[] localOptions = null;
		private int[] remoteOptions = null;
		private byte[] serverKexInit = null;
		private byte[] clientKexInit = null;
		private int keySize = 0;	
		internal int dumpCounter = 0;
		internal Stream logStream;
		private SshBuffer pendingReplay = null;
		private bool strictKex = false;
		private bool nonKexReceived = false;
		private bool kexInitReceived = false;
		//== EVENTS
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ConnectedHandler connectedHandler;
		internal delegate void ConnectedHandler(object sender, ConnectedArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private ConnectionClosedHandler connectionClosedHandler;
		internal delegate void ConnectionClosedHandler(object sender, System.EventArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private DataReceivedHandler dataReceivedHandler;
		internal delegate void DataReceivedHandler(object sender, DataReceivedArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private FingerprintHandler fingerprintHandler;
		internal delegate void FingerprintHandler(object sender, FingerPrintArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private StateChangedHandler stateChangedHandler;
		internal delegate void StateChangedHandler(object sender, StateChangedArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private AuthenticatedHandler authenticatedHandler;
		internal delegate void AuthenticatedHandler(object sender, System.EventArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private CryptoInfoHandler cryptoInfoHandler;
		internal delegate void CryptoInfoHandler(object sender, CryptoInformationArgs args);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private LoginChallengeHandler loginChallengeHandler;
		internal delegate void LoginChallengeHandler(object sender, LoginChallengeArgs args);

		internal enum AuthMethod
		{
			None = 0,
			Password = 1,
			PublicKey = 2,
			PasswordOrKey = 3,
			KeyboardInteractive = 4
		}
		internal enum ProtocolVersion
		{
			Raw = 0,
			Telnet = 1,
			Ssh1 = 2,
			Ssh2 = 3,
			SshAuto = 4,
			Rlogin = 5
		}
		public enum CipherType
		{
			Auto = 0,
			Des = 2,
			TripleDes = 3,
			Blowfish = 6,
			Aes = 7,
			Aes128 = 8,
			Aes192 = 9,
			Aes256 = 10,
			ChaCha20 = 11,
			None = 12
		}
		internal enum HostKeyAlgorithm
		{
			Md5 = 0,
			Sha1 = 1
		}
		internal enum SessionState
		{
			Disconnected = 0,
			Connecting = 1,
			ExchangingIdentification = 2,
			KeyExchange = 3,
			SessionKeySent = 4,
			UserSent = 5,
			RequestingCompression = 6,
			RequestingPty = 7,
			StartingShell = 8,
			Connected = 9,
			Authenticated = 10,
			Closed = 11,
			Disconnecting = 12
		}
		private enum OptionSide
		{
			Will = 0,
			Wont = 1,
			Do = 2,
			Dont = 3
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddConnected(ConnectedHandler handler)
		{
			ConnectedHandler current = connectedHandler;
			ConnectedHandler previous;
			do
			{
			previous = current;
			ConnectedHandler combined = (ConnectedHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref connectedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveConnected(ConnectedHandler handler)
		{
			ConnectedHandler current = connectedHandler;
			ConnectedHandler previous;
			do
			{
			previous = current;
			ConnectedHandler combined = (ConnectedHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref connectedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal void OnConnected(Exception error)
		{
			if( connectedHandler!= null )
			{
				ConnectedArgs args = new ConnectedArgs(error);
				args.Banner = banner;
				connectedHandler( this, args);
				if( args.Banner != null && args.Banner.Length > 0 )
				{
					receiveBuffer.WriteUtf8Bytes(args.Banner);
					if(stripEscapes)
					{
						StripEscapes(ref receiveBuffer);
					}
				}
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddConnectionClosed(ConnectionClosedHandler handler)
		{
			ConnectionClosedHandler current = connectionClosedHandler;
			ConnectionClosedHandler previous;
			do
			{
			previous = current;
			ConnectionClosedHandler combined = (ConnectionClosedHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref connectionClosedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveConnectionClosed(ConnectionClosedHandler handler)
		{
			ConnectionClosedHandler current = connectionClosedHandler;
			ConnectionClosedHandler previous;
			do
			{
			previous = current;
			ConnectionClosedHandler combined = (ConnectionClosedHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref connectionClosedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal void OnConnectionClosed()
		{
			try
			{
				if (timer != null)
				{
					timer.Change(-1,-1);
					timer.Dispose();
					timer = null;
				}
				if(waitEvent != null)
				{
					lastError = new System.Net.Sockets.SocketException(10054);
					lock(waitLock)
					{
						if(waitEvent!=null)
							waitEvent.Set();
					}
				}
			}
			catch(Exception)
			{}

			if( connectionClosedHandler!= null )
			{
				System.EventArgs args = new System.EventArgs();
				try
				{
					connectionClosedHandler(this,args);
				}
				catch(System.Exception)
				{
					if(connectEvent!=null)
						connectEvent.Set();
					throw;
				}
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddDataReceived(DataReceivedHandler handler)
		{
			DataReceivedHandler current = dataReceivedHandler;
			DataReceivedHandler previous;
			do
			{
			previous = current;
			DataReceivedHandler combined = (DataReceivedHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref dataReceivedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveDataReceived(DataReceivedHandler handler)
		{
			DataReceivedHandler current = dataReceivedHandler;
			DataReceivedHandler previous;
			do
			{
			previous = current;
			DataReceivedHandler combined = (DataReceivedHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref dataReceivedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		private int IndexOf(ref byte[] data, int start, int end, ref byte[] pattern, int patternStart)
		{
			while(start < end)
			{
				int position = start;
				int patternIndex = patternStart;
				while(patternIndex < pattern.Length && position < end && data[position] == pattern[patternIndex])
				{
					patternIndex++;
					position++;
				}
				if(patternIndex == pattern.Length) 
					return start;
				if(position == start)
					start++;
				else
					start = position;
			}
			return -1;
		}
		internal void OnDataReceived()
		{
			bool promptFound = false;

			// Test if the received data appears te be the required prompt
			if (prompt!=null && prompt.Length > 0 && waitEvent==null)
			{
				int position;
				if(promptRegex!=null)
				{
					string text = new string(Encoding.UTF8.GetChars(receiveBuffer.Data,receiveBuffer.Start,receiveBuffer.Available()));
					
					// use regex object here
					Match match = promptRegex.Match(text);
					if(match.Success)
						position = receiveBuffer.Start + match.Index;
					else
						position = -1;		
					text = null;
				}
				else
					position = IndexOf(ref receiveBuffer.Data,receiveBuffer.Start,receiveBuffer.End,ref prompt,0);
				if(position >= 0)
				{
					receiveBuffer.End = position;
					promptFound = true;
				}
			}


			if (receiveBuffer.Available() > 0 )
			{
				if(dataReceivedHandler!=null)
				{
					DataReceivedArgs args;
					args = new DataReceivedArgs(receiveBuffer.Available());
					try
					{
						dataReceivedHandler(this, args);
					}
					catch (System.Exception)
					{
						throw;
					}
				}
			}

			if(promptFound)
			{
				OnAuthenticated();
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddFingerprint(FingerprintHandler handler)
		{
			FingerprintHandler current = fingerprintHandler;
			FingerprintHandler previous;
			do
			{
			previous = current;
			FingerprintHandler combined = (FingerprintHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref fingerprintHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveFingerprint(FingerprintHandler handler)
		{
			FingerprintHandler current = fingerprintHandler;
			FingerprintHandler previous;
			do
			{
			previous = current;
			FingerprintHandler combined = (FingerprintHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref fingerprintHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal bool OnFingerprint(ref byte[] fingerprint, string keyText, string algorithm)
		{
			if( fingerprintHandler != null)
			{
				FingerPrintArgs args = new FingerPrintArgs(ref fingerprint, keyText, algorithm);
				try
				{
					fingerprintHandler(this, args);
				}
				catch (System.Exception)
				{
					throw;
				}
				return args.Accept;
			}
			else
				return true;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddStateChanged(StateChangedHandler handler)
		{
			StateChangedHandler current = stateChangedHandler;
			StateChangedHandler previous;
			do
			{
			previous = current;
			StateChangedHandler combined = (StateChangedHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref stateChangedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveStateChanged(StateChangedHandler handler)
		{
			StateChangedHandler current = stateChangedHandler;
			StateChangedHandler previous;
			do
			{
			previous = current;
			StateChangedHandler combined = (StateChangedHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref stateChangedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal void OnStateChanged(ConnectionState newState, ConnectionState oldState)
		{
			if( stateChangedHandler != null )
			{
				StateChangedArgs args;
				args = new StateChangedArgs(newState, oldState);
				try
				{
					stateChangedHandler(this, args);
				}
				catch (System.Exception)
				{
					throw;
				}
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddAuthenticated(AuthenticatedHandler handler)
		{
			AuthenticatedHandler current = authenticatedHandler;
			AuthenticatedHandler previous;
			do
			{
			previous = current;
			AuthenticatedHandler combined = (AuthenticatedHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref authenticatedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveAuthenticated(AuthenticatedHandler handler)
		{
			AuthenticatedHandler current = authenticatedHandler;
			AuthenticatedHandler previous;
			do
			{
			previous = current;
			AuthenticatedHandler combined = (AuthenticatedHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref authenticatedHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal void OnAuthenticated()
		{
			if( authenticatedHandler!= null )
			{
				System.EventArgs args = new System.EventArgs();
				authenticatedHandler(this, args);
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddCryptoInfo(CryptoInfoHandler handler)
		{
			CryptoInfoHandler current = cryptoInfoHandler;
			CryptoInfoHandler previous;
			do
			{
			previous = current;
			CryptoInfoHandler combined = (CryptoInfoHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref cryptoInfoHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveCryptoInfo(CryptoInfoHandler handler)
		{
			CryptoInfoHandler current = cryptoInfoHandler;
			CryptoInfoHandler previous;
			do
			{
			previous = current;
			CryptoInfoHandler combined = (CryptoInfoHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref cryptoInfoHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal bool OnCryptoInfo(string protocolName, string remoteVersion, string cipherIn, string cipherOut, string macIn, string macOut, string hostKey, string keyExchange)
		{
			if(cryptoInfoHandler!=null)
			{
				CryptoInformationArgs args;
				args = new CryptoInformationArgs(protocolName,remoteVersion,cipherIn,cipherOut,macIn,macOut,hostKey,keyExchange);
				try
				{
					cryptoInfoHandler(this,args);
				}
				catch (System.Exception)
				{
					throw;
				}
				return args.IsComplete;
			}
			else
				return true;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void AddLoginChallenge(LoginChallengeHandler handler)
		{
			LoginChallengeHandler current = loginChallengeHandler;
			LoginChallengeHandler previous;
			do
			{
			previous = current;
			LoginChallengeHandler combined = (LoginChallengeHandler)System.Delegate.Combine(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref loginChallengeHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void RemoveLoginChallenge(LoginChallengeHandler handler)
		{
			LoginChallengeHandler current = loginChallengeHandler;
			LoginChallengeHandler previous;
			do
			{
			previous = current;
			LoginChallengeHandler combined = (LoginChallengeHandler)System.Delegate.Remove(previous, handler);
			current = System.Threading.Interlocked.CompareExchange(ref loginChallengeHandler, combined, previous);
			}
			while((object)current!=(object)previous);
		}
		internal string OnLoginChallenge(string challenge, string response)
		{
			if (loginChallengeHandler != null)
			{
				LoginChallengeArgs args = new LoginChallengeArgs(challenge,response);
				try
				{
					loginChallengeHandler(this, args);
				}
				catch (System.Exception)
				{
					throw;
				}
				return args.Response;
			}
			else
				return response;
		}
		internal static string ProductName = "SSH.NET";
		internal static string ProductVersion = "2.9.4.213 DEMO";
		internal SshSession()
		{
			ownerThread = Thread.CurrentThread;
			//Output descriptive message to logfile
			Log("SSH::Constructor start ----------------------------- NEW SESSION -----\r\n");

			socket = null;
			transport = new TransportBase(this);
			SetState(SessionState.Disconnected);
			interactiveResponses = new SshBuffer();
			interactiveResponses.WriteByte((byte)0);
			SetCipherList();
			SetMacList();
			SetHostKeyList();
			SetKexList();
			Log("SSH::Constructor end\r\n");
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int GetWindowWidth()
		{
			return WindowWidth;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetWindowWidth(int value)
		{
			if( WindowWidth!= value && GetConnectionState() == ConnectionState.Connected )
			{
				switch (GetProtocol())
				{
					case ProtocolVersion.Telnet:
						 byte[] telnetData = new byte[9];
							  
						telnetData[0]=255; telnetData[1]=250; telnetData[2]=31;
						telnetData[3]=(byte)(value/256);
						telnetData[4]=(byte)(value%256);
						telnetData[5]=(byte)(WindowHeight/256);
						telnetData[6]=(byte)(WindowHeight%256);
						telnetData[7]=255; telnetData[8]=240;	
						SendPacket(ref telnetData,0,9);
						break;					
					case ProtocolVersion.Ssh1:
						transport.SendMessageType(11);
						transport.PlainOutput.WriteUInt32(WindowHeight);
						transport.PlainOutput.WriteUInt32(value);
						transport.PlainOutput.WriteUInt32(0);
						transport.PlainOutput.WriteUInt32(0);
						byte[] ssh1Packet = transport.BuildPacket();
						SendPacket(ref ssh1Packet);
						ssh1Packet = null;
						break;
					case ProtocolVersion.Ssh2:
						transport.SendMessageType(98);
						transport.PlainOutput.WriteUInt32(channelId);
						transport.PlainOutput.WriteUtf8String("window-change");
						transport.PlainOutput.AppendByte(0);
						transport.PlainOutput.WriteUInt32(value);
						transport.PlainOutput.WriteUInt32(WindowHeight);
						transport.PlainOutput.WriteUInt32(0);
						transport.PlainOutput.WriteUInt32(0);
						byte[] ssh2Packet = transport.BuildPacket();
						SendPacket(ref ssh2Packet);
						ssh2Packet = null;
						break;
					default:
						break;
				}
			}	
			WindowWidth = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int GetWindowHeight()
		{
			return WindowHeight;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetWindowHeight(int value)
		{
			if( WindowHeight!= value && GetConnectionState() == ConnectionState.Connected )
			{
				switch (GetProtocol())
				{
					case ProtocolVersion.Telnet:
						 byte[] telnetData = new byte[9];
							  
						telnetData[0]=255; telnetData[1]=250; telnetData[2]=31;
						telnetData[3]=(byte)(WindowWidth/256);
						telnetData[4]=(byte)(WindowWidth%256);
						telnetData[5]=(byte)(value/256);
						telnetData[6]=(byte)(value%256);
						telnetData[7]=255; telnetData[8]=240;	
						SendPacket(ref telnetData,0,9);
						break;					
					case ProtocolVersion.Ssh1:
						transport.SendMessageType(11);
						transport.PlainOutput.WriteUInt32(value);
						transport.PlainOutput.WriteUInt32(WindowWidth);
						transport.PlainOutput.WriteUInt32(0);
						transport.PlainOutput.WriteUInt32(0);
						byte[] ssh1Packet = transport.BuildPacket();
						SendPacket(ref ssh1Packet);
						ssh1Packet = null;
						break;
					case ProtocolVersion.Ssh2:
						transport.SendMessageType(98);
						transport.PlainOutput.WriteUInt32(channelId);
						transport.PlainOutput.WriteUtf8String("window-change");
						transport.PlainOutput.AppendByte(0);
						transport.PlainOutput.WriteUInt32(WindowWidth);
						transport.PlainOutput.WriteUInt32(value);
						transport.PlainOutput.WriteUInt32(0);
						transport.PlainOutput.WriteUInt32(0);
						byte[] ssh2Packet = transport.BuildPacket();
						SendPacket(ref ssh2Packet);
						ssh2Packet = null;
						break;
					default:
						break;
				}
			}	
			WindowHeight = value;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal ProtocolVersion GetProtocol()
		{
			return Protocol;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetProtocol(ProtocolVersion value)
		{
			Protocol = value;
			switch (Protocol)
			{
				case ProtocolVersion.Ssh1:
				case ProtocolVersion.Ssh2:
				case ProtocolVersion.SshAuto:
					port = 22;
					break;
				case ProtocolVersion.Telnet:
					port = 23;
					break;
				case ProtocolVersion.Rlogin:
					port = 513;
					break;
				default:
					break;
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal CipherType GetCipher()
		{
			return transport.CipherType;
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetCipher(CipherType value)
		{
			transport.CipherType = value;
			SetCipherList();
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal int GetCompression()
		{
			return transport.CompressionPending;
		}
		[System.Runtime.CompilerServices.SpecialName]						
		internal void SetCompression(int value)
		{
			transport.CompressionPending = value;
		}

		[System.Runtime.CompilerServices.SpecialName]
		internal ConnectionState GetConnectionState()
		{
			return MapState(state);
		}
		internal ConnectionState MapState(SessionState value)
		{
			switch (value)
			{
				case SessionState.Disconnected:
				case SessionState.Closed:
					return ConnectionState.Disconnected;
				case SessionState.Connecting:
				case SessionState.ExchangingIdentification:
				case SessionState.KeyExchange:
				case SessionState.SessionKeySent:
				case SessionState.UserSent:
				case SessionState.RequestingPty:
				case SessionState.StartingShell:
					return ConnectionState.Connecting;
				case SessionState.Disconnecting:
					return ConnectionState.Disconnecting;
				case SessionState.Connected:
				case SessionState.Authenticated:
					return ConnectionState.Connected;
				default:
					return ConnectionState.Disconnected;
			}
		}
		[System.Runtime.CompilerServices.SpecialName]
		internal void SetLicenseKey(string value)
		{
			string key = value;
			string ticks, expected, computed;
			int separator = key.IndexOf("|");
			if(separator > 0)
			{
				ticks = key.Substring(0, separator-1).Trim();
				expected = key.Substring(separator+1).Trim();

				Algorithms.HmacSha1Mac mac;
				mac = new Algorithms.HmacSha1Mac();	
				byte[] input;
				input = Encoding.ASCII.GetBytes(("SolvaFen.Client.MacSHA1" + ticks).ToCharArray());
				computed = Convert.ToBase64String( mac.ComputeHash( input ) );
				if(computed==expected)
				{
					long age = System.DateTime.Now.Ticks-Convert.ToInt64(ticks);
					if(age > 26784003750000L || age < 0)
					{
						throw new LicenseInvalidException("Temporary ASPX license expired.");
					}
					licenseValid = true;
				}
			}
		}
		internal void ShowAbout()
		{
			System.Windows.Forms.MessageBox.Show("SolvaFen.Client.SSH " + ProductVersion, "About");
		}
		internal string GetStateText()
		{
			return StateToText(MapState(state));
		}
		internal string StateToText(ConnectionState value)
		{
			switch (value)
			{
			case ConnectionState.Disconnected :
				return "Disconnected";
			case ConnectionState.Connecting :
				return "Connecting";
			case ConnectionState.Connected :
				return "Connected";
			case ConnectionState.Disconnecting :
				return "Disconnecting";
			default :
				return "Unknown state";
			}
		}
		void SetState(SessionState value)
		{
			string name = value.ToString();
			Log("SetState start: " + name + "\r\n");
			
			state = value;		
			ConnectionState newState = MapState(value);

			if (newState != connectionState)
			{
				ConnectionState oldState = connectionState;
				connectionState = newState;
				OnStateChanged(newState, oldState);
			}
		    Log("SetState end\r\n");
		}
		void OnConnect(IAsyncResult result)
		{
			if(proxyType==ProxyType.None)
			{
				if (result.AsyncState != socket)
					return;
			}
			DispatchConnect(result);
		}
		void OnSend(IAsyncResult result)
		{
			lock (this)
			{
				HandleSend(result);

				if(dataEvent!=null)
					dataEvent.Set();
			}
		}
		void HandleSend(IAsyncResult result)
		{
			try
			{
				socket.OnProxyReceived(result);
			}
			catch (System.Exception)
			{
			}
			DispatchConnect(result);
		}
		void DispatchConnect(IAsyncResult result)
		{
			switch (Protocol)
			{
				case ProtocolVersion.Raw:
				case ProtocolVersion.Telnet:
					TelnetConnected(result);
					break;
				case ProtocolVersion.Ssh1:
				case ProtocolVersion.Ssh2:
				case ProtocolVersion.SshAuto:
					SshConnected(result);
					break;
				case ProtocolVersion.Rlogin:
					RloginConnected(result);
					break;
			}
		}
		void RloginConnected(IAsyncResult result)
		{
			if (result.AsyncState != socket)
				return;

			idleSeconds = 0;
			try
			{
				switch (state)
				{
					case SessionState.Connecting :
						socket.EndProxyConnect(result);
						string init = "\0";
						init += login;
						init += "\0";
						init += login;
						init += "\0";
						init += terminalType;
						init += "/38400\0";
						SetState(SessionState.StartingShell);
						byte[] initBytes = Encoding.UTF8.GetBytes(init);
						socket.ReplaySend(initBytes);
						receiveThread = Thread.CurrentThread;
						socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
						break;
					case SessionState.Disconnecting :
						Log("CLOSESOCKET1\r\n");
						socket.StopReplay();
						SetState(SessionState.Disconnected);
						break;
					default :
						break;
				}
			}
			catch (System.Exception error)
			{
				if(socket!=null)
				{
					Log("CLOSESOCKET2" + error.Message + "\r\n");
					socket.StopReplay();
				}
				lastError = error;
				if (state < SessionState.Authenticated)						
				{
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnected(error);
						connectEvent.Set();
					}
				}
				else
				{
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnectionClosed();
					}
					if(connectEvent!=null)
					{
						connectEvent.Set();
						throw;
					}
				}
			}			
		}
		void TelnetConnected(IAsyncResult result)
		{
			Log("MethodNotification:start\r\n");

			idleSeconds = 0;

			try
			{
				switch (state)
				{
				case SessionState.Connecting :
					
					Log("MethodNotification:ExtendedStates.Connecting\r\n");
					socket.EndProxyConnect(result);
					if (Protocol == ProtocolVersion.Raw)
					{
						loginStep = -1;
						SetState(SessionState.Authenticated);
						OnConnected((Exception)null);
						SetState(SessionState.Connected);
						if(connectEvent!=null)
							connectEvent.Set();
					}
					else
						SetState(SessionState.StartingShell);

					receiveThread = Thread.CurrentThread;
					socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
					
					idleSeconds = 0;
					break;
		
				case SessionState.Disconnecting :
					Log("MethodNotification:ExtendedStates.Disconnecting\r\n");
					
					Log("CLOSESOCKET3\r\n");
					socket.StopReplay();
					SetState(SessionState.Disconnected);
					break;
		

				default :
					Log("MethodNotification:ExtendedStates.Default\r\n");
					break;
				}
			}
			catch (System.Exception error)
			{
				Log("MethodNotification:EXCEPTION" + error.Message + "\r\n");
				if(socket!=null)
				{
					Log("CLOSESOCKET4" + error.Message + "\r\n");
					socket.StopReplay();
				}
				lastError = error;
				if (state < SessionState.Authenticated)						
				{
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnected(error);
						if(connectEvent!=null)
							connectEvent.Set();
					}
				}
				else
				{
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnectionClosed();
					}
					if(connectEvent!=null)
					{
						connectEvent.Set();
						throw;
					}
				}
			}
		}
		void SshConnected(IAsyncResult result)
		{
			if (result.AsyncState != socket && socket.ProxyKind == ProxyType.None)
				return;

			idleSeconds = 0;
			try
			{
				switch (state)
				{
					case SessionState.Connecting :
						socket.EndProxyConnect(result);
						lock (this)
						{
							if (!identSent)
							{
								byte[] identification = Encoding.UTF8.GetBytes(clientIdentification);
								identSent = true;
								socket.BeginReplaySend(identification, 0, identification.Length, SocketFlags.None, new AsyncCallback(OnSend), this);
							}
						}
						SetState(SessionState.ExchangingIdentification);
						receiveThread = Thread.CurrentThread;
						socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
						break;

					case SessionState.Disconnecting :	
						try
						{
							Log("CLOSESOCKET5\r\n");
							socket.StopReplay();
						}
						catch (System.Exception)  // Anyway, we are not connected no reason to close
						{
						}
						SetState(SessionState.Disconnected);
						break;

					default :
						break;
				}
			}
			catch (System.Exception error)
			{
				if(socket!=null)
				{
					Log("CLOSESOCKET6" + error.Message + "\r\n");
					try
					{
						socket.StopReplay();
					}
					catch (System.Exception)  // Anyway, we are not connected no reason to close
					{
					}
				}
				lastError = error;
				if (state < SessionState.Connected)						
				{
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnected(error);
						if(connectEvent!=null)
							connectEvent.Set();
					}
				}
				else
				{
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnectionClosed();
					}
					if(connectEvent!=null)
					{
						connectEvent.Set();
						throw;
					}
				}
			}
		}								
		void OnReceive(IAsyncResult result)
		{
			lock (this)
			{
				DispatchReceive(result);
				if(dataEvent!=null)
					dataEvent.Set();
			}		
		}
		void DispatchReceive(IAsyncResult result)
		{
			switch (Protocol)
			{
				case ProtocolVersion.Raw:
				case ProtocolVersion.Telnet:
					if (socket!=null)
						TelnetReceive(result);
					break;
				case ProtocolVersion.Rlogin:
					if(socket!=null)
						RloginReceive(result);
					break;
				case ProtocolVersion.Ssh1:
				case ProtocolVersion.Ssh2:
				case ProtocolVersion.SshAuto:
					try
					{
						SshReceive(result);
					}
					catch (System.Exception)
					{
						if(ownerThread!=null && ownerThread == Thread.CurrentThread)
							throw;
					}
					break;
			}
		}
		void TelnetReceive(IAsyncResult result)
		{
			int received = 0;
			
			string before = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.Available()));

			Log("TelnetReceive before new receive: " + before + "\r\n");
			try
			{
				received = socket.OnProxyConnected(result);
			}
			catch (System.Exception)
			{
			}
			if (received > 0 && logStream != null)
				DumpReceived(ref readBuffer, 0, received);

			if (received > 0)
			{		
				idleSeconds = 0;
				receiveBuffer.WriteRange(ref readBuffer, 0, received);
			}
			else if (state >= SessionState.StartingShell)
			{
				if (state != SessionState.Disconnected)
				{
					SetState(SessionState.Disconnected);
					OnConnectionClosed();
				}
				
				//Close the socket
				try
				{
					Log("CLOSESOCKET7\r\n");
					socket.StopReplay();
				}
				catch(System.Exception)
				{}

				if(connectEvent!=null)
					connectEvent.Set();
				return;
			}

			// Proccess the new data
			if(logPath!=null && logPath.Length > 0)
			{
				string after = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.Available()));
	
				Log("\r\nRECV: " + after + "\r\n" + ToHex(before) + "\r\n");
			}

			//Process the binary telnet negotations
			if (receiveBuffer.Available() > 0)
			{
				if (Protocol == ProtocolVersion.Telnet)
				{
					do
					{
						bool hasCommand = false;
						if (!telnetCommandPending)
						{
							int index = receiveBuffer.Start;
							for (; index < receiveBuffer.End && !hasCommand; index++)
							{
								if (receiveBuffer.Data[index] == 255)
								{
									hasCommand = true;
								}
							}
						}
						if (hasCommand || telnetCommandPending)
						{
							ProcessTelnetCommands();
						}
						if(telnetCommandPending)
						{
							try
							{
								receiveThread = Thread.CurrentThread;
								socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
							}
							catch (System.Exception)
							{
							}
							return;
						}
					} while (telnetCommandPending);
				}
		
				//Parse the prompt ... login: or Password: requests
				if(loginStep >= 0)
				{
					if(login.Length==0 && (password==null || password.Length==0))
					{
						loginStep = -1;
						SetState(SessionState.Authenticated);
						OnConnected((Exception)null);
						SetState(SessionState.Connected);
						if(connectEvent!=null)
							connectEvent.Set();
					}
				}			
			
				if (receiveBuffer.Available() > 0)
				{
					if(loginStep >= 0)
					{
						ProcessLogin();
					}

					if(stripEscapes)
					{
						StripEscapes(ref receiveBuffer);
					}

					if(receiveBuffer.Available() > 0 && loginStep == -1)
					{
						if(waitEvent==null)
						{
							OnDataReceived();
						}
						else
						{
							lock(waitLock)
							{
								if(waitEvent!=null)
									waitEvent.Set();
							}
						}
					}
				}			
			}
			if (state != SessionState.Disconnected)
			{
				idleSeconds = 0;
				try
				{
					receiveThread = Thread.CurrentThread;
					socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
				}
				catch (System.Exception)
				{
					// if something is wrong with the connection (e.g. not connected...)
				}
			}
		}
		void RloginReceive(IAsyncResult result)
		{
			int received = 0;
			try
			{
				received = socket.OnProxyConnected(result);
			}
			catch (System.Exception)
			{
			}
			if (received > 0 && logStream != null)
				DumpReceived(ref readBuffer, 0, received);
			
			if (received > 0)
			{
				idleSeconds = 0;
				receiveBuffer.WriteRange(ref readBuffer, 0, received);
			}
			else if (state >= SessionState.StartingShell)
			{
				if (state != SessionState.Disconnected)
				{
					SetState(SessionState.Disconnected);
					OnConnectionClosed();
				}
				
				try
				{
					Log("CLOSESOCKET8\r\n");
					socket.StopReplay();
				}
				catch(System.Exception)
				{}
				if(connectEvent!=null)
					connectEvent.Set();
				return;
			}
			string text = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.Available()));

			Log("RloginReceive after new receive: " + text + "\r\n");
			if (receiveBuffer.Available() > 0)
			{
				if (state == SessionState.StartingShell)
				{
					if (receiveBuffer.Data[receiveBuffer.Start] == 0)
					{
						receiveBuffer.Skip(1);
						state = SessionState.Connected;
					}
					else
					{
						SetState(SessionState.Disconnected);
						OnConnectionClosed();

						try
						{
							Log("CLOSESOCKET9\r\n");
							socket.StopReplay();
						}
						catch (System.Exception)
						{
						}
						if(connectEvent!=null)
							connectEvent.Set();
						return;
					}	
				}
				if (receiveBuffer.Available() > 0)
				{
					if(password!=null && password.Length!=0 )
					{
						if(loginStep >= 0)
						{
							if(login.Length==0)
							{
								loginStep = -1;
								SetState(SessionState.Authenticated);
								OnConnected((Exception)null);
								SetState(SessionState.Connected);
	
							}
						}		
					
						if(loginStep >= 0)
						{
							ProcessLogin();
						}
					}
	
					if(stripEscapes)
					{
						StripEscapes(ref receiveBuffer);
					}
					if (receiveBuffer.Available() > 0)
					{
						if(waitEvent==null)
						{
							OnDataReceived();
						}
						else
						{
							lock(waitLock)
							{
								if(waitEvent!=null)
									waitEvent.Set();
							}
						}
					}
				}
				
			}
			if (state != SessionState.Disconnected)
			{
				idleSeconds = 0;
				try
				{
					receiveThread = Thread.CurrentThread;
					socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
				}
				catch (System.Exception)
				{
					// if something is wrong (e.g. not connected...)
				}
			}
		}									
		void ProcessLogin()
		{
			int index;
			string text = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.Available()));
			byte[] data;
			switch (loginStep)
			{
				case 0 :
					if (login.Length == 0)
					{
						loginStep++;
						ProcessLogin();
					}
					else if ((text.IndexOf("ogin:") > 0 || text.IndexOf("sername:") > 0 || text.ToLower().IndexOf("enter user name") > -1))
					{
						text = login;
						if (Protocol!=ProtocolVersion.Rlogin)
							text+= "\r\n";
						else
							text+= "\r";
						data = Encoding.UTF8.GetBytes(text);
						receiveBuffer.Reset();
						loginStep++;
						SendPacket(ref data);
						data = null;
					}
					break;

				case 1 :  // Several OS'es, no need to check for empty
					if (password == null || password.Length == 0)
					{
						loginStep = -1;
						SetState(SessionState.Authenticated);
						OnConnected((Exception)null);
						SetState(SessionState.Connected);
						if(connectEvent!=null)	
							connectEvent.Set();

						if (command.Length > 0)
						{
							text = command;
							if (Protocol!=ProtocolVersion.Rlogin)
								text+= "\r\n";
							else
								text+= "\r";
							data = Encoding.UTF8.GetBytes(text);
							receiveBuffer.Reset();
							SendPacket(ref data);
							data = null;
						}
					}
					else if ((text.IndexOf("assword:") > 0 || text.ToLower().IndexOf("enter password") > -1))
					{
						text = password;
						if (Protocol!=ProtocolVersion.Rlogin)
							text+= "\r\n";
						else
							text+= "\r";
						data = Encoding.UTF8.GetBytes(text);
						receiveBuffer.Reset();
						loginStep++;
						suppressSendLog = true;
						SendPacket(ref data);
						suppressSendLog = false;
						data = null;
					}
					break;

				case 2 :
					// check whether we got some data or not yet (ignore CR and LF)
					bool hasData = false;
					index = 0;
					for (; index < receiveBuffer.Available() && !hasData; index++)
						if (receiveBuffer.Data[index] != 13 && receiveBuffer.Data[index] != 10)
							hasData = true;
					if (!hasData)
						return;
					if ((text.IndexOf("nvalid") > 0 || text.IndexOf("ncorrect") > 0 || text.ToLower().IndexOf("failed") > 0))
					{
						lastError = new AuthorizationException("Server returned the error: Invalid password!");
						Log("CLOSESOCKET10\r\n");
						socket.StopReplay();
						socket = null;
						if (state != SessionState.Disconnected)
						{
							SetState(SessionState.Disconnected);
							OnConnected(lastError);
							OnConnectionClosed();
						}
						if(connectEvent!=null)	
							connectEvent.Set();
					}
					else
					{
						loginStep = -1;
						SetState(SessionState.Authenticated);
						OnConnected((Exception)null);
						SetState(SessionState.Connected);
						if(connectEvent!=null)	
							connectEvent.Set();
						if (command.Length > 0)
						{
							text = command;
							text += "\r\n";
							data = Encoding.UTF8.GetBytes(text);
							receiveBuffer.Reset();
							SendPacket(ref data);
							data = null;
						}
					}
					break;
			}
		}
		void ProcessTelnetCommands()
		{
			int index, length;
			int parseState = 0;
			index = 0;
			for (; index < receiveBuffer.Available(); index++)
			{
				switch (parseState)
				{
					case 0 :
						if (receiveBuffer.Data[receiveBuffer.Start + index] == 255)
						{
							parseState = 1;
							telnetCommandPending = true;
						}
						break;

					case 1 :
						switch (receiveBuffer.Data[receiveBuffer.Start + index])
						{
							case 241 :
							case 242 :
							case 243 :
							case 244 :
							case 245 :
							case 246 :
							case 247 :
							case 248 :
							case 249 :
								break;

							case 255 :
								parseState = 0;
								telnetCommandPending = false;
								Array.Copy(receiveBuffer.Data, index + 1, receiveBuffer.Data, index, receiveBuffer.End - index - 1);
								receiveBuffer.Consume(1);
								if (index > 0) index--;
								break;

							case 251 :
							case 252 :
							case 253 :
							case 254 :
								length = receiveBuffer.Data[receiveBuffer.Start + index] - 251;
								HandleTelnetOption(length, ref receiveBuffer.Data, receiveBuffer.Start + index, 2);
								if (index > 0)
								{
									if (receiveBuffer.End-receiveBuffer.Start > 3)
										Array.Copy(receiveBuffer.Data, index + 2, receiveBuffer.Data, index - 1, receiveBuffer.End - index - 2);
									receiveBuffer.Consume(3);
								}
								ProcessTelnetCommands();
								telnetCommandPending = false;
								return;

							case 250 :
								length = 0;
								bool complete = false;
								while (length + index < receiveBuffer.End && !complete)
								{
									if (receiveBuffer.Data[receiveBuffer.Start + index + length] == 240) complete = true;
									length++;
								}
								if (complete)
								{
									HandleTelnetOption(4, ref receiveBuffer.Data, receiveBuffer.Start + index, 2);
									if (receiveBuffer.End - receiveBuffer.Start > length + 1)
										Array.Copy(receiveBuffer.Data, index + length, receiveBuffer.Data, index - 1, receiveBuffer.End - index - length);
									receiveBuffer.Consume(length + 1);
									ProcessTelnetCommands();
									telnetCommandPending = false;
								}
								else
									return;
								break;
						}
						break;

					case 2 :
						if (receiveBuffer.Data[index] == 240)
						{
							parseState = 0;
							telnetCommandPending = false;
						}
						break;
				}
			}
		}
		void SendTelnetOption(OptionSide side, byte option)
		{
			if (option < TelnetOptionCount)
			{
				if (side == OptionSide.Will || side == OptionSide.Wont)
					localOptions[option] = (int) side;
				else
					remoteOptions[option] = (int) side;
			}
			byte[] data = new byte[] {255, (byte) (251 + (byte) side), option};
			SendPacket(ref data);
			data = null;
		}
		void NegotiateOption(OptionSide request, OptionSide localReply, OptionSide remoteReply, byte option)
		{
			bool localRequest = false, remoteRequest = false;

			if (request == OptionSide.Do || request == OptionSide.Dont)
				localRequest = true;
	
			if (request == OptionSide.Will || request == OptionSide.Wont)
				remoteRequest = true;
	
			if (localRequest && localOptions[option] == -1)
				SendTelnetOption(localReply, option);
			else if (remoteRequest && remoteOptions[option] == -1)
				SendTelnetOption(remoteReply, option);

			if (remoteRequest && remoteOptions[option] == -1)
				SendTelnetOption(remoteReply, option);
			else if (localRequest && localOptions[option] == -1)
				SendTelnetOption(localReply, option);
		}	
		int HandleTelnetOption(int verb, ref byte[] data, int offset, int count)
		{
			if (count < 2)
				return 0;
			switch (data[offset + 1])
			{
				case 24 :
					NegotiateOption((OptionSide) verb, OptionSide.Will, OptionSide.Dont, TelnetTerminalType);
					if (verb == 4)
					{
						byte[] reply = new byte[1024];
						reply[0] = 255;
						reply[1] = 250;
						reply[2] = 24;
						reply[3] = 0;
						Encoding.UTF8.GetBytes(terminalType, 0, terminalType.Length, reply, 4);
						reply[terminalType.Length + 4] = 255;
						reply[terminalType.Length + 5] = 240;
						SendPacket(ref reply, 0, 6 + terminalType.Length);
						reply = null;
					}
					break;
				case 31 :
					if (verb == 0)
					{
						SendTelnetOption(OptionSide.Do, TelnetWindowSize);
					}
					else if (verb == 2)
					{
						SendTelnetOption(OptionSide.Will, TelnetWindowSize);
						byte[] sizeData = new byte[9];
						sizeData[0] = 255;
						sizeData[1] = 250;
						sizeData[2] = 31;
						sizeData[3] = (byte) (WindowWidth / 256);
						sizeData[4] = (byte) (WindowWidth % 256);
						sizeData[5] = (byte) (WindowHeight / 256);
						sizeData[6] = (byte) (WindowHeight % 256);
						sizeData[7] = 255;
						sizeData[8] = 240;
						SendPacket(ref sizeData, 0, 9);
						sizeData = null;
					}
					break;
				case 32 :
					if (verb == 2)
					{
						SendTelnetOption(OptionSide.Will, data[offset + 1]);
					}
					if (verb == 0)
					{
						SendTelnetOption(OptionSide.Dont, data[offset + 1]);
					}
					if (verb == 4)
					{
						SendTelnetOption(OptionSide.Will, TelnetTerminalSpeed);
						byte[] speedData = new byte[3 + 14];
						speedData[0] = 255;
						speedData[1] = 250;
						speedData[2] = TelnetTerminalSpeed;
						Encoding.UTF8.GetBytes("38400,38400", 0, 11, speedData, 3);
						speedData[speedData.Length - 2] = 255;
						speedData[speedData.Length - 1] = 240;
						SendPacket(ref speedData, 0, speedData.Length);
						speedData = null;
					}
					break;
				case 1 :
					NegotiateOption((OptionSide) verb, OptionSide.Wont, OptionSide.Do, 1);
					break;
				case 3 :
					NegotiateOption((OptionSide) verb, OptionSide.Will, OptionSide.Do, 3);
					break;
				default :
					if (verb == 2)
					{
						SendTelnetOption(OptionSide.Wont, data[offset + 1]);
					}
					if (verb == 0)
					{
						SendTelnetOption(OptionSide.Dont, data[offset + 1]);
					}
					break;
			}
			return 0;
		}
		void SshReceive(IAsyncResult result)
		{
			ReceiveNotification(result, 1);
		}
		void ReceiveNotification(IAsyncResult result, int readSocket)
		{
			//Log the call
			Log("ReceiveNotification:start\r\n");

			int received = 1;
			int identified = 0;

			try
			{
				switch (state)
				{
					case SessionState.ExchangingIdentification :
						Log("ReceiveNotification:ExchangingIdentification\r\n");
						// User data ?
						try
						{
							received = socket.OnProxyConnected(result);
						}
						catch (System.Exception)
						{
							// if something is wrong (e.g. not connected...)
							received = 0;
						}
						if (received > 0 && logStream != null)
							DumpReceived(ref readBuffer, 0,received);

						// Remote end disconnected
						if (received == 0)
						{
							lastError = new ProtocolException("Identification string not received.");
							try
							{
								SetState(SessionState.Disconnected);
								Log("CLOSESOCKET11\r\n");
								socket.StopReplay();
							}
							catch (System.Exception)
							{
							}
							if(connectEvent!=null)
								connectEvent.Set();
							return;
						}
						
						idleSeconds = 0;
						identified = ExchangeIdentification(received, false);
	
						if (identified == 0)
						{
							break;
						}
						if (Protocol == ProtocolVersion.Ssh1 && GetCipher() >= CipherType.Aes)
						{
							lastError = new ProtocolException("SSH1 protocol does not support AES ciphers.");
							if(connectEvent!=null)
								connectEvent.Set();
							return;
						}
						SetState(SessionState.KeyExchange);
						
						if (Protocol == ProtocolVersion.Ssh2)
							SendKexInit();
						
						if (packetBuffer.Available() > 0)
						{
							ReceiveNotification(result, 0);
							return;
						}
						break;
				
					case SessionState.Disconnected:
						// do nothing
						Log("ReceiveNotification:Disconnected\r\n");
						return;
		
					case SessionState.Disconnecting :
						Log("ReceiveNotification:Disconnecting\r\n");
						// do nothing
						return;
		
					default:
						Log("ReceiveNotification:Default\r\n");
						if (readSocket > 0)
						{
							Exception receiveError = null;

							try
							{
								received = socket.OnProxyConnected(result);
							}
							catch (System.Exception error)
							{
								// now check to see if we have an exception that is not a timeout
								if (!(lastError is SolvaFen.Exceptions.SSH.TimeoutException))
								{
									receiveError = error;
									received = 0; 
								}
							}
							if (received > 0 && logStream != null)
								DumpReceived(ref readBuffer, 0,received);

							// Remote end disconnected
							if (received == 0 && state != SessionState.Disconnecting)
							{
								try
								{
									SessionState previousState = state;
									SetState(SessionState.Disconnected);
									Log("CLOSESOCKET12\r\n");
									socket.StopReplay();
									if(previousState==SessionState.Connected)
										OnConnectionClosed();
									else if (previousState < SessionState.Connected)
									{
										if(receiveError==null)
											receiveError = new System.Net.Sockets.SocketException(10054);
										OnConnected(receiveError);
									}
								}
								catch (System.Exception)
								{
								}
								lastError = new System.Net.Sockets.SocketException(10054);
								if (connectEvent != null)
								{
									connectEvent.Set();
									return;
								}
							}
						}
						else
							received = 0;

						// put our buffer into the Read buffer...there may be a packet fragment
						// in there

						if (received > 0)
						{
							idleSeconds = 0;
							try
							{
								packetBuffer.WriteRange(ref readBuffer, 0, received);
							}
							catch (System.Exception)
							{
							}
						}
					
						// Process the packets
						while (packetBuffer.Available() > 0)
						{
							bool complete = false;
							try
							{		              									
								complete = transport.TryDecodePacket(packetBuffer);
							}
							catch (System.Exception error)
							{
								HandleReceiveError(error);
								return;
							}

							if (complete)
							{
								int messageType = transport.PlainInput.ReadByte();
								switch (transport.ProtocolVersion)
								{
								case 1 :
									HandleSsh1Packet(messageType);
									break;
								case 2 :
									HandleSsh2Packet(messageType);
									break;
								default :
									lastError = new ProtocolException("Unknown packet version.");
									return;
								}
							}
							else
							{
								packetBuffer.ShrinkBuffer();
								break;
							}
						}
						break;
				}
			}
			catch (System.Exception error)
			{
				HandleReceiveError(error);
			}
			
			// now that we have processed any packets, we want to check if there is extra data in
			// in the receive queue. If there is, then we want to set the AutoResetEvent
			// in the WaitForData/Pattern match first, so that any user-thread will block on our wait
			if(receiveBuffer!=null && receiveBuffer.Available() > 0 && state > SessionState.StartingShell)
			{
				if(waitEvent!=null)
				{
					lock(waitLock)
					{
						if(waitEvent!=null)
							waitEvent.Set();
					}
				}
				else
				{
					try
					{
						OnDataReceived();
					}
					catch(System.Exception)
					{}
				}
			}

			// check the state and if it's good, then keep going
			if (state != SessionState.Disconnected)
			{
				idleSeconds = 0;
				if (closeRequested)
				{
					if(socket!=null)
					{
						Log("CLOSESOCKET13\r\n");
						socket.StopReplay();
					}
				
					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnectionClosed();
					}
					if(connectEvent!=null)
						connectEvent.Set();
				}
				else
				{
					try
					{
						receiveThread = Thread.CurrentThread;
						socket.BeginProxyReceive(readBuffer, 0, readBuffer.Length, SocketFlags.None, new AsyncCallback(OnReceive), this);
					}
					catch (System.Exception error)
					{
						HandleReceiveError(error);
					}
				}
			}
		}
		void HandleReceiveError(System.Exception error)
		{
			Log("ReceiveNotification:EXCEPTION " + error.Message + "\r\n");
			if(state!=SessionState.Disconnected)
				lastError = error;
			try
			{
				if(socket!=null)
				{
					Log("CLOSESOCKET14\r\n");
					socket.StopReplay();
				}
			}
			catch (System.Exception)
			{
			}
			if (state < SessionState.Connected)						
			{
				if (state != SessionState.Disconnected)
				{
					SetState(SessionState.Disconnected);
					OnConnected(error);
					if(connectEvent!=null)
						connectEvent.Set();
				}
			}
			else
			{
				if (state != SessionState.Disconnected)
				{
					SetState(SessionState.Disconnected);
					OnConnectionClosed();
				}
				if(connectEvent!=null)
				{
					lastError = error;
					connectEvent.Set();
				}
			}
		}
		void OnTimer(Object context)
		{
			lock(this)
				TimerTick(context);
		}
		void TimerTick(Object context)
		{
			SshSession session = (SshSession)context;
			Timer current = session.timer;
			if (current != null)
			{
				if (current == session.timer)
					ProcessTimer(context);
				else
				{
					try
					{
						current.Change(-1,-1);
						current.Dispose();
					}
					catch (Exception)
					{
					}
				}
				current = null;
			}
		}
		void ProcessTimer(Object context)
		{
			SshSession session = (SshSession)context;
			session.idleSeconds++;
			if (session.keepAliveInterval > 0 && session.idleSeconds % session.keepAliveInterval == 0)
			{
				switch (session.Protocol)
				{
					case ProtocolVersion.Raw :

						break;
		
					case ProtocolVersion.Telnet :
						if (session.state == SessionState.Connected)
						{
							byte[] noOperation = new byte[2];
							noOperation[0] = 255;
							noOperation[1] = 241;
							session.SendPacket(ref noOperation);
							noOperation = null;
						}
						break;
		
					case ProtocolVersion.Ssh1 :
						if (session.state == SessionState.Connected)
						{
							session.transport.SendMessageType(0);
							byte[] ssh1Packet = session.transport.BuildPacket();
							session.SendPacket(ref ssh1Packet);
							ssh1Packet = null;
						}
						break;

					case ProtocolVersion.Ssh2 :
						if (session.state == SessionState.Connected)
						{
							session.transport.SendMessageType(2);
							byte[] ssh2Packet = session.transport.BuildPacket();
							session.SendPacket(ref ssh2Packet);
							ssh2Packet = null;
						}
						break;
				}
			}
			if (session.waitTimeout == 0)
				return;
			if (session.idleSeconds <= session.waitTimeout)
				return;
			session.Log("MyTimerCallback:start\r\n");

			session.idleSeconds = 0;

			if (session.timer != null)
			{
				try
				{
					session.timer.Change(-1,-1);
					session.timer.Dispose();
				}
				catch (System.Exception)
				{
				}
			}
			session.timer = null;

			session.lastError = new SolvaFen.Exceptions.SSH.TimeoutException("Timeout occurred due to inactivity.");

			if(session.waitEvent!=null)
			{
				lock(waitLock)
				{
					if (session.waitEvent != null)
						session.waitEvent.Set();
				}
			}
			else
			{
				if (session.state != SessionState.Connected)
				{
					try
					{
						session.Log("CLOSESOCKET15\r\n");
						session.socket.StopReplay();
					}
					catch (System.Exception)
					{
					}
				}
				if (session.state < SessionState.Connected)
				{
					if (session.state != SessionState.Disconnected)
					{
						session.SetState(SessionState.Disconnected);
						session.OnConnected(session.lastError);
					}
					if(session.connectEvent!=null)
						session.connectEvent.Set();
				}
				else if (session.state > SessionState.Connected)
				{
					if (session.state != SessionState.Disconnected)
					{
						session.SetState(SessionState.Disconnected);
						session.OnConnectionClosed();
					}
					if(session.connectEvent!=null)
					{
						session.connectEvent.Set();
						throw session.lastError;
					}
				}

				if(session.waitEvent!=null)
				{
					lock(waitLock)
					{
						if (session.waitEvent != null)
							session.waitEvent.Set();
					}
				}
			}
		}

		//Send an expect command and the response
		private string ExpectCore(string commandText, ref string[] patterns, int timeout, ref int matchIndex, ref string matchText)
		{
			lastError = null;
			
			if (state < SessionState.Connected)
			{
				lastError = new InvalidStateException("Not allowed in this state. Connect first.");
				throw(lastError);
			}
					
			if(!blocking)
			{	
				// This method will not work unless we are in Blocking mode
				lastError = new InvalidSettingException("Method only available when Blocking is set to True.");
				throw(lastError);
			}
			
			// Save pattern match/timeout
			byte[] savedPrompt = prompt;
			Regex savedRegex = promptRegex;
			int savedTimeout = waitTimeout;
		
			// Set pattern matches
			prompt = null;
			blocking = false;

			// After this, pattern precedes set timeout
			waitTimeout = timeout;

			// We need atleast one pattern
			if (patterns.Length == 0 || patterns[0].Length == 0)
			{
				lastError = new InvalidSettingException("You should set pattern/prompt to waitfor.");
				throw(lastError);
			}
			Regex[] regexes = new Regex[patterns.Length];
			object[] patternBytes = new object[patterns.Length];

			// create array of patterns
			for (int index = 0; index < patterns.Length; index++)
			{
				regexes[index] = null;
				if (patterns[index].StartsWith("regex:"))
				{
					try
					{
						regexes[index] = new Regex(patterns[index].Substring(6));
					}
					catch(System.Exception)
					{
					}
				}
				patternBytes[index] = Encoding.UTF8.GetBytes(patterns[index]);
			}

			//Create our event
			waitEvent = new AutoResetEvent(false);
			
			//Send the command
			if(commandText!=null && commandText.Length > 0)
				Send(ref commandText);

			idleSeconds = 0;

			//Setup timeout timer
			if (timer==null)
				timer = new Timer(new TimerCallback(OnTimer), this, 1000, 1000);

			// declare stuff
			string result;
			bool found;
			Exception failure;
			int lastAvailable;
			
			// initialize stuff
			result = "";
			found = false;
			failure = null;

			//Begin Block
			lastError = null;

			// Create a counter so we can see how much data is in the receive buffer
			lastAvailable = 0;
			try
			{
				// loop until we bail or we get what we want
				while (!found)
				{
					// check to see if the receive queue is still the same...if it is,
					// then WAIT for some more data
					if (receiveBuffer.Available() == lastAvailable)
					{
						waitEvent.WaitOne(1000);
					}

					// update buffer size counter
					lastAvailable = receiveBuffer.Available();

					// ok now lets see what we have
					if (lastError != null)
						throw(lastError);

					//Do pattern match with received data
					lock (this)
					{
						if (receiveBuffer.Available() > 0)
						{
							// Pattern match
							int position = 0;
							for (int index = 0; !found && index < patternBytes.Length; index++)
							{
								byte[] pattern = (byte[])patternBytes[index];

								if(regexes[index]!=null)
								{
									try
									{
										string text = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.Available()));
										
										// use regex object here
										Match match = regexes[index].Match(text);
										if(match.Success)
											position = match.Index;
										else
											position = -1;		
									     text = null;
									}
									catch (System.Exception)
									{
										position = -1;
									}
								}
								else
									position = IndexOf(ref receiveBuffer.Data, receiveBuffer.Start, receiveBuffer.End, ref pattern, 0);
								
								if (position >= 0)
								{
									
									// Return all preceding matched text
									if(regexes[index]!=null)
									{
										//Regex prompt ... don't move over by pattern
										result = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, position));
										receiveBuffer.Skip(position);
									}
									else
									{
										result = new string(Encoding.UTF8.GetChars(receiveBuffer.Data, receiveBuffer.Start, position - receiveBuffer.Start));
										receiveBuffer.Skip(position - receiveBuffer.Start + pattern.Length);
									}

									found = true;
									matchIndex = index;
								}
							}
						}
					}
				}
			}
			catch (System.Exception error)
			{
				lastError = error;
				failure = error;
			}


			// EndBlock
			idleSeconds = 0;

			// Restore pattern match/timeout
			waitTimeout = savedTimeout;
			prompt = savedPrompt;
			promptRegex = savedRegex;
			blocking = true;

			// cleanup
			for(int index = 0; index < patterns.Length; index++)
			{
				regexes[index] = null;
				patternBytes[index] = null;
			}

			// Destroy the event
			lock(waitLock)
            {
				if (waitEvent != null)
				{
					waitEvent.Close();
					waitEvent = null;
				}
			}

			// Throw exception
			if (failure != null)
				throw(failure);

			return result;			
		}
		//Send an expect command and the response
		internal string Expect(string[] patterns, int timeout, ref int matchIndex, ref string matchText)
		{
			return ExpectCore(null,ref patterns,timeout,ref matchIndex,ref matchText);
		}
		//Send an expect command and the response
		internal string Expect(string[] patterns, ref int matchIndex, ref string matchText)
		{
			return Expect(patterns, waitTimeout, ref matchIndex, ref matchText);
		}
		//Send an expect command and the response
		internal string Expect(string pattern, int timeout)
		{
           	string[] patterns = new string[]{pattern};
			int matchIndex = -1;
			string matchText = String.Empty;

			return Expect(patterns,timeout,ref matchIndex,ref matchText);
        }
		//Send an expect command and the response (using default timeout)
		internal string Expect(string pattern)
		{
			return Expect(pattern, waitTimeout);
		}
		//Send command and wait for response
		internal string Execute(string commandText, string pattern, int timeout)
		{
			this.Log("Execute::sending " + commandText + " and waiting for  " + pattern);
			
			string[] patterns = new string[1];
			patterns[0] = pattern;
			int matchIndex = -1;
			string matchText = String.Empty;
		
			return ExpectCore(commandText, ref patterns, timeout, ref matchIndex, ref matchText);		
		}
		//Send command and wait for response (using default timeout)
		internal string Execute(string commandText, string pattern)
		{
			return Execute(commandText,pattern,waitTimeout);
		}
		//Send command and wait for response using prompt
		internal string ExecutePrompt(string commandText)
		{
			if (prompt==null || prompt.Length==0)
				throw(new InvalidSettingException("Prompt cannot be empty."));
			return Execute(commandText, new string(Encoding.UTF8.GetChars(prompt)), waitTimeout);
		}
		internal void Push()
		{
		}
		//Wrappers for sending and recieving text
		internal void DumpSent(ref byte[] data, int offset, int count)
		{
			Dump(">", ref data, offset, count);
		}
		internal void DumpReceived(ref byte[] data, int offset, int count)
		{
			Dump("<", ref data, offset, count);
		}
		internal void Dump(string direction, ref byte[] data, int offset, int count)
		{
			if (logStream != null)
			{
				lock (logStream)
				{
					string header = direction + " " + dumpCounter.ToString() + " " + count.ToString() + "\r\n";
					byte[] headerBytes = Encoding.UTF8.GetBytes(header);
					logStream.Write(headerBytes, 0, headerBytes.Length);
					logStream.Write(data,offset,count);
					dumpCounter++;
				}
			}
		}
		//These ones are meant to be called by the user
		internal void SetDumpFile(string path)
		{
			if(path.Length > 0)
			{
				if (logStream != null)logStream.Close();
				dumpCounter = 0;
				logStream = new FileStream(path, FileMode.Create, FileAccess.Write);
			}
			else
			{
				if (logStream != null) logStream.Close();
				logStream = null;
			}
		}
		//These ones are meant to be called by the user
		internal void LoadReplayFile(string path)
		{
			SshBuffer replay = new SshBuffer();
			int read = 0;
			byte[] chunk = new byte [65536];
			FileStream file = File.OpenRead(path);

			do
			{
				try
				{
					read = 0;
					read = file.Read(chunk, 0, chunk.Length);
					if(read > 0)
						replay.WriteRange(ref chunk, 0, read);
				}
				catch (System.Exception)
				{
					read = 0;
				}
			}
			while (read > 0);
			file.Close();
			if (socket!=null)
				socket.ReplayBuffer = replay;
			else
				// kept until the socket is created on Connect
				pendingReplay = replay;
		}

		//Connect to the host
		internal void Connect()
		{
			connectEvent = new ManualResetEvent(false);
			lastError = null;
			lock (this)
			{
				BeginConnect();
			}
		
			if (blocking)
			{
				connectEvent.WaitOne();
				connectEvent = null;
				if (lastError!=null)
					throw lastError;
				if (state!=SessionState.Connected)
				{
				}
			}
			connectEvent = null;
		}
		internal void BeginConnect()
		{
			//Throw a license exception if the key is invalid
			if (!licenseValid)
			{
				throw new LicenseInvalidException("Could not read licensing data (unable to access the registry, are you running as guest user?). Please contact sales@vendor.example to obtain temporary license key.");
			}

			Log("Connect::start\r\n");
		
			// FIPS mode only supported with SSH v2
			if (fipsMode && Protocol != ProtocolVersion.Ssh2)
			{
				lastError = new InvalidSettingException("FIPS only supported with SSH2 protocol.");
				throw lastError;
			}

			passwordTried = false;
			publicKeyTried = false;
			keyboardTried = false;
			serverKexInit = null;
			clientKexInit = null;

			serverVersion = "";
			cachedKey = null;
			ExitStatus = 0;
			ExitSignalText = "";
			loginStep = 0;
			banner = "";
			initialKex = true;
			sessionId = null;

			outgoingBuffer = new SshBuffer();
			telnetCommandPending = false;

			if (identBuffer == null)
				identBuffer = new SshBuffer();
			else
				identBuffer.Reset();

			if (Protocol == ProtocolVersion.Ssh1 && GetCipher() >= CipherType.Aes)
			{
				lastError = new ProtocolException("SSH1 protocol does not support AES ciphers.");
				throw lastError;
			}

			if (state != SessionState.Disconnected)
			{
				lastError = new InvalidStateException("Invalid state. Disconnect first.");
				throw lastError;
			}

			if (hostname.Length == 0)
			{
				lastError = new InvalidSettingException("Please set hostname first.");
				throw lastError;
			}

			if (Protocol == ProtocolVersion.Rlogin)
			{
				loginStep = 1;
				if (login.Length == 0)
				{
					lastError = new InvalidSettingException("Please set login first.");
					throw lastError;
				}
			}

			if (Protocol != ProtocolVersion.Raw && Protocol != ProtocolVersion.Telnet && Protocol != ProtocolVersion.Rlogin)
			{
				if (authMethod == AuthMethod.PasswordOrKey || authMethod == AuthMethod.Password)
					if (login.Length == 0 || password == null)
					{
						lastError = new InvalidSettingException("Please set login/password combination first.");
						throw lastError;
					}
				if (authMethod == AuthMethod.PasswordOrKey || authMethod == AuthMethod.PublicKey)
					if (privateKey == null || privateKey.Key == null)
					{
						lastError = new InvalidSettingException("Please set your private key first.");
						throw lastError;
					}

			}

			identSent = false;
			switch (Protocol)
			{
			case ProtocolVersion.Ssh1 :
				clientIdentification += "SSH-1.5-SolvaFen.Net\n";
				break;
			case ProtocolVersion.Ssh2 :
				clientIdentification = "SSH-2.0-SolvaFen.Net\r\n";
				break;
			default :
				clientIdentification = "SSH-1.99-SolvaFen.Net\r\n";
				break;
			}

			tryNone = true;

			idleSeconds = 0;

			//Set handler arrays
			localOptions = new int[TelnetOptionCount];
			remoteOptions = new int[TelnetOptionCount];

			for (int index = 0; index < TelnetOptionCount; index++)
			{
				localOptions[index] = remoteOptions[index] = -1;
			}

			if (Protocol < ProtocolVersion.Ssh2)
				remoteWindow = 1;

			lastError = null;

			if (socket != null)
			{
				try
				{
					Log("CLOSESOCKET16\r\n");
					socket.StopReplay();
				}
				catch (Exception)
				{
				}
				socket = null;
			}

			// Initialize our transport
			AddressFamily family = GetAddressFamily(proxyType == ProxyType.None ? hostname : proxyHost);
			socket = new ReplayProxySocket(family, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			if (pendingReplay != null)
				socket.ReplayBuffer = pendingReplay;

			socket.Blocking = false;
			identData = new SshBuffer();
			hashData = new SshBuffer();

			channelCounter = 0;
			channels = new ArrayList();
			
			SetState(SessionState.Connecting);
			idleSeconds = 0;
			closeRequested = false;

			if (timer != null)
			{
				timer.Change(-1,-1);
				timer.Dispose();
				timer = null;
			}
			timer = new Timer(new TimerCallback(OnTimer), this, 1000, 1000);

			// Now we are either connecting or failed	
			Log("Connect::BeginConnect\r\n");

			// Proxy settings
			socket.ProxyKind = proxyType;
			socket.ProxyHost = proxyHost;
			socket.ProxyUser = proxyUser;
			socket.ProxyPassword = proxyPassword;
			socket.ProxyPort = proxyPort;

			if (Protocol == ProtocolVersion.Rlogin)
			{
				int localPort = 513;
				while (localPort <= 1023)
				{
					try
					{
						IPEndPoint endPoint = new IPEndPoint(IPAddress.Parse("0.0.0.0"), localPort);
						socket.Bind(endPoint);
						break;
					}
					catch (System.Exception error)
					{
						if (localPort == 1023)
							lastError = error;
					}
					localPort++;
				}
			}

			try
			{
				// this is async Socket.BeginConnect
				socket.BeginProxyConnect(hostname, port, new AsyncCallback(OnConnect), socket);
			}
			catch (System.Exception error)
			{
				lastError = error;
				throw;
			}			
		}
		//This one is meant to be called by the user
		internal void Connect(string host)
		{
			if (!licenseValid)
			{
				throw new LicenseInvalidException("Could not read licensing data (unable to access the registry, are you running as guest user?). Please contact sales@vendor.example to obtain temporary license key.");
			}
			if (state != SessionState.Disconnected)
			{
				lastError = new InvalidStateException("Invalid state. Disconnect first.");
				throw(lastError);
			}
			hostname = host;
			Connect();
		}
		//This one is meant to be called by the user
		internal void Connect(string host, short remotePort)
		{
			if (!licenseValid)
			{
				throw new LicenseInvalidException("Could not read licensing data (unable to access the registry, are you running as guest user?). Please contact sales@vendor.example to obtain temporary license key.");
			}
			if (state != SessionState.Disconnected)
			{
				lastError = new InvalidStateException("Invalid state. Disconnect first.");
				throw(lastError);
			}
			port = remotePort;
			Connect(host);
		}
		//This one is meant to be called by the user
		internal void Disconnect()
		{
			if (state != SessionState.Disconnected)
				SetState(SessionState.Disconnecting);
			CloseSession("", false);
		}
		//This one is meant to be called by the user
		internal void Close(bool resetState)
		{
			if (timer != null)
			{
				try
				{
					timer.Dispose();
				}
				catch (System.Exception)
				{
				}
				timer = null;
			}
			// make sure we need to close
			if (state == SessionState.Disconnected)
				return;

			// Set up for close
			lastError = null;
			CloseSession("", true);
			if (resetState)
				SetState(SessionState.Disconnected);
		}
		internal void Disconnect(string reason)
		{
			CloseSession(reason, false);
		}
		internal void CloseSession(string reason, bool silent)
		{
			lock (this)
			{
				if (lastError != null)
				{
					Exception pending = lastError;
					lastError = null;
					throw(pending);
				}
				try
				{
					if (!silent)
					{
						if (state == SessionState.Connected)
						{
							switch (Protocol)
							{
							case ProtocolVersion.Ssh1 :
							case ProtocolVersion.Ssh2 :
							case ProtocolVersion.SshAuto :
								if (reason.Length > 0)
								{
									transport.SendMessageType(1);
									if (Protocol == ProtocolVersion.Ssh2)
										transport.PlainOutput.WriteUInt32(11);
									transport.PlainOutput.WriteUtf8String(reason);
									if (state != SessionState.Disconnected)
										SetState(SessionState.Disconnecting);
									byte[] packet = transport.BuildPacket();
									SendPacket(ref packet);
									packet = null;
								}
								break;
							}
						}
					}
				}
				catch (System.Exception)
				{
				}
					
				bool wasConnected = false;
				if (state != SessionState.Disconnected)
				{
					SetState(SessionState.Disconnected);
					wasConnected = true;
				}
				transport = new TransportBase(this);
				//Shutdown and close the socket
				if (socket != null)
				{
					try
					{
						try
						{
							socket.Shutdown(SocketShutdown.Both);
						}
						catch (System.Exception)
						{
						}
						Log("CLOSESOCKET17\r\n");
						socket.StopReplay();
					}
					catch (System.Exception)
					{
					}
				}
				receiveBuffer = new SshBuffer();
				packetBuffer = new SshBuffer();
				identData = null;
				hashData = null;
				sessionId = null;
					
				if (timer != null)
				{
					try
					{
						timer.Dispose();
					}
					catch (System.Exception)
					{
					}
					timer = null;
				}

				if (wasConnected)
				{
					try
					{
						OnConnectionClosed();
					}
					catch (System.Exception)
					{
					}
				}
				if(connectEvent!=null)
					connectEvent.Set();
			}
		}
		//This one is meant to be called by the user
		internal void SendEof()
		{
			if (state != SessionState.Connected)
			{
				lastError = new InvalidStateException("Invalid state. Connect first.");
				throw(lastError);
			}
			if (Protocol != ProtocolVersion.Ssh1 && Protocol != ProtocolVersion.Ssh2)
			{
				lastError = new ProtocolException("Only valid in SSH protocol.");
				throw(lastError);
			}
			lock (this)
			{
				byte[] packet;
				switch (Protocol)
				{
					case ProtocolVersion.Ssh1 :
						transport.SendMessageType(19);
						packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;
						break;

					case ProtocolVersion.Ssh2 :
						// Let the other end know that we would like it to stop
						transport.SendMessageType(96);
						transport.PlainOutput.WriteUInt32(channelId);
						packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;

						// we would not like more data frm the other end
						transport.SendMessageType(97);
						transport.PlainOutput.WriteUInt32(channelId);
						packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;
						break;
				}
			}
		}
		//This one is meant to be called by the user
		internal void Send(ref string text, int offset, int count)
		{
			// Validate connection
			if (state != SessionState.Connected)
			{
				lastError = new InvalidStateException("Invalid state. Connect first.");
				if(connectEvent!=null)
					connectEvent.Set();
				throw(lastError);
			}

			// Create array of bytes to send
			byte[] data = Encoding.UTF8.GetBytes(text.Substring(offset, count));
			lock (this)
			{
				//Send the data
				QueueSend(ref data, 0, data.Length);
			}
			data = null;
		}
		internal void Send(ref string text)
		{
			byte[] data = Encoding.UTF8.GetBytes(text);
			Send(ref data);
			data = null;
		}
		//This one is meant to be called by the user
		internal void Send(ref byte[] data)
		{
			lock (this)
			{
				//Send the data
				QueueSend(ref data, 0, data.Length);
			}
			while(blocking && outgoingBuffer.Available() > 0)
			{
				if(remoteWindow==0)
					dataEvent.WaitOne();
				Flush();
			}
		}
		internal void SendLocked(ref byte[] data, int offset, int count)
		{
			lock (this)
			{
				QueueSend(ref data, offset, count);
			}
		}
		internal void QueueSend(ref byte[] data, int offset, int count)
		{
			if (logStream != null)
				DumpSent(ref data, offset,count);
			
			// Any custom output filter in place?
			if (socket!=null && socket.ReplayBuffer != null)
			{
				string line = socket.ReplayBuffer.PeekLine();
				if(line!=null && line.Length > 0)
				{
					// process it here
					string[] parts = line.Split(' ');
					if(parts.Length > 0 && parts[0] == ">")
					{
						// good
						if(parts.Length > 1)
						{
							int sequence = Convert.ToInt32(parts[1]);
							if(parts.Length > 2 && sequence == socket.ReplaySequence)
							{
								// and correct number
								// do packet filtering here
								int length = Convert.ToInt32(parts[2]);
								socket.ReplayBuffer.ReadLine();
								socket.ReplayBuffer.Skip(length);
								socket.ReplaySequence++;
								return;
							}
						}
					}
				}
 			}
			
			// Store the send data for end
			outgoingBuffer.WriteRange(ref data, offset, count);
			Flush();
		}
		internal void Flush()
		{
			// Send the data                           
			switch (Protocol)
			{
				case ProtocolVersion.Raw:
				case ProtocolVersion.Telnet:
				case ProtocolVersion.Rlogin:
					if (state < SessionState.Connected)
					{
						lastError = new InvalidStateException("Invalid state. Connect first.");
						if(connectEvent!=null)
							connectEvent.Set();
						throw(lastError);
					}
					SendPacket(ref outgoingBuffer.Data,outgoingBuffer.Start, outgoingBuffer.Available());
					outgoingBuffer.Reset();	
					break;

				case ProtocolVersion.Ssh1 :
				case ProtocolVersion.Ssh2 :
				case ProtocolVersion.SshAuto :
					if (state != SessionState.Connected)
					{
						lastError = new InvalidStateException("Invalid state. Connect first.");
						if(connectEvent!=null)
							connectEvent.Set();
						throw(lastError);
					}
					if(remoteWindow==0 && transport.ProtocolVersion==1)
						remoteWindow=1;
					int length = 0;
					while(outgoingBuffer.Available() > 0 && remoteWindow > 0)
					{
						length = outgoingBuffer.Available();
						if (Protocol == ProtocolVersion.Ssh1)
						{
							if (length > 512)
								length = 512;
							if(forwardHost.Length > 0)
							{
								transport.SendMessageType(23);
								transport.PlainOutput.WriteUInt32(channelId);
							}
							else
								transport.SendMessageType(16);
						}
						else
						{
							if(transport.ProtocolVersion==2)
							{
								if(length > remoteWindow)
									length = (int)remoteWindow;
								if(length > remoteMaxPacket)
									length = (int)remoteMaxPacket;
							}
							transport.SendMessageType(94);
							transport.PlainOutput.WriteUInt32(channelId);
						}
		              								
						transport.PlainOutput.WriteUInt32(length);
						transport.PlainOutput.WriteRange(ref outgoingBuffer.Data, outgoingBuffer.Start, length);
						outgoingBuffer.Skip(length);
						if(transport.ProtocolVersion==2)
						{
							remoteWindow-=length;
						}
						try
						{
							byte[] packet = transport.BuildPacket();
							SendPacket(ref packet);
							packet = null;
						}
						catch (System.Exception)
						{
						}
					}
					if(remoteWindow==0 && transport.ProtocolVersion != 2)
						remoteWindow=100;
					break;
			}
		}
		internal void WaitForData()
		{
			while (receiveBuffer.Available() == 0)
			{
				if (lastError != null)
					throw(lastError);
				dataEvent.WaitOne(100);
			}
		}
		internal byte[] Read(int count)
		{
			return Read(count,true);
		}
		internal byte[] Read(int count, bool consume)
		{
			if (lastError != null)
			{
				Exception pending = lastError;
				lastError = null;
				throw(pending);
			}

			// Throw a license exception if the key is invalid
			if (!licenseValid)
			{
				throw new LicenseInvalidException("Could not read licensing data (unable to access the registry, are you running as guest user?). Please contact sales@vendor.example to obtain temporary license key.");
			}

			byte[] data = null;
			bool retry;

			do
			{
				lock (this)
				{
					if (state == SessionState.Disconnected && receiveBuffer.Available() == 0)
					{
						lastError = new InvalidStateException("Invalid state. Connect first.");
						throw(lastError);
					}

					//Read n bytes
					if (count == 0)
						count = receiveBuffer.Available();

					int length = count;
					if (length > receiveBuffer.Available())
						length = receiveBuffer.Available();

					if (length > 0)
					{
						//Get pertinent data
						if (!consume)
						{
							data = receiveBuffer.Peek(length);
						}
						else
							data = receiveBuffer.ReadBytes(length);
					}
				}

				if (lastError != null)
					throw(lastError);

				//If we haven't started connecting, then there is no point trying to wait
				if (data == null && blocking)
					WaitForData();
				
				if (lastError != null)
					throw(lastError);

				retry = data == null && blocking;
			} while (retry);
			return data;
		}
		internal byte[] PeekAll()
		{
			lastError = null;
			return GetAll(false);
		}
		internal byte[] ReadAll()
		{
			return GetAll(true);
		}
		internal byte[] GetAll(bool consume)
		{
			return Read(receiveBuffer.Available(), consume);
		}
		//READ a null terminated string from the received data
		internal string ReadLine()
		{
			string line = null;
			bool retry;

			do 
			{
				lock (this)
				{
					line = receiveBuffer.ReadLine();
				}

				// If something unusual happened, quit
				if (lastError != null)
					throw(lastError);

				// No string returned yet, nothing bad happened
				if (line == null && blocking)
					WaitForData();

				// See if something unusaul happened now
				if (lastError != null)
					throw(lastError);

				retry = line == null && blocking;
			} while (retry);
			return line;
		}
		//This one is meant to be called by the user
		internal string ReadText()
		{
			byte[] data = Read(int.MaxValue, true);
			if (data != null)
				return new string(Encoding.UTF8.GetChars(data));
			else
				return string.Empty;
		}
		internal string ReadText(bool consume)
		{
			byte[] data = Read(int.MaxValue, consume);
			if (data != null)
				return new string(Encoding.UTF8.GetChars(data));
			else
				return string.Empty;
		}
		internal string ReadText(int count)
		{
			byte[] data = Read(count, true);
			if (data != null)
				return new string(Encoding.UTF8.GetChars(data));
			else
				return string.Empty;
		}
		//This one is meant to be called by the user
		internal string PeekLine()
		{
			string line = "";
			lock (this)
			{
				lastError = null;
				int start = receiveBuffer.Start;
				line = receiveBuffer.ReadLine();
				receiveBuffer.Start = start;
				if (line == null)
					throw (new System.Exception("None available."));
			}
			return line;
		}
		//This one is meant to be called by the user
		internal string PeekText()
		{	
			//Clear our last excpetion
			lastError = null;

			byte[] data = GetAll(false);

			if(data!=null && data.Length!=0)
				return new string(Encoding.UTF8.GetChars(data));
			else
				return "";
		}
		internal AddressFamily GetAddressFamily(string host)
		{
			bool isIPv4 = true;
			char[] characters = host.ToCharArray();
			for (int index = 0; index < characters.Length && isIPv4 ; index++)
			{
				if ((characters[index] < '0' || characters[index] > '9') && characters[index] != '.')
					isIPv4 = false;
			}
			if (isIPv4)
			{
				return AddressFamily.InterNetwork;
			}
			else
			{
				char[] upper = host.ToUpper().ToCharArray();
				bool isIPv6 = true;
				for (int index = 0; index < upper.Length && isIPv6; index++)
				{
					if ((upper[index] < '0' || upper[index] > '9') && (upper[index] < 'A' || upper[index] > 'F') && upper[index] != ':' && upper[index] != '%')
						isIPv6 = false;
				}
				if (isIPv6 && host.IndexOf(':') >= 0)
				{
					return AddressFamily.InterNetworkV6;
				}
				else
				{
					IPAddress address = Dns.GetHostEntry(host).AddressList[0];
					return address.AddressFamily;
				}
			}
		}
		int ExchangeIdentification(int received, bool retried = false)
		{
			Log("ExchangeIdentification:start2\r\n");
			if (received > 0)
				identBuffer.WriteRange(ref readBuffer, 0, received);
			
			Log("ExchangeIdentification:received " + new string(Encoding.UTF8.GetChars(identBuffer.Data, 0, received)) + " \r\n");
			
			int minor, major;
			int total = identBuffer.Available();
			bool lineFound = false;
			int lineEnd = 0;
			for (; lineEnd < identBuffer.Available () && !lineFound; lineEnd++)
				if (identBuffer.Data [lineEnd] == 10)
					lineFound = true;
			
			// No data received, not yet	
			if (!lineFound)
			{
				if (identBuffer.Available() > 1024)
				{
					lastError = new ProtocolException("Server identification string too long (more than 1024 bytes, possibly invalid).");
					if(connectEvent!=null)
						connectEvent.Set();
					throw(lastError);
				}
				return 0;
			}

			if (total > lineEnd)
				packetBuffer.WriteRange(ref identBuffer.Data, lineEnd, total - lineEnd);
			
			// Check to see if it's an SSH string or not
			if (identBuffer.Data [0] != 83 || identBuffer.Data [1] != 83 || identBuffer.Data [2] != 72 || identBuffer.Data [3] != 45)
			{
				// We may need to check to see if we are behind a socks box or http proxy.  The string can come back empty,
				// and that's ok...we just want to see if it's empty though because we don't want to break the vanilla
				// string not received condition
				identBuffer.ReadLine();
			
				// if identBuffer is empty, then we ARE receiving data (i.e. the proxy send us something), but it's nothing that we
				// need to worry about...so we just want to return the empty string and let the receiver loop around again
				if (identBuffer.Available() > 0)
				{
					byte[] remaining = identBuffer.ToArray();
					identBuffer.Reset();
					identBuffer.WriteBytes(ref remaining);
					if (!retried)
						return ExchangeIdentification(0, true);
					lastError = new ProtocolException("Server identification string invalid.");
					if(connectEvent!=null)
						connectEvent.Set();
					throw(lastError);
				}
				return 0;
			}
			
			// Now parse the server version
			cachedKey = null;
			major = identBuffer.Data[4] - 48;
			
			// Get the second value and check for double digit
			minor = identBuffer.Data[6] - 48;
			if (identBuffer.Data[7] - 48 >= 0 && identBuffer.Data[7] - 48 <= 9)
			{
				minor *= 10;
				minor += identBuffer.Data[7] - 48;
			}
		
			switch (major)
			{
				case 1 : // SSH1, sometimes 1.99 is second
					if (minor == 99)
					{
						if (Protocol == ProtocolVersion.SshAuto || Protocol == ProtocolVersion.Ssh2)
						{
							Protocol = ProtocolVersion.Ssh2;
						}
						else
							Protocol = ProtocolVersion.Ssh1;
					}
					else
					{
						if (Protocol != ProtocolVersion.Ssh1 && Protocol != ProtocolVersion.SshAuto)
						{
							lastError = new ProtocolException("Version mismatch, server version is SSH1.");
                            if (connectEvent != null)
                                connectEvent.Set();
                            throw(lastError);
						}
						if (minor < 3)
						{
							lastError = new ProtocolException("Remote server protocol version too old.");
                            if (connectEvent != null)
                                connectEvent.Set();
                            throw(lastError);
						}
						Protocol = ProtocolVersion.Ssh1;
					}
					break;

				case 2 : // SSH2, sometimes 1.99 is first
					if (Protocol == ProtocolVersion.Ssh2 || Protocol == ProtocolVersion.SshAuto)
					{
						Protocol = ProtocolVersion.Ssh2;
					}
					else
					{
						lastError = new ProtocolException("Version mismatch, server version is SSH2.");
                        if (connectEvent != null)
                            connectEvent.Set();
                        throw(lastError);
					}
					break;

				default:    // Assume error
					lastError = new ProtocolException("Version mismatch.");
                    if (connectEvent != null)
                        connectEvent.Set();
                    throw(lastError);
			}
			
			// Save the client version
			String clientIdent = clientIdentification;

			if (transport == null)
				transport = new TransportBase(this);

			if (Protocol == ProtocolVersion.Ssh1)
			{
				TransportBase previous = transport;
				transport = new Ssh1Transport(this);
				transport.CipherType = previous.CipherType;
				transport.CompressionPending = previous.CompressionPending;
			}
			else
			{
				TransportBase previous = transport;
				transport = new Ssh2Transport(this);
				transport.CipherType = previous.CipherType;
				transport.CompressionPending = previous.CompressionPending;
			}
		
			Log("ExchangeIdentification:sent " + clientIdent + " \r\n");

			// Save the entire string
			if (Protocol == ProtocolVersion.Ssh2)
			{
				identData.Reset();
				byte[] clientBytes = Encoding.UTF8.GetBytes(clientIdent);

				total = 0;
				for (; total < clientBytes.Length; total++)
				{
					if (clientBytes[total] == 13 || clientBytes[total] == 10)
					{
						identData.WriteUInt32(total);
						identData.WriteRange(ref clientBytes, 0, total);
						total = clientBytes.Length + 1;
					}
				}
				total = 0;
				for (; total < identBuffer.Available(); total++)
				{
					if (identBuffer.Data[total] == 13 || identBuffer.Data[total] == 10)
					{
						identData.WriteUInt32(total);
						identData.WriteRange(ref identBuffer.Data, 0, total);
						serverVersion = new string(Encoding.UTF8.GetChars(identBuffer.Data, 0, total));
						break;
					}
				}
			}
			else
			{
				total = 0;
				for (; total < identBuffer.Available (); total++)
				{
					if (identBuffer.Data[total] == 13 || identBuffer.Data[total] == 10)
					{
						serverVersion = new string(Encoding.UTF8.GetChars(identBuffer.Data, 0, total));
						break;				
					}
				}
			}

			// Pull out the server software version
			try
			{
				// Get rid of protocol version
				total = 0;
				while (identBuffer.Data[total]!=45) total++;
				if(identBuffer.Data[total]== 45)total++;
				while (identBuffer.Data[total]!=45) total++;
				if(identBuffer.Data[total]== 45)total++;
				string software = System.Text.Encoding.UTF8.GetString(identBuffer.Data, 0, identBuffer.Available()).Substring(total);
				
				total = 0;
				legacyServer = false;
				if (software.Substring(0, 5) == "2.1.0" || software.Substring(0, 4) == "2.0." || software.Substring(0, 5) == "2.3.0" || software.Substring(0, 5) == "2.2.0" || software.Substring(0, 4) == "2.1.")
					legacyServer = true;
			}
			catch
			{
			}
	
			Log("ExchangeIdentification:end\r\n");
			return 1;
		}
		void SendPacket(ref byte[] data)
		{
			SendPacket(ref data, 0, data.Length);
		}
		void SendPacket(ref byte[] data, int offset, int count)
		{
			this.Log("SendPacket:start\r\n");

			if (state == SessionState.ExchangingIdentification ||
				state == SessionState.Disconnecting ||
				Protocol == ProtocolVersion.Telnet || Protocol == ProtocolVersion.Raw ||
				Protocol == ProtocolVersion.Rlogin)
			{
				idleSeconds = 0;
				try
				{
					if(logPath!=null && logPath.Length > 0 && !suppressSendLog)
					{
						string text = new string(Encoding.UTF8.GetChars(data, offset, count));
						Log("\r\nSEND: " + text + "\r\n" + ToHex(text) + "\r\n",true);
					}
					socket.BeginReplaySend(data, offset, count, SocketFlags.None, new AsyncCallback(OnSend), this);
				}
				catch (SocketException error)
				{
					if (error.ErrorCode != 10035)
					{			
						if (state != SessionState.Disconnected)
							lastError = error;
						try
						{
							if(socket!=null)
							{
								Log("CLOSESOCKET18\r\n");
								socket.StopReplay();
							}
						}
						catch (System.Exception)
						{
						}

						if (state < SessionState.Connected)						
						{
							if (state != SessionState.Disconnected)
							{
								SetState(SessionState.Disconnected);
								OnConnected(error);
								if(connectEvent!=null)
									connectEvent.Set();
							}
						}
						else
						{
							if (state != SessionState.Disconnected)
							{
								SetState(SessionState.Disconnected);
								OnConnectionClosed();
							}
							if(connectEvent!=null)
							{
								lastError = error;
								connectEvent.Set();
								return;
							}
						}
					}
				}
				catch (System.Exception)
				{
				}
				data = null;
			}
			else
			{
				Exception failure = null;
				try
				{
					socket.BeginReplaySend(data, offset, count, SocketFlags.None, new AsyncCallback(OnSend), this);
				}
				catch (SocketException error)
				{
					if (error.ErrorCode != 10035)
					{
						failure = error;
					}
				}
				catch (System.Exception error)
				{
					failure = error;
				}
				if (failure != null)
				{
					failure = new System.Net.Sockets.SocketException(10053);
					if (state != SessionState.Disconnected)
						lastError = failure;
					try
					{
						if(socket!=null)
						{
							Log("CLOSESOCKET19\r\n");
							socket.StopReplay();
						}
					}
					catch (Exception)
					{
					}

					if (state < SessionState.Connected)						
					{
						if (state != SessionState.Disconnected)
						{
							SetState(SessionState.Disconnected);
							OnConnected(failure);
							if(connectEvent!=null)
								connectEvent.Set();
						}
					}
					else
					{
						if (state != SessionState.Disconnected)
						{
							SetState(SessionState.Disconnected);
							OnConnectionClosed();
						}
						if(connectEvent!=null)
						{
							lastError = failure;
							connectEvent.Set();
							return;
						}
					}
				}
				data = null;
			}	
		}					
		void Ssh1PublicKey()
		{
			Log("GetPublicKey:start\r\n");
			byte[] cookie;
			RSAParameters serverKey = new RSAParameters(), hostKey = new RSAParameters();
			SshBuffer input = transport.PlainInput, output = transport.PlainOutput;

			//Skip other cookie stuff here
			cookie = input.ReadBytes(8);
			int serverKeyBits = (int)input.ReadUInt32();

			//Get Server key
			int bits = (int)(input.ReadByte() * 256) + input.ReadByte();
			int length = (bits + 7) / 8;
			serverKey.Exponent = input.ReadBytes(length);
			bits = (int)(input.ReadByte() * 256) + input.ReadByte();
			length = (bits+7)/8;
			serverKey.Modulus = input.ReadBytes(length);

			//Get Host key
			int hostKeyBits = (int)input.ReadUInt32();
			bits = (int)(input.ReadByte() * 256) + input.ReadByte();
			length = (bits + 7) / 8;
			hostKey.Exponent = input.ReadBytes(length);
			bits = (int)(input.ReadByte() * 256) + input.ReadByte();
			length = (bits + 7) / 8;
			hostKey.Modulus = input.ReadBytes(length);

			//Get the settings
			int protocolFlags = (int)input.ReadUInt32();

			//Set the cipher type based off the one we originally selected
			int cipherMask = (int)input.ReadUInt32();
			if (GetCipher() == CipherType.Auto)
				if ((cipherMask & 8) > 0)
				{
					Log("GetPublicKey::Selected 3DES encryption\r\n");
					SetCipher(CipherType.TripleDes);
				}
			if (GetCipher() == CipherType.Auto)
				if ((cipherMask & 64) > 0)
				{
					Log("GetPublicKey::Selected Blowfish encryption\r\n");
					SetCipher(CipherType.Blowfish);
				}
			if (GetCipher() == CipherType.Auto)
				if ((cipherMask & 4) > 0)
				{
					Log("GetPublicKey::Selected DES encryption\r\n");
					SetCipher(CipherType.Des);
				}
			if ((cipherMask & (1 << (int)GetCipher())) == 0)
			{
				lastError = new ProtocolException("Server does not support any of available algorithms!");
				if(connectEvent!=null)
					connectEvent.Set();
				throw(lastError);
			}

			//Get the peer flags
			int authMask = (int)input.ReadUInt32();
			if ((authMask & 8) == 0)
			{
				lastError = new ProtocolException("Server does not support password authentication!");
				if (connectEvent != null)
					connectEvent.Set();
				throw(lastError);
			}

			byte[] fingerprint = ComputeHostKeyHash(ref hostKey.Modulus, ref hostKey.Exponent);
			//Check the key and fingerprints and ask the user
			if (!OnFingerprint(ref fingerprint, "", "ssh-rsa"))
			{
				lastError = new ProtocolException("Server key fingerprint mismatch!");
				if (connectEvent != null)
					connectEvent.Set();
				throw(lastError);
			}
			fingerprint = null;

			//Compute the session key
			byte[] sessionHash = ComputeSessionKey(ref cookie, ref hostKey.Modulus, ref serverKey.Modulus);

			//Send our reply
			byte[] sessionKey = new byte[32];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
				random.GetBytes(sessionKey);

			//We will now Xor the first 128 bits with the session id so we have
			//1) something the other end can decrypt and 2) something the other end
			//can verify as having come from us
			byte[] encrypted = new byte[32];	
			int index = 0;
			for (; index < 32; index++)
			{
				encrypted[index] = sessionKey[index];
				if (index < 16)
					encrypted[index] ^= sessionHash[index];
			}
  
			//Initialize our keys
			CspParameters parameters = new CspParameters();
			parameters.Flags = CspProviderFlags.UseMachineKeyStore;

			RSACryptoServiceProvider serverRsa = new RSACryptoServiceProvider(parameters);
			RSACryptoServiceProvider hostRsa = new RSACryptoServiceProvider(parameters);

			serverRsa.ImportParameters(serverKey);
			hostRsa.ImportParameters(hostKey);

			// encrypt with the smaller key first
			if (serverKey.Modulus.Length > hostKey.Modulus.Length)
			{
				encrypted = hostRsa.Encrypt(encrypted, false);
				encrypted = serverRsa.Encrypt(encrypted, false);
			}
			else
			{
				encrypted = serverRsa.Encrypt(encrypted, false);
				encrypted = hostRsa.Encrypt(encrypted, false);
			}

			//Now, write them out
			transport.SendMessageType(3);
			output.AppendByte((byte)GetCipher());
			output.WriteBytes(ref cookie);
			// note the line below says it is in bits - we are actual bytes...so * 8
			int bitCount = encrypted.Length * 8;
			output.AppendByte((byte)(bitCount / 256));
			output.AppendByte((byte)(bitCount % 256));
			output.WriteBytes(ref encrypted);
			output.WriteUInt32(0x00000003);
		
			// Send the packet
			byte[] packet;
			packet = transport.BuildPacket();

			// You need to inform it of your final packet to enable encryption
			transport.EncryptionEnabled = true;

			// Enable encryption
			transport.SetCipher(GetCipher(), sessionKey, null);

			if (!OnCryptoInfo("SSH1", serverVersion, (transport as Ssh1Transport).DecryptCipher.Name, (transport as Ssh1Transport).EncryptCipher.Name, "", "", "ssh-rsa", ""))
			{
				Close(true);
			}
			else
			{
				SetState(SessionState.SessionKeySent);
				socket.ReplaySend(packet);
				Log("GetPublicKey:end\r\n");
			}
		}
		byte[] ComputeSessionKey(ref byte[] cookie, ref byte[] hostModulus, ref byte[] serverModulus)
		{
			this.Log("ComputeSessionKey:start\r\n");
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] input = new byte[hostModulus.Length + serverModulus.Length + cookie.Length];
			Array.Copy(hostModulus, 0, input, 0, hostModulus.Length);
			Array.Copy(serverModulus, 0, input, hostModulus.Length, serverModulus.Length);
			Array.Copy(cookie, 0, input, hostModulus.Length + serverModulus.Length, cookie.Length);
			this.Log("ComputeSessionKey:end\r\n");
			return md5.ComputeHash(input);
		}
		byte[] ComputeHostKeyHash(ref byte[] modulus, ref byte[] exponent)
		{
			this.Log("CheckHostKey:start\r\n");
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] input = new byte[modulus.Length + exponent.Length];
			Array.Copy(modulus, 0, input, 0, modulus.Length);
			Array.Copy(exponent, 0, input, modulus.Length, exponent.Length);
			this.Log("CheckHostKey:end\r\n");
			return md5.ComputeHash(input);
		}
		byte[] ComputeFingerprint(ref byte[] keyBlob)
		{
			this.Log("CheckHostKey2:start\r\n");

			HashAlgorithm hash = null;
			if(HostKeyAlgo == HostKeyAlgorithm.Sha1 || fipsMode)
				hash = new SHA1CryptoServiceProvider();
			else
				hash = new MD5CryptoServiceProvider();
			this.Log("CheckHostKey2:end\r\n");
			return hash.ComputeHash(keyBlob);
		}
		void HandleSsh1Packet(int messageType)
		{
			int stdoutLength;
			int stderrLength;
			int messageLength;
			int dataLength;
	
			switch (messageType)
			{
				// ssh_SMSG_PUBLIC_KEY
				case 2 :
					Ssh1PublicKey();
					break;
				case 14 :	// ssh_SMSG_SUCCESS
				case 15 :
					if (messageType == 15) // ssh_SMSG_FAILURE
					{
						if (state != SessionState.UserSent)
						{
							if (state == SessionState.RequestingPty || state == SessionState.StartingShell)
							{
								lastError = new AuthorizationException("Server returned the error: Invalid password!");
								if(connectEvent!=null)
									connectEvent.Set();
								throw(lastError);
							}
							lastError = new System.Exception("Server returned an error!");
							if(connectEvent!=null)
								connectEvent.Set();
							throw(lastError);
						}
					}
		
					// Ok now based off the checks above, we move to the next state
					switch (state)
					{	// we have received the server's public key, so we need to
						//identify our username to the server
						case SessionState.SessionKeySent :	
							SetState(SessionState.UserSent);
							transport.SendMessageType(4);
							transport.PlainOutput.WriteUtf8String(login);
							socket.ReplaySend(transport.BuildPacket());
							break;

						// The user name has been identified to the server, send our
						// password
						case SessionState.UserSent :	
							if (requestPty==false)
								SetState(SessionState.StartingShell);
							else
							{
								if (GetCompression() != 0)
									SetState(SessionState.RequestingCompression);
								else
									SetState(SessionState.RequestingPty);
							}
							transport.SendMessageType(9);
							byte[] passwordData = new byte [32];
							Encoding.UTF8.GetBytes(password, 0, password.Length, passwordData, 0);
							passwordData[password.Length] = 0;
							Random padding = new Random();
							for (int index = password.Length + 1; index < 32; index++)
								passwordData[index] = (byte)padding.Next();

							transport.PlainOutput.WriteUInt32(32);
							transport.PlainOutput.WriteBytes(ref passwordData);
							socket.ReplaySend(transport.BuildPacket());
							break;

						// Request compression with the selected level
						case SessionState.RequestingCompression :
							SetState(SessionState.RequestingPty);
							transport.SendMessageType(37);
							transport.PlainOutput.WriteUInt32(GetCompression());
							socket.ReplaySend(transport.BuildPacket());
							break;

						// Compression has been answered, so we issue our PTY request
						case SessionState.RequestingPty :
							if (GetCompression() != 0 && messageType != 15)
							{
								transport.CompressOutbound = transport.CompressInbound = true;
								transport.EnableCompression(GetCompression());
							}
							SetState(SessionState.StartingShell);
							transport.SendMessageType(10);
							transport.PlainOutput.WriteUtf8String(terminalType);
							transport.PlainOutput.WriteUInt32(WindowHeight);
							transport.PlainOutput.WriteUInt32(WindowWidth);
							transport.PlainOutput.WriteUInt32(0);
							transport.PlainOutput.WriteUInt32(0);
							transport.PlainOutput.AppendByte((byte)192);
							transport.PlainOutput.WriteUInt32(38400);
							transport.PlainOutput.AppendByte((byte)193);
							transport.PlainOutput.WriteUInt32(38400);
							transport.PlainOutput.AppendByte((byte)0);
							socket.ReplaySend(transport.BuildPacket());
							break;
					
						// Here we ask for a shell or command execution,
						// and optionally a port forwarding
						case SessionState.StartingShell :
							// if we are bound to a specific command
							if (command.Length > 0 && forwardHost.Length == 0)
							{
								transport.SendMessageType(13);
								transport.PlainOutput.WriteUtf8String(command);
							}
							else
								transport.SendMessageType(12);

							SetState(SessionState.Connected);
							socket.ReplaySend(transport.BuildPacket());

							// if we are port forwarding
							if(forwardHost.Length > 0)
							{
								transport.SendMessageType(29);
								transport.PlainOutput.WriteUInt32(1);
								transport.PlainOutput.WriteUtf8String(forwardHost);
								transport.PlainOutput.WriteUInt32(forwardPort);
								transport.PlainOutput.WriteUtf8String("Unnamed connection");
								socket.ReplaySend(transport.BuildPacket());
							}
					
							OnConnected((Exception)null);
							if(connectEvent!=null)
								connectEvent.Set();
							break;
					}
					break;
		

				// ssh_SMSG_STDOUT_DATA		
				case 17 :
					stdoutLength = (int)transport.PlainInput.ReadUInt32();
					// Sanity check
					if (stdoutLength < 10485760)
					{
						byte[] stdoutData = transport.PlainInput.ReadBytes(stdoutLength);
						if (forwardHost.Length == 0)
						{
							receiveBuffer.WriteBytes(ref stdoutData);	
							if(stripEscapes)
								StripEscapes(ref receiveBuffer);

							if(waitEvent!=null)
							{
								lock(waitLock)
								{
									if (waitEvent != null)
										waitEvent.Set();
								}
							}
						}
					}
					break;

				// ssh_SMSG_STDERR_DATA
				case 18 :
					stderrLength = (int)transport.PlainInput.ReadUInt32();
					if (stderrLength < 10485760)
					{
						byte[] stderrData = transport.PlainInput.ReadBytes(stderrLength);
						if (includeStdErr)
						{
							if (forwardHost.Length == 0)
							{
								receiveBuffer.WriteBytes(ref stderrData);
								if(stripEscapes)
								{
									StripEscapes(ref receiveBuffer);
								}

								if(waitEvent!=null)
								{
									lock(waitLock)
									{
										if (waitEvent != null)
											waitEvent.Set();
									}
								}
							}
						}
					}
					break;
		
				// ssh_SMSG_EXIT_CONFIRMATION
				case 24 :
					if (messageType == 24)
					{
						transport.SendMessageType(1);
						transport.PlainOutput.WriteUInt32(0);
						socket.ReplaySend(transport.BuildPacket());
					}

					//Close the socket
					if(socket!=null)
					{
						Log("CLOSESOCKET20\r\n");
						socket.StopReplay();
					}

					socket = null;

					if (state != SessionState.Disconnected)
					{
						SetState(SessionState.Disconnected);
						OnConnectionClosed();
					}
					break;

				case 1 :
					messageLength = (int)transport.PlainInput.ReadUInt32();
	
					// Sanity check
					if (messageLength < 10485760)
					{
						byte[] messageData = transport.PlainInput.ReadBytes(messageLength);
						string message = "Server disconnect: " + new string(Encoding.UTF8.GetChars(messageData, 0, messageLength));
						lastError = new ProtocolException(message);
						if(connectEvent!=null)
							connectEvent.Set();
						throw(lastError);
					}
					break;

				// ssh_SMSG_CHANNEL_DATA
				case 23 :
					transport.PlainInput.ReadUInt32();
					dataLength = (int)transport.PlainInput.ReadUInt32();
	
					// Sanity check
					if (dataLength < 10485760)
					{
						byte[] channelData = transport.PlainInput.ReadBytes(dataLength);
						receiveBuffer.WriteBytes(ref channelData);
						if(stripEscapes)
							StripEscapes(ref receiveBuffer);

						if(waitEvent!=null)
						{
							lock(waitLock)
							{
								if (waitEvent != null)
									waitEvent.Set();
							}
						}
					}
					break;

				// ssh_SMSG_EXITSTATUS
				case 20 :
					ExitStatus = (int)transport.PlainInput.ReadUInt32();
					transport.SendMessageType(36);
					socket.ReplaySend(transport.BuildPacket());

					//Close the socket since we are done with it
					Log("CLOSESOCKET21\r\n");
					socket.StopReplay();

					break;

				// ssh_SMSG_AGENT_OPEN
				case 32 :
					break;

				// ssh_SMSG_X11_OPEN
				case 36 :
					break;

				default :
					Log("DoSSH1Packet:Unknown packet received! In real life I would terminate now\r\n");
					break;
			}
		}
		// Check out a character for authenticity
		internal bool IsLetter(byte value)
		{
			// Valid letters a-z
			if (value >= 97 && value <= 122)
				return true;

			// Valid letters A-Z
			if (value >= 65 && value <= 90)
				return true;

			return false;
		}
		internal void StripEscapes(ref SshBuffer buffer)
		{
			bool inEscape = false;
			int escapeStart = 0;
			byte[] data = buffer.Data;
			int position = buffer.Start;

			while (position < buffer.End)
			{
				if (!inEscape)
				{
					if (data[position] == 27)
					{
						inEscape = true;
						escapeStart = position;
					}
					else if (data[position] == 0 || data[position] == 15 || data[position] == 14)
					{
						Array.Copy(buffer.Data, position + 1, buffer.Data, position, buffer.End - position - 1);
						buffer.Consume(1);
					}
					else
						position++;
				}
				else
				{
					if (IsLetter(data[position]))
					{
						Array.Copy(buffer.Data, position + 1, buffer.Data, escapeStart, buffer.End - position - 1);

						//Compute the length
						int length = position - escapeStart + 1;

						//Sanity check
						if (length > buffer.Available())
							length = buffer.Available();

						//Set it
						buffer.Consume(length);

						//Reset
						inEscape = false;

						//Move backward
						position = escapeStart;

						//Update the data handle
						data = buffer.Data;
					}
					else
						position++;
				}
			}
		}
		ChannelInfo FindChannel(long localId) {
			ChannelInfo result = new ChannelInfo();
			result.LocalId = 0;
			result.RemoteId = 0;

			// Find
			for (int index = 0; index < channels.Count; index++)
			{
				ChannelInfo channel = (ChannelInfo)channels[index];
				if (channel.LocalId == localId)
				{
					result = channel;
					break;
				}
			}
			return result;
		}

		void HandleSsh2Packet(int messageType)
		{
			if (messageType != 0 && messageType != 20)
				nonKexReceived = true;

			if (strictKex && nonKexReceived && !kexInitReceived)
			{
				lastError = new ProtocolException("Invalid data received from remote server.");
				if(connectEvent!=null)
					connectEvent.Set();
				throw(lastError);
			}
			long recipient;
			byte[] packet;
			switch (messageType)
			{
				case 20 :
					// KEXINIT
					kexInitReceived = true;
					ReceiveKexInit();
					break;
		
				case 33 :
					// KEX DH GEX REPLY
					ReceiveKexReply();
					break;

				case 31 :
					// KEXDH REPLY or DH GEX GROUP
					if (transport.KeyExchange != null && transport.KeyExchange.IsGroupExchange)
						ReceiveGexGroup();
					else
						ReceiveKexReply();
					break;

				case 21 :
					// NEWKEYS
					if (strictKex)
					{
						transport.InSequence = 0;
					}
					ReceiveNewKeys();
					break;

				case 6 :
					// SERVICE_ACCEPT
					SendAuth();
					break;

				case 60 :
					// USERAUTH PK OK or INFO REQUEST
					if (publicKeyPending)
						SendPublicKeySignature();
					else
						ReceiveInfoRequest();
					break;

				case 51 :
				case 52 :
				case 53 :
					CheckUserAuth(messageType);
					break;

				case 92 :
					if (forwardHost.Length > 0)
						lastError = new ProtocolException("Server rejected port forwarding.");
					else
						lastError = new ProtocolException("Invalid data received from remote server. Could not open channel.");

					if(connectEvent!=null)
						connectEvent.Set();
					throw(lastError);

				case 91 : // OpenConfirm
					if (agentForwarding)
					{
						transport.SendMessageType(98);
						transport.PlainOutput.WriteUInt32(channelId);
						transport.PlainOutput.WriteUtf8String("auth-agent-req@openssh.com");
						transport.PlainOutput.AppendByte(0);
						packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;
					}
					SendChannelRequest();
					break;

				case 100 :
					if (state != SessionState.StartingShell)
						lastError = new ProtocolException("Could not obtain channel pty on remote server.");
					else
						lastError = new ProtocolException("Failed to execute command or shell.");

					if(connectEvent!=null)
						connectEvent.Set();
					throw(lastError);

				case 99 :
					StartShell();
					break;

				case 93 :
					WindowAdjust();
					break;

				case 94 :
					ReceiveChannelData(false);
					break;
		
				case 95 :
					ReceiveChannelData(true);
					break;
		
				case 98 :
					ReceiveChannelRequest();
					break;

				case 7 :
				{
					// EXT_INFO: upgrade ssh-rsa keys to the signature algorithms the server accepts
					long count = transport.PlainInput.ReadUInt32();
					for(long index = 0; index < count; index++)
					{
						string extensionName = transport.PlainInput.ReadString();
						string extensionValue = transport.PlainInput.ReadString();
						if( extensionName == "server-sig-algs")
						{
							extensionValue = "," + extensionValue + ",";
							if(extensionValue.Contains(",rsa-sha2-512,"))
							{
								if(privateKey != null && privateKey.Key != null)
								{
									if(privateKey.Key.AlgorithmName == "ssh-rsa")
									{
										RsaSha512Key upgraded = new RsaSha512Key();
										SshBuffer keyData = privateKey.Key.WritePublicKey();
										upgraded.ReadPublicKey(ref keyData);
										keyData = privateKey.Key.WritePrivateKey();
										upgraded.ReadPrivateKey(ref keyData);
										privateKey.Key = upgraded;
									}
								}
							}
							if(extensionValue.Contains(",rsa-sha2-256,"))
							{
								if(privateKey != null && privateKey.Key != null)
								{
									if(privateKey.Key.AlgorithmName == "ssh-rsa")
									{
										RsaSha256Key upgraded = new RsaSha256Key();
										SshBuffer keyData = privateKey.Key.WritePublicKey();
										upgraded.ReadPublicKey(ref keyData);
										keyData = privateKey.Key.WritePrivateKey();
										upgraded.ReadPrivateKey(ref keyData);
										privateKey.Key = upgraded;
									}
								}
							}
						}
					}

					break;
				}

				case 96 :
					// CHANNEL EOF
					recipient = transport.PlainInput.ReadUInt32();
					
					if (recipient == 0 || (recipient == 1 && forwardHost.Length > 0))
					{
						transport.SendMessageType(96);
						transport.PlainOutput.WriteUInt32(channelId);
						packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;
						if (forwardHost.Length > 0)
						{
							transport.SendMessageType(1);
							transport.PlainOutput.WriteUInt32(11);
							transport.PlainOutput.WriteUtf8String("Session closed ok");
							transport.PlainOutput.WriteUtf8String("en");
							packet = transport.BuildPacket();
							SendPacket(ref packet);
							packet = null;
						}
					}
					else
					{
						ChannelInfo channel;
						channel = FindChannel(recipient);
						if(channel.LocalId > 0)
							channels.Remove(channel);
					}
					break;
		
				case 97 :
					// CHANNEL CLOSE
					recipient = transport.PlainInput.ReadUInt32();
					if (recipient == 0 || (recipient == 1 && forwardHost.Length > 0))
					{
						closeRequested = true;
					}
					else
					{
						ChannelInfo channel;
						channel = FindChannel(recipient);
						if(channel.LocalId > 0)
							channels.Remove(channel);
					}
					break;
		
				case 1 : // DISCONNECT 
					closeRequested = true;
					if (state < SessionState.Connected)
					{
						long reason = transport.PlainInput.ReadUInt32();
						string description = transport.PlainInput.ReadString();
						if (reason == 4 || reason == 13 || reason == 14 || reason == 15)
							lastError = new AuthorizationException(description);
						else
							lastError = new ProtocolException(description);
						if(connectEvent!=null)
							connectEvent.Set();
						throw(lastError);
					}
					break;

				case 80 :
					// GLOBAL REQUEST
					transport.PlainInput.ReadString();
					if (transport.PlainInput.ReadByte() != 0)
					{
						transport.SendMessageType(82);
						byte[] failure = transport.BuildPacket();
						SendPacket(ref failure);
						failure = null;
					}
					break;
		
				case 90 :
				{
					// CHANNEL OPEN
					string channelType = transport.PlainInput.ReadString();
					if (channelType == "auth-agent@openssh.com" && agentForwarding)
					{
						long senderChannel = transport.PlainInput.ReadUInt32();
						long initialWindow = transport.PlainInput.ReadUInt32(), maxPacket = transport.PlainInput.ReadUInt32();
						transport.SendMessageType(91);
						transport.PlainOutput.WriteUInt32(senderChannel);
						transport.PlainOutput.WriteUInt32(++channelCounter);
						transport.PlainOutput.WriteUInt32(65536);
						transport.PlainOutput.WriteUInt32(38400);
						packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;
						ChannelInfo channel = new ChannelInfo();
						channel.LocalId = channelCounter;
						channel.RemoteId = senderChannel;
						channel.Buffer = new SshBuffer();
						channels.Add(channel);
					}
					break;
				}

				case 2 :
				case 3 :
				case 4 :
				case 5 :
				case 32 :
				case 34 :
				case 50 :
				case 61 :
				case 81 :
				case 82 :
					// nothing to do
					break;

				default :
					string message = "Invalid packet type (";
					message += messageType.ToString();
					message += ") received.";
					lastError = new ProtocolException(message);
					if(connectEvent!=null)
						connectEvent.Set();
					throw(lastError);
			}
		}
		// Handling an SSH2 KexInit packet
		void ReceiveKexInit()
		{
			serverKexInit = transport.PlainInput.ReadBytes(transport.PlainInput.Available());

			keySize = (transport as Ssh2Transport).NegotiateAlgorithms(ref serverKexInit, ref hostKeyList, ref cipherList, ref macList, ref kexList, ref strictKex);

			// we are now rekeying
			if (!initialKex)
			{
				SendKexInit();
			}
			if (clientKexInit != null)
				SendKexDhInit();
		}

		void SendKexInit()
		{
			(transport as Ssh2Transport).TruncateMac = legacyServer;
			transport.SendMessageType(20);
			SshBuffer payload = new SshBuffer();
			byte[] cookie = new byte[16];
			byte[] packet;

			//Cookie
			if (logStream != null || socket.ReplayBuffer!=null)
			{
				for (int index = 0; index < 16; index++)
					payload.WriteByte((byte)0);
			}
			else
			{
				Random random = new Random();
				random.NextBytes(cookie);
				payload.WriteBytes(ref cookie);
			}

			//Kex methods
			payload.WriteUtf8String(kexList);
			
			//Host key methods
			payload.WriteUtf8String(hostKeyList);

			//Encryption algorithms
			payload.WriteUtf8String(cipherList);
			payload.WriteUtf8String(cipherList);

			//Signing algorithms
			payload.WriteUtf8String(macList);
			payload.WriteUtf8String(macList);
		
			//Compression requirements
			if (GetCompression() != 0)
			{
				payload.WriteUtf8String("zlib,zlib@openssh.com,none");
				payload.WriteUtf8String("zlib,zlib@openssh.com,none");
			}
			else
			{
				payload.WriteUtf8String("none,none");
				payload.WriteUtf8String("none,none");
			}

			//Languages, first kex follows and reserved
			payload.WriteUInt32(0);
			payload.WriteUInt32(0);
			payload.WriteUInt32(0);
			payload.AppendByte(0);
			clientKexInit = payload.PeekRemaining();
			transport.PlainOutput.WriteBytes(ref clientKexInit);

			//Send the packet
			packet = transport.BuildPacket();
			SendPacket(ref packet);
			packet = null;

			if (serverKexInit != null)
				SendKexDhInit();
		}

		void SendKexDhInit()
		{
			//Save our information
			Log("KexInit:start\r\n");
			hashData.Reset();
			byte[] identification = identData.PeekBytes(0, identData.Available());
			hashData.WriteBytes(ref identification);
			identification = null;
			hashData.WriteUInt32(clientKexInit.Length + 1);
			hashData.AppendByte((byte)20);
			hashData.WriteBytes(ref clientKexInit);
			clientKexInit = null;
			hashData.WriteUInt32(serverKexInit.Length + 1);
			hashData.AppendByte((byte)20);
			hashData.WriteBytes(ref serverKexInit);
			serverKexInit = null;

			//Send our reply
			if (transport.KeyExchange != null && transport.KeyExchange.IsGroupExchange)
			{
				transport.SendMessageType(34);
				transport.PlainOutput.WriteUInt32(1024);
				transport.PlainOutput.WriteUInt32(transport.KeyExchange.GetGroupSize(keySize * 8));
				transport.PlainOutput.WriteUInt32(8192);
			}
			else
			{
				if(logStream!=null || socket.ReplayBuffer!=null)
					transport.KeyExchange.GenerateFixedKeys(keySize * 8);
				else
					transport.KeyExchange.GenerateKeys(keySize * 8);
				transport.SendMessageType(30);
				transport.PlainOutput.WriteBigInteger(transport.KeyExchange.PublicValue);
			}
				
			//Get the packet and send it
			byte[] packet = transport.BuildPacket();
			SendPacket(ref packet);
			packet = null;
			Log("KexInit:end\r\n");
		}

		void ReceiveGexGroup()
		{
			//Get the DH value from the packet
			BigInteger prime = transport.PlainInput.ReadBigInteger();
			BigInteger generator = transport.PlainInput.ReadBigInteger();
			if (prime.BitLength() >= 1024 && prime.BitLength() <= 8192)
			{
				transport.KeyExchange.Prime = prime;
				transport.KeyExchange.Generator = generator;
				transport.KeyExchange.PrimeValue = prime.Copy();
				transport.KeyExchange.GeneratorValue = generator.Copy();
				transport.KeyExchange.Initialize();

				//Send our reply
				transport.SendMessageType(32);
				transport.KeyExchange.GenerateKeys(keySize * 8);
				transport.PlainOutput.WriteBigInteger(transport.KeyExchange.PublicValue);
				byte[] packet = transport.BuildPacket();
				SendPacket(ref packet);
				packet = null;
			}
			else
			{
				lastError = new ProtocolException("Server DH value invalid");
				if(connectEvent!=null)
					connectEvent.Set();
				throw(lastError);
			}
		}
		void ReceiveKexReply()
		{
			Log("KexReply:start\r\n");
			byte[] exchangeHash = null;
			byte[] signature = null;
			byte[] derived;
			byte[] keyData;
			Ssh2Transport ssh2 = (transport as Ssh2Transport);

			int length = (int)transport.PlainInput.ReadUInt32();
			byte[] hostKeyBlob = transport.PlainInput.ReadBytes(length);
			hashData.WriteUInt32(hostKeyBlob.Length);
			hashData.WriteBytes(ref hostKeyBlob);
			byte[] fingerprint = ComputeFingerprint(ref hostKeyBlob);

			// read the server key algorithm name
			string algorithmName = "unknown";
			KeyAlgorithm hostKey;
			try
			{
				SshBuffer blob = new SshBuffer();
				blob.WriteBytes(ref hostKeyBlob);
				algorithmName = blob.ReadString();
			}
			catch (System.Exception)
			{
			}

			if (!OnFingerprint(ref fingerprint, System.Convert.ToBase64String(hostKeyBlob), algorithmName))
			{
				lastError = new ProtocolException("Server key fingerprint mismatch!");
				if (connectEvent != null)
					connectEvent.Set();
				throw(lastError);
			}	
			fingerprint = null;

			//Ensure we have a key algorithm
			if ((transport as Ssh2Transport).HostKey == null)
			{
				lastError = new InvalidSettingException("Key exchange algorithm not selected.");
				if(connectEvent!=null)
					connectEvent.Set();
				throw(lastError);
			}
			hostKey = (transport as Ssh2Transport).HostKey;

			try
			{
				SshBuffer keyBlob = new SshBuffer();
				keyBlob.WriteBytes(ref hostKeyBlob);
				if (!hostKey.ReadPublicKeyBlob(ref keyBlob))
					throw new ProtocolException("Server signature invalid.");
			}
			catch (System.Exception)
			{
				throw new ProtocolException("Server signature does not match.");
			}
			
			//Get the server DH number
			BigInteger serverValue = transport.PlainInput.ReadBigInteger();

			//Get the signature
			length = (int)transport.PlainInput.ReadUInt32();
			signature = transport.PlainInput.ReadBytes(length);

			//Compute the shared secret
			transport.KeyExchange.SharedSecret = serverValue.Copy();
			transport.KeyExchange.ComputeSharedSecret(ref transport.KeyExchange.SharedSecret);
			BigInteger sharedSecret = transport.KeyExchange.SharedSecret;
			if (transport.KeyExchange.IsGroupExchange)
			{
				hashData.WriteUInt32(1024);
				hashData.WriteUInt32(transport.KeyExchange.GetGroupSize(keySize * 8));
				hashData.WriteUInt32(8192);
				hashData.WriteBigInteger(transport.KeyExchange.PrimeValue);
				hashData.WriteBigInteger(transport.KeyExchange.GeneratorValue);
			}

			//Hash and packet up
			hashData.WriteBigInteger(transport.KeyExchange.PublicValue);
			hashData.WriteBigInteger(serverValue);
			hashData.WriteBigInteger(sharedSecret);
			exchangeHash = transport.KeyExchange.Hash.ComputeHash(hashData.Data,0,hashData.Available());
			if (sessionId == null)
				sessionId = exchangeHash;

			//Write the keys
			derived = DeriveKey(transport.KeyExchange.CreateHash(), sharedSecret, ref exchangeHash, 67, keySize);
			keyData = new byte[ssh2.ClientToServerCipher.KeySize];
			Array.Copy(derived, 0, keyData, 0, keyData.Length);
			ssh2.ClientToServerCipher.SetKey(ref keyData);
			derived = DeriveKey(transport.KeyExchange.CreateHash(), sharedSecret, ref exchangeHash, 68, keySize);
			keyData = new byte[ssh2.ServerToClientCipher.KeySize];
			Array.Copy(derived, 0, keyData, 0, keyData.Length);
			ssh2.ServerToClientCipher.SetKey(ref keyData);

			//Write the ivs
			derived = DeriveKey(transport.KeyExchange.CreateHash(), sharedSecret, ref exchangeHash, 65, keySize);
			keyData = new byte[ssh2.ClientToServerCipher.IvSize];
			Array.Copy(derived, 0, keyData, 0, keyData.Length);
			ssh2.ClientToServerCipher.SetIv(ref keyData);
			derived = DeriveKey(transport.KeyExchange.CreateHash(), sharedSecret, ref exchangeHash, 66, keySize);
			keyData = new byte[ssh2.ServerToClientCipher.IvSize];
			Array.Copy(derived, 0, keyData, 0, keyData.Length);
			ssh2.ServerToClientCipher.SetIv(ref keyData);

			//Write the mac keys
			derived = DeriveKey(transport.KeyExchange.CreateHash(), sharedSecret, ref exchangeHash, 69, keySize);
			keyData = new byte[ssh2.MacClientToServer.KeySize];
			Array.Copy(derived, 0, keyData, 0, keyData.Length);
			ssh2.MacClientToServer.SetKey(ref keyData);
			derived = DeriveKey(transport.KeyExchange.CreateHash(), sharedSecret, ref exchangeHash, 70, keySize);
			keyData = new byte[ssh2.MacServerToClient.KeySize];
			Array.Copy(derived, 0, keyData, 0, keyData.Length);
			ssh2.MacServerToClient.SetKey(ref keyData);

			// Now verify the host
			try {
				if (!hostKey.Verify(ref exchangeHash, ref signature) && (this.socket == null || this.socket.ReplayBuffer == null))
					throw new ProtocolException("Server signature does not match.");
			}
			catch(System.Exception) {
				throw new ProtocolException("Server signature does not match.");
			}

			//Send the new keys message
			transport.SendMessageType(21);
			byte[] packet = transport.BuildPacket();
			SendPacket(ref packet);
			packet = null;

			// internal packet counter
			if (strictKex)
			{
				transport.OutSequence = 0;
			}
		
			Log("KexInit:end\r\n");
		}

		internal static byte[] Sha1(ref byte[] data, int offset, int count)
		{
			SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
			return sha1.ComputeHash(data, offset, count);
		}
		internal static byte[] Sha1(ref byte[] data)
		{
			return Sha1(ref data, 0, data.Length);
		}
		internal byte[] Sha1(SshBuffer buffer)
		{
			byte[] data = buffer.ReadBytes(buffer.Available());
			return Sha1(ref data);
		}
		byte[] DeriveKey(HashAlgorithm hash, BigInteger sharedSecret, ref byte[] exchangeHash, int letter, int length)
		{
			SshBuffer buffer = new SshBuffer();
			int hashLength = hash.HashSize / 8;

			//Form the first half
			buffer.WriteBigInteger(sharedSecret);
			buffer.WriteBytes(ref exchangeHash);
			buffer.WriteByte((byte)letter);
			buffer.WriteBytes(ref sessionId);
		
			//Form the digest
			byte[] digest = hash.ComputeHash(buffer.Data, 0, buffer.Available());

			//If we need more then extend
			for (int produced = hashLength; produced < length; produced += hashLength)
			{
				//Form the new data
				buffer.Reset();

				//Form the rest w/ the digest and shared secret
				buffer.WriteBigInteger(sharedSecret);
				buffer.WriteBytes(ref exchangeHash);
				buffer.WriteBytes(ref digest);

				//Generate the new hash
				byte[] extension = hash.ComputeHash(buffer.Data, 0, buffer.Available());

				//Form the new buffer
				byte[] combined = new byte[digest.Length + extension.Length];
				Array.Copy(digest, 0, combined, 0, digest.Length);
				Array.Copy(extension, 0, combined, digest.Length, extension.Length);
				digest = combined;
			}

			return digest;
		}
		void ReceiveNewKeys()
		{
			// Swap our keys
			Log("NewKeys:start\r\n");
			Ssh2Transport ssh2 = (transport as Ssh2Transport);
			
			ssh2.OutboundCipher = ssh2.ClientToServerCipher;
			ssh2.ClientToServerCipher = null;
			ssh2.InboundCipher = ssh2.ServerToClientCipher;
			ssh2.ServerToClientCipher = null;
			ssh2.OutboundMac = ssh2.MacClientToServer;
			ssh2.MacClientToServer = null;
			ssh2.InboundMac = ssh2.MacServerToClient;
			ssh2.MacServerToClient = null;
			if ( ! OnCryptoInfo( "SSH2", serverVersion, ssh2.InboundCipher.Name, ssh2.OutboundCipher.Name, ssh2.InboundMac.Name, ssh2.OutboundMac.Name, ssh2.HostKey.AlgorithmName, ssh2.KeyExchange.Name ))
			{
				Close(true);	
			}
			else
			{

			// Turn on encryption for our packets
			ssh2.EncryptionEnabled = true;

			// delayed compression
			transport.CompressOutbound = transport.ZlibOutbound;
			transport.CompressInbound = transport.ZlibInbound;
			transport.ZlibOutbound = false;
			transport.ZlibInbound = false;

			if(transport.CompressionStarted)
			{
				// Clear ZLIB buffers too
				transport.Deflater.Reset();
				transport.Inflater.Reset();
			}

			// Enable Delay compression (SSH v2 only)
			transport.EnableCompression(GetCompression());
			
			if (initialKex)
			{
				transport.SendMessageType(5);
				transport.PlainOutput.WriteUtf8String("ssh-userauth");
				byte[] packet = transport.BuildPacket();
				SendPacket(ref packet);
				packet = null;
			}
			initialKex = false;
			Log("NewKeys:end\r\n");
			}
		}
		
		void SendPublicKeySignature()
		{
			try
			{
				string algorithm = transport.PlainInput.ReadString();
				if (algorithm != privateKey.Key.AlgorithmName)
					throw new ProtocolException("Unable to send private signature.");
				int length = (int)transport.PlainInput.ReadUInt32();
				byte[] keyBlob = transport.PlainInput.ReadBytes(length);
				SshBuffer serverBlob = new SshBuffer();
				serverBlob.WriteRange(ref keyBlob, 0, length);
				SshBuffer signedData = new SshBuffer();

				transport.SendMessageType(50);
				transport.PlainOutput.WriteUtf8String(login);
				transport.PlainOutput.WriteUtf8String("ssh-connection");
				transport.PlainOutput.WriteUtf8String("publickey");
				transport.PlainOutput.AppendByte(1);
				transport.PlainOutput.WriteUtf8String(privateKey.Key.AlgorithmName);
				signedData.WriteUInt32(sessionId.Length);
				signedData.WriteRange(ref sessionId, 0, sessionId.Length);
				signedData.AppendByte(50);
				signedData.WriteUtf8String(login);
				signedData.WriteUtf8String("ssh-connection");
				signedData.WriteUtf8String("publickey");
				signedData.AppendByte(1);
				signedData.WriteUtf8String(privateKey.Key.AlgorithmName);

				SshBuffer publicBlob = privateKey.Key.WritePublicKeyBlob();
				transport.PlainOutput.WriteUInt32(publicBlob.Available());
				transport.PlainOutput.WriteRange(ref publicBlob.Data, publicBlob.Start, publicBlob.End);
				signedData.WriteUInt32(publicBlob.Available());
				signedData.WriteRange(ref publicBlob.Data, publicBlob.Start, publicBlob.End);

				// hostkey-type signing
				byte[] signature = privateKey.Key.Sign(ref signedData.Data,0,signedData.Available());

				transport.PlainOutput.WriteUInt32(signature.Length);
				transport.PlainOutput.WriteRange(ref signature, 0, signature.Length);
				byte[] packet = transport.BuildPacket();
				SendPacket(ref packet);
				packet = null;
			}
			catch (System.Exception)
			{
				// Not supported or something, treat it as a failure
				CheckUserAuth(51);
			}
		}
		void ReceiveInfoRequest()
		{
			string text = transport.PlainInput.ReadString();
			text = transport.PlainInput.ReadString();
			text = transport.PlainInput.ReadString();
			long count = transport.PlainInput.ReadUInt32();

			transport.SendMessageType(61);
			transport.PlainOutput.WriteUInt32(count);
			for (int index = 0; index < count; index++)
			{
				string challenge = transport.PlainInput.ReadString();
				transport.PlainInput.ReadByte();
				
				// Get our reply
				string response = interactiveResponses.ReadLine();
				if (response == null)
					response = System.Text.Encoding.UTF8.GetString(interactiveResponses.Data, 0, interactiveResponses.Available());
				
				response = this.OnLoginChallenge(challenge, response);

				if (response != null)
					transport.PlainOutput.WriteUtf8String (response);
			}
			byte[] packet = transport.BuildPacket();
			SendPacket(ref packet);
			packet = null;
		}		
		void SendAuth()
		{
			Log("SendAuth:start\r\n");

			transport.SendMessageType(50);
			transport.PlainOutput.WriteUtf8String(login);
			transport.PlainOutput.WriteUtf8String("ssh-connection");

			if (tryNone)
			{
				// All authentication needs to be preceeded by a "none" packet,
				// which allows the SSH server to come back and tell us what
				// methods are allowed login
				tryNone = false;
				Log("SendAuth:trying 'none'\r\n");
				transport.PlainOutput.WriteUtf8String("none");
			}
			else if (tryPublicKey && !publicKeyTried)
			{
				// Sending our public key
				
				publicKeyPending = true;
				tryPublicKey = false;
				publicKeyTried = true;

				Log("SendAuth:trying pubkey\r\n");

				transport.PlainOutput.WriteUtf8String("publickey");
				transport.PlainOutput.AppendByte(0);
				transport.PlainOutput.WriteUtf8String(privateKey.Key.AlgorithmName);

				SshBuffer publicBlob = privateKey.Key.WritePublicKeyBlob();

				transport.PlainOutput.WriteUInt32(publicBlob.Available());
				transport.PlainOutput.WriteRange(ref publicBlob.Data, publicBlob.Start, publicBlob.End);
				publicBlob = null;
			}
			else if (tryPassword && !passwordTried)
			{
				// Reset
				tryPassword = false;

				// Note that he have tried it so we don't fall into an infinite login loop
				passwordTried = true;

				Log("SendAuth:trying password\r\n");
				transport.PlainOutput.WriteUtf8String("password");
				transport.PlainOutput.AppendByte(0);
				transport.PlainOutput.WriteUtf8String(password);
			}
			else if (tryKeyboard && !keyboardTried)
			{
				// We are now starting an keyboard-interactive session
				publicKeyPending = false;

				// Reset
				tryKeyboard = false;
				
				// Note that he have tried it so we don't fall into an infinite login loop
				keyboardTried = true;
				
				interactiveResponses.Reset();
				interactiveResponses.WriteUtf8Bytes(password);
				interactiveResponses.WriteByte((byte)10);
				transport.PlainOutput.WriteUtf8String("keyboard-interactive");
				transport.PlainOutput.WriteUtf8String("");
				transport.PlainOutput.WriteUtf8String("");
			}
			else	// no method left to try
			{
				CheckUserAuth(51);
				return;
			}

			byte[] packet = transport.BuildPacket();
			SendPacket(ref packet);
			packet = null;
			Log("SendAuth:end\r\n");
		}
		void CheckUserAuth(int messageType)
		{
			Log("CheckUserAuth:start\r\n");
			if (messageType == 52)
			{
				transport.SendMessageType(90);
				if (forwardHost.Length > 0)
				{
					transport.PlainOutput.WriteUtf8String("direct-tcpip");
					transport.PlainOutput.WriteUInt32(1);
					transport.PlainOutput.WriteUInt32(65535);
					transport.PlainOutput.WriteUInt32(32768);
					transport.PlainOutput.WriteUtf8String(forwardHost);
					transport.PlainOutput.WriteUInt32(forwardPort);
					transport.PlainOutput.WriteUtf8String("0.0.0.0");
					transport.PlainOutput.WriteUInt32(0);
				}
				else
				{
					transport.PlainOutput.WriteUtf8String("session");
					transport.PlainOutput.WriteUInt32(0);
					transport.PlainOutput.WriteUInt32(65535);
					transport.PlainOutput.WriteUInt32(32768);
				}
				transport.CompressOutput = true;
				byte[] packet = transport.BuildPacket();
				SendPacket(ref packet);
				packet = null;
			}
			else if (messageType == 53)
			{
				string bannerText = transport.PlainInput.ReadString();
				banner = bannerText;
			}
			else
			{
				try
				{
					string methods = "," + transport.PlainInput.ReadString();
					if (!(methods.IndexOf("password") < 0))
					if (authMethod == AuthMethod.PasswordOrKey || authMethod == AuthMethod.Password)
						if (!passwordTried)
							tryPassword = true;
					
					if (!(methods.IndexOf("keyboard-interactive") < 0))
					if (!(authMethod != AuthMethod.PasswordOrKey && authMethod != AuthMethod.Password) || authMethod == AuthMethod.KeyboardInteractive)
						if (!keyboardTried)
							tryKeyboard = true;
					
					if (!(methods.IndexOf("publickey") < 0))
					if (authMethod == AuthMethod.PasswordOrKey || authMethod == AuthMethod.PublicKey)
						if (!publicKeyTried)
							tryPublicKey = true;
					
					if (!(tryPassword == false && tryNone == false && tryPublicKey == false) || tryKeyboard == true)
					{
						SendAuth();
						return;
					}
				}
				catch (System.Exception)
				{
				}

				lastError = new AuthorizationException("Authentication with the server failed.");
				if(connectEvent!=null)
					connectEvent.Set();
				throw(lastError);
			}
			Log("CheckUserAuth:end\r\n");
		}
		void SendChannelRequest()
		{
			Log("SendChanRequest:start\r\n");
			transport.PlainInput.ReadUInt32();
			channelId = (int)transport.PlainInput.ReadUInt32();
			remoteWindow = (int)transport.PlainInput.ReadUInt32();
			remoteMaxPacket = (int)transport.PlainInput.ReadUInt32();

			if (forwardHost.Length > 0 || requestPty == false)
			{
				if (forwardHost.Length > 0)
					SetState(SessionState.StartingShell);
				StartShell();
			}
			else
			{
				transport.SendMessageType(98);
				transport.PlainOutput.WriteUInt32(channelId);
				transport.PlainOutput.WriteUtf8String("pty-req");
				transport.PlainOutput.AppendByte(1);
				transport.PlainOutput.WriteUtf8String(terminalType);
				transport.PlainOutput.WriteUInt32(WindowWidth);
				transport.PlainOutput.WriteUInt32(WindowHeight);
				transport.PlainOutput.WriteUInt32(0);
				transport.PlainOutput.WriteUInt32(0);
				SshBuffer modes = new SshBuffer();
				modes.AppendByte(128);
				modes.WriteUInt32(38400);
				modes.AppendByte(129);
				modes.WriteUInt32(38400);
				modes.AppendByte(0);

				transport.PlainOutput.WriteUInt32(modes.Available());
				transport.PlainOutput.WriteRange(ref modes.Data, 0, modes.Available());
				byte[] packet = transport.BuildPacket();
				SendPacket(ref packet);
				packet = null;
				Log("SendChanRequest:end\r\n");
			}
		}
		void StartShell()
		{
			Log("StartShell:start\r\n");
			switch (state)
			{
				case SessionState.KeyExchange :
				case SessionState.SessionKeySent :
					transport.SendMessageType(98);
					transport.PlainOutput.WriteUInt32(channelId);
					if (command.Length > 0)
					{
						transport.PlainOutput.WriteUtf8String("exec");
						transport.PlainOutput.AppendByte(1);
						transport.PlainOutput.WriteUtf8String(command);
					}
					else if (subsystem.Length > 0)
					{
						transport.PlainOutput.WriteUtf8String("subsystem");
						transport.PlainOutput.AppendByte(1);
						transport.PlainOutput.WriteUtf8String(subsystem);
					}
					else
					{
						// Use default shell
						transport.PlainOutput.WriteUtf8String("shell");
						transport.PlainOutput.AppendByte(1);
					}

					SetState(SessionState.StartingShell);

					byte[] packet = transport.BuildPacket();
					SendPacket(ref packet);
					packet = null;
					break;
			
				case SessionState.StartingShell :
					SetState(SessionState.Connected);
					OnConnected((Exception)null);
					if(connectEvent!=null)
						connectEvent.Set();
					break;
			
				case SessionState.Connected :
					break;
			
				case SessionState.Closed :
					break;
			}
			Log("StartShell:end\r\n");
		}
		void WindowAdjust()
		{
			try
			{
				transport.PlainInput.ReadUInt32();
				remoteWindow += (int)transport.PlainInput.ReadUInt32();
				if (outgoingBuffer.Available() > 0)
					Flush();
			}
			catch (System.Exception error)
			{
				lastError = error;
				throw;
			}
		}		
		void ReceiveChannelRequest()
		{
			Log("ReceiveChannelRequest:start\r\n");
			byte wantReply = 0;
			transport.PlainInput.ReadUInt32();
			string requestType = transport.PlainInput.ReadString();
			if (requestType == "exit-status")
			{
				wantReply = transport.PlainInput.ReadByte();
				ExitStatus = (int)transport.PlainInput.ReadUInt32();
			}
			else if (requestType == "exit-signal")
			{
				wantReply = transport.PlainInput.ReadByte();
				SshBuffer signal = new SshBuffer();
				string part = transport.PlainInput.ReadString();
				if (part.Length > 0)
					signal.WriteUtf8Bytes(part);
				signal.WriteUtf8Bytes(" ");
				if (transport.PlainInput.ReadByte() != 0)
					signal.WriteUtf8Bytes("1 ");
				else
					signal.WriteUtf8Bytes("0 ");
				part = transport.PlainInput.ReadString();
				if (part.Length > 0)
					signal.WriteUtf8Bytes(part);
				signal.WriteUtf8Bytes("\r\n");
				ExitSignalText = signal.ReadLine();
			}
			else
			{
				wantReply = transport.PlainInput.ReadByte();
				if (wantReply != 0)
				{
					transport.SendMessageType(100);
					transport.PlainOutput.WriteUInt32(channelId);
					byte[] packet = transport.BuildPacket();
					SendPacket(ref packet);
					packet = null;
				}
			}
			Log("ReceiveChannelRequest:end\r\n");
		}
		void ReceiveChannelData(bool extended)
		{
			int length;
			long recipient = transport.PlainInput.ReadUInt32();
			if (recipient == 0 || (recipient == 1 && forwardHost.Length > 0))
			{
				if (extended)
				{
					int dataType = (int)transport.PlainInput.ReadUInt32();
					if (dataType == 1 && includeStdErr)
						extended = false;
				}
				length = (int)transport.PlainInput.ReadUInt32();
				byte[] data = transport.PlainInput.ReadBytes(length);
				localWindow -= length;
				if (localWindow < 32768)
				{
					transport.SendMessageType(93);
					transport.PlainOutput.WriteUInt32(channelId);
					transport.PlainOutput.WriteUInt32(65535 - localWindow);
					localWindow = 65535;
					byte[] packet = transport.BuildPacket();
					SendPacket(ref packet);
					packet = null;
				}
				if (!extended)
				{
					receiveBuffer.WriteBytes(ref data);
					if (stripEscapes)
						StripEscapes(ref receiveBuffer);
					if (waitEvent != null)
					{
						lock (waitLock)
						{
							if (waitEvent != null)
								waitEvent.Set();
						}
					}
				}
				string text = new string(Encoding.UTF8.GetChars(data));
				Log("ReceiveChannelData::received " + text);
			}
			else
			{
				// agent forwarding channel
				ChannelInfo channel = FindChannel(recipient);
				if (channel.LocalId == recipient)
				{
					length = (int)transport.PlainInput.ReadUInt32();
					byte[] chunk = transport.PlainInput.ReadBytes(length);
					channel.Buffer.WriteBytes(ref chunk);
					long messageLength = channel.Buffer.PeekUInt32();
					if (channel.Buffer.Available() - 4 < messageLength)
						return;
					channel.Buffer.ReadUInt32();
					SshBuffer reply = new SshBuffer();
					switch (channel.Buffer.ReadByte())
					{
						case 11 :
							if (privateKey != null)
							{
								reply.AppendByte(12);
								reply.WriteUInt32(1);
								SshBuffer publicBlob = privateKey.Key.WritePublicKeyBlob();
								reply.WriteUInt32(publicBlob.Available());
								reply.WriteRange(ref publicBlob.Data, publicBlob.Start, publicBlob.End);
								reply.WriteUtf8String("");
							}
							else
								reply.WriteUInt32(0);
							break;
						case 13 :
							if (privateKey != null)
							{
								long blobLength = channel.Buffer.ReadUInt32();
								channel.Buffer.ReadBytes((int)blobLength);
								long dataLength = channel.Buffer.ReadUInt32();
								byte[] toSign = channel.Buffer.ReadBytes((int)dataLength);
								byte[] signature = privateKey.Key.Sign(ref toSign, 0, (int)dataLength);
								reply.AppendByte(14);
								reply.WriteUInt32(signature.Length);
								reply.WriteRange(ref signature, 0, signature.Length);
							}
							break;
					}
					channel.Buffer.Reset();
					if (reply.Available() > 0)
					{
						SshBuffer message = new SshBuffer();
						message.WriteUInt32(reply.Available());
						message.WriteRange(ref reply.Data, reply.Start, reply.Available());
						transport.SendMessageType(94);
						transport.PlainOutput.WriteUInt32(channel.RemoteId);
						transport.PlainOutput.WriteUInt32(message.Available());
						transport.PlainOutput.WriteRange(ref message.Data, message.Start, message.Available());
						byte[] packet = transport.BuildPacket();
						SendPacket(ref packet);
						packet = null;
					}
				}
			}
		}
		void SetCipherList()
		{
			switch (GetCipher())
			{
			case CipherType.Blowfish :
				if (fipsMode)
				{
					lastError = new InvalidSettingException("Unsupported in FIPS mode.");
					throw lastError;
				}
				cipherList = "blowfish-cbc";
				break;
			case CipherType.TripleDes :
				if (fipsMode)
				{
					lastError = new InvalidSettingException("Unsupported in FIPS mode.");
					throw lastError;
				}
				cipherList = "3des-cbc";
				break;
			case CipherType.Des :
				if (fipsMode)
				{
					lastError = new InvalidSettingException("Unsupported in FIPS mode.");
					throw lastError;
				}
				cipherList = "3des-cbc";
				break;
			case CipherType.Aes128 :
				cipherList = "aes128-ctr,aes128-cbc,aes128-gcm@openssh.com";
				break;
			case CipherType.Aes192 :
				cipherList = "aes192-ctr,aes192-cbc,aes192-gcm@openssh.com";
				break;
			case CipherType.Aes256 :
				cipherList = "aes256-ctr,aes256-cbc,aes256-gcm@openssh.com,rijndael-cbc@lysator.liu.se";
				break;
			case CipherType.Aes :
				cipherList = "aes128-ctr,aes128-cbc,aes128-gcm@openssh.com,aes192-ctr,aes192-cbc,aes192-gcm@openssh.com,aes256-ctr,aes256-cbc,aes256-gcm@openssh.com,rijndael-cbc@lysator.liu.se";
				break;
			case CipherType.ChaCha20 :
				if (fipsMode)
				{
					lastError = new InvalidSettingException("Unsupported in FIPS mode.");
					throw lastError;
				}
				cipherList = "chacha20-poly1305@openssh.com";
				break;
			case CipherType.None :
				if (fipsMode)
				{
					lastError = new InvalidSettingException("Unsupported in FIPS mode.");
					throw lastError;
				}
				cipherList = "none";
				break;
			default :
				if (fipsMode)
					cipherList = "aes128-ctr,aes128-cbc,aes128-gcm@openssh.com,aes192-ctr,aes192-cbc,aes192-gcm@openssh.com,aes256-ctr,aes256-cbc,aes256-gcm@openssh.com";
				else
					cipherList = "aes128-ctr,aes128-cbc,aes128-gcm@openssh.com,3des-cbc,blowfish-cbc,aes192-ctr,aes192-cbc,aes192-gcm@openssh.com,aes256-ctr,aes256-cbc,aes256-gcm@openssh.com,chacha20-poly1305@openssh.com,rijndael-cbc@lysator.liu.se";
				break;
			}
		}

		internal void SetMacList()
		{
			if (fipsMode)
				macList = "hmac-sha2-256-etm@openssh.com,hmac-sha2-256,hmac-sha2-512-etm@openssh.com,hmac-sha1-etm@openssh.com,hmac-sha2-512,hmac-sha1,hmac-sha1-96";
			else
				macList = "hmac-sha2-256-etm@openssh.com,hmac-sha2-256,hmac-sha2-512-etm@openssh.com,hmac-sha1-etm@openssh.com,hmac-sha2-512,hmac-sha1,hmac-sha1-96,hmac-md5,none";
		}

		//This method will set the kex algorithm
		internal void SetKexList()
		{
			kexList = "diffie-hellman-group14-sha256,diffie-hellman-group-exchange-sha256,diffie-hellman-group-exchange-sha1,diffie-hellman-group1-sha1,diffie-hellman-group14-sha1,diffie-hellman-group18-sha512,kex-strict-c-v00@openssh.com,ext-info-c";
		}

		//Identity --------------------
		internal void SetHostKeyList()
		{
			hostKeyList = "rsa-sha2-512,rsa-sha2-256,ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ssh-rsa,ssh-dss";
		}
	}
}
