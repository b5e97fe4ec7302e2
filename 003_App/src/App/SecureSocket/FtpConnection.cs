/*
 * Runs one FTP client connection as an asynchronous state machine over a control socket and a
 * separate data socket. Entry methods record the target path and operationState, then send a first
 * command through SendCommand2. Each reply arrives in OnControlReceived, is parsed by
 * ReadReplyLine and ReadFinalReply, and HandleReply dispatches on State to a handler that either
 * sends the next command or finishes. Finishing means ChangeState(Connected), a session event and
 * CompletionEvent.Set. A transfer ends only once the data channel has closed and a 226 or 250
 * reply has arrived; dataChannelClosed and transferReplyCode track these two events under a lock
 * on controlSocket.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;

using App.Text;
using Checksums;
using SolvaFen.Client;
using SolvaFen.Client.Ftp.Debug;
using SolvaFen.Exceptions.FtpDLX;
using SolvaFen.Net.Sockets;

namespace App.SecureSocket
{
   internal class FtpConnection : TransferSessionBase
   {
      /// <summary>
      /// Set once the account command carrying session.Domain2 has gone out in login stage 1. A
      /// second 33x reply then fails the logon instead of sending the account again.
      /// ProcessResponse resets it for each new connection.
      /// </summary>
      internal bool accountSent;
      /// <summary>
      /// Chosen in ProcessResponse from the resolved host's address family. It selects the extended
      /// passive and port commands, the '|'-delimited passive reply parser and IPv6 sockets. When
      /// it is set, proxy settings are not copied to the data socket.
      /// </summary>
      internal bool useIPv6;

      internal bool timerPaused;
      /// <summary>
      /// When true, a listing sends the name-only listing command from GetText2253. Otherwise it
      /// sends the full listing command followed by session.SecondaryPath.
      /// </summary>
      internal bool nameListOnly;

      /// <summary>
      /// Holds the attribute request being applied, so that a reply in SettingAttributes can be
      /// handed back to ProcessAttributeReply together with its reply code.
      /// </summary>
      internal FtpSession.FileTimeInfo pendingAttributes;
      /// <summary>
      /// Filled by the attribute query steps in ProcessItemReply. It is then either raised to the
      /// session as a directory item or used to stamp times onto the downloaded local file.
      /// </summary>
      internal DirItem currentDirItem;
      /// <summary>
      /// stepIndex counts query steps answered so far, whether they succeeded or failed.
      /// failedSteps counts the non-2xx replies among them. If the two are equal once no command is
      /// left, every step failed and code 500 is reported.
      /// </summary>
      internal int stepIndex;
      internal int failedSteps;

      /// <summary>
      /// The operation that was requested (Receiving, Sending, ListingDirectory, RenamingFile). It
      /// persists while State passes through preparatory states such as SettingTransferMode,
      /// ChangingDirectory and CheckRemoteSize, and is restored with ChangeState(operationState)
      /// when the real command is due.
      /// </summary>
      internal States operationState;
      internal Checksums.FtpSession session;

      /// <summary>
      /// Window of dataBuffer filled by the last data receive that is still unprocessed. The
      /// throttle in ProcessReceivedData can consume part of it and leave the rest for
      /// OnThrottleTick.
      /// </summary>
      private int receiveOffset;
      private int receiveCount;

      /// <summary>
      /// controlSocket carries commands and replies. dataSocket is the data channel: connected
      /// outward in passive mode, or accepted in active mode. listenSocket exists only between
      /// OpenActiveDataPort and the accept in OnDataConnected.
      /// </summary>
      internal ProxySocket controlSocket;
      internal ProxySocket dataSocket;
      internal ProxySocket listenSocket;

      /// <summary>
      /// One-second timer created in ProcessResponse that drives OnKeepAliveTick for idle commands
      /// and timeouts. It is separate from session.KeepAliveTimer, which is the 100 ms byte-rate
      /// timer driving OnThrottleTick.
      /// </summary>
      protected System.Threading.Timer keepAliveTimer;

      /// <summary>
      /// The two halves of transfer completion: the final 226/250 code from the control channel and
      /// the closing of the data channel. Whichever arrives second finishes the transfer. Both are
      /// set and read inside lock(controlSocket).
      /// </summary>
      private int transferReplyCode;
      private bool dataChannelClosed;

      /// <summary>
      /// Gates data reads. While it is false, OnDataReceived parks its result in pendingReadResult
      /// without consuming it. StartDataTransfer sets it once the transfer command is about to go
      /// out, then replays the parked read on a new thread.
      /// </summary>
      protected bool awaitingListing;
      private IAsyncResult pendingReadResult;

      /// <summary>
      /// Upload handshake flags. dataSent is set when the data socket is connected or accepted;
      /// dataDone is set when a 125 or 150 reply arrives. The first chunk is sent by whichever of
      /// the two events comes last, so data never flows before both are ready.
      /// </summary>
      internal bool dataSent;
      internal bool dataDone;

      /// <summary>
      /// Last pending asynchronous operation on each socket. BeginRead ends a still-recorded
      /// receive before starting a new one, and ProcessResponse does the same for a stale connect.
      /// </summary>
      internal IAsyncResult controlReadAsync;
      internal IAsyncResult controlWriteAsync;
      internal IAsyncResult controlConnectAsync;
      internal IAsyncResult dataReadAsync;
      internal IAsyncResult dataWriteAsync;
      internal IAsyncResult dataConnectAsync;

      /// <summary>
      /// ProcessResponse replaces both buffers before a connection starts, using
      /// session.BufferSize2 bytes or 32768. The data buffer length also caps the size of each
      /// upload chunk in SendNextChunk.
      /// </summary>
      private byte [] controlBuffer = new byte [65535];
      private byte [] dataBuffer = new byte [65535];

      /// <summary>
      /// Accumulates raw control-channel bytes. ReadReplyLine inspects Buffer at Position to find
      /// the three-digit code and to tell whether a line is the last of a multi-line reply.
      /// </summary>
      internal LineReader responseReader;

      /// <summary>
      /// Code of the reply currently being assembled. It is reused for continuation lines that do
      /// not begin with a digit.
      /// </summary>
      internal int lastReplyCode;

      /// <summary>
      /// Position in the logon sequence after the greeting: 0 handles the user reply, 1 the
      /// password reply, 2 the feature list, 3 the optional option commands, 4 sends GetText2282,
      /// and 5 parses that reply's quoted path.
      /// </summary>
      internal int loginStage;

      internal String currentDirectory;
      internal String currentName;

      /// <summary>
      /// Text of the reply being assembled, without code prefixes, with lines joined by GetText001.
      /// Each handler copies it and then clears it, so the next reply starts empty.
      /// </summary>
      internal String replyText = StringTable.GetText000();
      /// <summary>
      /// Last command sent through SendCommand2, stored without its terminator. It is passed to the
      /// reply events and written to the debug log.
      /// </summary>
      internal String lastCommand = StringTable.GetText000();

      /// <summary>
      /// Set when the size query fails or its text is not a number. Configure then treats the
      /// remote length as 0 and never skips a download as already complete.
      /// </summary>
      internal bool sizeUnknown;
      /// <summary>
      /// Feature flags set in login stage 2 from the feature list. utf8Enabled and supportsMlsd
      /// each trigger one extra command in stage 3 and are cleared after it is sent. mlsdFormat
      /// picks the time-setting command. supportsMlstFacts makes attribute queries use a single
      /// fact-list command.
      /// </summary>
      internal bool utf8Enabled;
      internal bool supportsMlsd;
      internal String lastGreeting;
      internal bool mlsdFormat;
      internal bool supportsMlstFacts;

      /// <summary>
      /// Step in ContinueSetup. Stage 0 decides whether compression is wanted, 1 sends the level, 9
      /// applies the level locally, and 10 moves on to the directory change. A non-2xx reply in
      /// SettingCompression before stage 9 jumps to 10.
      /// </summary>
      private int compressionStage;
      internal FtpConnection() : base()
      {
         // The reader exists before any connection because OnControlReceived appends to it.
         // SetPassive(false) sets it to null, which makes later control callbacks return early.
         responseReader = new LineReader();
      }
      /// <summary>
      /// Only drops references; it does not close sockets or stop keepAliveTimer. Closing happens
      /// in SetPassive(false) and HandleTimeout.
      /// </summary>
      public override void Dispose()
      {
         if( controlSocket != null )
            controlSocket = null;
         if( dataSocket != null )
            dataSocket = null;
         if( listenSocket != null )
            listenSocket = null;
         controlBuffer = null;
         dataBuffer = null;
         keepAliveTimer = null;
         responseReader = null;
         controlConnectAsync = null;
         controlWriteAsync = null;
         session = null;
      }
      /// <summary>
      /// Runs once the remote length is known and decides whether a transfer needs a restart
      /// offset. The reply code argument is not used. A resumed download that already has at least
      /// the remote length locally finishes as success without transferring. An upload whose remote
      /// copy is already as long as the local data also finishes. Otherwise the restart command for
      /// StartOffset is sent, and HandleRestReply takes its reply.
      /// </summary>
      internal void Configure( int h )
      {
         // Remote length as stored by HandleSizeReply; a failed size query counts as 0. Example:
         // remote 3000 bytes, resume on, download with StartOffset 5000: 5000 >= 3000, so nothing
         // is transferred.
         long i = TotalLength;
         if( sizeUnknown )
            i = 0;
         if (( session.ResumeTransfers == true ) 
            && ( StartOffset >= i ) 
            && ( operationState == SolvaFen.Client.States.Receiving )
            && ( sizeUnknown == false ) )
         {
            LastError = null;
            SetPassive( true );
            ChangeState( SolvaFen.Client.States.Connected);
            session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
            if( CompletionEvent != null )
               CompletionEvent.Set();
            return;
         }

         // For uploads, EndOffset becomes the full local length, taken from DataStream if one was
         // supplied, otherwise from session.LocalPath opened read-only with sharing.
         if( operationState == SolvaFen.Client.States.Sending )
         {
            Exception x = null;

            try
            {
               if( DataStream != null )
               {
                  EndOffset = DataStream.Length;
               }
               else
               {
                  Stream localFile;
                  localFile = System.IO.File.Open( session.LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite );
                  localFile.Seek( 0, System.IO.SeekOrigin.End );
                  EndOffset = localFile.Length;
                  localFile.Close();
               }
            }
            catch( Exception g )
            {
               x = g;
            }

            // If the local length cannot be measured, the upload ends the same way as a file that
            // is already complete. Example: remote 3000, local 8000 gives StartOffset 3000, and
            // the restart command then carries "3000".
            if( ( i >= EndOffset ) || ( x != null ) )
            {
               SetPassive( true );
               ChangeState( SolvaFen.Client.States.Connected );
               LastError = null;
               session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
               if ( CompletionEvent != null )
                  CompletionEvent.Set();
               return;
            }
            StartOffset = i;
         }

         // Reached for downloads that still need data and for uploads that need to resume. The
         // offset appended is StartOffset as it stands. A non-resumed download therefore sends
         // whatever StartOffset the caller set.
         String s = StringTable.GetText2233();
         s += StartOffset.ToString();
         ChangeState( SolvaFen.Client.States.SettingRestPosition ); 
         SendCommand2( s );
      }
      /// <summary>
      /// Sends the size query (GetText2234) for currentName in CheckRemoteSize, so HandleSizeReply
      /// receives the reply. Called after the directory change for downloads and for resumed
      /// uploads.
      /// </summary>
      internal void ResetInflate()
      {
         ChangeState( SolvaFen.Client.States.CheckRemoteSize );
         SendCommand2( StringTable.GetText2234() + currentName );
      }
      /// <summary>
      /// Splits the path at its last '/'. Example: "/a/b" gives directory "/a" and name "b"; "/x"
      /// gives an empty directory, which is replaced by GetText009; "dir" gives directory "dir" and
      /// an empty name. With a name, the directory-change prefix (GetText2235) goes first and
      /// HandleRemoveDirectoryReply sends GetText2236 with the name afterwards. Without a name,
      /// GetText2236 with the directory is sent at once.
      /// </summary>
      internal override void ReceiveLine( String h )
      {
         ChangeState( SolvaFen.Client.States.RemovingDirectory );
         int i = h.LastIndexOf('/');
         if( i >= 0 )
         {
            currentDirectory = h.Substring( 0, i );
            currentName = h.Substring( i + 1 );
            if( currentDirectory.Length == 0 )
               currentDirectory = StringTable.GetText009();
         }
         else
         {
            currentDirectory = h;
            currentName = StringTable.GetText000();
         }
         if( currentName.Length > 0 )
            SendCommand2( StringTable.GetText2235() + currentDirectory );
         else
            SendCommand2( StringTable.GetText2236() + currentDirectory );
      }
      /// <summary>
      /// Two-command rename in which h is kept as currentName and i is the other path. When i
      /// contains '/', its last segment is stored in currentDirectory and the part before it
      /// becomes the directory to change into. HandleChangeDirectoryReply then sends GetText2237
      /// with that segment. Example: i = "/docs/new.txt" changes into "/docs" and sends GetText2237
      /// + "new.txt". A 350 reply then triggers GetText2302 + h in HandleRenameReply.
      /// </summary>
      internal override void SendCommandWithArgument( String h, String i )
      {
         currentName = h;
         ChangeState( SolvaFen.Client.States.RenamingFile );
         int y = i.LastIndexOf('/');

         if( y >= 0 )
         {
            String z = i.Substring( 0, y );
            currentDirectory = i.Substring( y + 1 );
            // A path directly under the root leaves an empty directory part, which is replaced by
            // GetText009.
            if( z.Length == 0 )
               z = StringTable.GetText009();
            operationState = SolvaFen.Client.States.RenamingFile;
            ResolveAddressFamily( z );
            return;
         }
         currentDirectory = StringTable.GetText000();
         currentName = h;
         SendCommand2( StringTable.GetText2237() + i );
      }
      /// <summary>
      /// Sends GetText2238 with the name in RemovingFile. HandleSimpleReply accepts any 25x reply
      /// as success.
      /// </summary>
      internal override void SendText( String h )
      {
         currentDirectory = StringTable.GetText000();
         currentName = h;
         ChangeState( SolvaFen.Client.States.RemovingFile );
         SendCommand2( StringTable.GetText2238() + currentName );
      }

      internal override void Disconnect()
      {
         // This override always throws a ProtocolException carrying the GetText2239 message.
         throw new ProtocolException( StringTable.GetText2239() );
      }
      /// <summary>
      /// Builds a checksum command: an algorithm prefix chosen by type (CRC, MD5 or SHA1; other
      /// values leave it empty), then GetText2243, the file name and GetText2244. A range is
      /// appended only when both y and z are non-negative. Example: y = 100, z = 50 formats
      /// GetText2245 with 100 and 150. HandleChecksumReply raises the 25x reply text as data.
      /// </summary>
      internal override void VerifyIntegrity( IntegrityCheckTypes h, String i, int y, int z )
      {
         currentDirectory = StringTable.GetText000();
         currentName = i;
         ChangeState( SolvaFen.Client.States.CalculatingRemoteCRC );
         String s = StringTable.GetText000();
         switch( h )
         {
         case IntegrityCheckTypes.CRC:
            s = StringTable.GetText2240();
            break;
         case IntegrityCheckTypes.MD5:
            s = StringTable.GetText2241();
            break;
         case IntegrityCheckTypes.SHA1:            
            s = StringTable.GetText2242();
            break;
         }
         s += StringTable.GetText2243();
         s += i;
         s += StringTable.GetText2244();
         if( y >= 0 && z >= 0 )
         {
            s += StringTable.GetText011();
            s += String.Format( StringTable.GetText2245(), y, y + z );
         }
         SendCommand2( s );
      }
      /// <summary>
      /// Sends the given text as-is on the control socket in Executing state. Unlike SendCommand2,
      /// it adds no terminator, skips RaisePathChanging and leaves lastCommand unchanged, so the
      /// caller must supply the line ending. HandleReply treats any complete reply in Executing as
      /// success.
      /// </summary>
      internal override void ChangeDirectory( string command )
      {
         currentDirectory = StringTable.GetText000();
         currentName = StringTable.GetText000();
         ChangeState( SolvaFen.Client.States.Executing );

         byte[] bytes = session.ResponseBuffer.Encoding.GetBytes( command );
         controlWriteAsync = controlSocket.BeginQueueSend( bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback( OnCommandSent ), this );
      }
      /// <summary>
      /// Sends the directory-change prefix (GetText2235) with h and the GetText001 terminator
      /// directly, bypassing RaisePathChanging and lastCommand. In CheckingDirectory a 25x reply
      /// counts as success, so this reports whether the server accepts h as a directory to change
      /// into.
      /// </summary>
      internal override void RemoveItem(String h)
      {
         currentDirectory = StringTable.GetText000();
         currentName = StringTable.GetText000();
         ChangeState( SolvaFen.Client.States.CheckingDirectory );
         String s = StringTable.GetText2235() + h + StringTable.GetText001();
         byte [] bytes = session.ResponseBuffer.Encoding.GetBytes( s );
         controlWriteAsync = controlSocket.BeginQueueSend( bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback( OnCommandSent ), this );
      }
      /// <summary>
      /// Sends GetText2246 with the name in MakingDirectory. Any 25x reply counts as success in
      /// HandleSimpleReply.
      /// </summary>
      internal override void SendCommand( String h )
      {
         currentDirectory = StringTable.GetText000();
         currentName = h;
         ChangeState( SolvaFen.Client.States.MakingDirectory );
         SendCommand2( StringTable.GetText2246() + currentName );
      }
      /// <summary>
      /// Starts an upload. It clears both handshake flags, sets operationState to Sending and
      /// begins with the transfer-type command: GetText139 for ASCII mode, GetText370 otherwise.
      /// The chain then runs through HandleTransferModeReply, ContinueSetup, the directory change,
      /// the optional size and restart commands, the data channel and finally StartDataTransfer.
      /// </summary>
      internal override void OpenRemoteFile(String h)
      {
         dataSent = false;
         dataDone = false;
         currentDirectory = StringTable.GetText000();
         currentName = h;
         operationState = SolvaFen.Client.States.Sending;
         if ( session.TransferMode == TransferModes.AscII )
            SetTransferMode( StringTable.GetText139() );
         else
            SetTransferMode( StringTable.GetText370() );
      }
      /// <summary>
      /// Starts an attribute query of session.RemotePath with a fresh DirItem. ProcessItemReply(0)
      /// sends the first step. It is also called after a recursive download in SettingDate state,
      /// so that the remote times are copied onto the local file.
      /// </summary>
      internal override void Connect()
      {
         currentDirItem = new DirItem();
         currentDirItem.Format = session.ListingFormat;
         stepIndex = 0;
         failedSteps = 0;
         ProcessItemReply( 0 );
      }

      /// <summary>
      /// h = 0 means no reply is in hand and the command for stepIndex should be sent. A non-zero h
      /// is the reply to the current step. Step 0 yields the size or a fact line, and step 1 yields
      /// the modification time. The reply text is taken and cleared first, so each step sees only
      /// its own reply.
      /// </summary>
      internal void ProcessItemReply( int h )
      {
         String currMessage = replyText;
         replyText = StringTable.GetText000();
         if( h != 0 )
         {
            if( h / 100 == 2 )
            {
               switch( stepIndex )
               {
               case 0:
				   // With fact support, the first line of the reply containing ';' is parsed by
				   // DirItemsCollection into currentDirItem. The loop stops at that line when
				   // parsing returns an item, at the end of the text, or at an empty line.
				   if (supportsMlstFacts)
				   {
					   LineReader rn = new LineReader();
					   rn.Append(currMessage);
					   string dirLine;
					   do
					   {
						   dirLine = rn.ReadLine();
						   if (dirLine != null && dirLine != StringTable.GetText000())
						   {
							   if (dirLine.IndexOf(';') >= 0)
							   {
								   DirItemsCollection items = new DirItemsCollection();
								   DirItem item = items.ParseLine(dirLine);
								   currentDirItem = item;
								   if (currentDirItem != null) dirLine = null;
							   }
						   }
						   if (dirLine == null)
							   break;
					   }
					   while (dirLine != StringTable.GetText000());
				   }
				   else
				   {
					   // Without fact support, step 0 expects the reply text to be the plain byte
					   // count.
					   currentDirItem.Size = Convert.ToInt64(currMessage);
				   }
                  break;
               case 1:
                  try
                  {
                     // Expects the reply to begin with 14 digits in the order year (4), month,
                     // day, hour, minute, second. Any parse or range failure is swallowed and
                     // leaves ModificationTime unchanged.
                     currentDirItem.ModificationTime = new DateTime( Convert.ToInt32(currMessage.Substring(0,4)),
                        Convert.ToInt32(currMessage.Substring(4,2)),
                        Convert.ToInt32(currMessage.Substring(6,2)),
                        Convert.ToInt32(currMessage.Substring(8,2)),
                        Convert.ToInt32(currMessage.Substring(10,2)),
                        Convert.ToInt32(currMessage.Substring(12,2)) );
                  }
                  catch( Exception ){}
                  break;
               }
            }
            else
               failedSteps++;
            // The step counter advances on failure as well, so a refused size query still moves on
            // to the time query.
            stepIndex ++;
            
         }

         String s = StringTable.GetText000();
         switch( stepIndex )
         {
         case 0:
            // With fact support, one fact-list command (GetText2247) replaces the size query.
            if (supportsMlstFacts)
			{
               s = StringTable.GetText2247();
			}
			else
			{
			   s = StringTable.GetText2234();		
			}
			s += session.RemotePath;
			break;
         case 1:
            // With fact support, step 1 is skipped by bumping stepIndex and re-entering with no
            // reply, so the single fact query covers both size and time.
            if (!supportsMlstFacts)
			{
               s = StringTable.GetText2248() + session.RemotePath;
			}
			else
			{
			   stepIndex++;
			   ProcessItemReply(0);
			   return;
			}
            break;
         }

         if( s.Length > 0 )
         {
            
            // SettingDate is kept across steps because it decides the final action: stamping the
            // local file rather than raising the item.
            if( State != SolvaFen.Client.States.SettingDate )
               ChangeState( SolvaFen.Client.States.GettingAttributes );
            SendCommand2( s );
         
         }
         else
         if( failedSteps == stepIndex )
         {
            ChangeState( SolvaFen.Client.States.Connected );
            session.RaiseReplyCodeReceived( 500, StringTable.GetText2249() );
            if ( CompletionEvent != null )
               CompletionEvent.Set();
         }
         else
         {
            if( State == SolvaFen.Client.States.SettingDate )
            {
               // After a recursive download, the remote access and modification times are
               // converted to local time and written to the file at session.ResultPath.
               FileInfo f = new FileInfo( session.ResultPath );
               f.LastAccessTime = currentDirItem.AccessTime.ToLocalTime();
               f.LastWriteTime = currentDirItem.ModificationTime.ToLocalTime();
            }
            else
            {
               currentDirItem.Format = session.ListingFormat;
               session.RaiseDirItemReceived( currentDirItem );
            }
            ChangeState( SolvaFen.Client.States.Connected );
            session.ReportSuccess();
            if( CompletionEvent != null )
               CompletionEvent.Set();
         }
      }

      /// <summary>
      /// Starts applying the attribute changes described by h with no reply in hand.
      /// </summary>
      internal override void ProcessListing( FtpSession.FileTimeInfo h )
      {
         ProcessAttributeReply( h , 0);
      }
      /// <summary>
      /// Handles the change bits of h.Flags one at a time. Bit 4 sends GetText2250 with Uid and the
      /// path. Bit 8 sends the time-setting command. When a bit's command gets a 2xx reply, the bit
      /// is cleared and the method re-enters for the next one; a non-2xx reply fails the operation.
      /// Example: Flags 12 sends the bit-4 command first, then the bit-8 command, and succeeds at
      /// Flags 0.
      /// </summary>
      internal void ProcessAttributeReply( FtpSession.FileTimeInfo h, int i )
      {
         String currMessage = replyText;
         replyText = StringTable.GetText000();

         String s = StringTable.GetText000();
         if( ( h.Flags & 4 ) == 4 )
         {
            if( i != 0 )
            {
               if( i / 100 != 2 )
                  HandleFailure( i, currMessage );
               else
               {
                  h.Flags -= 4;
                  ProcessListing( h );
               }
               return;
            }
            s = StringTable.GetText2250() + h.Uid.ToString() + StringTable.GetText011() + session.RemotePath;
         }
         else
         if( ( h.Flags & 8 ) == 8 )
         {
            if( i != 0 )
            {
               if( i / 100 != 2 )
                  HandleFailure( i, currMessage );
               else
               {
                  h.Flags -= 8;
                  ProcessListing( h );
               }
               return;
            }

			if (mlsdFormat)
			{
				s = StringTable.GetText2251();
			}
			else
			{
				s = StringTable.GetText2248();	
			}
            // ModifyTime counts seconds from session.Epoch; 86400 means one day after it. With
            // ListingFormat 0 the time is converted to local time before GetText2252 formats its
            // six fields.
            DateTime dt = session.Epoch.AddSeconds( h.ModifyTime );
            if( (int)session.ListingFormat == 0 )
               dt = dt.ToLocalTime();
            s += String.Format( StringTable.GetText2252(), dt.Year, dt.Month, dt.Day,
               dt.Hour, dt.Minute, dt.Second );
            s = s + StringTable.GetText011() + session.RemotePath;   
         }
        
         // An empty command means no bits remain (or none were set), so the operation completes
         // successfully.
         if( s.Length > 0 )
         {
            // Stored so that HandleReply can pass the same request back when the reply arrives in
            // SettingAttributes.
            pendingAttributes = h;
            ChangeState( SolvaFen.Client.States.SettingAttributes );
            SendCommand2( s );
         }
         else
         {
            ChangeState( SolvaFen.Client.States.Connected );
            session.ReportSuccess();
            if( CompletionEvent != null )
               CompletionEvent.Set();
         }
      }
      /// <summary>
      /// Starts a download of h. It sets operationState to Receiving, clears the size and listing
      /// gates, and then sends the transfer-type command the same way uploads do.
      /// </summary>
      internal override void LogMessage(string h)
      {
         currentDirectory = StringTable.GetText000();
         currentName = h;
         operationState = States.Receiving;
         sizeUnknown = false;
         awaitingListing = false;
         // When a rate limit is configured, the 100 ms throttle timer is restarted with a fresh
         // budget. BytesTotal is the number of bytes allowed so far and BytesThisInterval the
         // number used, both running totals since the timer started. OnThrottleTick adds
         // TimeoutTicks to the allowance on each tick.
         if( session.Timeout() != 0 )
         {
            if( session.KeepAliveTimer != null )
            {
               session.BytesThisInterval = 0;
               session.KeepAliveTimer.Change( -1, -1 );
			    session.KeepAliveTimer.Dispose();
			    session.KeepAliveTimer = null;
            }
            timerPaused = false;
            session.BytesTotal = session.TimeoutTicks;
            session.KeepAliveTimer = new System.Threading.Timer( new TimerCallback(OnThrottleTick), this, 100, 100 );
         }
         if( session.TransferMode == TransferModes.AscII )
            SetTransferMode( StringTable.GetText139() );
         else
            SetTransferMode( StringTable.GetText370() );
      }

      /// <summary>
      /// Common failure exit used by every handler. Under a lock on the session it drops buffered
      /// reply bytes, records a ProtocolException with the text i, and tears down the data side
      /// through SetPassive(true) while keeping the control connection. It then returns to
      /// Connected, raises the original reply code with the text and signals completion. A null
      /// session makes it do nothing, and exceptions are swallowed so that socket callbacks can
      /// continue.
      /// </summary>
      internal void HandleFailure( int h, String i )
      {
         try
         {
            Checksums.FtpSession owner = session;
            if( owner != null )
            {
               lock( owner )
               {
                  responseReader.Clear();
                  LastError = new ProtocolException( i );
                  SetPassive( true );
                  ChangeState( States.Connected );
                  owner.RaiseReplyCodeReceived( h, i );
                  if( CompletionEvent != null )
                     CompletionEvent.Set();
               }
            }
         }
         catch( Exception )
         {
         }
      }

      /// <summary>
      /// Sends the transfer command once the data channel is ready, that is after a passive
      /// connect, a 350 restart reply or a 200 port reply. saved is the state before State is
      /// restored to operationState, and it tells whether the caller came from the passive setup.
      /// </summary>
      internal virtual void StartDataTransfer()
      {
         String s = StringTable.GetText000();
         States saved = State;
         ChangeState( operationState );
         switch( State )
         {
         case States.ListingDirectory:
            // A listing sets awaitingListing so that data reads are consumed. In passive mode it
            // starts reading before the command goes out, so no early data is missed.
            if( nameListOnly )
               s = StringTable.GetText2253();
            else
            {
               s = StringTable.CachedString1551();
               if (session.SecondaryPath.Length > 0)
               {
                  s += StringTable.GetText011();
                  s += session.SecondaryPath;
               }
            }
            awaitingListing = true;
            if( session.UsePassiveMode )
               ReadDataChannel();
            SendCommand2( s );
            return;
         case States.Receiving:
            // Only for FTPSimplicit with resume on: coming straight from the passive connect, the
            // restart offset is negotiated through Configure first, and the reply to that comes
            // back here later from HandleRestReply.
            if( ( saved == States.GettingDataChannel ) && session.ResumeTransfers &&
               ( session.Protocol() == Protocols.FTPSimplicit ) )
            {
               Configure(150);
               return;
            }
            s = StringTable.GetText2254();
            awaitingListing = true;
            if( session.UsePassiveMode )
               ReadDataChannel();
            break;
         case States.Sending:
            if( ( saved == States.GettingDataChannel ) && session.ResumeTransfers &&
               ( session.Protocol() == Protocols.FTPSimplicit ) )
            {
               Configure(150);
               return;
            }
            // Uploads pick GetText2255 when session.IsConnected is true and GetText2256 otherwise.
            // Unlike downloads, the first chunk waits for the 125/150 reply and the data
            // connection.
            if( session.IsConnected )
               s = StringTable.GetText2255();
            else
               s = StringTable.GetText2256();
            break;
         }
         // Every transfer command ends with the GetText011 separator and currentName.
         s += StringTable.GetText011();
         s += currentName;
         SendCommand2( s );
         // A data read that completed while awaitingListing was still false is replayed on a new
         // thread through ResumePendingRead.
         if(pendingReadResult != null)
         {
            Log.Write( StringTable.GetText2257() );
            new Thread(new ThreadStart(this.ResumePendingRead)).Start();
         }
      }

      /// <summary>
      /// Handles the reply to the passive command. Any previous data socket is closed and the
      /// throttle timer stopped. Only 22x codes are accepted. The host and port are taken from the
      /// reply, and then an outgoing data connection is started whose callback is OnDataWritten.
      /// </summary>
      internal void OpenDataConnection( int h, String i )
      {
         if( dataSocket != null )
         {
            if( session.KeepAliveTimer != null )
            {
               session.BytesThisInterval = 0;
               session.KeepAliveTimer.Change( -1, -1 );
               session.KeepAliveTimer.Dispose();
               session.KeepAliveTimer = null;
            }
            dataSocket.Close();
            dataSocket = null;
         }

         if( h / 10 != 22 )
         {
            HandleFailure( h , i );
            return;
         }

         String host = null;
         int port = 0;

         if( useIPv6 )//IPV6
         {
            // IPv6 form: the text between parentheses is split on '|'. Example: "(|||50000|)"
            // splits into "", "", "", "50000", "", giving port 50000 from the fourth field.
            int p = i.IndexOf('(');
            string str = i;
            if( p >= 0 )
            {
               int p1 = i.IndexOf(')',p + 1);
               if( p1 > 0 )
                  str = i.Substring(p + 1, p1 - p - 1);
            }
            else
            {
               HandleFailure(h, i);
               return;
            }
            string[] commas = str.Split(new char[]{'|'});

            if ( commas.Length < 3 )
            {
               HandleFailure(h, i);
               return;
            }

            // An empty address field means the control connection's remote address is used, and it
            // must be a 16-byte address. Any explicit address in the reply is refused.
            if ( commas[0].Length == 0 ) //Same as socket
            {
               var ep = (IPEndPoint)controlSocket.Connection.RemoteEndPoint;
               if ( ep.Address.GetAddressBytes().Length < 16 )
               {
                  HandleFailure(h, i);
                  return;
               }
               host = ep.Address.ToString();
            }
            else 
            {
               HandleFailure(h, i);
               return;
            }

            port = Convert.ToUInt16(commas[3]);
         }
         else
         {
            // IPv4 form: the six numbers are taken from between the parentheses or, if there are
            // none, from the first digit onward.
            int p = i.IndexOf('(');
            string str = i;
            if( p >= 0 )
            {
               int p1 = i.IndexOf(')',p + 1);
               if( p1 > 0 )
                  str = i.Substring(p + 1, p1 - p - 1);
            }
            else
            {
               char[] dst = {'0','1','2','3','4','5','6','7','8','9'};
               p = i.IndexOfAny(dst);
               str = str.Substring(p);
            }
            string[] commas = str.Split(new char[]{','});
            // The four address numbers are joined with GetText052, and the port is the high byte
            // times 256 plus the low byte. Example: "10,0,0,5,195,80" gives port 195 × 256 + 80 =
            // 50000.
            if ( commas.Length == 6 )
            {
               host = commas[0] + StringTable.GetText052() + commas[1] + StringTable.GetText052() + commas[2] + StringTable.GetText052() + commas[3];
               port = Convert.ToInt16( commas[4] ) * 256 + Convert.ToInt16( commas[5] );
            }
            else
            {
               HandleFailure(h,i);
               return;
            }
         }
  
         ProxySocket ss;
         if( useIPv6 )
            ss = new ProxySocket( AddressFamily.InterNetworkV6 , SocketType.Stream, ProtocolType.Tcp );
         else
            ss = new ProxySocket( AddressFamily.InterNetwork , SocketType.Stream, ProtocolType.Tcp );

         // The data socket gets the same TLS protocol set and target host as the control socket.
         // Proxy settings are copied only for IPv4.
         ss.Protocols = session.SslProtocol;

         ss.TargetHost = session.Host();

         // Both completion halves are cleared before a new transfer can report either of them.
         dataChannelClosed = false;
         transferReplyCode = 0;

         if( !useIPv6 )
         {
            ss.proxyType = session.ProxyType;
            ss.proxyHost = session.ProxyHost;
            ss.username = session.ProxyUser;
            ss.password = session.ProxyPassword;
            ss.proxyPort = session.ProxyPort;
         }

         dataSocket = ss;
         // With resume on, a transfer switches to CheckRemoteSize so that OnDataWritten, after
         // connecting, calls Configure for the restart offset instead of StartDataTransfer.
         switch( operationState )
         {
         case SolvaFen.Client.States.Receiving:
         case SolvaFen.Client.States.Sending:
            if ( session.ResumeTransfers ) 
            {
               ChangeState( States.CheckRemoteSize );
            }
            break;
         }

         // With KeepAliveEnabled, the connection goes to session.Host3 instead of the host given
         // in the reply. The port always comes from the reply.
         if( session.KeepAliveEnabled == false )
            dataConnectAsync = ss.BeginConnectToHost( host, port, new AsyncCallback(OnDataWritten), this );
         else
            dataConnectAsync = ss.BeginConnectToHost( session.Host3, port, new AsyncCallback(OnDataWritten), this );

         ss = null;
      }
      /// <summary>
      /// Prepares a data channel for the current operation. Any old data socket is closed first.
      /// </summary>
      internal void OpenActiveDataPort()
      {
         if( dataSocket != null )
         {
            if( session.KeepAliveTimer != null )
            {
               session.BytesThisInterval = 0;
               session.KeepAliveTimer.Change( -1, -1 );
               session.KeepAliveTimer.Dispose();
               session.KeepAliveTimer = null;
            }
            dataSocket.Close();
            dataSocket = null;
         }
         String s;
         // Passive mode sends GetText2258 for IPv6 or GetText2259 for IPv4 in GettingDataChannel,
         // and OpenDataConnection handles the reply. Clearing pendingReadResult and
         // awaitingListing discards any state left over from a previous transfer.
         if( session.UsePassiveMode )
         {
            pendingReadResult = null;
            awaitingListing = false;
            if( useIPv6 )
               s = StringTable.GetText2258();
            else
               s = StringTable.GetText2259();
            ChangeState( SolvaFen.Client.States.GettingDataChannel );
            SendCommand2( s );
         }
         else
         {
            if( useIPv6 )
               listenSocket = new ProxySocket( AddressFamily.InterNetworkV6 , SocketType.Stream, ProtocolType.Tcp );
            else
               listenSocket = new ProxySocket( AddressFamily.InterNetwork , SocketType.Stream, ProtocolType.Tcp );
            listenSocket.Protocols = session.SslProtocol;
            listenSocket.TargetHost = session.Host();
            dataChannelClosed = false;
            transferReplyCode = 0;
            // Active mode binds a listener to the control connection's local address with port 0,
            // so the system picks a free port. The listener accepts one connection through
            // OnDataConnected.
            IPEndPoint serverEP = (IPEndPoint) controlSocket.GetLocalEndPoint();
            
            serverEP.Port = 0;
            try
            {
               listenSocket.Bind( serverEP );
               serverEP = (IPEndPoint)listenSocket.GetLocalEndPoint();
               listenSocket.Listen( 1 );
               dataConnectAsync = listenSocket.BeginAccept( new AsyncCallback(this.OnDataConnected), this );
               if( useIPv6 )
               {
                  byte [] adx = serverEP.Address.GetAddressBytes();
                  // The IPv6 announcement formats all 16 address bytes with GetText2260 and the
                  // port with GetText2262, wrapped in GetText2261 and GetText042.
                  string ip = String.Format(StringTable.GetText2260(), adx[0], adx[1], adx[2], adx[3], adx[4], adx[5], adx[6], adx[7], adx[8], adx[9], adx[10], adx[11], adx[12], adx[13], adx[14], adx[15]);
                  s = StringTable.GetText2261() + ip + String.Format(StringTable.GetText2262(), serverEP.Port ) + StringTable.GetText042();
               }
               else
               {
                  byte [] adx = serverEP.Address.GetAddressBytes();
                  // The IPv4 announcement splits the port into two bytes. Example: port 50000
                  // gives 195 and 80, since 195 × 256 + 80 = 50000.
                  s = String.Format( StringTable.GetText2263(), adx[0], adx[1], adx[2], adx[3],
                     serverEP.Port / 256, serverEP.Port % 256 );
               }

               pendingReadResult = null;
               awaitingListing = false;
               // With resume on, the port reply for a transfer goes to HandleRestReply, whose 200
               // branch calls Configure to send the offset. Otherwise the operation's own handler
               // receives it, and its 200 branch calls StartDataTransfer.
               if( session.ResumeTransfers && ( operationState != SolvaFen.Client.States.ListingDirectory ) )
                  ChangeState( SolvaFen.Client.States.SettingRestPosition );
               else
                  ChangeState( operationState );
               SendCommand2( s );
            }

            catch( Exception x )
            {
               // Bind, listen and accept-start failures are reported as code 500 carrying the
               // exception text.
               HandleFailure( 500, x.Message );
            }
         }
      }

      /// <summary>
      /// Sends the directory-change command (GetText2235 with h) in ChangingDirectory.
      /// HandleChangeDirectoryReply takes the reply.
      /// </summary>
      internal void ResolveAddressFamily(String h)
      {
         ChangeState( SolvaFen.Client.States.ChangingDirectory );
         SendCommand2( StringTable.GetText2235() + h );
      }
      /// <summary>
      /// Sends GetText2264 with the type in SettingTransferMode. HandleTransferModeReply continues
      /// the setup on a 2xx reply.
      /// </summary>
      internal void SetTransferMode(String h)
      {
         ChangeState( SolvaFen.Client.States.SettingTransferMode );
         SendCommand2( StringTable.GetText2264() + h );
      }

      /// <summary>
      /// Starts a listing of i, where h selects the name-only form. A listing always uses the
      /// GetText139 transfer type, whatever session.TransferMode says.
      /// </summary>
      internal override void ReportStatus(bool h, String i)
      {
         awaitingListing = false;
         currentDirectory = StringTable.GetText000();
         currentName = i;
         nameListOnly = h;
         operationState = States.ListingDirectory;
         SetTransferMode( StringTable.GetText139() );
      }


      /// <summary>
      /// Sends the abort command and tears down the data socket and stream at once, without waiting
      /// for the reply. The reply then arrives in Aborting and ends the operation as a 551 failure.
      /// </summary>
      internal override void Abort()
      {

         ChangeState( SolvaFen.Client.States.Aborting );
         SendCommand2( StringTable.GetText2265() );
         SetPassive( true );
      }

      /// <summary>
      /// Releases per-transfer resources: the listener, the data socket with its throttle timer,
      /// and DataStream (closed only when IsComplete is false). h true keeps the control connection
      /// for further commands. h false also closes the control socket, raises TransferFinished with
      /// LastError, stops the keep-alive timer and sets responseReader to null.
      /// </summary>
      internal override void SetPassive( bool h )
      {
         awaitingListing = false;
         dataSent = dataDone = false;
         if( listenSocket != null )
         {
            listenSocket.Close();
            listenSocket = null;
         }
         if( dataSocket != null )
         {
            if( session.KeepAliveTimer != null )
            {
               session.BytesThisInterval = 0;
			   session.KeepAliveTimer.Change( -1, -1 );
               session.KeepAliveTimer.Dispose();
               session.KeepAliveTimer = null;
            }
            dataSocket.Close();
            dataSocket = null;
         }
         if( DataStream != null )
         {
            if( !IsComplete )
               DataStream.Close();
            DataStream = null;
         }
         if( !h )
         {
            if( controlSocket != null )
            {
               controlSocket.Close();
               controlSocket = null;
               // The disconnect event and completion signal fire only if the control socket was
               // still open, so a repeated call does not raise them twice.
               ChangeState( States.Disconnected );
               session.RaiseTransferFinished( LastError );
               if( CompletionEvent != null )
               {
                  CompletionEvent.Set();
               }
            }

            StopKeepAlive();
            responseReader = null;
         }
      }

      internal void SendCommand2(String h)
      {
         // A handler of RaisePathChanging may rewrite the command by reference; when it leaves it
         // empty, nothing is sent.
         session.RaisePathChanging( ref h );

         if( h.Length == 0 )
            return;
         lastCommand = h;
         h += StringTable.GetText001();
         // Encoded with session.ResponseBuffer's encoding, which login stage 2 may switch to
         // UTF-8. The send is queued, and OnCommandSent completes it.
         byte [] bytes = session.ResponseBuffer.Encoding.GetBytes( h );
         controlWriteAsync = controlSocket.BeginQueueSend( bytes, 0, bytes.Length, SocketFlags.None, new AsyncCallback(OnCommandSent), this );
      }

      /// <summary>
      /// Reads the three ASCII digits at Position. Example: bytes "226" give 2 × 100 + 2 × 10 + 6 =
      /// 226. If fewer than three bytes are present, the index error is caught and 0 is returned,
      /// which callers treat as no complete reply yet.
      /// </summary>
      internal int ReadReplyCode()
      {
         try
         {
            return 
               ( responseReader.Buffer[responseReader.Position] - 48 ) * 100 +
               ( responseReader.Buffer[responseReader.Position+1] - 48 ) * 10 +
               responseReader.Buffer[responseReader.Position+2] - 48;			
         }
         catch( Exception ) {}
         return 0;
      }
      /// <summary>
      /// Reads one complete reply. While session.ReconnectCount is above zero, a 200 reply is taken
      /// as the answer to an idle command sent by OnKeepAliveTick: the count drops and the next
      /// reply is read. Example: count 1, buffer holding "200" and then "226" returns 226 with the
      /// count at 0.
      /// </summary>
      internal int ReadFinalReply()
      {
         int i = 0;
         while( true )
         {
            i = ReadReplyLine();
            if( Log.DebugEnabled )
            {
               String loggedCommand = lastCommand;
               // A command starting with the password prefix GetText2267 is logged as that prefix
               // followed by stars, so the password is not written to the log.
               if( loggedCommand.StartsWith( StringTable.GetText2267(), StringComparison.Ordinal ) )
                  loggedCommand = StringTable.GetText2267() + "***";
               Log.Write (
               loggedCommand + StringTable.GetText011()
               + i.ToString() + StringTable.GetText011()
               + replyText + StringTable.GetText001() );
            }

            if( ( session.ReconnectCount > 0 ) && ( i == 200 ) )
               lock(session)
                  session.ReconnectCount--;
            else
               break;
         }

         return i;
      }

      /// <summary>
      /// Returns the code of a completed reply, or 0 when the buffer does not yet hold the last
      /// line. Lines already consumed stay in replyText, so a reply split across several receives
      /// is assembled over several calls.
      /// </summary>
      internal int ReadReplyLine()
      {
         bool flag = false;

         if ( responseReader.Count() >= 3 )
         {
            // A first byte in the range '0' to ':' marks a line that starts with a code. Any other
            // line continues the reply identified by lastReplyCode.
            if( responseReader.Buffer[responseReader.Position] >= 48 && responseReader.Buffer[responseReader.Position] < 59 ) 
               flag = true;
         }
         else
         {
            return 0;
         }

         int i = 0;
         if ( flag )
            i = ReadReplyCode();
         else 
            i = lastReplyCode;

         while( i > 0 )
         {
            lastReplyCode = i;

            bool y = false;
            // The final line of a reply has a space after its code, so "230-Welcome" continues
            // while "230 Done" ends the reply.
            if ( responseReader.Count() >= 3 && responseReader.Buffer[responseReader.Position + 3] == 32 )
               y = true;
            else
               y = false;

            if( responseReader.Buffer[responseReader.Position] < 48 || responseReader.Buffer[responseReader.Position] >= 59 ) 
               y = false;


            String s = responseReader.ReadLine();
            if( s != null )
            {
               if( replyText.Length > 0 ) 
                  replyText += StringTable.GetText001();
               // A line's first four characters (code and separator) are dropped. A line starting
               // with GetText011 loses only that first character.
               if( ( s.Length > 0 ) && s.Substring(0,1) != StringTable.GetText011() )
               {
                  if( s.Length >= 4 )
                     replyText += s.Substring(4);
               }
               else 
                  if( s.Length >= 1 )
                     replyText += s.Substring(1);                                          
               if( y )
               {
                  // Handlers of RaiseProtocolReply may change the command, the code and the text
                  // by reference before ResponseReceived reports them.
                  session.RaiseProtocolReply( ref lastCommand, ref i, ref replyText );
                  lastReplyCode = i;
                  session.RaiseResponseReceived( lastCommand, i, replyText );
                  return i;
               }
            }
            else
            {
               return 0;
            }
         }
         return i;
      }

      /// <summary>
      /// Logon progress is driven by ProcessLogonReply, starting with no reply in hand so that it
      /// reads one from the buffer.
      /// </summary>
      internal virtual void Logon()
      {
         ProcessLogonReply( 0 );
      } 
      /// <summary>
      /// Drives the logon by State and, once the user name is sent, by loginStage. h = 0 means the
      /// reply must be read from the buffer; if none is complete, the method returns and waits for
      /// more bytes. Every refusal disconnects through SetPassive(false), raises the exception and
      /// signals completion.
      /// </summary>
      internal virtual void ProcessLogonReply( int h )
      {
         String s = StringTable.GetText000();
         switch( State )
         {
         case States.Connecting:
         case States.Encrypting:
            {
               if( h == 0 )
               {
                  h = ReadFinalReply();               
               }
               if( h == 0 )
                  return;

               s = replyText;
               // The greeting is kept because stage 2 checks it before switching the encoding to
               // UTF-8.
               lastGreeting = s;
               replyText = StringTable.GetText000();

               // Only a 220 greeting lets the logon continue; any other code ends the connection
               // with its text as the error.
               if( h != 220 )
               {
                  LastError = new ProtocolException( s );
                  SetPassive( false );
                  ChangeState( States.Disconnected );
                  session.RaiseExceptionRaised( LastError );
                  if( CompletionEvent != null )
                     CompletionEvent.Set();

                  return;
               }
               
               ChangeState( SolvaFen.Client.States.LogonInProgress );
               SendCommand2( StringTable.GetText2266() + session.UserName2 );
            }
            break;
         case States.ProxyConnecting:
            {
               if( h == 0 )
                  h = ReadFinalReply();
               if( h == 0 )
                  return;
               String command;
               // Logs in to the FTP proxy first: the proxy user, then the proxy password, each
               // cleared after sending so it goes out once. With both empty, the command for the
               // proxy type is sent.
               if( controlSocket.username.Length > 0 )
               {
                  command = StringTable.GetText2266();
                  command += controlSocket.username;
                  controlSocket.username = StringTable.GetText000();
                  SendCommand2( command );
               }
               else if( controlSocket.password.Length > 0 )
               {
                  command = StringTable.GetText2267();
                  command += controlSocket.password;
                  controlSocket.password = StringTable.GetText000();
                  SendCommand2( command );
               }
               else
               {
                  switch( session.ProxyType )
                  {
                  case ProxyTypes.ProxyFTPOpen:
                     command = StringTable.GetText2268();
                     command += session.Host();
                     // The target port is appended after GetText040 only when it differs from the
                     // default 21. Open and site proxies return to Connecting, so the next reply
                     // is handled as the target's greeting.
                     if( session.Port() != 21 )
                     {
                        command += StringTable.GetText040();
                        command += session.Port().ToString();
                     }
                     ChangeState( SolvaFen.Client.States.Connecting );
                     SendCommand2( command );
                     break;
                  case ProxyTypes.ProxyFTPSite:
                     command = StringTable.GetText2269();
                     command += session.Host();
                     if( session.Port() != 21 )
                     {
                        command += StringTable.GetText040();
                        command += session.Port().ToString();
                     }
                     ChangeState( SolvaFen.Client.States.Connecting );
                     SendCommand2( command );
                     break;
                  case ProxyTypes.ProxyFTPUser:
                     // The user-type proxy sends the user name, GetText2270 and the target host in
                     // one user command, and continues directly with the password stage.
                     command = StringTable.GetText2266();
                     command += session.UserName();
                     command += StringTable.GetText2270();
                     command += session.Host();
                     ChangeState( SolvaFen.Client.States.LogonInProgress );
                     SendCommand2( command );
                     break;
                  }
               }
               // Leftover buffered text from the proxy exchange is discarded before the next
               // reply.
               responseReader.Clear();
            }
            break;
         case States.LogonInProgress:
            {
               if( h == 0 )
                  h = ReadFinalReply();
               if( h == 0 )
                  return;
               s = replyText;
               replyText = StringTable.GetText000();
               // A 23x reply to the user command means no password is needed, so the password
               // stage is skipped by faking a 230 at stage 1.
               if( ( h / 10 == 23 ) && ( loginStage == 0 ) )
               {
                  loginStage = 1;
                  h = 230;
               }
               switch( loginStage )
               {
               case 0:
                  {
                     // A 53x reply carries the server's text as a ProtocolException; any other
                     // non-33x reply becomes an AuthorizationException with GetText2271.
                     if( h / 10 == 53 )
                     {
                        LastError = new ProtocolException( s );
                        SetPassive( false );
                        ChangeState( States.Disconnected );
                        session.RaiseExceptionRaised( LastError );
                        if( CompletionEvent != null )
                           CompletionEvent.Set();
                        return;
                     }
                     if( h / 10 != 33 )
                     {
                        LastError = new AuthorizationException( StringTable.GetText2271() );
                        SetPassive( false );
                        ChangeState( States.Disconnected );
                        session.RaiseExceptionRaised( LastError );
                        if( CompletionEvent != null )
                           CompletionEvent.Set();
                        return;
                     }

                     // When the reply contains the GetText2272 marker, the nonce is the marker
                     // plus the two space-separated words after it, cut at the third space from
                     // the marker. OneTimePassword.Compute derives the response from it and
                     // session.Password2. A non-zero result, or missing spaces, fails the logon.
                     if( s.IndexOf( StringTable.GetText2272() ) > -1 )
                     {
                        String nonce;
                        bool success = false;
                        int i = s.IndexOf( StringTable.GetText2272() );
                        int rindex = s.IndexOf( ' ', i );
                        if( rindex > -1 )
                        {
                           rindex = s.IndexOf( ' ', rindex + 1 );
                           if( rindex > -1 )
                           {
                              rindex = s.IndexOf( ' ', rindex + 1 );
                              if( rindex > -1 )
                              {
                                 OneTimePassword d = new OneTimePassword();
                                 nonce = s.Substring( i, rindex - i );
                                 String result = StringTable.GetText000();
                                 if( d.Compute( nonce, session.Password2, ref result ) == 0 )
                                 {                                    
                                    ChangeState( SolvaFen.Client.States.LogonInProgress );
                                    SendCommand2( StringTable.GetText2267() + result );
                                    loginStage ++;
                                    success = true;
                                 }
                              }
                           }
                        }
                        if( !success )
                        {
                           LastError = new AuthorizationException( StringTable.GetText2271() );
                           SetPassive( false );
                           ChangeState( States.Disconnected );
                           session.RaiseExceptionRaised( LastError );
                           if( CompletionEvent != null )
                              CompletionEvent.Set();
                           return;
                        }
                        return;
                     }
                     ChangeState( SolvaFen.Client.States.LogonInProgress );
                     SendCommand2( StringTable.GetText2267() + session.Password2 );
                     loginStage ++;
                     return;
                  }
               case 1:
                  {
                     // A 33x reply to the password asks for an account. It is sent once, from
                     // session.Domain2, and an empty Domain2 fails the logon.
                     if( !accountSent && ( h / 10 == 33 ) )
                     {
                        if( session.Domain2.Length == 0 )
                        {
                           LastError = new AuthorizationException( StringTable.GetText2271() );
                           SetPassive( false );
                           ChangeState( States.Disconnected );
                           session.RaiseExceptionRaised( LastError );
                           if( CompletionEvent != null )
                              CompletionEvent.Set();
                           return;
                        }

                        accountSent = true;
                        SendCommand2( StringTable.GetText2273() + session.Domain2 );
                        return;
                     }
                     if( h / 10 != 23 )
                     {
                        LastError = new AuthorizationException( StringTable.GetText2271() );
                        SetPassive( false );
                        ChangeState( States.Disconnected );
                        session.RaiseExceptionRaised( LastError );
                        if( CompletionEvent != null )
                           CompletionEvent.Set();
                        return;
                     }
                     // After a 23x reply, the logon is complete. GetString1151 is sent, and stage
                     // 2 reads its reply as a list of features, one per line.
                     SendCommand2( StringTable.GetString1151() );
                     loginStage ++;
                  }
                  break;
               case 2:
                  {
                     loginStage ++;
                     bool o = false;

                     // The reply text is read line by line until the first empty line. GetText001
                     // is appended so that the last line also counts as complete.
                     LineReader br = new LineReader();
                     br.Append( s );
                     br.Append( StringTable.GetText001() );
                     String line;                     
                     do
                     {
                        line = br.ReadLine();
                        if( ( line != null ) && ( line.Length > 0 ) )
                        {
                           // UTF-8 is switched on for both encoding and decoding when GetText2274
                           // is listed, unless the greeting contains GetText2275 after its first
                           // character (IndexOf below 1 means absent or at index 0).
                           if ( ( line == StringTable.GetText2274() ) && 
                              ( lastGreeting.IndexOf( StringTable.GetText2275() ) < 1 ) )
                           {
                              session.ResponseBuffer.Encoding = Encoding.UTF8;
                              utf8Enabled = true;
                           }
                           if( line == StringTable.GetText2276() )
                              supportsMlsd = true;
                           if ( line == StringTable.GetText2277() )
                              mlsdFormat = true;
                           if ( line.IndexOf(StringTable.GetText2278()) >= 0 )
                           {
                              supportsMlstFacts = true;
                           }
                           if ( line.IndexOf( StringTable.GetText2279() ) >= 0 )
                              o = true;
                        }
                     }
                     while( ( line != null ) && ( line.Length > 0 ) );
                     // If GetText2279 is not listed, compression is disabled; ContinueSetup sends
                     // that same string when compression is requested.
                     if( !o )
                        CompressionLevel = 0;
                     // Stage 3 is entered at once with a fake 250, with no reply involved.
                     ProcessLogonReply( 250 );
                  }
                  break;
               case 3:
                  // Sends at most one option command per reply: GetText2280 if supportsMlsd was
                  // set, then GetText2281 if utf8Enabled was set, clearing each flag. The replies
                  // to these commands are not checked. When neither flag is left, the method moves
                  // straight on to stage 4.
                  if( supportsMlsd )
                  {
                     supportsMlsd = false;
                     SendCommand2( StringTable.GetText2280() );
                  }
                  else
                  if( utf8Enabled )
                  {
                     utf8Enabled = false;
                     SendCommand2( StringTable.GetText2281() );
                  }
                  else
                  {
                     loginStage ++;
                     ProcessLogonReply( 250 );
                  }
                  break;
               case 4:
                  SendCommand2( StringTable.GetText2282() );
                  loginStage ++;
                  break;
               case 5:
                  // The 25x reply's text between its first two double quotes becomes
                  // session.RemotePath; for example `"/home/x" is current` gives "/home/x". A
                  // missing closing quote leaves RemotePath unchanged.
                  if( h / 10 == 25 )
                  {
                     int l = s.IndexOf( '"' );
                     if( l >= 0 )
                     {
                        int m = s.IndexOf( '"', l + 1 );
                        if( m >= 0 )
                        {
                           try
                           {
                              session.RemotePath = s.Substring( l + 1, m - l - 1 );
                           }
                           catch( Exception )
                           {
                           }
                        }
                     }
                  }
                  ChangeState( States.Connected );
                  // A null exception in ExceptionRaised signals a successful logon.
                  session.RaiseExceptionRaised( (Exception)null );
                  if( CompletionEvent != null )
                     CompletionEvent.Set();
                  break;
               }
            }
            break;
         }
      }

      /// <summary>
      /// Stops the one-second keep-alive timer, ignoring errors from a timer that has already been
      /// disposed, and always clears the field.
      /// </summary>
      internal void StopKeepAlive()
      {
         try
         {
            if( keepAliveTimer != null )
            {
               keepAliveTimer.Change( - 1, -1 );
               keepAliveTimer.Dispose();
            }
         }
         catch( Exception ) 
         {
         }
         keepAliveTimer = null;
      }

      /// <summary>
      /// StateChanged is raised, with the new state first, only on a real change. Many handlers
      /// call this with the current state and raise nothing.
      /// </summary>
      internal override void ChangeState(States st)
      {
         if ( State != st )
         {
            States oldSt = State;
            State = st;
            session.RaiseStateChanged(State, oldSt);
         }
      }

      /// <summary>
      /// Sends the next piece of an upload starting at StartOffset, and OnDataChunkSent calls it
      /// again until EndOffset is reached. If the session has Failed, it records a
      /// ProtocolException and tears down the data side under the session lock, without signalling
      /// completion here.
      /// </summary>
      internal void SendNextChunk()
      {
         if( session.Failed )
         {
            try
            {
               Checksums.FtpSession owner = session;
               if( owner != null )
               {
                  lock( owner )
                  {
                     responseReader.Clear();
                     LastError = new ProtocolException( StringTable.GetText2283() );
                     SetPassive( true );
                  }
               }
            }
            catch( Exception )
            {
            }
            return;
         }
         // A chunk is the smaller of the bytes left and the data buffer length. The cast to int
         // cannot overflow because z was capped at the buffer length.
         long z = EndOffset - StartOffset;
         if( z > dataBuffer.Length )
            z  = dataBuffer.Length;
         int y = (int)z;
         if( session.Timeout() != 0 )
         { 
            session.UseProxy = false;
            if( session.KeepAliveTimer == null )
            {
               session.BytesThisInterval = 0;
               session.BytesTotal = session.TimeoutTicks;
               session.KeepAliveTimer = new System.Threading.Timer( new TimerCallback(OnThrottleTick), this, 100, 100 );
            }
            // The chunk is trimmed to the remaining budget. Example: allowance 10000, used 8000,
            // chunk 32768 gives y = 2000. UseProxy then marks the upload as waiting, so
            // OnThrottleTick calls this method again after refilling; with no budget left at all,
            // nothing is sent.
            if( ( y + session.BytesThisInterval ) > session.BytesTotal )
            {
               y = (int)( session.BytesTotal - session.BytesThisInterval );
               session.UseProxy = true;
               if( y == 0 )
                  return;
            }
            session.BytesThisInterval += y;
         }
         try
         {
            // Seeks to StartOffset on every chunk, so the read position follows StartOffset rather
            // than the stream's own position.
            DataStream.Seek( StartOffset, System.IO.SeekOrigin.Begin );
            DataStream.Read( dataBuffer, 0, y );
         }
         catch( Exception x )
         {
            HandleFailure( 500, x.Message );
            return;
         }
         byte[] obuf = dataBuffer;
         int olen = y;
         // When Finished is true, the chunk is passed through CompressStream and the compressed
         // bytes are sent. StartOffset still advances by the uncompressed count y.
         if( Finished )
         {
            LineReader rFlush = new LineReader();
            LineReader rUnflush = new LineReader();
            rFlush.Append( ref dataBuffer, 0, y );
            CompressStream( ref rFlush, ref rUnflush );
            obuf = rUnflush.Buffer;
            olen = rUnflush.Count();
         }
         StartOffset += y;
         try
         {
            if ( dataSocket != null )
               dataWriteAsync = dataSocket.BeginQueueSend( obuf, 0, olen, SocketFlags.None,
                  new AsyncCallback(OnDataChunkSent), this );
         }
         catch( Exception x )
         {
            HandleFailure( 500, x.Message );
         }
      }
      internal void ReadDataChannel()
      {
         BeginRead(true);
      }
      internal void ReadControlChannel()
      {
         BeginRead(false);
      }
      /// <summary>
      /// h selects the data channel (true) or the control channel (false). A recorded earlier
      /// operation on that socket is ended first, then a new one is started on the full buffer with
      /// OnDataReceived or OnControlReceived as the callback. Errors are swallowed, and a null
      /// session does nothing.
      /// </summary>
      internal void BeginRead( bool h )
      {
         if( session == null )
            return;
         if( h == false )
         {
            try
            {
               if( controlReadAsync != null )
               {
                  try
                  {
                     controlSocket.EndReceive( controlReadAsync );
                  }
                  catch( Exception )
                  {
                  }
                  controlReadAsync = null;
               }
               controlReadAsync = controlSocket.BeginSend( controlBuffer, 0, controlBuffer.Length,
                  SocketFlags.None, new AsyncCallback(OnControlReceived), this );
            }
            catch( Exception ) {}
         }
         else
         {
            try
            {
               if( dataReadAsync != null )
               {
                  try
                  {
                     dataSocket.EndReceive( dataReadAsync );
                  }
                  catch( Exception )
                  {
                  }
                  dataReadAsync = null;
               }
               try
               {
                  dataReadAsync = dataSocket.BeginSend( dataBuffer, 0, dataBuffer.Length,
                     SocketFlags.None, new AsyncCallback(OnDataReceived), this );
               }
               catch( Exception ){}
            }
            catch( Exception ){}
         }
      }

      /// <summary>
      /// i true closes everything at once through SetPassive(false). Otherwise CachedString1762 is
      /// sent in Disconnecting; its reply is only consumed, and the closed connection is detected
      /// later in OnControlReceived.
      /// </summary>
      internal override void ProcessResponseFlagged( Checksums.FtpSession h, bool i )
      {
         if( i )
         {
            SetPassive( false );
            return;
         }
         ChangeState( States.Disconnecting );
         SendCommand2( StringTable.CachedString1762() );
      }

      /// <summary>
      /// Starts a new connection for session h. It sizes both buffers, picks the address family
      /// (resolved from session.Host3 only when AutoRetry is set), creates the control socket with
      /// TLS protocol and target host, restarts the one-second keep-alive timer, resets the logon
      /// and compression stages, copies the proxy settings and connects asynchronously to Host()
      /// and Port(), with OnControlConnected as the callback.
      /// </summary>
      internal override void ProcessResponse( Checksums.FtpSession h )
      {
         session = h;
         if( session.BufferSize2 != 0 )
         {
            controlBuffer = new byte[ session.BufferSize2 ];
            dataBuffer = new byte[ session.BufferSize2 ];
         }
         else
         {
            controlBuffer = new byte[ 32768 ];
            dataBuffer = new byte[ 32768 ];
         }
         try
         {
            if( controlSocket != null )
               controlSocket = null;
         }
         catch( Exception )
         {
         }

         AddressFamily addrF = AddressFamily.InterNetwork;
         if( session.AutoRetry )
         {
            addrF = base.ResolveAddressFamily( session.Host3 );
            if ( addrF == AddressFamily.InterNetworkV6 )
               useIPv6 = true;
            else 
               useIPv6 = false;
         }
         else
            useIPv6 = false;

         controlSocket = new ProxySocket( addrF, SocketType.Stream, ProtocolType.Tcp );
         controlSocket.Protocols = session.SslProtocol;
         controlSocket.TargetHost = session.Host();
         // The timeout count restarts, so the connect attempt gets the full ConnectTimeout.
         session.TimeoutCounter = 0;
         StopKeepAlive();

		 TimerCallback tCb = new TimerCallback(OnKeepAliveTick);
         keepAliveTimer = new System.Threading.Timer(tCb , this, 1000, 1000);
         compressionStage = 0;
         loginStage = 0;
         accountSent = false;

         ChangeState( SolvaFen.Client.States.Connecting );
         try
         {
            if( controlConnectAsync != null )
            {
               try
               {
                  controlSocket.EndConnect( controlConnectAsync );
               }
               catch( Exception )
               {
               }
               controlConnectAsync = null;
            }
            controlSocket.proxyType = session.ProxyType;
            controlSocket.proxyHost = session.ProxyHost;
            controlSocket.username = session.ProxyUser;
            controlSocket.password = session.ProxyPassword;
            controlSocket.proxyPort = session.ProxyPort;
         }
         catch( Exception ) {}
         controlConnectAsync = controlSocket.BeginConnectToHost( session.Host(), session.Port(), new AsyncCallback(OnControlConnected), this );
      }

      /// <summary>
      /// Completes a queued control send. The send counts as activity for the timeout and the idle
      /// counter. A failure records LastError and signals completion without changing State.
      /// </summary>
      private void OnCommandSent( IAsyncResult i )
      {
         Log.Write( StringTable.GetText2284() );
         try
         {
            session.TimeoutCounter = 0;
            if( controlSocket == null )
               return;
            ((SecureSocketClient)controlSocket).EndSend( i );
         }
         catch( Exception x )
         {
            LastError = x;
            if( CompletionEvent != null )
               CompletionEvent.Set();
         }
         session.ReconnectAttempts = 0;
      }

      /// <summary>
      /// Completes one upload chunk and raises progress as StartOffset of EndOffset. A
      /// NullReferenceException means the data socket was already cleared, and is treated as the
      /// channel having closed. Other send errors fail the transfer with code 500.
      /// </summary>
      private void OnDataChunkSent( IAsyncResult i )
      {
         Log.Write( StringTable.GetText2285() );
         try
         {
            session.TimeoutCounter = 0;
            if( ((SecureSocketClient)dataSocket).EndSend( i ) > 0 )
            {
               if(session != null)
                  session.RaiseProgressChanged( StartOffset, EndOffset );
            }
         }
         catch( NullReferenceException )
         {
            dataChannelClosed = true;
            return;
         }
         catch( Exception x )
         {
            HandleFailure( 500, x.Message );
            return;
         }
         session.ReconnectAttempts = 0;
         if( State == SolvaFen.Client.States.Sending )
         {
            // Each further chunk also requires both handshake flags; at this point they are
            // normally already set.
            if( StartOffset < EndOffset )
            {
               if( dataSent && dataDone )
               {
                  SendNextChunk();
                  return;
               }
            }
            
            else
            {
               // With all bytes sent, the data socket is closed so that the server sees the end of
               // the file. HandleUploadReply finishes the transfer when the 226 or 250 reply finds
               // dataChannelClosed set.
               dataChannelClosed = true;
               if( session.KeepAliveTimer != null )
               {
                  session.BytesThisInterval = 0;
                  session.KeepAliveTimer.Change( -1, -1 );
                  session.KeepAliveTimer.Dispose();
                  session.KeepAliveTimer = null;
               }
               dataSocket.Close();
               dataSocket = null;
            }
         }
      }

      /// <summary>
      /// Replays a data read that was parked before the transfer command was sent.
      /// </summary>
      private void ResumePendingRead()
      {
         if (pendingReadResult != null )
            OnDataReceived(pendingReadResult);
      }

      /// <summary>
      /// Callback for data-channel reads. Before awaitingListing is set, the result is parked
      /// instead of consumed. A Failed session closes the data socket. Otherwise the receive is
      /// ended under lock(controlSocket) and its bytes form the window [0, receiveCount) for
      /// ProcessReceivedData.
      /// </summary>
      private void OnDataReceived( IAsyncResult i )
         {

         if ( session == null )
            return;

         session.ReconnectAttempts = 0;

         if( awaitingListing == false )
         {
            Log.Write( StringTable.GetText2286() );
            pendingReadResult = i;
            return;
         }
         else
            pendingReadResult = null;

         Log.Write( StringTable.GetText2287() );
         session.TimeoutCounter = 0;

         if( controlSocket == null )
            return;

         if (session.Failed)
         {
            dataSocket.Close();
            if( session.KeepAliveTimer != null )
            {
               session.BytesThisInterval = 0;
               session.KeepAliveTimer.Change( -1, -1 );
               session.KeepAliveTimer.Dispose();
               session.KeepAliveTimer = null;
            }
            dataSocket = null;
            return;
         }

         Exception x = null;
         lock( controlSocket )
         {
			try
			{
			   if ( dataSocket == null )
			      return;
			   receiveOffset = 0;
			   // A socket error or other exception turns into a zero-byte receive with the
			   // exception kept in x, which ProcessReceivedData treats as the end of the data. An
			   // IOException instead fails the transfer at once.
			   receiveCount = dataSocket.EndReceive( i );
			}
			catch(SocketException y)
			{
			   if (Log.DebugEnabled)
			   {
				  Log.Write(StringTable.GetText2288() + y.Message + StringTable.GetText2289());
			   }
			   receiveCount = 0;
			   x = y;
			}
			catch(System.IO.IOException y)
			{
			   if (Log.DebugEnabled)
			   {
				  Log.Write(StringTable.GetText2288() + y.Message + StringTable.GetText2290());
			   }
			   HandleFailure(500, y.Message);
			   return;
			}
			catch(Exception y)
			{
			   if (Log.DebugEnabled)
			   {
				  Log.Write(StringTable.GetText2288() + y.Message + StringTable.GetText2289());
			   }
			   receiveCount = 0;
			   x = y;
			}
			if (Log.DebugEnabled)
			{
			   Log.Write(StringTable.GetText2291() + receiveCount.ToString() + StringTable.GetText001());
			}
			ProcessReceivedData( x );
         }
      }

      /// <summary>
      /// Consumes the unprocessed window of dataBuffer. It writes listing bytes to DataStream or to
      /// the session, and download bytes to DataStream. It detects the end of the data and either
      /// finishes or starts the next read.
      /// </summary>
      private void ProcessReceivedData( Exception x)
      {
         int z = receiveCount - receiveOffset;

         // Downloads apply the same byte budget as uploads. Example: a 30000-byte window with
         // 10000 bytes of budget left processes 10000, moves receiveOffset to 10000 and sets
         // UseSsl. OnThrottleTick then calls this method again for the rest, and no new read
         // starts until the window is used up.
         if( session.State() == SolvaFen.Client.States.Receiving && session.TimeoutTicks != 0 )
         {
            session.UseSsl = false;
            if( ( z + session.BytesThisInterval ) > session.BytesTotal )
            {
               z = (int)( session.BytesTotal - session.BytesThisInterval );
               session.UseSsl = true;
               if( z <= 0 )
                  return;
            }
            session.BytesThisInterval += z;
         }
         session.TimeoutCounter = 0;
         bool done;

         int y;
         lock( controlSocket )
         {
            // The closed flag and the reply code are captured under the same lock that the reply
            // handlers use to set them, so the two completion halves are seen consistently.
            done = dataChannelClosed;
            y = transferReplyCode;

            int allb = z;
            byte [] buf = dataBuffer; int offset = receiveOffset;
            receiveOffset += z;
            // When Finished is true, the bytes are decompressed into a new reader, and z becomes
            // the decompressed count. receiveOffset has already advanced by the raw count, and
            // allb keeps the raw count for the end-of-data test.
            if (this.Finished)
            {
               LineReader rFlush = new LineReader(), rUnflush = new LineReader();
               rFlush.Append(ref dataBuffer, offset, z);
               this.DecompressStream(ref rFlush, ref rUnflush);
               buf = rUnflush.Buffer;
               offset = 0;
               z = rUnflush.Count();
            }
            if (allb > 0)
            {
               switch (State)
               {
                  case States.ListingDirectory:
                     if (z > 0)
                     {
                        // Listing data goes to DataStream when the caller supplied one. Otherwise
                        // it is raised as a data event and also appended to
                        // session.ResponseBuffer.
                        if (this.DataStream != null)
                        {
                           this.DataStream.Write(buf, offset, z);
                        }
                        else
                        {
                           session.RaiseDataReceived(ref buf, offset, z);
                           session.ResponseBuffer.Append(ref buf, offset, z);
                        }
                     }
                     break;
                     case States.Receiving:
                     if (session.Failed)
                     {
                        HandleFailure(551, StringTable.GetText2283());
                        return;
                     }
                     else if (z > 0)
                     {
                        Stream s = this.DataStream;
                        if (s != null)
                        {
                           // Progress counts the bytes written (ChunkSize) against the remote
                           // TotalLength. A missing stream or a write error fails the transfer,
                           // with code 551 if the session has Failed.
                           this.ChunkSize += z;
                           if (session != null)
                              session.RaiseProgressChanged(ChunkSize, TotalLength);
                           try
                           {
                              s.Write(buf, offset, z);
                           }
                           catch (Exception e)
                           {
                              s = null;
                              if (session.Failed)
                              {
                                 HandleFailure(551, StringTable.GetText2283());
                              }
                              else
                                 HandleFailure(500, e.Message);
                              return;
                           }
                           s = null;
                        }
                        else
                        {
                           HandleFailure(500, StringTable.GetText2292());
                           return;
                        }
                     }
                     break;
               }
            }
            else if( ( x != null ) || ( session.Protocol2 != Protocols.FTPSimplicit ) )
            {
               dataChannelClosed = true;
               done = true;
            }
         }

         // If the final reply was already recorded, HandleReply(y) finishes the transfer. If not,
         // y is 0 and HandleReply only tries the buffer; the reply handler then finishes later,
         // when it sees dataChannelClosed.
         if( done )
         {
            if( ( State == SolvaFen.Client.States.Receiving) ||
               ( State == SolvaFen.Client.States.ListingDirectory) )
               HandleReply(y);
            try
            {
               if( dataSocket != null )
               {
                  if( session.KeepAliveTimer != null )
                  {
                     session.BytesThisInterval = 0;
                     session.KeepAliveTimer.Change( -1, -1 );
                     session.KeepAliveTimer.Dispose();
                     session.KeepAliveTimer = null;
                  }
                  dataSocket.Close();
                  dataSocket = null;
               }
            }
            catch( Exception )
            {
            }
         }
         else
            if( receiveOffset >= receiveCount )
               ReadDataChannel();
      }   

      /// <summary>
      /// Accept callback for active mode. It wraps the accepted connection in a new data socket in
      /// Passthrough handshake state and closes the listener. If the control socket is gone, it
      /// cleans up and reports any recorded LastError. Non-upload operations start reading at once;
      /// uploads set dataSent and send the first chunk only if the 125/150 reply has already set
      /// dataDone.
      /// </summary>
      internal virtual void OnDataConnected(IAsyncResult i)
      {

         Log.Write( StringTable.GetText2293() );
         try
         {
            session.TimeoutCounter = 0;
            if( controlSocket != null )
            {
               lock( controlSocket )
               {
                  dataSocket = new ProxySocket();
                  dataSocket.state = ProxySocket.HandshakeState.Passthrough;
                  dataSocket.EndAcceptFrom( listenSocket, i );
                  listenSocket.Close();
                  listenSocket = null;
               }
            }
            else
            {
               if (listenSocket != null)
                  listenSocket.Close();
               listenSocket = null;
               if (LastError != null)
                  HandleFailure(500, LastError.Message);
               return;
            }
         }
         catch( NullReferenceException ) 
         {
            return;
         }
         catch( Exception x )
         {
            HandleFailure( 500, x.Message );
            return;
         }
         dataSocket.Connection.Blocking = true;
         if( State != SolvaFen.Client.States.Sending )
         {
            ReadDataChannel();
            return;
         }
         dataSent = true;
         if( dataSent & dataDone )
         {
            SendNextChunk();
         }
      }

      /// <summary>
      /// Connect callback for the passive data socket. A connect failure fails the operation with
      /// code 500. In GettingDataChannel or ConnectingDataChannel the transfer command is sent; in
      /// CheckRemoteSize, which is set for resumed transfers, Configure handles the restart offset
      /// first.
      /// </summary>
      internal virtual void OnDataWritten( IAsyncResult i )
      {
         Log.Write( StringTable.GetText2294() );
         try
         {
            session.TimeoutCounter = 0;
            dataSocket.EndConnect( i );
         }
         catch( Exception x )
         {
            HandleFailure( 500, x.Message );
            return;
         }
         dataSent = true;
         if ( ( State == States.GettingDataChannel ) || ( State == States.ConnectingDataChannel ) )
         {
            StartDataTransfer();
            return;
         }

         if( State == SolvaFen.Client.States.CheckRemoteSize )
         {
            Configure(150);
         }
      }

      /// <summary>
      /// Connect callback for the control socket. A failure stops the keep-alive timer, moves to
      /// Disconnected, raises the exception and signals completion. For the three FTP proxy types,
      /// State becomes ProxyConnecting so that the first reply goes to the proxy logon. Reading
      /// then starts so the greeting can arrive.
      /// </summary>
      internal virtual void OnControlConnected(IAsyncResult i)
      {
         Log.Write( StringTable.GetText2295() );
         try
         {
            session.TimeoutCounter = 0;
            if( controlSocket == null )
               return;
            controlSocket.EndConnect( i );
         }
         catch( Exception x )
         {
            StopKeepAlive();
            LastError = x;
            ChangeState( States.Disconnected );
            session.RaiseExceptionRaised( LastError );
            if( CompletionEvent != null )
               CompletionEvent.Set();
            return;
         }

         switch( session.ProxyType )
         {
         case ProxyTypes.ProxyFTPOpen:
         case ProxyTypes.ProxyFTPSite:
         case ProxyTypes.ProxyFTPUser:
            ChangeState( SolvaFen.Client.States.ProxyConnecting );
            break;
         }
         if( State != SolvaFen.Client.States.Sending )
         {
            ReadControlChannel();
            return;
         }
         dataSent = true;
         if( dataSent & dataDone )
         {
            SendNextChunk();
         }
      }
      /// <summary>
      /// Runs every second under a lock on the session. Every send and receive resets both counters
      /// it uses, so they measure idle seconds.
      /// </summary>
      private static void OnKeepAliveTick( object h )
      {
         try
         {
            FtpConnection y = ( FtpConnection )h;
            if( y == null )
               return;
            if( y.session == null )
               return;
            lock( y.session )
            {
               // If Retries is non-zero, ReconnectAttempts counts idle seconds. Past Retries, the
               // GetText2296 command is sent and ReconnectCount grows, so that ReadFinalReply
               // swallows its 200 reply. Example: Retries 30 sends it on the 31st idle tick.
               if( y.session.Retries != 0 )
               {
                  y.session.ReconnectAttempts++;
				  if ( y.session.Retries < y.session.ReconnectAttempts )
				  {
					  y.session.ReconnectAttempts -= 2;
					  y.session.ReconnectCount ++;
					  
					  y.SendCommand2( StringTable.GetText2296() );
				  }
               }
               // If ConnectTimeout is non-zero, TimeoutCounter counts idle seconds. Example:
               // ConnectTimeout 60 calls HandleTimeout on the 61st idle tick, or just stops the
               // timer if already Disconnected.
               if( y.session.ConnectTimeout == 0 )
                  return;
               y.session.TimeoutCounter++;
               if( y.session.TimeoutCounter <= y.session.ConnectTimeout )
                  return;
               Log.Write( StringTable.GetText2297() );
               if( y.State != SolvaFen.Client.States.Disconnected )
                  HandleTimeout( y );
               else
                  y.StopKeepAlive();
               
            }
         }
         catch( Exception )
         {}
      }

      /// <summary>
      /// Callback for control-channel reads. The lock is taken on the operation's state object, or
      /// on the session if there is none. Received bytes are appended to responseReader, every
      /// complete reply is dispatched, and then the next read starts, or the connection is wound
      /// down if it closed.
      /// </summary>
      private void OnControlReceived(IAsyncResult i)
      {
         if( session == null )
            return;
         session.ReconnectAttempts = 0;
         Log.Write( StringTable.GetText2298() );
         session.TimeoutCounter = 0;

         object locker = session;
         if( ( i != null ) && ( i.AsyncState != null ) )
            locker = i.AsyncState;

         bool flag = false;
         lock( locker )
         {
            int len = 0;
            try
            {
               if( controlSocket != null )
                  len = controlSocket.EndReceive( i );
            }
            catch( Exception x )
            {
               if( Log.DebugEnabled )
               {
                  Log.Write( StringTable.GetText2299() + x.Message + StringTable.GetText001() );
               }
               StopKeepAlive();
               // A TimeoutException already recorded by HandleTimeout is kept, so the disconnect
               // reports the timeout rather than the socket error it caused.
               if( 
               ( LastError == null ) 
               || ( 
                    !( LastError is SolvaFen.Exceptions.FtpDLX.TimeoutException ) 
                  )
               )
                  LastError = x;
               // A socket error while Disconnecting is the expected end of the session. It is
               // cleared, and flag stops a closing error from being invented below.
               if( ( LastError is SocketException )
                  && ( State == States.Disconnecting ) )
               {
                  LastError = null;
                  flag = true;
               }
               if( CompletionEvent != null )
                  CompletionEvent.Set();
            }
            if( Log.DebugEnabled )
            {
               Log.Write( StringTable.GetText2300() + len.ToString() + StringTable.GetText001() );
            }

            // A zero-length read means the server closed the connection.
            if( len > 0 )
            {
               responseReader.Append( ref controlBuffer, 0, len );
            }
            else
            {
               ChangeState( States.Disconnected );
            }
            int lb = 0;
            // A single receive can hold several replies, so HandleReply repeats while each pass
            // shrinks the buffer. It stops when a pass consumes nothing (an incomplete reply
            // remains) or the buffer is empty.
            do
            {
               try
               {
                  if( responseReader == null )
                     return;
                  lb = responseReader.Count();
               }
               catch( Exception )
               {
                  return;
               }
               if ( ( responseReader != null ) && ( responseReader.Count() > 0 ) )
               {
                  HandleReply( 0 );
               }
            }
            while ( ( responseReader != null ) && ( responseReader.Count() > 0 ) && ( responseReader.Count() < lb ) );

            // responseReader becomes null when a handler ran SetPassive(false), and the connection
            // is then already closed.
            if( responseReader == null )
               return;
            if( State != SolvaFen.Client.States.Disconnected )
               ReadControlChannel();
            if( State == SolvaFen.Client.States.Disconnected )
            {
               if( controlSocket != null )
               {
                  if( ( flag == false ) && ( LastError == null ) )
                  {
                     // An unexpected close with no recorded error reports a ProtocolException with
                     // GetText2301.
                     LastError = new ProtocolException( StringTable.GetText2301() );
                  }
                  SetPassive( false );
                  ChangeState( States.Disconnected );
                  session.RaiseTransferFinished( LastError );
               }
               else
               {
                  ChangeState( States.Disconnected );
                  session.RaiseTransferFinished( (Exception)null );
               }
               if( CompletionEvent != null )
                  CompletionEvent.Set();
            }
         }
      }

      /// <summary>
      /// Dispatches the next reply by State. Here h = 0 means the reply is read from the buffer
      /// with ReadFinalReply, and 0 from that means it is incomplete, so the method waits for more
      /// bytes. Most cases copy and clear replyText before calling their handler. The listing,
      /// download and upload handlers read replyText themselves.
      /// </summary>
      private void HandleReply( int h )
      {
         session.TimeoutCounter = 0;
         String s = StringTable.GetText000();
         session.ReconnectAttempts = 0;
         switch( State )
         {
         case States.Connecting:
         case States.Encrypting:
         case States.LogonInProgress:
         case States.ProxyConnecting:
         // The logon states, and SettingDataChannel, are routed to Logon, which reads its own
         // reply.
         case States.SettingDataChannel:
            {
               Logon();
               return;
            }
         case States.Disconnecting:
            {
               // The reply to the disconnect command is only consumed. The close itself is handled
               // in OnControlReceived.
               if( h == 0 )
                  h = ReadFinalReply();
               return;
            }
         case States.GettingDataChannel:
            {
               if( h == 0 )
                  h = ReadFinalReply();
               if( h == 0 )
                  return;
               s = replyText;
               replyText = StringTable.GetText000();
               OpenDataConnection( h, s );
            }
            break;
         case States.ChangingDirectory:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleChangeDirectoryReply( h, s );
            break;
         case States.CheckRemoteSize:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleSizeReply( h, s );
            break;
         case States.MakingDirectory:
             
            if( h == 0 )
            {
               h = ReadFinalReply();
            }
            if( h == 0 )
            {
               return;
            }
            s = replyText;
            replyText = StringTable.GetText000();
            HandleSimpleReply( h, s );

            break;
         case States.RemovingDirectory:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleRemoveDirectoryReply( h, s );
            break;
         case States.RemovingFile:
             
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleSimpleReply( h, s );
            break;
         case States.RenamingFile:
             
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleRenameReply( h, s );
            break;
         case States.SettingTransferMode:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleTransferModeReply( h, s );
            break;
         case States.ListingDirectory:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            HandleListingReply( h, s );
            break;
         case States.CalculatingRemoteCRC:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleChecksumReply( h, s );
            break;
         case States.CheckingDirectory:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleSimpleReply( h, s );
            break;
         case States.ClearingCommandChannel:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            HandleClearChannelReply( h, s );
            break;
         case States.Receiving:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            HandleDownloadReply( ref h, s );
            break;
         case States.Sending:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            HandleUploadReply( h, s );
            break;
         case States.SettingAttributes:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            ProcessAttributeReply( pendingAttributes, h );
            break;
         case States.GettingAttributes:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            ProcessItemReply( h );
            break;
         case States.SettingDate:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            ProcessItemReply( h );
            break;
         case States.SettingCompression:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            // A non-2xx reply before stage 9 moves to stage 10, so setup continues without
            // compression.
            if( ( h / 100 != 2 )
               && ( compressionStage != 9 ) )
               compressionStage = 10;
            ContinueSetup( h, s );
            break;

         case States.SettingRestPosition:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();

            HandleRestReply( h, s );
            break;
         case States.Executing:
            if( h == 0 )
               h = ReadFinalReply();
            if( h == 0 )
               return;
            s = replyText;
            replyText = StringTable.GetText000();
            // Any complete reply to a raw command passed to ChangeDirectory counts as success. Its
            // code and text reach the caller only through the reply events.
            ChangeState( States.Connected );
            LastError = null;
            session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
            if( CompletionEvent != null )
            {
               CompletionEvent.Set();
            }
            break;
         case States.Aborting:
            {
               // After an abort, the next reply ends the operation as failure 551, and any further
               // buffered reply text is dropped.
               HandleFailure( 551, StringTable.GetText2283() );
               SetPassive( true );
               responseReader.Clear();
               s = replyText;
               replyText = StringTable.GetText000();
               return;
            }
         default:
            // In other states every complete buffered reply is consumed and discarded.
            while( ReadFinalReply() != 0 )
            {
            }
            responseReader.Clear();
            s = replyText;
            replyText = StringTable.GetText000();
            break;
         }
      }

      /// <summary>
      /// A 350 reply to the first rename command triggers the second command with currentName. The
      /// state passes through Connected and back to RenamingFile, raising two state events. 250 is
      /// success, and any other code fails.
      /// </summary>
      private
      void
      HandleRenameReply( int h, String i )
      {
         ChangeState( States.Connected );
         if( h == 350 )
         {
            ChangeState( SolvaFen.Client.States.RenamingFile );
            SendCommand2( StringTable.GetText2302() + currentName );
         }
         else
         if( h == 250 )
         {
            LastError = null;
            session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
            if( CompletionEvent != null )
               CompletionEvent.Set();
         }
         else
            HandleFailure( h , i );
      }

      /// <summary>
      /// Shared completion for make-directory, delete and check-directory: any 25x code (250, 257
      /// and so on) is success.
      /// </summary>
      private
      void
      HandleSimpleReply( int h, String i )
      {
         ChangeState( States.Connected );
         if( h / 10 != 25 )
         {
            HandleFailure( h , i );
            return;
         }
         LastError = null;
         session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
         if( CompletionEvent != null )
            CompletionEvent.Set();
      }
      /// <summary>
      /// Only a 200 reply is accepted. The control socket then drops its SecureStream and resets
      /// its Stage to Connecting.
      /// </summary>
      private
      void
      HandleClearChannelReply( int h, String i )
      {
         ChangeState( States.Connected );
         if( h != 200 )
         {
            HandleFailure( h , i );
            return;
         }
         if( controlSocket.SecureStream != null )
            controlSocket.SecureStream = null;
         controlSocket.Stage = SecureSocketClient.ConnectionStage.Connecting;
         ChangeState ( States.Connected );

         LastError = null;
         session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
         if( CompletionEvent != null )
            CompletionEvent.Set();
      }
      /// <summary>
      /// The first reply answers the directory change sent by ReceiveLine, and its code is not
      /// checked. The removal with the name is sent next, with currentName cleared, so its reply
      /// takes the final branch.
      /// </summary>
      private
      void
      HandleRemoveDirectoryReply( int h, String i )
      {
         if( currentName.Length > 0 )
         {
            String s = StringTable.GetText2236() + currentName;
            currentName = string.Empty;
            SendCommand2( s );
            return;
         }
         ChangeState ( States.Connected );
         if( h / 10 != 25 )
         {
            HandleFailure( h , i );
            return;
         }
         LastError = null;
         session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
         if( CompletionEvent != null )
            CompletionEvent.Set();
      }
      /// <summary>
      /// The 25x reply text is delivered to the caller as UTF-8 bytes through the data event.
      /// </summary>
      private
      void
      HandleChecksumReply( int h, String i )
      {
         ChangeState( States.Connected );
         if( h / 10 != 25 )
         {
            HandleFailure( h , i );
            return;
         }
         byte [] bytes = System.Text.Encoding.UTF8.GetBytes( i );
         session.RaiseDataReceived( ref bytes, 0, bytes.Length );
         session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
         if( CompletionEvent != null )
            CompletionEvent.Set();
      }

      private
      void
      HandleUploadReply( int h, String i )
      {
         // 125 or 150 means the server is ready to receive. If the data socket is already
         // connected, the first chunk goes out now; otherwise OnDataConnected or
         // OnControlConnected sends it.
         if( ( h == 125 )||( h == 150 ) )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            dataDone = true;
            if( dataSent && dataDone ) SendNextChunk();
            return;
         }

         // 200 answers the active-mode port command, so the transfer command follows.
         if( h == 200 )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            StartDataTransfer();
            return;
         }

         if( ( h == 226 )||( h == 250 ) )
         {
            // The reply is recorded. While the data channel is still open, finishing is left to
            // the data side.
            lock( controlSocket )
            {
               transferReplyCode = h;
               if( !dataChannelClosed )
                  return;
            }
            i = replyText;
            replyText = StringTable.GetText000();

            bool hadStream = DataStream != null;
            if( !IsComplete )
               DataStream.Close();
            SetPassive( true );
            ChangeState( States.Connected );
            if( session.Failed )
            {
               HandleFailure( 551, StringTable.GetText2283() );
               SetPassive( true );
               return;
            }
            // A recursive upload copies the local modification time to the server with a bit-8
            // attribute change. The reply goes through ProcessAttributeReply, which clears the bit
            // and completes.
            if( ( session.Recursive ) && hadStream )
            {
               FtpSession.FileTimeInfo g;
               g = new FtpSession.FileTimeInfo();
               FileInfo fi = new FileInfo( session.LocalPath );
               if( (int)session.ListingFormat == 0 )
               {
                  // Seconds since UnixEpoch, computed from 100-ns ticks. Example: 864000000000
                  // ticks after the epoch gives 86400 seconds. ListingFormat 0 uses local times,
                  // other formats use UTC.
                  g.AccessTime = ( (UInt64) ( fi.LastAccessTime.ToLocalTime().Ticks - UnixEpoch.Ticks ) ) / 10000000UL;
                  g.ModifyTime = ( (UInt64) ( fi.LastWriteTime.ToLocalTime().Ticks - UnixEpoch.Ticks ) ) / 10000000UL;
               }
               else
               {
                  g.AccessTime = ( (UInt64) ( fi.LastAccessTimeUtc.Ticks - UnixEpoch.Ticks ) ) / 10000000UL;
                  g.ModifyTime = ( (UInt64) ( fi.LastWriteTimeUtc.Ticks - UnixEpoch.Ticks ) ) / 10000000UL;
               }

               g.Flags = 8;
               String s = StringTable.GetText000();
               if( mlsdFormat )
               {
                  s = StringTable.GetText2251();
               }
               else
               {
                  s = StringTable.GetText2248();	
               }
               DateTime dt = session.Epoch.AddSeconds( g.ModifyTime );
               s += String.Format( StringTable.GetText2252(), dt.Year, dt.Month, dt.Day,
                  dt.Hour, dt.Minute, dt.Second );
               // The remote path is currentDirectory and currentName, with GetText009 inserted
               // unless the directory already ends in '/'.
               if( ( currentDirectory.Length > 0 ) && ( currentDirectory[currentDirectory.Length -1] == '/' ) )
               {
                  s = s + StringTable.GetText011() + currentDirectory + currentName;
               }
               else
               {
                  s = s + StringTable.GetText011() + currentDirectory + StringTable.GetText009() + currentName;
               }
               ChangeState( SolvaFen.Client.States.SettingAttributes );
               SendCommand2( s );
               return;
            }
            LastError = null;
            session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
            if( CompletionEvent != null )
               CompletionEvent.Set();
            return;
         }
         i = replyText;
         replyText = StringTable.GetText000();
         HandleFailure( h , i );
      }
      /// <summary>
      /// Handles replies in Receiving. A Failed session ends with 551. 125 or 150 only clears the
      /// text. 226 or 250 finishes once the data channel has closed; a recursive download then
      /// switches to SettingDate and runs the attribute query to stamp the local file. 200 answers
      /// the port command, and any other code fails.
      /// </summary>
      private
      void
      HandleDownloadReply( ref int h, String i )
      {
         if( Log.DebugEnabled )
         {
            Log.Write( StringTable.GetText2303() + h.ToString() + StringTable.GetText001() );
         }
         if( session.Failed )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            HandleFailure( 551, StringTable.GetText2283() );
            SetPassive( true );
            return;
         }
         if( ( h == 125 )||( h == 150 ) )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            return;
         }
         if( ( h == 226 ) || ( h == 250 ) )
         {
            lock( controlSocket )
            {
               transferReplyCode = h;
               if( !dataChannelClosed )
                  return;
            }
            i = replyText;
            replyText = StringTable.GetText000();
            if( !IsComplete )
               DataStream.Close();
            LastError = null;
            SetPassive( true );
            ChangeState( States.Connected );
            if( session.Recursive )
            {
               ChangeState( SolvaFen.Client.States.SettingDate );
               Connect();
               return;
            }
            session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
            if( CompletionEvent != null )
               CompletionEvent.Set();
            return;
         }
         if( h == 200 )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            StartDataTransfer();
            return;
         }
         i = replyText;
         replyText = StringTable.GetText000();
         HandleFailure( h, i );
      }

      /// <summary>
      /// Same pattern for listings. With neither a data socket nor a listener left, a 226 or 250
      /// reply finishes at once instead of waiting for the data side.
      /// </summary>
      private
      void
      HandleListingReply( int h, String i )
      {
         if( ( h == 125 )||( h == 150 ) )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            return;
         }
         if( ( h == 226 )||( h == 250 ) )
         {
            lock( controlSocket )
            {
               if( ( dataSocket != null ) || ( listenSocket != null ) )
               {
                  transferReplyCode = h;
                  if( !dataChannelClosed )
                     return;
                  i = replyText;
                  replyText = StringTable.GetText000();
                  SetPassive( true );
               }
            }
            ChangeState( States.Connected );
            LastError = null;
            session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
            if( CompletionEvent != null )
               CompletionEvent.Set();
            return;
         }
         if( h == 200 )
         {
            i = replyText;
            replyText = StringTable.GetText000();
            StartDataTransfer();
            return;
         }
         i = replyText;
         replyText = StringTable.GetText000();
         HandleFailure( h, i );
      }

      /// <summary>
      /// Continues after a directory change. A 2xx reply routes on to the operation's next step:
      /// the data port for listings, the size query for downloads and resumed uploads, the data
      /// port for other uploads, and GetText2237 with currentDirectory for a rename.
      /// </summary>
      private void HandleChangeDirectoryReply( int h, String i )
      {
         if( h / 100 != 2 )
         {
            // If changing into the whole name failed, the name is split at its last '/' and only
            // the directory part is entered. Example: "a/b/file" enters "a/b" and keeps "file".
            // Listings and already-split paths fail instead.
            if( ( operationState != States.ListingDirectory ) &&
                ( currentDirectory.Length == 0 ) &&
                ( currentName.LastIndexOf('/') >= 0 ) )
            {
               int p = currentName.LastIndexOf('/');
               if( p >= 0 )
               {
                  currentDirectory = currentName.Substring( 0, p );
                  currentName = currentName.Substring( p + 1 );
                  if( currentDirectory.Length == 0 )
                     currentDirectory = StringTable.GetText009();
               }
               else
               {
                  HandleFailure( h, i );
                  return;
               }
               ResolveAddressFamily( currentDirectory );
               return;
            }
            HandleFailure( h, i );
            return;
         }
         // With no separate directory, the name itself was the directory. The file name for the
         // transfer is then taken from the end of session.LocalPath after its last '\' or '/'; for
         // example "C:\data\report.txt" gives "report.txt".
         if( currentDirectory.Length == 0 )
         {
            if( !IsComplete && operationState != States.ListingDirectory )
            {
               currentDirectory = currentName;
               int bLastDirPos = session.LocalPath.LastIndexOf( '\\' );
               if( bLastDirPos < 0 )
                  bLastDirPos = session.LocalPath.LastIndexOf( '/' );
               if( bLastDirPos >= 0 )
                  currentName = session.LocalPath.Substring( bLastDirPos + 1 );
               else
                  currentName = session.LocalPath;
            }
         }
         ChangeState( operationState );
         switch( operationState )
         {
         case States.ListingDirectory:
            OpenActiveDataPort();
            break;
         case States.Receiving:
            ResetInflate();
            break;
         case States.Sending:
            if( session.ResumeTransfers )
            {
               ResetInflate();
               break;
            }
            OpenActiveDataPort();
            break;
         case States.RenamingFile:
            SendCommand2( StringTable.GetText2237() + currentDirectory );
            break;
         }
      }

      /// <summary>
      /// A refused transfer type fails the operation. Otherwise the setup continues at the current
      /// compression stage.
      /// </summary>
      private
      void HandleTransferModeReply( int h, String i )
      {
         if( h / 100 != 2 )
         {
            HandleFailure( h , i );
            return;
         }
         ContinueSetup( 200, StringTable.GetText000() );
      }

      /// <summary>
      /// Runs after the transfer type is set and before the directory change. Stage 0 sends
      /// GetText2279 when CompressionLevel is positive, stage 1 sends the level formatted with
      /// GetText2305, and stage 9 applies the level locally through base.Configure. Stage 10 moves
      /// on to the directory change.
      /// </summary>
      private
      void ContinueSetup( int h, String i )
      {
         switch( compressionStage )
         {
         case 0:
            if( CompressionLevel > 0 )
            {
               ChangeState( SolvaFen.Client.States.SettingCompression );
               compressionStage = 1;
               SendCommand2( StringTable.GetText2279() );
            }
            else
            {
               compressionStage = 10;
               ContinueSetup( 200, StringTable.GetText000() );
            }
            break;
         case 1:
            compressionStage = 9;
            String s = StringTable.GetText2304();
            s += String.Format( StringTable.GetText2305(), CompressionLevel );
            SendCommand2( s );
            
            break;
         case 9:
            compressionStage = 10;
            base.Configure( CompressionLevel );
            
            ContinueSetup( 200, StringTable.GetText000() );
            break;
         case 10:
            // With compression active, the stage is set back to 9, so the next operation's setup
            // re-applies the level locally without negotiating again.
            if( Finished )  compressionStage = 9;

            // A name without '/' on a non-VMS server needs no directory change. HandleReply(250)
            // makes HandleChangeDirectoryReply proceed as though one had succeeded.
            if( ( session.DirectoryFormat != DirFormats.VMS ) && ( currentName.IndexOf('/') == -1 ) )
            {
               ChangeState( SolvaFen.Client.States.ChangingDirectory );
               HandleReply( 250 );
            }
            else
            if( ( ( operationState == States.Sending ) && !session.CreateMissingDirs ) ||
            ( ( operationState == States.Receiving ) && !session.AllowDirectories ) )
            {
               // When missing directories may not be created (upload) or are not allowed
               // (download), only the directory part is entered. Example: "dir/sub/f.bin" enters
               // "dir/sub" with the name "f.bin"; "/f.bin" enters GetText009.
               int nLastDirPos = currentName.LastIndexOf('/');
               if( nLastDirPos >= 0 )
               {
                  currentDirectory = currentName.Substring( 0, nLastDirPos );
                  currentName = currentName.Substring( nLastDirPos + 1 );
                  if( currentDirectory.Length == 0 )
                     currentDirectory = StringTable.GetText009();
                  ResolveAddressFamily( currentDirectory );
               }
               else
               {
                  ResolveAddressFamily( currentName );
               }
            }
            else
               ResolveAddressFamily( currentName );
            break;
         }
      }

      /// <summary>
      /// 350 accepts the restart offset, so the transfer command follows. 200 comes from the port
      /// command routed here by OpenActiveDataPort, so Configure sends the offset. Any other code
      /// closes the stream and fails.
      /// </summary>
      private void HandleRestReply( int h, String i )
      {
         if( h == 200 )
         {
            Configure( 200 );
            return;
         }
         if( h != 350 )
         {
            if( !IsComplete ) DataStream.Close();
            SetPassive( true );
            ChangeState( States.Connected );
            HandleFailure( h , i );
            return;
         }
         StartDataTransfer();
      }
      /// <summary>
      /// A non-213 reply, or a 213 reply whose text is not a number, leaves the size unknown and
      /// goes on to the data port. Example: resume on, a download with StartOffset 4096 and reply
      /// "4096" finishes without transferring.
      /// </summary>
      private void HandleSizeReply( int h, String i )
      {
         if ( h != 213 )
         {
            sizeUnknown = true;
            ChangeState( operationState );
            OpenActiveDataPort();
            return;
         }
         else
         {
            sizeUnknown = false;
            try
            {
               TotalLength = Convert.ToInt64( i );
            }
            catch( Exception )
            {
               sizeUnknown = true;
            }
            if ( session.ResumeTransfers && ( StartOffset >= TotalLength ) && ( sizeUnknown == false )
               && ( operationState == States.Receiving ) )
            {
               SetPassive( true );
               ChangeState( States.Connected );
               LastError = null;
               session.RaiseReplyCodeReceived( 0, StringTable.GetText000() );
               if( CompletionEvent != null )
                  CompletionEvent.Set();
               return;
            }
            else
            {
               ChangeState( operationState );
               OpenActiveDataPort();
            }
         }
      }
      /// <summary>
      /// Ends a connection that stayed idle past ConnectTimeout. It records a TimeoutException and
      /// stops the throttle timer. Both socket fields are cleared before closing, so callbacks
      /// fired by the close find them null. States ordered at or after Connected raise
      /// TransferFinished, and earlier states raise ExceptionRaised. Completion is signalled either
      /// way.
      /// </summary>
      private static void HandleTimeout( FtpConnection h)
      {
 
         h.StopKeepAlive();
         if( h.session.ConnectTimeout == 0 )
            return;
         bool w = false;
         if( h.State != States.Disconnected )
               w = true;

         h.StopKeepAlive();
         h.LastError = new SolvaFen.Exceptions.FtpDLX.TimeoutException( StringTable.GetText2306() );
         try
         {
            ProxySocket tempSS = h.controlSocket;
            ProxySocket tempDS = h.dataSocket;
            h.controlSocket = null;
            if( h.session.KeepAliveTimer != null )
            {
               h.session.BytesThisInterval = 0;
               h.session.KeepAliveTimer.Change( -1, -1 );
               h.session.KeepAliveTimer.Dispose();
               h.session.KeepAliveTimer = null;
            }
            h.dataSocket = null;
            if( tempSS != null )
            {
               tempSS.Close();
               tempSS = null;
            }
            if( tempDS != null )
            {
               tempDS.Close();
               tempDS = null;
            }
         }
         catch( Exception )
         {
         }
         if( h.State >= States.Connected )
         {
            h.ChangeState( States.Disconnected );
            if( w )
               h.session.RaiseTransferFinished( h.LastError );
         }
         else
         {
            if( h.State != States.Disconnected )
            {
               h.ChangeState( States.Disconnected );
               h.session.RaiseExceptionRaised( h.LastError );
            }
         }
         if( h.CompletionEvent != null )
            h.CompletionEvent.Set();
      }

      /// <summary>
      /// Runs every 100 ms and adds TimeoutTicks to the allowance; TimeoutTicks 5000 allows about
      /// 50000 bytes per second. A waiting upload (UseProxy) or a waiting download (UseSsl) is
      /// resumed. Monitor.TryEnter skips the resume for this tick instead of blocking when another
      /// thread holds SyncRoot.
      /// </summary>
      private static void OnThrottleTick(Object h)
      {
         FtpConnection s = (FtpConnection) h;
         s.session.BytesTotal += s.session.TimeoutTicks;
         if( s.session.UseProxy && ( s.State == SolvaFen.Client.States.Sending ) && 
            Monitor.TryEnter( s.session.SyncRoot ) )
         {
            s.session.UseProxy = false;
            s.SendNextChunk();
            Monitor.Exit( s.session.SyncRoot );
         }
         if( s.session.UseSsl && ( s.State == SolvaFen.Client.States.Receiving ) && 
            Monitor.TryEnter( s.session.SyncRoot ) )
         {
            s.session.UseSsl = false;
            s.ProcessReceivedData( null );
            Monitor.Exit( s.session.SyncRoot );
         }
      }
   }
}
