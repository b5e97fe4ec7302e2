/*
 * Wraps a System.Net.Sockets.Socket, and after a TLS handshake an SslStream over it, behind
 * Begin/End methods that run blocking calls on worker threads. BeginConnect starts a thread for
 * each connect. The first BeginReceive and the first BeginSend each start one long-lived thread
 * that handles a chunk, invokes the stored callback, then waits on an AutoResetEvent for the next
 * call. Worker errors are kept in lastError and rethrown by the matching End method. Once the
 * handshake succeeds, state becomes Secured and reads and writes go through sslStream; Close
 * clears the thread fields and sets the events so both loops exit.
 */
namespace Ssh.Core
{
	using System;
	using System.Security.Authentication;
	using System.Net.Sockets;
	using System.Threading;
	using System.Net;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;

	/// <summary> Socket that can be secured with TLS, driven by worker threads.
	/// </summary>
	class SslSocket
	{
		private Thread receiveThread = null;
		private Thread sendThread = null;
		/// <summary>
		/// Each BeginReceive after the first sets this to wake the receive thread; Close sets it to
		/// null, which ReceiveLoop takes as the signal to stop.
		/// </summary>
		private AutoResetEvent receiveSignal = new AutoResetEvent(false);
		private AutoResetEvent sendSignal = new AutoResetEvent(false);
		internal Socket socket = null;
		internal SecurityState state = SecurityState.Plain;
		internal SslStream sslStream = null;
		internal IAsyncResult authenticationResult = null;
		/// <summary>
		/// While true, ReceiveChunk sleeps in 100 ms steps instead of reading; EndReceive clears
		/// it.
		/// </summary>
		internal bool receivePaused = false;
		internal System.Security.Cryptography.X509Certificates.X509Certificate clientCertificate = null;

		private EndPoint connectEndPoint = null;
		private AsyncCallback connectCallback = null;
		private object connectState = null;
		private IAsyncResult connectResult = null;
		private byte[] receiveBuffer = null;
		private int receiveOffset = 0;
		private int receiveSize = 0;

		private AsyncCallback receiveCallback = null;
		private object receiveState = null;
		private IAsyncResult receiveResult = null;
		private int receivedBytes = 0;

		/// <summary>
		/// BeginSend adds bytes here and SendChunk drains them into one write, both under a lock on
		/// this object, so several sends can merge into one chunk.
		/// </summary>
		private LineReader sendBuffer = null;
		
		private AsyncCallback sendCallback = null;
		private object sendState = null;
		private IAsyncResult sendResult = null;
		private int sentBytes = 0;

		private AddressFamily addressFamily = AddressFamily.InterNetwork;

		/// <summary>
		/// A single error slot shared by all workers; once set, EndConnect, EndReceive, EndSend and
		/// BeginSend throw it, and nothing in this class resets it to null.
		/// </summary>
		internal Exception lastError = null;

		/// <summary>
		/// Counts receives that BeginReceive has started and ReceiveChunk has not yet finished;
		/// BeginReceive waits for it to reach zero, which keeps at most one receive outstanding.
		/// </summary>
		private int pendingReceives = 0;

		/// <summary>
		/// sslProtocols and targetHost are passed to the handshake, so they must be set before
		/// Authenticate or BeginAuthenticate.
		/// </summary>
		internal SslProtocols sslProtocols = SslProtocols.None;
		internal string targetHost = "";

		internal event AuthenticationCompletedHandler AuthenticationCompleted;
		internal event RemoteCertificateValidationHandler RemoteCertificateValidation;
		internal event LocalCertificateSelectionHandler LocalCertificateSelection;
		internal System.Net.EndPoint LocalEndPoint
		{
			get
			{
				return socket.LocalEndPoint;
			}

		}
		internal SslSocket() : this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) {}
		internal SslSocket(AddressFamily family, SocketType type, ProtocolType protocol)
		{
			addressFamily = family;
			// One result object is created here and returned by every BeginSend and passed to
			// every send callback.
			sendResult = new Z(null, this);
			socket = new Socket(family, type, protocol);
			// The connect and handshake paths switch the socket to blocking before they use it.
			socket.Blocking = false;
			sendBuffer = new LineReader();
		}
		internal bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
		{
			// Without a handler, the certificate is accepted only when there are no policy errors.
			// With one, each set flag adds a line of text; for example errors of 6 give
			// "Certificate name mismatch" and the self-signed line joined by CRLF, and the
			// handler's return value decides.
			bool ret = errors == SslPolicyErrors.None;
			if (RemoteCertificateValidation != null)
			{
				string bad = "";
				int di = (int) errors;
				int i = 0x0001;
				if ((di & i) == i)
					bad = bad + "Certificate not available";
				i = 0x0002;
				if ((di & i) == i)
				{
					if (bad.Length > 0)
						bad = bad + "\r\n";
					bad = bad + "Certificate name mismatch";
				}
				i = 0x0004;
				if ((di & i) == i)
				{
					if (bad.Length > 0)
						bad = bad + "\r\n";
					bad = bad + "Certificate chain empty. Self signed certificate?";
				}
				ret = RemoteCertificateValidation(this, certificate, bad, errors);
			}
			return ret;
		}
		internal System.Security.Cryptography.X509Certificates.X509Certificate SelectLocalCertificate(object sender, string host,
			X509CertificateCollection localCertificates, System.Security.Cryptography.X509Certificates.X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			// Stays null unless the LocalCertificateSelection handler fills it through ref, in
			// which case no client certificate is offered.
			X509Certificate2 ret = null;
			if (LocalCertificateSelection != null)
				LocalCertificateSelection(this, ref ret);
			return ret;
		}

		/// <summary>
		/// Synchronous handshake that runs only while no sslStream exists. NetworkStream is built
		/// with ownsSocket false and SslStream with leaveInnerStreamOpen true, so the socket stays
		/// open until Close closes it. If the SslStream cannot be created, the method returns
		/// without raising AuthenticationCompleted.
		/// </summary>
		internal void Authenticate()
		{
			if (sslStream == null)
			{
				socket.Blocking = true;
				try
				{
					sslStream = new SslStream(new NetworkStream(socket, false),
						true,
						new RemoteCertificateValidationCallback(ValidateRemoteCertificate),
						new LocalCertificateSelectionCallback(SelectLocalCertificate));
				}
				catch (Exception)
				{
					return;
				}

				try
				{
					// Certificate revocation is not checked, and client certificates are supplied
					// only through SelectLocalCertificate.
					sslStream.AuthenticateAsClient(targetHost, null, sslProtocols, false);
				}
				catch (Exception e)
				{
					lastError = e;
				}
				if (lastError == null)
					state = SecurityState.Secured;
				if (AuthenticationCompleted != null)
					AuthenticationCompleted(this, lastError);
			}
			return;
		}
		/// <summary>
		/// Starts the handshake asynchronously; AuthenticateCallback finishes it. A failure to
		/// create the stream or start the handshake is reported at once through
		/// AuthenticationCompleted.
		/// </summary>
		internal void BeginAuthenticate()
		{
			if (sslStream == null)
			{
				socket.Blocking = true;
				try
				{
					sslStream = new SslStream(new NetworkStream(socket, false),
						true, new RemoteCertificateValidationCallback(ValidateRemoteCertificate),
						new LocalCertificateSelectionCallback(SelectLocalCertificate));
					authenticationResult = sslStream.BeginAuthenticateAsClient(targetHost, null, sslProtocols, false, new AsyncCallback(AuthenticateCallback), this);
				}
				catch (Exception e)
				{
					lastError = e;
					if (AuthenticationCompleted != null)
						AuthenticationCompleted(this, e);
					return;
				}
			}
		}
		/// <summary>
		/// On failure, any pending receive or send callback is taken out of its field before it is
		/// invoked, so it runs only once from here, and its End method then throws lastError. On
		/// success the state becomes Secured and AuthenticationCompleted gets null.
		/// </summary>
		private void AuthenticateCallback(IAsyncResult result)
		{
			try
			{
				sslStream.EndAuthenticateAsClient(result);
			}
			catch (Exception e)
			{
				lastError = e;
				if (receiveCallback != null)
				{
					AsyncCallback szc = receiveCallback;
					receiveCallback = null;
					szc(result);
				}
				if (sendCallback != null)
				{
					AsyncCallback szd = sendCallback;
					sendCallback = null;
					szd(result);
				}
				if (AuthenticationCompleted != null)
					AuthenticationCompleted(this, e);
			}
			if (lastError == null)
			{
				state = SecurityState.Secured;
				if (AuthenticationCompleted != null)
				{
					AuthenticationCompleted(this, null);
				}
			}
			
			return;
		}
		/// <summary>
		/// Runs on the thread started by BeginConnect. A connect error is kept rather than thrown,
		/// and the callback receives the saved result after the field has been cleared.
		/// </summary>
		internal void ConnectWorker()
		{
			try
			{
				try
				{
					socket.Connect(connectEndPoint);
				}
				catch(Exception e)
				{
					lastError = e;
				}
				if (connectCallback != null)
				{
					IAsyncResult saved = connectResult;
					connectResult = null;
					connectCallback(saved);
				}
			}
			catch (Exception e)
			{
				lastError = e;
			}
		}
		/// <summary>
		/// The result argument is not used; only the stored error matters.
		/// </summary>
		internal virtual void EndConnect(IAsyncResult result)
		{
			if (lastError != null)
				throw lastError;
		}
		/// <summary>
		/// connectResult is assigned before the thread starts so the worker can pass it to the
		/// callback.
		/// </summary>
		internal virtual  IAsyncResult BeginConnect(EndPoint endPoint, AsyncCallback callback , object asyncState)
		{
			socket.Blocking = true;
			connectEndPoint = endPoint;
			connectCallback = callback;
			connectState = asyncState;
			Thread threadCC = new Thread(new ThreadStart(ConnectWorker));
			connectResult = new Z(null, this);
			threadCC.Start();
			return connectResult;
		}
		internal virtual IAsyncResult BeginConnectHost(string host, int port, AsyncCallback callback, object asyncState)
		{
			bool IPOnly = true;
			char[] ch = host.ToCharArray();
			EndPoint ep;
			for (int i = 0; (i < ch.Length) && IPOnly; i ++)
			{
				if ((ch[i] < '0' || ch[i] > '9') && ch[i] != '.')
					IPOnly = false;
			}
			if (IPOnly)
			{
				ep = new IPEndPoint(System.Net.IPAddress.Parse(host), port);
			}
			else
			{
				char[] ch2 = host.ToUpper().ToCharArray();
				bool bhex = true;
				for (int i = 0; i < ch2.Length && bhex; i ++)
				{
					if ((ch2[i] < '0' || ch2[i] > '9') &&
						(ch2[i] < 'A' || ch2[i] > 'F') &&
						ch2[i] != ':' && ch2[i] != '%')
						bhex = false;
				}
				if (bhex && host.IndexOf(':') >= 0)
				{
					ep = new IPEndPoint(IPAddress.Parse(host), port);
				}
				else
				{
					IPAddress[] ipa = Dns.GetHostEntry(host).AddressList;
					ep = null;
					foreach (IPAddress ia in ipa)
						if (ia.AddressFamily == addressFamily)
						{
							ep = new IPEndPoint(ia, port);
							break;
						}
					if (ep == null)
					{
						lastError = new System.Net.Sockets.SocketException(10065);
						throw lastError;
					}
				}
			}

			return BeginConnect(ep, callback, asyncState);
		}

		/// <summary>
		/// Handles one chunk for each BeginReceive, then blocks until the next one. The loop exits
		/// when Close clears receiveThread or receiveSignal, or when ReceiveChunk returns false
		/// because the socket is gone. Exceptions end the loop silently.
		/// </summary>
		internal void ReceiveLoop()
		{
			try
			{
				while (receiveThread != null)
				{
					if (ReceiveChunk())
						try
						{
							if (receiveSignal != null)
								receiveSignal.WaitOne();
							else
								return;
						}
						catch (Exception)
						{
						}
					else
						return;
				}

			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// The read runs under a lock on the socket. The early return inside the inner try still
		/// passes through the finally block, so pendingReceives is decremented even when nothing is
		/// read.
		/// </summary>
		internal bool ReceiveChunk()
		{
			if (socket == null)
				return false;
			lock (socket)
			{
				try
				{
					try
					{
						if (receivePaused)
						{
							while (receivePaused)
								System.Threading.Thread.Sleep(100);
							return true;
						}
						if (state == SecurityState.Secured)
						{
							SolvaFen.Client.Ftp.Debug.Log.WriteEntry("==>Read!\r\n");
							receivedBytes = sslStream.Read(receiveBuffer, receiveOffset, receiveSize);
							SolvaFen.Client.Ftp.Debug.Log.WriteEntry("<--Done!\r\n");
						}
						else
							if (receiveSignal != null && socket != null)
								receivedBytes = socket.Receive(receiveBuffer, receiveOffset, receiveSize, System.Net.Sockets.SocketFlags.None);
						// A zero-byte read is stored as a socket error, so EndReceive throws
						// instead of returning 0.
						if (receivedBytes == 0)
							lastError = new System.Net.Sockets.SocketException(10054);

					}
					catch(System.ObjectDisposedException)
					{
						//do nothing...
					}
					catch (Exception e)
					{
						lastError = e;
					}
					finally
					{
						lock (this)
						{
							pendingReceives --;
						}
						if (state == SecurityState.Secured)
							SolvaFen.Client.Ftp.Debug.Log.WriteEntry("<--Finally!\r\n");
						// The result field is cleared before the callback. The callback is skipped
						// when no bytes arrived and no error is stored.
						if (receiveCallback != null)
						{
							IAsyncResult saved = receiveResult;
							receiveResult = null;
							if (receivedBytes > 0 || lastError != null)
								receiveCallback(saved);
						}
					}
				}
				catch (Exception e)
				{
					lastError = e;
				}
				return true;
			}
		}
		/// <summary>
		/// Returns the byte count of the last chunk read into the caller's buffer; the result
		/// argument is not used.
		/// </summary>
		internal virtual int EndReceive(IAsyncResult result)
		{
			receivePaused = false;
			if (lastError != null)
				throw lastError;
			return receivedBytes;
		}
		/// <summary>
		/// The flags are ignored. The parameters are stored in fields for the receive thread to
		/// use. The first call creates that thread; later calls only signal it.
		/// </summary>
		internal virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size,
			SocketFlags flags, AsyncCallback callback, object asyncState)
		{
			while (pendingReceives > 0)
			{
				System.Threading.Thread.Sleep(100);
			}
			lock (this)
			{
				pendingReceives ++;
			}
			receiveBuffer = buffer;
			receiveOffset = offset;
			receiveSize = size;
			receiveCallback = callback;
			receiveState = asyncState;
			receivedBytes = 0;
			receiveResult = new Z(null, this);
			if (receiveThread == null)
			{
				receiveThread = new Thread(new ThreadStart(ReceiveLoop));
				receiveThread.Start();
			}
			else
				receiveSignal.Set();
			return receiveResult;
		}
		/// <summary>
		/// Sends whatever has built up, then waits for the next BeginSend signal; Close clears
		/// sendThread and sets the signal so the loop ends.
		/// </summary>
		internal void SendLoop()
		{
			try
			{
				while (sendThread != null)
				{
					SendChunk();
					sendSignal.WaitOne();
				}
			}
			catch (Exception e)
			{
				lastError = e;
			}
		}
		/// <summary>
		/// Copies the pending bytes into a new array and empties the buffer before writing. In
		/// Secured mode sentBytes is the copied length, because SslStream.Write returns nothing; in
		/// plain mode it is what Socket.Send reports. The callback gets the shared sendResult,
		/// which stays set.
		/// </summary>
		internal void SendChunk()
		{
			try
			{
				try
				{
					if (state == SecurityState.Secured)
					{
						lock (sendBuffer)
						{
							sentBytes = sendBuffer.A();
							byte[] write = new byte[sendBuffer.A()];
							Array.Copy(sendBuffer.zj, write, write.Length);
							sendBuffer.B();
							sslStream.Write(write, 0, write.Length);
						}
					}
					else
					{
						lock (sendBuffer)
						{
							byte[] write = new byte[sendBuffer.A()];
							Array.Copy(sendBuffer.zj, write, write.Length);
							sendBuffer.B();
							sentBytes = socket.Send(write, 0, write.Length, System.Net.Sockets.SocketFlags.None);
						}
					}
				}
				catch (Exception e)
				{
					lastError = e;
				}
				if (sendCallback != null)
				{
					IAsyncResult saved = sendResult;
					sendCallback(saved);
				}
			}
			catch (Exception e)
			{
				lastError = e;
			}
		}
		internal virtual int EndSend(IAsyncResult result)
		{
			if (lastError != null)
				throw lastError;
			return sentBytes;
		}
		/// <summary>
		/// Throws any earlier error before queuing. Returns null once Close has cleared sendBuffer.
		/// The flags are ignored, and only the latest callback and state are kept.
		/// </summary>
		internal virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size,
			SocketFlags flags, AsyncCallback callback, object asyncState)
		{
			if (lastError != null)
				throw lastError;
			if (sendBuffer == null)
				return null;
			
			lock (sendBuffer)
			{
				sendBuffer.A(ref buffer, offset, size);
			}
			sendCallback = callback;
			sendState = asyncState;
			sentBytes = 0;

			if (sendThread == null)
			{
				sendThread = new Thread(new ThreadStart(SendLoop));
				sendThread.Start();
			}
			else
				sendSignal.Set();
			return sendResult;
		}
		internal IAsyncResult BeginAccept(AsyncCallback callback, object asyncState)
		{
			return socket.BeginAccept(callback, asyncState);
		}
		/// <summary>
		/// Replaces this instance's socket with the one accepted on the listener, and makes it
		/// non-blocking like a newly built socket.
		/// </summary>
		internal void EndAccept(SslSocket listener, IAsyncResult result)
		{
			if (listener != null && listener.socket != null)
				socket = listener.socket.EndAccept(result);
			socket.Blocking = false;
		}
		/// <summary>
		/// The thread fields are cleared before the events are set, so each loop sees the change on
		/// waking. The TLS shutdown runs before the socket closes, and the errors of both are
		/// ignored. Nulling the fields makes later BeginSend calls return null and ReceiveChunk
		/// return false.
		/// </summary>
		internal virtual void Close()
		{
			if (receiveThread != null)
			{
				receiveThread = null;
				try
				{
					if (receiveSignal != null)
						receiveSignal.Set();
					receiveSignal = null;
				}
				catch (Exception)
				{
				}
			}
			if (sendThread != null)
			{
				sendThread = null;
				sendSignal.Set();
			}
			if (socket != null)
			{
				try
				{
					if (sslStream != null)
					{
						sslStream.ShutdownAsync().Wait();
					}
					socket.Close();
				}
				catch (Exception)
				{
				}
			}
			socket = null;
			receiveBuffer = null;
			sendBuffer = null;
		}
		/// <summary>
		/// The timeout is not used; this is the same as Close.
		/// </summary>
		internal void Disconnect(int timeout)
		{
			Close();
		}
		internal void Bind(EndPoint endPoint)
		{
			socket.Bind(endPoint);
		}
		internal void Listen(int backlog)
		{
			socket.Listen(backlog);
		}

		/// <summary>
		/// Only Plain and Secured are assigned in this class, and Secured sends reads and writes
		/// through sslStream.
		/// </summary>
		internal enum SecurityState
		{
			Plain,
			Authenticating,
			Faulted,
			Secured,
		}

		internal delegate void LocalCertificateSelectionHandler(SslSocket sender, ref X509Certificate2 certificate);

		internal delegate void AuthenticationCompletedHandler(SslSocket sender, Exception error);

		/// <summary>
		/// The handler returns true to accept the certificate; problems holds the CRLF-joined text
		/// built from errors.
		/// </summary>
		internal delegate bool RemoteCertificateValidationHandler(SslSocket sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, string problems, SslPolicyErrors errors);
	}
}
