/*
 * Holds the settings and state of one file-transfer connection. The settings fields are filled
 * while disconnected. ConnectCore then picks a TransferSessionBase implementation from Protocol2,
 * and the command methods pass RemotePath, LocalPath or caller streams to that Connection. Most
 * commands share one pattern: refuse unless the connection is Connected, and when IsBlocking is
 * set, arm Connection.CompletionEvent, start the step, wait, and rethrow Connection.LastError.
 * Tree operations keep a ListingState in CurrentListing and advance one step per reply, because
 * RaiseReplyCodeReceived hands each reply to ProcessQueue, which starts the next listing, transfer
 * or directory command until its queues run dry. The Raise methods pass results to handler lists
 * that the Subscribe and Unsubscribe methods change with compare-exchange loops, and several entry
 * points first run a registry-stamped license gate when LicenseValid is false.
 */
using App.Text;

namespace Checksums {
    internal class FtpSession {
        internal string Host2;
        internal object Tag;
        internal bool LicenseValid;
        /// <summary>
        /// Holds the timeout divided by ten. Timeout() and Timeout(long) scale it back and forth,
        /// so the value read back is always a multiple of ten.
        /// </summary>
        internal long TimeoutTicks;
        /// <summary>
        /// Fixed Unix epoch, 1970-01-01 00:00. RunTimeOperation and RunFullOperation subtract its
        /// ticks from UTC times to get the whole-second counts stored in FileTimeInfo.
        /// </summary>
        internal System.DateTime Epoch;
        /// <summary>
        /// Set by Interrupt and cleared at the start of most operations. After a blocking wait,
        /// Failed with no Connection.LastError is turned into a ProtocolException, so an
        /// interrupted call still ends with an exception.
        /// </summary>
        internal bool Failed;
        internal int Retries;
        internal int ReconnectAttempts;
        internal int ReconnectCount;
        internal int BufferSize2;
        internal bool KeepAliveEnabled;
        internal object ClientCertificate2;
        internal object PublicKey;
        internal bool AutoRetry;
        internal bool ResumeTransfers;
        internal object UserData;
        internal SolvaFen.Client.DirFormats DirectoryFormat;
        internal SolvaFen.Client.DirItemsCollection DirItems2;
        internal bool UsePassiveMode;
        internal string SecondaryPath;
        /// <summary>
        /// Receives listing text between a directory request and its parsing. DirItems() parses it
        /// lazily, BeginTransfer and the tree methods call its B() before a new listing, and its
        /// ara member carries the text encoding that ConnectCore chooses and RaiseDataReceived
        /// decodes with.
        /// </summary>
        internal LineReader ResponseBuffer;
        internal string RemotePath;
        internal string LocalPath;
        internal string ResultPath;
        internal bool Recursive;
        internal SolvaFen.Client.TimezonesEnum Timezone;
        internal int ConnectTimeout;
        internal int TimeoutCounter;
        /// <summary>
        /// When true, the command methods wait on Connection.CompletionEvent and rethrow the
        /// connection's error. The tree methods switch it off while their chained steps run and
        /// restore it in a finally block.
        /// </summary>
        internal bool IsBlocking;
        internal int Port2;
        /// <summary>
        /// StartTime and LastActivity bound the interval that Elapsed and TransferRate use. Each
        /// transfer start resets both, and RaiseProgressChanged moves LastActivity forward on every
        /// progress report.
        /// </summary>
        internal System.DateTime StartTime;
        internal System.DateTime LastActivity;
        internal long BytesTransferred;
        internal string Host3;
        internal System.Security.Authentication.SslProtocols SslProtocol;
        internal string Domain2;
        internal string UserName2;
        internal bool AllowDirectories;
        internal bool CreateMissingDirs;
        internal string Password2;
        internal SolvaFen.Client.Protocols Protocol2;
        internal SolvaFen.Client.TransferModes TransferMode;
        internal SolvaFen.Client.Authentications Authentication2;
        internal SolvaFen.Client.EncryptionMethods Encryption2;
        internal int ParallelStreams;
        /// <summary>
        /// Null until ConnectCore creates it. State() and LastError() treat null as Disconnected
        /// with no error, and ConnectCore disposes the previous instance before replacing it.
        /// </summary>
        public TransferSessionBase Connection;
        internal bool IsConnected;
        /// <summary>
        /// One-shot guard for RaiseTransferFinished. ConnectCore clears it, so the finished
        /// handlers run at most once per connection attempt.
        /// </summary>
        internal bool Finished;
        internal System.Threading.Timer KeepAliveTimer;
        internal bool UseSsl;
        internal bool UseProxy;
        internal long BytesTotal;
        internal long BytesExpected;
        internal object SyncRoot;
        /// <summary>
        /// Non-null only while a tree operation runs. While it is set, RaiseDataReceived stays
        /// silent and RaiseReplyCodeReceived feeds replies into ProcessQueue instead of the
        /// reply-code handlers. Setting it to null ends the blocking wait loops of the tree
        /// methods.
        /// </summary>
        internal ListingState CurrentListing;
        internal SolvaFen.Net.Sockets.ProxyTypes ProxyType;
        internal string ProxyHost;
        internal int ProxyPort;
        internal string ProxyUser;
        internal string ProxyPassword;
        /// <summary>
        /// Multicast handler lists for the Raise methods. The compare-exchange loops in the
        /// matching Subscribe and Unsubscribe methods replace each list as a whole rather than
        /// editing it in place.
        /// </summary>
        private DirItemHandler dirItemReceived;
        private DataReceivedHandler dataReceived;
        private ProgressHandler progressChanged;
        private StateChangedHandler stateChanged;
        private ErrorHandler exceptionRaised;
        private FinishedHandler transferFinished;
        private PathChangingHandler pathChanging;
        private ProtocolReplyHandler protocolReply;
        private ResponseHandler responseReceived;
        private ReplyCodeHandler replyCodeReceived;
        private EntryHandler entryFound;
        private EntryHandler entryDone;
        private DataSendingHandler dataSending;
        private CertificateHandler certificateValidating;
        private AuthRequestHandler authRequested;
        /// <summary>
        /// Checks a signed license key of the form stamp, separator, signature. A key without the
        /// separator, or with a signature that does not match, is ignored without an exception. A
        /// correctly signed key whose stamp is in the future or too old throws, and only a
        /// correctly signed key within range sets LicenseValid.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal void VerifyLicense(string licenseKey) {
            string key = licenseKey;
            string stamp, signature;
            // The separator must come after the first character. With no separator, or one at
            // index 0, the method returns and leaves LicenseValid as it was.
            int separator = key.IndexOf(StringTable.GetText042());
            if (separator > 0) {
                // The stamp is the trimmed text of the first separator - 1 characters, and the
                // signature is the trimmed text after the separator. The stamp is later read as a
                // decimal tick count.
                stamp = key.Substring(0, separator - 1).Trim();
                signature = key.Substring(separator + 1).Trim();
                global::App.SecureSocket.HmacSha1Prf hasher = new global::App.SecureSocket.HmacSha1Prf();
                // The digest covers a fixed string-table prefix followed by the stamp, read as
                // ASCII. The Base64 text of that digest must equal the signature exactly,
                // character for character.
                byte[] data = System.Text.Encoding.ASCII.GetBytes((StringTable.GetText043() + stamp).ToCharArray());
                if (System.Convert.ToBase64String(hasher.ComputeDigest(ref data)) == signature) {
                    // The age is the distance in ticks from the stamp to now. A stamp that is not
                    // a number makes Convert.ToInt64 throw a FormatException here.
                    long age = System.DateTime.Now.Ticks - System.Convert.ToInt64(stamp);
                    // A negative age (a stamp in the future) or one above the fixed tick limit
                    // raises LicenseInvalidException. So an expired key with a valid signature is
                    // an error, while a badly signed key is skipped without one.
                    if (age > 26784003750000L || age < 0L) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText044());
                    }
                    LicenseValid = true;
                }
            }
        }
        /// <summary>
        /// Fills the defaults, then tries to validate a license key from the application
        /// configuration before it sets up the response buffer and the timestamps.
        /// </summary>
        internal FtpSession() {
            Host2 = StringTable.GetText000();
            Epoch = new System.DateTime(1970, 1, 1, 0, 0, 0);
            // The default of 32768 lies inside the range that BufferSize(int) accepts, so it can
            // be read and written back unchanged.
            BufferSize2 = 32768;
            AutoRetry = true;
            UsePassiveMode = true;
            SecondaryPath = StringTable.GetText045();
            RemotePath = StringTable.GetText000();
            LocalPath = StringTable.GetText000();
            ResultPath = StringTable.GetText000();
            Timezone = SolvaFen.Client.TimezonesEnum.ZoneUTC;
            ConnectTimeout = 120;
            Port2 = 21;
            SslProtocol = System.Security.Authentication.SslProtocols.Tls;
            Domain2 = StringTable.GetText000();
            UserName2 = StringTable.GetText000();
            AllowDirectories = true;
            CreateMissingDirs = true;
            Password2 = StringTable.GetText000();
            Authentication2 = SolvaFen.Client.Authentications.Password;
            // ParallelStreams is copied into the CompressionLevel of each new connection by
            // ConnectCore, and for SFTP into one more protocol field as well.
            ParallelStreams = 6;
            SyncRoot = new object();
            ProxyHost = StringTable.GetText000();
            ProxyPort = 1080;
            ProxyUser = StringTable.GetText000();
            ProxyPassword = StringTable.GetText000();
            // Starts as the empty table text. If the setting cannot be read, readError keeps the
            // exception and the whole validation below is skipped, leaving LicenseValid false.
            string licenseKey = StringTable.GetText000();
            System.Exception readError = null;
            try {
                // AppSettingsReader.GetValue throws when the key is missing from the
                // configuration, so a missing setting ends up in the catch rather than returning
                // null.
                licenseKey = (string)new System.Configuration.AppSettingsReader().GetValue(StringTable.GetText046(), System.Type.GetType(StringTable.GetText047()));
            } catch (System.Exception ex) {
                readError = ex;
            }
            string stamp, signature;
            int separator;
            byte[] keyBytes, stampBytes;
            long age;
            System.DateTime now;
            if (readError == null) {
                // Splits the key the same way as VerifyLicense. The check differs: bytes of
                // another table entry are first passed to the hasher through its R interface, and
                // the digest then covers the stamp alone, with no prefix.
                separator = licenseKey.IndexOf(StringTable.GetText042());
                if (separator > 0) {
                    stamp = licenseKey.Substring(0, separator - 1).Trim();
                    signature = licenseKey.Substring(separator + 1).Trim();
                    global::App.SecureSocket.HmacSha1Prf hasher = new global::App.SecureSocket.HmacSha1Prf();
                    keyBytes = System.Text.Encoding.ASCII.GetBytes(StringTable.GetText048().ToCharArray());
                    ((R)hasher).A(ref keyBytes);
                    stampBytes = System.Text.Encoding.ASCII.GetBytes(stamp.ToCharArray());
                    if (System.Convert.ToBase64String(hasher.ComputeDigest(ref stampBytes)) == signature) {
                        now = System.DateTime.Now;
                        age = now.Ticks - System.Convert.ToInt64(stamp);
                        // An expired or future stamp throws out of the constructor, so no instance
                        // is created. A key without a separator, or with a mismatched signature,
                        // only leaves LicenseValid false, and the license gates in the transfer
                        // methods then apply.
                        if (age > 26784003750000L || age < 0L) {
                            throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText044());
                        }
                        LicenseValid = true;
                    }
                }
            }
            ResponseBuffer = new LineReader();
            // LastActivity and StartTime start equal, so Elapsed is zero and TransferRate returns
            // 0 until a transfer reports progress.
            LastActivity = now = System.DateTime.Now;
            StartTime = now;
        }
        /// <summary>
        /// Reads back the stored value times ten. Timeout(25) stores 2, which reads back as 20, so
        /// the last digit of any value set is lost.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal long Timeout() {
            return TimeoutTicks * 10L;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Timeout(long value) {
            // Integer division truncates toward zero: 9 stores 0, and -15 stores -1, which reads
            // back as -10.
            TimeoutTicks = value / 10L;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal int BufferSize() {
            return BufferSize2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void BufferSize(int value) {
            // Accepts 0, or any size from 1025 to 1,280,000 inclusive. The value 1024 itself,
            // negative values and anything larger raise InvalidSettingException and keep the old
            // size.
            if (value == 0 || value > 1024 && value <= 1280000) {
                BufferSize2 = value;
                return;
            }
            throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText049());
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal object ClientCertificate() {
            return ClientCertificate2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void ClientCertificate(object value) {
            // The certificate can change only while State() reports Disconnected, which includes
            // having no Connection at all. ConnectCore reads it when it builds the FTPS sessions
            // for PublicKey or Both authentication.
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            ClientCertificate2 = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal object PublicKey2() {
            return PublicKey;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void PublicKey2(object value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            PublicKey = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal SolvaFen.Client.DirItemsCollection DirItems() {
            // Parses at most once per listing. The collection stays cached in DirItems2 until
            // BeginTransfer, ListRemoteDirectoryDepth or ProcessQueue set DirItems2 back to null.
            if (DirItems2 != null) {
                return DirItems2;
            }
            DirItems2 = new SolvaFen.Client.DirItemsCollection();
            // Timezone is copied into the collection before parsing. A later change to Timezone
            // does not alter a collection that is already cached.
            DirItems2.aaj = Timezone;
            // Parses only when ResponseBuffer.A() is positive. Otherwise an empty collection is
            // cached and returned.
            if (ResponseBuffer.A() > 0) {
                DirItems2.A(ref ResponseBuffer, DirectoryFormat);
            }
            return DirItems2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal string ReadResponseText() {
            // Calls the buffer's A((byte)0) and C(1) before decoding. The decoded span starts at
            // index arc of its arb array and runs for A() bytes as UTF-8, whatever encoding ara
            // names.
            ResponseBuffer.A((byte)0);
            ResponseBuffer.C(1);
            if (ResponseBuffer.A() > 0) {
                return new string(System.Text.Encoding.UTF8.GetChars(ResponseBuffer.arb, ResponseBuffer.arc, ResponseBuffer.A()));
            }
            return StringTable.GetText000();
        }
        /// <summary>
        /// Without a connection the session reports Disconnected. This is the state that the
        /// settings setters and ConnectCore require.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal SolvaFen.Client.States State() {
            if (Connection != null) {
                return Connection.State;
            }
            return SolvaFen.Client.States.Disconnected;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal int ConnectTimeout2() {
            return ConnectTimeout;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void ConnectTimeout2(int value) {
            // Changing the connect timeout also restarts TimeoutCounter at zero.
            ConnectTimeout = value;
            TimeoutCounter = 0;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal System.Exception LastError() {
            if (Connection != null) {
                return Connection.LastError;
            }
            return null;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal int Port() {
            return Port2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Port(int value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Port2 = value;
        }
        /// <summary>
        /// Measured from StartTime to the last progress report, not to the current time, so the
        /// value stops growing when progress stops.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal System.TimeSpan Elapsed() {
            return LastActivity - StartTime;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal long TransferRate() {
            // Whole bytes per second over Elapsed: 1,000,000 bytes over 4 seconds gives 250,000. A
            // zero interval returns 0 rather than dividing by zero.
            if (this.Elapsed().TotalSeconds > 0d) {
                return (long)(BytesTransferred / this.Elapsed().TotalSeconds);
            }
            return 0L;
        }
        /// <summary>
        /// Host3 is the field that Connect fills and ConnectCore validates. The setter refuses
        /// changes unless the session is disconnected.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal string Host() {
            return Host3;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Host(string value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Host3 = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal string Domain() {
            return Domain2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Domain(string value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Domain2 = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal string UserName() {
            return UserName2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UserName(string value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            UserName2 = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal string Password() {
            return Password2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Password(string value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Password2 = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal SolvaFen.Client.Protocols Protocol() {
            return Protocol2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Protocol(SolvaFen.Client.Protocols value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Protocol2 = value;
            // After storing the protocol, the matching port is applied through Port(int): 21 for
            // FTP, FTPS and FTPSwithdata, 22 for SFTP and 990 for FTPSimplicit. Any other value
            // keeps the current port. A custom port must be set after the protocol, or this step
            // overwrites it.
            switch (Protocol2) {
            default:
                return;
            case SolvaFen.Client.Protocols.FTP:
            case SolvaFen.Client.Protocols.FTPS:
            case SolvaFen.Client.Protocols.FTPSwithdata:
                this.Port(21);
                return;
            case SolvaFen.Client.Protocols.SFTP:
                this.Port(22);
                return;
            case SolvaFen.Client.Protocols.FTPSimplicit:
                this.Port(990);
                return;
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal SolvaFen.Client.Authentications Authentication() {
            return Authentication2;
        }
        /// <summary>
        /// Decides in ConnectCore whether an empty password is rejected and whether client keys or
        /// certificates are loaded. It can change only while disconnected.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal void Authentication(SolvaFen.Client.Authentications value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Authentication2 = value;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal SolvaFen.Client.EncryptionMethods Encryption() {
            return Encryption2;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void Encryption(SolvaFen.Client.EncryptionMethods value) {
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            Encryption2 = value;
        }
        internal string ExportPublicKey(bool alternateFormat) {
            // PublicKey must be set first. Without it the method raises InvalidSettingException
            // before building anything.
            if (PublicKey == null) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText051());
            }
            // Builds a throwaway SecureSocket.FtpSession only to load the key with SetSettings and
            // to call sessionSettings.a(). The text then comes from apr.b() when alternateFormat
            // is true and from apr.C() otherwise.
            global::App.SecureSocket.FtpSession session = new global::App.SecureSocket.FtpSession();
            session.SetSettings(this.PublicKey2());
            session.sessionSettings.a();
            string result;
            if (alternateFormat) {
                result = session.sessionSettings.apr.b();
            } else {
                result = session.sessionSettings.apr.C();
            }
            return result;
        }
        /// <summary>
        /// Makes sure a local directory exists, optionally creating missing parents. It reports
        /// success or failure as a bool instead of throwing; ProcessQueue's mode 3 uses it before
        /// each download.
        /// </summary>
        private bool EnsureLocalDirectory(string path, bool createParents) {
            // A directory that already exists succeeds at once. Otherwise one CreateDirectory
            // attempt is made, and any exception from it becomes a failure instead of propagating.
            if (System.IO.Directory.Exists(path)) {
                return true;
            }
            bool created = true;
            try {
                System.IO.Directory.CreateDirectory(path);
            } catch (System.Exception) {
                created = false;
            }
            if (created) {
                return true;
            }
            // Without createParents a failed create is final. The recursive step below relies on
            // this to retry the child only once after its parent exists.
            if (!createParents) {
                return false;
            }
            // A trailing separator is dropped first, so that LastIndexOf finds the separator
            // before the parent rather than the final character.
            if (path.Length > 1 && path.EndsWith(StringTable.GetText012())) {
                path = path.Substring(0, path.Length - 1);
            }
            int separator = path.LastIndexOf(StringTable.GetText012());
            if (separator > 0) {
                // A separator at index 2 whose preceding character at index 1 equals the
                // GetText040 text ends the recursion with false, instead of trying to create that
                // top level.
                if (separator == 2 && path.Substring(1, 1) == StringTable.GetText040()) {
                    return false;
                }
                // Ensures the parent first, recursively, then tries this path once more. For a
                // path two levels below an existing directory, the chain creates the middle level
                // and then the last one.
                if (!this.EnsureLocalDirectory(path.Substring(0, separator), true)) {
                    return false;
                }
                return this.EnsureLocalDirectory(path, false);
            }
            // A path with no separator after index 0 cannot be split any further, so the failure
            // stands.
            return false;
        }
        private void ScanLocalDirectory() {
            // Scans LocalRoot plus CurrentSubPath. A missing folder makes GetDirectories throw out
            // of this method, and ProcessQueue does not catch that.
            string folder = CurrentListing.LocalRoot;
            if (CurrentListing.CurrentSubPath != null && CurrentListing.CurrentSubPath != StringTable.GetText000()) {
                folder += CurrentListing.CurrentSubPath;
            }
            System.IO.DirectoryInfo info = new System.IO.DirectoryInfo(folder);
            System.IO.DirectoryInfo[] directories = info.GetDirectories();
            System.IO.FileInfo[] files;
            for (int i = 0; i < directories.Length; i++) {
                // Two names from the string table are left out. Each kept entry is made relative
                // to LocalRoot, as CurrentSubPath, a separator and the entry's ToString text, and
                // is handed to Directories.a.
                if (directories[i].Name != StringTable.GetText052() && directories[i].Name != StringTable.GetText008()) {
                    string entry = CurrentListing.CurrentSubPath;
                    if (entry != null && entry.Length > 0) {
                        entry += StringTable.GetText012();
                    }
                    entry += directories[i]?.ToString();
                    CurrentListing.Directories.a(entry);
                }
            }
            // Files get the same relative form and go to Files.a without any name filter, so
            // ProcessQueue has both queues for one level before it takes the next entry.
            files = info.GetFiles();
            for (int i = 0; i < files.Length; i++) {
                string entry = CurrentListing.CurrentSubPath;
                if (entry != null && entry.Length > 0) {
                    entry += StringTable.GetText012();
                }
                entry += files[i]?.ToString();
                CurrentListing.Files.a(entry);
            }
        }
        internal void BeginTransfer(bool flag) {
            // Two separate guards apply. No connection, or Disconnected, raises the
            // InvalidStateException with table text 053; any other state except Connected raises
            // the one with text 054.
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            // Calls ResponseBuffer.B() and drops the cached DirItems before starting, so that
            // DirItems() later parses text from this request only.
            ResponseBuffer.B();
            if (DirItems2 != null) {
                DirItems2.Clear();
            }
            DirItems2 = null;
            Failed = false;
            // The completion event is created before the operation starts. An AutoResetEvent that
            // is signalled before WaitOne stays set, so a reply that arrives very quickly still
            // releases the wait.
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // The flag and RemotePath go to Connection.ReportStatus. The list and stream
                // wrappers further down choose true or false for the flag.
                Connection.ReportStatus(flag, RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                // A run stopped by Interrupt sets Failed without an error object. It is turned
                // into a ProtocolException here, so the blocking caller still gets an exception.
                if (Failed && Connection.LastError == null) {
                    Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                }
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void ShowLicenseNotice() {
            // Builds a LicenseDialog from the static RegistryKeyName and ProductName, sets the
            // Text of its ahk member to table text 056 and calls its A method. The license gates
            // build the same dialog when they decide to show it.
            new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
        }
        internal void UploadFileTo(string newPath, string remotePath) {
            // Stores RemotePath for this call and for later ones, then runs UploadFile. Most of
            // the path wrappers in this class follow the same store-then-call pattern, so their
            // path outlives the call.
            RemotePath = remotePath;
            this.UploadFile(newPath);
        }
        internal void UploadFile(string newPath) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            // RemotePath and newPath must both be non-empty. A null value fails on its Length with
            // NullReferenceException instead of the settings exception.
            if (RemotePath.Length < 1) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText057());
            }
            if (newPath.Length < 1) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText058());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // newPath and RemotePath are passed to Connection.SendCommandWithArgument in that
                // order.
                Connection.SendCommandWithArgument(newPath, RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void ContinueUploadTo(string remotePath) {
            RemotePath = remotePath;
            this.ContinueUpload();
        }
        internal void ContinueUpload() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // Runs Connection.Connect() under the usual state guards and blocking wait.
                // RemotePath is set by ContinueUploadTo but not checked for emptiness here.
                Connection.Connect();
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void RunOperation(ulong value) {
            global::App.SecureSocket.FtpSession.FileTimeInfo operation;
            operation = default(global::App.SecureSocket.FtpSession.FileTimeInfo);
            // Flags pairs with the fields each builder fills: 1 for Size here, 2 for Permissions
            // and Group, 4 for Uid and 8 for the two times. RunFullOperation fills all of them and
            // uses 15, the sum of the four.
            operation.Size = value;
            operation.Flags = 1ul;
            this.ExecuteOperation(operation);
        }
        internal void RunOperationOn(string remotePath, ulong value) {
            RemotePath = remotePath;
            this.RunOperation(value);
        }
        internal void RunSizeOperationOn(string remotePath, long value) {
            RemotePath = remotePath;
            RunSizeOperation(value);
        }
        internal void RunSizeOperation(long value) {
            global::App.SecureSocket.FtpSession.FileTimeInfo operation;
            operation = default(global::App.SecureSocket.FtpSession.FileTimeInfo);
            // The argument goes into Uid under flag 4. The unchecked cast turns a negative value
            // into a large unsigned number, so -1 becomes 18446744073709551615.
            operation.Uid = (ulong)value;
            operation.Flags = 4ul;
            this.ExecuteOperation(operation);
        }
        internal void RunRangeOperationOn(string remotePath, long first, long second) {
            RemotePath = remotePath;
            this.RunRangeOperation(first, second);
        }
        internal void RunRangeOperation(long first, long second) {
            global::App.SecureSocket.FtpSession.FileTimeInfo operation;
            operation = default(global::App.SecureSocket.FtpSession.FileTimeInfo);
            // first goes into Permissions and second into Group under flag 2, with the same
            // unchecked cast for negative values.
            operation.Permissions = (ulong)first;
            operation.Group = (ulong)second;
            operation.Flags = 2ul;
            this.ExecuteOperation(operation);
        }
        internal void RunTimeOperationOn(string remotePath, System.DateTime accessTime, System.DateTime modifyTime) {
            RemotePath = remotePath;
            this.RunTimeOperation(accessTime, modifyTime);
        }
        internal void RunTimeOperation(System.DateTime accessTime, System.DateTime modifyTime) {
            global::App.SecureSocket.FtpSession.FileTimeInfo operation;
            operation = default(global::App.SecureSocket.FtpSession.FileTimeInfo);
            // Each time is converted to UTC, measured from Epoch and truncated to whole seconds:
            // 1970-01-02 00:00:30 UTC gives 86430. ToUniversalTime runs first, so the same instant
            // gives the same number whatever its local zone.
            operation.AccessTime = (ulong)(accessTime.ToUniversalTime().Ticks - Epoch.Ticks) / 10000000ul;
            operation.ModifyTime = (ulong)(modifyTime.ToUniversalTime().Ticks - Epoch.Ticks) / 10000000ul;
            operation.Flags = 8ul;
            this.ExecuteOperation(operation);
        }
        internal void RunFullOperationOn(string remotePath, ulong size, long permissions, long group, long uid, System.DateTime accessTime, System.DateTime modifyTime) {
            RemotePath = remotePath;
            this.RunFullOperation(size, permissions, group, uid, accessTime, modifyTime);
        }
        internal void RunFullOperation(ulong size, long permissions, long group, long uid, System.DateTime accessTime, System.DateTime modifyTime) {
            global::App.SecureSocket.FtpSession.FileTimeInfo operation;
            operation = default(global::App.SecureSocket.FtpSession.FileTimeInfo);
            operation.Size = size;
            operation.Uid = (ulong)uid;
            operation.Permissions = (ulong)permissions;
            operation.Group = (ulong)group;
            operation.AccessTime = (ulong)(accessTime.ToUniversalTime().Ticks - Epoch.Ticks) / 10000000ul;
            operation.ModifyTime = (ulong)(modifyTime.ToUniversalTime().Ticks - Epoch.Ticks) / 10000000ul;
            // size is stored as given, while the long arguments use the same unchecked casts as
            // the single-field builders. Both times use the same seconds-since-Epoch conversion.
            operation.Flags = 15ul;
            this.ExecuteOperation(operation);
        }
        internal void ExecuteOperation(global::App.SecureSocket.FtpSession.FileTimeInfo operation) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // Every Run...Operation builder ends here. RemotePath is not passed to
                // ProcessListing; the ...On variants only update the field before calling.
                Connection.ProcessListing(operation);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void MakeDirectoryAt(string remotePath) {
            RemotePath = remotePath;
            this.MakeDirectory();
        }
        internal void MakeDirectory() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (RemotePath.Length < 1) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText059());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // RemotePath goes to Connection.SendCommand. In mode 2 ProcessQueue reaches this
                // through MakeDirectoryAt with IsBlocking off, so the call returns at once and the
                // reply re-enters ProcessQueue later.
                Connection.SendCommand(RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void RemoveFileAt(string remotePath) {
            RemotePath = remotePath;
            this.RemoveFile();
        }
        internal void RemoveFile() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (RemotePath.Length < 1) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText059());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // Passes RemotePath to Connection.ReceiveLine. In mode 1 ProcessQueue calls this
                // through RemoveFileAt once for each pending directory.
                Connection.ReceiveLine(RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void ChangeDirectoryTo(string remotePath) {
            RemotePath = remotePath;
            this.ChangeDirectory();
        }
        internal void ChangeDirectory() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (RemotePath.Length < 1) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText059());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // Passes RemotePath to Connection.SendText. Mode 1 of ProcessQueue calls this
                // through ChangeDirectoryTo for each file entry.
                Connection.SendText(RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void RequestChecksum(SolvaFen.Client.IntegrityCheckTypes checkType, string remotePath) {
            // Uses the same defaults as ComputeLocalChecksum: offset 0 and length -1, where the
            // local version treats -1 as no length limit.
            this.RequestChecksumRange(checkType, remotePath, 0, -1);
        }
        internal void RequestChecksumRange(SolvaFen.Client.IntegrityCheckTypes checkType, string remotePath, int offset, int length) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // remotePath is passed straight through, and RemotePath is left unchanged.
                Connection.VerifyIntegrity(checkType, remotePath, offset, length);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal string ComputeLocalChecksum(SolvaFen.Client.IntegrityCheckTypes checkType, string fileName) {
            return ComputeLocalChecksumRange(checkType, fileName, 0, -1);
        }
        internal string ComputeLocalChecksumRange(SolvaFen.Client.IntegrityCheckTypes checkType, string fileName, int offset, int length) {
            // FileShare.ReadWrite lets the file open even while other handles are reading or
            // writing it. The file is closed again right after the single read.
            System.IO.FileStream file = System.IO.File.Open(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            // size starts as the number of bytes after offset and is capped by a non-negative
            // length. A 1000-byte file with offset 100 gives 900, length 50 cuts that to 50, and
            // length -1 keeps 900.
            long size = file.Seek(0L, System.IO.SeekOrigin.End) - offset;
            file.Seek(offset, System.IO.SeekOrigin.Begin);
            if (length >= 0 && size > length) {
                size = length;
            }
            int crc = -1;
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            System.Security.Cryptography.SHA1CryptoServiceProvider sha1 = new System.Security.Cryptography.SHA1CryptoServiceProvider();
            int index = 0;
            // The whole range is read into one array, so memory use grows with the size of the
            // range.
            byte[] data = new byte[size];
            file.Read(data, 0, (int)size);
            file.Close();
            byte[] hash = null;
            string hexDigits, result;
            switch (checkType) {
            case SolvaFen.Client.IntegrityCheckTypes.CRC:
                for (index = 0; index < data.Length; index++) {
                    // Table-driven CRC: the low byte of the register, XORed with the data byte,
                    // picks a table entry. The register shifted right by 8 is then XORed with that
                    // entry.
                    uint tableIndex = (uint)(data[index] ^ crc & 255);
                    // The mask 16777215 (0xFFFFFF) clears the sign bits that the arithmetic shift
                    // of a negative int copies in, so the shift acts as an unsigned one. The
                    // register starts at -1, with all bits set.
                    crc = (int)(crc >> 8 & 16777215L) ^ (int)Crc32.CrcTable[(int)tableIndex];
                }
                break;
            case SolvaFen.Client.IntegrityCheckTypes.MD5:
                hash = md5.ComputeHash(data);
                break;
            case SolvaFen.Client.IntegrityCheckTypes.SHA1:
                hash = sha1.ComputeHash(data);
                break;
            }
            hexDigits = StringTable.GetText060();
            result = StringTable.GetText000();
            switch (checkType) {
            case SolvaFen.Client.IntegrityCheckTypes.CRC:
                // The register is complemented before it is formatted with the table's format
                // text.
                crc = ~crc;
                result = string.Format(StringTable.GetText061(), crc);
                break;
            case SolvaFen.Client.IntegrityCheckTypes.MD5:
            case SolvaFen.Client.IntegrityCheckTypes.SHA1:
                // Each byte becomes two characters, high nibble first, taken from the hexDigits
                // table text: byte 171 picks indexes 10 and 11. A checkType other than CRC, MD5 or
                // SHA1 returns the empty table text.
                for (index = 0; index < hash.Length; index++) {
                    result += hexDigits.Substring(hash[index] / 16, 1);
                    result += hexDigits.Substring(hash[index] % 16, 1);
                }
                break;
            }
            return result;
        }
        internal void Abort() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // Calls Connection.Disconnect() under the same guard, so it runs only while the
                // state is exactly Connected. Interrupt has no such guard and no wait.
                Connection.Disconnect();
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void RemoveDirectory(string remotePath) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            // The path is checked and passed straight to Connection.ChangeDirectory, unlike the
            // RemotePath-based commands, and RemotePath is not updated.
            if (remotePath.Length < 1) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText062());
            }
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                Connection.ChangeDirectory(remotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void DeleteFileAt(string remotePath) {
            RemotePath = remotePath;
            this.DeleteFile();
        }
        internal void DeleteFile() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            // IsComplete and Failed are reset before Connection.RemoveItem starts. RemotePath is
            // not checked for emptiness here, unlike in MakeDirectory and RemoveFile.
            Connection.IsComplete = false;
            Failed = false;
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                Connection.RemoveItem(RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Failed && Connection.LastError == null) {
                    Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                }
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void ResumeDownloadFrom(string localPath, string remotePath, long offset) {
            // Sets both paths and sends LocalPath from offset through UploadFromOffset.
            // ProcessQueue's mode 2 calls this with offset 0 for each local file.
            LocalPath = localPath;
            RemotePath = remotePath;
            this.UploadFromOffset(offset);
        }
        internal void ResumeDownloadAt(string remotePath, long offset) {
            RemotePath = remotePath;
            this.UploadFromOffset(offset);
        }
        internal void UploadFromOffset(long offset) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            Connection.IsComplete = false;
            // The session opens LocalPath itself, for reading, and marks IsComplete false.
            // UploadStream instead takes the caller's stream and marks it true.
            Connection.DataStream = System.IO.File.Open(LocalPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            // EndOffset is the file length and StartOffset the requested offset. A 5000-byte file
            // resumed at 2000 leaves 3000 bytes between them, and the stream is positioned at
            // 2000.
            Connection.DataStream.Seek(0L, System.IO.SeekOrigin.End);
            Connection.EndOffset = Connection.DataStream.Length;
            Connection.DataStream.Seek(offset, System.IO.SeekOrigin.Begin);
            Connection.StartOffset = offset;
            Connection.ChunkSize = 0L;
            this.BeginUpload();
        }
        internal void UploadStreamTo(System.IO.Stream stream, string remotePath) {
            RemotePath = remotePath;
            this.UploadStream(stream);
        }
        internal void UploadStream(System.IO.Stream stream) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            Connection.IsComplete = true;
            // The caller's stream must support Seek and Length. It is rewound, so the whole stream
            // from 0 to its length is sent, whatever its position was.
            Connection.DataStream = stream;
            Connection.DataStream.Seek(0L, System.IO.SeekOrigin.End);
            Connection.EndOffset = Connection.DataStream.Length;
            Connection.DataStream.Seek(0L, System.IO.SeekOrigin.Begin);
            Connection.StartOffset = Connection.ChunkSize = 0L;
            this.BeginUpload();
        }
        internal void BeginUpload() {
            // With no valid license, a registry value under a key built from table text and
            // RegistryKeyName gets the current ticks on every call. The license dialog appears
            // when the stored value is missing, lies in the future, or is at least 3,600,000,000
            // ticks old.
            if (!LicenseValid) {
                Microsoft.Win32.RegistryKey key;
                long lastRun = 0L;
                System.DateTime now = System.DateTime.Now;
                string keyPath = StringTable.GetText063();
                keyPath += RegistryKeyName;
                key = null;
                try {
                    // OpenSubKey returns null rather than throwing when the key does not exist. So
                    // the CurrentUser fallback runs only when opening under LocalMachine throws,
                    // for example for lack of access; if that fails too, LicenseInvalidException
                    // follows.
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                } catch (System.Exception) {
                    try {
                        if (key == null) {
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true);
                        }
                    } catch (System.Exception) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                    }
                }
                try {
                    if (key != null) {
                        // With an open key, the stored ticks are read, and table text 066 is the
                        // default when the value is absent. With no key, one is created under
                        // LocalMachine. If reading or creating throws, creating under CurrentUser
                        // is tried instead, and its failure is ignored.
                        lastRun = System.Convert.ToInt64(key.GetValue(StringTable.GetText065(), StringTable.GetText066()));
                    } else {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                    }
                } catch (System.Exception) {
                    try {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    } catch (System.Exception) {
                    }
                }
                try {
                    // Any failure here, including a key that is still null after both creation
                    // attempts, becomes LicenseInvalidException. The new stamp is written before
                    // the age test, so the next call measures from now.
                    key.SetValue(StringTable.GetText065(), now.Ticks);
                    key.Close();
                    // Integer division makes the middle test true once at least 3,600,000,000
                    // ticks separate now from the stored stamp. A smaller gap shows nothing.
                    if (lastRun == 0L || (now.Ticks - lastRun) / 3600000000L > 0L || lastRun > now.Ticks) {
                        new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
                    }
                } catch (System.Exception) {
                    throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                }
            }
            // The progress counters restart, so Elapsed and TransferRate describe only this
            // transfer.
            StartTime = LastActivity = System.DateTime.Now;
            BytesTransferred = 0L;
            Failed = false;
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // RemotePath goes to Connection.OpenRemoteFile after UploadFromOffset or
                // UploadStream have set up DataStream and the offsets.
                Connection.OpenRemoteFile(RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Failed && Connection.LastError == null) {
                    Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                }
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void DownloadTo(string localPath, string remotePath) {
            LocalPath = localPath;
            this.Download(remotePath);
        }
        internal void Download(string remotePath) {
            RemotePath = remotePath;
            this.BeginDownload();
        }
        internal void BeginDownload() {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            Connection.IsComplete = false;
            // Temporary is the fallback when GetAttributes fails, for instance for a missing file.
            // It lacks the Directory bit, so a missing path is treated as a file name.
            System.IO.FileAttributes attributes = System.IO.FileAttributes.Temporary;
            try {
                attributes = System.IO.File.GetAttributes(LocalPath);
            } catch (System.Exception) {
            }
            try {
                // Without ResumeTransfers an existing file is deleted first. Errors are ignored
                // here, including the one raised when the path is a directory.
                if (!ResumeTransfers) {
                    System.IO.File.Delete(LocalPath);
                }
            } catch (System.Exception) {
            }
            string target = LocalPath;
            ResultPath = target;
            // When LocalPath is a directory, the remote file name is appended: LocalPath downloads
            // with RemotePath /pub/a.txt targets a.txt inside downloads. ResultPath always holds
            // the final target, and AllowDirectories false turns this case into
            // InvalidSettingException.
            if ((attributes & System.IO.FileAttributes.Directory) != 0) {
                if (!AllowDirectories) {
                    throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText067());
                }
                target = System.IO.Path.Combine(LocalPath, System.IO.Path.GetFileName(RemotePath));
                ResultPath = target;
            }
            if (ResumeTransfers) {
                // Resuming appends to the file: all three offsets start at its current length, so
                // a 4096-byte partial file continues from byte 4096.
                Connection.DataStream = System.IO.File.Open(target, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                Connection.DataStream.Seek(0L, System.IO.SeekOrigin.End);
                Connection.EndOffset = Connection.StartOffset = Connection.ChunkSize = Connection.DataStream.Length;
            } else {
                // Otherwise the file is truncated with SetLength(0), and every offset starts at 0.
                Connection.DataStream = System.IO.File.Open(target, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                Connection.DataStream.Seek(0L, System.IO.SeekOrigin.Begin);
                Connection.DataStream.SetLength(0L);
                Connection.EndOffset = Connection.StartOffset = Connection.ChunkSize = Connection.DataStream.Length;
            }
            this.BeginDownloadCore();
        }
        internal void DownloadToStream(System.IO.Stream stream, string remotePath) {
            RemotePath = remotePath;
            DownloadStream(stream);
        }
        internal void DownloadStream(System.IO.Stream stream) {
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            // The caller's stream is marked IsComplete true. It must support Seek and Length, and
            // SetLength as well when ResumeTransfers is off, since it is then truncated to empty.
            Connection.IsComplete = true;
            Connection.DataStream = stream;
            if (ResumeTransfers) {
                Connection.DataStream.Seek(0L, System.IO.SeekOrigin.End);
                Connection.EndOffset = Connection.StartOffset = Connection.ChunkSize = Connection.DataStream.Length;
            } else {
                Connection.DataStream.Seek(0L, System.IO.SeekOrigin.Begin);
                Connection.DataStream.SetLength(0L);
                Connection.EndOffset = Connection.StartOffset = Connection.ChunkSize = Connection.DataStream.Length;
            }
            this.BeginDownloadCore();
        }
        internal void BeginDownloadCore() {
            // Runs the same registry-stamp license gate as BeginUpload before the transfer state
            // is reset.
            if (!LicenseValid) {
                Microsoft.Win32.RegistryKey key;
                long lastRun = 0L;
                System.DateTime now = System.DateTime.Now;
                string keyPath = StringTable.GetText063();
                keyPath += RegistryKeyName;
                key = null;
                try {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                } catch (System.Exception) {
                    try {
                        if (key == null) {
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true);
                        }
                    } catch (System.Exception) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                    }
                }
                try {
                    if (key != null) {
                        lastRun = System.Convert.ToInt64(key.GetValue(StringTable.GetText065(), StringTable.GetText066()));
                    } else {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                    }
                } catch (System.Exception) {
                    try {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    } catch (System.Exception) {
                    }
                }
                try {
                    key.SetValue(StringTable.GetText065(), now.Ticks);
                    key.Close();
                    if (lastRun == 0L || (now.Ticks - lastRun) / 3600000000L > 0L || lastRun > now.Ticks) {
                        new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
                    }
                } catch (System.Exception) {
                    throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                }
            }
            Failed = false;
            StartTime = LastActivity = System.DateTime.Now;
            BytesTransferred = 0L;
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // Connection.LogMessage(RemotePath) starts the transfer. BeginDownload or
                // DownloadStream must already have set DataStream and the offsets.
                Connection.LogMessage(RemotePath);
            }
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Failed && Connection.LastError == null) {
                    Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                }
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void UploadWithStream(string remotePath, System.IO.Stream stream) {
            RemotePath = remotePath;
            // Connection must already exist, because DataStream is assigned before BeginTransfer
            // runs its state checks. With no connection this line throws NullReferenceException.
            Connection.DataStream = stream;
            Connection.IsComplete = true;
            BeginTransfer(true);
        }
        internal void UploadFromStream(System.IO.Stream stream) {
            Connection.DataStream = stream;
            Connection.IsComplete = true;
            BeginTransfer(true);
        }
        internal void ListDirectory(string remotePath) {
            RemotePath = remotePath;
            // The list and stream wrappers differ only in DataStream, IsComplete, SecondaryPath
            // and the flag given to ReportStatus: true for this group, false for ListCore and the
            // methods built on it.
            Connection.DataStream = null;
            BeginTransfer(true);
        }
        internal void ListCurrentDirectory() {
            Connection.DataStream = null;
            BeginTransfer(true);
        }
        internal void ListDirectoryPath(string remotePath) {
            Connection.DataStream = null;
            RemotePath = remotePath;
            // Goes through ListCore, which clears DataStream once more and starts with flag false.
            // ProcessQueue lists each subdirectory this way.
            this.ListCore();
        }
        internal void UploadToPathStream(string remotePath, System.IO.Stream stream) {
            Connection.DataStream = stream;
            Connection.IsComplete = true;
            RemotePath = remotePath;
            BeginTransfer(false);
        }
        internal void ListWithFilter(string remotePath, string filter) {
            Connection.DataStream = null;
            RemotePath = remotePath;
            // The filter is kept in SecondaryPath, which stays set for later calls until it is
            // changed again.
            SecondaryPath = filter;
            this.ListCore();
        }
        internal void UploadWithFilter(string remotePath, string filter, System.IO.Stream stream) {
            Connection.DataStream = stream;
            Connection.IsComplete = true;
            RemotePath = remotePath;
            SecondaryPath = filter;
            BeginTransfer(false);
        }
        internal void ListCore() {
            Connection.DataStream = null;
            BeginTransfer(false);
        }
        internal void UploadStreamCore(System.IO.Stream stream) {
            Connection.DataStream = stream;
            Connection.IsComplete = true;
            BeginTransfer(false);
        }
        internal string DescribeState(SolvaFen.Client.States state) {
            string text = StringTable.GetText000();
            // Each known state maps to its own string-table text, and any value not listed falls
            // to the default text 095.
            switch (state) {
            case SolvaFen.Client.States.Disconnected:
                text = StringTable.GetText068();
                break;
            case SolvaFen.Client.States.Disconnecting:
                text = StringTable.GetText069();
                break;
            case SolvaFen.Client.States.ProxyConnecting:
                text = StringTable.GetText070();
                break;
            case SolvaFen.Client.States.Connecting:
                text = StringTable.GetText071();
                break;
            case SolvaFen.Client.States.Encrypting:
                text = StringTable.GetText072();
                break;
            case SolvaFen.Client.States.LogonInProgress:
                text = StringTable.GetText073();
                break;
            case SolvaFen.Client.States.Connected:
                text = StringTable.GetText074();
                break;
            case SolvaFen.Client.States.GettingDataChannel:
                text = StringTable.GetText075();
                break;
            case SolvaFen.Client.States.ConnectingDataChannel:
                text = StringTable.GetText076();
                break;
            case SolvaFen.Client.States.ChangingDirectory:
                text = StringTable.GetText077();
                break;
            case SolvaFen.Client.States.MakingDirectory:
                text = StringTable.GetText078();
                break;
            case SolvaFen.Client.States.RemovingFile:
                text = StringTable.GetText079();
                break;
            case SolvaFen.Client.States.RenamingFile:
                text = StringTable.GetText080();
                break;
            case SolvaFen.Client.States.CheckRemoteSize:
                text = StringTable.GetText081();
                break;
            case SolvaFen.Client.States.SettingRestPosition:
                text = StringTable.GetText082();
                break;
            case SolvaFen.Client.States.SettingTransferMode:
                text = StringTable.GetText083();
                break;
            case SolvaFen.Client.States.SettingCompression:
                text = StringTable.GetText084();
                break;
            case SolvaFen.Client.States.ListingDirectory:
                text = StringTable.GetText085();
                break;
            case SolvaFen.Client.States.Receiving:
                text = StringTable.GetText086();
                break;
            case SolvaFen.Client.States.Sending:
                text = StringTable.GetText087();
                break;
            case SolvaFen.Client.States.Executing:
                text = StringTable.GetText088();
                break;
            case SolvaFen.Client.States.SettingDataChannel:
                text = StringTable.GetText089();
                break;
            case SolvaFen.Client.States.ClearingCommandChannel:
                text = StringTable.GetText090();
                break;
            case SolvaFen.Client.States.GettingAttributes:
                text = StringTable.GetText091();
                break;
            case SolvaFen.Client.States.SettingAttributes:
                text = StringTable.GetText092();
                break;
            case SolvaFen.Client.States.Aborting:
                text = StringTable.GetText093();
                break;
            case SolvaFen.Client.States.CheckingDirectory:
                text = StringTable.GetText094();
                break;
            default:
                text = StringTable.GetText095();
                break;
            }
            return text;
        }
        internal string CurrentStateText() {
            return this.DescribeState(this.State());
        }
        internal void Interrupt() {
            // No state guard applies. Failed is raised and CurrentListing dropped before
            // Connection.Abort, so any blocking wait that is woken afterwards throws
            // ProtocolException, including a tree wait loop.
            Failed = true;
            CurrentListing = null;
            if (Connection != null) {
                Connection.Abort();
            }
        }
        internal void Disconnect(bool graceful) {
            Failed = false;
            if (Connection != null) {
                // Unlike Abort there is no state guard and no blocking wait. graceful is inverted
                // before it is passed, with this session, to ProcessResponseFlagged.
                Connection.ProcessResponseFlagged(this, !graceful);
            }
        }
        internal void Connect(string host, string userName, string password) {
            // Writes the fields directly instead of going through Host(string) and the other
            // setters. No state check happens until ConnectCore, which refuses anything but
            // Disconnected once the license gate has run.
            Host3 = host;
            UserName2 = userName;
            Password2 = password;
            this.ConnectCore();
        }
        internal void ConnectCore() {
            Microsoft.Win32.RegistryKey key;
            long lastRun;
            System.DateTime now;
            string keyPath;
            // Runs the same registry-stamp license gate as BeginUpload. It runs before the state
            // and settings checks, so the dialog can appear even for a call that then fails.
            if (!LicenseValid) {
                lastRun = 0L;
                now = System.DateTime.Now;
                keyPath = StringTable.GetText063();
                keyPath += RegistryKeyName;
                key = null;
                try {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                } catch (System.Exception) {
                    try {
                        if (key == null) {
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true);
                        }
                    } catch (System.Exception) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                    }
                }
                try {
                    if (key != null) {
                        lastRun = System.Convert.ToInt64(key.GetValue(StringTable.GetText065(), StringTable.GetText066()));
                    } else {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                    }
                } catch (System.Exception) {
                    try {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    } catch (System.Exception) {
                    }
                }
                try {
                    key.SetValue(StringTable.GetText065(), now.Ticks);
                    key.Close();
                    if (lastRun == 0L || (now.Ticks - lastRun) / 3600000000L > 0L || lastRun > now.Ticks) {
                        new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
                    }
                } catch (System.Exception) {
                    throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                }
            }
            // The checks run in this order: state, host, user name, then password. The password is
            // required only for Password authentication, so None, PublicKey and Both accept an
            // empty one.
            if (this.State() != SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText050());
            }
            if (Host3 == null || Host3 == StringTable.GetText000()) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText096());
            }
            if (UserName2 == null || UserName2 == StringTable.GetText000()) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText097());
            }
            if (Authentication2 == SolvaFen.Client.Authentications.Password) {
                if (Password2 == null || Password2 == StringTable.GetText000()) {
                    throw new SolvaFen.Exceptions.FtpDLX.InvalidSettingException(StringTable.GetText098());
                }
            }
            // The previous connection is shut down with SetPassive(false) and Dispose before a new
            // one is built. Any error from that shutdown is ignored.
            if (Connection != null) {
                try {
                    Connection.SetPassive(false);
                    Connection.Dispose();
                } catch (System.Exception) {
                }
            }
            // The reconnect counters restart on every explicit connect.
            ReconnectAttempts = 0;
            ReconnectCount = 0;
            Connection = null;
            Failed = false;
            // Received text is decoded with the system default encoding unless SFTP switches it to
            // UTF-8 below.
            ResponseBuffer.ara = System.Text.Encoding.Default;
            global::App.SecureSocket.FtpSession sftp;
            global::FtpClient.ExplicitTlsSession explicitTls, explicitTlsData;
            global::FtpClient.PlainFtpSession implicitTls;
            SolvaFen.Client.Protocols protocol = Protocol2;
            switch (protocol) {
            case SolvaFen.Client.Protocols.FTP:
                Connection = new global::App.SecureSocket.FtpConnection();
                // ParallelStreams, 6 by default, is stored as CompressionLevel on each session
                // type.
                Connection.CompressionLevel = ParallelStreams;
                break;
            case SolvaFen.Client.Protocols.SFTP:
                ResponseBuffer.ara = System.Text.Encoding.UTF8;
                sftp = new global::App.SecureSocket.FtpSession();
                // For SFTP, ParallelStreams also goes to protocol.anh. The authentication setting
                // selects securityMode: None stays None, Password becomes Implicit, PublicKey
                // becomes Explicit and Both stays Both; the last two also load PublicKey with
                // SetSettings.
                sftp.CompressionLevel = sftp.protocol.anh = ParallelStreams;
                switch (this.Authentication()) {
                case SolvaFen.Client.Authentications.None:
                    sftp.securityMode = global::App.SecureSocket.FtpSession.SecurityMode.None;
                    break;
                case SolvaFen.Client.Authentications.Password:
                    sftp.securityMode = global::App.SecureSocket.FtpSession.SecurityMode.Implicit;
                    break;
                case SolvaFen.Client.Authentications.PublicKey:
                    sftp.securityMode = global::App.SecureSocket.FtpSession.SecurityMode.Explicit;
                    sftp.SetSettings(PublicKey);
                    break;
                case SolvaFen.Client.Authentications.Both:
                    sftp.securityMode = global::App.SecureSocket.FtpSession.SecurityMode.Both;
                    sftp.SetSettings(PublicKey);
                    break;
                }
                Connection = sftp;
                sftp = null;
                break;
            case SolvaFen.Client.Protocols.FTPS:
                // FTPS and FTPSwithdata both use ExplicitTlsSession, created with false and true
                // respectively, and FTPSimplicit uses PlainFtpSession. Each loads
                // ClientCertificate2 and PublicKey only for PublicKey or Both authentication.
                explicitTls = new global::FtpClient.ExplicitTlsSession(false);
                if (Authentication2 == SolvaFen.Client.Authentications.PublicKey || Authentication2 == SolvaFen.Client.Authentications.Both) {
                    explicitTls.LoadClientCertificate(ClientCertificate2, PublicKey);
                }
                Connection = explicitTls;
                Connection.CompressionLevel = ParallelStreams;
                explicitTls = null;
                break;
            case SolvaFen.Client.Protocols.FTPSwithdata:
                explicitTlsData = new global::FtpClient.ExplicitTlsSession(true);
                if (Authentication2 == SolvaFen.Client.Authentications.PublicKey || Authentication2 == SolvaFen.Client.Authentications.Both) {
                    explicitTlsData.LoadClientCertificate(ClientCertificate2, PublicKey);
                }
                Connection = explicitTlsData;
                Connection.CompressionLevel = ParallelStreams;
                explicitTlsData = null;
                break;
            case SolvaFen.Client.Protocols.FTPSimplicit:
                implicitTls = new global::FtpClient.PlainFtpSession();
                if (Authentication2 == SolvaFen.Client.Authentications.PublicKey || Authentication2 == SolvaFen.Client.Authentications.Both) {
                    implicitTls.LoadClientCertificate(ClientCertificate2, PublicKey);
                }
                Connection = implicitTls;
                Connection.CompressionLevel = ParallelStreams;
                implicitTls = null;
                break;
            }
            // Finished is reset, so the transfer-finished handlers can fire again for this
            // connection.
            Finished = false;
            if (IsBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            // Starts the connection with this session passed in, then waits and converts Failed or
            // LastError into an exception, as in BeginTransfer.
            Connection.ProcessResponse(this);
            if (IsBlocking) {
                Connection.CompletionEvent.WaitOne();
                if (Failed && Connection.LastError == null) {
                    Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                }
                if (Connection.LastError != null) {
                    throw Connection.LastError;
                }
            }
        }
        internal void ListRemoteCurrent() {
            // Depth defaults to 5 and mode to 0. Mode 0 only lists the tree and raises EntryFound
            // for each entry, without transferring anything.
            this.ListRemoteDirectory(RemotePath, 5);
        }
        internal void ListRemoteDirectoryAt(string remotePath) {
            this.ListRemoteDirectory(remotePath, 5);
        }
        internal void ListRemoteDirectory(string remotePath, int depth) {
            this.ListRemoteDirectoryDepth(remotePath, depth, 0);
        }
        internal void ListRemoteDirectoryDepth(string remotePath, int depth, int mode) {
            bool wasBlocking;
            // Runs the same registry-stamp license gate as BeginUpload before any listing state is
            // touched.
            if (!LicenseValid) {
                Microsoft.Win32.RegistryKey key;
                long lastRun = 0L;
                System.DateTime now = System.DateTime.Now;
                string keyPath = StringTable.GetText063();
                keyPath += RegistryKeyName;
                key = null;
                try {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                } catch (System.Exception) {
                    try {
                        if (key == null) {
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true);
                        }
                    } catch (System.Exception) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                    }
                }
                try {
                    if (key != null) {
                        lastRun = System.Convert.ToInt64(key.GetValue(StringTable.GetText065(), StringTable.GetText066()));
                    } else {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                    }
                } catch (System.Exception) {
                    try {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    } catch (System.Exception) {
                    }
                }
                try {
                    key.SetValue(StringTable.GetText065(), now.Ticks);
                    key.Close();
                    if (lastRun == 0L || (now.Ticks - lastRun) / 3600000000L > 0L || lastRun > now.Ticks) {
                        new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
                    }
                } catch (System.Exception) {
                    throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                }
            }
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            Failed = false;
            ResponseBuffer.B();
            if (DirItems2 != null) {
                DirItems2.Clear();
            }
            DirItems2 = null;
            CurrentListing = new ListingState();
            // The GetText012 separator is replaced by GetText009, and a trailing GetText009 is
            // added if missing. RemoteRoot plus a relative entry then joins without a gap.
            RemotePath = remotePath.Replace(StringTable.GetText012(), StringTable.GetText009());
            if (!RemotePath.EndsWith(StringTable.GetText009())) {
                RemotePath += StringTable.GetText009();
            }
            CurrentListing.RemoteRoot = RemotePath;
            // mode selects what ProcessQueue does with each entry: 0 only lists, and 1 is used by
            // DownloadTreeDepth. depth limits how many separators deep a subdirectory may be and
            // still be listed.
            CurrentListing.Mode = mode;
            CurrentListing.MaxDepth = depth;
            wasBlocking = IsBlocking;
            // IsBlocking is off while the chain runs, so each step that ProcessQueue starts
            // returns at once instead of waiting on the event from inside a reply callback. The
            // finally block restores the caller's setting.
            IsBlocking = false;
            try {
            if (wasBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // The first listing starts with flag false, the same flag as ListCore, which
                // ProcessQueue uses for the subdirectories.
                Connection.ReportStatus(false, RemotePath);
            }
            if (wasBlocking) {
                // The event can be signalled several times during a walk, so the wait repeats
                // until ProcessQueue sets CurrentListing to null. Each wake-up checks Failed and
                // LastError and throws on either.
                while (CurrentListing != null) {
                    Connection.CompletionEvent.WaitOne();
                    if (Failed && Connection.LastError == null) {
                        Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                    }
                    if (Connection.LastError != null) {
                        throw Connection.LastError;
                    }
                }
            }
            } finally {
                IsBlocking = wasBlocking;
            }
        }
        internal void RetrieveTree() {
            // Uses the current LocalPath and RemotePath with depth 5 and enters UploadTreeCore,
            // which walks the local tree in mode 2.
            this.RetrieveTreeDepth(5);
        }
        internal void RetrieveTreeDepth(int depth) {
            this.UploadTreeCore(LocalPath, RemotePath, depth);
        }
        internal void UploadTreeCore(string localPath, string remotePath, int depth) {
            bool wasBlocking;
            // Runs the same registry-stamp license gate as BeginUpload.
            if (!LicenseValid) {
                Microsoft.Win32.RegistryKey key;
                long lastRun = 0L;
                System.DateTime now = System.DateTime.Now;
                string keyPath = StringTable.GetText063();
                keyPath += RegistryKeyName;
                key = null;
                try {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                } catch (System.Exception) {
                    try {
                        if (key == null) {
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true);
                        }
                    } catch (System.Exception) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                    }
                }
                try {
                    if (key != null) {
                        lastRun = System.Convert.ToInt64(key.GetValue(StringTable.GetText065(), StringTable.GetText066()));
                    } else {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                    }
                } catch (System.Exception) {
                    try {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    } catch (System.Exception) {
                    }
                }
                try {
                    key.SetValue(StringTable.GetText065(), now.Ticks);
                    key.Close();
                    if (lastRun == 0L || (now.Ticks - lastRun) / 3600000000L > 0L || lastRun > now.Ticks) {
                        new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
                    }
                } catch (System.Exception) {
                    throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                }
            }
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            Failed = false;
            CurrentListing = new ListingState();
            RemotePath = remotePath.Replace(StringTable.GetText012(), StringTable.GetText009());
            if (!RemotePath.EndsWith(StringTable.GetText009())) {
                RemotePath += StringTable.GetText009();
            }
            LocalPath = localPath.Replace(StringTable.GetText012(), StringTable.GetText009());
            if (!LocalPath.EndsWith(StringTable.GetText009())) {
                LocalPath += StringTable.GetText009();
            }
            // RemoteRoot uses '/' and LocalRoot '\\' throughout, whatever separators the arguments
            // used.
            CurrentListing.RemoteRoot = RemotePath.Replace('\\', '/');
            CurrentListing.LocalRoot = LocalPath.Replace('/', '\\');
            CurrentListing.MaxDepth = depth;
            // Mode 2 walks the local entries. ScanLocalDirectory fills the queues for the root,
            // and ProcessQueue(null) is called directly, because no reply exists yet that would
            // trigger it.
            CurrentListing.Mode = 2;
            wasBlocking = IsBlocking;
            IsBlocking = false;
            try {
            if (wasBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                this.ScanLocalDirectory();
                this.ProcessQueue(null);
            }
            if (wasBlocking) {
                while (CurrentListing != null) {
                    Connection.CompletionEvent.WaitOne();
                    if (Failed && Connection.LastError == null) {
                        Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                    }
                    if (Connection.LastError != null) {
                        throw Connection.LastError;
                    }
                }
            }
            } finally {
                IsBlocking = wasBlocking;
            }
        }
        /// <summary>
        /// Runs as the reply callback of a tree operation. Each reply arrives here with its error
        /// or null. The loop keeps taking queued entries until it either starts one remote step and
        /// returns to await that step's reply, or runs out of entries and finishes the walk.
        /// </summary>
        internal void ProcessQueue(System.Exception error) {
            while (true) {
                // After a symbolic-link probe (LinkDepth nonzero) that replied without error,
                // Files.E() is called once and its result discarded. This pairs with the
                // Files.a(link) call made when the link was queued.
                if (CurrentListing.LinkDepth != 0 && error == null && CurrentListing.Files.A() > 0) {
                    CurrentListing.Files.E();
                }
                // A failed step outside a link probe is reported through EntryDone with the last
                // entry recorded by RaiseEntryFound. If the handler leaves Error set, the walk
                // stops: CurrentListing is cleared first, so ReportError reaches the reply-code
                // handlers with code 550 instead of re-entering here. A handler that clears Error
                // lets the walk go on.
                if (CurrentListing.LinkDepth == 0 && error != null) {
                    DirectoryItemEventArgs failedItem = new DirectoryItemEventArgs(CurrentListing.LastName, CurrentListing.LastPath, CurrentListing.LastItemType, false, error);
                    RaiseEntryDone(failedItem);
                    if (failedItem.Error != null) {
                        Connection.LastError = failedItem.Error;
                        CurrentListing = null;
                        Connection.ChangeState(SolvaFen.Client.States.Connected);
                        this.ReportError(error);
                        if (Connection.CompletionEvent != null) {
                            Connection.CompletionEvent.Set();
                        }
                        return;
                    }
                    Connection.LastError = null;
                }
                // Mode 2 is driven by the local queues that ScanLocalDirectory fills. Files are
                // sent before any directory in the queue is visited.
                if (CurrentListing.Mode == 2) {
                    if (CurrentListing.Files.A() > 0) {
                        string file = CurrentListing.Files.E();
                        if (file != null && file.Length > 0) {
                            string remoteFile = CurrentListing.RemoteRoot.Replace(StringTable.GetText012(), StringTable.GetText009());
                            string localRoot = CurrentListing.LocalRoot.Replace(StringTable.GetText009(), StringTable.GetText012());
                            remoteFile += file.Replace(StringTable.GetText012(), StringTable.GetText009());
                            // Both paths are the roots plus the relative entry, with GetText009
                            // separators on the remote side and GetText012 on the local side. An
                            // EntryFound handler can set IsDirectory to skip the entry; otherwise
                            // its upload starts and the method returns to await the reply.
                            DirectoryItemEventArgs fileItem = new DirectoryItemEventArgs(localRoot + file.Replace(StringTable.GetText009(), StringTable.GetText012()), remoteFile, SolvaFen.Client.DirItemTypes.File, false, null);
                            this.RaiseEntryFound(fileItem);
                            if (!fileItem.IsDirectory) {
                                // ResumeDownloadFrom with offset 0 opens the local file and sends
                                // all of it through UploadFromOffset and BeginUpload.
                                this.ResumeDownloadFrom(fileItem.Name, fileItem.Path, 0L);
                                return;
                            }
                        }
                        error = null;
                    } else {
                        if (CurrentListing.Directories.A() > 0) {
                            string directory = CurrentListing.Directories.E().Replace(StringTable.GetText012(), StringTable.GetText009());
                            // levels is MaxDepth minus the number of separators in the relative
                            // path, stopping at 0. With MaxDepth 5, a path two separators deep
                            // gives 3, and one six deep gives 0, so it is skipped. MaxDepth 0
                            // means no limit and sets levels to 1.
                            int levels = CurrentListing.MaxDepth;
                            if (levels > 0) {
                                string rest = directory;
                                while (levels > 0 && rest.Length > 0) {
                                    try {
                                        int slash = rest.IndexOf(StringTable.GetText009());
                                        if (slash >= 0) {
                                            levels--;
                                            rest = rest.Substring(slash + 1);
                                        } else {
                                            rest = StringTable.GetText000();
                                        }
                                    } catch (System.Exception) {
                                        break;
                                    }
                                }
                            } else {
                                levels = 1;
                            }
                            if (levels > 0) {
                                // CurrentSubPath becomes this directory, so the next
                                // ScanLocalDirectory reads from it and builds entries relative to
                                // the root.
                                CurrentListing.CurrentSubPath = directory;
                                string remoteDirectory = CurrentListing.RemoteRoot.Replace(StringTable.GetText012(), StringTable.GetText009());
                                remoteDirectory += directory.Replace(StringTable.GetText012(), StringTable.GetText009());
                                DirectoryItemEventArgs directoryItem = new DirectoryItemEventArgs(CurrentListing.LocalRoot.Replace(StringTable.GetText009(), StringTable.GetText012()) + directory.Replace(StringTable.GetText009(), StringTable.GetText012()), remoteDirectory, CurrentListing.LinkDepth > 0 ? SolvaFen.Client.DirItemTypes.Symlink : SolvaFen.Client.DirItemTypes.Directory, false, null);
                                this.RaiseEntryFound(directoryItem);
                                if (!directoryItem.IsDirectory) {
                                    // Children are queued only while more levels remain, or when
                                    // there is no limit. A directory at the last allowed level is
                                    // still created remotely, but its contents are not scanned.
                                    if (levels > 1 || CurrentListing.MaxDepth == 0) {
                                        this.ScanLocalDirectory();
                                    }
                                    // The remote directory is created and the method returns. Its
                                    // reply re-enters here and continues with the queues.
                                    this.MakeDirectoryAt(directoryItem.Path);
                                    return;
                                }
                                error = null;
                                continue;
                            }
                        }
                        // With both queues empty the walk ends. CurrentListing is cleared before
                        // ReportError(null), so the success report reaches the reply-code
                        // handlers, and then a blocking caller is woken.
                        if (CurrentListing.Files.A() == 0 && CurrentListing.Directories.A() == 0) {
                            CurrentListing = null;
                            Connection.ChangeState(SolvaFen.Client.States.Connected);
                            this.ReportError(null);
                            if (Connection.CompletionEvent != null) {
                                Connection.CompletionEvent.Set();
                            }
                            return;
                        }
                        // Otherwise, for instance after a directory was skipped by depth, the loop
                        // goes on with the remaining entries.
                        error = null;
                    }
                } else {
                    // The other modes are driven by remote listings. DirItems() parses the listing
                    // text left in ResponseBuffer by the last reply, and each item is queued
                    // relative to the root.
                    SolvaFen.Client.DirItemsCollection items = this.DirItems();
                    if (items != null) {
                        string name, entryPath;
                        SolvaFen.Client.DirItemTypes itemType;
                        for (int i = 0; i < items.Count; i++) {
                            name = items[i].Name;
                            itemType = items[i].Type;
                            // The two names skipped here are the same pair that ScanLocalDirectory
                            // leaves out.
                            if (name != StringTable.GetText052() && name != StringTable.GetText008()) {
                                entryPath = StringTable.GetText000();
                                if (CurrentListing.CurrentSubPath != null && CurrentListing.CurrentSubPath.Length > 0) {
                                    entryPath = CurrentListing.CurrentSubPath + StringTable.GetText009();
                                }
                                entryPath += name;
                                // Symlinks wait in Links. Directories go to Directories and also
                                // to Files with the GetText099 suffix, so the directory itself
                                // later comes up as a Directory-typed entry. Plain files go to
                                // Files.
                                if (itemType == SolvaFen.Client.DirItemTypes.Symlink) {
                                    CurrentListing.Links.a(entryPath);
                                } else if (itemType == SolvaFen.Client.DirItemTypes.Directory) {
                                    CurrentListing.Directories.a(entryPath);
                                    CurrentListing.Files.a(entryPath + StringTable.GetText099());
                                } else if (itemType == SolvaFen.Client.DirItemTypes.File) {
                                    CurrentListing.Files.a(entryPath);
                                }
                            }
                        }
                    }
                    // Once the listing is queued, ResponseBuffer.B() is called and the cached
                    // collection dropped, so the next listing is parsed fresh.
                    ResponseBuffer.B();
                    DirItems2 = null;
                    // Files are handled before directories, except while LinkDepth is 2, when a
                    // link that was just queued must first be tried as a directory.
                    if (CurrentListing.Files.A() > 0 && CurrentListing.LinkDepth < 2) {
                        CurrentListing.LinkDepth = 0;
                        string entry = CurrentListing.Files.E();
                        string remoteEntry = CurrentListing.RemoteRoot + entry.Replace(StringTable.GetText012(), StringTable.GetText009());
                        // Entries ending in the GetText099 suffix are typed Directory; all others
                        // are typed File.
                        DirectoryItemEventArgs entryItem = new DirectoryItemEventArgs(CurrentListing.LocalRoot + entry.Replace(StringTable.GetText009(), StringTable.GetText012()), remoteEntry, remoteEntry.EndsWith(StringTable.GetText099()) ? SolvaFen.Client.DirItemTypes.Directory : SolvaFen.Client.DirItemTypes.File, false, null);
                        this.RaiseEntryFound(entryItem);
                        // Mode 1 calls ChangeDirectoryTo for each File entry that no handler
                        // skipped and returns to await its reply. Entries with the suffix are
                        // passed over.
                        if (!entryItem.IsDirectory && CurrentListing.Mode == 1) {
                            if (entryItem.Path.EndsWith(StringTable.GetText099())) {
                                continue;
                            }
                            this.ChangeDirectoryTo(entryItem.Path);
                            return;
                        }
                        // Mode 3 cuts the entry's local path at its last separator and ensures
                        // that parent directory, creating missing parents, then calls DownloadTo.
                        // If the directory cannot be ensured, or the entry carries the suffix,
                        // nothing is transferred and the loop continues.
                        if (!entryItem.IsDirectory && CurrentListing.Mode == 3) {
                            string localDirectory = CurrentListing.LocalRoot;
                            localDirectory += entry.Replace(StringTable.GetText009(), StringTable.GetText012());
                            int lastSeparator = localDirectory.LastIndexOf(StringTable.GetText012());
                            if (lastSeparator >= 0) {
                                localDirectory = localDirectory.Substring(0, lastSeparator);
                            }
                            if (this.EnsureLocalDirectory(localDirectory, true) && !entryItem.Path.EndsWith(StringTable.GetText099())) {
                                DownloadTo(entryItem.Name, entryItem.Path);
                                return;
                            }
                            error = null;
                        } else {
                            error = null;
                        }
                    } else if (CurrentListing.Directories.A() > 0) {
                        // Taking a directory lowers a positive LinkDepth, so a link queued with
                        // depth 2 is probed at depth 1.
                        if (CurrentListing.LinkDepth > 0) {
                            CurrentListing.LinkDepth--;
                        }
                        string directory = CurrentListing.Directories.E().Replace(StringTable.GetText012(), StringTable.GetText009());
                        if (directory != null && directory.Length > 0) {
                            int levels = CurrentListing.MaxDepth;
                            if (levels > 0) {
                                string rest = directory;
                                while (levels > 0 && rest.Length > 0) {
                                    try {
                                        int slash = rest.IndexOf(StringTable.GetText009());
                                        if (slash >= 0) {
                                            levels--;
                                            rest = rest.Substring(slash + 1);
                                        } else {
                                            rest = StringTable.GetText000();
                                        }
                                    } catch (System.Exception) {
                                        break;
                                    }
                                }
                            } else {
                                levels = 1;
                            }
                            if (levels > 0) {
                                // CurrentSubPath is set before the listing starts, so the items
                                // parsed from its reply are queued relative to this directory.
                                CurrentListing.CurrentSubPath = directory;
                                string remoteDirectory = CurrentListing.RemoteRoot;
                                remoteDirectory += directory;
                                remoteDirectory = remoteDirectory.Replace(StringTable.GetText012(), StringTable.GetText009());
                                DirectoryItemEventArgs directoryItem = new DirectoryItemEventArgs((CurrentListing.LocalRoot + directory).Replace(StringTable.GetText009(), StringTable.GetText012()), remoteDirectory, CurrentListing.LinkDepth > 0 ? SolvaFen.Client.DirItemTypes.Symlink : SolvaFen.Client.DirItemTypes.Directory, false, null);
                                this.RaiseEntryFound(directoryItem);
                                if (!directoryItem.IsDirectory) {
                                    // In mode 1, directories reached outside a link probe are
                                    // pushed onto PendingDirectories. After all queues drain, they
                                    // are handed to RemoveFileAt in reverse order of discovery.
                                    if (CurrentListing.LinkDepth == 0 && CurrentListing.Mode == 1) {
                                        CurrentListing.PendingDirectories.Push(directoryItem.Path);
                                    }
                                    // Only directories with levels left, or with no limit, are
                                    // listed. Listing returns to await the reply, which re-enters
                                    // here with the new items.
                                    if (levels > 1 || CurrentListing.MaxDepth == 0) {
                                        this.ListDirectoryPath(directoryItem.Path);
                                        return;
                                    }
                                    error = null;
                                } else {
                                    error = null;
                                }
                            } else {
                                error = null;
                            }
                        } else {
                            error = null;
                        }
                    } else {
                        // Links are tried last. Each goes into both Directories and Files with
                        // LinkDepth 2, so the directory branch lists it first as a Symlink at
                        // depth 1. If that listing fails, the nonzero LinkDepth suppresses the
                        // EntryDone failure, and the Files branch then takes the link as a file
                        // with LinkDepth reset to 0.
                        if (CurrentListing.Links.A() <= 0) {
                            // With no links left the loop ends, and the finishing steps below run.
                            break;
                        }
                        string link = CurrentListing.Links.E();
                        if (!(link != null & link.Length > 0)) {
                            return;
                        }
                        CurrentListing.Directories.a(link);
                        CurrentListing.Files.a(link);
                        CurrentListing.LinkDepth = 2;
                        error = null;
                    }
                }
            }
            // Mode 1 then pops one pending directory per reply and calls RemoveFileAt on it. Each
            // of those replies comes back through the loop, finds the queues empty again and pops
            // the next one.
            if (CurrentListing.Mode == 1 && CurrentListing.PendingDirectories.Count > 0) {
                string pending = (string)CurrentListing.PendingDirectories.Pop();
                if (pending != null && pending.Length > 0) {
                    this.RemoveFileAt(pending);
                    return;
                }
            }
            // Finishing: CurrentListing is cleared before ReportError(null), so the success reply
            // goes to the reply-code handlers instead of back into this method. The completion
            // event then releases a blocking caller's wait loop.
            CurrentListing = null;
            if (Connection != null) {
                Connection.ChangeState(SolvaFen.Client.States.Connected);
            }
            this.ReportError(null);
            if (Connection != null && Connection.CompletionEvent != null) {
                Connection.CompletionEvent.Set();
            }
        }
        internal void LicenseHasher() {
            // Runs DownloadTreeDepth on the current RemotePath with depth 5, just as
            // MirrorDirectory does for a given path.
            DownloadTreeDepth(RemotePath, 5);
        }
        internal void MirrorDirectory(string remotePath) {
            DownloadTreeDepth(remotePath, 5);
        }
        internal void DownloadTreeDepth(string remotePath, int depth) {
            // Mode 1 of ListRemoteDirectoryDepth: each remote file is passed to ChangeDirectoryTo
            // and, once the walk is done, each visited directory to RemoveFileAt.
            this.ListRemoteDirectoryDepth(remotePath, depth, 1);
        }
        internal void UploadTree() {
            // Uses depth 5 with the current LocalPath and RemotePath and enters
            // SynchronizeTreeDepth in mode 3.
            this.UploadTreeDepth(5);
        }
        internal void UploadTreeDepth(int depth) {
            SynchronizeTreeDepth(LocalPath, RemotePath, depth);
        }
        internal void SynchronizeTreeDepth(string localPath, string remotePath, int depth) {
            bool wasBlocking;
            // Runs the same registry-stamp license gate as BeginUpload.
            if (!LicenseValid) {
                Microsoft.Win32.RegistryKey key;
                long lastRun = 0L;
                System.DateTime now = System.DateTime.Now;
                string keyPath = StringTable.GetText063();
                keyPath += RegistryKeyName;
                key = null;
                try {
                    key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath, true);
                } catch (System.Exception) {
                    try {
                        if (key == null) {
                            key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(keyPath, true);
                        }
                    } catch (System.Exception) {
                        throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                    }
                }
                try {
                    if (key != null) {
                        lastRun = System.Convert.ToInt64(key.GetValue(StringTable.GetText065(), StringTable.GetText066()));
                    } else {
                        key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath);
                    }
                } catch (System.Exception) {
                    try {
                        key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(keyPath);
                    } catch (System.Exception) {
                    }
                }
                try {
                    key.SetValue(StringTable.GetText065(), now.Ticks);
                    key.Close();
                    if (lastRun == 0L || (now.Ticks - lastRun) / 3600000000L > 0L || lastRun > now.Ticks) {
                        new LicenseDialog(RegistryKeyName, ProductName){ahk = { Text = StringTable.GetText056() }}.A();
                    }
                } catch (System.Exception) {
                    throw new SolvaFen.Exceptions.FtpDLX.LicenseInvalidException(StringTable.GetText064());
                }
            }
            if (Connection == null || Connection.State == SolvaFen.Client.States.Disconnected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText053());
            }
            if (Connection.State != SolvaFen.Client.States.Connected) {
                throw new SolvaFen.Exceptions.FtpDLX.InvalidStateException(StringTable.GetText054());
            }
            Failed = false;
            CurrentListing = new ListingState();
            RemotePath = remotePath.Replace(StringTable.GetText012(), StringTable.GetText009());
            if (!RemotePath.EndsWith(StringTable.GetText009())) {
                RemotePath += StringTable.GetText009();
            }
            LocalPath = localPath.Replace(StringTable.GetText012(), StringTable.GetText009());
            if (!LocalPath.EndsWith(StringTable.GetText009())) {
                LocalPath += StringTable.GetText009();
            }
            CurrentListing.RemoteRoot = RemotePath.Replace('\\', '/');
            CurrentListing.LocalRoot = LocalPath.Replace('/', '\\');
            CurrentListing.MaxDepth = depth;
            // Mode 3 walks the remote tree and downloads each file to the matching place under
            // LocalRoot, creating local directories as needed.
            CurrentListing.Mode = 3;
            wasBlocking = IsBlocking;
            IsBlocking = false;
            try {
            if (wasBlocking) {
                Connection.CompletionEvent = new System.Threading.AutoResetEvent(false);
                Connection.LastError = null;
            }
            if (Connection != null) {
                // The walk starts with a listing of the root. Unlike UploadTreeCore, no local scan
                // is made first.
                this.ListDirectoryPath(RemotePath);
            }
            if (wasBlocking) {
                while (CurrentListing != null) {
                    Connection.CompletionEvent.WaitOne();
                    if (Failed && Connection.LastError == null) {
                        Connection.LastError = new SolvaFen.Exceptions.FtpDLX.ProtocolException(StringTable.GetText055());
                    }
                    if (Connection.LastError != null) {
                        throw Connection.LastError;
                    }
                }
            }
            } finally {
                IsBlocking = wasBlocking;
            }
        }
        /// <summary>
        /// Adds the handler without a lock: the combined delegate is stored only if the field still
        /// holds the value it was built from, and otherwise the loop retries with the newer value.
        /// Concurrent subscribers therefore cannot drop each other's handlers. Combining with a
        /// null field gives the handler alone.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeDirItemReceived(DirItemHandler handler) {
            DirItemHandler current = dirItemReceived;
            DirItemHandler previous;
            do {
                previous = current;
                DirItemHandler combined = (DirItemHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<DirItemHandler>(ref dirItemReceived, combined, previous);
            } while ((object)current != (object)previous);
        }
        /// <summary>
        /// Removes the last matching occurrence with the same compare-exchange retry. Removing a
        /// handler that was never added leaves the list unchanged, and removing the only one leaves
        /// null.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeDirItemReceived(DirItemHandler handler) {
            DirItemHandler current = dirItemReceived;
            DirItemHandler previous;
            do {
                previous = current;
                DirItemHandler remaining = (DirItemHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<DirItemHandler>(ref dirItemReceived, remaining, previous);
            } while ((object)current != (object)previous);
        }
        public void RaiseDirItemReceived(SolvaFen.Client.DirItem item) {
            // Exceptions from a handler propagate to the code that raised the item. With no
            // handler attached the item is dropped.
            if (dirItemReceived != null) {
                try {
                    dirItemReceived.Invoke(this, item);
                } catch (System.Exception ex) {
                    throw ex;
                }
            }
        }
        public void RaiseDirItem(string name, long size, long owner, long group, long permissions, System.DateTime accessTime, System.DateTime modificationTime) {
            // Numeric owner, group and permissions become decimal text, so permissions 420 arrives
            // as "420". Timezone is copied into the item's A member.
            SolvaFen.Client.DirItem item = new SolvaFen.Client.DirItem();
            item.A = Timezone;
            item.Name = name;
            item.Size = size;
            item.Owner = owner.ToString();
            item.Group = group.ToString();
            item.Permissions = permissions.ToString();
            item.AccessTime = accessTime;
            item.ModificationTime = modificationTime;
            this.RaiseDirItemReceived(item);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeDataReceived(DataReceivedHandler handler) {
            DataReceivedHandler current = dataReceived;
            DataReceivedHandler previous;
            do {
                previous = current;
                DataReceivedHandler combined = (DataReceivedHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<DataReceivedHandler>(ref dataReceived, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeDataReceived(DataReceivedHandler handler) {
            DataReceivedHandler current = dataReceived;
            DataReceivedHandler previous;
            do {
                previous = current;
                DataReceivedHandler remaining = (DataReceivedHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<DataReceivedHandler>(ref dataReceived, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseDataReceived(ref byte[] data, int offset, int count) {
            // Nothing is reported while CurrentListing is set, so the listings of a tree walk
            // never reach these handlers.
            if (CurrentListing != null) {
                return;
            }
            if (dataReceived != null) {
                // Bytes are decoded with the encoding that ConnectCore placed in
                // ResponseBuffer.ara: UTF-8 for SFTP, the system default otherwise.
                StringEventArgs args = new StringEventArgs(new string(ResponseBuffer.ara.GetChars(data, offset, count)));
                try {
                    dataReceived.Invoke(this, args);
                } catch (System.Exception ex) {
                    // A failing handler sets the completion event, which wakes a blocking caller,
                    // and the exception is then swallowed. It is rethrown only when the connection
                    // has no event, and dropped when there is no connection.
                    if (Connection != null) {
                        if (Connection.CompletionEvent != null) {
                            Connection.CompletionEvent.Set();
                        } else {
                            throw ex;
                        }
                    }
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeProgressChanged(ProgressHandler handler) {
            ProgressHandler current = progressChanged;
            ProgressHandler previous;
            do {
                previous = current;
                ProgressHandler combined = (ProgressHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ProgressHandler>(ref progressChanged, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeProgressChanged(ProgressHandler handler) {
            ProgressHandler current = progressChanged;
            ProgressHandler previous;
            do {
                previous = current;
                ProgressHandler remaining = (ProgressHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ProgressHandler>(ref progressChanged, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseProgressChanged(long transferred, long total) {
            // Progress is recorded before the handlers run, so TransferRate and Elapsed reflect it
            // even when no handler is attached.
            BytesTransferred = transferred;
            LastActivity = System.DateTime.Now;
            if (progressChanged != null) {
                TransferProgressEventArgs args = new TransferProgressEventArgs(transferred, total);
                try {
                    progressChanged.Invoke(this, args);
                } catch (System.Exception ex) {
                    if (Connection != null) {
                        if (Connection.CompletionEvent != null) {
                            Connection.CompletionEvent.Set();
                        } else {
                            throw ex;
                        }
                    }
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeStateChanged(StateChangedHandler handler) {
            StateChangedHandler current = stateChanged;
            StateChangedHandler previous;
            do {
                previous = current;
                StateChangedHandler combined = (StateChangedHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<StateChangedHandler>(ref stateChanged, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeStateChanged(StateChangedHandler handler) {
            StateChangedHandler current = stateChanged;
            StateChangedHandler previous;
            do {
                previous = current;
                StateChangedHandler remaining = (StateChangedHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<StateChangedHandler>(ref stateChanged, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseStateChanged(SolvaFen.Client.States oldState, SolvaFen.Client.States newState) {
            // Handler failures follow the same rule as in RaiseDataReceived: set the completion
            // event if there is one, and rethrow only when there is none.
            if (stateChanged != null) {
                StateChangeEventArgs args = new StateChangeEventArgs(oldState, newState);
                try {
                    stateChanged.Invoke(this, args);
                } catch (System.Exception ex) {
                    if (Connection != null) {
                        if (Connection.CompletionEvent != null) {
                            Connection.CompletionEvent.Set();
                        } else {
                            throw ex;
                        }
                    }
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeExceptionRaised(ErrorHandler handler) {
            ErrorHandler current = exceptionRaised;
            ErrorHandler previous;
            do {
                previous = current;
                ErrorHandler combined = (ErrorHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ErrorHandler>(ref exceptionRaised, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeExceptionRaised(ErrorHandler handler) {
            ErrorHandler current = exceptionRaised;
            ErrorHandler previous;
            do {
                previous = current;
                ErrorHandler remaining = (ErrorHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ErrorHandler>(ref exceptionRaised, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseExceptionRaised(System.Exception error) {
            // There is no try block here, so a handler's exception goes straight to the caller.
            if (exceptionRaised != null) {
                ErrorEventArgs args = new ErrorEventArgs(error);
                exceptionRaised.Invoke(this, args);
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeTransferFinished(FinishedHandler handler) {
            FinishedHandler current = transferFinished;
            FinishedHandler previous;
            do {
                previous = current;
                FinishedHandler combined = (FinishedHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<FinishedHandler>(ref transferFinished, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeTransferFinished(FinishedHandler handler) {
            FinishedHandler current = transferFinished;
            FinishedHandler previous;
            do {
                previous = current;
                FinishedHandler remaining = (FinishedHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<FinishedHandler>(ref transferFinished, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void FinishTransfer() {
            // Reports success by passing a null error.
            this.RaiseTransferFinished(null);
        }
        internal void RaiseTransferFinished(System.Exception error) {
            // Finished is set before the handlers run, so a handler that triggers another finish
            // report is not called again until ConnectCore resets the flag.
            if (Finished) {
                return;
            }
            Finished = true;
            if (transferFinished != null) {
                ErrorEventArgs args = new ErrorEventArgs(error);
                try {
                    transferFinished.Invoke(this, args);
                } catch (System.Exception ex) {
                    if (Connection != null) {
                        if (Connection.CompletionEvent != null) {
                            Connection.CompletionEvent.Set();
                        } else {
                            throw ex;
                        }
                    }
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribePathChanging(PathChangingHandler handler) {
            PathChangingHandler current = pathChanging;
            PathChangingHandler previous;
            do {
                previous = current;
                PathChangingHandler combined = (PathChangingHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<PathChangingHandler>(ref pathChanging, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribePathChanging(PathChangingHandler handler) {
            PathChangingHandler current = pathChanging;
            PathChangingHandler previous;
            do {
                previous = current;
                PathChangingHandler remaining = (PathChangingHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<PathChangingHandler>(ref pathChanging, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaisePathChanging(ref string path) {
            if (pathChanging != null) {
                // Handlers see the path as Name and may replace it. The new value is copied back
                // only after all handlers return, so any exception leaves the caller's path
                // unchanged.
                NamedEntryEventArgs args = new NamedEntryEventArgs(path, 0, null);
                try {
                    pathChanging.Invoke(this, args);
                    path = args.Name;
                } catch (System.Exception) {
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeProtocolReply(ProtocolReplyHandler handler) {
            ProtocolReplyHandler current = protocolReply;
            ProtocolReplyHandler previous;
            do {
                previous = current;
                ProtocolReplyHandler combined = (ProtocolReplyHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ProtocolReplyHandler>(ref protocolReply, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeProtocolReply(ProtocolReplyHandler handler) {
            ProtocolReplyHandler current = protocolReply;
            ProtocolReplyHandler previous;
            do {
                previous = current;
                ProtocolReplyHandler remaining = (ProtocolReplyHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ProtocolReplyHandler>(ref protocolReply, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseProtocolReply(ref string name, ref int index, ref string path) {
            if (protocolReply != null) {
                // name goes in through Name, and index and path through the constructor. Only
                // Index and Path are copied back, so a handler that changes Name does not affect
                // the caller.
                NamedEntryEventArgs args = new NamedEntryEventArgs(null, index, path);
                try {
                    args.Name = name;
                    protocolReply.Invoke(this, args);
                    index = args.Index;
                    path = args.Path;
                } catch (System.Exception) {
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeResponseReceived(ResponseHandler handler) {
            ResponseHandler current = responseReceived;
            ResponseHandler previous;
            do {
                previous = current;
                ResponseHandler combined = (ResponseHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ResponseHandler>(ref responseReceived, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeResponseReceived(ResponseHandler handler) {
            ResponseHandler current = responseReceived;
            ResponseHandler previous;
            do {
                previous = current;
                ResponseHandler remaining = (ResponseHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ResponseHandler>(ref responseReceived, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseResponseReceived(string name, int index, string path) {
            if (responseReceived != null) {
                // Notification only: nothing is copied back, and handler exceptions are discarded.
                NamedEntryEventArgs args = new NamedEntryEventArgs(name, index, path);
                try {
                    responseReceived.Invoke(this, args);
                } catch (System.Exception) {
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeReplyCodeReceived(ReplyCodeHandler handler) {
            ReplyCodeHandler current = replyCodeReceived;
            ReplyCodeHandler previous;
            do {
                previous = current;
                ReplyCodeHandler combined = (ReplyCodeHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ReplyCodeHandler>(ref replyCodeReceived, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeReplyCodeReceived(ReplyCodeHandler handler) {
            ReplyCodeHandler current = replyCodeReceived;
            ReplyCodeHandler previous;
            do {
                previous = current;
                ReplyCodeHandler remaining = (ReplyCodeHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<ReplyCodeHandler>(ref replyCodeReceived, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void ReportSuccess() {
            // Code 0 with empty text is the success value that RaiseReplyCodeReceived tests for.
            this.RaiseReplyCodeReceived(0, StringTable.GetText000());
        }
        internal void ReportError(System.Exception error) {
            if (error != null) {
                // Any error is reported as code 550 carrying the exception's message.
                this.RaiseReplyCodeReceived(550, error.Message);
                return;
            }
            this.ReportSuccess();
        }
        internal void RaiseReplyCodeReceived(int code, string text) {
            // While a tree operation runs, replies drive it instead of reaching the handlers: a
            // nonzero code becomes a ProtocolException with the reply text, zero becomes null, and
            // each goes to ProcessQueue. ProcessQueue clears CurrentListing before its own final
            // reports, so those do reach the handlers below.
            if (CurrentListing != null) {
                if (code != 0) {
                    this.ProcessQueue(new SolvaFen.Exceptions.FtpDLX.ProtocolException(text));
                    return;
                }
                this.ProcessQueue(null);
                return;
            }
            if (replyCodeReceived != null) {
                CodeMessageEventArgs args = new CodeMessageEventArgs(code, text);
                try {
                    replyCodeReceived.Invoke(this, args);
                } catch (System.Exception ex) {
                    if (Connection != null) {
                        if (Connection.CompletionEvent != null) {
                            Connection.CompletionEvent.Set();
                        } else {
                            throw ex;
                        }
                    }
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeEntryFound(EntryHandler handler) {
            EntryHandler current = entryFound;
            EntryHandler previous;
            do {
                previous = current;
                EntryHandler combined = (EntryHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<EntryHandler>(ref entryFound, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeEntryFound(EntryHandler handler) {
            EntryHandler current = entryFound;
            EntryHandler previous;
            do {
                previous = current;
                EntryHandler remaining = (EntryHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<EntryHandler>(ref entryFound, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseEntryFound(DirectoryItemEventArgs item) {
            // The entry is recorded before the handlers run, so a later failure reply can be
            // reported through EntryDone for this entry. CurrentListing must be set, as it is for
            // the calls in ProcessQueue.
            CurrentListing.LastName = item.Name;
            CurrentListing.LastPath = item.Path;
            CurrentListing.LastItemType = item.ItemType;
            if (entryFound != null) {
                try {
                    // Handlers can set IsDirectory on the arguments. ProcessQueue reads it
                    // afterwards and skips the entry when it is true.
                    entryFound.Invoke(this, item);
                } catch (System.Exception ex) {
                    throw ex;
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeEntryDone(EntryHandler handler) {
            EntryHandler current = entryDone;
            EntryHandler previous;
            do {
                previous = current;
                EntryHandler combined = (EntryHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<EntryHandler>(ref entryDone, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeEntryDone(EntryHandler handler) {
            EntryHandler current = entryDone;
            EntryHandler previous;
            do {
                previous = current;
                EntryHandler remaining = (EntryHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<EntryHandler>(ref entryDone, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseEntryDone(DirectoryItemEventArgs item) {
            // ProcessQueue uses this for failed entries. A handler that sets Error to null lets
            // the walk continue instead of ending it.
            if (entryDone != null) {
                try {
                    entryDone.Invoke(this, item);
                } catch (System.Exception ex) {
                    throw ex;
                }
            }
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeDataSending(DataSendingHandler handler) {
            DataSendingHandler current = dataSending;
            DataSendingHandler previous;
            do {
                previous = current;
                DataSendingHandler combined = (DataSendingHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<DataSendingHandler>(ref dataSending, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeDataSending(DataSendingHandler handler) {
            DataSendingHandler current = dataSending;
            DataSendingHandler previous;
            do {
                previous = current;
                DataSendingHandler remaining = (DataSendingHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<DataSendingHandler>(ref dataSending, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal bool RaiseDataSending(ref byte[] data) {
            DataBufferEventArgs args = new DataBufferEventArgs(ref data);
            // Handled starts true, so with no handler, or with handlers that leave it alone, the
            // method returns true. A handler sets it to false to make the method return false.
            args.Handled = true;
            if (dataSending != null) {
                try {
                    dataSending.Invoke(this, args);
                } catch (System.Exception ex) {
                    throw ex;
                }
            }
            if (args.Handled) {
                return true;
            }
            return false;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeCertificateValidating(CertificateHandler handler) {
            CertificateHandler current = certificateValidating;
            CertificateHandler previous;
            do {
                previous = current;
                CertificateHandler combined = (CertificateHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<CertificateHandler>(ref certificateValidating, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeCertificateValidating(CertificateHandler handler) {
            CertificateHandler current = certificateValidating;
            CertificateHandler previous;
            do {
                previous = current;
                CertificateHandler remaining = (CertificateHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<CertificateHandler>(ref certificateValidating, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal bool RaiseCertificateValidating(System.Security.Cryptography.X509Certificates.X509Certificate certificate, string host, System.Net.Security.SslPolicyErrors errors) {
            CertificateValidationEventArgs args = new CertificateValidationEventArgs(certificate, host, errors);
            // The default verdict is the platform's own: valid only when SslPolicyErrors is None.
            // Handlers may override it either way, and the final IsValid is returned.
            args.IsValid = errors == System.Net.Security.SslPolicyErrors.None;
            if (certificateValidating != null) {
                try {
                    certificateValidating.Invoke(this, args);
                } catch (System.Exception ex) {
                    throw ex;
                }
            }
            if (args.IsValid) {
                return true;
            }
            return false;
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void SubscribeAuthRequested(AuthRequestHandler handler) {
            AuthRequestHandler current = authRequested;
            AuthRequestHandler previous;
            do {
                previous = current;
                AuthRequestHandler combined = (AuthRequestHandler)System.Delegate.Combine(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<AuthRequestHandler>(ref authRequested, combined, previous);
            } while ((object)current != (object)previous);
        }
        [System.Runtime.CompilerServices.SpecialName]
        internal void UnsubscribeAuthRequested(AuthRequestHandler handler) {
            AuthRequestHandler current = authRequested;
            AuthRequestHandler previous;
            do {
                previous = current;
                AuthRequestHandler remaining = (AuthRequestHandler)System.Delegate.Remove(previous, handler);
                current = System.Threading.Interlocked.CompareExchange<AuthRequestHandler>(ref authRequested, remaining, previous);
            } while ((object)current != (object)previous);
        }
        internal void RaiseAuthRequested(string source, ref string destination) {
            if (authRequested != null) {
                // Handlers may change Destination, which is copied back. An exception is discarded
                // and leaves destination unchanged.
                PathPairEventArgs args = new PathPairEventArgs(source, destination);
                try {
                    authRequested.Invoke(this, args);
                    destination = args.Destination;
                } catch (System.Exception) {
                }
            }
        }
        /// <summary>
        /// Both statics feed the license gate. RegistryKeyName completes the registry key path and
        /// is passed, together with ProductName, to every LicenseDialog built here.
        /// </summary>
        internal static string RegistryKeyName = StringTable.GetText100();
        internal static string ProductName = StringTable.GetText101();
        /// <summary>
        /// State of one tree walk, held in CurrentListing: the pending Directories, Files and
        /// Links, the roots that relative entries are joined to, the last entry for failure
        /// reports, and the directories kept for mode 1's final pass.
        /// </summary>
        internal class ListingState {
            /// <summary>
            /// Mode values read by ProcessQueue: 0 lists only, 1 is set by DownloadTreeDepth, 2
            /// drives sending from the local tree, and 3 drives downloading from the remote tree.
            /// </summary>
            internal int Mode;
            /// <summary>
            /// Counts down the probe of a symbolic link: 2 when the link is queued, 1 while it is
            /// listed as a directory, 0 for ordinary entries.
            /// </summary>
            internal int LinkDepth;
            internal LineReader Directories;
            internal LineReader Files;
            internal LineReader Links;
            internal string LastName;
            internal string LastPath;
            internal SolvaFen.Client.DirItemTypes LastItemType;
            /// <summary>
            /// A stack, so mode 1 handles the kept directories in reverse order of discovery.
            /// </summary>
            internal System.Collections.Stack PendingDirectories;
            /// <summary>
            /// 5 matches the default depth of the public tree methods, and 0 means no depth limit
            /// in ProcessQueue.
            /// </summary>
            internal int MaxDepth = 5;
            internal string LocalRoot = StringTable.GetText000();
            internal string RemoteRoot = StringTable.GetText000();
            internal string CurrentSubPath = StringTable.GetText000();
            internal string Filter = StringTable.GetText000();
            internal ListingState() {
                Directories = new LineReader();
                Files = new LineReader();
                Links = new LineReader();
                PendingDirectories = new System.Collections.Stack();
                this.Mode = 0;
            }
        }
        /// <summary>
        /// Handler signatures for the Raise methods. Each pairs the sender with the argument type
        /// that its Raise method builds.
        /// </summary>
        internal delegate void DataReceivedHandler(object sender, StringEventArgs e);
        internal delegate void StateChangedHandler(object sender, StateChangeEventArgs e);
        internal delegate void FinishedHandler(object sender, ErrorEventArgs e);
        internal delegate void ProtocolReplyHandler(object sender, NamedEntryEventArgs e);
        internal delegate void ReplyCodeHandler(object sender, CodeMessageEventArgs e);
        internal delegate void DataSendingHandler(object sender, DataBufferEventArgs e);
        internal delegate void AuthRequestHandler(object sender, PathPairEventArgs e);
        internal delegate void DirItemHandler(object sender, SolvaFen.Client.DirItem e);
        internal delegate void ProgressHandler(object sender, TransferProgressEventArgs e);
        internal delegate void ErrorHandler(object sender, ErrorEventArgs e);
        internal delegate void PathChangingHandler(object sender, NamedEntryEventArgs e);
        internal delegate void ResponseHandler(object sender, NamedEntryEventArgs e);
        internal delegate void EntryHandler(object sender, DirectoryItemEventArgs e);
        internal delegate void CertificateHandler(object sender, CertificateValidationEventArgs e);
    }
}
