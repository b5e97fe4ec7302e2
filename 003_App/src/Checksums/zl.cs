/*
 * Computes a table-driven checksum over a byte array, and runs a client socket that can set up a
 * connection through a proxy before passing data straight through. ProxySocket resolves the target
 * and proxy addresses in BeginConnectToHost, then drives the handshake as a chain of callbacks:
 * OnConnected sends the first request, EndSend parses each reply and sends the next packet, and
 * FinishHandshake switches to Passthrough and calls the caller's connect callback. The stored
 * handshake error is shared state: EndConnect and EndReceive rethrow it. AsyncResult is the
 * already-completed result that BeginSend returns when reply bytes are already buffered in the
 * reader.
 */
namespace Checksums
{
	/// <summary>
	/// Stateless helper; all state is the shared static lookup table.
	/// </summary>
	internal sealed class Crc32
	{
		/// <summary>
		/// Processes one byte at a time, low byte first, starting from 0 with no final inversion,
		/// so an empty array returns 0. Table entries are below 2^32 and the register only shifts
		/// right, so the result never leaves the unsigned 32-bit range of the long.
		/// </summary>
		internal static long Compute( byte[] data )
		{
			int index;
			long crc = 0;

			for ( index = 0 ;
				index < data.Length;
				index++ )
			{
				// The low eight bits of crc XOR the byte pick a table entry, which is XORed with
				// crc shifted right by 8. Example: crc 0 and byte 0x01 give index 1, so crc
				// becomes 0x77073096; a following byte 0x00 gives index 0x96 and XORs that entry
				// with 0x00770730.
				crc = CrcTable[(int)( ( crc ^
					data[index] ) &
					0x00FF )] ^ ( crc >>
					8 );
			}
			return crc;
		}
		/// <summary>
		/// 256 entries, one per possible index byte; Compute masks its index with 0xFF, so it never
		/// reads past the end.
		/// </summary>
		internal static long[] CrcTable =
		{
			0x00000000L,
			0x77073096L,
			0xEE0E612CL,
			0x990951BAL,
			0x076DC419L,
			0x706AF48FL,
			0xE963A535L,
			0x9E6495A3L,
			0x0EDB8832L,
			0x79DCB8A4L,
			0xE0D5E91EL,
			0x97D2D988L,
			0x09B64C2BL,
			0x7EB17CBDL,
			0xE7B82D07L,
			0x90BF1D91L,
			0x1DB71064L,
			0x6AB020F2L,
			0xF3B97148L,
			0x84BE41DEL,
			0x1ADAD47DL,
			0x6DDDE4EBL,
			0xF4D4B551L,
			0x83D385C7L,
			0x136C9856L,
			0x646BA8C0L,
			0xFD62F97AL,
			0x8A65C9ECL,
			0x14015C4FL,
			0x63066CD9L,
			0xFA0F3D63L,
			0x8D080DF5L,
			0x3B6E20C8L,
			0x4C69105EL,
			0xD56041E4L,
			0xA2677172L,
			0x3C03E4D1L,
			0x4B04D447L,
			0xD20D85FDL,
			0xA50AB56BL,
			0x35B5A8FAL,
			0x42B2986CL,
			0xDBBBC9D6L,
			0xACBCF940L,
			0x32D86CE3L,
			0x45DF5C75L,
			0xDCD60DCFL,
			0xABD13D59L,
			0x26D930ACL,
			0x51DE003AL,
			0xC8D75180L,
			0xBFD06116L,
			0x21B4F4B5L,
			0x56B3C423L,
			0xCFBA9599L,
			0xB8BDA50FL,
			0x2802B89EL,
			0x5F058808L,
			0xC60CD9B2L,
			0xB10BE924L,
			0x2F6F7C87L,
			0x58684C11L,
			0xC1611DABL,
			0xB6662D3DL,
			0x76DC4190L,
			0x01DB7106L,
			0x98D220BCL,
			0xEFD5102AL,
			0x71B18589L,
			0x06B6B51FL,
			0x9FBFE4A5L,
			0xE8B8D433L,
			0x7807C9A2L,
			0x0F00F934L,
			0x9609A88EL,
			0xE10E9818L,
			0x7F6A0DBBL,
			0x086D3D2DL,
			0x91646C97L,
			0xE6635C01L,
			0x6B6B51F4L,
			0x1C6C6162L,
			0x856530D8L,
			0xF262004EL,
			0x6C0695EDL,
			0x1B01A57BL,
			0x8208F4C1L,
			0xF50FC457L,
			0x65B0D9C6L,
			0x12B7E950L,
			0x8BBEB8EAL,
			0xFCB9887CL,
			0x62DD1DDFL,
			0x15DA2D49L,
			0x8CD37CF3L,
			0xFBD44C65L,
			0x4DB26158L,
			0x3AB551CEL,
			0xA3BC0074L,
			0xD4BB30E2L,
			0x4ADFA541L,
			0x3DD895D7L,
			0xA4D1C46DL,
			0xD3D6F4FBL,
			0x4369E96AL,
			0x346ED9FCL,
			0xAD678846L,
			0xDA60B8D0L,
			0x44042D73L,
			0x33031DE5L,
			0xAA0A4C5FL,
			0xDD0D7CC9L,
			0x5005713CL,
			0x270241AAL,
			0xBE0B1010L,
			0xC90C2086L,
			0x5768B525L,
			0x206F85B3L,
			0xB966D409L,
			0xCE61E49FL,
			0x5EDEF90EL,
			0x29D9C998L,
			0xB0D09822L,
			0xC7D7A8B4L,
			0x59B33D17L,
			0x2EB40D81L,
			0xB7BD5C3BL,
			0xC0BA6CADL,
			0xEDB88320L,
			0x9ABFB3B6L,
			0x03B6E20CL,
			0x74B1D29AL,
			0xEAD54739L,
			0x9DD277AFL,
			0x04DB2615L,
			0x73DC1683L,
			0xE3630B12L,
			0x94643B84L,
			0x0D6D6A3EL,
			0x7A6A5AA8L,
			0xE40ECF0BL,
			0x9309FF9DL,
			0x0A00AE27L,
			0x7D079EB1L,
			0xF00F9344L,
			0x8708A3D2L,
			0x1E01F268L,
			0x6906C2FEL,
			0xF762575DL,
			0x806567CBL,
			0x196C3671L,
			0x6E6B06E7L,
			0xFED41B76L,
			0x89D32BE0L,
			0x10DA7A5AL,
			0x67DD4ACCL,
			0xF9B9DF6FL,
			0x8EBEEFF9L,
			0x17B7BE43L,
			0x60B08ED5L,
			0xD6D6A3E8L,
			0xA1D1937EL,
			0x38D8C2C4L,
			0x4FDFF252L,
			0xD1BB67F1L,
			0xA6BC5767L,
			0x3FB506DDL,
			0x48B2364BL,
			0xD80D2BDAL,
			0xAF0A1B4CL,
			0x36034AF6L,
			0x41047A60L,
			0xDF60EFC3L,
			0xA867DF55L,
			0x316E8EEFL,
			0x4669BE79L,
			0xCB61B38CL,
			0xBC66831AL,
			0x256FD2A0L,
			0x5268E236L,
			0xCC0C7795L,
			0xBB0B4703L,
			0x220216B9L,
			0x5505262FL,
			0xC5BA3BBEL,
			0xB2BD0B28L,
			0x2BB45A92L,
			0x5CB36A04L,
			0xC2D7FFA7L,
			0xB5D0CF31L,
			0x2CD99E8BL,
			0x5BDEAE1DL,
			0x9B64C2B0L,
			0xEC63F226L,
			0x756AA39CL,
			0x026D930AL,
			0x9C0906A9L,
			0xEB0E363FL,
			0x72076785L,
			0x05005713L,
			0x95BF4A82L,
			0xE2B87A14L,
			0x7BB12BAEL,
			0x0CB61B38L,
			0x92D28E9BL,
			0xE5D5BE0DL,
			0x7CDCEFB7L,
			0x0BDBDF21L,
			0x86D3D2D4L,
			0xF1D4E242L,
			0x68DDB3F8L,
			0x1FDA836EL,
			0x81BE16CDL,
			0xF6B9265BL,
			0x6FB077E1L,
			0x18B74777L,
			0x88085AE6L,
			0xFF0F6A70L,
			0x66063BCAL,
			0x11010B5CL,
			0x8F659EFFL,
			0xF862AE69L,
			0x616BFFD3L,
			0x166CCF45L,
			0xA00AE278L,
			0xD70DD2EEL,
			0x4E048354L,
			0x3903B3C2L,
			0xA7672661L,
			0xD06016F7L,
			0x4969474DL,
			0x3E6E77DBL,
			0xAED16A4AL,
			0xD9D65ADCL,
			0x40DF0B66L,
			0x37D83BF0L,
			0xA9BCAE53L,
			0xDEBB9EC5L,
			0x47B2CF7FL,
			0x30B5FFE9L,
			0xBDBDF21CL,
			0xCABAC28AL,
			0x53B39330L,
			0x24B4A3A6L,
			0xBAD03605L,
			0xCDD70693L,
			0x54DE5729L,
			0x23D967BFL,
			0xB3667A2EL,
			0xC4614AB8L,
			0x5D681B02L,
			0x2A6F2B94L,
			0xB40BBE37L,
			0xC30C8EA1L,
			0x5A05DF1BL,
			0x2D02EF8DL,
		};
	}
}

namespace App.SecureSocket
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using Checksums;
	using App.Text;
	using SolvaFen.Net.Sockets;
	using SolvaFen.Exceptions.FtpDLX;

	/// <summary>
	/// Minimal IAsyncResult that is complete from construction, with its wait handle created
	/// already signaled, so waiting on it never blocks.
	/// </summary>
	internal class AsyncResult : IAsyncResult
	{
		private AsyncCallback callback = null;
		private object asyncState = null;
		private System.Threading.ManualResetEvent waitHandle = null;
		private bool completed = true;
		private object[] userData = null;

		/// <summary>
		/// Both fields start as completed; SetCompleted is the only way to clear the flag, and it
		/// leaves the wait handle signaled.
		/// </summary>
		internal AsyncResult()
		{
			waitHandle = new System.Threading.ManualResetEvent(true);
			completed = true;
		}

		public AsyncResult(AsyncCallback callback)
			: this()
		{
			this.callback = callback;
		}

		public AsyncResult(AsyncCallback callback, object state)
			: this(callback)
		{
			asyncState = state;
		}

		/// <summary>
		/// Only drops references; the ManualResetEvent is not disposed here.
		/// </summary>
		~AsyncResult()
		{
			waitHandle = null;
			callback = null;
			asyncState = null;
			userData = null;
		}

		public object AsyncState
		{
			get
			{
				return asyncState;
			}
		}

		public bool IsCompleted
		{
			get
			{
				return completed;
			}
		}

		/// <summary>
		/// Reports false even though BeginSend invokes the callback before returning this object.
		/// </summary>
		public bool CompletedSynchronously
		{
			get
			{
				return false;
			}
		}

		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get
			{
				return waitHandle;
			}
		}

		public AsyncCallback GetCallback()
		{
			return callback;
		}

		/// <summary>
		/// Opaque per-call payload carried alongside the result; this class never reads it.
		/// </summary>
		public object[] GetUserData()
		{
			return userData;
		}

		public void SetUserData(object[] data)
		{
			userData = data;
		}

		public void SetCompleted(bool value)
		{
			completed = value;
		}
	}

	/// <summary>
	/// States move from Connecting through Authenticating or Requesting to Passthrough;
	/// FinishHandshake sets Passthrough whether the handshake succeeded or failed.
	/// </summary>
	internal class ProxySocket : SecureSocketClient
	{
		internal enum HandshakeState { Idle, Connecting, Authenticating, Requesting, Passthrough }
		internal HandshakeState state;
		internal ProxyTypes proxyType;
		internal string proxyHost = StringTable.GetText000();
		/// <summary>
		/// Default proxy port when none is set.
		/// </summary>
		internal int proxyPort = 1080;
		internal string username = StringTable.GetText000();
		internal string password = StringTable.GetText000();
		/// <summary>
		/// Chooses which DNS results are acceptable and whether IPv6 literals are recognized.
		/// </summary>
		private readonly AddressFamily addressFamily = AddressFamily.InterNetwork;
		internal object syncLock = new Object();
		private LineReader reader = null;
		private string targetHost = StringTable.GetText000();
		private Exception handshakeError = null;
		private AsyncCallback connectCallback = null;
		private object connectState = null;
		private IPEndPoint targetEndPoint = null;
		/// <summary>
		/// Handshake replies are received into this buffer and then passed to the reader.
		/// </summary>
		private byte[] receiveBuffer = new byte[32800];
		private int targetPort = 0;
		/// <summary>
		/// Destination recorded by BeginSend when bytes are already buffered; EndReceive copies
		/// into it and returns at most pendingSize bytes.
		/// </summary>
		private byte[] pendingBuffer;
		private int pendingOffset;
		private int pendingSize;

		internal ProxySocket()
			: this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
		{
		}

		/// <summary>
		/// Invoked in Passthrough from EndSend and OnSent when set.
		/// </summary>
		private AsyncCallback receiveCallback;
		private AsyncCallback sendCallback;

		internal ProxySocket( AddressFamily family, SocketType socketType, ProtocolType protocolType )
			: base( family, socketType, protocolType )
		{
			addressFamily = family;
			reader = new LineReader();
		}

		/// <summary>
		/// Drops the reader first; after that BeginSend in Passthrough returns null and EndReceive
		/// skips the buffered path.
		/// </summary>
		internal override void Close()
		{
			reader = null;
			base.Close();
		}

		/// <summary>
		/// Records the target, resolves addresses and starts the TCP connect. Exceptions from
		/// base.BeginConnect are caught and dropped, so the returned result can be null.
		/// </summary>
		internal override System.IAsyncResult BeginConnectToHost( string host,
			int port,
			AsyncCallback callback,
			object asyncState )
		{
			targetEndPoint = null;
			targetHost = host;
			targetPort = port;
			System.IAsyncResult result = null;
			// Only these two types need a numeric target address; SOCKS4a, SOCKS5 and the web
			// proxy send targetHost by name, so targetEndPoint stays null for them.
			if ( proxyType == ProxyTypes.ProxyNone || proxyType == ProxyTypes.ProxySocks4 )
			{
				bool isIPv4 = true;
				char[] hostChars = host.ToCharArray();
				for ( int k = 0;
					k < hostChars.Length & isIPv4;
					k++ )
				{
					if ( hostChars[k] < '0' || hostChars[k] > '9' )
					{
						if ( hostChars[k] != '.' )
						{
							isIPv4 = false;
						}
					}
				}
				if ( isIPv4 )
				{
					targetEndPoint = new IPEndPoint( IPAddress.Parse( host ),
						port );
				}
				else
				{
					// An IPv6 literal is recognized only when the socket family is InterNetworkV6:
					// every character must be a hex digit, ':' or '%'.
					bool isIPv6 = false;
					if ( addressFamily == AddressFamily.InterNetworkV6 )
					{
						char[] upperChars = host.ToUpper().ToCharArray();
						isIPv6 = true;
						for ( int k = 0;
							k < upperChars.Length & isIPv6;
							k++ )
						{
							if ( upperChars[k] < '0' || upperChars[k] > '9' )
							{
								if ( upperChars[k] < 'A' || upperChars[k] > 'F' )
								{
									if ( upperChars[k] != ':' && upperChars[k] != '%' )
									{
										isIPv6 = false;
									}
								}
							}
						}
					}
					// The ':' check stops a pure hex name such as "cafe" from being parsed as an
					// address; it goes to DNS instead.
					if ( isIPv6 && host.IndexOf( ':' ) >= 0 )
					{
						targetEndPoint = new IPEndPoint( IPAddress.Parse( host ),
							port );
					}
					else
					{
						// Takes the first address whose family matches the socket; if none
						// matches, a SocketException with code 10065 is stored in lastError and
						// thrown.
						IPAddress[] addresses = Dns.GetHostEntry( targetHost ).AddressList;
						targetEndPoint = null;
						foreach ( IPAddress address in addresses )
						{
							if ( address.AddressFamily == addressFamily )
							{
								targetEndPoint = new IPEndPoint( address,
									port );
								break;
							}
						}
						if ( targetEndPoint == null )
						{
							lastError = new System.Net.Sockets.SocketException( 10065 );
							throw lastError;
						}
					}
				}
			}
			// Direct connection: the caller's callback goes straight to the base connect and no
			// handshake runs.
			if ( proxyType == ProxyTypes.ProxyNone )
			{
				state = HandshakeState.Passthrough;
				try
				{
					result = base.BeginConnect( targetEndPoint,
						callback,
						asyncState );
				}
				catch ( Exception )
				{ }
			}
			else
			{
				// The proxy host goes through the same IPv4, IPv6 and DNS tests as the target,
				// using proxyPort.
				IPEndPoint proxyEndPoint;
				bool isProxyIPv4 = true;
				char[] proxyChars = proxyHost.ToCharArray();
				for ( int k = 0;
					k < proxyChars.Length & isProxyIPv4;
					k++ )
				{
					if ( proxyChars[k] < '0' || proxyChars[k] > '9' )
					{
						if ( proxyChars[k] != '.' )
						{
							isProxyIPv4 = false;
						}
					}
				}
				if ( isProxyIPv4 )
				{
					proxyEndPoint = new IPEndPoint( IPAddress.Parse( proxyHost ),
						proxyPort );
				}
				else
				{
					bool isProxyIPv6 = false;
					if ( addressFamily == AddressFamily.InterNetworkV6 )
					{
						char[] upperProxyChars = proxyHost.ToUpper().ToCharArray();
						isProxyIPv6 = true;
						for ( int k = 0;
							k < upperProxyChars.Length & isProxyIPv6;
							k++ )
						{
							if ( upperProxyChars[k] < '0' || upperProxyChars[k] > '9' )
							{
								if ( upperProxyChars[k] < 'A' || upperProxyChars[k] > 'F' )
								{
									if ( upperProxyChars[k] != ':' && upperProxyChars[k] != '%' )
									{
										isProxyIPv6 = false;
									}
								}
							}
						}
					}
					if ( isProxyIPv6 && proxyHost.IndexOf( ':' ) >= 0 )
					{
						proxyEndPoint = new IPEndPoint( IPAddress.Parse( proxyHost ),
							proxyPort );
					}
					else
					{
						IPAddress[] proxyAddresses = Dns.GetHostEntry( proxyHost ).AddressList;
						proxyEndPoint = null;
						foreach ( IPAddress proxyAddress in proxyAddresses )
						{
							if ( proxyAddress.AddressFamily == addressFamily )
							{
								proxyEndPoint = new IPEndPoint( proxyAddress,
									proxyPort );
								break;
							}
						}
						if ( proxyEndPoint == null )
						{
							lastError = new System.Net.Sockets.SocketException( 10065 );
							throw lastError;
						}
					}
				}
				// Saved so FinishHandshake can report to the caller once the handshake ends; the
				// base connect completes into OnConnected instead.
				connectCallback = callback;
				connectState = asyncState;
				state = HandshakeState.Connecting;
				try
				{
					result = base.BeginConnect( proxyEndPoint,
						OnConnected,
						asyncState );
				}
				catch ( Exception )
				{ }
			}
			return result;
		}

		/// <summary>
		/// Through a proxy the TCP connect was already ended in OnConnected, so this only rethrows
		/// any error recorded by FinishHandshake.
		/// </summary>
		internal override void EndConnect( System.IAsyncResult asyncResult )
		{
			if ( proxyType == ProxyTypes.ProxyNone )
			{
				base.EndConnect( asyncResult );
				return;
			}
			if ( handshakeError != null )
			{
				throw handshakeError;
			}
		}

		/// <summary>
		/// Builds the first request for the proxy type, queues it, then waits for the reply whose
		/// completion runs EndSend.
		/// </summary>
		internal void OnConnected( System.IAsyncResult asyncResult )
		{
			string request;
			byte[] packet;
			try
			{
				base.EndConnect( asyncResult );
			}

			catch ( Exception ex )
			{
				FinishHandshake( ex,
					asyncResult );
				return;
			}
			// Always Connecting here, so the Connecting test in the SOCKS4 branch always holds.
			state = HandshakeState.Connecting;
			request = StringTable.GetText000();
			packet = null;
			switch ( proxyType )
			{
				case ProxyTypes.ProxySocks4:
				case ProxyTypes.ProxySocks4a:
					if ( state == HandshakeState.Connecting )
					{
						if ( proxyType == ProxyTypes.ProxySocks4 )
						{
							// SOCKS4 request: version, command, two port bytes, four address
							// bytes, user id and a terminating zero; with user "bob" that is 12
							// bytes. SOCKS4a adds the host name and a second zero.
							packet = new byte[9 + username.Length];
						}
						else
						{
							packet = new byte[10 + username.Length + targetHost.Length];
						}
						packet[0] = 4;
						packet[1] = 1;
						// Port is big-endian: 8080 gives 31 (0x1F) then 144 (0x90).
						packet[2] = (byte)( targetPort /
							0X100 );
						packet[3] = (byte)( targetPort %
							0X100 );
						if ( proxyType == ProxyTypes.ProxySocks4 )
						{
							// Copies four address bytes, which assumes targetEndPoint holds an
							// IPv4 address.
							Array.Copy( targetEndPoint.Address.GetAddressBytes(),
								0,
								packet,
								4,
								4 );
						}
						else
						{
							packet[4] = 0;
							packet[5] = 0;
							packet[6] = 0;
							packet[7] = 1;
						}
						if ( username.Length > 0 )
						{
							Encoding.ASCII.GetBytes( username,
								0,
								username.Length,
								packet,
								8 );
						}
						if ( proxyType == ProxyTypes.ProxySocks4a )
						{
							// Starts after the user id and its zero byte; the final zero is the
							// array's default value.
							Encoding.ASCII.GetBytes( targetHost,
								0,
								targetHost.Length,
								packet,
								username.Length + 9 );
						}
					}
					break;
				case ProxyTypes.ProxySocks5:
					// SOCKS5 greeting: version 5, five method codes 0x00, 0x01, 0x02, 0x03 and
					// 0x80. EndSend accepts only a chosen method of 0x00 or 0x02.
					packet = new byte[7];
					packet[0] = 5;
					packet[1] = 5;
					packet[2] = 0;
					packet[3] = 1;
					packet[4] = 2;
					packet[5] = 3;
					packet[6] = 0x80;
					break;
				case ProxyTypes.ProxyWEBStandard:
					// Request text built from StringTable pieces around host and port; credentials
					// are added only when either is non-empty.
					request = StringTable.Yo();
					request += targetHost;
					request += StringTable.GetText040();
					request += targetPort.ToString();
					request += StringTable.YP();
					if ( username.Length > 0 || password.Length > 0 )
					{
						request += StringTable.Yp();
						// Base64 of the ASCII bytes of username, the separator text and password.
						request += Convert.ToBase64String( Encoding.ASCII.GetBytes( username + StringTable.GetText040() + password ) );
						request += StringTable.GetText001();
					}
					request += StringTable.GetText001();
					packet = Encoding.ASCII.GetBytes( request );
					break;
				// Relay type needs no exchange, so the handshake ends at once with no error.
				case ProxyTypes.ProxyRelay:
					FinishHandshake( null,
						asyncResult );
					return;
				default:
					break;
			}
			// FTP proxy types leave packet null; they still wait for the first reply below.
			if ( packet != null )
			{
				base.BeginQueueSend( packet,
					0,
					packet.Length,
					SocketFlags.None,
					OnSent,
					this );
			}
			// The reply is awaited through base.BeginSend on receiveBuffer with EndSend as
			// callback; EndSend then reads the byte count with base.EndReceive.
			base.BeginSend( receiveBuffer,
				0,
				receiveBuffer.Length,
				SocketFlags.None,
				EndSend,
				this );
		}

		/// <summary>
		/// Handles each handshake reply; in Passthrough it only forwards to receiveCallback.
		/// </summary>
		internal void EndSend( System.IAsyncResult asyncResult )
		{
			if ( HandshakeState.Passthrough == state )
			{
				if ( receiveCallback != null )
				{
					receiveCallback(asyncResult);
				}
				return;
			}
			int value = 0;
			try
			{
				value = base.EndReceive( asyncResult );
				// Zero bytes means the peer closed; the socket is closed and the thrown
				// SocketException 10054 is caught below and reported through FinishHandshake.
				if ( value == 0 )
				{
					Close();
					throw new System.Net.Sockets.SocketException( 10054 );
				}
			}

			catch ( Exception ex )
			{
				FinishHandshake( ex,
					asyncResult );
				return;
			}
			// Received bytes are handed to the reader, which the branches below then read from.
			reader.A( ref receiveBuffer,
				0,
				value );
			byte[] packet = null;
			try
			{
				switch ( proxyType )
				{
					// FTP proxy types end the handshake on the first reply, whatever it contains.
					case ProxyTypes.ProxyFTPUser:
						FinishHandshake( null,
							asyncResult );
						break;
					case ProxyTypes.ProxyFTPSite:
						FinishHandshake( null,
							asyncResult );
						break;
					case ProxyTypes.ProxyFTPOpen:
						FinishHandshake( null,
							asyncResult );
						break;
					case ProxyTypes.ProxyWEBStandard:
						// For a status line like "HTTP/1.1 200 OK", Substring(0,4) gives "HTTP"
						// and Substring(9,3) gives "200". A line shorter than 12 characters makes
						// Substring throw, which the outer catch reports.
						string line = reader.F();
						if ( line.Substring( 0,
							4 ).CompareTo( StringTable.YQ() ) == 0 )
						{
							if ( line.Substring( 9,
								3 ).CompareTo( StringTable.Yq() ) == 0 )
							{
								// Discards reader lines until F returns GetText000(); all of them
								// must already be in the buffer.
								do { } while ( reader.F() != StringTable.GetText000() );
								FinishHandshake( null,
									asyncResult );
							}
							else
							{
								throw new ProtocolException( StringTable.YR() + line );
							}
						}
						else
						{
							throw new ProtocolException( StringTable.Yr() + line );
						}
						break;
					case ProxyTypes.ProxySocks4:
					case ProxyTypes.ProxySocks4a:
						// The second value read must be 0x5A, the SOCKS4 grant code; any
						// exception, the ProtocolException included, is reported as an
						// AuthorizationException.
						value = 0;
						try
						{
							reader.c();
							value = reader.c();
							if ( value != 0x5A )
							{
								throw new ProtocolException( StringTable.YS() );
							}
						}
						catch ( Exception )
						{
							FinishHandshake( new AuthorizationException( StringTable.Ys() ),
								asyncResult );
							return;
						}
						reader.B();
						FinishHandshake( null,
							asyncResult );
						break;
					case ProxyTypes.ProxySocks5:
						// Connecting here means the greeting reply: 0xFF or an unknown method
						// fails, 0x00 goes to the connect request, 0x02 to username and password.
						if ( state == HandshakeState.Connecting )
						{
							reader.c();
							value = reader.c();
							if ( value == 0xFF )
							{
								FinishHandshake( new ProtocolException( StringTable.YT() ),
									asyncResult );
								return;
							}
							if ( value == 0 )
							{
								// SOCKS5 connect by name: version 5, command 1, reserved 0,
								// address type 3, length byte, name, two port bytes. An
								// 11-character host gives 18 bytes, with the port at 16 and 17.
								packet = new byte[7 + targetHost.Length];
								packet[0] = 5;
								packet[1] = 1;
								packet[2] = 0;
								packet[3] = 3;
								packet[4] = (byte)targetHost.Length;
								Encoding.ASCII.GetBytes( targetHost,
									0,
									targetHost.Length,
									packet,
									5 );
								// The break below leaves the switch so that the packet is sent
								// after the try block.
								packet[targetHost.Length +
									5] = (byte)( targetPort /
									0X100 );
								packet[targetHost.Length +
									6] = (byte)( targetPort %
									0X100 );
								state = HandshakeState.Requesting;
								break;
							}
							else
							{
								if ( value == 2 )
								{
									// Username/password sub-request, version 1; each length is
									// cast to one byte, so both strings must be under 256
									// characters.
									packet = new byte[3 + username.Length + password.Length];
									packet[0] = 1;
									packet[1] = (byte)username.Length;
									Encoding.ASCII.GetBytes( username,
										0,
										username.Length,
										packet,
										2 );
									packet[username.Length +
										2] = (byte)password.Length;
									Encoding.ASCII.GetBytes( password,
										0,
										password.Length,
										packet,
										username.Length + 3 );
									state = HandshakeState.Authenticating;
									break;
								}
								else
								{
									FinishHandshake( new ProtocolException( StringTable.YT() ),
										asyncResult );
									return;
								}
							}
						}
						// Authentication reply: status must be 0, then the same connect request as
						// above is sent.
						if ( state == HandshakeState.Authenticating )
						{
							reader.c();
							value = reader.c();
							if ( value != 0 )
							{
								FinishHandshake( new AuthorizationException( StringTable.Ys() ),
									asyncResult );
								return;
							}
							packet = new byte[7 + targetHost.Length];
							packet[0] = 5;
							packet[1] = 1;
							packet[2] = 0;
							packet[3] = 3;
							packet[4] = (byte)targetHost.Length;
							Encoding.ASCII.GetBytes( targetHost,
								0,
								targetHost.Length,
								packet,
								5 );
							packet[targetHost.Length +
								5] = (byte)( targetPort /
								0X100 );
							packet[targetHost.Length +
								6] = (byte)( targetPort %
								0X100 );
							state = HandshakeState.Requesting;
						}
						else
						{
							// Final reply: a status other than 0 fails; otherwise the reader's B
							// step runs and the caller is notified. This path returns and sends
							// nothing more.
							if ( state == HandshakeState.Requesting )
							{
								reader.c();
								value = reader.c();
								if ( value != 0x0 )
								{
									FinishHandshake( new AuthorizationException( StringTable.Ys() ),
										asyncResult );
									return;
								}
								reader.B();
								FinishHandshake( null,
									asyncResult );
							}
							return;
						}
						break;
					default:
						break;
				}
			}
			catch ( Exception ex )
			{
				FinishHandshake( ex,
					asyncResult );
				return;
			}
			// Only a new packet causes another reply wait; without one no further EndSend occurs.
			if ( packet != null )
			{
				base.BeginQueueSend( packet,
					0,
					packet.Length,
					SocketFlags.None,
					OnSent,
					this );
				base.BeginSend( receiveBuffer,
					0,
					receiveBuffer.Length,
					SocketFlags.None,
					EndSend,
					this );
			}
		}

		/// <summary>
		/// Send completion: forwards in Passthrough, otherwise ends the handshake send and reports
		/// any failure.
		/// </summary>
		internal void OnSent( System.IAsyncResult asyncResult )
		{
			if ( state == HandshakeState.Passthrough )
			{
				if ( sendCallback != null )
				{
					sendCallback(asyncResult);
				}
			}
			else
			{
				try
				{
					base.EndSend( asyncResult );
				}

				catch ( Exception ex )
				{
					FinishHandshake( ex,
						asyncResult );
				}
			}
		}

		/// <summary>
		/// Data left in the reader after the handshake is served first, copied into the buffer that
		/// BeginSend recorded; otherwise the socket read is ended normally.
		/// </summary>
		internal override int EndReceive( System.IAsyncResult asyncResult )
		{
			if ( handshakeError != null )
			{
				throw handshakeError;
			}
			int available = 0;
			try
			{
				if ( reader != null )
				{
					available = reader.A();
				}
			}

			catch ( Exception )
			{
				return 0;
			}
			// Example: reader reports 100 bytes and pendingSize is 40, so 40 bytes are copied, the
			// reader is passed 40 and 40 is returned.
			if ( available > 0 )
			{
				int length = available;
				if ( length > pendingSize )
				{
					length = pendingSize;
				}
				Array.Copy( reader.arb,
					reader.arc,
					pendingBuffer,
					pendingOffset,
					length );
				reader.A( length );
				return length;
			}
			return base.EndReceive( asyncResult );
		}

		/// <summary>
		/// Before the handshake ends any call fails, and the InvalidStateException is kept in
		/// handshakeError, so later EndConnect and EndReceive throw it too.
		/// </summary>
		internal override System.IAsyncResult BeginSend( byte[] buffer,
			int offset,
			int size,
			SocketFlags flags,
			AsyncCallback callback,
			object asyncState )
		{
			if ( state == HandshakeState.Passthrough )
			{
				if ( reader == null )
				{
					return null;
				}
				// Bytes already buffered: the destination is recorded and the caller's callback
				// runs at once with a completed AsyncResult, so its EndReceive takes the buffered
				// path.
				if ( reader.A() > 0 )
				{
					pendingBuffer = buffer;
					pendingOffset = offset;
					pendingSize = size;
					System.IAsyncResult result = new AsyncResult( callback,
						asyncState );
					callback(result);
					return result;
				}
				return base.BeginSend( buffer,
					offset,
					size,
					flags,
					callback,
					asyncState );
			}
			else
			{
				handshakeError = new InvalidStateException( StringTable.Yt() );
				throw handshakeError;
			}
			return null;
		}

		/// <summary>
		/// Ends the handshake on success or failure: switches to Passthrough, stores the error and
		/// calls the caller's connect callback with the handshake's current async result.
		/// </summary>
		private void FinishHandshake( Exception error,
			System.IAsyncResult asyncResult )
		{
			state = HandshakeState.Passthrough;
			handshakeError = error;
			if ( connectCallback != null )
			{
				connectCallback(asyncResult);
			}
		}
	}
}
