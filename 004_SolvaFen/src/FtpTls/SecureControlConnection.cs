/*
 * Logs on to an FTP server over explicit TLS, driven by the replies the server sends.
 * HandleLogonReply is re-entered with each reply code, or with 0 to read one itself, and State
 * plus logonStep choose the next command. The order is: the greeting, then AUTH TLS (with AUTH SSL
 * as the fallback), the control handshake, PBSZ/PROT, USER/PASS, PBSZ/PROT again, FEAT, optional
 * CLNT and OPTS UTF8, then PWD. Data sockets get a TLS handshake only when ProtectData is set, and
 * OnDataAuthenticated starts the transfer once it completes. ImportCertificate stores the client
 * certificate and key that SelectClientCertificate offers to both handshakes.
 */
using System;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Net.Security;
using SolvaFen.Client;
using Ssh.Core;
using App.Cryptography;

namespace FtpTls
{

  internal class SecureControlConnection : FtpProtocolHandler
  {
    /// <summary>
    /// Created fresh for each outgoing data connection in OnDataConnected, which blocks on it;
    /// SetSecureMode sets it to release that wait.
    /// </summary>
    internal ManualResetEvent TransferDone;
    /// <summary>
    /// Set once AUTH SSL has been sent as a fallback or a 334 reply arrived; it blocks a second
    /// fallback and affects how the PROT reply is treated.
    /// </summary>
    internal bool AuthSent = false;
    /// <summary>
    /// Chooses PROT P over PROT C and whether data sockets are TLS-wrapped; seeded by the
    /// constructor and forced true by a 334 reply to AUTH.
    /// </summary>
    internal bool ProtectData = false;
    public override void Dispose()
    {
      base.Dispose();
      CertificatePublicKey = null;
      Certificate = null;
      PrivateKey = null;
      TransferDone = null;
    }
    /// <summary>
    /// Sub-step counter inside SettingDataChannel and LogonInProgress; each state entry resets it
    /// to 0 so the next reply lands in case 0.
    /// </summary>
    int logonStep = 0;
    internal byte[] CertificatePublicKey = null;
    internal X509Certificate Certificate = null;
    internal AsymmetricAlgorithm PrivateKey = null;

    internal SecureControlConnection(bool blnUse32)
    {
      ProtectData = blnUse32;
    }

    /// <summary>
    /// The state changes before CCC goes out, so the reply to CCC is handled under
    /// ClearingCommandChannel.
    /// </summary>
    internal override void Close()
    {
      this.SetState(States.ClearingCommandChannel);
      this.SendCommand2("CCC");
    }

    internal override void StartLogon()
    {
      // Passing 0 makes HandleLogonReply read the pending reply from the socket itself.
      HandleLogonReply(0);
    }

    /// <summary>
    /// A code of 0 means the next reply must be read; a nonzero code comes from a caller that
    /// already knows it, such as the synthetic 220 after the handshake or 250 between internal
    /// steps.
    /// </summary>
    internal override void HandleLogonReply(int intCode)
    {
      string strMessage = "";
      switch (this.State)
      {
        case States.Connecting:
        case States.Encrypting:
          if (intCode == 0)
          {
            intCode = this.ReadReply();
          }
          // ReadReply also giving 0 means no complete reply is available yet, so nothing changes
          // until the next call.
          if (intCode == 0) return;
          strMessage = this.ResponseText;
          this.ServerGreeting = strMessage;
          this.ResponseText = "";
          // While Encrypting, 200, 234 or 334 means the server accepted AUTH, so the control
          // socket's TLS handshake starts.
          if ((intCode == 200 || intCode == 234 || intCode == 334) &&
              this.State == States.Encrypting)
          {
            if (intCode == 334)
            {
              this.AuthSent = true;
              this.ProtectData = true;
            }
            // Receiving is paused so no plaintext read competes with the handshake, and all three
            // callbacks are registered before BeginAuthenticate so they are in place when it runs.
            this.ControlSocket.receivePaused = true;
            this.ControlSocket.state = SslSocket.SecurityState.Faulted;
            this.ControlSocket.AddAuthenticationCompleted(new SslSocket.AuthenticationCompletedHandler(this.OnControlAuthenticated));
            this.ControlSocket.AddLocalCertificateSelection(new SslSocket.LocalCertificateSelectionHandler(this.SelectClientCertificate));
            this.ControlSocket.AddRemoteCertificateValidation(new SslSocket.RemoteCertificateValidationHandler(this.ValidateServerCertificate));
            this.ControlSocket.BeginAuthenticate();
          }
          else if (intCode / 10 == 50 &&
             this.State == States.Encrypting &&
             !this.AuthSent)
          { //commmand not implemented or parameters not implemented
            // A 50x reply to AUTH TLS (504 / 10 == 50, for example) is retried once as AUTH SSL;
            // AuthSent stops a second retry, so a later 50x falls into the error branch.
            this.AuthSent = true;
            this.SetState(States.Encrypting);
            this.SendCommand2("AUTH SSL");
          }
          else if (intCode == 220)
          {
            // 220 arrives twice: first as the server greeting, which triggers AUTH TLS, then as
            // the code OnControlAuthenticated passes after the handshake while still Encrypting,
            // which moves on to PBSZ.
            if (this.State != States.Encrypting)
            {
              this.SetState(States.Encrypting);
              this.SendCommand2("AUTH TLS");
            }
            else
            {
              this.logonStep = 0;
              this.SetState(States.SettingDataChannel);
              this.SendCommand2("PBSZ 0");
            }
          }
          else
          {
            // Any other reply ends the connection: the error goes to the session, secure mode is
            // cleared, and ReceiveSignal wakes any caller waiting for the logon result.
            this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(strMessage);
            this.SetState(States.Disconnected);
            this.Session.OnConnected(this.LastError);
            this.SetSecureMode(false);
            this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(strMessage);
            if (this.ReceiveSignal != null)
              this.ReceiveSignal.Set();
          }
          break;
        case States.SettingDataChannel:
          if (intCode == 0)
            intCode = this.ReadReply();
          if (intCode == 0) return;
          strMessage = this.ResponseText;
          this.ResponseText = "";
          // Step 0 handles the PBSZ reply by sending PROT; step 1 handles the PROT reply and
          // starts the login.
          switch (this.logonStep)
          {
            case 0:
              this.logonStep++;
              if (this.ProtectData)
                this.SendCommand2("PROT P");
              else
                this.SendCommand2("PROT C");
              return;
            case 1:
              // When AuthSent is true, a PROT reply outside 2xx (504 / 100 == 5, for example)
              // still sets ProtectData to true.
              if (this.AuthSent && !(intCode / 100 == 2))
                this.ProtectData = true;
              this.SetState(States.LogonInProgress);
              this.logonStep = 0;
              this.SendCommand2("USER " + this.Session.UserName);
              return;
          }
          // Steps other than 0 and 1 are passed to the base logon.
          base.StartLogon();
          break;
        case States.LogonInProgress:
          if (intCode == 0)
            intCode = this.ReadReply();
          if (intCode == 0) return;
          strMessage = this.ResponseText;
          this.ResponseText = "";
          // A 23x reply to USER means the server logged in without a password, so the code becomes
          // 230 and control jumps to step 1 as if PASS had succeeded.
          if (intCode / 10 == 23 && this.logonStep == 0)
          {
            this.logonStep = 1;
            intCode = 230;
          }
          switch (this.logonStep)
          {
            case 0:
              // A 53x reply to USER (530, for example) ends the logon with a ProtocolException
              // carrying the server text.
              if (intCode / 10 == 53)
              {
                this.SetSecureMode(false);
                this.SetState(States.Disconnected);
                this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(strMessage);
                this.Session.OnConnected(this.LastError);
                if (this.ReceiveSignal != null)
                  this.ReceiveSignal.Set();
              }
              else if (intCode / 10 == 33)
              {
                // A 33x reply (331, for example) asks for a password; the state stays
                // LogonInProgress.
                this.SetState(States.LogonInProgress);
                this.SendCommand2("PASS " + this.Session.Password);
                this.logonStep++;
              }
              else
              {
                this.SetSecureMode(false);
                this.SetState(States.Disconnected);
                this.LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Invalid username or password reported by server.");
                this.Session.OnConnected(this.LastError);
                if (this.ReceiveSignal != null)
                  this.ReceiveSignal.Set();
              }
              return;
            case 1:
              // Only a 23x reply to PASS continues; PBSZ is sent a second time, now after login.
              if (intCode / 10 == 23)
              {
                SendCommand2("PBSZ 0");
                this.logonStep++;
              }
              else
              {
                this.SetSecureMode(false);
                this.SetState(States.Disconnected);
                this.LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Invalid username or password reported by server.");
                this.Session.OnConnected(this.LastError);
                if (this.ReceiveSignal != null)
                  this.ReceiveSignal.Set();
              }
              return;
            case 2:
              this.logonStep++;
              if (this.ProtectData)
                this.SendCommand2("PROT P");
              else
                this.SendCommand2("PROT C");
              return;
            case 3:
              // The reply to the second PROT is not checked; FEAT is sent whatever it was.
              this.logonStep++;
              this.SendCommand2("FEAT");
              return;
            case 4:
              this.logonStep++;
              {
                // The FEAT reply text is read line by line, with CRLF appended so the last line
                // ends. A feature counts only when a whole line equals UTF8 or CLNT, and reading
                // stops at the first empty line.
                LineReader objFtpString = new LineReader();
                objFtpString.Append(strMessage);
                objFtpString.Append("\r\n");
                //search the feature list for UTF8 and CLNT
                string strLine;
                do
                {
                  strLine = objFtpString.ReadLine();
                  if (strLine != null && strLine.Length > 0)
                  {
                    if (strLine == "UTF8")
                      this.UseUtf8 = true;
                    if (strLine == "CLNT")
                      this.SendClientName = true;
                  }
                } while (strLine != null && strLine.Length > 0);
              }
              // A synthetic 250 re-enters the method at step 5 without waiting on the server.
              this.HandleLogonReply(250);
              break;
            case 5:
              // Step 5 runs once per reply, and each flag is cleared as its command is sent, so
              // CLNT then OPTS UTF8 go out at most once each before the step advances.
              if (this.SendClientName)
              {
                this.SendClientName = false;
                this.SendCommand2("CLNT calnoNex.NET");
              }
              else if (this.UseUtf8)
              {
                this.UseUtf8 = false;
                this.SendCommand2("OPTS UTF8 ON");
              }
              else
              {
                this.logonStep++;
                // Re-entering with 250 reaches step 6 directly.
                this.HandleLogonReply(250);
              }
              break;
            case 6:
              this.logonStep++;
              this.SendCommand2("PWD");
              return;
            case 7:
              // From a 25x reply such as 257 "/pub" is current, the text between the first two
              // double quotes, here /pub, becomes the current directory. If either quote is
              // missing the directory stays as it was, and exceptions from the assignment are
              // ignored.
              if (intCode / 10 == 25)
              {
                int i = strMessage.IndexOf('"');
                if (i >= 0)
                {
                  int j = strMessage.IndexOf('"', i + 1);
                  if (j >= 0)
                  {
                    try
                    {
                      this.Session.CurrentDirectory = strMessage.Substring(i + 1, j - i - 1);
                    }
                    catch (System.Exception)
                    {
                    }
                  }
                }
              }
              // PWD ends the logon; OnConnected with null reports success and ReceiveSignal wakes
              // the waiting caller.
              this.SetState(States.Connected);
              this.Session.OnConnected((Exception)null);
              if (this.ReceiveSignal != null)
                this.ReceiveSignal.Set();
              return;
          }
          base.StartLogon();
          break;
        default:
          base.StartLogon();
          break;
      }
    }
    /// <summary>
    /// Returns exactly what the session's ValidateCertificate decides.
    /// </summary>
    bool ValidateServerCertificate(SslSocket objSender, X509Certificate objCert, String strFQDN, SslPolicyErrors objErrors)
    {
      if (!this.Session.ValidateCertificate(objCert, strFQDN, objErrors))
        return false;
      return true;
    }

    /// <summary>
    /// A certificate is offered only when both a certificate and a private key were imported; if
    /// attaching the key throws, the copy is still offered without it.
    /// </summary>
    void SelectClientCertificate(SslSocket objSender, ref X509Certificate2 objCert)
    {
      if (Certificate != null & PrivateKey != null)
      {
        objCert = new X509Certificate2(this.Certificate);
        try
        {
          objCert.PrivateKey = this.PrivateKey;
        }
        catch (System.Exception)
        {
        }
      }
    }

    /// <summary>
    /// Runs when a data socket's handshake completes. Outside Sending it starts the asynchronous
    /// receive; while Sending it marks the data channel connected and sends the first chunk if
    /// DataReady is also set. If the data socket is already gone, the sender is closed.
    /// </summary>
    void OnDataAuthenticated(SslSocket objSender, Exception objException)
    {
      if (this.DataSocket != null)
      {
        this.DataSocket.receivePaused = false;
        if (objException != null)
        {
          base.ReportError(500, objException.Message);
        }
        else if (this.State != States.Sending && this.CurrentState != States.Sending)
        {
          this.BeginAsyncTransfer(true);
        }
        else
        {
          this.DataConnected = true;
          if (this.DataConnected & this.DataReady)
          {
            this.SendNextChunk();
          }
        }
      }
      else
      {
        objSender.Close();
      }
    }

    /// <summary>
    /// On success, the synthetic 220 sends PBSZ before control receiving restarts; on failure the
    /// logon ends with the handshake's message.
    /// </summary>
    void OnControlAuthenticated(SslSocket objSender, Exception objException)
    {
      if (this.ControlSocket != null)
      {
        this.ControlSocket.receivePaused = false;
        if (objException == null)
        {
          this.HandleLogonReply(220);
          this.BeginControlReceive();
        }
        else
        {
          this.SetSecureMode(false);
          this.SetState(States.Disconnected);
          this.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(objException.Message);
          this.Session.OnConnected(this.LastError);
          if (this.ReceiveSignal != null)
            this.ReceiveSignal.Set();
        }
      }
    }

    /// <summary>
    /// Finishes accepting an incoming data connection under the ControlSocket lock and closes the
    /// listener; any failure is reported as a 500 error.
    /// </summary>
    internal override void OnDataAccepted(IAsyncResult objResult)
    {
      try
      {
        lock (this.ControlSocket)
        {
          this.DataSocket = new SecureDataStream();
          this.DataSocket.Mode = SecureDataStream.StreamMode.Accepted;
          if (this.PassiveListener != null)
          {
            this.DataSocket.EndAccept((SslSocket)this.PassiveListener, objResult);
            this.PassiveListener.Close();
            this.PassiveListener = null;
          }
        }
      }
      catch (Exception objException)
      {
        base.ReportError(500, objException.Message);
        return;
      }
      // With protection on, receiving is paused and the handlers are registered now, but
      // Authenticate runs only after the receive is queued.
      if (this.ProtectData) 
      {
        this.DataSocket.receivePaused = true;
        this.DataSocket.state = SslSocket.SecurityState.Faulted;
        this.DataSocket.AddAuthenticationCompleted(new SslSocket.AuthenticationCompletedHandler(this.OnDataAuthenticated));
        this.DataSocket.AddLocalCertificateSelection(new SslSocket.LocalCertificateSelectionHandler(this.SelectClientCertificate));
        // Only accepted sockets need targetHost set here, taken from the session's host name.
        this.DataSocket.targetHost = this.Session.GetHostName();
      }
      else this.DataConnected = true;
      if (!(this.State == States.Sending)) 
      {
        this.BeginDataReceive();
      }
      if (this.ProtectData) this.DataSocket.Authenticate();
    }
    /// <summary>
    /// Completes an outgoing data connection. The transfer command is sent before the TLS handshake
    /// starts, and then the calling thread blocks on TransferDone.
    /// </summary>
    internal override void OnDataConnected(IAsyncResult objResult)
    {
      try
      {
        this.DataSocket.EndConnect(objResult);
      }
      catch (Exception objEx)
      {
        base.ReportError(500, objEx.Message);
        return;
      }
      if (this.ProtectData)
      {
        this.DataSocket.receivePaused = true;
        this.DataSocket.state = SslSocket.SecurityState.Faulted;
        this.DataSocket.AddAuthenticationCompleted(new SslSocket.AuthenticationCompletedHandler(this.OnDataAuthenticated));
        this.DataSocket.AddLocalCertificateSelection(new SslSocket.LocalCertificateSelectionHandler(this.SelectClientCertificate));
      }
      else this.DataConnected = true;
      // Replaced on every connect, so SetSecureMode always releases the wait of the latest
      // connection.
      TransferDone = new ManualResetEvent(false);
      if (this.State == States.GettingDataChannel ||
          this.State == States.ConnectingDataChannel)
      {
        this.SendTransferCommand();
      }
      else if (this.State == States.CheckRemoteSize)
      {
        this.Throttle(150);
      }

      if (this.ProtectData)
      {
        try
        {
          // An ObjectDisposedException here means the socket was closed before the handshake; it
          // is reported as a 500 error.
          this.DataSocket.Authenticate();
        }
        catch (ObjectDisposedException)
        {
          base.ReportError(500, "Data connection was forcibly closed.");
          return;
        }
      }
      // Returns after 15000 ms or when SetSecureMode sets the event; which of the two happened is
      // not checked.
      TransferDone.WaitOne(15000, false);
    }

    /// <summary>
    /// Releases any thread blocked in OnDataConnected before the base changes the mode; exceptions
    /// from Set are ignored.
    /// </summary>
    internal override void SetSecureMode(bool objStatus)
    {
      try
      {
        if (TransferDone != null)
          TransferDone.Set();
      }
      catch (System.Exception)
      {
      }
      base.SetSecureMode(objStatus);
    }

    /// <summary>
    /// The certificate is tried as X509Certificate2 (whose own private key takes the place of
    /// objKey) and then as X509Certificate. The key is tried as an AsymmetricAlgorithm, then as an
    /// XML string loaded into DSA and then RSA. Failure throws InvalidSettingException.
    /// </summary>
    internal void ImportCertificate(Object objCert, Object objKey)
    {
      byte[] bytCertPublicKeyStructure = null;
      System.Exception objExp = null;
      try
      {
        X509Certificate2 tmpCert = (X509Certificate2)objCert;
        bytCertPublicKeyStructure = tmpCert.GetPublicKey();
        if (tmpCert.PrivateKey != null)
          objKey = tmpCert.PrivateKey;
        Certificate = tmpCert;
        PrivateKey = tmpCert.PrivateKey;
      }
      catch (Exception)
      {
        objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import certificate.");
      }
      if (objExp != null)
      {
        objExp = null;
        try
        {
          X509Certificate tmpCert = (X509Certificate)objCert;
          bytCertPublicKeyStructure = tmpCert.GetPublicKey();
          Certificate = tmpCert;
        }
        catch (Exception)
        {
          objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import certificate.");
        }
      }
      if(objExp == null)
      {
        try
        {
          AsymmetricAlgorithm objPrivKey = (AsymmetricAlgorithm)objKey;
          KeyLoader test = new KeyLoader();
          // ToXmlString(false) exports only public parameters, which KeyLoader checks against the
          // certificate's public key bytes.
          test.LoadFromXml(objPrivKey.ToXmlString(false));
          if (!test.VerifySignature(bytCertPublicKeyStructure))
            objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Private key does not match certificate.");
          // Any error in this block, a mismatch included, sends control to the XML-string attempt
          // below, which resets objExp.
          PrivateKey = objPrivKey;
        }
        catch (Exception)
        {
          objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import private key.");
        }
      }
      if (objExp != null)
      {
        try
        {
          objExp = null;
          KeyLoader test = new KeyLoader();
          test.LoadFromXml((string)objKey);
          if (!test.VerifySignature(bytCertPublicKeyStructure))
            objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Private key does not match certificate.");
          try
          {
            // DSA is tried first, and RSA is used only when DSA's FromXmlString throws.
            AsymmetricAlgorithm objPrivKey = DSA.Create();
            objPrivKey.FromXmlString((string)objKey);
            PrivateKey = objPrivKey;
          }
          catch (Exception)
          {
            //DSA didn't work... try RSA
            AsymmetricAlgorithm objPrivKey = RSA.Create();
            objPrivKey.FromXmlString((string)objKey);
            PrivateKey = objPrivKey;
          }
        }
        catch (Exception)
        {
          objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import private key.");
        }
      }
      // A failure on any path ends here; the fields already set are kept.
      if (objExp != null) throw objExp;
    }
  }
}
