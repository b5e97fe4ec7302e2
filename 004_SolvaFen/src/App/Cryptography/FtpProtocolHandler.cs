/*
 * Drives the client side of an FTP session over a control socket and a separate data socket, using
 * only asynchronous callbacks. The public operations (connect, list, upload, download, delete,
 * rename, attributes) only record CurrentState and send the first command. Every server reply
 * arrives in OnControlReceived, is cut into lines by ParseReplyLine and is routed by ProcessReply,
 * on the current State, to a handler that sends the next command. A typical transfer runs TYPE,
 * optional MODE Z, CWD, SIZE, PASV/EPSV or PORT/EPRT, optional REST, then RETR, STOR or LIST. A
 * transfer ends only when both the data channel has finished and the 226/250 reply has arrived;
 * the two are matched through dataComplete and transferReplyCode under a lock on the control
 * socket, and results go out through Session events and ReceiveSignal.
 */
using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Ssh.Core;

namespace App.Cryptography
{
	/// <summary>
	/// The fields below are touched by socket callbacks and by the idle and rate timers; the code
	/// locks Session, ControlSocket or Session.RateLock around the parts where these meet.
	/// </summary>
	internal class FtpProtocolHandler : ClientBase
	{
		/// <summary>
		/// Attribute request in progress; ProcessReply hands it back to ApplyAttributesReply with
		/// each SettingAttributes reply, so the remaining flag bits can be worked through.
		/// </summary>
		internal SftpSession.RemoteAttributes PendingAttributes;

		/// <summary>
		/// Fires once a second from Connect onward and drives the keep-alive NOOPs and the
		/// inactivity timeout in OnIdleTimer.
		/// </summary>
		protected System.Threading.Timer IdleTimer = null;
		internal System.IAsyncResult PendingSend = null;
		internal System.IAsyncResult PendingCommandSend = null;
		internal System.IAsyncResult PendingConnect = null;
		internal System.IAsyncResult PendingDataSend = null;
		internal System.IAsyncResult PendingFileSend = null;
		internal System.IAsyncResult PendingDataAccept = null;
		/// <summary>
		/// Remote directory and leaf name of the current operation. Several handlers split a path
		/// at its last '/' into these two, and rename stores other values in them.
		/// </summary>
		internal string CurrentDirectory = null;
		internal string CurrentName = null;
		internal string ServerGreeting = null;
		internal bool AccountSent = false;
		internal bool UseIPv6 = false;
		internal bool RateLimited = false;
		internal bool UseNlst = false;
		internal SolvaFen.Client.DirItem CurrentItem = null;
		/// <summary>
		/// Index of the next attribute query in ProcessFileInfoReply: 0 for SIZE or MLST, 1 for
		/// MDTM, 2 when no query is left.
		/// </summary>
		internal int ResponseStep = 0;
		/// <summary>
		/// Count of attribute queries answered with a non-2xx code; when it equals ResponseStep, no
		/// query succeeded.
		/// </summary>
		internal int FailedSteps = 0;
		/// <summary>
		/// Operation the handler is working toward (Receiving, Sending, ListingDirectory,
		/// RenamingFile), while State holds the protocol step being waited on; many handlers return
		/// to the operation with SetState(CurrentState).
		/// </summary>
		internal SolvaFen.Client.States CurrentState = SolvaFen.Client.States.Disconnected;
		internal FtpClientSession Session = null;
		/// <summary>
		/// Receive buffers for the control and data sockets; Connect replaces both with buffers of
		/// BufferSize bytes, or 32768 bytes when BufferSize is 0.
		/// </summary>
		private byte[] controlBuffer = new byte[65535];
		private byte[] dataBuffer = new byte[65535];
		/// <summary>
		/// Part of dataBuffer not yet consumed. dataOffset moves forward as rate limiting lets
		/// bytes through, and a new data receive starts only once it reaches dataLength.
		/// </summary>
		private int dataOffset = 0;
		private int dataLength = 0;
		internal ProxySocket ControlSocket = null;
		internal ProxySocket DataSocket = null;
		internal ProxySocket PassiveListener = null;
		/// <summary>
		/// Final transfer reply code (226 or 250), stored when it arrives before the data channel
		/// has ended so that ProcessReceivedData can replay it.
		/// </summary>
		private int transferReplyCode = 0;
		/// <summary>
		/// Set once the data channel has delivered or sent everything. A transfer finishes only
		/// after both this flag and the final reply are seen, whichever of the two comes second.
		/// </summary>
		private bool dataComplete = false;
		/// <summary>
		/// True once the transfer command has been issued; data that completes earlier is parked in
		/// deferredReceive instead of being processed.
		/// </summary>
		protected bool AwaitingDataReply = false;

		/// <summary>
		/// Receive completion that arrived while AwaitingDataReply was false; SendTransferCommand
		/// replays it on a new thread after sending the command.
		/// </summary>
		private System.IAsyncResult deferredReceive = null;

		/// <summary>
		/// An upload starts sending only when both flags hold: DataConnected after the data socket
		/// connects or is accepted, and DataReady after the 125 or 150 reply to STOR or APPE.
		/// </summary>
		internal bool DataConnected = false;
		internal bool DataReady = false;

		/// <summary>
		/// Collects raw control bytes until ParseReplyLine can cut complete reply lines from them.
		/// </summary>
		internal LineReader ResponseReader = null;
		/// <summary>
		/// Text of the current reply, with the code prefixes removed and the lines joined by CRLF;
		/// handlers copy it and clear it before the next reply.
		/// </summary>
		internal string ResponseText = "";
		internal string LastCommand = "";

		/// <summary>
		/// Code of the last reply line; continuation lines that do not start with a digit reuse it.
		/// </summary>
		internal int LastReplyCode = 0;
		/// <summary>
		/// Step of the logon after the greeting, in HandleLogonReply: 0 USER sent, 1 PASS sent, 2
		/// FEAT sent, 3 CLNT and OPTS, 4 PWD, 5 reading the PWD reply.
		/// </summary>
		internal int LogonStage = 0;

		/// <summary>
		/// Set when SIZE failed or returned a size that is not a number; Throttle then restarts
		/// from offset 0 and skips the resume shortcut.
		/// </summary>
		internal bool RestPositionInvalid = false;

		/// <summary>
		/// Set from FEAT; the logon clears it again once OPTS UTF8 ON has been sent.
		/// </summary>
		internal bool UseUtf8 = false;

		/// <summary>
		/// Set from FEAT; cleared once CLNT has been sent.
		/// </summary>
		internal bool SendClientName = false;

		/// <summary>
		/// When true, timestamps are set with MFMT instead of MDTM.
		/// </summary>
		internal bool UseMfmt = false;

		/// <summary>
		/// When true, ProcessFileInfoReply asks MLST for all facts at once and skips the MDTM step.
		/// </summary>
		internal bool UseMlst = false;
		/// <summary>
		/// Step of the MODE Z negotiation in ContinueCompressionSetup: 0 not tried, 1 MODE Z sent,
		/// 9 OPTS sent or ready to apply, 10 done; Connect sets it back to 0.
		/// </summary>
		private int compressionStep = 0;
		internal FtpProtocolHandler() : base()
		{
			ResponseReader = new LineReader();
		}

		/// <summary>
		/// Only drops references to the sockets, buffers, timer, reader and session. No socket,
		/// timer or stream is closed here; SetSecureMode(false) is the method that closes them.
		/// </summary>
		public override void Dispose()
		{
			if (ControlSocket != null) ControlSocket = null;

			if (DataSocket != null) DataSocket = null;

			if (PassiveListener != null) PassiveListener = null;

			controlBuffer = null;
			dataBuffer = null;

			IdleTimer = null;
			ResponseReader = null;

			PendingConnect = null;
			PendingCommandSend = null;

			Session = null;
		}

		/// <summary>
		/// Sends REST for a resumed transfer, or ends the transfer early when nothing is left to
		/// move. For a download the offset is BytesSent, and EndOffset is the remote size from
		/// SIZE. For an upload, BytesReceived becomes the local length and BytesSent the remote
		/// size. Example upload: a local file of 5000 bytes against a remote file of 2000 gives
		/// REST 2000, while a remote size of 5000 or more ends the upload with RaiseDone(0). The
		/// argument is not read.
		/// </summary>
		internal void Throttle(int h)
		{
			long y = EndOffset;
			// With an unusable remote size the comparison uses 0, so nothing counts as already
			// complete.
			if (RestPositionInvalid) y = 0;
			// The local copy already holds at least the remote size: the data channel is closed
			// and success is reported without sending RETR.
			if (Session.Resume && BytesSent >= y && CurrentState == SolvaFen.Client.States.Receiving && !RestPositionInvalid)
			{
				LastError = null;
				SetSecureMode(true);
				SetState(SolvaFen.Client.States.Connected);
				Session.RaiseDone(0, "");
				if (ReceiveSignal != null) ReceiveSignal.Set();
				return;
			}

			if (CurrentState == SolvaFen.Client.States.Sending)
			{
				try
				{
					if (DataStream != null)
						BytesReceived = DataStream.Length;
					else
					{
						// Opened with FileShare.ReadWrite, so a file that another writer still
						// holds open can still be measured.
						Stream s = File.Open(Session.LocalFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						s.Seek(0, SeekOrigin.End);
						BytesReceived = s.Length;
						s.Close();
					}
				}
				catch
				{
					// When the local file cannot be measured, the upload ends as done with code 0,
					// not as an error.
					SetSecureMode(true);
					SetState(SolvaFen.Client.States.Connected);
					LastError = null;

					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
					return;
				}

				// The remote file is already at least as long as the local one, e.g. 5000 bytes
				// remote against 5000 local.
				if (y >= BytesReceived)
				{
					//transfer complete
					SetSecureMode(true);
					SetState(SolvaFen.Client.States.Connected);
					LastError = null;

					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
					return;
				}

				// The upload resumes at the remote size.
				BytesSent = y;
			}

			string resp = "REST ";
			resp += BytesSent.ToString();

			// HandleRestReply gets the reply: 350 sends the transfer command, and 200 (which is
			// also the reply to PORT/EPRT) calls this method again.
			SetState(SolvaFen.Client.States.SettingRestPosition);

			SendCommand2(resp);
		}

		/// <summary>
		/// Asks for the remote size; HandleSizeReply takes a 213 reply as EndOffset and otherwise
		/// falls back to a full transfer.
		/// </summary>
		internal void ResetSendStream()
		{
			SetState(SolvaFen.Client.States.CheckRemoteSize);
			SendCommand2("SIZE " + CurrentName);
		}

		/// <summary>
		/// Removes a remote directory. For "/a/b" it sends CWD /a and keeps "b"; after the CWD
		/// reply, whatever its code, HandleRemoveDirectoryReply sends RMD b. A path without '/'
		/// goes straight to RMD.
		/// </summary>
		internal override void SendText(string str)
		{
			SetState(SolvaFen.Client.States.RemovingDirectory);

			int pos = str.LastIndexOf('/');
			if (pos >= 0)
			{ //directory has a parent
				CurrentDirectory = str.Substring(0, pos);
				CurrentName = str.Substring(pos + 1);

				// A path like "/b" leaves an empty parent, which is replaced by the root.
				if (CurrentDirectory.Length == 0)
					CurrentDirectory = "/";
			}
			else
			{
				CurrentDirectory = str;
				CurrentName = "";
			}

			if (CurrentName.Length > 0)
				SendCommand2("CWD " + CurrentDirectory);
			else
				SendCommand2("RMD " + CurrentDirectory);
		}

		/// <summary>
		/// Renames in two commands, RNFR then RNTO once RNFR gets 350 (HandleRenameReply). When the
		/// second argument contains '/', the handler first sends CWD to its parent;
		/// HandleChangeDirectoryReply then sends RNFR with that argument's leaf, kept in
		/// CurrentDirectory. RNTO always names the first argument, kept in CurrentName.
		/// </summary>
		internal override void Login(string oldname, string newname)
		{
			CurrentName = oldname;

			SetState(SolvaFen.Client.States.RenamingFile);

			int pos = newname.LastIndexOf('/');
			if (pos >= 0)
			{ //directory has a parent
				string dir = newname.Substring(0, pos);
				CurrentDirectory = newname.Substring(pos + 1);

				if (dir.Length == 0)
					dir = "/";

				// Set directly, without an event, because GetAddressFamily moves State to
				// ChangingDirectory at once, and HandleChangeDirectoryReply switches on
				// CurrentState.
				CurrentState = SolvaFen.Client.States.RenamingFile;
				GetAddressFamily(dir);
			}
			else
			{
				CurrentDirectory = "";
				CurrentName = oldname;

				SendCommand2("RNFR " + newname);
			}
		}

		/// <summary>
		/// Deletes a remote file; HandleCommandReply judges the DELE reply, and any 25x code counts
		/// as success.
		/// </summary>
		internal override void SendRequest(string str)
		{
			CurrentDirectory = "";
			CurrentName = str;

			SetState(SolvaFen.Client.States.RemovingFile);

			SendCommand2("DELE " + CurrentName);
		}

		internal override void Close()
		{
			throw new SolvaFen.Exceptions.FtpDLX.ProtocolException("ClearCommandChannel not supported in FTP protocol.");
		}

		/// <summary>
		/// Asks the server for a checksum. Example: MD5 of f with start 100 and length 200 sends
		/// XMD5 "f" 100 300, so the range is given as start and end. A negative start or length
		/// leaves the range out. HandleChecksumReply passes the text of a 25x reply to RaiseData as
		/// UTF-8 bytes.
		/// </summary>
		internal override void CheckIntegrity(SolvaFen.Client.IntegrityCheckTypes ict, string f, int start, int length)
		{
			CurrentDirectory = "";
			CurrentName = f;

			SetState(SolvaFen.Client.States.CalculatingRemoteCRC);

			string s = "";
			switch (ict)
			{
				case SolvaFen.Client.IntegrityCheckTypes.CRC:
					s = "XCRC";
					break;

				case SolvaFen.Client.IntegrityCheckTypes.MD5:
					s = "XMD5";
					break;

				case SolvaFen.Client.IntegrityCheckTypes.SHA1:
					s = "XSHA1";
					break;
			}

			s += " \"";
			s += f;
			s += "\"";

			if (start >= 0 && length >= 0)
			{
				s += " ";
				s += String.Format("{0:D} {1:D}", start, start + length);
			}

			SendCommand2(s);
		}

		/// <summary>
		/// Sends the string exactly as given on the control socket: no FilterCommand, no CRLF added
		/// and LastCommand left unchanged, so the caller must supply the line ending. Any reply
		/// then completes the operation with RaiseDone(0) in the Executing case of ProcessReply.
		/// </summary>
		internal override void ReportStatus(string s)
		{
			CurrentDirectory = "";
			CurrentName = "";

			SetState(SolvaFen.Client.States.Executing);

			byte[] b = Session.Listing.TextEncoding.GetBytes(s);

			PendingCommandSend = ControlSocket.BeginSend(b, 0, b.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnCommandSent), this);
		}

		/// <summary>
		/// Checks that a directory exists by sending CWD directly, bypassing SendCommand2.
		/// HandleCommandReply treats 25x as success and reports any other code through
		/// ReportError(int, string).
		/// </summary>
		internal override void ReportError(string d)
		{
			CurrentDirectory = "";
			CurrentName = "";

			SetState(SolvaFen.Client.States.CheckingDirectory);

			string s = "CWD " + d + "\r\n";

			byte[] b = Session.Listing.TextEncoding.GetBytes(s);

			PendingCommandSend = ControlSocket.BeginSend(b, 0, b.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnCommandSent), this);
		}

		/// <summary>
		/// Creates a remote directory with MKD. HandleCommandReply accepts only 25x codes, and the
		/// usual 257 passes because 257/10 is 25.
		/// </summary>
		internal override void SendCommand(string d)
		{
			CurrentDirectory = "";
			CurrentName = d;

			SetState(SolvaFen.Client.States.MakingDirectory);
			SendCommand2("MKD " + CurrentName);
		}

		internal override void SendPath(string f)
		{
			DataConnected = false;
			DataReady = false;
			CurrentDirectory = "";
			CurrentName = f;
			CurrentState = SolvaFen.Client.States.Sending;

			if (Session.TransferMode == SolvaFen.Client.TransferModes.AscII)
				SetTransferMode("A");
			else
				SetTransferMode("I");
		}

		/// <summary>
		/// Starts a fresh attribute query for Session.RemotePath. Passing code 0 to
		/// ProcessFileInfoReply means no reply is being handled yet, so it only sends the first
		/// query.
		/// </summary>
		internal override void Open()
		{
			CurrentItem = new SolvaFen.Client.DirItem();
			CurrentItem.Zone = Session.TimeZone;
			ResponseStep = 0;
			FailedSteps = 0;

			this.ProcessFileInfoReply(0);
		}

		/// <summary>
		/// Runs the attribute queries, one per reply. With a nonzero code it first stores the
		/// result for step ResponseStep and moves on, then sends the query for the new step; once
		/// no query is left, it reports. Example without MLST: the SIZE reply 213 "1024" sets Size,
		/// the MDTM reply sets the time, ResponseStep reaches 2, and the item goes to
		/// RaiseAttributes or, in SettingDate, onto the local file.
		/// </summary>
		internal void ProcessFileInfoReply(int resp)
		{
			string s = ResponseText;
			ResponseText = "";

			if (resp != 0)
			{
				if (resp / 100 == 2)
				{
					switch (ResponseStep)
					{
						case 0: //size
							if (UseMlst)
							{
								// Only the first line that contains ';' and that ParseFacts turns
								// into an item is used; setting line to null ends the loop.
								LineReader reader = new LineReader();
								reader.Append(s);
								string line;
								do
								{
									line = reader.ReadLine();

									if (line != null && line != "")
									{
										int pos = line.IndexOf(';');
										if (pos >= 0)
										{
											SolvaFen.Client.DirItemsCollection list = new SolvaFen.Client.DirItemsCollection();
											SolvaFen.Client.DirItem item = list.ParseFacts(line);

											CurrentItem = item;
											if (CurrentItem != null)
												line = null;
										}
									}
								}
								while (line != null && line != "");
							}
							else
							{
								// The SIZE reply text must be a plain number for Convert.ToInt64.
								CurrentItem.Size = Convert.ToInt64(s);
							}
							break;

						case 1: //date
							try
							{
								// The MDTM text is cut at fixed positions: a four-digit year, then
								// two digits each for month, day, hour, minute and second. A short
								// or malformed text leaves the time unchanged.
								CurrentItem.ModificationTime = new DateTime(
									Convert.ToInt32(s.Substring(0, 4)),
									Convert.ToInt32(s.Substring(4, 2)),
									Convert.ToInt32(s.Substring(6, 2)),
									Convert.ToInt32(s.Substring(8, 2)),
									Convert.ToInt32(s.Substring(10, 2)),
									Convert.ToInt32(s.Substring(12, 2)));
							}
							catch (Exception )
							{
							}
							break;
					}
				}
				else
					FailedSteps++;
				// Failed steps still move on, so one refused query does not stop the others.
				ResponseStep++;
			}

			string resp2 = "";

			switch (ResponseStep)
			{
				case 0: //size
					if (UseMlst)
					{
						resp2 = "MLST ";
					}
					else
					{
						resp2 = "SIZE ";
					}
					resp2 += Session.RemotePath;
					break;

				case 1: //date
					if (!UseMlst)
					{
						resp2 = "MDTM " + Session.RemotePath;
					}
					else
					{
						// MLST already supplied the date, so step 1 is skipped: ResponseStep is
						// advanced and the method re-entered with code 0, which sends nothing and
						// falls through to reporting.
						ResponseStep++;
						this.ProcessFileInfoReply(0);
						return;
					}
					break;
			}

			if (resp2.Length > 0)
			{
				// SettingDate is kept, so the final branch knows to apply the times to the
				// downloaded file.
				if (State != SolvaFen.Client.States.SettingDate)
					SetState(SolvaFen.Client.States.GettingAttributes);
				SendCommand2(resp2);
			}
			else
			{
				// Every query failed, e.g. SIZE 550 and MDTM 550 give FailedSteps 2, equal to
				// ResponseStep 2.
				if (FailedSteps == ResponseStep)
				{
					SetState(SolvaFen.Client.States.Connected);
					Session.RaiseDone(500, "Command failed");
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
				else
				{
					if (State == SolvaFen.Client.States.SettingDate)
					{
						// Applies the remote times to the local copy named by LocalDestination,
						// after a download with PreserveDates.
						System.IO.FileInfo fi = new FileInfo(Session.LocalDestination);
						fi.LastAccessTime = CurrentItem.AccessTime.ToLocalTime();
						fi.LastWriteTime = CurrentItem.ModificationTime.ToLocalTime();
					}
					else
					{
						CurrentItem.Zone = Session.TimeZone;
						Session.RaiseAttributes(CurrentItem);
					}
					SetState(SolvaFen.Client.States.Connected);
					Session.RaiseAttributesCompleted();
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
			}
		}

		internal override void ApplyEndpoint(SftpSession.RemoteAttributes x)
		{
			this.ApplyAttributesReply(x, 0);
		}

		/// <summary>
		/// Applies the requested attributes one flag at a time: bit 4 sends SITE CHMOD with
		/// Permissions, and bit 8 sends MFMT or MDTM with ModifiedTime. A 2xx reply clears that bit
		/// and re-enters with code 0 to send the next command; any other code ends with
		/// ReportError. Example with Flags 12: CHMOD goes first; on 200, Flags becomes 8 and the
		/// time is sent; on the next 2xx, Flags is 0 and RaiseAttributesCompleted fires.
		/// </summary>
		internal void ApplyAttributesReply(SftpSession.RemoteAttributes oa, int resp)
		{
			string s = ResponseText;
			ResponseText = "";

			string resp2 = "";

			if ((oa.Flags & 4) == 4)
			{
				if (resp != 0)
				{
					if (resp / 100 == 2)
					{
						oa.Flags -= 4;
						this.ApplyAttributesReply(oa, 0);
					}
					else
					{
						this.ReportError(resp, s);
					}
					return;
				}

				resp2 = "SITE CHMOD " + oa.Permissions.ToString() + " " + Session.RemotePath;
			}
			else if ((oa.Flags & 8) == 8)
			{
				if (resp != 0)
				{
					if (resp / 100 == 2)
					{
						oa.Flags -= 8;
						this.ApplyAttributesReply(oa, 0);
					}
					else
					{
						this.ReportError(resp, s);
					}
					return;
				}

				if (UseMfmt)
				{
					resp2 = "MFMT ";
				}
				else
				{
					resp2 = "MDTM ";
				}

				// ModifiedTime counts seconds after Session.UnixEpoch. With the local time-zone
				// setting the value is converted to local time before being formatted as a
				// four-digit year and two-digit month, day, hour, minute and second.
				DateTime dt = Session.UnixEpoch.AddSeconds(oa.ModifiedTime);
				if (Session.TimeZone == SolvaFen.Client.TimezonesEnum.ZoneLocal) dt = dt.ToLocalTime();

				resp2 += String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", dt.Year, dt.Month,
					dt.Day, dt.Hour, dt.Minute, dt.Second);
				resp2 = resp2 + " " + Session.RemotePath;
			}

			if (resp2.Length > 0)
			{
				// Saved so that ProcessReply can pass it back in together with the reply code.
				PendingAttributes = oa;
				SetState(SolvaFen.Client.States.SettingAttributes);
				SendCommand2(resp2);
			}
			else
			{
				SetState(SolvaFen.Client.States.Connected);
				Session.RaiseAttributesCompleted();
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
		}

		/// <summary>
		/// Starts a download; it mirrors SendPath but with CurrentState Receiving.
		/// RestPositionInvalid and AwaitingDataReply are reset so that a previous transfer leaves
		/// no trace. When a bandwidth limit is set, any old rate timer is thrown away and a new one
		/// ticks every 100 ms, with the allowance starting at one quantum.
		/// </summary>
		internal override void SendHeader(string str)
		{
			CurrentDirectory = "";
			CurrentName = str;
			CurrentState = SolvaFen.Client.States.Receiving;

			RestPositionInvalid = false;

			AwaitingDataReply = false;
			if (Session.GetBandwidthLimit() != 0)
			{
				if (Session.RateTimer != null)
				{
					Session.RateBytes = 0;
					Session.RateTimer.Change(-1, -1);
					Session.RateTimer.Dispose();
					Session.RateTimer = null;
				}
				this.RateLimited = false;
				Session.RateAllowance = Session.RateQuantum;

				Session.RateTimer = new System.Threading.Timer(OnRateTimer, this, 100, 100);
			}

			if (Session.TransferMode == SolvaFen.Client.TransferModes.AscII)
				SetTransferMode("A");
			else
				SetTransferMode("I");
		}

		/// <summary>
		/// Ends the current operation as a failure. It keeps the control connection, drops the data
		/// channel and any unread reply bytes, and reports the code and text through RaiseDone.
		/// Locking Session serialises this with the idle-timer callback; exceptions, e.g. after
		/// Dispose, are swallowed.
		/// </summary>
		internal void ReportError(int h, string w)
		{
			try
			{
				FtpClientSession session = this.Session;
				if (session != null)
				{
					lock (session)
					{
						ResponseReader.Clear();
						LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(w);
						SetSecureMode(true);
						SetState(SolvaFen.Client.States.Connected);

						session.RaiseDone(h, w);
						if (ReceiveSignal != null) ReceiveSignal.Set();
					}
				}
			}
			catch (Exception )
			{
			}
		}

		/// <summary>
		/// Sends LIST/NLST, RETR or STOR/APPE once the data channel is set up, after returning
		/// State to CurrentState. In passive mode the data socket is already connected, so
		/// receiving on it starts before the command goes out; in active mode OnDataAccepted starts
		/// it. After the send, a data completion parked in deferredReceive is replayed on a new
		/// thread.
		/// </summary>
		internal virtual void SendTransferCommand()
		{
			string s = "";

			// The step we came from decides whether a resumed FTPSimplicit transfer still needs
			// REST first.
			SolvaFen.Client.States previous = State;
			SetState(CurrentState);

			switch (State)
			{
				case SolvaFen.Client.States.ListingDirectory:
					if (this.UseNlst) s = "NLST";
					else
					{
						s = "LIST";
						// ListArguments are added after LIST, never after NLST.
						if (Session.ListArguments.Length > 0)
						{
							s += " ";
							s += Session.ListArguments;
						}
					}

					this.AwaitingDataReply = true;
					if (Session.Passive) BeginDataReceive();
					SendCommand2(s);
					return;

				case SolvaFen.Client.States.Receiving:
					// A resumed FTPSimplicit transfer goes through Throttle to send REST first.
					// HandleRestReply's 350 then brings the handler back here, and previous is no
					// longer GettingDataChannel.
					if (previous == SolvaFen.Client.States.GettingDataChannel
						&& Session.Resume
						&& Session.GetProtocol() == SolvaFen.Client.Protocols.FTPSimplicit)
					{
						Throttle(150);
						return;
					}

					s = "RETR";

					this.AwaitingDataReply = true;
					if (Session.Passive) BeginDataReceive();
					break;

				case SolvaFen.Client.States.Sending:
					if (previous == SolvaFen.Client.States.GettingDataChannel
						&& Session.Resume
						&& Session.GetProtocol() == SolvaFen.Client.Protocols.FTPSimplicit)
					{
						Throttle(150);
						return;
					}

					if (Session.AppendMode)
						s = "APPE";
					else
						s = "STOR";
					break;
			}

			s += " ";
			// CurrentName is the leaf left after a CWD split, or the whole path when no split was
			// made.
			s += CurrentName;

			SendCommand2(s);

			if (this.deferredReceive != null)
			{
				SolvaFen.Client.Ftp.Debug.Log.WriteEntry("Forcing DataReceive event\r\n");

				Thread thx = new Thread(
					new System.Threading.ThreadStart(this.ForceDataReceive));
				thx.Start();
			}
		}

		/// <summary>
		/// Handles the PASV or EPSV reply. Any earlier data socket is closed, the address is
		/// parsed, and a new data socket connects to it and calls OnDataConnected when done. Only
		/// 22x codes are accepted. With IgnorePassiveAddress the host given by the server is
		/// replaced by Session.HostAddress, and only the port is kept.
		/// </summary>
		internal void HandlePassiveReply(int h, string w)
		{
			if (DataSocket != null)
			{
				if (Session.RateTimer != null)
				{
					Session.RateBytes = 0;
					Session.RateTimer.Change(-1, -1);
					Session.RateTimer.Dispose();
					Session.RateTimer = null;
				}
				DataSocket.Close();
				DataSocket = null;
			}

			if ((h / 10) != 22)
			{
				this.ReportError(h, w);
			}
			else
			{
				string host;
				int port;

				if (UseIPv6)
				{
					//229 ext mode
					int pos = w.IndexOf('(');
					string s1 = w;
					if (pos >= 0)
					{
						int end = w.IndexOf(')', pos + 1);
						if (end > 0)
						{
							s1 = w.Substring(pos + 1, end - pos - 1);
						}
					}
					else
					{
						this.ReportError(h, w);
						return;
					}

					string[] parts = s1.Split('|');
					if (parts.Length < 3)
					{
						this.ReportError(h, w);
						return;
					}

					if (parts[0].Length == 0)
					{
						IPEndPoint ipe = (IPEndPoint)ControlSocket.socket.RemoteEndPoint;
						byte[] addr = ipe.Address.GetAddressBytes();

						if (addr.Length < 16)
						{
							this.ReportError(h, w);
							return;
						}

						host = ipe.Address.ToString();
					}
					else
					{
						this.ReportError(h, w);
						return;
					}

					port = Convert.ToUInt16(parts[3]);
				}
				else
				{
					//227 psv
					int pos = w.IndexOf('(');
					// PASV reply, e.g. "(h1,h2,h3,h4,19,137)": the first four numbers form the
					// dotted host, and the port is 19*256+137 = 5001.
					string s1 = w;
					if (pos >= 0)
					{
						int end = w.IndexOf(')', pos + 1);
						if (end > 0)
						{
							s1 = w.Substring(pos + 1, end - pos - 1);
						}
					}
					else
					{
                        // Replies without parentheses are parsed from their first digit onward.
                        char[] digs = new char[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' };
                        pos = w.IndexOfAny(digs);
                        s1 = s1.Substring(pos);
					}

					string[] parts = s1.Split(',');
					if (parts.Length == 6)
					{
						host = parts[0] + "." + parts[1] + "." + parts[2] + "." + parts[3];
						port = (Convert.ToInt16(parts[4]) * 256) + Convert.ToInt16(parts[5]);
					}
					else
					{
						this.ReportError(h, w);
						return;
					}
				}

				ProxySocket x;
				if (UseIPv6)
					x = new ProxySocket(System.Net.Sockets.AddressFamily.InterNetworkV6,
					System.Net.Sockets.SocketType.Stream,
					System.Net.Sockets.ProtocolType.Tcp);
				else
					x = new ProxySocket(System.Net.Sockets.AddressFamily.InterNetwork,
						System.Net.Sockets.SocketType.Stream,
						System.Net.Sockets.ProtocolType.Tcp);
				x.sslProtocols = Session.SslProtocols;
				x.targetHost = Session.GetHostname();
				this.dataComplete = false;
				this.transferReplyCode = 0;
				// Proxy settings are copied to the data socket only for IPv4.
				if (!UseIPv6)
				{
					x.proxyType = Session.ProxyType;
					x.proxyHost = Session.ProxyHostname;
					x.proxyUser = Session.ProxyLogin;
					x.proxyPassword = Session.ProxyPassword;
					x.proxyPort = Session.ProxyPort;
				}
				DataSocket = x;

				// With resume, the connect callback sees CheckRemoteSize and calls Throttle to
				// send REST, instead of sending the transfer command directly.
				switch (CurrentState)
				{
					case SolvaFen.Client.States.Receiving:
					case SolvaFen.Client.States.Sending:
						if (Session.Resume)
						{
							SetState(SolvaFen.Client.States.CheckRemoteSize);
						}
						break;
				}

				if (!Session.IgnorePassiveAddress)
					PendingDataAccept = x.BeginConnectHost(host, port, new AsyncCallback(this.OnDataConnected), this);
				else
					PendingDataAccept = x.BeginConnectHost(Session.HostAddress, port, new AsyncCallback(this.OnDataConnected), this);
				x = null;
			}
		}

		/// <summary>
		/// Sets up the data channel after closing any earlier one. Passive mode sends PASV (EPSV
		/// for IPv6) and waits in GettingDataChannel. Active mode listens on the control
		/// connection's local address with a port chosen by the system, arms the accept callback,
		/// then sends PORT or EPRT with that address and port.
		/// </summary>
		internal void OpenDataChannel()
		{
			//clean and init transfer channel
			if (DataSocket != null)
			{
				if (Session.RateTimer != null)
				{
					Session.RateBytes = 0;
					Session.RateTimer.Change(-1, -1);
					Session.RateTimer.Dispose();
					Session.RateTimer = null;
				}
				DataSocket.Close();
				DataSocket = null;
			}

			if (Session.Passive)
			{
				this.deferredReceive = null;
				this.AwaitingDataReply = false;

				string s;
				if (UseIPv6)
					s = "EPSV";
				else
					s = "PASV";

				SetState(SolvaFen.Client.States.GettingDataChannel);
				SendCommand2(s);
				return;
			}

			if (UseIPv6)
				PassiveListener = new ProxySocket(System.Net.Sockets.AddressFamily.InterNetworkV6,
				System.Net.Sockets.SocketType.Stream,
				System.Net.Sockets.ProtocolType.Tcp);
			else
				PassiveListener = new ProxySocket(System.Net.Sockets.AddressFamily.InterNetwork,
				System.Net.Sockets.SocketType.Stream,
				System.Net.Sockets.ProtocolType.Tcp);

			PassiveListener.sslProtocols = Session.SslProtocols;
			PassiveListener.targetHost = Session.GetHostname();
			this.dataComplete = false;
			this.transferReplyCode = 0;

			IPEndPoint ipe = (IPEndPoint)ControlSocket.LocalEndPoint();
			// Port 0 lets the system pick a free port; the bound endpoint is read back to learn
			// which one.
			ipe.Port = 0;

			try
			{
				PassiveListener.Bind(ipe);
				ipe = (IPEndPoint)PassiveListener.LocalEndPoint();

				// A backlog of one is enough, because OnDataAccepted closes the listener after its
				// single connection.
				PassiveListener.Listen(1);
				PendingDataAccept = PassiveListener.BeginAccept(new System.AsyncCallback(this.OnDataAccepted), this);

				string s;
				if (UseIPv6)
				{
					byte[] addr = ipe.Address.GetAddressBytes();

					// EPRT uses address family 2 and writes the 16 address bytes as eight
					// colon-separated groups of four hex digits.
					string x = String.Format("{0:x2}{1:x2}:{2:x2}{3:x2}:{4:x2}{5:x2}:{6:x2}{7:x2}:{8:x2}{9:x2}:{10:x2}{11:x2}:{12:x2}{13:x2}:{14:x2}{15:x2}",
						addr[0], addr[1], addr[2], addr[3], addr[4], addr[5], addr[6], addr[7], addr[8], addr[9],
						addr[10], addr[11], addr[12], addr[13], addr[14], addr[15]);

					s = "EPRT |2|" + x + "|" + ipe.Port + "|";
				}
				else
				{
					// PORT sends the four address bytes, then the port split into high and low
					// byte, e.g. port 5001 gives 19,137.
					byte[] addr = ipe.Address.GetAddressBytes();
					s = String.Format("PORT {0},{1},{2},{3},{4},{5}",
						addr[0], addr[1], addr[2], addr[3], (ipe.Port / 256), (ipe.Port % 256));
				}

				this.deferredReceive = null;
				this.AwaitingDataReply = false;
				// With resume, the PORT reply is handled as a REST step: HandleRestReply's 200
				// branch calls Throttle, which sends REST. Otherwise the 200 reaches the
				// Receiving, Sending or listing handler, which calls SendTransferCommand.
				if (Session.Resume && CurrentState != SolvaFen.Client.States.ListingDirectory)
					SetState(SolvaFen.Client.States.SettingRestPosition);
				else
					SetState(CurrentState);

				SendCommand2(s);
			}
			catch (Exception ex)
			{
				// A failure to bind or listen ends the operation with code 500.
				ReportError(500, ex.Message);
			}
		}

		/// <summary>
		/// Sends CWD d; HandleChangeDirectoryReply handles the reply.
		/// </summary>
		internal void GetAddressFamily(string d)
		{
			SetState(SolvaFen.Client.States.ChangingDirectory);
			SendCommand2("CWD " + d);
		}

		/// <summary>
		/// Sends TYPE; HandleTransferModeReply fails the operation on a non-2xx reply and otherwise
		/// continues with ContinueCompressionSetup.
		/// </summary>
		internal void SetTransferMode(string s)
		{
			SetState(SolvaFen.Client.States.SettingTransferMode);
			SendCommand2("TYPE " + s);
		}

		/// <summary>
		/// Starts a listing of d, with NLST when isFilesOnly is set and LIST otherwise; listings
		/// always use TYPE A.
		/// </summary>
		internal override void Authenticate(bool isFilesOnly, string d)
		{
			AwaitingDataReply = false;
			CurrentDirectory = "";
			CurrentName = d;
			UseNlst = isFilesOnly;
			CurrentState = SolvaFen.Client.States.ListingDirectory;
			SetTransferMode("A");
		}

		/// <summary>
		/// Sends ABOR and drops the data channel at once, without waiting. The reply arrives in the
		/// Aborting state and is reported as 551.
		/// </summary>
		internal override void Reset()
		{
			SetState(SolvaFen.Client.States.Aborting);
			SendCommand2("ABOR");
			SetSecureMode(true);
		}

		/// <summary>
		/// Tears down the data side: the listener, the data socket with its rate timer, and the
		/// local stream, which is closed only when IsBusy is false but dereferenced either way.
		/// With false it also closes the control socket, reports the disconnection once, stops the
		/// idle timer and drops the reply reader; OnControlReceived then stops at its null check.
		/// </summary>
		internal override void SetSecureMode(bool b)
		{
			AwaitingDataReply = false;

			DataConnected = DataReady = false;
			if (PassiveListener != null)
			{
				PassiveListener.Close();
				PassiveListener = null;
			}

			if (DataSocket != null)
			{
				if (Session.RateTimer != null)
				{
					Session.RateBytes = 0;
					Session.RateTimer.Change(-1, -1);
					Session.RateTimer.Dispose();
					Session.RateTimer = null;
				}
				DataSocket.Close();
				DataSocket = null;
			}

			if (DataStream != null)
			{
				if (!IsBusy) DataStream.Close();
				DataStream = null;
			}

			if (!b)
			{
				if (ControlSocket != null)
				{
					ControlSocket.Close();
					ControlSocket = null;

					SetState(SolvaFen.Client.States.Disconnected);
					Session.RaiseDisconnected(LastError);
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
				CancelTimeoutTimer();

				ResponseReader = null;
			}
		}

		/// <summary>
		/// Sends one command line. Session.FilterCommand may rewrite the command, or empty it to
		/// suppress it. CR and LF are removed so a value cannot turn into two command lines. The
		/// result is kept in LastCommand for logging and reply events, and CRLF is added before
		/// encoding with the listing encoding, which becomes UTF-8 after FEAT lists it.
		/// </summary>
		internal void SendCommand2(string resp)
		{
			Session.FilterCommand(ref resp);
			if (resp.Length == 0) return;

			resp = resp.Replace("\r", "").Replace("\n", "");
			LastCommand = resp;
			resp += "\r\n";

			byte[] b = Session.Listing.TextEncoding.GetBytes(resp);
			PendingCommandSend = ControlSocket.BeginSend(b, 0, b.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnCommandSent), this);
		}

		/// <summary>
		/// Turns the three ASCII digits at the reader position into a number, e.g. '2','2','6'
		/// gives 2*100+2*10+6 = 226. The digits are not consumed; an index error gives 0.
		/// </summary>
		internal int ReadReplyCode()
		{
			try
			{
				return (ResponseReader.Buffer[ResponseReader.Offset + 0] - 48) * 100
					+ (ResponseReader.Buffer[ResponseReader.Offset + 1] - 48) * 10
					+ (ResponseReader.Buffer[ResponseReader.Offset + 2] - 48);
			}
			catch (Exception )
			{
				return 0;
			}
		}

		/// <summary>
		/// Parses one complete reply and logs it with PASS and ACCT arguments masked. A 200 that
		/// arrives while keep-alive NOOPs are outstanding is taken as a NOOP answer: the counter
		/// drops and the next reply is parsed, so the waiting handler never sees it. Returns 0 when
		/// no complete reply is buffered.
		/// </summary>
		internal int ReadReply()
		{
			int resp = 0;

			do
			{
				resp = ParseReplyLine();

				if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled)
				{
					string command = LastCommand;
					if (command != null
						&& (command.StartsWith("PASS ", StringComparison.Ordinal) || command.StartsWith("ACCT ", StringComparison.Ordinal)))
						command = command.Substring(0, 5) + "****";
					SolvaFen.Client.Ftp.Debug.Log.WriteEntry(command + " " + resp.ToString() + " " + ResponseText + "\r\n");
				}

				if (Session.PendingNoops > 0 && resp == 200)
				{
					lock (Session)
					{
						Session.PendingNoops--;
					}
				}
				else
				{
					break;
				}
			}
			while (true);

			return resp;
		}

		/// <summary>
		/// Consumes reply lines until the last line of a reply is read, adding each line's text to
		/// ResponseText. A line is final when it starts with a byte in the digit range and has a
		/// space at index 3, as in "226 Done"; "226-" lines and lines that do not start with a
		/// digit continue the reply. The final code goes through Session.FilterReply before
		/// RaiseReply. Returns 0 when fewer than three bytes or no full line is buffered, leaving
		/// the rest for the next receive.
		/// </summary>
		internal int ParseReplyLine()
		{
			bool b = false;
			if (ResponseReader.Available() >= 3)
			{
				// Bytes 48 to 58 are '0' through ':'; anything else is treated as a continuation
				// line and takes LastReplyCode.
				if (ResponseReader.Buffer[ResponseReader.Offset + 0] >= 48 && ResponseReader.Buffer[ResponseReader.Offset + 0] < 59) b = true;
			}
			else
				return 0;

			int resp = 0;
			if (b) resp = ReadReplyCode();
			else resp = LastReplyCode;

			while (resp > 0)
			{
				LastReplyCode = resp;
				bool lastcode = false;

				if (ResponseReader.Available() >= 3 && ResponseReader.Buffer[ResponseReader.Offset + 3] == (byte)' ')
				{
					lastcode = true;
				}
				else
				{
					lastcode = false;
				}

				if (ResponseReader.Buffer[ResponseReader.Offset + 0] < 48 || ResponseReader.Buffer[ResponseReader.Offset + 0] >= 59) lastcode = false;

				string s = ResponseReader.ReadLine();
				if (s != null)
				{
					if (ResponseText.Length > 0) ResponseText += "\r\n";

					// Lines that start with the code lose their first four characters ("226 " or
					// "226-"); lines that start with a space lose only that space.
					if (s.Length > 0 && s.Substring(0, 1) != " ")
					{
						if (s.Length >= 4)
							ResponseText += s.Substring(4);
					}
					else
					{
						if (s.Length >= 1)
							ResponseText += s.Substring(1);
					}

					if (lastcode)
					{
						Session.FilterReply(ref LastCommand, ref resp, ref ResponseText);
						LastReplyCode = resp;
						Session.RaiseReply(LastCommand, resp, ResponseText);
						return resp;
					}
				}
				else
					return 0;
			}

			return resp;
		}

		internal virtual void StartLogon()
		{
			this.HandleLogonReply(0);
		}

		/// <summary>
		/// State machine for the greeting, an optional FTP-proxy login and the user logon. Called
		/// with 0, it reads the reply itself and returns when none is complete. Called with 250, it
		/// continues without reading; stages 2 and 3 use this to chain steps that need no server
		/// reply. Every failure closes the connection and is reported through RaiseConnected.
		/// </summary>
		internal virtual void HandleLogonReply(int h)
		{
			string resp = "";

			switch (State)
			{
				case SolvaFen.Client.States.Connecting:
				case SolvaFen.Client.States.Encrypting:
					if (h == 0)
						h = ReadReply();

					if (h == 0)
						return;

					resp = ResponseText;
					ServerGreeting = resp;
					ResponseText = "";

					// Any greeting other than 220 fails the connect.
					if (h != 220)
					{
						LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(resp);
						SetSecureMode(false);
						SetState(SolvaFen.Client.States.Disconnected);
						Session.RaiseConnected(LastError);
						if (ReceiveSignal != null) ReceiveSignal.Set();
					}
					else
					{
						SetState(SolvaFen.Client.States.LogonInProgress);
						SendCommand2("USER " + Session.Username);
					}
					break;

				case SolvaFen.Client.States.ProxyConnecting:
					if (h == 0)
						h = ReadReply();

					if (h == 0)
						return;

					// Proxy login comes first: USER, then PASS, with the proxy's credentials. Each
					// is cleared once sent, so the next reply moves on to the next step.
					if (ControlSocket.proxyUser.Length > 0)
					{
						//user
						string x = "USER ";
						x += ControlSocket.proxyUser;

						ControlSocket.proxyUser = "";
						SendCommand2(x);
					}
					else if (ControlSocket.proxyPassword.Length > 0)
					{
						//pass
						string x = "PASS ";
						x += ControlSocket.proxyPassword;

						ControlSocket.proxyPassword = "";
						SendCommand2(x);
					}
					else
					{
						// Then the target is named. OPEN or SITE host, with ":port" only when the
						// port is not 21, goes back to Connecting so the target's greeting is
						// handled. USER user@host goes straight to the password stage.
						switch (Session.ProxyType)
						{
							case SolvaFen.Net.Sockets.ProxyTypes.ProxyFTPOpen:
								{
									string x = "OPEN ";
									x += Session.GetHostname();
									if (Session.GetPort() != 21)
									{
										x += ":";
										x += Session.GetPort().ToString();
									}

									SetState(SolvaFen.Client.States.Connecting);
									SendCommand2(x);

									break;
								}

							case SolvaFen.Net.Sockets.ProxyTypes.ProxyFTPSite:
								{
									string x = "SITE ";
									x += Session.GetHostname();
									if (Session.GetPort() != 21)
									{
										x += ":";
										x += Session.GetPort().ToString();
									}

									SetState(SolvaFen.Client.States.Connecting);
									SendCommand2(x);

									break;
								}

							case SolvaFen.Net.Sockets.ProxyTypes.ProxyFTPUser:
								{
									string x = "USER ";
									x += Session.GetUsername();
									x += "@";
									x += Session.GetHostname();

									SetState(SolvaFen.Client.States.LogonInProgress);
									SendCommand2(x);

									break;
								}
						}
					}
					ResponseReader.Clear();
					break;

				case SolvaFen.Client.States.LogonInProgress:
					if (h == 0)
						h = ReadReply();

					if (h == 0)
						return;

					resp = ResponseText; ResponseText = "";

					// A 23x right after USER means no password is needed; jumping to stage 1 with
					// 230 sends FEAT next.
					if ((h / 10) == 23 && LogonStage == 0)
					{
						LogonStage = 1;
						h = 230;
						//continue with next case
					}

					switch (LogonStage)
					{
						case 0:
							// A 53x reply to USER, e.g. 530, fails the logon.
							if (h / 10 == 53)
							{
								//1st PASS
								LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(resp);
								SetSecureMode(false);
								SetState(SolvaFen.Client.States.Disconnected);
								Session.RaiseConnected(LastError);
								if (ReceiveSignal != null) ReceiveSignal.Set();
							}
							else if (h / 10 == 33)
							{
								// A 33x reply that contains "otp-" carries a one-time-password
								// challenge. The text from "otp-" up to the third space after it,
								// e.g. "otp-md5 99 seed" out of "otp-md5 99 seed ext", goes to
								// OtpCalculator with the password, and the computed value is sent
								// as PASS. With fewer spaces, or a failed calculation, the logon
								// fails.
								if (resp.IndexOf("otp-") > -1)
								{
									bool matched = false;

									int pos = resp.IndexOf("otp-");
									int end = resp.IndexOf(' ', pos);
									if (end > -1)
									{
										end = resp.IndexOf(' ', end + 1);
										if (end > -1)
										{
											end = resp.IndexOf(' ', end + 1);

											if (end > -1)
											{
												OtpCalculator key = new OtpCalculator();

												string s = resp.Substring(pos, (end - pos));
												string otp = "";
												if (key.Calculate(s, Session.Password, ref otp) == 0)
												{
													SetState(SolvaFen.Client.States.LogonInProgress);
													SendCommand2("PASS " + otp);
													LogonStage++;
													matched = true;
												}
											}
										}
									}

									if (!matched)
									{
										LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Invalid username or password reported by server.");
										SetSecureMode(false);
										SetState(SolvaFen.Client.States.Disconnected);
										Session.RaiseConnected(LastError);
										if (ReceiveSignal != null) ReceiveSignal.Set();
									}
								}
								else
								{
									SetState(SolvaFen.Client.States.LogonInProgress);
									SendCommand2("PASS " + Session.Password);
									LogonStage++;
								}
							}
							else
							{
								LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Invalid username or password reported by server.");
								SetSecureMode(false);
								SetState(SolvaFen.Client.States.Disconnected);
								Session.RaiseConnected(LastError);
								if (ReceiveSignal != null) ReceiveSignal.Set();
							}

							break;

						case 1:
							// A 33x reply to PASS asks for an account. ACCT is sent once if an
							// Account is set; a second 33x, or an empty Account, fails the logon.
							if (!this.AccountSent && (h / 10) == 33)
							{
								if (Session.Account.Length == 0)
								{
									LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Invalid username or password reported by server.");
									SetSecureMode(false);
									SetState(SolvaFen.Client.States.Disconnected);
									Session.RaiseConnected(LastError);
									if (ReceiveSignal != null) ReceiveSignal.Set();
								}
								else
								{
									this.AccountSent = true;
									SendCommand2("ACCT " + Session.Account);
								}
							}
							else if ((h / 10) == 23)
							{
								// Logged in: ask which features the server supports.
								SendCommand2("FEAT");
								LogonStage++;
							}
							else
							{
								LastError = new SolvaFen.Exceptions.FtpDLX.AuthorizationException("Invalid username or password reported by server.");
								SetSecureMode(false);
								SetState(SolvaFen.Client.States.Disconnected);
								Session.RaiseConnected(LastError);
								if (ReceiveSignal != null) ReceiveSignal.Set();
							}

							break;

						case 2:
							LogonStage++;

							// ParseReplyLine has already removed the leading space of each FEAT
							// line, so exact matches such as "UTF8" work. The added CRLF completes
							// the last line for ReadLine.
							bool foundmode = false;
							LineReader reader = new LineReader();
							reader.Append(resp);
							reader.Append("\r\n");
							string line;
							do
							{
								line = reader.ReadLine();

								if (line != null && line.Length > 0)
								{
									if (line == "UTF8")
									{
										// UTF-8 is switched on unless the greeting contains a
										// particular server name after its first character.
										if (ServerGreeting.IndexOf("WS_FTP") < 1)
										{
											Session.Listing.TextEncoding = Encoding.UTF8;
											UseUtf8 = true;
										}
									}

									if (line == "CLNT") SendClientName = true;

									if (line == "MFMT") UseMfmt = true;

									if (line.IndexOf("MLST") >= 0) UseMlst = true;

									if (line.IndexOf("MODE Z") >= 0)
									{
										foundmode = true;
									}

									if (line == "MFMT") UseMfmt = true;
								}
							}
							while (line != null && line.Length > 0);

							// When FEAT does not list MODE Z, MaxRetries is set to zero.
							// ContinueCompressionSetup sends that value as the MODE Z level, so
							// with zero MODE Z is never tried.
							if (!foundmode)
								MaxRetries = 0;

							// Goes on to stage 3 without waiting, because LogonStage has already
							// been advanced.
							HandleLogonReply(250);
							break;

						case 3:
							// Stage 3 is entered once per reply: CLNT first if the server listed
							// it, then OPTS UTF8 ON if listed. Each flag is cleared before its
							// command so the next reply moves on, and once neither is left stage 4
							// runs at once.
							if (SendClientName)
							{
								SendClientName = false;
								SendCommand2("CLNT calnoNex.NET");
							}
							else if (UseUtf8)
							{
								UseUtf8 = false;
								SendCommand2("OPTS UTF8 ON");
							}
							else
							{
								LogonStage++;
								HandleLogonReply(250);
							}
							break;

						case 4:
							// Learns the starting remote directory; stage 5 handles the PWD reply.
							SendCommand2("PWD");
							LogonStage++;
							break;

						case 5:
							// A 257 reply (257/10 is 25) holds the path between its first two
							// double quotes, which becomes Session.RemotePath. Other codes still
							// complete the logon.
							if (h / 10 == 25)
							{
								int pos = resp.IndexOf('"');
								if (pos >= 0)
								{
									int end = resp.IndexOf('"', pos + 1);
									if (end >= 0)
									{
										try
										{
											Session.RemotePath = resp.Substring(pos + 1, end - pos - 1);
										}
										catch (Exception ) { }
									}
								}
							}
							SetState(SolvaFen.Client.States.Connected);
							Session.RaiseConnected(null);
							if (ReceiveSignal != null) ReceiveSignal.Set();
							break;
					}
					break;
			}
		}

		/// <summary>
		/// Stops and disposes the idle timer. Errors from a timer that is already disposed are
		/// ignored, and the field is cleared in any case.
		/// </summary>
		internal void CancelTimeoutTimer()
		{
			try
			{
				if (IdleTimer != null)
				{
					IdleTimer.Change(-1, -1);
					IdleTimer.Dispose();
				}
			}
			catch (Exception )
			{
			}
			IdleTimer = null;
		}

		/// <summary>
		/// Raises RaiseStateChanged with the old and new values only when the state actually
		/// changes, so repeated SetState(CurrentState) calls raise nothing.
		/// </summary>
		internal override void SetState(SolvaFen.Client.States newState)
		{
			if (State != newState)
			{
				SolvaFen.Client.States previous = State;
				State = newState;
				Session.RaiseStateChanged(State, previous);
			}
		}

		/// <summary>
		/// Sends the next slice of the upload, read from DataStream at BytesSent. A slice is at
		/// most one buffer, and less when the rate allowance is short. Example: a 100000-byte file
		/// with a 32768-byte buffer goes out as 32768, 32768, 32768 and 1696 bytes, each later
		/// slice started from OnDataSent. When IsThrottled, the slice passes through the base
		/// class's Receive and its output is sent instead, while BytesSent still grows by the raw
		/// count.
		/// </summary>
		internal void SendNextChunk()
		{
			// An aborted upload drops the data channel and keeps the control connection; LastError
			// records the abort.
			if (Session.Aborted)
			{
				try
				{
					FtpClientSession session = Session;
					if (session != null)
					{
						lock (session)
						{
							ResponseReader.Clear();
							LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Transfer was aborted.");
							SetSecureMode(true);
						}
					}
				}
				catch (Exception )
				{
				}
				return;
			}

			long remaining = BytesReceived - BytesSent;
			if (remaining > dataBuffer.Length) remaining = dataBuffer.Length;
			int count = (int)remaining;

			// RateBytes counts bytes against RateAllowance, which the 100 ms timer raises by
			// RateQuantum. Example: allowance 1000, 800 already used, 500 wanted: only 200 go now
			// and SendThrottled is set. With nothing left, the method returns and OnRateTimer
			// calls it again later.
			if (Session.GetBandwidthLimit() != 0)
			{
				Session.SendThrottled = false;
				if (Session.RateTimer == null)
				{
					Session.RateBytes = 0;
					Session.RateAllowance = Session.RateQuantum;
					Session.RateTimer = new System.Threading.Timer(OnRateTimer, this, 100, 100);
				}

				if (count + Session.RateBytes > Session.RateAllowance)
				{
					count = (int)(Session.RateAllowance - Session.RateBytes);
					Session.SendThrottled = true;
					if (count == 0) return;
				}
				Session.RateBytes += count;
			}

			try
			{
				// Seeking on every call keeps the stream position equal to BytesSent, also after a
				// resume.
				DataStream.Seek(BytesSent, SeekOrigin.Begin);
				DataStream.Read(dataBuffer, 0, count);
			}
			catch (Exception ex)
			{
				ReportError(500, ex.Message);
				return;
			}

			byte[] data = dataBuffer;
			int length = count;
			if (IsThrottled)
			{
				LineReader output = new LineReader();
				LineReader input = new LineReader();
				input.Append(ref dataBuffer, 0, count);
				Receive(ref input, ref output);
				data = output.Buffer;
				length = output.Available();
			}

			BytesSent += count;

			try
			{
				if (DataSocket != null)
				{
					PendingFileSend = DataSocket.BeginSend(data, 0, length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnDataSent), this);
				}
			}
			catch (Exception ex)
			{
				ReportError(500, ex.Message);
			}
		}

		internal void BeginDataReceive()
		{
			this.BeginAsyncTransfer(true);
		}

		internal void BeginControlReceive()
		{
			this.BeginAsyncTransfer(false);
		}

		/// <summary>
		/// Arms the next asynchronous receive on the control or the data socket. A previous
		/// operation still recorded is ended first and its result thrown away. Any failure to start
		/// is swallowed, so a closed socket simply ends the receive loop.
		/// </summary>
		internal void BeginAsyncTransfer(bool dataChannel)
		{
			if (Session == null) return;

			if (!dataChannel)
			{
				try
				{
					if (PendingSend != null)
					{
						try
						{
							ControlSocket.EndReceive(PendingSend);
						}
						catch (Exception )
						{
						}
						PendingSend = null;
					}
					PendingSend = ControlSocket.BeginReceive(controlBuffer, 0, controlBuffer.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnControlReceived), this);
				}
				catch (Exception )
				{
				}
			}
			else
			{
				try
				{
					if (PendingDataSend != null)
					{
						try
						{
							DataSocket.EndReceive(PendingDataSend);
						}
						catch (Exception )
						{
						}
						PendingDataSend = null;
					}
					PendingDataSend = DataSocket.BeginReceive(dataBuffer, 0, dataBuffer.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnDataReceived), this);
				}
				catch (Exception )
				{
				}
			}
		}

		/// <summary>
		/// With immediate, SetSecureMode(false) closes everything. Otherwise QUIT is sent in
		/// Disconnecting, and OnControlReceived handles the server's close that follows without
		/// reporting an error.
		/// </summary>
		internal override void ConnectWithMode(FtpClientSession session, bool immediate)
		{
			if (immediate)
			{
				SetSecureMode(false);
			}
			else
			{
				SetState(SolvaFen.Client.States.Disconnecting);
				SendCommand2("QUIT");
			}
		}

		/// <summary>
		/// Opens the control connection. It sizes the buffers, picks IPv4 or, when allowed, the
		/// address family of HostAddress, and creates the socket with TLS and proxy settings. It
		/// resets the logon and compression steps and starts the one-second idle timer before the
		/// asynchronous connect. The greeting then flows through OnControlConnected,
		/// OnControlReceived and HandleLogonReply.
		/// </summary>
		internal override void Connect(FtpClientSession session)
		{
			Session = session;
			if (Session.BufferSize != 0)
			{
				controlBuffer = new byte[Session.BufferSize];
				dataBuffer = new byte[Session.BufferSize];
			}
			else
			{
				controlBuffer = new byte[32768];
				dataBuffer = new byte[32768];
			}

			if (ControlSocket != null) ControlSocket = null;

			System.Net.Sockets.AddressFamily family = System.Net.Sockets.AddressFamily.InterNetwork;
			if (Session.AllowIPv6)
			{
				family = base.GetAddressFamily(Session.HostAddress);
				UseIPv6 = family == System.Net.Sockets.AddressFamily.InterNetworkV6;
			}
			else
				UseIPv6 = false;

			ControlSocket = new ProxySocket(family, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
			ControlSocket.sslProtocols = Session.SslProtocols;
			ControlSocket.targetHost = Session.GetHostname();
			Session.IdleSeconds = 0;
			CancelTimeoutTimer();

			IdleTimer = new System.Threading.Timer(new System.Threading.TimerCallback(OnIdleTimer), this, 1000, 1000);
			compressionStep = 0;
			LogonStage = 0;
			AccountSent = false;

			SetState(SolvaFen.Client.States.Connecting);

			try
			{
				// A connect still recorded from an earlier attempt is ended and its outcome thrown
				// away.
				if (PendingConnect != null)
				{
					try
					{
						ControlSocket.EndConnect(PendingConnect);
					}
					catch (Exception )
					{
					}
					PendingConnect = null;
				}

				ControlSocket.proxyType = Session.ProxyType;
				ControlSocket.proxyHost = Session.ProxyHostname;
				ControlSocket.proxyUser = Session.ProxyLogin;
				ControlSocket.proxyPassword = Session.ProxyPassword;
				ControlSocket.proxyPort = Session.ProxyPort;
			}
			catch (Exception )
			{
			}

			PendingConnect = ControlSocket.BeginConnectHost(Session.GetHostname(), Session.GetPort(), new System.AsyncCallback(this.OnControlConnected), this);
		}

		/// <summary>
		/// Completes a control send; on failure LastError is set and waiting callers are woken. The
		/// keep-alive count restarts after every command, so a NOOP goes out only after more than
		/// KeepAliveInterval idle-timer ticks without any command.
		/// </summary>
		private void OnCommandSent(System.IAsyncResult result)
		{
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("SendNotification\r\n");
			try
			{
				Session.IdleSeconds = 0;
				if (ControlSocket != null)
					ControlSocket.EndSend(result);
				else
					return;
			}
			catch (Exception ex)
			{
				LastError = ex;
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
			Session.KeepAliveTicks = 0;
		}

		/// <summary>
		/// Completes one upload slice, reports progress as bytes sent out of the total, and sends
		/// the next slice while data remains and the channel is ready. After the last slice it sets
		/// dataComplete and closes the data socket, which ends the file for the server;
		/// HandleUploadReply then finishes on the 226 reply.
		/// </summary>
		private void OnDataSent(System.IAsyncResult result)
		{
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataSendNotification\r\n");
			try
			{
				Session.IdleSeconds = 0;
				int sent = DataSocket.EndSend(result);
				if (sent > 0)
				{
					if (Session != null) Session.RaiseProgress(BytesSent, BytesReceived);
				}
			}
			catch (NullReferenceException)
			{
				// DataSocket was already cleared by a teardown, so the send is treated as
				// complete.
				dataComplete = true;
				return;
			}
			catch (Exception ex)
			{
				this.ReportError(500, ex.Message);
				return;
			}

			Session.KeepAliveTicks = 0;
			if (State == SolvaFen.Client.States.Sending)
			{
				if (BytesSent < BytesReceived)
				{
					if (DataConnected && DataReady)
					{
						SendNextChunk();
					}
				}
				else
				{
					dataComplete = true;
					if (Session.RateTimer != null)
					{
						Session.RateBytes = 0;
						Session.RateTimer.Change(-1, -1);
						Session.RateTimer.Dispose();
						Session.RateTimer = null;
					}
					DataSocket.Close();
					DataSocket = null;
				}
			}
		}

		private void ForceDataReceive()
		{
			if (deferredReceive != null) OnDataReceived(deferredReceive);
		}

		/// <summary>
		/// Completes a data receive. A result that arrives before the transfer command was sent is
		/// parked in deferredReceive. Otherwise the byte count is taken under the control-socket
		/// lock and passed to ProcessReceivedData. Socket errors and other errors become a
		/// zero-length read that carries the error, which ends the transfer, while an IOException
		/// fails it at once.
		/// </summary>
		private void OnDataReceived(System.IAsyncResult result)
		{
			if (Session == null) return;
			Session.KeepAliveTicks = 0;

			if (!AwaitingDataReply)
			{
				SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataReceiveNotification cannot receive\r\n");
				deferredReceive = result;
				return;
			}

			deferredReceive = null;
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataReceiveNotification\r\n");
			Session.IdleSeconds = 0;
			if (ControlSocket == null) return;

			// An abort drops the data channel without reporting; the reply handler for Aborting or
			// Receiving reports it.
			if (Session.Aborted)
			{
				DataSocket.Close();
				if (Session.RateTimer != null)
				{
					Session.RateBytes = 0;
					Session.RateTimer.Change(-1, -1);
					Session.RateTimer.Dispose();
					Session.RateTimer = null;
				}
				DataSocket = null;
				return;
			}

			Exception error = null;
			lock (ControlSocket)
			{
				try
				{
					if (DataSocket == null) return;
					dataOffset = 0;
					dataLength = DataSocket.EndReceive(result);
				}
				catch (SocketException ex)
				{
					if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataReceiveNotification ex=" + ex.Message + ", continue\r\n");
					dataLength = 0;
					error = ex;
				}
				catch (IOException ex)
				{
					if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataReceiveNotification ex=" + ex.Message + ", return\r\n");
					this.ReportError(500, ex.Message);
					return;
				}
				catch (Exception ex)
				{
					if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataReceiveNotification ex=" + ex.Message + ", continue\r\n");
					dataLength = 0;
					error = ex;
				}

				if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataReceiveNotification len=" + dataLength.ToString() + "\r\n");
				this.ProcessReceivedData(error);
			}
		}

		/// <summary>
		/// Consumes the buffered bytes from dataOffset to dataLength. When downloading with a rate
		/// quantum set, only what the allowance permits is taken; the rest stays for OnRateTimer to
		/// pick up by calling this method again, and no new receive starts until dataOffset reaches
		/// dataLength. Listing bytes go to DataStream, or to RaiseData and the session listing;
		/// download bytes go to DataStream with progress. A zero-length read marks the data side
		/// complete, and a final reply stored earlier is then replayed through ProcessReply.
		/// </summary>
		private void ProcessReceivedData(Exception error)
		{
			int count = dataLength - dataOffset;
			if (Session.GetState() == SolvaFen.Client.States.Receiving)
			{
				if (Session.RateQuantum != 0)
				{
					Session.ReceiveThrottled = false;
					if (count + Session.RateBytes > Session.RateAllowance)
					{
						count = (int)(Session.RateAllowance - Session.RateBytes);
						Session.ReceiveThrottled = true;
						// Nothing is allowed yet, e.g. allowance 1000 with RateBytes 1000; the
						// bytes wait in dataBuffer.
						if (count <= 0) return;
					}
					Session.RateBytes += count;
				}
			}

			Session.IdleSeconds = 0;
			bool complete;
			int replyCode;
			lock (ControlSocket)
			{
				complete = dataComplete;
				replyCode = transferReplyCode;
				int received = count;
				byte[] data = dataBuffer;
				int offset = dataOffset;
				dataOffset += count;

				// When IsThrottled, the received bytes pass through the base class's Send, and
				// count then refers to its output.
				if (IsThrottled)
				{
					LineReader output = new LineReader();
					LineReader input = new LineReader();
					input.Append(ref data, offset, count);
					this.Send(ref input, ref output);
					data = output.Buffer;
					offset = 0;
					count = output.Available();
				}

				if (received > 0)
				{
					switch (State)
					{
						case SolvaFen.Client.States.ListingDirectory:
							if (count > 0)
							{
								if (DataStream != null)
									DataStream.Write(data, offset, count);
								else
								{
									Session.RaiseData(ref data, offset, count);
									Session.Listing.Append(ref data, offset, count);
								}
							}
							break;

						case SolvaFen.Client.States.Receiving:
							if (Session.Aborted)
							{
								this.ReportError(551, "Transfer was aborted.");
								return;
							}

							if (count > 0)
							{
								Stream stream = DataStream;
								if (stream == null)
								{
									this.ReportError(500, "Could not write to local file.");
									return;
								}

								// StartOffset counts the bytes downloaded and EndOffset is the
								// remote size from SIZE; together they give the progress.
								StartOffset += count;
								if (Session != null) Session.RaiseProgress(StartOffset, EndOffset);
								try
								{
									stream.Write(data, offset, count);
								}
								catch (Exception ex)
								{
									if (Session.Aborted)
										this.ReportError(551, "Transfer was aborted.");
									else
										this.ReportError(500, ex.Message);
									return;
								}
							}
							break;
					}
				}
				else
				{
					// A zero-length read counts as the end of the data unless the protocol is
					// FTPSimplicit and no error occurred.
					if (error != null || Session.SecureProtocol != SolvaFen.Client.Protocols.FTPSimplicit)
					{
						dataComplete = true;
						complete = true;
					}
				}
			}

			if (complete)
			{
				// A stored code of 0 means the reply has not been seen yet: ProcessReply(0) only
				// reads what is buffered, and the 226 finishes the job when it arrives.
				if (State == SolvaFen.Client.States.Receiving || State == SolvaFen.Client.States.ListingDirectory)
					ProcessReply(replyCode);

				try
				{
					if (DataSocket != null)
					{
						if (Session.RateTimer != null)
						{
							Session.RateBytes = 0;
							Session.RateTimer.Change(-1, -1);
							Session.RateTimer.Dispose();
							Session.RateTimer = null;
						}
						DataSocket.Close();
						DataSocket = null;
					}
				}
				catch (Exception )
				{
				}
			}
			else
			{
				if (dataOffset >= dataLength) BeginDataReceive();
			}
		}

		/// <summary>
		/// Completes the active-mode accept. The connected socket becomes DataSocket and the
		/// listener is closed. Then the data side starts receiving or, for an upload, marks the
		/// channel connected and sends the first slice if the 150 reply has already been seen.
		/// </summary>
		internal virtual void OnDataAccepted(System.IAsyncResult result)
		{
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataAcceptNotification\r\n");
			try
			{
				Session.IdleSeconds = 0;
				if (ControlSocket != null)
				{
					lock (ControlSocket)
					{
						DataSocket = new ProxySocket();
						DataSocket.role = ProxySocket.SocketRole.Accepted;
						DataSocket.EndAccept(PassiveListener, result);
						PassiveListener.Close();
						PassiveListener = null;
					}
				}
				else
				{
					if (PassiveListener != null)
					{
						PassiveListener.Close();
					}
					PassiveListener = null;
					if (LastError != null) this.ReportError(500, LastError.Message);
					return;
				}
			}
			catch (NullReferenceException)
			{
				return;
			}
			catch (Exception ex)
			{
				this.ReportError(500, ex.Message);
				return;
			}

			DataSocket.socket.Blocking = true;
			if (State != SolvaFen.Client.States.Sending)
				BeginDataReceive();
			else
			{
				DataConnected = true;
				if (DataConnected & DataReady) SendNextChunk();
			}
		}

		/// <summary>
		/// Completes the passive-mode data connect. From GettingDataChannel or
		/// ConnectingDataChannel the transfer command is sent. From CheckRemoteSize, which
		/// HandlePassiveReply sets for resumed transfers, REST is sent through Throttle first.
		/// </summary>
		internal virtual void OnDataConnected(System.IAsyncResult result)
		{
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("DataConnectNotification\r\n");
			try
			{
				Session.IdleSeconds = 0;
				DataSocket.EndConnect(result);
			}
			catch (Exception ex)
			{
				this.ReportError(500, ex.Message);
				return;
			}

			DataConnected = true;
			if (State == SolvaFen.Client.States.GettingDataChannel || State == SolvaFen.Client.States.ConnectingDataChannel)
				SendTransferCommand();
			else if (State == SolvaFen.Client.States.CheckRemoteSize)
				this.Throttle(150);
		}

		/// <summary>
		/// Completes the control connect; on failure it stops the idle timer and reports through
		/// RaiseConnected. With an FTP-type proxy the state becomes ProxyConnecting, so the first
		/// replies go to the proxy steps of HandleLogonReply. Then the control receive loop starts.
		/// </summary>
		internal virtual void OnControlConnected(System.IAsyncResult result)
		{
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("ConnectNotification\r\n");
			try
			{
				Session.IdleSeconds = 0;
				if (ControlSocket != null)
					ControlSocket.EndConnect(result);
				else
					return;
			}
			catch (Exception ex)
			{
				CancelTimeoutTimer();
				LastError = ex;
				SetState(SolvaFen.Client.States.Disconnected);
				Session.RaiseConnected(LastError);
				if (ReceiveSignal != null) ReceiveSignal.Set();
				return;
			}

			SolvaFen.Net.Sockets.ProxyTypes proxy = Session.ProxyType;
			if (proxy == SolvaFen.Net.Sockets.ProxyTypes.ProxyFTPOpen
				|| proxy == SolvaFen.Net.Sockets.ProxyTypes.ProxyFTPSite
				|| proxy == SolvaFen.Net.Sockets.ProxyTypes.ProxyFTPUser)
				SetState(SolvaFen.Client.States.ProxyConnecting);

			if (State != SolvaFen.Client.States.Sending)
				BeginControlReceive();
			else
			{
				DataConnected = true;
				if (DataConnected & DataReady) SendNextChunk();
			}
		}

		/// <summary>
		/// Runs every second under the Session lock. With KeepAliveInterval set, KeepAliveTicks
		/// grows each tick; once it exceeds the interval, a NOOP is sent, PendingNoops is counted
		/// so ReadReply can swallow the 200, and the tick count drops by 2. With Timeout set,
		/// IdleSeconds grows each tick and any socket activity resets it; once it exceeds Timeout,
		/// HandleTimeout ends the connection, e.g. a Timeout of 30 triggers on the 31st quiet
		/// second.
		/// </summary>
		private static void OnIdleTimer(object state)
		{
			try
			{
				FtpProtocolHandler handler = (FtpProtocolHandler)state;
				if (handler == null) return;
				if (handler.Session == null) return;

				lock (handler.Session)
				{
					if (handler.Session.KeepAliveInterval != 0)
					{
						handler.Session.KeepAliveTicks++;
						if (handler.Session.KeepAliveInterval < handler.Session.KeepAliveTicks)
						{
							handler.Session.KeepAliveTicks -= 2;
							handler.Session.PendingNoops++;
							handler.SendCommand2("NOOP");
						}
					}

					if (handler.Session.Timeout == 0) return;
					handler.Session.IdleSeconds++;
					if (handler.Session.IdleSeconds <= handler.Session.Timeout) return;

					SolvaFen.Client.Ftp.Debug.Log.WriteEntry("MyTimerCallback\r\n");
					if (handler.State != SolvaFen.Client.States.Disconnected)
						HandleTimeout(handler);
					else
						handler.CancelTimeoutTimer();
				}
			}
			catch (Exception )
			{
			}
		}

		/// <summary>
		/// Receive loop of the control connection. New bytes are added to ResponseReader, and
		/// ProcessReply is called again while bytes remain and each call consumed some, so several
		/// replies in one packet are all handled and a partial reply waits for more. Then the next
		/// receive is armed. A zero-length read or an error sets Disconnected and closes
		/// everything, with a generic closed-by-host error unless another error is known or QUIT
		/// was in progress.
		/// </summary>
		private void OnControlReceived(System.IAsyncResult result)
		{
			if (Session == null) return;
			Session.KeepAliveTicks = 0;
			SolvaFen.Client.Ftp.Debug.Log.WriteEntry("ReceiveNotification\r\n");
			Session.IdleSeconds = 0;

			object sync = Session;
			// The lock object is the async state, which is this handler, with Session as the
			// fallback.
			if (result != null && result.AsyncState != null) sync = result.AsyncState;

			bool closing = false;
			lock (sync)
			{
				int received = 0;
				try
				{
					if (ControlSocket != null) received = ControlSocket.EndReceive(result);
				}
				catch (Exception ex)
				{
					if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("ReceiveNotificationm ex=" + ex.Message + "\r\n");
					CancelTimeoutTimer();
					// A timeout error already recorded by HandleTimeout is kept instead of the
					// socket error that the forced close causes.
					if (LastError == null || !(LastError is SolvaFen.Exceptions.FtpDLX.TimeoutException)) LastError = ex;
					if (LastError is SocketException && State == SolvaFen.Client.States.Disconnecting)
					{
						LastError = null;
						closing = true;
					}
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}

				if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("ReceiveNotification len=" + received.ToString() + "\r\n");

				if (received > 0)
					ResponseReader.Append(ref controlBuffer, 0, received);
				else
					SetState(SolvaFen.Client.States.Disconnected);

				int before = 0;
				do
				{
					try
					{
						if (ResponseReader == null) return;
						before = ResponseReader.Available();
					}
					catch (Exception )
					{
						return;
					}

					if (ResponseReader != null && ResponseReader.Available() > 0) ProcessReply(0);
				}
				while (ResponseReader != null && ResponseReader.Available() > 0 && ResponseReader.Available() < before);

				if (ResponseReader == null) return;
				if (State != SolvaFen.Client.States.Disconnected) BeginControlReceive();

				if (State == SolvaFen.Client.States.Disconnected)
				{
					if (ControlSocket != null)
					{
						if (!closing && LastError == null) LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException("Connection was closed by foreign host.");
						SetSecureMode(false);
						SetState(SolvaFen.Client.States.Disconnected);
						Session.RaiseDisconnected(LastError);
					}
					else
					{
						SetState(SolvaFen.Client.States.Disconnected);
						Session.RaiseDisconnected(null);
					}
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
			}
		}

		/// <summary>
		/// Routes a reply to the handler for the current State. With h 0, each case reads the reply
		/// itself and returns if none is complete; a nonzero h supplies the code directly, as
		/// ProcessReceivedData and ContinueCompressionSetup do. Handlers that need the text take
		/// ResponseText and clear it. States not listed drain and discard all buffered replies.
		/// </summary>
		private void ProcessReply(int h)
		{
			Session.IdleSeconds = 0;
			string resp = "";
			Session.KeepAliveTicks = 0;

			switch (State)
			{
				case SolvaFen.Client.States.Connecting:
				case SolvaFen.Client.States.Encrypting:
				case SolvaFen.Client.States.LogonInProgress:
				case SolvaFen.Client.States.ProxyConnecting:
				case SolvaFen.Client.States.SettingDataChannel:
					StartLogon();
					return;

				// The ABOR reply is reported as 551 whatever its code, and leftover reply bytes
				// are dropped.
				case SolvaFen.Client.States.Aborting:
					this.ReportError(551, "Transfer was aborted.");
					SetSecureMode(true);
					ResponseReader.Clear();
					ResponseText = "";
					return;

				case SolvaFen.Client.States.Disconnecting:
					// Only consumes the QUIT reply; the server's close completes the disconnect.
					if (h == 0)
						h = ReadReply();
					return;

				case SolvaFen.Client.States.CheckRemoteSize:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleSizeReply(h, resp);
					return;

				case SolvaFen.Client.States.SettingRestPosition:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleRestReply(h, resp);
					return;

				case SolvaFen.Client.States.SettingTransferMode:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleTransferModeReply(h, resp);
					return;

				case SolvaFen.Client.States.ChangingDirectory:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleChangeDirectoryReply(h, resp);
					return;

				case SolvaFen.Client.States.GettingDataChannel:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandlePassiveReply(h, resp);
					return;

				case SolvaFen.Client.States.ListingDirectory:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					// resp is still empty here; these transfer handlers read ResponseText
					// themselves.
					HandleListReply(h, resp);
					return;

				case SolvaFen.Client.States.Receiving:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					HandleDownloadReply(ref h, resp);
					return;

				case SolvaFen.Client.States.Sending:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					HandleUploadReply(h, resp);
					return;

				case SolvaFen.Client.States.CalculatingRemoteCRC:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleChecksumReply(h, resp);
					return;

				case SolvaFen.Client.States.RemovingDirectory:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleRemoveDirectoryReply(h, resp);
					return;

				case SolvaFen.Client.States.MakingDirectory:
				case SolvaFen.Client.States.RemovingFile:
				case SolvaFen.Client.States.CheckingDirectory:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleCommandReply(h, resp);
					return;

				case SolvaFen.Client.States.SettingCompression:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";

					// A failed MODE Z skips the OPTS step by jumping to step 10. A failed OPTS
					// leaves step 9, so base.Throttle is still called.
					if (h / 100 != 2)
					{
						if (compressionStep != 9)
							compressionStep = 10;
					}

					ContinueCompressionSetup(h, resp);
					return;

				case SolvaFen.Client.States.Executing:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					// Any reply, success or not, completes a raw command with code 0.
					ResponseText = "";
					SetState(SolvaFen.Client.States.Connected);
					LastError = null;
					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
					return;

				case SolvaFen.Client.States.RenamingFile:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					this.HandleRenameReply(h, resp);
					return;

				case SolvaFen.Client.States.ClearingCommandChannel:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					resp = ResponseText;
					ResponseText = "";
					HandleClearChannelReply(h, resp);
					return;

				case SolvaFen.Client.States.SettingAttributes:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					this.ApplyAttributesReply(PendingAttributes, h);
					return;

				case SolvaFen.Client.States.GettingAttributes:
				case SolvaFen.Client.States.SettingDate:
					if (h == 0) h = ReadReply();
					if (h == 0) return;
					this.ProcessFileInfoReply(h);
					return;

				default:
					while (ReadReply() != 0)
					{
					}
					ResponseReader.Clear();
					ResponseText = "";
					return;
			}
		}

		/// <summary>
		/// A 350 reply to RNFR sends RNTO with CurrentName; 250 completes the rename; any other
		/// code fails it.
		/// </summary>
		private void HandleRenameReply(int h, string w)
		{
			SetState(SolvaFen.Client.States.Connected);

			if (h == 350)
			{ //waiting additional command
				SetState(SolvaFen.Client.States.RenamingFile);
				SendCommand2("RNTO " + CurrentName);
				return;
			}

			if (h == 250)
			{
				LastError = null;
				Session.RaiseDone(0, "");
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
			else this.ReportError(h, w);
		}

		/// <summary>
		/// Shared by MKD, DELE and the directory check: any 25x code, e.g. 250 or 257, counts as
		/// success.
		/// </summary>
		private void HandleCommandReply(int h, string w)
		{
			SetState(SolvaFen.Client.States.Connected);

			if ((h / 10) != 25)
			{
				this.ReportError(h, w);
			}
			else
			{
				LastError = null;
				Session.RaiseDone(0, "");
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
		}

		/// <summary>
		/// On 200, the control socket's TLS stream is dropped and its security state set back to
		/// Authenticating; any other code fails the operation.
		/// </summary>
		private void HandleClearChannelReply(int h, string w)
		{
			SetState(SolvaFen.Client.States.Connected);

			if (h != 200)
			{
				this.ReportError(h, w);
			}
			else
			{
				if (ControlSocket.sslStream != null)
				{
					ControlSocket.sslStream = null;
				}

				ControlSocket.state = SslSocket.SecurityState.Authenticating;

				SetState(SolvaFen.Client.States.Connected);

				LastError = null;
				Session.RaiseDone(0, "");
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
		}

		/// <summary>
		/// The first reply (to CWD), while a leaf is pending, sends RMD for the leaf and clears it.
		/// The next reply decides the outcome, and only 25x counts as success.
		/// </summary>
		private void HandleRemoveDirectoryReply(int h, string w)
		{
			if (CurrentName.Length > 0)
			{
				//remove nonempty directory
				string s = "RMD " + CurrentName;
				CurrentName = string.Empty;
				SendCommand2(s);
			}
			else
			{
				SetState(SolvaFen.Client.States.Connected);

				if ((h / 10) != 25)
				{
					this.ReportError(h, w);
				}
				else
				{
					LastError = null;
					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
			}
		}

		private void HandleChecksumReply(int h, string w)
		{
			SetState(SolvaFen.Client.States.Connected);

			if ((h / 10) != 25)
			{
				this.ReportError(h, w);
			}
			else
			{
				byte[] b = Encoding.UTF8.GetBytes(w);
				Session.RaiseData(ref b, 0, b.Length);

				Session.RaiseDone(0, "");
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
		}

		/// <summary>
		/// 125/150 mark the server as ready and start sending if the socket is connected. 200 (the
		/// PORT reply) sends the transfer command. 226/250 finish only when dataComplete is already
		/// set; otherwise the code is stored and the method returns. Other codes fail the upload.
		/// </summary>
		private void HandleUploadReply(int h, string w)
		{
			if (h == 125 || h == 150)
			{
				w = ResponseText;
				ResponseText = "";

				DataReady = true;
				if (DataConnected && DataReady)
				{
					SendNextChunk();
				}
			}
			else if (h == 200)
			{
				w = ResponseText;
				ResponseText = "";

				this.SendTransferCommand();
			}
			else if (h == 226 || h == 250)
			{
				lock (ControlSocket)
				{
					transferReplyCode = h;
					if (!dataComplete) return;
				}

				w = ResponseText;
				ResponseText = "";

				bool hadStream = DataStream != null;
				if (!IsBusy) DataStream.Close();

				SetSecureMode(true);
				SetState(SolvaFen.Client.States.Connected);

				if (Session.Aborted)
				{
					this.ReportError(551, "Transfer was aborted.");
					SetSecureMode(true);
				}
				else if (Session.PreserveDates && hadStream)
				{
					// With PreserveDates, the local file's write time is copied to the remote file
					// with MFMT or MDTM. Times become seconds since Epoch: the tick difference
					// divided by 10,000,000, because one tick is 100 ns; e.g. 864,000,000,000
					// ticks gives 86,400 seconds.
					SftpSession.RemoteAttributes attributes;
					attributes = new SftpSession.RemoteAttributes();

					//read file date

					System.IO.FileInfo fi = new FileInfo(Session.LocalFile);
					DateTime dt;

					if (Session.TimeZone == SolvaFen.Client.TimezonesEnum.ZoneLocal)
					{
						dt = fi.LastAccessTime;
						dt = dt.ToLocalTime();
						attributes.AccessedTime = (ulong)(dt.Ticks - Epoch.Ticks) / (10 * 1000 * 1000);

						dt = fi.LastWriteTime;
						dt = dt.ToLocalTime();
						attributes.ModifiedTime = (ulong)(dt.Ticks - Epoch.Ticks) / (10 * 1000 * 1000);
					}
					else
					{
						dt = fi.LastAccessTime;
						dt = dt.ToUniversalTime();
						attributes.AccessedTime = (ulong)(dt.Ticks - Epoch.Ticks) / (10 * 1000 * 1000);

						dt = fi.LastWriteTime;
						dt = dt.ToUniversalTime();
						attributes.ModifiedTime = (ulong)(dt.Ticks - Epoch.Ticks) / (10 * 1000 * 1000);
					}

					// Flag 8 marks a modified time, as in ApplyAttributesReply.
					attributes.Flags = 0x8;

					//set file date

					string s;

					if (UseMfmt)
					{
						s = "MFMT ";
					}
					else
					{
						s = "MDTM ";
					}

					// The seconds are turned back into a date from Session.UnixEpoch and formatted
					// as in ApplyAttributesReply.
					dt = Session.UnixEpoch.AddSeconds(attributes.ModifiedTime);
					s += String.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", dt.Year, dt.Month,
						dt.Day, dt.Hour, dt.Minute, dt.Second);

					// The remote path joins directory and name, e.g. "/up" and "a.txt" give
					// "/up/a.txt", while "/" gives "/a.txt".
					if (CurrentDirectory.Length > 0 && CurrentDirectory[CurrentDirectory.Length - 1] == '/')
						s = s + " " + CurrentDirectory + CurrentName;
					else
					{
						s = s + " " + CurrentDirectory + "/" + CurrentName;
					}

					SetState(SolvaFen.Client.States.SettingAttributes);
					SendCommand2(s);
				}
				else
				{
					LastError = null;
					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
			}
			else
			{
				w = ResponseText;
				ResponseText = "";
				this.ReportError(h, w);
			}
		}

		/// <summary>
		/// Follows the upload pattern: 125/150 are acknowledged, 200 from PORT sends RETR, and
		/// 226/250 finish when the data side is done, otherwise wait in transferReplyCode for
		/// ProcessReceivedData to replay them. With PreserveDates, completion continues with Open
		/// in SettingDate, which copies the remote times onto the local file. h is taken by
		/// reference but not changed.
		/// </summary>
		private void HandleDownloadReply(ref int h, string w)
		{
			if (SolvaFen.Client.Ftp.Debug.Log.LogEnabled) SolvaFen.Client.Ftp.Debug.Log.WriteEntry("ReceiveNotification:Receive, resp=" + h.ToString() + "\r\n");

			if (Session.Aborted)
			{
				w = ResponseText;
				ResponseText = "";

				this.ReportError(551, "Transfer was aborted.");
				SetSecureMode(true);
			}
			else if (h == 125 || h == 150)
			{
				w = ResponseText;
				ResponseText = "";
			}
			else if (h == 226 || h == 250)
			{
				lock (ControlSocket)
				{
					transferReplyCode = h;
					if (!dataComplete) return;
				}

				w = ResponseText;
				ResponseText = "";

				if (!IsBusy) DataStream.Close();

				LastError = null;
				SetSecureMode(true);
				SetState(SolvaFen.Client.States.Connected);

				if (Session.PreserveDates)
				{
					SetState(SolvaFen.Client.States.SettingDate);
					Open();
				}
				else
				{
					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
			}
			else if (h == 200)
			{
				w = ResponseText;
				ResponseText = "";

				this.SendTransferCommand();
			}
			else
			{
				w = ResponseText;
				ResponseText = "";
				this.ReportError(h, w);
			}
		}

		/// <summary>
		/// A 226/250 with no data socket or listener left completes at once; while one is open, the
		/// code is stored until the data side ends.
		/// </summary>
		private void HandleListReply(int h, string w)
		{
			//List Command Response

			if (h == 125 || h == 150)
			{
				w = ResponseText;
				ResponseText = "";
			}
			else if (h == 226 || h == 250)
			{
				lock (ControlSocket)
				{
					if (DataSocket != null || PassiveListener != null)
					{
						transferReplyCode = h;
						if (!dataComplete) return;

						w = ResponseText;
						ResponseText = "";

						SetSecureMode(true);
					}
				}
				SetState(SolvaFen.Client.States.Connected);

				LastError = null;
				Session.RaiseDone(0, "");
				if (ReceiveSignal != null) ReceiveSignal.Set();
			}
			else if (h == 200)
			{
				w = ResponseText;
				ResponseText = "";

				this.SendTransferCommand();
			}
			else
			{
				w = ResponseText;
				ResponseText = "";
				this.ReportError(h, w);
			}
		}

		/// <summary>
		/// Handles the CWD reply. On failure, a path such as "dir/file" with no directory yet is
		/// split and CWD is retried on "dir"; other failures end the operation. On success, with no
		/// directory recorded and IsBusy false, the CWD target becomes CurrentDirectory and the
		/// remote name becomes the local file's base name, e.g. "C:\dir\a.txt" gives "a.txt". Then:
		/// a listing opens the data channel, a download asks SIZE, an upload asks SIZE only with
		/// resume, and a rename sends RNFR.
		/// </summary>
		private void HandleChangeDirectoryReply(int h, string w)
		{
			if ((h / 100) != 2)
			{
				if (CurrentState != SolvaFen.Client.States.ListingDirectory
					&& CurrentDirectory.Length == 0
					&& CurrentName.LastIndexOf('/') >= 0)
				{
					int pos = CurrentName.LastIndexOf('/');
					if (pos >= 0)
					{ //directory has a parent
						CurrentDirectory = CurrentName.Substring(0, pos);
						CurrentName = CurrentName.Substring(pos + 1);

						if (CurrentDirectory.Length == 0)
							CurrentDirectory = "/";
					}
					else
					{
						this.ReportError(h, w);
						return;
					}

					GetAddressFamily(CurrentDirectory);
				}
				else
				{
					this.ReportError(h, w);
				}
			}
			else
			{
				if (CurrentDirectory.Length == 0 && (!IsBusy) && CurrentState != SolvaFen.Client.States.ListingDirectory)
				{
					CurrentDirectory = CurrentName;

					// Backslash is tried first, then slash.
					int i1 = Session.LocalFile.LastIndexOf('\\');
					if (i1 < 0) i1 = Session.LocalFile.LastIndexOf('/');

					if (i1 >= 0)
					{
						CurrentName = Session.LocalFile.Substring(i1 + 1);
					}
					else CurrentName = Session.LocalFile;
				}

				SetState(CurrentState);
				switch (CurrentState)
				{
					case SolvaFen.Client.States.ListingDirectory:
						OpenDataChannel();
						break;

					case SolvaFen.Client.States.Receiving:
						ResetSendStream();
						break;

					case SolvaFen.Client.States.Sending:
						if (Session.Resume)
							ResetSendStream(); //check existing
						else
							OpenDataChannel();
						break;

					case SolvaFen.Client.States.RenamingFile:
						SendCommand2("RNFR " + CurrentDirectory);
						break;
				}
			}
		}

		/// <summary>
		/// A non-2xx TYPE reply fails the operation; otherwise compression setup continues.
		/// </summary>
		private void HandleTransferModeReply(int h, string w)
		{
			if ((h / 100) != 2)
			{
				this.ReportError(h, w);
			}
			else ContinueCompressionSetup(200, "");
		}

		/// <summary>
		/// Advances the MODE Z negotiation, then moves on to the directory step. Step 0 sends MODE
		/// Z when MaxRetries is above 0, else skips to 10. Step 1 sends OPTS MODE Z LEVEL with
		/// MaxRetries, e.g. LEVEL 6. Step 9 calls base.Throttle(MaxRetries). Step 10 falls back to
		/// 9 when IsThrottled, so the next transfer calls Throttle again without renegotiating,
		/// then changes directory.
		/// </summary>
		private void ContinueCompressionSetup(int h, string w)
		{
			switch (compressionStep)
			{
				case 0:
					if (MaxRetries > 0)
					{
						SetState(SolvaFen.Client.States.SettingCompression);
						compressionStep = 1;
						SendCommand2("MODE Z");
					}
					else
					{
						compressionStep = 10;
						ContinueCompressionSetup(200, "");
					}
					break;

				case 1:
					compressionStep = 9;
					string s = "OPTS MODE Z LEVEL ";
					s += string.Format("{0:D1}", MaxRetries);
					SendCommand2(s);
					break;

				case 9:
					compressionStep = 10;

					base.Throttle(MaxRetries);
					ContinueCompressionSetup(200, "");
					break;

				case 10:
					if (IsThrottled) compressionStep = 9;

					// Names that are not VMS and contain no '/' need no CWD: a 250 is fed to
					// ProcessReply in ChangingDirectory as if the CWD had succeeded.
					if (Session.DirFormat != SolvaFen.Client.DirFormats.VMS && CurrentName.IndexOf('/') == -1)
					{
						SetState(SolvaFen.Client.States.ChangingDirectory);
						ProcessReply(250);
					}
					else
					{
						// For uploads and downloads without the full-path option, the path is
						// split and CWD goes to its parent, e.g. "/in/a.txt" gives CWD /in and
						// name "a.txt". Otherwise CWD targets the whole name, and
						// HandleChangeDirectoryReply handles the result.
						if ((CurrentState == SolvaFen.Client.States.Sending && !Session.UploadFullPath)
							|| ((CurrentState == SolvaFen.Client.States.Receiving && !Session.DownloadFullPath)))
						{
							int pos = CurrentName.LastIndexOf('/');
							if (pos >= 0)
							{ //directory has a parent
								CurrentDirectory = CurrentName.Substring(0, pos);
								CurrentName = CurrentName.Substring(pos + 1);

								if (CurrentDirectory.Length == 0)
									CurrentDirectory = "/";
								GetAddressFamily(CurrentDirectory);
							}
							else
								GetAddressFamily(CurrentName);
						}
						else
						{
							GetAddressFamily(CurrentName);
						}
					}
					break;
			}
		}

		/// <summary>
		/// A 200 here is the PORT/EPRT reply of a resumed transfer and leads to REST through
		/// Throttle. 350 accepts the REST and sends the transfer command. Other codes close the
		/// local stream when IsBusy is false and fail the operation.
		/// </summary>
		private void HandleRestReply(int h, string w)
		{
			if (h == 200)
			{
				this.Throttle(200);
			}
			else if (h == 350)
			{
				this.SendTransferCommand();
			}
			else
			{
				//on error close connection
				if (!IsBusy) DataStream.Close();

				SetSecureMode(true);
				SetState(SolvaFen.Client.States.Connected);

				this.ReportError(h, w);
			}
		}

		/// <summary>
		/// A 213 reply gives the remote size as EndOffset. A code other than 213, or a size that
		/// does not parse, sets RestPositionInvalid so the transfer starts from offset 0. A resumed
		/// download whose local byte count already reaches the remote size ends with success and
		/// opens no data channel; every other case opens it.
		/// </summary>
		private void HandleSizeReply(int h, string w)
		{
			if (h != 213)
			{
				//fallback to overwrite
				RestPositionInvalid = true;
				SetState(CurrentState);
				OpenDataChannel();
			}
			else
			{
				RestPositionInvalid = false;
				try
				{
					EndOffset = System.Convert.ToInt64(w);
				}
				catch (Exception )
				{
					RestPositionInvalid = true;
				}

				if (Session.Resume
					&& BytesSent >= EndOffset
					&& !RestPositionInvalid
					&& CurrentState == SolvaFen.Client.States.Receiving)
				{
					//receipt complete
					SetSecureMode(true);
					SetState(SolvaFen.Client.States.Connected);

					LastError = null;
					Session.RaiseDone(0, "");
					if (ReceiveSignal != null) ReceiveSignal.Set();
				}
				else
				{
					SetState(CurrentState);
					OpenDataChannel();
				}
			}
		}

		/// <summary>
		/// Ends a connection that stayed idle beyond Session.Timeout. The socket fields are cleared
		/// before closing, so callbacks triggered by the close find them null, and
		/// OnControlReceived keeps the TimeoutException. A state ordered below Connected is
		/// reported through RaiseConnected as a failed connect; otherwise RaiseDisconnected is
		/// raised.
		/// </summary>
		private static void HandleTimeout(FtpProtocolHandler h)
		{
			h.CancelTimeoutTimer();
			if (h.Session.Timeout == 0) return;

			bool running = false;
			if (h.State != SolvaFen.Client.States.Disconnected) running = true;

			h.CancelTimeoutTimer();
			h.LastError = new SolvaFen.Exceptions.FtpDLX.TimeoutException("Timeout occured due to inactivity");

			try
			{
				ProxySocket cs = h.ControlSocket;
				ProxySocket ds = h.DataSocket;

				h.ControlSocket = null;

				if (h.Session.RateTimer != null)
				{
					h.Session.RateBytes = 0;
					h.Session.RateTimer.Change(-1, -1);
					h.Session.RateTimer.Dispose();
					h.Session.RateTimer = null;
				}
				h.DataSocket = null;

				if (cs != null)
				{
					cs.Close();
					cs = null;
				}

				if (ds != null)
				{
					ds.Close();
					ds = null;
				}
			}
			catch (Exception )
			{
			}

			if (h.State < SolvaFen.Client.States.Connected)
			{
				if (h.State != SolvaFen.Client.States.Disconnected)
				{
					h.SetState(SolvaFen.Client.States.Disconnected);
					h.Session.RaiseConnected(h.LastError);
				}
			}
			else
			{
				h.SetState(SolvaFen.Client.States.Disconnected);

				if (running)
					h.Session.RaiseDisconnected(h.LastError);
			}
			if (h.ReceiveSignal != null) h.ReceiveSignal.Set();
		}

		/// <summary>
		/// Every 100 ms the allowance grows by one quantum, and a paused upload or download is
		/// resumed. RateBytes is not lowered here, so with a quantum of 1000 the total allowed
		/// after five ticks is 6000 bytes. Monitor.TryEnter on RateLock skips the resume, instead
		/// of waiting, when another tick is still running it.
		/// </summary>
		private static void OnRateTimer(object arg1)
		{
			FtpProtocolHandler handler = (FtpProtocolHandler)arg1;
			handler.Session.RateAllowance += handler.Session.RateQuantum;

			if (handler.Session.SendThrottled && handler.State == SolvaFen.Client.States.Sending)
			{
				if (Monitor.TryEnter(handler.Session.RateLock))
				{
					handler.Session.SendThrottled = false;
					handler.SendNextChunk();
					Monitor.Exit(handler.Session.RateLock);
				}
			}
			if (handler.Session.ReceiveThrottled && handler.State == SolvaFen.Client.States.Receiving)
			{
				if (Monitor.TryEnter(handler.Session.RateLock))
				{
					handler.Session.ReceiveThrottled = false;
					handler.ProcessReceivedData(null);
					Monitor.Exit(handler.Session.RateLock);
				}
			}
		}
	}
}
