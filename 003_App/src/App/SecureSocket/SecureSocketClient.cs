/*
 * Wraps one Socket as a client or listener connection that can be upgraded to TLS with SslStream,
 * then read and written through a callback-style Begin/End API run on dedicated threads.
 * BeginConnect runs a blocking Connect on a new thread. Reads are set up by BeginSend and
 * performed by one long-lived receive thread that receiveSignal wakes. Writes are queued by
 * BeginQueueSend and performed by one send thread that sendSignal wakes. Each thread reports back
 * by invoking the caller's AsyncCallback, and Stage decides whether they use SecureStream or the
 * raw socket. Failures caught on these paths go into the shared lastError field, which the End
 * methods rethrow, and Close stops both loops before closing the socket.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using App.Text;
using Checksums;
using SolvaFen.Client.Ftp.Debug;

namespace App.SecureSocket
{
    /// <summary>
    /// Instances serve either role: a listener uses Bind, Listen and BeginAccept, and an accepted
    /// connection gets its socket through EndAcceptFrom.
    /// </summary>
    internal class SecureSocketClient
    {

        /// <summary>
        /// Code here compares Stage only against Secured, which switches ReceiveChunk and SendChunk
        /// from the raw socket to SecureStream.
        /// </summary>
        internal enum ConnectionStage
        {

            Idle = 0,

            Connecting = 1,

            Authenticated = 2,

            Secured = 3
        }

        /// <summary>
        /// A handler gets the client certificate slot by reference and may fill it;
        /// SelectClientCertificate returns whatever is left there.
        /// </summary>
        internal delegate void CertificateSelectHandler(SecureSocketClient oSender, ref X509Certificate2 oLocalCert);

        internal delegate void ErrorEventHandler(SecureSocketClient oSender, Exception pSslError);

        /// <summary>
        /// The returned bool decides whether the server certificate is accepted; sCertificateErrors
        /// is the text built in ValidateServerCertificate.
        /// </summary>
        internal delegate bool CertificateValidateHandler(SecureSocketClient oSender, X509Certificate oCertificate, string sCertificateErrors, SslPolicyErrors oSslPolicyErrors);

        /// <summary>
        /// Raised on failure with the exception, and also with a null exception after a successful
        /// handshake, so subscribers must treat null as completion.
        /// </summary>
        private SecureSocketClient.ErrorEventHandler errorOccurred;

        private SecureSocketClient.CertificateSelectHandler certificateSelecting;

        private SecureSocketClient.CertificateValidateHandler certificateValidating;

        /// <summary>
        /// Adds a handler without a lock: it combines onto a snapshot and swaps the result in with
        /// CompareExchange, retrying when another thread changed the field in between, so
        /// concurrent adds do not lose a handler.
        /// </summary>
        internal void AddErrorOccurred(SecureSocketClient.ErrorEventHandler pEventArg0)
        {
            SecureSocketClient.ErrorEventHandler handler2 = this.errorOccurred;
            SecureSocketClient.ErrorEventHandler handler3;
            do
            {
                handler3 = handler2;
                SecureSocketClient.ErrorEventHandler value = (SecureSocketClient.ErrorEventHandler)Delegate.Combine(handler3, pEventArg0);
                handler2 = Interlocked.CompareExchange<SecureSocketClient.ErrorEventHandler>(ref this.errorOccurred, value, handler3);
            }
            while (handler2 != handler3);
        }

        /// <summary>
        /// Same retry loop as AddErrorOccurred but with Delegate.Remove; removing a handler that
        /// was never added leaves the list as it was.
        /// </summary>
        internal void RemoveErrorOccurred(SecureSocketClient.ErrorEventHandler pEventArg0)
        {
            SecureSocketClient.ErrorEventHandler handler2 = this.errorOccurred;
            SecureSocketClient.ErrorEventHandler handler3;
            do
            {
                handler3 = handler2;
                SecureSocketClient.ErrorEventHandler value = (SecureSocketClient.ErrorEventHandler)Delegate.Remove(handler3, pEventArg0);
                handler2 = Interlocked.CompareExchange<SecureSocketClient.ErrorEventHandler>(ref this.errorOccurred, value, handler3);
            }
            while (handler2 != handler3);
        }

        /// <summary>
        /// Same compare-and-swap pattern as AddErrorOccurred.
        /// </summary>
        internal void AddCertificateSelecting(SecureSocketClient.CertificateSelectHandler pEventArg0)
        {
            SecureSocketClient.CertificateSelectHandler handler2 = this.certificateSelecting;
            SecureSocketClient.CertificateSelectHandler handler3;
            do
            {
                handler3 = handler2;
                SecureSocketClient.CertificateSelectHandler value = (SecureSocketClient.CertificateSelectHandler)Delegate.Combine(handler3, pEventArg0);
                handler2 = Interlocked.CompareExchange<SecureSocketClient.CertificateSelectHandler>(ref this.certificateSelecting, value, handler3);
            }
            while (handler2 != handler3);
        }

        internal void RemoveCertificateSelecting(SecureSocketClient.CertificateSelectHandler pEventArg0)
        {
            SecureSocketClient.CertificateSelectHandler handler2 = this.certificateSelecting;
            SecureSocketClient.CertificateSelectHandler handler3;
            do
            {
                handler3 = handler2;
                SecureSocketClient.CertificateSelectHandler value = (SecureSocketClient.CertificateSelectHandler)Delegate.Remove(handler3, pEventArg0);
                handler2 = Interlocked.CompareExchange<SecureSocketClient.CertificateSelectHandler>(ref this.certificateSelecting, value, handler3);
            }
            while (handler2 != handler3);
        }

        /// <summary>
        /// Same compare-and-swap pattern as AddErrorOccurred.
        /// </summary>
        internal void AddCertificateValidating(SecureSocketClient.CertificateValidateHandler pEventArg0)
        {
            SecureSocketClient.CertificateValidateHandler handler2 = this.certificateValidating;
            SecureSocketClient.CertificateValidateHandler handler3;
            do
            {
                handler3 = handler2;
                SecureSocketClient.CertificateValidateHandler value = (SecureSocketClient.CertificateValidateHandler)Delegate.Combine(handler3, pEventArg0);
                handler2 = Interlocked.CompareExchange<SecureSocketClient.CertificateValidateHandler>(ref this.certificateValidating, value, handler3);
            }
            while (handler2 != handler3);
        }

        internal void RemoveCertificateValidating(SecureSocketClient.CertificateValidateHandler pEventArg0)
        {
            SecureSocketClient.CertificateValidateHandler handler2 = this.certificateValidating;
            SecureSocketClient.CertificateValidateHandler handler3;
            do
            {
                handler3 = handler2;
                SecureSocketClient.CertificateValidateHandler value = (SecureSocketClient.CertificateValidateHandler)Delegate.Remove(handler3, pEventArg0);
                handler2 = Interlocked.CompareExchange<SecureSocketClient.CertificateValidateHandler>(ref this.certificateValidating, value, handler3);
            }
            while (handler2 != handler3);
        }

        /// <summary>
        /// Close sets Connection to null, so call this only before Close, or after EndAcceptFrom
        /// has supplied a socket.
        /// </summary>
        internal EndPoint GetLocalEndPoint()
        {
            return this.Connection.LocalEndPoint;
        }

        /// <summary>
        /// Defaults to an IPv4 TCP stream socket; the family also filters DNS results later in
        /// BeginConnectToHost.
        /// </summary>
        internal SecureSocketClient() : this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
        }

        /// <summary>
        /// None is passed straight to AuthenticateAsClient, which lets the operating system pick
        /// the TLS version.
        /// </summary>
        internal SslProtocols Protocols = SslProtocols.None;

        /// <summary>
        /// The server name given to AuthenticateAsClient; SslStream checks it when reporting a name
        /// mismatch to ValidateServerCertificate.
        /// </summary>
        internal string TargetHost = StringTable.GetText000();

        private Thread receiveThread;

        private Thread sendThread;

        /// <summary>
        /// Both events start unsignaled. Each loop handles one chunk, then blocks on its event
        /// until the next Begin call sets it. An AutoResetEvent keeps at most one pending Set, so
        /// two Sets before a wait wake the loop only once.
        /// </summary>
        private AutoResetEvent receiveSignal = new AutoResetEvent(false);

        private AutoResetEvent sendSignal = new AutoResetEvent(false);

        /// <summary>
        /// Created in the constructor, replaced by EndAcceptFrom and set to null by Close;
        /// ReceiveChunk locks on it while reading.
        /// </summary>
        internal Socket Connection;

        internal SecureSocketClient.ConnectionStage Stage;

        internal SslStream SecureStream;

        internal IAsyncResult authResult;

        /// <summary>
        /// While true, ReceiveChunk sleeps in 100 ms steps instead of reading; EndReceive clears
        /// it.
        /// </summary>
        internal bool ReadPaused;

        internal X509Certificate ClientCertificate;

        private AddressFamily addressFamily = AddressFamily.InterNetwork;

        private EndPoint remoteEndPoint;

        private AsyncCallback connectCallback;

        private object connectState;

        /// <summary>
        /// ConnectWorker hands this to connectCallback once, then clears it.
        /// </summary>
        private IAsyncResult connectResult;

        /// <summary>
        /// The socket starts non-blocking. BeginConnect and StartSslAuthentication switch it to
        /// blocking because their threads make blocking Connect and SslStream calls. sendResult is
        /// created once here and returned by every BeginQueueSend.
        /// </summary>
        internal SecureSocketClient(AddressFamily eAddressFamily, SocketType eSocketType, ProtocolType eProtocolType)
        {
            this.addressFamily = eAddressFamily;
            this.sendResult = new AsyncResult(null, this);
            this.Connection = new Socket(eAddressFamily, eSocketType, eProtocolType);
            this.Connection.Blocking = false;
            this.sendBuffer = new LineReader();
        }

        /// <summary>
        /// Certificate check callback for SslStream. With no validating handler, the certificate
        /// passes only when pSslPolicyErrors is None. With a handler, its answer replaces that
        /// default even when errors are present.
        /// </summary>
        internal bool ValidateServerCertificate(object pSender, X509Certificate pCertificate, X509Chain pChain, SslPolicyErrors pSslPolicyErrors)
        {
            bool result = pSslPolicyErrors == SslPolicyErrors.None;
            if (this.certificateValidating != null)
            {
                // Builds one text from the policy flags that are set, adding GetText001 before an
                // entry whenever text is already non-empty. With NameMismatch and ChainErrors set,
                // VW is appended, then GetText001 if text is non-empty at that point, then Vw.
                string text = StringTable.GetText000();
                SslPolicyErrors sslPolicyErrors = pSslPolicyErrors;
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
                {
                    text += StringTable.Vv();
                }
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
                {
                    if (text.Length > 0)
                    {
                        text += StringTable.GetText001();
                    }
                    text += StringTable.VW();
                }
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    if (text.Length > 0)
                    {
                        text += StringTable.GetText001();
                    }
                    text += StringTable.Vw();
                }
                result = this.certificateValidating(this, pCertificate, text, pSslPolicyErrors);
            }
            return result;
        }

        /// <summary>
        /// Every argument SslStream supplies is ignored. The certificateSelecting handler is the
        /// only source of a client certificate, and with no handler subscribed null is returned, so
        /// none is offered.
        /// </summary>
        internal X509Certificate SelectClientCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
        {
            X509Certificate2 result = null;
            if (this.certificateSelecting != null)
            {
                // With several handlers subscribed, each runs in turn and sees, through the ref
                // parameter, the value the previous one left.
                this.certificateSelecting(this, ref result);
            }
            return result;
        }

        /// <summary>
        /// Blocking TLS handshake. It runs only while SecureStream is null, so once any handshake
        /// attempt has created the stream, later calls do nothing.
        /// </summary>
        internal void StartSslAuthentication()
        {
            if (this.SecureStream == null)
            {
                // NetworkStream rejects a non-blocking socket, and the handshake below blocks on
                // this socket.
                this.Connection.Blocking = true;
                try
                {
                    // With ownsSocket false and leaveInnerStreamOpen true, disposing the streams
                    // leaves the socket open; Close closes it separately.
                    this.SecureStream = new SslStream(new NetworkStream(this.Connection, false), true, new RemoteCertificateValidationCallback(this.ValidateServerCertificate), new LocalCertificateSelectionCallback(this.SelectClientCertificate));
                }
                catch (Exception)
                {
                    // A construction failure returns silently: no error is stored, no event is
                    // raised and SecureStream stays null.
                    return;
                }
                try
                {
                    // The null certificate collection leaves the choice of client certificate to
                    // SelectClientCertificate; revocation checking is off.
                    this.SecureStream.AuthenticateAsClient(this.TargetHost, null, this.Protocols, false);
                }
                catch (Exception ex)
                {
                    this.lastError = ex;
                }
                // lastError is never reset in this class, so an error stored by any earlier step
                // also keeps Stage from becoming Secured here.
                if (this.lastError == null)
                {
                    this.Stage = SecureSocketClient.ConnectionStage.Secured;
                }
                // Raised for both outcomes: with null after success and with the exception after
                // failure.
                if (this.errorOccurred != null)
                {
                    this.errorOccurred(this, this.lastError);
                }
            }
        }

        /// <summary>
        /// Non-blocking counterpart of StartSslAuthentication. It starts the handshake and returns
        /// at once, and OnAuthenticated finishes it. Only failures while starting are reported
        /// here.
        /// </summary>
        internal void StartSslAuthenticationAsync()
        {
            if (this.SecureStream == null)
            {
                this.Connection.Blocking = true;
                try
                {
                    this.SecureStream = new SslStream(new NetworkStream(this.Connection, false), true, new RemoteCertificateValidationCallback(this.ValidateServerCertificate), new LocalCertificateSelectionCallback(this.SelectClientCertificate));
                    this.authResult = this.SecureStream.BeginAuthenticateAsClient(this.TargetHost, null, this.Protocols, false, new AsyncCallback(this.OnAuthenticated), this);
                }
                catch (Exception ex)
                {
                    this.lastError = ex;
                    if (this.errorOccurred != null)
                    {
                        this.errorOccurred(this, ex);
                    }
                }
            }
        }

        /// <summary>
        /// On failure, it invokes each receive or send callback still attached, detaching it first,
        /// with the handshake's IAsyncResult, so the caller's EndReceive or EndSend rethrows
        /// lastError. After that it raises the error event.
        /// </summary>
        private void OnAuthenticated(IAsyncResult pIAR)
        {
            try
            {
                this.SecureStream.EndAuthenticateAsClient(pIAR);
            }
            catch (Exception ex)
            {
                this.lastError = ex;
                if (this.receiveCallback != null)
                {
                    AsyncCallback asyncCallback = this.receiveCallback;
                    this.receiveCallback = null;
                    asyncCallback(pIAR);
                }
                if (this.sendCallback != null)
                {
                    AsyncCallback asyncCallback2 = this.sendCallback;
                    this.sendCallback = null;
                    asyncCallback2(pIAR);
                }
                if (this.errorOccurred != null)
                {
                    this.errorOccurred(this, ex);
                }
            }
            // Reached after both success and the catch; the lastError check keeps a failed
            // handshake from marking the connection Secured.
            if (this.lastError == null)
            {
                this.Stage = SecureSocketClient.ConnectionStage.Secured;
                if (this.errorOccurred != null)
                {
                    this.errorOccurred(this, null);
                }
            }
        }

        /// <summary>
        /// Runs on the thread BeginConnect starts. The callback is called on success and failure
        /// alike, and EndConnect tells the two apart through lastError.
        /// </summary>
        internal void ConnectWorker()
        {
            try
            {
                try
                {
                    this.Connection.Connect(this.remoteEndPoint);
                }
                catch (Exception ex)
                {
                    this.lastError = ex;
                }
                if (this.connectCallback != null)
                {
                    IAsyncResult pIAR = this.connectResult;
                    // Cleared before the call so the same result is handed out only once.
                    this.connectResult = null;
                    this.connectCallback(pIAR);
                }
            }
            catch (Exception ex2)
            {
                // An exception thrown by the caller's callback is stored rather than escaping the
                // thread.
                this.lastError = ex2;
            }
        }

        /// <summary>
        /// Rethrows whatever lastError holds; pIAR is not consulted, so an error stored earlier by
        /// any path also surfaces here.
        /// </summary>
        internal virtual void EndConnect(IAsyncResult pIAR)
        {
            if (this.lastError != null)
            {
                throw this.lastError;
            }
        }

        /// <summary>
        /// Blocking is set before the worker starts so its Connect waits for the connection to
        /// complete. connectResult is assigned before Start, so ConnectWorker sees it, and the
        /// method returns at once.
        /// </summary>
        internal virtual IAsyncResult BeginConnect(EndPoint pRemoteEP, AsyncCallback pCallBack, object pState)
        {
            this.Connection.Blocking = true;
            this.remoteEndPoint = pRemoteEP;
            this.connectCallback = pCallBack;
            this.connectState = pState;
            Thread thread = new Thread(new ThreadStart(this.ConnectWorker));
            this.connectResult = new AsyncResult(null, this);
            thread.Start();
            return this.connectResult;
        }

        /// <summary>
        /// A name made only of digits and dots is parsed as an IPv4 literal. A name made only of
        /// hex digits, ':' and '%' that contains a ':' is parsed as an IPv6 literal. Anything else
        /// goes through DNS. An empty name passes the first test, so IPAddress.Parse throws
        /// FormatException.
        /// </summary>
        internal virtual IAsyncResult BeginConnectToHost(string pHostName, int nPort, AsyncCallback pCallBack, object pState)
        {
            bool flag = true;
            char[] array = pHostName.ToCharArray();
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] < '0' || array[i] > '9')
                {
                    if (array[i] != '.')
                    {
                        flag = false;
                    }
                }
            }
            EndPoint endPoint;
            if (flag)
            {
                endPoint = new IPEndPoint(IPAddress.Parse(pHostName), nPort);
            }
            else
            {
                // Upper-casing lets 'a' to 'f' pass the hex test. A name such as "CAFE" passes it
                // too, but it has no ':' and so still goes to DNS.
                char[] array2 = pHostName.ToUpper().ToCharArray();
                bool flag2 = true;
                for (int j = 0; j < array2.Length; j++)
                {
                    if (array2[j] < '0' || array2[j] > '9')
                    {
                        if (array2[j] < 'A' || array2[j] > 'F')
                        {
                            if (array2[j] != ':' && array2[j] != '%')
                            {
                                flag2 = false;
                            }
                        }
                    }
                }
                if (flag2 && pHostName.IndexOf(':') >= 0)
                {
                    endPoint = new IPEndPoint(IPAddress.Parse(pHostName), nPort);
                }
                else
                {
                    // The first address whose family matches the constructor's addressFamily is
                    // used; with InterNetwork, IPv6 results are skipped. A lookup failure throws
                    // from GetHostEntry without being stored in lastError.
                    IPAddress[] addressList = Dns.GetHostEntry(pHostName).AddressList;
                    endPoint = null;
                    foreach (IPAddress iPAddress in addressList)
                    {
                        if (iPAddress.AddressFamily == this.addressFamily)
                        {
                            endPoint = new IPEndPoint(iPAddress, nPort);
                            break;
                        }
                    }
                    if (endPoint == null)
                    {
                        // No address of the wanted family: the error is stored and thrown
                        // synchronously, so no connect thread starts.
                        this.lastError = new SocketException(10065);
                        throw this.lastError;
                    }
                }
            }
            return this.BeginConnect(endPoint, pCallBack, pState);
        }

        /// <summary>
        /// Body of the receive thread: one ReceiveChunk per wake, then a wait. It ends when Close
        /// clears receiveThread or receiveSignal, or when ReceiveChunk returns false because
        /// Connection is null.
        /// </summary>
        internal void ReceiveLoop()
        {
            try
            {
                while (this.receiveThread != null)
                {
                    if (!this.ReceiveChunk())
                    {
                        break;
                    }
                    try
                    {
                        AutoResetEvent autoResetEvent = this.receiveSignal;
                        if (autoResetEvent == null)
                        {
                            break;
                        }
                        // Exceptions from the wait are ignored; the loop then rechecks
                        // receiveThread.
                        autoResetEvent.WaitOne();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private byte[] receiveBuffer;

        private int receiveOffset;

        private int receiveSize;

        /// <summary>
        /// Performs the one read that BeginSend set up and reports it through receiveCallback. It
        /// returns false only when Connection is null; every other outcome, errors included,
        /// returns true so the loop keeps going.
        /// </summary>
        internal bool ReceiveChunk()
        {
            if (this.Connection == null)
            {
                return false;
            }
            // Locking Connection stops two ReceiveChunk calls from reading the same socket at
            // once; SendChunk locks sendBuffer instead.
            lock (this.Connection)
            {
                try
                {
                    try
                    {
                        // A paused read polls every 100 ms until EndReceive clears ReadPaused,
                        // then returns without reading. The finally block still runs and
                        // decrements pendingReads, but with bytesReceived at 0 the callback fires
                        // only if an error is already stored.
                        if (this.ReadPaused)
                        {
                            while (this.ReadPaused)
                            {
                                Thread.Sleep(100);
                            }
                            return true;
                        }
                        if (this.Stage == SecureSocketClient.ConnectionStage.Secured)
                        {
                            Log.Write(StringTable.VX());
                            this.bytesReceived = this.SecureStream.Read(this.receiveBuffer, this.receiveOffset, this.receiveSize);
                            Log.Write(StringTable.Vx());
                        }
                        else if (this.receiveSignal != null && this.Connection != null)
                        {
                            // Before Secured, reads go to the raw socket; this is skipped once
                            // Close has set receiveSignal to null.
                            this.bytesReceived = this.Connection.Receive(this.receiveBuffer, this.receiveOffset, this.receiveSize, SocketFlags.None);
                        }
                        // A zero-byte read becomes a SocketException in lastError, so the caller's
                        // EndReceive throws instead of returning 0.
                        if (this.bytesReceived == 0)
                        {
                            this.lastError = new SocketException(10054);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Other failures are stored. An ObjectDisposedException is swallowed above
                        // without being recorded, so a read that ends that way, with no bytes and
                        // no stored error, skips the callback below.
                        this.lastError = ex;
                    }
                    finally
                    {
                        // pendingReads is decremented in every outcome, which releases a BeginSend
                        // call that is waiting for this read to finish.
                        lock (this)
                        {
                            this.pendingReads--;
                        }
                        if (this.Stage == SecureSocketClient.ConnectionStage.Secured)
                        {
                            Log.Write(StringTable.VY());
                        }
                        if (this.receiveCallback != null)
                        {
                            // receiveResult is cleared before the call, but receiveCallback stays
                            // set and is reused for the next read.
                            IAsyncResult result = this.receiveResult;
                            this.receiveResult = null;
                            // A read of 512 bytes calls back, and a read that returned 0 also
                            // calls back, because the zero check above stored an error.
                            if (this.bytesReceived > 0 || this.lastError != null)
                            {
                                this.receiveCallback(result);
                            }
                        }
                    }
                }
                catch (Exception ex2)
                {
                    this.lastError = ex2;
                }
            }
            return true;
        }

        /// <summary>
        /// Clears ReadPaused before anything else, so even a failing EndReceive releases a paused
        /// reader. The count returned is the last read's bytesReceived; pIAR is not consulted.
        /// </summary>
        internal virtual int EndReceive(IAsyncResult pIAR)
        {
            this.ReadPaused = false;
            if (this.lastError != null)
            {
                throw this.lastError;
            }
            return this.bytesReceived;
        }

        /// <summary>
        /// Starts a receive: it stores the caller's buffer, offset, size and callback in the
        /// receive fields and has the receive thread read into that buffer.
        /// </summary>
        internal virtual IAsyncResult BeginSend(byte[] pBuffer, int nOffset, int nSize, SocketFlags eFlags, AsyncCallback pCallBack, object pState)
        {
            // Polls every 100 ms until the previous read has finished, so the receive fields are
            // not overwritten while a read is pending.
            while (this.pendingReads > 0)
            {
                Thread.Sleep(100);
            }
            object obj = this;
            lock (obj)
            {
                this.pendingReads++;
            }
            this.receiveBuffer = pBuffer;
            this.receiveOffset = nOffset;
            this.receiveSize = nSize;
            this.receiveCallback = pCallBack;
            this.receiveState = pState;
            this.bytesReceived = 0;
            this.receiveResult = new AsyncResult(null, this);
            // The first call creates the receive thread, which reads at once; later calls wake the
            // waiting thread through receiveSignal.
            if (this.receiveThread == null)
            {
                this.receiveThread = new Thread(new ThreadStart(this.ReceiveLoop));
                this.receiveThread.Start();
            }
            else
            {
                this.receiveSignal.Set();
            }
            return this.receiveResult;
        }

        private IAsyncResult receiveResult;

        private int bytesReceived;

        private AsyncCallback receiveCallback;

        private object receiveState;

        private LineReader sendBuffer;

        /// <summary>
        /// Body of the send thread: one SendChunk per wake. Close clears sendThread and sets
        /// sendSignal, so the loop exits after its current pass.
        /// </summary>
        internal void SendLoop()
        {
            try
            {
                while (this.sendThread != null)
                {
                    this.SendChunk();
                    this.sendSignal.WaitOne();
                }
            }
            catch (Exception ex)
            {
                this.lastError = ex;
            }
        }

        /// <summary>
        /// Copies A() bytes from sendBuffer.arb into a new array, calls B(), and writes the copy to
        /// SecureStream or to the raw socket, depending on Stage.
        /// </summary>
        internal void SendChunk()
        {
            try
            {
                try
                {
                    if (this.Stage == SecureSocketClient.ConnectionStage.Secured)
                    {
                        LineReader obj = this.sendBuffer;
                        lock (obj)
                        {
                            // On the TLS path bytesSent is the queued length taken before the
                            // write, not a count from the stream. The write happens while the
                            // buffer lock is held, so BeginQueueSend callers wait for it to
                            // finish.
                            this.bytesSent = this.sendBuffer.A();
                            byte[] buffer = new byte[this.sendBuffer.A()];
                            Array.Copy(this.sendBuffer.arb, buffer, buffer.Length);
                            this.sendBuffer.B();
                            this.SecureStream.Write(buffer, 0, buffer.Length);
                        }
                    }
                    else
                    {
                        LineReader obj2 = this.sendBuffer;
                        lock (obj2)
                        {
                            byte[] buffer2 = new byte[this.sendBuffer.A()];
                            Array.Copy(this.sendBuffer.arb, buffer2, buffer2.Length);
                            this.sendBuffer.B();
                            // On the raw socket path, bytesSent is the count that Send returns.
                            this.bytesSent = this.Connection.Send(buffer2, 0, buffer2.Length, SocketFlags.None);
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.lastError = ex;
                }
                // The callback runs after success and failure alike, with the shared sendResult.
                // sendCallback is not cleared here; it stays attached until the next
                // BeginQueueSend replaces it or OnAuthenticated detaches it.
                AsyncCallback asyncCallback = this.sendCallback;
                if (asyncCallback != null)
                {
                    IAsyncResult pIAR = this.sendResult;
                    asyncCallback(pIAR);
                }
            }
            catch (Exception ex2)
            {
                this.lastError = ex2;
            }
        }

        /// <summary>
        /// Rethrows any stored error, including one from a receive or the handshake, because every
        /// path shares lastError.
        /// </summary>
        internal virtual int EndSend(IAsyncResult pIAR)
        {
            if (this.lastError != null)
            {
                throw this.lastError;
            }
            return this.bytesSent;
        }

        /// <summary>
        /// The send entry point: passes the bytes to sendBuffer and has the send thread write them.
        /// A stored error is rethrown before anything is queued, and after Close, when sendBuffer
        /// is null, it returns null without queuing.
        /// </summary>
        internal virtual IAsyncResult BeginQueueSend(byte[] pBuffer, int nOffset, int nSize, SocketFlags eFlags, AsyncCallback pCallBack, object pState)
        {
            if (this.lastError != null)
            {
                throw this.lastError;
            }
            if (this.sendBuffer == null)
            {
                return null;
            }
            LineReader obj = this.sendBuffer;
            lock (obj)
            {
                // SendChunk takes this same lock, so the two never work on sendBuffer at the same
                // time.
                this.sendBuffer.A(ref pBuffer, nOffset, nSize);
            }
            this.sendCallback = pCallBack;
            this.sendState = pState;
            this.bytesSent = 0;
            // The first call starts the send thread, which sends at once; later calls wake it
            // through sendSignal.
            if (this.sendThread == null)
            {
                this.sendThread = new Thread(new ThreadStart(this.SendLoop));
                this.sendThread.Start();
            }
            else
            {
                this.sendSignal.Set();
            }
            return this.sendResult;
        }

        private IAsyncResult sendResult;

        private int bytesSent;

        private AsyncCallback sendCallback;

        private object sendState;

        /// <summary>
        /// Listener side: goes straight to the socket. The result is finished with EndAcceptFrom on
        /// another instance.
        /// </summary>
        internal IAsyncResult BeginAccept(AsyncCallback pCallBack, object pState)
        {
            return this.Connection.BeginAccept(pCallBack, pState);
        }

        /// <summary>
        /// Takes the accepted socket from the listener in place of this instance's own socket. With
        /// a null listener, Connection keeps its current socket. Either way the socket is set
        /// non-blocking, like a freshly constructed one.
        /// </summary>
        internal void EndAcceptFrom(SecureSocketClient pListener, IAsyncResult pIAR)
        {
            if (pListener != null && pListener.Connection != null)
            {
                this.Connection = pListener.Connection.EndAccept(pIAR);
            }
            this.Connection.Blocking = false;
        }

        /// <summary>
        /// Thread fields are cleared and both events set first, so waiting loops wake, see the
        /// cleared state and exit; a loop blocked inside a read or write is released when the
        /// socket is closed below. receiveSignal is set to null because ReceiveLoop and the
        /// raw-socket branch of ReceiveChunk treat a null event as a stop.
        /// </summary>
        internal virtual void Close()
        {
            if (this.receiveThread != null)
            {
                this.receiveThread = null;
                try
                {
                    if (this.receiveSignal != null)
                    {
                        this.receiveSignal.Set();
                    }
                    this.receiveSignal = null;
                }
                catch (Exception)
                {
                }
            }
            if (this.sendThread != null)
            {
                this.sendThread = null;
                this.sendSignal.Set();
            }
            if (this.Connection != null)
            {
                try
                {
                    if (this.SecureStream != null)
                    {
                        // Waits synchronously for the TLS shutdown before closing the socket; a
                        // failure in either step is ignored.
                        this.SecureStream.ShutdownAsync().Wait();
                    }
                    this.Connection.Close();
                }
                catch (Exception)
                {
                }
            }
            // With Connection and sendBuffer null, a later ReceiveChunk returns false and a later
            // BeginQueueSend returns null; calling Close again skips the socket step.
            this.Connection = null;
            this.receiveBuffer = null;
            this.sendBuffer = null;
        }

        /// <summary>
        /// nBacklog is ignored; this behaves exactly like Close.
        /// </summary>
        internal void CloseFromCode(int nBacklog)
        {
            this.Close();
        }

        internal void Bind(EndPoint pLocalEP)
        {
            this.Connection.Bind(pLocalEP);
        }

        internal void Listen(int nBacklog)
        {
            this.Connection.Listen(nBacklog);
        }

        /// <summary>
        /// The connect, handshake, receive and send paths all write this field, and this class
        /// never resets it: once it is set, EndConnect, EndReceive, EndSend and BeginQueueSend all
        /// throw it.
        /// </summary>
        internal Exception lastError;

        /// <summary>
        /// Counts reads that BeginSend has set up and ReceiveChunk has not finished. It changes
        /// only under lock(this), but BeginSend's wait loop reads it without the lock.
        /// </summary>
        private int pendingReads;
    }
}
