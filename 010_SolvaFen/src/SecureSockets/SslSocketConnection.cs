/*
 * Wraps a socket and an optional SslStream behind Begin/End style connect, receive and send calls,
 * which are carried out by its own threads instead of the socket's asynchronous API. BeginConnect
 * starts a thread that makes one blocking connect. BeginReceive and BeginSend store the request in
 * fields and then start or wake a long-lived loop thread through an AutoResetEvent. That loop does
 * one blocking read or write and then calls the stored callback. After server-side TLS
 * authentication succeeds, state becomes Encrypted and all traffic goes through sslStream.
 * Failures are kept in lastError, which the End methods report and error handlers are told about.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Threading;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Localization;
using SolvaFen.Server.WebServerDebug;

namespace SecureSockets
{
	class SslSocketConnection
		: IDisposable
	{
		/// <summary>
		/// Starts as Plain, the default value, and becomes Encrypted after authentication succeeds.
		/// ReceiveOnce and SendOnce read it to choose between sslStream and the raw socket.
		/// </summary>
		internal enum ConnectionState
		{
			Plain,
			Negotiating,
			Faulted,
			Encrypted
		}

		internal delegate void ErrorCallback(SslSocketConnection connection, Exception error);
		/// <summary>
		/// The certificate is passed by ref, so in a multicast chain each handler sees the value
		/// the previous one left, and the last assignment is the one used.
		/// </summary>
		internal delegate void CertificateSelectCallback(SslSocketConnection connection, ref X509Certificate2 certificate);
		/// <summary>
		/// Authentication code invokes these with a null exception on success and with the
		/// exception on failure.
		/// </summary>
		ErrorCallback errorHandlers;
		CertificateSelectCallback certificateSelectHandlers;
		Thread receiveThread;
		Thread sendThread;
		internal Socket socket;
		internal ConnectionState state;
		internal SslStream sslStream;
		internal IAsyncResult authResult;
		/// <summary>
		/// ReceiveOnce waits while this is true. EndReceive clears it.
		/// </summary>
		internal bool receivePending;
		internal byte[] remoteCertRaw;
		EndPoint remoteEndPoint;
		AsyncCallback connectCallback;
		object connectState;
		IAsyncResult connectResult;
		byte[] receiveBuffer;
		int receiveOffset = 0;
		int receiveSize = 0;
		AsyncCallback receiveCallback;
		object receiveState;
		IAsyncResult receiveResult;
		int bytesReceived;
		AsyncCallback sendCallback;
		object sendState;
		IAsyncResult sendResult;
		int bytesSent = 0;
		bool disposed = false;

		internal Exception lastError = null;
		/// <summary>
		/// Counts receives that have started but not yet finished. BeginReceive increments it and
		/// waits for it to reach zero first, and ReceiveOnce decrements it.
		/// </summary>
		int pendingReceives = 0;

		/// <summary>
		/// Lock-free update: if another thread changed errorHandlers between the read and the
		/// CompareExchange, the loop retries with the newer list, so concurrent adds are not lost.
		/// </summary>
		internal void AddError(ErrorCallback callback)
		{
			ErrorCallback current = errorHandlers;
			ErrorCallback previous;
			do
			{
				previous = current;
				ErrorCallback combined = (ErrorCallback)Delegate.Combine(previous, callback);
				current = Interlocked.CompareExchange<ErrorCallback>(ref errorHandlers, combined, previous);
			}
			while (current != previous);
		}

		/// <summary>
		/// Same retry loop as AddError. Removing a callback that is not registered leaves the list
		/// unchanged.
		/// </summary>
		internal void RemoveError(ErrorCallback callback)
		{
			ErrorCallback current = errorHandlers;
			ErrorCallback previous;
			do
			{
				previous = current;
				ErrorCallback remaining = (ErrorCallback)Delegate.Remove(previous, callback);
				current = Interlocked.CompareExchange<ErrorCallback>(ref errorHandlers, remaining, previous);
			}
			while (current != previous);
		}

		internal void AddCertificateSelected(CertificateSelectCallback callback)
		{
			CertificateSelectCallback current = certificateSelectHandlers;
			CertificateSelectCallback previous;
			do
			{
				previous = current;
				CertificateSelectCallback combined = (CertificateSelectCallback)Delegate.Combine(previous, callback);
				current = Interlocked.CompareExchange<CertificateSelectCallback>(ref certificateSelectHandlers, combined, previous);
			}
			while (current != previous);
		}

		internal void RemoveCertificateSelected(CertificateSelectCallback callback)
		{
			CertificateSelectCallback current = certificateSelectHandlers;
			CertificateSelectCallback previous;
			do
			{
				previous = current;
				CertificateSelectCallback remaining = (CertificateSelectCallback)Delegate.Remove(previous, callback);
				current = Interlocked.CompareExchange<CertificateSelectCallback>(ref certificateSelectHandlers, remaining, previous);
			}
			while (current != previous);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		internal EndPoint GetLocalEndPoint()
		{
			return socket.LocalEndPoint;
		}

		/// <summary>
		/// A second call does nothing. Exceptions thrown by Close are swallowed, so disposing
		/// cannot throw.
		/// </summary>
		void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					try
					{
						Close();
					}
					catch (Exception)
					{
					}
				}
				disposed = true;
			}
		}

		/// <summary>
		/// Defaults to an IPv4 TCP stream socket.
		/// </summary>
		internal SslSocketConnection()
			: this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
		{

		}

		/// <summary>
		/// An AutoResetEvent stays set until one WaitOne consumes it, so a Set that arrives before
		/// the loop starts waiting is not lost.
		/// </summary>
		internal AutoResetEvent receiveSignal = new AutoResetEvent(false);
		internal AutoResetEvent sendSignal = new AutoResetEvent(false);
		internal SendBuffer sendBuffer = new SendBuffer();
		/// <summary>
		/// Used only by the two server authentication methods.
		/// </summary>
		internal SslProtocols sslProtocols = SslProtocols.Tls12;

		internal SslSocketConnection(AddressFamily addressFamily, SocketType socketType, ProtocolType protocolType)
		{
			// This one result object is reused for every send. Receive and connect create a new
			// one per call.
			sendResult = new AsyncResult(null, this);
			socket = new Socket(addressFamily, socketType, protocolType);
			// Starts non-blocking. Connect, accept and authentication switch the socket to
			// blocking, because the worker threads and SslStream use synchronous calls.
			socket.Blocking = false;
		}

		/// <summary>
		/// Accepts only when there are no policy errors; a name mismatch alone, for example,
		/// returns false. The raw certificate bytes are stored whenever a certificate was
		/// presented, whether or not it is accepted.
		/// </summary>
		internal bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			bool accepted = sslPolicyErrors == SslPolicyErrors.None;
			if (certificate != null)
			{
				string errors = StringTable.GetString27();
				SslPolicyErrors policyErrors = sslPolicyErrors;
				if ((policyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
				{
					errors += StringTable.GetString313();
				}
				if ((policyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
				{
					if (errors.Length > 0)
					{
						errors += StringTable.GetString62();
					}
					errors += StringTable.GetString314();
				}
				if ((policyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
				{
					if (errors.Length > 0)
					{
						errors += StringTable.GetString62();
					}
					errors += StringTable.GetString315();
				}
				remoteCertRaw = certificate.GetRawCertData();
			}
			return accepted;
		}

		/// <summary>
		/// Returns whatever the registered handlers leave in the ref variable, or null if none are
		/// registered.
		/// </summary>
		internal X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
		{
			X509Certificate2 x509Certificate = null;
			if (certificateSelectHandlers != null)
			{
				certificateSelectHandlers(this, ref x509Certificate);
			}
			return x509Certificate;
		}

		/// <summary>
		/// Synchronous handshake, skipped if a stream already exists. Revocation checking is off.
		/// </summary>
		internal void AuthenticateAsServer(bool clientCertificateRequired)
		{
			if (sslStream == null)
			{
				socket.Blocking = true;
				try
				{
					// The NetworkStream does not own the socket and the SslStream leaves its inner
					// stream open, so disposing the stream does not close the socket.
					sslStream = new SslStream(new NetworkStream(socket, false), true, new RemoteCertificateValidationCallback(ValidateServerCertificate), new LocalCertificateSelectionCallback(SelectClientCertificate));
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					X509Certificate2 x509Certificate = null;
					// This invokes the handlers without a null check. If none are registered the
					// call throws, and that exception is stored in lastError like a handshake
					// failure.
					certificateSelectHandlers(this, ref x509Certificate);
					sslStream.AuthenticateAsServer(x509Certificate, clientCertificateRequired, sslProtocols, false);
				}
				catch (Exception ex)
				{
					lastError = ex;
				}
				// Checks the shared lastError, so an error recorded earlier on this connection
				// also keeps the state Plain.
				if (lastError == null)
				{
					state = ConnectionState.Encrypted;
				}
				if (errorHandlers != null)
				{
					errorHandlers(this, lastError);
				}
			}
		}

		/// <summary>
		/// Asynchronous variant. Completion runs AuthenticationCompleted, and setup failures are
		/// reported to the error handlers immediately.
		/// </summary>
		internal void BeginAuthenticateAsServer(bool clientCertificateRequired)
		{
			if (sslStream == null)
			{
				socket.Blocking = true;
				try
				{
					sslStream = new SslStream(new NetworkStream(socket, false), true, new RemoteCertificateValidationCallback(ValidateServerCertificate), new LocalCertificateSelectionCallback(SelectClientCertificate));
					X509Certificate2 x509Certificate = null;
					certificateSelectHandlers(this, ref x509Certificate);
					authResult = sslStream.BeginAuthenticateAsServer(x509Certificate, clientCertificateRequired, sslProtocols, false, new AsyncCallback(AuthenticationCompleted), this);
				}
				catch (Exception ex)
				{
					lastError = ex;
					if (errorHandlers != null)
					{
						errorHandlers(this, ex);
					}
				}
			}
		}

		/// <summary>
		/// On failure, each pending receive or send callback is taken out of its field before it is
		/// invoked, so it fires at most once from here. It receives the authentication
		/// IAsyncResult, and its End call then reports lastError.
		/// </summary>
		void AuthenticationCompleted(IAsyncResult result)
		{
			try
			{
				sslStream.EndAuthenticateAsClient(result);
			}
			catch (Exception ex)
			{
				lastError = ex;
				if (receiveCallback != null)
				{
					AsyncCallback asyncCallback = receiveCallback;
					receiveCallback = null;
					asyncCallback(result);
				}
				if (sendCallback != null)
				{
					AsyncCallback asyncCallback2 = sendCallback;
					sendCallback = null;
					asyncCallback2(result);
				}
				if (errorHandlers != null)
				{
					errorHandlers(this, ex);
				}
			}
			if (lastError == null)
			{
				state = ConnectionState.Encrypted;
				if (errorHandlers != null)
				{
					errorHandlers(this, null);
				}
			}
		}

		/// <summary>
		/// Runs on the thread started by BeginConnect. The exception is stored instead of thrown,
		/// so EndConnect can rethrow it on the caller's side.
		/// </summary>
		internal void ConnectSocket()
		{
			try
			{
				socket.Connect(remoteEndPoint);
			}
			catch (Exception ex)
			{
				lastError = ex;
			}
			if (connectCallback != null)
			{
				IAsyncResult asyncResult = connectResult;
				connectResult = null;
				connectCallback(asyncResult);
			}
		}

		internal virtual void EndConnect(IAsyncResult result)
		{
			if (lastError != null)
			{
				throw lastError;
			}
		}

		/// <summary>
		/// A new thread is started for each connect. connectResult is assigned before Start because
		/// ConnectSocket reads it.
		/// </summary>
		internal virtual IAsyncResult BeginConnect(EndPoint endPoint, AsyncCallback callback, object asyncState)
		{
			socket.Blocking = true;
			remoteEndPoint = endPoint;
			connectCallback = callback;
			connectState = asyncState;
			Thread thread = new Thread(ConnectSocket);
			connectResult = new AsyncResult(null, this);
			thread.Start();
			return connectResult;
		}

		/// <summary>
		/// A host containing only digits and dots is parsed as an IPv4 literal; anything else is
		/// resolved through DNS and the first address matching the socket's family is used.
		/// </summary>
		internal virtual IAsyncResult BeginConnect(string host, int port, AsyncCallback callback, object asyncState)
		{
			bool flag = true;
			char[] array = host.ToCharArray();
			EndPoint endPoint;
			for (int i = 0; i < array.Length & flag; i++)
			{
				if (array[i] < '0' || array[i] > '9')
				{
					if (array[i] != '.')
					{
						flag = false;
					}
				}
			}
			if (flag)
			{
				endPoint = new IPEndPoint(IPAddress.Parse(host), port);
			}
			else
			{
				IPAddress[] addresses = Dns.GetHostEntry(host).AddressList;
				// Falls back to the first address when none matches the socket's family, so a DNS
				// answer with only IPv6 addresses gives an IPv6 endpoint even for an IPv4 socket.
				// An empty address list throws here.
				IPAddress address = addresses[0];
				foreach (IPAddress candidate in addresses)
				{
					if (candidate.AddressFamily == socket.AddressFamily)
					{
						address = candidate;
						break;
					}
				}
				endPoint = new IPEndPoint(address, port);
			}
			return BeginConnect(endPoint, callback, asyncState);
		}

		/// <summary>
		/// Exits once Close sets receiveThread to null and signals. The first receive runs as soon
		/// as the thread starts, and each later one waits for a signal from BeginReceive.
		/// </summary>
		internal void ReceiveLoop()
		{
			while (receiveThread != null)
			{
				ReceiveOnce();
				receiveSignal.WaitOne();
			}
		}

		internal void ReceiveOnce()
		{
			// Locking the socket keeps reads on this connection from overlapping.
			lock (socket)
			{
				try
				{
					try
					{
						if (receivePending)
						{
							while (receivePending)
							{
								Thread.Sleep(100);
							}
							lock (this)
							{
								pendingReceives--;
							}
							return;
						}
						if (state == ConnectionState.Encrypted)
						{
							Log.A(StringTable.GetString316());
							bytesReceived = sslStream.Read(receiveBuffer, receiveOffset, receiveSize);
							Log.A(StringTable.GetString317());
						}
						else
						{
							bytesReceived = socket.Receive(receiveBuffer, receiveOffset, receiveSize, SocketFlags.None);
						}
						if (bytesReceived == 0)
						{
							// A zero-byte read means the peer closed the connection, so it is
							// recorded as the Windows Sockets connection-reset error.
							lastError = new SocketException(10054);
						}
					}
					catch (ObjectDisposedException)
					{
					}
					catch (Exception ex)
					{
						lastError = ex;
					}
					// Decrementing the count lets a waiting BeginReceive continue.
					lock (this)
					{
						pendingReceives--;
					}
					if (state == ConnectionState.Encrypted)
					{
						Log.A(StringTable.GetString318());
					}
					if (receiveCallback != null)
					{
						IAsyncResult asyncResult = receiveResult;
						receiveResult = null;
						// The callback runs only when data arrived or an error was recorded.
						// receiveResult is cleared first, so the same result is never delivered
						// twice.
						if (bytesReceived > 0 || lastError != null)
						{
							receiveCallback(asyncResult);
						}
					}
				}
				catch (Exception ex)
				{
					lastError = ex;
				}
			}
		}

		/// <summary>
		/// Returns -1 instead of throwing on error. lastError is not cleared here, so every later
		/// receive also reports -1.
		/// </summary>
		internal virtual int EndReceive(IAsyncResult result)
		{
			receivePending = false;
			if (lastError != null)
			{
				return -1;
			}
			return bytesReceived;
		}

		/// <summary>
		/// Polls every 100 ms until the previous receive has finished, then stores the new request.
		/// The first call starts the receive thread, and later calls wake it.
		/// </summary>
		internal virtual IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object asyncState)
		{
			while (pendingReceives > 0)
			{
				Thread.Sleep(100);
			}
			lock (this)
			{
				pendingReceives++;
			}
			receiveBuffer = buffer;
			receiveOffset = offset;
			receiveSize = size;
			receiveCallback = callback;
			receiveState = asyncState;
			bytesReceived = 0;
			receiveResult = new AsyncResult(null, this);
			if (receiveThread == null)
			{
				receiveThread = new Thread(ReceiveLoop);
				receiveThread.Start();
			}
			else
			{
				receiveSignal.Set();
			}
			return receiveResult;
		}

		internal void SendLoop()
		{
			while (sendThread != null)
			{
				SendOnce();
				sendSignal.WaitOne();
			}
		}

		/// <summary>
		/// Both branches run under the sendBuffer lock, so BeginSend cannot add data during a
		/// write. The callback runs even after an error, with the shared sendResult.
		/// </summary>
		internal void SendOnce()
		{
			try
			{
				if (state == ConnectionState.Encrypted)
				{
					lock (sendBuffer)
					{
						bytesSent = sendBuffer.A();
						sslStream.Write(sendBuffer.ji, 0, sendBuffer.A());
						sendBuffer.a();
					}
				}
				else
				{
					lock (sendBuffer)
					{
						bytesSent = socket.Send(sendBuffer.ji, 0, sendBuffer.A(), SocketFlags.None);
						sendBuffer.a();
					}
				}
			}
			catch (Exception ex)
			{
				lastError = ex;
			}
			if (sendCallback != null)
			{
				IAsyncResult result = sendResult;
				sendCallback(result);
			}
		}

		/// <summary>
		/// Rethrows the stored error, including one left over from an earlier operation.
		/// </summary>
		internal virtual int EndSend(IAsyncResult result)
		{
			if (lastError != null)
			{
				throw lastError;
			}
			return bytesSent;
		}

		/// <summary>
		/// Fails fast with any error already recorded. The bytes are handed to sendBuffer under its
		/// lock, and then the send thread is started or woken.
		/// </summary>
		internal virtual IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object asyncState)
		{
			if (lastError != null)
			{
				throw lastError;
			}
			lock (sendBuffer)
			{
				sendBuffer.A(ref buffer, offset, size);
			}
			sendCallback = callback;
			sendState = asyncState;
			bytesSent = 0;
			if (sendThread == null)
			{
				sendThread = new Thread(SendLoop);
				sendThread.Start();
			}
			else
			{
				sendSignal.Set();
			}
			return sendResult;
		}

		/// <summary>
		/// Unlike connect, receive and send, accepting uses the socket's own asynchronous API.
		/// </summary>
		internal IAsyncResult BeginAccept(AsyncCallback callback, object asyncState)
		{
			return socket.BeginAccept(callback, asyncState);
		}

		/// <summary>
		/// Replaces this instance's socket with the one the listener accepted, so this object
		/// becomes the accepted connection. Blocking mode is set so a later SslStream can use it.
		/// </summary>
		internal void EndAccept(SslSocketConnection listener, IAsyncResult result)
		{
			if (listener != null && listener.socket != null)
			{
				socket = listener.socket.EndAccept(result);
			}
			socket.Blocking = true;
		}

		/// <summary>
		/// The thread fields are cleared before each Set, so each woken loop sees null and exits.
		/// Closing the socket then ends a read or write that is still blocked.
		/// </summary>
		internal void Close()
		{
			if (receiveThread != null)
			{
				receiveThread = null;
				receiveSignal.Set();
			}
			if (sendThread != null)
			{
				sendThread = null;
				sendSignal.Set();
			}
			socket.Close();
		}

		internal void CloseWithTimeout(int timeout)
		{
			Close();
		}

		/// <summary>
		/// Bind and Listen pass straight to the socket. A listening instance then hands accepted
		/// sockets to other instances through EndAccept.
		/// </summary>
		internal void Bind(EndPoint endPoint)
		{
			socket.Bind(endPoint);
		}

		internal void Listen(int backlog)
		{
			socket.Listen(backlog);
		}
	}
}
