/*
 * Runs FTP over implicit TLS: the control socket starts its TLS handshake as soon as TCP connects,
 * and the base logon runs only once that handshake succeeds. HandleLogonReply takes over only the
 * late LogonStage values, reading PWD and then sending PROT P. Every data socket, accepted or
 * connected, gets a handshake with the client certificate set by ImportDataCertificate.
 * SendTransferCommand builds the list and transfer commands, and TransferSignal holds
 * OnDataConnected for up to 15 seconds until SetSecureMode releases it.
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

  internal class SecureDataConnection : FtpProtocolHandler
  {
    /// <summary>
    /// Created per outgoing data connection in OnDataConnected and set by SetSecureMode to end its
    /// wait.
    /// </summary>
    internal ManualResetEvent TransferSignal;
    internal X509Certificate DataCertificate = null;
    internal AsymmetricAlgorithm DataPrivateKey = null;

    internal SecureDataConnection()
    {
    }

    /// <summary>
    /// Outside Sending a completed data handshake starts the asynchronous receive; while Sending it
    /// sends the first chunk once DataReady is also set.
    /// </summary>
    private void OnDataAuthenticated(SslSocket objSender, Exception objException)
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
    /// On success the base OnControlConnected runs with null, so the FTP exchange starts only over
    /// TLS; on failure the error is kept and secure mode is cleared.
    /// </summary>
    private void OnControlAuthenticated(SslSocket objSender, Exception objException)
    {
      this.ControlSocket.receivePaused = false;
      if (objException == null)
      {
        base.OnControlConnected(null);
      }
      else
      {
        this.LastError = objException;
        this.SetSecureMode(false);
      }
    }

    /// <summary>
    /// If EndConnect throws, the base handles the failed connect with the original result and no
    /// handshake starts; otherwise the socket enters Encrypting and begins TLS.
    /// </summary>
    internal override void OnControlConnected(IAsyncResult objResult)
    {
      this.Session.IdleCounter = 0;
      Exception objExc = null;
      try
      {
        this.ControlSocket.EndConnect(objResult);
      }
      catch (Exception objException)
      {
        objExc = objException;
        base.OnControlConnected(objResult);
      }
      if (objExc == null)
      {
        this.SetState(States.Encrypting);
        this.ControlSocket.receivePaused = true;
        this.ControlSocket.state = SslSocket.SecurityState.Faulted;
        this.ControlSocket.AddAuthenticationCompleted(new SslSocket.AuthenticationCompletedHandler(this.OnControlAuthenticated));
        this.ControlSocket.AddLocalCertificateSelection(new SslSocket.LocalCertificateSelectionHandler(this.SelectClientCertificate));
        this.ControlSocket.AddRemoteCertificateValidation(new SslSocket.RemoteCertificateValidationHandler(this.ValidateServerCertificate));
        // Receiving was paused and every handler registered beforehand, so the outcome reaches
        // OnControlAuthenticated.
        this.ControlSocket.Authenticate();
      }
    }

        bool ValidateServerCertificate(SslSocket objSender, X509Certificate objCert, String strFQDN, SslPolicyErrors objErrors)
        {
            if (!this.Session.ValidateCertificate(objCert, strFQDN, objErrors))
                return false;
            return true;
        }

        /// <summary>
        /// Supplies the imported data certificate only when a key is present; here an exception
        /// from attaching the key is not caught.
        /// </summary>
        void SelectClientCertificate(SslSocket objSender, ref X509Certificate2 objCert)
        {
            if (DataCertificate != null & DataPrivateKey != null)
            {
                objCert = new X509Certificate2(this.DataCertificate);
                objCert.PrivateKey = this.DataPrivateKey;
            }
        }

    /// <summary>
    /// Uses PassiveListener without a null check; if it is null, the resulting exception is caught
    /// and reported as a 500 error.
    /// </summary>
    internal override void OnDataAccepted(IAsyncResult objResult)
    {
      this.Session.IdleCounter = 0;
      try
      {
        lock (this.ControlSocket)
        {
          this.DataSocket = new SecureDataStream();
          this.DataSocket.Mode = SecureDataStream.StreamMode.Accepted;
          this.DataSocket.EndAccept((SslSocket)this.PassiveListener, objResult);
          this.PassiveListener.Close();
          this.PassiveListener = null;
        }
      }
      catch (Exception objException)
      {
        base.ReportError(500, objException.Message);
        return;
      }
      this.DataSocket.receivePaused = true;
      this.DataSocket.state = SslSocket.SecurityState.Faulted;
      this.DataSocket.AddAuthenticationCompleted(new SslSocket.AuthenticationCompletedHandler(this.OnDataAuthenticated));
      this.DataSocket.AddLocalCertificateSelection(new SslSocket.LocalCertificateSelectionHandler(this.SelectClientCertificate));
      // While Sending, the first chunk may go out before the handshake if DataConnected and
      // DataReady are already set.
      if (!(this.State == States.Sending)) 
      {
        this.BeginDataReceive();
      }
      else
      {
        if (this.DataConnected & this.DataReady)
          this.SendNextChunk();
      }
      if (this.DataSocket != null) this.DataSocket.Authenticate();
    }

    internal override void StartLogon()
    {
      HandleLogonReply(0);
    }

    /// <summary>
    /// Takes over only LogonInProgress with LogonStage above 2. Stages 3 and 4 read the reply here
    /// and then pass the code to the base; stage 5 reads PWD and sends PROT P, and stage 6 takes
    /// the PROT reply and completes the connection.
    /// </summary>
    internal override void HandleLogonReply(int intCode)
    {
      if (this.State == States.LogonInProgress && this.LogonStage > 2)
      {
        string strMessage = "";
        if (intCode == 0)
          intCode = this.ReadReply();
        if (intCode == 0) return;
        strMessage = this.ResponseText;
        this.ServerGreeting = strMessage;
        this.ResponseText = "";
        if (this.LogonStage == 5)
        {
          // From a 25x reply such as 257 "/pub", the text between the first two double quotes
          // becomes the current directory; without both quotes it stays unchanged.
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
          this.LogonStage++;
          this.SendCommand2("PROT P");
        }
        else if (this.LogonStage == 6)
        {
          this.LogonStage++;
          this.SetState(States.Connected);
          // The PROT P reply code is not checked; the connection counts as complete.
          this.Session.OnConnected((Exception)null);
          if (this.ReceiveSignal != null)
            this.ReceiveSignal.Set();
          return;
        }
      }
      // The code already read is passed on, so the base does not read the same reply again.
      base.HandleLogonReply(intCode);
    }

    /// <summary>
    /// Unlike the explicit variant, the handshake begins before the transfer command, and Sending
    /// also triggers the command.
    /// </summary>
    internal override void OnDataConnected(IAsyncResult objResult)
    {
      this.Session.IdleCounter = 0;
      try
      {
        this.DataSocket.EndConnect(objResult);
      }
      catch (Exception objEx)
      {
        base.ReportError(500, objEx.Message);
        return;
      }
      this.DataSocket.receivePaused = true;
      this.DataSocket.state = SslSocket.SecurityState.Faulted;
      this.DataSocket.AddAuthenticationCompleted(new SslSocket.AuthenticationCompletedHandler(this.OnDataAuthenticated));
      this.DataSocket.AddLocalCertificateSelection(new SslSocket.LocalCertificateSelectionHandler(this.SelectClientCertificate));
      TransferSignal = new ManualResetEvent(false);
      this.DataSocket.BeginAuthenticate();
      if (this.State == States.GettingDataChannel ||
          this.State == States.ConnectingDataChannel ||
          this.State == States.Sending)
      {
        this.SendTransferCommand();
      }
      else if (this.State == States.CheckRemoteSize)
      {
        this.Throttle(150);
      }
      // Blocks up to 15000 ms, or until SetSecureMode sets the signal.
      TransferSignal.WaitOne(15000, false);
    }

    internal override void SetSecureMode(bool objStatus)
    {
      try
      {
        if (TransferSignal != null)
          TransferSignal.Set();
      }
      catch (System.Exception)
      {
      }
      base.SetSecureMode(objStatus);
    }

    /// <summary>
    /// Follows the same steps as the explicit variant's import, but has no XML-string fallback for
    /// the key; any failure throws InvalidSettingException.
    /// </summary>
    internal void ImportDataCertificate(Object objCert, Object objKey)
    {
      byte[] bytCertPublicKeyStructure = null;
      Exception objExp = null;
      try
      {
        X509Certificate2 tmpCert = (X509Certificate2)objCert;
        bytCertPublicKeyStructure = tmpCert.GetPublicKey();
        if (tmpCert.PrivateKey != null)
          objKey = tmpCert.PrivateKey;
        DataCertificate = tmpCert;
        DataPrivateKey = tmpCert.PrivateKey;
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
          DataCertificate = tmpCert;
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
          test.LoadFromXml(objPrivKey.ToXmlString(false));
          if (!test.VerifySignature(bytCertPublicKeyStructure))
            objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Private key does not match certificate.");
          DataPrivateKey = objPrivKey;
        }
        catch (Exception)
        {
          objExp = new SolvaFen.Exceptions.FtpDLX.InvalidSettingException("Failed to import private key.");
        }
      }
      if (objExp != null) throw objExp;
    }

    /// <summary>
    /// State is first set from CurrentState. Listing sends NLST, or LIST plus the session's
    /// ListParameters, and can start the data receive before sending, then returns early. Receiving
    /// sends RETR and Sending sends APPE or STOR, each followed by CurrentName.
    /// </summary>
    internal override void SendTransferCommand()
    {
      string strCommand = "";
      this.SetState(this.CurrentState);
      switch (this.State)
      {
        case States.ListingDirectory:
          if (this.UseNlst)
            strCommand = "NLST";
          else
          {
            strCommand = "LIST";
            if (this.Session.ListParameters.Length > 0)
            {
              strCommand += " ";
              strCommand += this.Session.ListParameters;
            }
          }
          this.AwaitingDataReply = true;
          if (this.Session.StartDataBeforeList)
            this.BeginDataReceive();
          this.SendCommand2(strCommand);
          return;
        case States.Receiving:
          this.AwaitingDataReply = true;
          strCommand = "RETR";
          break;
        case States.Sending:
          if (this.Session.AppendMode)
            strCommand = "APPE";
          else
            strCommand = "STOR";
          break;
      }
      strCommand += " ";
      strCommand += this.CurrentName;
      this.SendCommand2(strCommand);
    }
  }
}
