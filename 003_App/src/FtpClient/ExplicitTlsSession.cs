/*
 * Runs an FTP control session as a reply-driven state machine: connect, an optional TLS upgrade of
 * the control channel, data-channel setup, logon, parsing a multi-line reply for two flags, and
 * extracting quoted text from a 25x reply before signalling CompletionEvent. ProcessLogonReply is
 * re-entered once per server reply, and State together with logonStep picks the next command. When
 * the upgrade is accepted, the control socket is paused and handshaken, and OnControlHandshakeDone
 * feeds a synthetic 220 back into the machine. Data sockets get the same handshake setup when
 * useTls is set. OnDataWritten blocks on CompletionEvent2 until SetPassive releases it or 15
 * seconds pass.
 */
using App.SecureSocket;
using App.Text;
using Checksums;
using SolvaFen.Client;
using SolvaFen.Exceptions.FtpDLX;

namespace FtpClient
{
    internal  class ExplicitTlsSession : FtpConnection
    {
        /// <summary>
        /// The base is disposed first, then the references to key material and the wait event are
        /// dropped so this object no longer holds them.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            PublicKey = null;
            ClientCertificate = null;
            PrivateKey = null;
            CompletionEvent2 = null;
        }
        /// <summary>
        /// Set on a 334 reply to the upgrade command or on the first 50x fallback, so the 50x
        /// branch in ProcessLogonReply can run only once per session.
        /// </summary>
        internal bool TlsNegotiated;
        /// <summary>
        /// Starts from the constructor argument and decides which of two commands is sent after
        /// StringTable.Yv() and whether new data sockets are handshaken; negotiation can turn it on
        /// later.
        /// </summary>
        internal bool useTls;
        internal ExplicitTlsSession(bool secure)
        {
            useTls = secure;
        }
        /// <summary>
        /// The state is switched before the command is sent, so the reply is handled under
        /// ClearingCommandChannel rather than the previous state.
        /// </summary>
        internal override void Disconnect()
        {
            ChangeState(States.ClearingCommandChannel);
            SendCommand2(StringTable.YU());
        }
        internal override void Logon()
        {
            // Code 0 makes the state machine read the first reply, normally the greeting, from the
            // control channel itself.
            ProcessLogonReply(0);
        }
        /// <summary>
        /// Each call handles one reply: code 0 means read it with ReadFinalReply, and if that also
        /// gives 0 the call returns and waits to be called again. Most branches send one command
        /// and return, so every reply advances the machine by exactly one step.
        /// </summary>
        internal override void ProcessLogonReply(int code)
        {
            string reply = StringTable.GetText000();
            if (State == States.Connecting || State == States.Encrypting)
            {
                if (code == 0)
                {
                    code = ReadFinalReply();
                }
                if (code == 0)
                {
                    return;
                }
                // The reply text is copied and replyText is cleared, so this reply's text is not
                // mixed with the text of the next one.
                reply = replyText;
                lastGreeting = reply;
                replyText = StringTable.GetText000();
                // In Encrypting, 200, 234 and 334 mean the upgrade was accepted; only 334 also
                // marks TLS as negotiated. The same codes in Connecting go on to the checks below,
                // so a 200 greeting fails the 220 test.
                if (code == 200 || code == 234 || code == 334)
                {
                    if (State == States.Encrypting)
                    {
                        if (code == 334)
                        {
                            TlsNegotiated = true;
                            useTls = true;
                        }
                        // Reads are paused and all three callbacks are registered before the
                        // asynchronous handshake starts, so no reply is read as plain text while
                        // it runs and no callback is missed.
                        controlSocket.ReadPaused = true;
                        controlSocket.Stage = SecureSocketClient.ConnectionStage.Authenticated;
                        controlSocket.AddErrorOccurred(OnControlHandshakeDone);
                        controlSocket.AddCertificateSelecting(OnSelectCertificate);
                        controlSocket.AddCertificateValidating(OnValidateCertificate);
                        controlSocket.StartSslAuthenticationAsync();
                        return;
                    }
                }
                // A 50x reply such as 502 (502 / 10 == 50) to the first upgrade attempt sends the
                // StringTable.Yu() alternative and stays in Encrypting; a second 50x no longer
                // passes this test and fails on the 220 check below.
                if (code / 10 == 50 && State == States.Encrypting && !TlsNegotiated)
                {
                    TlsNegotiated = true;
                    ChangeState(States.Encrypting);
                    SendCommand2(StringTable.Yu());
                    return;
                }
                // Any other code ends the session: the state becomes Disconnected, session.adr
                // receives the error, SetPassive(false) releases CompletionEvent2, and any waiter
                // on CompletionEvent is woken.
                if (code != 220)
                {
                    LastError = new ProtocolException(reply);
                    ChangeState(States.Disconnected);
                    session.adr(LastError);
                    SetPassive(false);
                    LastError = new ProtocolException(reply);
                    if (CompletionEvent != null)
                    {
                        CompletionEvent.Set();
                    }
                    return;
                }
                // The first 220 is the greeting in Connecting and starts the upgrade; the second
                // 220 comes from OnControlHandshakeDone while in Encrypting and moves on to
                // data-channel setup.
                if (State != States.Encrypting)
                {
                    ChangeState(States.Encrypting);
                    SendCommand2(StringTable.YV());
                    return;
                }
                // logonStep is shared by SettingDataChannel and LogonInProgress, so it is reset at
                // every change between them.
                logonStep = 0;
                ChangeState(States.SettingDataChannel);
                SendCommand2(StringTable.Yv());
                return;
            }
            if (State == States.SettingDataChannel)
            {
                if (code == 0)
                {
                    code = ReadFinalReply();
                }
                if (code == 0)
                {
                    return;
                }
                reply = replyText;
                replyText = StringTable.GetText000();
                // Step 0 answers StringTable.Yv() and picks one of two commands by useTls; step 1
                // starts logon with StringTable.vP() followed by session.acd.
                switch (logonStep)
                {
                    case 0:
                        logonStep++;
                        if (useTls)
                        {
                            SendCommand2(StringTable.YW());
                            return;
                        }
                        SendCommand2(StringTable.Yw());
                        return;
                    case 1:
                        // After negotiation a non-2xx reply still switches data sockets to TLS;
                        // 2xx replies leave useTls as it is.
                        if (TlsNegotiated && code / 100 != 2)
                        {
                            useTls = true;
                        }
                        ChangeState(States.LogonInProgress);
                        logonStep = 0;
                        SendCommand2(StringTable.vP() + session.acd);
                        return;
                }
            }
            else if (State == States.LogonInProgress)
            {
                if (code == 0)
                {
                    code = ReadFinalReply();
                }
                if (code == 0)
                {
                    return;
                }
                reply = replyText;
                replyText = StringTable.GetText000();
                // A 23x reply to the first logon command, such as 232, means no second credential
                // is needed; the code is forced to 230 and the step moved to 1 so case 1 accepts
                // it at once.
                if (code / 10 == 23 && logonStep == 0)
                {
                    logonStep = 1;
                    code = 230;
                }
                switch (logonStep)
                {
                    case 0:
                        // A 53x reply is reported with the server's own text; any other code
                        // except 33x becomes an AuthorizationException with fixed text.
                        if (code / 10 == 53)
                        {
                            SetPassive(false);
                            ChangeState(States.Disconnected);
                            LastError = new ProtocolException(reply);
                            session.adr(LastError);
                            if (CompletionEvent != null)
                            {
                                CompletionEvent.Set();
                            }
                            return;
                        }
                        if (code / 10 != 33)
                        {
                            SetPassive(false);
                            ChangeState(States.Disconnected);
                            LastError = new AuthorizationException(StringTable.vr());
                            session.adr(LastError);
                            if (CompletionEvent != null)
                            {
                                CompletionEvent.Set();
                            }
                            return;
                        }
                        ChangeState(States.LogonInProgress);
                        // A 33x reply asks for the second credential, which is StringTable.vp()
                        // followed by session.acg.
                        SendCommand2(StringTable.vp() + session.acg);
                        logonStep++;
                        return;
                    case 1:
                        // Only 23x counts as logged in; the data-channel commands are then
                        // repeated on the logged-in session, which steps 2 and 3 continue.
                        if (code / 10 != 23)
                        {
                            SetPassive(false);
                            ChangeState(States.Disconnected);
                            LastError = new AuthorizationException(StringTable.vr());
                            session.adr(LastError);
                            if (CompletionEvent != null)
                            {
                                CompletionEvent.Set();
                            }
                            return;
                        }
                        SendCommand2(StringTable.Yv());
                        logonStep++;
                        return;
                    case 2:
                        logonStep++;
                        if (useTls)
                        {
                            SendCommand2(StringTable.YW());
                            return;
                        }
                        SendCommand2(StringTable.Yw());
                        return;
                    case 3:
                        logonStep++;
                        SendCommand2(StringTable.GetString1151());
                        return;
                    // The reply and the text from StringTable.GetText001() are fed into the
                    // LineReader, and lines are read until the first null or empty one. Each line
                    // must equal the text of StringTable.vT() or StringTable.vU() exactly to set
                    // its flag. The call with 250 runs step 5 at once, without waiting for a
                    // reply.
                    case 4:
                        logonStep++;
                        LineReader lines = new LineReader();
                        lines.A(reply);
                        lines.A(StringTable.GetText001());
                        string feature;
                        do
                        {
                            feature = lines.F();
                            if (feature != null && feature.Length > 0)
                            {
                                if (feature == StringTable.vT()) utf8Enabled = true;
                                if (feature == StringTable.vU()) supportsMlsd = true;
                            }
                        } while (feature != null && feature.Length > 0);
                        ProcessLogonReply(250);
                        break;
                    // Each pass clears one set flag and sends one command, so the step stays at 5
                    // until both flags are false. With both set, vW() is sent, the next reply
                    // sends YX(), and the reply after that moves on to step 6.
                    case 5:
                        if (supportsMlsd)
                        {
                            supportsMlsd = false;
                            SendCommand2(StringTable.vW());
                        }
                        else if (utf8Enabled)
                        {
                            utf8Enabled = false;
                            SendCommand2(StringTable.YX());
                        }
                        else
                        {
                            logonStep++;
                            ProcessLogonReply(250);
                        }
                        break;
                    case 6:
                        logonStep++;
                        SendCommand2(StringTable.vX());
                        return;
                    case 7:
                        // For the reply `257 "/a" ok`, openQuote is 4 and closeQuote is 7, so
                        // Substring(5, 2) stores "/a" in session.abo. A reply with no 25x code or
                        // no pair of quotes leaves session.abo as it was, and the session is
                        // marked Connected either way.
                        if (code / 10 == 25)
                        {
                            int openQuote;
                            int closeQuote;
                            openQuote = reply.IndexOf('\"');
                            if (openQuote >= 0)
                            {
                                closeQuote = reply.IndexOf('\"', openQuote + 1);
                                if (closeQuote >= 0)
                                {
                                    try
                                    {
                                        session.abo = reply.Substring(openQuote + 1, closeQuote - openQuote - 1);
                                    }
                                    catch (System.Exception)
                                    {
                                    }
                                }
                            }
                        }
                        ChangeState(States.Connected);
                        session.adr(null);
                        if (CompletionEvent != null)
                        {
                            CompletionEvent.Set();
                        }
                        return;
                }
            }
            // Reached by states and steps not handled above, and also after the break in steps 4
            // and 5.
            base.Logon();
            return;
        }

        private bool OnValidateCertificate(SecureSocketClient socket, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
          string host, System.Net.Security.SslPolicyErrors errors)
        {
            // The decision belongs to session.A; returning false rejects the server certificate
            // and fails the handshake.
            if (!session.A(certificate, host, errors))
            {
                return false;
            }
            return true;
        }

        private void OnSelectCertificate(SecureSocketClient socket, ref System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // A certificate is offered only when both a certificate and a key are loaded. The
            // offered certificate is a new X509Certificate2 copy; if the key cannot be attached,
            // the copy is offered without it.
            if (ClientCertificate != null & PrivateKey != null)
            {
                certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(ClientCertificate); 
                try
                {
                    certificate.PrivateKey = PrivateKey;
                }
                catch (System.Exception)
                {
                }
            }
        }

        private void OnDataHandshakeDone(SecureSocketClient socket, System.Exception error)
        {
            // A null dataSocket means the transfer has already been torn down, so only the
            // handshaken socket is closed. Otherwise reads resume; a download starts reading, and
            // an upload marks the handshake done and sends the next chunk once dataDone is also
            // set.
            if (dataSocket != null)
            {
                dataSocket.ReadPaused = false;
                if (error != null)
                {
                    HandleFailure(500, error.Message);
                    return;
                }
                if (State != States.Sending && operationState != States.Sending)
                {
                    BeginRead(true);
                    return;
                }
                dataSent = true;
                if (dataSent & dataDone)
                {
                    SendNextChunk();
                    return;
                }
            }
            else
            {
                socket.Close();
            }
        }

        /// <summary>
        /// Only on success is the synthetic 220 fed back into the logon state machine. A failed
        /// handshake ends the session and reports the error.
        /// </summary>
        private void OnControlHandshakeDone(SecureSocketClient socket, System.Exception error)
        {
            // With no control socket left, nothing happens. On success the state machine sends its
            // next command before ReadControlChannel resumes reading, so the reply to that command
            // is read in the new state.
            if (controlSocket != null)
            {
                controlSocket.ReadPaused = false;
                if (error == null)
                {
                    ProcessLogonReply(220);
                    ReadControlChannel();
                    return;
                }
                LastError = new ProtocolException(error.Message);
                ChangeState(States.Disconnected);
                session.adr(LastError);
                SetPassive(false);
                LastError = new ProtocolException(error.Message);
                if (CompletionEvent != null)
                {
                    CompletionEvent.Set();
                }
            }
        }

        /// <summary>
        /// Completes an incoming data connection. The accept runs under a lock on controlSocket and
        /// is skipped when listenSocket is null; any failure is reported as a 500.
        /// </summary>
        internal override void OnDataConnected(System.IAsyncResult result)
        {
            try
            {
                lock (controlSocket)
                {
                    dataSocket = new ProxySocket();
                    dataSocket.state = ProxySocket.HandshakeState.Passthrough;
                    if (listenSocket != null)
                    {
                        dataSocket.EndAcceptFrom(listenSocket, result);
                        listenSocket.Close();
                        listenSocket = null;
                    }
                }
            }
            catch(System.Exception exc)
            {
                HandleFailure(500, exc.Message);
                return;
            }
            if (useTls)
            {
                // Reading stays paused until OnDataHandshakeDone, so the ReadDataChannel call
                // below only queues a read. Without TLS, dataSent is set at once because there is
                // no handshake to wait for.
                dataSocket.ReadPaused = true;
                dataSocket.Stage = SecureSocketClient.ConnectionStage.Authenticated;
                dataSocket.AddErrorOccurred(OnDataHandshakeDone);
                dataSocket.AddCertificateSelecting(OnSelectCertificate);
                dataSocket.TargetHost = session.G();
            }
            else
            {
                dataSent = true;
            }
            if (State != States.Sending)
            {
                ReadDataChannel();
            }
            if (useTls)
            {
                dataSocket.StartSslAuthentication();
            }
            return;
        }

        /// <summary>
        /// Completes an outgoing data connection, then starts the transfer (or Configure(150) in
        /// CheckRemoteSize) before any handshake begins.
        /// </summary>
        internal override void OnDataWritten(System.IAsyncResult result)
        {
            try
            {
                dataSocket.EndConnect(result);
            }
            catch (System.Exception exc)
            {
                HandleFailure(500, exc.Message);
                return;
            }
            if (useTls)
            {
                dataSocket.ReadPaused = true;
                dataSocket.Stage = SecureSocketClient.ConnectionStage.Authenticated;
                dataSocket.AddErrorOccurred(OnDataHandshakeDone);
                dataSocket.AddCertificateSelecting(OnSelectCertificate);
            }
            else
            {
                dataSent = true;
            }
            // The event is created before the transfer starts, so a SetPassive call from a failure
            // can release the wait below. The wait ends after at most 15000 ms even if the event
            // is never set.
            CompletionEvent2 = new System.Threading.ManualResetEvent(false);
            if (State == States.GettingDataChannel || State == States.ConnectingDataChannel)
            {
                StartDataTransfer();
            }
            else if (State == States.CheckRemoteSize)
            {
                Configure(150);
            }
            if (useTls)
            {
                try
                {
                    dataSocket.StartSslAuthentication();
                }
                catch (System.ObjectDisposedException)
                {
                    HandleFailure(500, StringTable.Yx());
                    return;
                }
            }
            CompletionEvent2.WaitOne(15000, false);
            return;
        }

        internal override void SetPassive(bool passive)
        {
            // Releases any thread blocked in OnDataWritten before the base runs; an exception from
            // Set, for example on a disposed event, is ignored.
            try
            {
                if (CompletionEvent2 != null)
                {
                    CompletionEvent2.Set();
                }
            }
            catch (System.Exception)
            {
            }
            base.SetPassive(passive);
        }

        /// <summary>
        /// Accepts an X509Certificate2, taking its own private key in place of the key argument
        /// when it has one, or a plain X509Certificate. The key is first tried as an
        /// AsymmetricAlgorithm whose public XML must match the certificate's public key through
        /// KeyHolder.Validate. Any error on that path, a mismatch included, leads to a second
        /// attempt that reads the key as an XML string and imports it as DSA, or as RSA if that
        /// fails. The last error is thrown.
        /// </summary>
        internal void LoadClientCertificate(object certificate, object key)
        {
            byte[] publicKey = null;
            System.Exception error = null;
            try
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 fullCertificate
                    = (System.Security.Cryptography.X509Certificates.X509Certificate2)certificate;
                publicKey = fullCertificate.GetPublicKey();
                if (fullCertificate.PrivateKey != null)
                {
                    key = fullCertificate.PrivateKey;
                }
                ClientCertificate = fullCertificate;
                PrivateKey = fullCertificate.PrivateKey;
            }
            catch (System.Exception)
            {
                error = new InvalidSettingException(StringTable.YY());
            }
            if (error != null)
            {
                error = null;
                try
                {
                    System.Security.Cryptography.X509Certificates.X509Certificate plainCertificate
                        = (System.Security.Cryptography.X509Certificates.X509Certificate)certificate;
                    publicKey = plainCertificate.GetPublicKey();
                    ClientCertificate = plainCertificate;
                }
                catch (System.Exception)
                {
                    error = new InvalidSettingException(StringTable.YY());
                }
            }
            if (error == null)
            {
                try
                {
                    System.Security.Cryptography.AsymmetricAlgorithm algorithm
                        = (System.Security.Cryptography.AsymmetricAlgorithm)key;
                    KeyHolder keyCheck = new KeyHolder();
                    keyCheck.LoadXml(algorithm.ToXmlString(false));
                    if (!keyCheck.Validate(publicKey))
                    {
                        error = new InvalidSettingException(StringTable.Yy());
                    }
                    PrivateKey = algorithm;
                }
                catch (System.Exception)
                {
                    error = new InvalidSettingException(StringTable.WN());
                }
            }
            if (error != null)
            {
                try
                {
                    error = null;
                    KeyHolder xmlCheck = new KeyHolder();
                    xmlCheck.LoadXml((string)key);
                    if (!xmlCheck.Validate(publicKey))
                    {
                        error = new InvalidSettingException(StringTable.Yy());
                    }
                    try
                    {
                        System.Security.Cryptography.AsymmetricAlgorithm dsa = System.Security.Cryptography.DSA.Create();
                        dsa.FromXmlString((string)key);
                        PrivateKey = dsa;
                    }
                    catch (System.Exception)
                    {
                        System.Security.Cryptography.AsymmetricAlgorithm rsa = System.Security.Cryptography.RSA.Create();
                        rsa.FromXmlString((string)key);
                        PrivateKey = rsa;
                    }
                }
                catch (System.Exception)
                {
                    error = new InvalidSettingException(StringTable.WN());
                }
            }
            if (error != null)
            {
                throw error;
            }
        }
        /// <summary>
        /// ClientCertificate and PrivateKey are read by OnSelectCertificate, which offers a
        /// certificate only when both are set.
        /// </summary>
        internal System.Security.Cryptography.X509Certificates.X509Certificate ClientCertificate;

        internal System.Security.Cryptography.AsymmetricAlgorithm PrivateKey;
        /// <summary>
        /// Created for each outgoing data connection in OnDataWritten and set in SetPassive.
        /// </summary>
        internal System.Threading.ManualResetEvent CompletionEvent2;
        /// <summary>
        /// Counts the commands sent within the current State and is reset whenever the state
        /// machine changes between states.
        /// </summary>
        private int logonStep;
        internal byte[] PublicKey;
    }
}
