/*
 * Runs an FTP session with TLS on the control connection from the moment it connects: after the
 * TCP connect succeeds it enters Encrypting and handshakes before any FTP exchange, and only then
 * hands over to the base connect handling. Logon is mostly left to the base class; this class
 * takes over at LogonInProgress once loginStage passes 2, extracting quoted text from a 25x reply,
 * sending StringTable.YW(), and then marking the session Connected. Every data socket is
 * handshaken, and OnDataWritten blocks on CompletionEvent3 for up to 15 seconds until SetPassive
 * releases it.
 */
using App.SecureSocket;
using App.Text;
using Checksums;
using SolvaFen.Client;
using SolvaFen.Exceptions.FtpDLX;

namespace FtpClient
{
    internal  class PlainFtpSession : FtpConnection
    {
        internal PlainFtpSession()
        {
        }

        /// <summary>
        /// On success a download starts reading, and an upload marks the handshake done and sends
        /// the next chunk once dataDone is set. A null dataSocket means the transfer is already
        /// gone, so only this socket is closed.
        /// </summary>
        private void OnDataHandshakeDone(SecureSocketClient socket, System.Exception error)
        {
            if (dataSocket != null)
            {
                dataSocket.ReadPaused = false;
                if (error != null)
                {
                    HandleFailure(500, error.Message);
                    return;
                }
                if (State != global::SolvaFen.Client.States.Sending && operationState != global::SolvaFen.Client.States.Sending)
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
        /// The base connect handling runs only after the handshake succeeds, so no FTP traffic
        /// crosses the control channel in plain text. A failure stores the error and releases any
        /// waiter through SetPassive(false).
        /// </summary>
        private void OnControlHandshakeDone(SecureSocketClient socket, System.Exception error)
        {
            controlSocket.ReadPaused = false;
            if (error == null)
            {
                base.OnControlConnected(null);
            }
            else
            {
                LastError = error;
                SetPassive(false);
            }
        }

        internal override void OnControlConnected(System.IAsyncResult result)
        {
            // session.abu is reset on every connect callback of this class, both control and data.
            session.abu = 0;
            System.Exception exc = null;
            try
            {
                controlSocket.EndConnect(result);
            }
            catch (System.Exception exc2)
            {
                exc = exc2;
                base.OnControlConnected(result);
            }
            if (exc == null)
            {
                ChangeState(global::SolvaFen.Client.States.Encrypting);
                // Reads stay paused until OnControlHandshakeDone, so the greeting is read only
                // after encryption is in place.
                controlSocket.ReadPaused = true;
                controlSocket.Stage = SecureSocketClient.ConnectionStage.Authenticated;
                controlSocket.AddErrorOccurred(OnControlHandshakeDone);
                controlSocket.AddCertificateSelecting(OnSelectCertificate);
                controlSocket.AddCertificateValidating(OnValidateCertificate);
                controlSocket.StartSslAuthentication();
            }
        }

        private bool OnValidateCertificate(SecureSocketClient socket, System.Security.Cryptography.X509Certificates.X509Certificate certificate,
          string host, System.Net.Security.SslPolicyErrors errors)
        {
            // The decision belongs to session.A; returning false fails the handshake.
            if (!session.A(certificate, host, errors))
            {
                return false;
            }
            return true;
        }

        private void OnSelectCertificate(SecureSocketClient socket, ref System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
        {
            // A copy of the certificate is offered only when both a certificate and a key are
            // loaded.
            if (ClientCertificate != null & PrivateKey != null)
            {
                certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(ClientCertificate);
                certificate.PrivateKey = PrivateKey;
            }
        }

        /// <summary>
        /// The accept completes under a lock on controlSocket, and any failure is reported as a
        /// 500. The handshake is always started; reading stays paused until OnDataHandshakeDone.
        /// </summary>
        internal override void OnDataConnected(System.IAsyncResult result)
        {
            session.abu = 0;
            try
            {
                lock (controlSocket)
                {
                    dataSocket = new ProxySocket();
                    dataSocket.state = ProxySocket.HandshakeState.Passthrough;
                    dataSocket.EndAcceptFrom(listenSocket, result);
                    listenSocket.Close();
                    listenSocket = null;
                }
            }
            catch (System.Exception exc)
            {
                HandleFailure(500, exc.Message);
                return;
            }
            dataSocket.ReadPaused = true;
            dataSocket.Stage = SecureSocketClient.ConnectionStage.Authenticated;
            dataSocket.AddErrorOccurred(OnDataHandshakeDone);
            dataSocket.AddCertificateSelecting(OnSelectCertificate);
            // A download queues its read now. An upload whose earlier handshake flags are both
            // already set sends the next chunk without waiting.
            if (State != States.Sending)
            {
                ReadDataChannel();
            }
            else if (dataSent & dataDone)
            {
                SendNextChunk();
            }
            // A failure raised while reading or sending may already have cleared dataSocket, so
            // the handshake starts only if the socket is still there.
            if (dataSocket != null)
            {
                dataSocket.StartSslAuthentication();
            }
            return;
        }

        internal override void Logon()
        {
            ProcessLogonReply(0);
        }

        internal override void ProcessLogonReply(int code)
        {
            // Stages up to 2, and other states, belong to the base. At stages 3 and 4 the reply is
            // read here and only its code is passed on. Stage 5 also passes its code to the base
            // after sending.
            if (State == States.LogonInProgress && loginStage > 2)
            {
                string reply = StringTable.GetText000();
                if (code == 0)
                {
                    code = ReadFinalReply();
                }
                if (code == 0)
                {
                    return;
                }
                reply = replyText;
                lastGreeting = reply;
                replyText = StringTable.GetText000();
                if (loginStage == 5)
                {
                    // For the reply `257 "/a" ok`, the quotes sit at 4 and 7, so "/a" is stored in
                    // session.abo; without a 25x code or a quote pair, session.abo is left
                    // unchanged.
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
                    loginStage++;
                    SendCommand2(StringTable.YW());
                }
                else if (loginStage == 6)
                {
                    loginStage++;
                    ChangeState(States.Connected);
                    session.adr(null);
                    if (CompletionEvent != null)
                    {
                        CompletionEvent.Set();
                    }
                    return;
                }
            }
            base.ProcessLogonReply(code);
            return;
        }

        /// <summary>
        /// The handshake is started asynchronously before the transfer command, so the command and
        /// the handshake run at the same time.
        /// </summary>
        internal override void OnDataWritten(System.IAsyncResult result)
        {
            session.abu = 0;
            try
            {
                dataSocket.EndConnect(result);
            }
            catch (System.Exception exc)
            {
                HandleFailure(500, exc.Message);
                return;
            }
            dataSocket.ReadPaused = true;
            dataSocket.Stage = SecureSocketClient.ConnectionStage.Authenticated;
            dataSocket.AddErrorOccurred(OnDataHandshakeDone);
            dataSocket.AddCertificateSelecting(OnSelectCertificate);
            // The event is created before the transfer starts so a failure's SetPassive call can
            // release the wait, which ends after at most 15000 ms in any case.
            CompletionEvent3 = new System.Threading.ManualResetEvent(false);
            dataSocket.StartSslAuthenticationAsync();
            if (State == States.GettingDataChannel || State == States.ConnectingDataChannel || State == States.Sending)
            {
                StartDataTransfer();
            }
            else if (State == States.CheckRemoteSize)
            {
                Configure(150);
            }
            CompletionEvent3.WaitOne(15000, false);
            return;
        }

        internal override void SetPassive(bool passive)
        {
            // Releases a thread blocked in OnDataWritten before the base runs; an exception from
            // Set is ignored.
            try
            {
                if (CompletionEvent3 != null)
                {
                    CompletionEvent3.Set();
                }
            }
            catch (System.Exception)
            {
            }
            base.SetPassive(passive);
        }

        /// <summary>
        /// Accepts an X509Certificate2, preferring its own private key over the key argument, or a
        /// plain X509Certificate. The key must be an AsymmetricAlgorithm whose public XML matches
        /// the certificate's public key through KeyHolder.Validate; there is no XML-string form
        /// here. The last error found is thrown.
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
                throw error;
            }
        }

        internal override void StartDataTransfer()
        {
            string command = StringTable.GetText000();
            // Entering operationState first makes the switch below act on the pending operation
            // rather than on the data-channel state.
            ChangeState(operationState);
            switch (State)
            {
                case States.ListingDirectory:
                    // A listing uses StringTable.vi() for names only; otherwise it uses
                    // CachedString1551(), followed by the separator and session.abm when that is
                    // not empty. When session.abl is set, reading starts before the command is
                    // sent. Listings return without appending currentName.
                    if (nameListOnly)
                    {
                        command = StringTable.vi();
                    }
                    else
                    {
                        command = StringTable.CachedString1551();
                        if (session.abm.Length > 0)
                        {
                            command += StringTable.GetText011();
                            command += session.abm;
                        }
                    }
                    awaitingListing = true;
                    if (session.abl)
                    {
                        ReadDataChannel();
                    }
                    SendCommand2(command);
                    return;
                case States.Receiving:
                    awaitingListing = true;
                    command = StringTable.vJ();
                    break;
                case States.Sending:
                    // session.acn picks between StringTable.vj() and StringTable.vK(). The
                    // remaining cases build the command and append the separator and currentName
                    // below.
                    if (session.acn)
                    {
                        command = StringTable.vj();
                    }
                    else
                    {
                        command = StringTable.vK();
                    }
                    break;
            }
            // States not listed above keep the GetText000() text and still get the separator and
            // name appended.
            command += StringTable.GetText011();
            command += currentName;
            SendCommand2(command);
            return;
        }
        internal System.Security.Cryptography.X509Certificates.X509Certificate ClientCertificate;

        internal System.Security.Cryptography.AsymmetricAlgorithm PrivateKey;
        internal System.Threading.ManualResetEvent CompletionEvent3;
    }
}
