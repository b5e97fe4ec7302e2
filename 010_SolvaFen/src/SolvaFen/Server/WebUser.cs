/*
 * Serves one client connection of an embedded HTTP server. Bytes from OnReceiveCompleted pass
 * through ProcessInput, which parses the request line, headers and body in stages, or decodes
 * WebSocket frames once a handshake has been accepted. A finished request is checked for method,
 * authentication and upgrade. It is then answered from a file under DocumentRoot, a generated
 * folder listing, an error page or an event handler, with validator and content-type headers
 * added. SendResponse queues each response, and SendNextResponse writes the headers and then 32 KB
 * body pieces, keeping one send of its own outstanding at a time through sendReady, which
 * OnSendCompleted releases. Server-wide settings and notifications come from the shared events
 * object, and the receive and send callbacks lock on the user object itself.
 */
namespace SolvaFen.Server
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using Localization;

    /// <summary>
    /// Keeps the state of a single connection: its socket wrapper, the request being parsed, the
    /// queue of responses waiting to be written, and WebSocket framing state after an upgrade.
    /// </summary>
    public class WebUser
    {
        /// <summary>
        /// Filled by CheckAuthentication from decoded Basic credentials; when the credentials
        /// contain no separator, only Login is set and Password keeps its earlier value.
        /// </summary>
        public string Login;
        public string Password;
        public string RemoteIP;
        public long RemotePort;
        public long BytesDownload;
        public long BytesUpload;
        public DateTime TimeConnected;
        public object Tag;
        /// <summary>
        /// Returns the request currently being parsed. SendResponse replaces it with a new object,
        /// so a reference taken earlier keeps pointing at the finished request.
        /// </summary>
        public WebRequest Request
        {
            get
            {
                return currentRequest;
            }
        }
        public WebResponse Response
        {
            get
            {
                return currentResponse;
            }
        }
        public WebStates State
        {
            get
            {
                return currentState;
            }
        }
        /// <summary>
        /// Created on first access. SendNextResponse adds a session header only when this object
        /// exists and holds at least one entry, so merely reading the property changes no response.
        /// </summary>
        public WebSessionVars SessionVars
        {
            get
            {
                if (sessionVariables == null)
                {
                    sessionVariables = new WebSessionVars();
                }
                return sessionVariables;
            }
        }
        internal SecureSockets.SslSocketConnection connection = new SecureSockets.SslSocketConnection();
        internal WebStates currentState;
        internal SecureSockets.WebServerEvents events;
        /// <summary>
        /// Target of every BeginReceive. OnReceiveCompleted re-arms the receive only after
        /// ProcessInput returns, so each batch is consumed before the next one overwrites the
        /// array.
        /// </summary>
        internal byte[] receiveBuffer = new byte[32768];
        /// <summary>
        /// Responses waiting to be written, in request order. The head stays queued while its
        /// headers and body are sent and is dequeued only after its body is exhausted.
        /// </summary>
        internal System.Collections.Generic.Queue<WebResponse> responseQueue = new System.Collections.Generic.Queue<WebResponse>();
        internal DateTime lastActivity = System.DateTime.Now;
        internal WebRequest currentRequest = new WebRequest();
        internal WebResponse currentResponse = new WebResponse();
        private bool keepAlive;
        /// <summary>
        /// Reset to zero after every completed receive or send; nothing in this class increments
        /// it.
        /// </summary>
        internal int pendingCount;
        /// <summary>
        /// Base path that CreateResponse prepends to request URIs; when its length is zero,
        /// CreateResponse produces an error page instead of reading files.
        /// </summary>
        public string DocumentRoot = StringTable.GetString27();
        /// <summary>
        /// Indexed by (int)DayOfWeek, so the first entry belongs to Sunday; only FormatHttpDate
        /// reads it.
        /// </summary>
        internal string[] dayNames = new string[]{StringTable.GetString144(), StringTable.GetString145(), StringTable.GetString146(), StringTable.GetString147(), StringTable.GetString148(), StringTable.GetString149(), StringTable.GetString150()};
        /// <summary>
        /// Twelve entries indexed by month minus one. FormatHttpDate writes them, and ParseHttpDate
        /// matches them case-insensitively to recover the month number.
        /// </summary>
        internal string[] monthNames = new string[]{StringTable.GetString151(), StringTable.GetString152(), StringTable.GetString153(), StringTable.GetString154(), StringTable.GetString155(), StringTable.GetString156(), StringTable.GetString157(), StringTable.GetString158(), StringTable.GetString159(), StringTable.GetString160(), StringTable.GetString161(), StringTable.GetString162()};
        /// <summary>
        /// Null until HandleWebSocketUpgrade accepts a handshake. Its presence switches
        /// ProcessInput to frame decoding, and the public WebSocket send and receive methods
        /// require it.
        /// </summary>
        private SecureSockets.WebFrameBuffer webSocketBuffer;
        /// <summary>
        /// Sum of the payload sizes of frames received since the last frame with the 0x80 bit set.
        /// It is reported as PartSize on that final frame and then reset.
        /// </summary>
        private int webSocketMessageLength;
        /// <summary>
        /// False while a BeginSend issued by SendNextResponse is outstanding. OnSendCompleted sets
        /// it back to true, so SendNextResponse never starts a second piece while one of its own is
        /// in flight.
        /// </summary>
        private bool sendReady = true;
        internal WebSessionVars sessionVariables;
        internal const string HexDigits = "0123456789abcdef";

        internal WebUser()
        {
            TimeConnected = System.DateTime.Now;
            lastActivity = System.DateTime.Now;
            pendingCount = 0;
        }
        /// <summary>
        /// Closes the socket and then drops the events reference. Exceptions are ignored, so if
        /// Close throws, events stays set.
        /// </summary>
        internal void ReleaseConnection()
        {
            try
            {
                connection.Close();
                events = null;
            }
            catch (System.Exception)
            {
            }
        }
        /// <summary>
        /// Routes received bytes to frame decoding or to HTTP parsing, depending on whether a
        /// WebSocket handshake has completed. The return value tells OnReceiveCompleted whether to
        /// keep receiving. Any exception thrown during processing becomes a 500 page carrying the
        /// HTML-encoded message and stack trace, prepared and passed to SendResponse, and the
        /// method then returns true so receiving continues.
        /// </summary>
        internal bool ProcessInput(int offset, int count)
        {
            try
            {
                if (webSocketBuffer != null)
                {
                    return ProcessWebSocketFrames(offset, count);
                }
                return ProcessHttpRequest(offset, count);
            }
            catch (System.Exception ex)
            {
                // A fresh response object discards whatever a failed handler had partly built.
                currentResponse = new WebResponse();
                CreateErrorResponse(500, StringTable.GetString163(), StringTable.GetString164() + System.Net.WebUtility.HtmlEncode(ex.Message) + StringTable.GetString165() + System.Net.WebUtility.HtmlEncode(ex.StackTrace.ToString()) + StringTable.GetString166());
                ApplyResponseHeaders();
                SendResponse();
            }
            return true;
        }
        /// <summary>
        /// Decodes as many complete client frames as are buffered. The first byte carries the
        /// opcode bits and the 0x80 final-fragment bit. The second carries the mask bit and a 7-bit
        /// length, where 126 and 127 select 16-bit and 64-bit extended lengths, as in WebSocket
        /// framing. An unmasked frame returns false, which closes the connection. Each frame with
        /// payload is unmasked in place, appended to webSocketBuffer and announced through a
        /// WebSocketDataArgs event.
        /// </summary>
        internal bool ProcessWebSocketFrames(int offset, int count)
        {
            int e = 0;
            if (count > 0)
            {
                // count is zero on the recursive call, so nothing new is appended then.
                currentRequest.gs.A(ref receiveBuffer, offset, count);
            }
            // Fewer than three buffered bytes cannot hold a frame header, so the method returns
            // true and waits for more input.
            if (currentRequest.gs.A() > 2)
            {
                int op = currentRequest.gs.ji[currentRequest.gs.jj];
                // mask is the size in bytes of the masking key: 4 when the mask bit is set, else
                // 0.
                int mask = (currentRequest.gs.ji[currentRequest.gs.jj + 1] & 0x80) > 0 ? 4 : 0;
                if (mask == 0)
                {
                    return false;
                }
                int frameLength = currentRequest.gs.A();
                int length = currentRequest.gs.ji[currentRequest.gs.jj + 1] & 0x7F;
                // Short length form. For example, a second byte of 0x85 gives mask 4 and length 5,
                // so the frame is complete once 5 + 2 + 4 = 11 bytes are buffered; 2, the fixed
                // header size, is then passed to gs.A.
                if (length <= 125 && length + 2 + mask <= frameLength)
                {
                    e = length;
                    currentRequest.gs.A(2);
                    // For a zero-length frame, an opcode byte with bit 0x08 set makes the method
                    // return false, so OnReceiveCompleted closes the connection.
                    if (e == 0)
                    {
                        if ((op & 0x8) == 0x8)
                        {
                            return false;
                        }
                        if ((op & 0x9) == 0x9)
                        {
                            byte[] pong = new byte[1];
                            pong[0] = 137;
                            connection.BeginSend(pong, 0, pong.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnSendCompleted), this);
                            return true;
                        }
                    }
                }
                // 16-bit extended length. It needs more than five buffered bytes, keeps the low 16
                // bits of the value read, and requires the payload plus 4 header bytes plus the
                // key to be present before 4 is passed to gs.A.
                if (e == 0 && length == 126)
                {
                    if (frameLength > 5)
                    {
                        long value2 = SecureSockets.ByteOrder.a((long)SecureSockets.ByteOrder.a(currentRequest.gs.ji, currentRequest.gs.jj));
                        value2 &= 65535;
                        if (value2 + 4 + mask <= frameLength)
                        {
                            e = (int)value2;
                            currentRequest.gs.A(4);
                        }
                    }
                }
                // 64-bit length form. Only the 32 bits read at offset jj + 6 are kept, and 10
                // header bytes plus the key must be present before 10 is passed to gs.A.
                if (e == 0 && length == 127)
                {
                    if (frameLength > 9)
                    {
                        long value = SecureSockets.ByteOrder.a((long)SecureSockets.ByteOrder.a(currentRequest.gs.ji, currentRequest.gs.jj + 6));
                        value &= 0xFFFFFFFFL;
                        if (value + 10 + mask <= frameLength)
                        {
                            e = (int)value;
                            currentRequest.gs.A(10);
                        }
                    }
                }
                // e stays zero while the frame is incomplete, so nothing is consumed and the
                // buffered bytes wait for the next receive.
                if (e > 0)
                {
                    if (mask > 0)
                    {
                        // Unmasks in place. The key sits in the four bytes at jj and payload byte
                        // k is at jj + 4 + k, so n % 4 picks key byte k % 4. For example, payload
                        // byte 5 (n = 9) is XORed with key byte 1.
                        for (int n = 4; n < e + 4; n++)
                        {
                            currentRequest.gs.ji[currentRequest.gs.jj + n] ^= currentRequest.gs.ji[currentRequest.gs.jj + (n % 4)];
                        }
                        currentRequest.gs.A(4);
                    }
                    webSocketMessageLength += e;
                    webSocketBuffer.A(ref currentRequest.gs.ji, currentRequest.gs.jj, e);
                    currentRequest.gs.A(e);
                    WebSocketDataArgs wa = new WebSocketDataArgs();
                    wa.FrameSize = e;
                    wa.IsText = ((op & 0x1) == 0x1);
                    // PartSize is the whole message length on the final fragment (bit 0x80) and 0
                    // on earlier ones. For example, fragments of 100 and 40 bytes report 0 and
                    // then 140.
                    wa.PartSize = ((op & 0x80) == 0x80) ? webSocketMessageLength : 0;
                    wa.User = this;
                    events.A(wa);
                    if ((op & 0x80) == 0x80)
                    {
                        webSocketMessageLength = 0;
                    }
                    // Bytes left after this frame belong to the next one, possibly still
                    // incomplete, which the recursive call handles.
                    if (currentRequest.gs.A() > 0)
                    {
                        return ProcessWebSocketFrames(0, 0);
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Advances a request through three stages across calls: request line, headers and body.
        /// The stages are guarded by the currentRequest flags gt, gu and B, so a request split over
        /// several receives resumes where it stopped. Each stage that copies new bytes into
        /// currentRequest.gs sets e to zero, which keeps later stages from copying the same bytes
        /// again. Once the body is complete it rejects one configured method, checks
        /// authentication, tries a WebSocket upgrade, builds a file response if none exists, raises
        /// the done event and, for GET delivery, sends.
        /// </summary>
        internal bool ProcessHttpRequest(int offset, int e)
        {
            if (e > 0)
            {
                if (!currentRequest.gt)
                {
                    // Copies from index 0 of receiveBuffer, matching OnReceiveCompleted, which
                    // always passes offset 0.
                    currentRequest.gs.A(ref receiveBuffer, 0, e);
                    e = 0;
                    // A null or empty line means the request line has not fully arrived; its bytes
                    // stay buffered for the next call.
                    string line = currentRequest.gs.e();
                    if (line != null && line.Length > 0)
                    {
                        currentRequest.gt = true;
                        // For example, "GET /a?b=1 HTTP/1.1" gives Method GET, FullURI /a?b=1 and
                        // HttpVersion HTTP/1.1. Any other part count, such as a URI containing a
                        // space, closes the connection and returns false.
                        string[] parts = line.Split(' ');
                        if (parts.Length != 3)
                        {
                            connection.Close();
                            return false;
                        }
                        currentRequest.Method = parts[0].ToUpper();
                        currentRequest.HttpVersion = parts[2].ToUpper();
                        currentRequest.FullURI = parts[1];
                        currentRequest.gt = true;
                    }
                }
                if (currentRequest.gt && !currentRequest.gu)
                {
                    // A version not starting with the configured prefix gets a 503 page and a
                    // SendResponse call, and the method returns before any header is read.
                    if (!currentRequest.HttpVersion.ToUpper().StartsWith(StringTable.GetString80()))
                    {
                        currentResponse = new WebResponse();
                        CreateErrorResponse(503, StringTable.GetString167(), StringTable.GetString167());
                        ApplyResponseHeaders();
                        SendResponse();
                        return true;
                    }
                    currentRequest.gs.A(ref receiveBuffer, 0, e);
                    e = 0;
                    string line;
                    // Reads header lines until no complete line remains; an empty line marks the
                    // end of the headers.
                    do
                    {
                        line = currentRequest.gs.e();
                        if (line != null)
                        {
                            if (line.Length > 0)
                            {
                                // Lines that WebHeader.A cannot turn into a header are skipped.
                                WebHeader header = WebHeader.A(line);
                                if (header != null)
                                {
                                    currentRequest.gv.Add(header);
                                }
                            }
                            else
                            {
                                // After the blank line the request is finalised and the
                                // headers-done event is raised with the still-empty response
                                // before any body bytes are stored. Setting line to null ends the
                                // loop, so body bytes already buffered stay in gs for the body
                                // stage.
                                currentRequest.a();
                                currentRequest.A(DocumentRoot);
                                currentRequest.A();
                                events.fc.A(this);
                                line = null;
                                currentRequest.gu = true;
                                WebRequestHeadersDoneArgs wa = new WebRequestHeadersDoneArgs();
                                wa.User = this;
                                wa.Request = currentRequest;
                                wa.Response = currentResponse;
                                events.A(wa);
                            }
                        }
                    }
                    while (line != null);

                }
                // Body stage: leftover buffered bytes and then the new bytes go to the request
                // Stream and, when gy is set, to gy as well, and the progress event is raised
                // after each batch.
                if (currentRequest.gu && !currentRequest.B)
                {
                    if (currentRequest.Stream == null)
                    {
                        currentRequest.Stream = new System.IO.MemoryStream();
                    }
                    if (currentRequest.gr == null)
                    {
                        currentRequest.gr = new WebProgressArgs();
                        currentRequest.gr.User = this;
                        currentRequest.gr.Request = currentRequest;
                        currentRequest.gr.Response = currentResponse;
                        // Total stays 0 when no positive Length is known.
                        if (currentRequest.Length > 0)
                        {
                            currentRequest.gr.Total = currentRequest.Length;
                        }
                        else
                        {
                            currentRequest.gr.Total = 0;
                        }
                    }
                    // Bytes that arrived together with the headers are still in gs and are written
                    // first, keeping the body in order.
                    if (currentRequest.gs.A() > 0)
                    {
                        currentRequest.Stream.Write(currentRequest.gs.ji, currentRequest.gs.jj, currentRequest.gs.A());
                        if (currentRequest.gy != null)
                        {
                            currentRequest.gy.A(ref currentRequest.gs.ji, currentRequest.gs.jj, currentRequest.gs.A());
                        }
                        currentRequest.gr.Position += currentRequest.gs.A();
                        currentRequest.gs.a();
                        events.A(currentRequest.gr);
                    }
                    if (e > 0)
                    {
                        currentRequest.Stream.Write(receiveBuffer, 0, e);
                        if (currentRequest.gy != null)
                        {
                            currentRequest.gy.A(ref receiveBuffer, 0, e);
                        }
                        currentRequest.gr.Position += e;
                        events.A(currentRequest.gr);
                    }
                    // The body is complete once Position reaches Length. With a Length of 0 or
                    // less this holds on the first pass, so such a request completes in the same
                    // call as its headers.
                    if (currentRequest.gr.Position >= currentRequest.Length)
                    {
                        currentRequest.B = true;
                        currentRequest.gr.Position = 0;
                        currentRequest.gr.Total = 0;
                    }
                }
                if (currentRequest.gu && currentRequest.B)
                {
                    // A request whose method equals this configured string gets a 405 page.
                    if (currentRequest.Method == StringTable.GetString168())
                    {
                        CreateErrorResponse(405, StringTable.GetString169(), StringTable.GetString169());
                        ApplyResponseHeaders();
                        SendResponse();
                        return true;
                    }
                    // Failed authentication sends 401. Under Basic authentication, an extra header
                    // built from two string-table parts around events.ff is added after the
                    // standard headers are applied.
                    if (!CheckAuthentication())
                    {
                        CreateErrorResponse(401, StringTable.GetString170(), StringTable.GetString171());
                        ApplyResponseHeaders();
                        if (events.es == WebAuthenticationTypes.Basic)
                        {
                            WebHeader header = new WebHeader();
                            header.Name = StringTable.GetString172();
                            header.Value = StringTable.GetString173();
                            header.Value += events.ff;
                            header.Value += StringTable.GetString138();
                            currentResponse.Headers.Update(header);
                        }
                        SendResponse();
                        return true;
                    }
                    // A recognised upgrade request has already been answered inside
                    // HandleWebSocketUpgrade.
                    if (HandleWebSocketUpgrade())
                    {
                        return true;
                    }
                    // When a handler already put a body in the response Stream, or chose another
                    // delivery method, the file lookup is skipped and only the standard headers
                    // are applied.
                    if (currentResponse.Stream == null && currentResponse.Delivery == WebDeliveryMethods.GET)
                    {
                        CreateResponse();
                    }
                    else
                    {
                        ApplyResponseHeaders();
                    }
                    try
                    {
                        // Only when hc is empty and no header of this name exists, hc is filled by
                        // GetContentType from the page name's extension, found at the last
                        // occurrence of a separator past index 0. The header is added only when hc
                        // is non-null and the response Length is positive, and any exception here
                        // is ignored.
                        if (currentResponse.hc.Length == 0 && currentResponse.Headers.IndexOf(StringTable.GetString174()) == -1)
                        {
                            int index = currentRequest.PageName.LastIndexOf(StringTable.GetString175());
                            if (index > 0)
                            {
                                currentResponse.hc = GetContentType(currentRequest.PageName.Substring(index));
                            }
                            if (currentResponse.hc != null && currentResponse.Length > 0)
                            {
                                WebHeader header = new WebHeader();
                                header.Name = StringTable.GetString174();
                                header.Value = currentResponse.hc;
                                currentResponse.Headers.Update(header);
                            }
                        }
                    }
                    catch
                    {
                    }
                    // If hc contains a configured substring and a request header lists a
                    // configured token among its comma-separated values (compared trimmed and
                    // lower-cased), the response's B flag is set; SendNextResponse reads it
                    // together with events.eu.
                    if (currentResponse.hc != null && currentResponse.hc.Length >= 0 && currentResponse.hc.Contains(StringTable.GetString176()))
                    {
                        int index = currentRequest.Headers.IndexOf(StringTable.GetString177());
                        if (index >= 0)
                        {
                            string[] values = currentRequest.Headers[index].Value.Split(',');
                            foreach (string encoding in values)
                            {
                                if (encoding.Trim().ToLower() == StringTable.GetString178())
                                {
                                    currentResponse.B = true;
                                }
                            }
                        }
                    }
                    // Handlers get the finished request and response. For GET delivery the
                    // response is sent right after; otherwise it stays unsent until SendResponse
                    // is called.
                    WebRequestDoneArgs wa = new WebRequestDoneArgs();
                    wa.User = this;
                    wa.Request = currentRequest;
                    wa.Response = currentResponse;
                    events.A(wa);
                    if (currentResponse.Delivery == WebDeliveryMethods.GET)
                    {
                        SendResponse();
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Decides whether the request may proceed. Under Basic authentication, the configured
        /// header is base64-decoded after its first five characters and split at the first
        /// separator into Login and Password. An authenticate event follows, with Deny as the
        /// default action when authentication is required and Allow otherwise, and Allow returns
        /// true at once. If authentication is required and that path did not allow, a second event
        /// carries the client certificate, when one was received, and its action decides. When
        /// authentication is not required the result is true.
        /// </summary>
        public bool CheckAuthentication()
        {
            if (events.es == WebAuthenticationTypes.Basic)
            {
                WebHeader header = currentRequest.gv[StringTable.GetString179()];
                if (header != null && header.Value.StartsWith(StringTable.GetString180(), System.StringComparison.OrdinalIgnoreCase))
                {
                    // Malformed base64 makes FromBase64String throw a FormatException, which
                    // reaches ProcessInput's handler and becomes a 500 page.
                    byte[] cvt = System.Convert.FromBase64String(header.Value.Substring(5).Trim());
                    string cred = new string(System.Text.Encoding.ASCII.GetChars(cvt));
                    int colon = cred.IndexOf(StringTable.GetString181());
                    if (colon >= 0)
                    {
                        Login = cred.Substring(0, colon);
                        Password = cred.Substring(colon + 1);
                    }
                    else
                    {
                        Login = cred;
                    }
                    WebAuthenticateArgs wa = new WebAuthenticateArgs();
                    wa.AuthenticationType = events.es;
                    wa.User = this;
                    wa.Login = Login;
                    wa.Password = Password;
                    if (events.er == WebAuthentications.Required)
                    {
                        wa.Action = WebActions.Deny;
                    }
                    else
                    {
                        wa.Action = WebActions.Allow;
                    }
                    try
                    {
                        // Handler exceptions are ignored, so the preset action stands.
                        events.A(wa);
                    }
                    catch (System.Exception)
                    {
                    }
                    if (wa.Action == WebActions.Allow)
                    {
                        return true;
                    }
                }
            }
            if (events.er == WebAuthentications.Required)
            {
                WebAuthenticateArgs wa = new WebAuthenticateArgs();
                wa.AuthenticationType = events.es;
                wa.User = this;
                if (connection.remoteCertRaw != null)
                {
                    wa.Certificate = new System.Security.Cryptography.X509Certificates.X509Certificate(connection.remoteCertRaw);
                }
                if (events.er == WebAuthentications.Required)
                {
                    wa.Action = WebActions.Deny;
                }
                else
                {
                    wa.Action = WebActions.Allow;
                }
                try
                {
                    events.A(wa);
                }
                catch (System.Exception)
                {
                }
                if (wa.Action == WebActions.Allow)
                {
                    return true;
                }
                return false;
            }
            return true;
        }
        public void AddETag()
        {
        }
        /// <summary>
        /// Maps the request URI to a path under DocumentRoot and loads the file fully into a
        /// MemoryStream. It answers NotModified when the client's validators match, and lists a
        /// directory that has no index file when events.et is set. Otherwise it ends with a 404
        /// page showing the caught exception's message. Four headers derived from the file's size
        /// and timestamp are added whenever that token was built and a handler has not set them.
        /// </summary>
        public void CreateResponse()
        {
            System.Exception exception = null;
            string lastModified = null;
            System.DateTime lastModifiedTime = System.DateTime.Now;
            if (DocumentRoot.Length > 0)
            {
                string n = DocumentRoot;
                n += currentRequest.URI;
                // Forward slashes become backslashes before decoding, so a separator produced by
                // decoding an escape is not converted.
                n = n.Replace('/', '\\');
                n = UrlDecode(n);
                string indexPath = n + StringTable.GetString40();
                // The check runs on the decoded path plus a trailing separator, so a forbidden
                // sequence at the very end is also caught; a match leads to the 404 page.
                if (indexPath.Contains(StringTable.GetString182()) || indexPath.Contains(StringTable.GetString183()) || indexPath.Contains(StringTable.GetString184()))
                {
                    exception = new System.Exception(StringTable.GetString185());
                }
                else
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(n);
                    System.IO.FileInfo fi = new System.IO.FileInfo(n);
                    // A directory path has no file of its own, so the configured index name
                    // events.ey is tried inside it; when found, the URI is extended to name that
                    // file as well.
                    if (di.Exists && !fi.Exists)
                    {
                        string indexFullPath = n;
                        if (!indexFullPath.EndsWith(StringTable.GetString40()))
                        {
                            indexFullPath += StringTable.GetString40();
                        }
                        indexFullPath += events.ey;
                        fi = new System.IO.FileInfo(indexFullPath);
                        if (fi.Exists)
                        {
                            n = indexFullPath;
                            if (!currentRequest.URI.EndsWith(StringTable.GetString35()))
                            {
                                currentRequest.URI += StringTable.GetString35();
                            }
                            currentRequest.URI += events.ey;
                        }
                    }
                    // For a path that is not an existing file, fi.Length throws in the next step,
                    // leaving lastModified null and exception set; that is how the
                    // directory-listing branch below is reached.
                    lastModifiedTime = fi.LastWriteTime;
                    try
                    {
                        // The token combines file length and modification time down to
                        // milliseconds, so any change of size or time changes it.
                        lastModified = string.Format(StringTable.GetString186(), fi.Length, lastModifiedTime.Year, lastModifiedTime.Month, lastModifiedTime.Day, lastModifiedTime.Hour, lastModifiedTime.Minute, lastModifiedTime.Second, lastModifiedTime.Millisecond);
                    }
                    catch (System.Exception eload)
                    {
                        exception = eload;
                    }
                    if (exception == null)
                    {
                        WebHeader hh = currentRequest.gv[StringTable.GetString187()];
                        // An exact match between the request header and the token gives
                        // NotModified.
                        if (hh != null && hh.Value == lastModified)
                        {
                            currentResponse.StatusCode = StatusCodes.NotModified;
                        }
                        if (currentResponse.StatusCode != StatusCodes.NotModified)
                        {
                            hh = currentRequest.gv[StringTable.GetString188()];
                            if (hh != null)
                            {
                                System.DateTime inm = ParseHttpDate(hh.Value);
                                // The file time is cut to whole seconds because the parsed date
                                // has none. For example, a file written at 10:00:05.700 counts as
                                // 10:00:05, so a client date of 10:00:05 still gets NotModified.
                                System.DateTime lastModifiedSecond = lastModifiedTime.AddTicks(-(lastModifiedTime.Ticks % System.TimeSpan.TicksPerSecond));
                                if (lastModifiedSecond <= inm)
                                {
                                    currentResponse.StatusCode = StatusCodes.NotModified;
                                }
                            }
                        }
                        if (currentResponse.StatusCode != StatusCodes.NotModified)
                        {
                            try
                            {
                                // The whole file is copied into memory in 32 KB reads; a read
                                // error ends the copy silently, keeping whatever was read.
                                currentResponse.Stream = new System.IO.MemoryStream();
                                System.IO.FileStream fs = null;
                                try
                                {
                                    fs = new System.IO.FileStream(n, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
                                    byte[] bf = new byte[32768];
                                    int r = 1;
                                    while (r > 0)
                                    {
                                        r = fs.Read(bf, 0, bf.Length);
                                        if (r > 0)
                                        {
                                            currentResponse.Stream.Write(bf, 0, r);
                                        }
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                                if (fs != null)
                                {
                                    fs.Close();
                                }
                                currentResponse.hh.Seek(0, System.IO.SeekOrigin.Begin);
                                currentResponse.StatusCode = StatusCodes._OK;
                            }
                            catch (System.Exception ef)
                            {
                                exception = ef;
                            }
                        }
                    }
                    else if (di.Exists && !fi.Exists && events.et)
                    {
                        // Reached when the path is a directory without an index file and events.et
                        // is set. The listing replaces the error, and lastModified is cleared so
                        // no file headers are added.
                        CreateFolderBrowserPage(n);
                        lastModified = null;
                        exception = null;
                    }
                }
            }
            else
            {
                exception = new System.Exception(StringTable.GetString189());
            }
            ApplyResponseHeaders();
            // Each header is added only if not already present; the last one carries the file time
            // plus seven days.
            if (lastModified != null && lastModified.Length > 0)
            {
                if (!currentResponse.Headers.Contains(StringTable.GetString190()))
                {
                    currentResponse.Headers.Update(StringTable.GetString190(), lastModified);
                }
                if (!currentResponse.Headers.Contains(StringTable.GetString191()))
                {
                    currentResponse.Headers.Update(StringTable.GetString191(), StringTable.GetString192());
                }
                if (!currentResponse.Headers.Contains(StringTable.GetString193()))
                {
                    currentResponse.Headers.Update(StringTable.GetString193(), FormatHttpDate(lastModifiedTime));
                }
                if (!currentResponse.Headers.Contains(StringTable.GetString194()))
                {
                    currentResponse.Headers.Update(StringTable.GetString194(), FormatHttpDate(lastModifiedTime.AddDays(7)));
                }
            }
            currentResponse.HttpVersion = currentRequest.HttpVersion;
            if (exception != null)
            {
                // Any remaining exception becomes a 404 page, whatever its cause.
                CreateErrorResponse(404, StringTable.GetString195(), System.Net.WebUtility.HtmlEncode(exception.Message));
            }
        }
        /// <summary>
        /// Builds the HTML from string-table fragments: the status text for ErrorCode, ErrorText,
        /// then Description (or ErrorText again when Description is null or empty), and events.ff.
        /// Text is inserted as given; callers that show exception messages HTML-encode them first.
        /// </summary>
        public string CreateErrorPage(long ErrorCode, string ErrorText, string Description)
        {
            string html = StringTable.GetString196();
            html += WebResponse.A((StatusCodes)(int)ErrorCode);
            html += StringTable.GetString197();
            html += ErrorText;
            html += StringTable.GetString198();
            if (Description != null && Description.Length > 0)
            {
                html += Description;
            }
            else
            {
                html += ErrorText;
            }
            html += StringTable.GetString199();
            html += events.ff;
            html += StringTable.GetString200();
            return html;
        }
        /// <summary>
        /// Replaces the response body with the error page, closing any previous stream, and sets
        /// the status and two headers. The page is encoded as ASCII, one byte per character with
        /// non-ASCII characters becoming '?', so the length header built from the byte count
        /// matches the body.
        /// </summary>
        public void CreateErrorResponse(int ErrorCode, string ErrorText, string Description)
        {
            if (currentResponse.Stream != null)
            {
                currentResponse.Stream.Close();
            }
            currentResponse.Stream = new System.IO.MemoryStream();
            currentResponse.HttpVersion = currentRequest.HttpVersion;
            currentResponse.StatusCode = (StatusCodes)ErrorCode;
            WebHeader header = WebHeader.A(StringTable.GetString201());
            currentResponse.Headers.Update(header);
            string html = CreateErrorPage(ErrorCode, ErrorText, Description);
            byte[] ba = System.Text.Encoding.ASCII.GetBytes(html);
            currentResponse.Stream.Write(ba, 0, ba.Length);
            string length = System.Convert.ToString(ba.Length);
            header = WebHeader.A(StringTable.GetString202() + length);
            currentResponse.Headers.Update(header);
        }
        /// <summary>
        /// Writes an HTML listing of Dir into a new MemoryStream. It contains a parent link, one
        /// row per subdirectory with its date, and one row per file with its date and FormatSize
        /// output, with names and URIs HTML-encoded. The stream replaces the response body with
        /// status _OK.
        /// </summary>
        public void CreateFolderBrowserPage(string Dir)
        {
            string h0 = StringTable.GetString196();
            string h1 = StringTable.GetString203();
            string h2 = StringTable.GetString204();
            string h3 = StringTable.GetString205();
            MemoryStream ms = new System.IO.MemoryStream();
            StreamWriter sw = new System.IO.StreamWriter(ms);
            sw.Write(h0);
            sw.Write(StringTable.GetString206());
            sw.Write(System.Net.WebUtility.HtmlEncode(currentRequest.URI));
            sw.Write(h1);
            sw.Write(System.Net.WebUtility.HtmlEncode(currentRequest.URI));
            sw.Write(h2);
            sw.Write(StringTable.GetString207());
            // Parent link: one trailing separator is dropped and the URI is cut just after the
            // last remaining separator; if no separator remains, no parent link is written.
            string parent = currentRequest.URI;
            if (parent.EndsWith(StringTable.GetString35()))
            {
                parent = parent.Substring(0, parent.Length - 1);
            }
            int slash = parent.LastIndexOf(StringTable.GetString35());
            if (slash >= 0)
            {
                parent = parent.Substring(0, slash + 1);
                sw.Write(StringTable.GetString208());
                sw.Write(System.Net.WebUtility.HtmlEncode(parent));
                sw.Write(StringTable.GetString209());
            }
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(Dir);
            System.IO.DirectoryInfo[] dis = di.GetDirectories();
            System.IO.FileInfo[] fis = di.GetFiles();
            // Entry links are the request URI with a trailing separator, followed by the encoded
            // entry name.
            string us = currentRequest.URI;
            if (!us.EndsWith(StringTable.GetString35()))
            {
                us += StringTable.GetString35();
            }
            WebHeader header;
            foreach (System.IO.DirectoryInfo ddi in dis)
            {
                // Subdirectories with either of two configured names are left out of the listing.
                if (ddi.Name != StringTable.GetString175() && ddi.Name != StringTable.GetString210())
                {
                    sw.Write(StringTable.GetString208());
                    sw.Write(System.Net.WebUtility.HtmlEncode(us));
                    sw.Write(System.Net.WebUtility.HtmlEncode(ddi.Name));
                    sw.Write(StringTable.GetString211());
                    sw.Write(System.Net.WebUtility.HtmlEncode(ddi.Name));
                    sw.Write(StringTable.GetString212());
                    sw.Write(StringTable.GetString213());
                    sw.Write(ddi.LastWriteTime.ToString(StringTable.GetString214()));
                    sw.Write(StringTable.GetString215());
                    sw.Write(StringTable.GetString216());
                    sw.Write(StringTable.GetString217());
                }
            }
            foreach (System.IO.FileInfo fi in fis)
            {
                sw.Write(StringTable.GetString208());
                sw.Write(System.Net.WebUtility.HtmlEncode(us));
                sw.Write(System.Net.WebUtility.HtmlEncode(fi.Name));
                sw.Write(StringTable.GetString211());
                sw.Write(System.Net.WebUtility.HtmlEncode(fi.Name));
                sw.Write(StringTable.GetString213());
                sw.Write(fi.LastWriteTime.ToString(StringTable.GetString214()));
                sw.Write(StringTable.GetString215());
                sw.Write(FormatSize(fi.Length));
                sw.Write(StringTable.GetString217());
            }
            sw.Write(h3);
            if (currentResponse.Stream != null)
            {
                currentResponse.Stream.Close();
            }
            currentResponse.Stream = ms;
            currentResponse.HttpVersion = currentRequest.HttpVersion;
            currentResponse.StatusCode = StatusCodes._OK;
            header = WebHeader.A(StringTable.GetString201());
            currentResponse.Headers.Update(header);
            // Flushing pushes the buffered text into ms; the writer is not disposed, so ms stays
            // open for sending.
            sw.Flush();
        }
        /// <summary>
        /// Scales a byte count to two decimals, dividing with integers first and each range using
        /// its own format string. Above 1,048,576 bytes it divides by 10,240 and then by 100,
        /// giving units of 1,024,000 bytes; for example 5,242,880 becomes 512 and then 5.12. If the
        /// count is still above 1,048,576 after the first division, it divides by 10,240 again
        /// before the division by 100. From 1,025 to 1,048,576 it divides by 10 and then 100, so
        /// 2,048 gives 2.04. Smaller counts are printed whole.
        /// </summary>
        internal string FormatSize(long fileLen)
        {
            string result = string.Empty;
            if (fileLen > 1048576)
            {
                fileLen /= 10240;
                if (fileLen > 1048576)
                {
                    fileLen /= 10240;
                    float x = fileLen;
                    x /= 100f;
                    result = string.Format(StringTable.GetString218(), x);
                }
                else
                {
                    float x = fileLen;
                    x /= 100f;
                    result = string.Format(StringTable.GetString219(), x);
                }
            }
            else if (fileLen > 1024)
            {
                fileLen /= 10;
                float x = fileLen;
                x /= 100f;
                result = string.Format(StringTable.GetString220(), x);
            }
            else
            {
                result = string.Format(StringTable.GetString221(), fileLen);
            }
            return result;
        }
        /// <summary>
        /// Looks up the extension, including the leading separator that callers pass, in a fixed
        /// table with case-sensitive comparisons. Unknown extensions are read from the registry
        /// under ClassesRoot: the named value, or null if absent, is returned. string.Empty is
        /// returned when the key is missing or the lookup throws.
        /// </summary>
        private string GetContentType(string e)
        {
            string contentType = string.Empty;
            if (e == StringTable.GetString222() || e == StringTable.GetString223())
            {
                contentType = StringTable.GetString224();
            }
            else if (e == StringTable.GetString225() || e == StringTable.GetString226())
            {
                contentType = StringTable.GetString227();
            }
            else if (e == StringTable.GetString228())
            {
                contentType = StringTable.GetString229();
            }
            else if (e == StringTable.GetString230())
            {
                contentType = StringTable.GetString231();
            }
            else if (e == StringTable.GetString232())
            {
                contentType = StringTable.GetString233();
            }
            else if (e == StringTable.GetString234() || e == StringTable.GetString235())
            {
                contentType = StringTable.GetString236();
            }
            else if (e == StringTable.GetString237())
            {
                contentType = StringTable.GetString238();
            }
            else if (e == StringTable.GetString239())
            {
                contentType = StringTable.GetString240();
            }
            else if (e == StringTable.GetString241())
            {
                contentType = StringTable.GetString242();
            }
            else if (e == StringTable.GetString243())
            {
                contentType = StringTable.GetString244();
            }
            else if (e == StringTable.GetString245())
            {
                contentType = StringTable.GetString246();
            }
            else
            {
                try
                {
                    Microsoft.Win32.RegistryKey rk = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(e);
                    if (rk != null)
                    {
                        contentType = (string)rk.GetValue(StringTable.GetString247());
                    }
                }
                catch (System.Exception)
                {
                }
            }
            return contentType;
        }
        /// <summary>
        /// Detects an upgrade request by comparing lower-cased header names and values; two header
        /// conditions must both hold. The key header's value is kept in its original case because
        /// it is hashed. The response starts as InternalServerError and becomes SwitchingProtocols
        /// only when a key is present and the connect event returns Allow. The accept value is the
        /// SHA-1 of the key plus a fixed string, base64-encoded. In every upgrade case the response
        /// is sent and true is returned, so normal request handling stops.
        /// </summary>
        internal bool HandleWebSocketUpgrade()
        {
            bool upgrade = false;
            bool ws = false;
            string sec = string.Empty;
            foreach (WebHeader header in currentRequest.Headers)
            {
                string name = header.Name.ToLower();
                string val = header.Value.ToLower();
                if (name == StringTable.GetString248())
                {
                    if (val == StringTable.GetString249() || val.IndexOf(StringTable.GetString250()) >= 0 || val.IndexOf(StringTable.GetString251()) >= 0)
                    {
                        upgrade = true;
                    }
                }
                if (name == StringTable.GetString249() && val == StringTable.GetString252())
                {
                    ws = true;
                }
                if (name == StringTable.GetString253())
                {
                    sec = header.Value;
                }
            }
            if (upgrade && ws)
            {
                currentResponse = new WebResponse();
                ApplyResponseHeaders();
                currentResponse.HttpVersion = StringTable.GetString254();
                currentResponse.StatusCode = StatusCodes.InternalServerError;
                if (sec.Length > 0)
                {
                    WebSocketConnectArgs wa = new WebSocketConnectArgs();
                    wa.User = this;
                    events.A(wa);
                    if (wa.Action == WebActions.Allow)
                    {
                        sec += StringTable.GetString255();
                        System.Security.Cryptography.SHA1CryptoServiceProvider sha =
                            new System.Security.Cryptography.SHA1CryptoServiceProvider();
                        byte[] hash =
                            sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sec.ToCharArray()));
                        if (hash != null)
                        {
                            currentResponse.StatusCode = StatusCodes.SwitchingProtocols;
                            currentResponse.Headers.Add(StringTable.GetString256(), StringTable.GetString252());
                            currentResponse.Headers.Add(StringTable.GetString257(), StringTable.GetString256());
                            string sa = System.Convert.ToBase64String(hash);
                            currentResponse.Headers.Add(StringTable.GetString258(), sa);
                            // Creating this buffer is what makes ProcessInput treat all later
                            // input as frames.
                            webSocketBuffer = new SecureSockets.WebFrameBuffer();
                            currentRequest.gs.a();
                        }
                    }
                }
                SendResponse();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Sets up to three headers. One is taken from events.ff when it is non-empty, and a date
        /// from the current UTC time. For a FileStream body only, a content type is taken from the
        /// file's lower-cased extension, when hc ends up non-null and the response Length is
        /// positive.
        /// </summary>
        internal void ApplyResponseHeaders()
        {
            if (events.ff != null && events.ff.Length > 0)
            {
                WebHeader header = new WebHeader();
                header.Name = StringTable.GetString259();
                header.Value = events.ff;
                currentResponse.Headers.Update(header);
            }
            string date = FormatHttpDate(System.DateTime.UtcNow);
            if (date.Length > 0)
            {
                WebHeader header = new WebHeader();
                header.Name = StringTable.GetString260();
                header.Value = date;
                currentResponse.Headers.Update(header);
            }
            if (currentResponse.Stream != null && currentResponse.Stream is System.IO.FileStream)
            {
                string e = ((System.IO.FileStream)currentResponse.Stream).Name.ToLower();
                int index = e.LastIndexOf(StringTable.GetString175());
                if (index > 0)
                {
                    currentResponse.hc = GetContentType(e.Substring(index));
                }
                if (currentResponse.hc != null && currentResponse.Length > 0)
                {
                    WebHeader header = new WebHeader();
                    header.Name = StringTable.GetString174();
                    header.Value = currentResponse.hc;
                    currentResponse.Headers.Update(header);
                }
            }
        }
        /// <summary>
        /// Parses a date laid out as "day-name, dd month-name yyyy hh:mm:ss zone". Text up to the
        /// comma is dropped, then day, month name, year and time are taken from the space-separated
        /// parts, and the zone part is ignored. With fewer than four parts, or a time without three
        /// fields, it returns local DateTime.Now. An unknown month leaves month at 0 and makes the
        /// DateTime constructor throw, and a non-numeric field makes Convert.ToInt32 throw.
        /// </summary>
        internal System.DateTime ParseHttpDate(string str)
        {
            int index = str.IndexOf(',');
            if (index >= 0)
            {
                str = str.Substring(index + 1).Trim();
            }
            string[] parts = str.Split(' ');
            System.DateTime date = System.DateTime.Now;
            if (parts.Length > 3)
            {
                string[] timeParts = parts[3].Split(':');
                if (timeParts.Length == 3)
                {
                    int month = 0;
                    string monthStr = parts[1].ToLower();
                    index = 0;
                    while (month == 0 && index < monthNames.Length)
                    {
                        if (monthNames[index].ToLower() == monthStr)
                        {
                            month = index + 1;
                        }
                        index++;
                    }
                    date = new System.DateTime(System.Convert.ToInt32(parts[2]), month,
                        System.Convert.ToInt32(parts[0]), System.Convert.ToInt32(timeParts[0]),
                        System.Convert.ToInt32(timeParts[1]), System.Convert.ToInt32(timeParts[2]));
                }
            }
            return date;
        }
        /// <summary>
        /// Fills the string-table format with the day name, day, month name, year, hour, minute and
        /// second of time as given, without converting to UTC; callers pass UtcNow or file times.
        /// If formatting throws, the default from GetString27 is returned.
        /// </summary>
        internal string FormatHttpDate(System.DateTime time)
        {
            string result = StringTable.GetString27();
            try
            {
                result = string.Format(StringTable.GetString261(), dayNames[(int)time.DayOfWeek], time.Day,
                    monthNames[time.Month - 1], time.Year, time.Hour, time.Minute, time.Second);
            }
            catch (System.Exception)
            {
            }
            return result;
        }
        /// <summary>
        /// Decodes '+' to the GetString60 string. Each '%' is followed by two characters looked up
        /// in the GetString262 string, and their indexes give the high and low half of a byte:
        /// indexes 3 and 10 give 3 × 16 + 10 = 58. Escaped bytes collect in pending and are decoded
        /// as UTF-8 together when an unescaped character arrives or at the end, so consecutive
        /// escapes that form one multi-byte character come out as that character. A character not
        /// found in the lookup string drops the escape along with that character. A '%' within two
        /// characters of the end indexes past chars and throws IndexOutOfRangeException.
        /// </summary>
        internal string UrlDecode(string str)
        {
            byte[] ba = new byte[1];
            System.IO.MemoryStream pending = new System.IO.MemoryStream();
            string res = StringTable.GetString27();
            char[] chars = str.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char symbol = chars[i];
                if (symbol != '%')
                {
                    res += DecodePending(pending);
                }
                switch (symbol)
                {
                    case '+':
                    {
                        res += StringTable.GetString60();
                    }
                        break;
                    case '%':
                    {
                        i++;
                        int v1 = StringTable.GetString262().IndexOf(chars[i]);
                        if (v1 >= 0)
                        {
                            i++;
                            int v2 = StringTable.GetString262().IndexOf(chars[i]);
                            if (v2 >= 0)
                            {
                                ba[0] = (byte)((v1 * 16) + v2);
                                pending.WriteByte(ba[0]);
                            }
                        }
                    }
                        break;
                    default:
                    {
                        res += chars[i].ToString();
                    }
                        break;
                }
            }
            res += DecodePending(pending);
            return res;
        }
        /// <summary>
        /// Returns the collected bytes as UTF-8 text and empties the stream; with nothing pending
        /// the result is an empty string.
        /// </summary>
        private static string DecodePending(System.IO.MemoryStream pending)
        {
            string s = System.Text.Encoding.UTF8.GetString(pending.ToArray());
            pending.SetLength(0);
            return s;
        }
        /// <summary>
        /// Raises the state-changed event only on a real change, with the old value in wa.a and the
        /// new one in wa.A. The state changes even when events is null, and handler exceptions are
        /// ignored.
        /// </summary>
        internal void SetState(WebStates state)
        {
            if (currentState != state)
            {
                WebStateChangedArgs wa = new WebStateChangedArgs();
                wa.a = currentState;
                wa.A = currentState = state;
                wa.User = this;
                try
                {
                    if (events != null)
                    {
                        events.A(wa);
                    }
                }
                catch (System.Exception)
                {
                }
            }
        }
        /// <summary>
        /// Accept callback for the loopback listener that ExecuteASPX stores in the response's hd.
        /// It accepts one connection, closes the listener, and copies everything received into hh
        /// in 32 KB reads until the peer closes. Setting hd to null, at the end or after a failed
        /// accept, is what ExecuteASPX waits for.
        /// </summary>
        internal virtual void ReceiveLoopback(System.IAsyncResult result)
        {
            if (result != null && result.AsyncState != null)
            {
                WebResponse ur = (WebResponse)result.AsyncState;
                try
                {
                    System.Net.Sockets.Socket s = ur.hd;
                    ur.hd = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                        System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
                    ur.hd = s.EndAccept(result);
                    s.Close();
                }
                catch (System.Exception)
                {
                    ur.hd = null;
                    return;
                }
                try
                {
                    ur.he = new byte[32768];
                    int c;
                    do
                    {
                        c = ur.hd.Receive(ur.he);
                        if (c > 0)
                        {
                            ur.hh.Write(ur.he, 0, c);
                        }
                    }
                    while (c > 0);
                }
                catch (System.Exception)
                {
                }
                try
                {
                    ur.hd.Close();
                }
                catch (System.Exception)
                {
                }
                ur.hd = null;
            }
        }
        public void ExecuteASPX()
        {
            // Uses DocumentRoot as the physical path and string-table defaults for the other three
            // arguments.
            ExecuteASPX(DocumentRoot, StringTable.GetString35(), StringTable.GetString263(), StringTable.GetString36());
        }
        /// <summary>
        /// Hands the current request to the events.em host and collects its output through a
        /// loopback socket. A stored events.en exception is rethrown, and a missing host raises
        /// one. Those, like any other failure, end in a 500 page that is passed to SendResponse at
        /// once. When the host returns, headers, status code and status text are taken from the
        /// first three elements of its result.
        /// </summary>
        public void ExecuteASPX(string PhysicalPath, string VirtualPath, string RelativeBinPath, string WebConfig)
        {
            try
            {
                if (events.en != null)
                {
                    throw events.en;
                }
                if (events.em == null)
                {
                    throw new System.Exception(StringTable.GetString264());
                }
                if (!PhysicalPath.EndsWith(StringTable.GetString40()))
                {
                    PhysicalPath += StringTable.GetString40();
                }
                string queryString = StringTable.GetString27();
                int pos = currentRequest.FullURI.IndexOf('?');
                if (pos >= 0)
                {
                    queryString = currentRequest.FullURI.Substring(pos + 1);
                }
                if (currentResponse.Stream == null)
                {
                    currentResponse.Stream = new System.IO.MemoryStream();
                }
                if (currentResponse.Stream != null)
                {
                    // Any previous body is truncated so the host's output starts from empty.
                    currentResponse.Stream.SetLength(0);
                }
                if (currentRequest.Stream != null)
                {
                    // The request body is rewound so the host reads it from the start; bl tells it
                    // the body length.
                    currentRequest.Stream.Position = 0;
                }
                long bl = 0;
                if (currentRequest.Stream != null)
                {
                    bl = currentRequest.Stream.Length;
                }
                currentResponse.hd = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
                    System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.IP);
                // Port 0 lets the system pick a free port; the listener's LocalEndPoint is the
                // address passed to the host.
                currentResponse.hd.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
                currentResponse.hd.Listen(10);
                currentResponse.hd.BeginAccept(new AsyncCallback(ReceiveLoopback), currentResponse);
                object[] r = events.em.A(RemoteIP, RemotePort, currentRequest.Method, currentRequest.URI, currentRequest.PathInfo, queryString, currentRequest.HttpVersion,
                    PhysicalPath, currentRequest.gv, currentRequest.Stream, bl, currentResponse.hd.LocalEndPoint);
                try
                {
                    while (currentResponse.hd != null)
                    {
                        // Yields with Thread.Sleep(0) until ReceiveLoopback has stored the host's
                        // output and cleared hd.
                        System.Threading.Thread.Sleep(0);
                    }
                }
                catch (Exception)
                {
                }
                // The casts fix the types of r[0] to r[2]: headers, status code and status text.
                currentResponse.hj = (WebHeaders)r[0];
                currentResponse.hk = (StatusCodes)(int)r[1];
                currentResponse.StatusText = (string)r[2];
                currentResponse.Stream.Position = 0;
                r = null;
                ApplyResponseHeaders();
                currentResponse.HttpVersion = StringTable.GetString254();
            }
            catch (System.Exception ex)
            {
                currentResponse = new WebResponse();
                CreateErrorResponse(500, StringTable.GetString163(),
                    StringTable.GetString265() + System.Net.WebUtility.HtmlEncode(ex.Message) + StringTable.GetString165() + System.Net.WebUtility.HtmlEncode(ex.StackTrace.ToString()) +
                    StringTable.GetString166());
                ApplyResponseHeaders();
                SendResponse();
            }
        }
        /// <summary>
        /// Decodes buffered WebSocket payload as UTF-8 and passes the consumed count to
        /// webSocketBuffer.A. A Count of 0, or one larger than webSocketBuffer.A() reports, takes
        /// everything buffered. Calling it before a handshake throws.
        /// </summary>
        public string WebSocketReceiveText(long Count = 0)
        {
            if (webSocketBuffer == null)
            {
                throw new System.Exception(StringTable.GetString266());
            }
            if (Count == 0 || Count > webSocketBuffer.A())
            {
                Count = webSocketBuffer.A();
            }
            string str = new string(System.Text.Encoding.UTF8.GetChars(webSocketBuffer.ji, webSocketBuffer.jj, (int)Count));
            webSocketBuffer.A((int)Count);
            return str;
        }
        /// <summary>
        /// Sends the text as a single final text frame, opcode byte 129 (0x81).
        /// </summary>
        public void WebSocketSendText(string text)
        {
            if (webSocketBuffer == null)
            {
                throw new System.Exception(StringTable.GetString266());
            }
            byte[] ba = System.Text.Encoding.UTF8.GetBytes(text);
            SendWebSocketFrame(129, ref ba);
        }
        /// <summary>
        /// Sends the bytes as a single final binary frame, opcode byte 130 (0x82).
        /// </summary>
        public void WebSocketSendData(byte[] data)
        {
            if (webSocketBuffer == null)
            {
                throw new System.Exception(StringTable.GetString266());
            }
            SendWebSocketFrame(130, ref data);
        }
        /// <summary>
        /// Builds an unmasked server frame. Lengths up to 125 fit in the second byte. Up to 65,535
        /// use 126 plus two big-endian bytes: 300 gives 126, 1, 44, since 1 × 256 + 44 = 300.
        /// Larger payloads use 127 followed by 0L and the length passed to req.A. Empty payloads
        /// send nothing. These sends do not go through sendReady or the response queue.
        /// </summary>
        private void SendWebSocketFrame(byte op, ref byte[] ba)
        {
            if (ba.Length > 0)
            {
                SecureSockets.WebFrameBuffer req = new SecureSockets.WebFrameBuffer();
                req.a(op);
                if (ba.Length <= 125)
                {
                    req.a((byte)ba.Length);
                }
                else if (ba.Length <= 65535)
                {
                    req.a((byte)126);
                    req.a((byte)(ba.Length / 256));
                    req.a((byte)(ba.Length % 256));
                }
                else
                {
                    req.a((byte)127);
                    req.A(0L);
                    req.A((long)ba.Length);
                }
                req.A(ref ba);
                connection.BeginSend(req.ji, 0, req.A(), System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnSendCompleted), this);
            }
        }

        /// <summary>
        /// Queues the current response and starts fresh request and response objects, so the next
        /// request on the connection is parsed separately while this one is written. It does
        /// nothing until the current request's headers have been parsed. keepAlive is chosen from
        /// the HTTP version and then overridden by either of two configured headers;
        /// SendNextResponse reads it only after the queue drains.
        /// </summary>
        public void SendResponse()
        {
            if (currentRequest.gu)
            {
                if (currentRequest.HttpVersion.ToLower() == StringTable.GetString267())
                {
                    keepAlive = false;
                }
                else
                {
                    keepAlive = true;
                }
                WebHeader header = currentRequest.Headers[StringTable.GetString257()];
                if (header == null)
                {
                    header = currentRequest.Headers[StringTable.GetString268()];
                }
                if (header != null)
                {
                    if (header.Value.ToLower() == StringTable.GetString269())
                    {
                        keepAlive = false;
                    }
                    if (header.Value.ToLower() == StringTable.GetString270())
                    {
                        keepAlive = true;
                    }
                }
                responseQueue.Enqueue(currentResponse);
                // From here on, Request and Response return the new objects; the queued response
                // keeps its own state.
                currentRequest = new WebRequest();
                currentResponse = new WebResponse();
                SendNextResponse();
            }
        }
        /// <summary>
        /// Writes the head of the queue with one asynchronous send per call. The first call for a
        /// response (hb false) prepares the body and sends the status line plus headers. Later
        /// calls each send up to 32 KB from hi, and once hi is exhausted the response is closed and
        /// dequeued. OnSendCompleted calls back here after every send, so the sequence continues
        /// without a loop. Returning early while sendReady is false keeps two sends from
        /// overlapping.
        /// </summary>
        internal void SendNextResponse()
        {
            if (!sendReady)
            {
                return;
            }
            if (responseQueue.Count > 0)
            {
                SetState(WebStates.Sending);
                WebResponse src = responseQueue.Peek();
                if (!src.hb)
                {
                    src.ha = null;
                    src.hb = true;
                    // With the response's B flag and events.eu both set, the whole Stream is
                    // re-encoded through hf into hi in 32 KB pieces. The last call to src.A is
                    // marked by a zero-byte read, and a header is set to a configured value. f
                    // makes the first piece pass 1 to hf.A twice.
                    if (src.B && events.eu)
                    {
                        src.B = false;
                        if (!src.a && src.hh != null)
                        {
                            if (src.hg == null)
                            {
                                src.hg = new SecureSockets.WebChunkEncoder();
                                src.hg.B(9);
                            }
                            src.Headers.Update(StringTable.GetString271(), StringTable.GetString178());

                            src.B = true;

                            int f = 2;

                            src.hi = new System.IO.MemoryStream();

                            src.hh.Seek(0, System.IO.SeekOrigin.Begin);

                            byte[] ba = new byte[32768];
                            int bl = 0;

                            if (src.hf == null)
                            {
                                src.hf = new SecureSockets.WebFrameBuffer();
                            }

                            do
                            {
                                bl = src.Stream.Read(ba, 0, ba.Length);
                                src.A(ref ba, bl, src.hf, bl == 0);
                                while (f > 0)
                                {
                                    src.hf.A(1);
                                    f--;
                                }
                                src.hi.Write(src.hf.ji, src.hf.jj, src.hf.A());
                                src.hf.a();
                            }
                            while (bl > 0);
                        }
                    }
                    // A non-empty hi sets the length header unless another header already has a
                    // configured value; an empty hi means there is no body at all.
                    if (src.hi != null)
                    {
                        src.hi.Seek(0, System.IO.SeekOrigin.Begin);
                        if (src.hi.Length > 0)
                        {
                            WebHeader header = src.Headers[StringTable.GetString272()];
                            if (header == null || header.Value.ToLower() != StringTable.GetString93())
                            {
                                src.Headers.Update(StringTable.GetString273(), System.Convert.ToString(src.hi.Length));
                            }
                        }
                        else
                        {
                            src.Stream = null;
                        }
                    }
                    // Without a body, the response is marked done at once and its length header is
                    // set to a fixed string-table value.
                    if (src.Stream == null)
                    {
                        src.Headers.Remove(StringTable.GetString85());
                        src.a = true;
                        src.Headers.Update(StringTable.GetString273(), StringTable.GetString2());
                    }
                    if (sessionVariables != null)
                    {
                        if (sessionVariables.Count > 0)
                        {
                            if (sessionVariables.ID == null)
                            {
                                // Eighteen random bytes encode to exactly 24 base64 characters
                                // with no padding. The identifier is created once per session
                                // object and reused afterwards.
                                byte[] ck = new byte[18];
                                using (System.Security.Cryptography.RNGCryptoServiceProvider rng = new System.Security.Cryptography.RNGCryptoServiceProvider())
                                {
                                    rng.GetBytes(ck);
                                }
                                sessionVariables.ID = System.Convert.ToBase64String(ck);
                            }
                            string sc = StringTable.GetString135() + sessionVariables.ID;
                            // Expiry is the current UTC time plus events.ez seconds.
                            System.DateTime et = System.DateTime.UtcNow.AddSeconds((double)events.ez);
                            sc += StringTable.GetString274() + FormatHttpDate(et) + StringTable.GetString275();
                            src.Headers.Add(StringTable.GetString276(), sc);
                            events.fc.a(this);
                        }
                    }
                    // The status line and headers are joined with a string-table separator and
                    // sent as ASCII.
                    string responseMessage = src.StatusLine + StringTable.GetString62() + src.Headers.ToString() + StringTable.GetString62();
                    byte[] responseBytes = System.Text.Encoding.ASCII.GetBytes(responseMessage);
                    if (SolvaFen.Server.WebServerDebug.Log.jh)
                    {
                        SolvaFen.Server.WebServerDebug.Log.A(new string(System.Text.Encoding.ASCII.GetChars(responseBytes, 0, responseBytes.Length)));
                    }
                    // Cleared before BeginSend, since the completion callback may run before
                    // BeginSend returns.
                    sendReady = false;
                    connection.BeginSend(responseBytes, 0, responseBytes.Length, System.Net.Sockets.SocketFlags.None,
                        new System.AsyncCallback(OnSendCompleted), this);
                    return;
                }
                else
                {
                    if (!src.a)
                    {
                        // Body step: Total is set from hi's length when the response Length is
                        // positive.
                        if (src.ha == null)
                        {
                            src.ha = new WebProgressArgs();
                            src.ha.User = this;
                            src.ha.Request = currentRequest;
                            src.ha.Response = currentResponse;
                            if (src.Length > 0)
                            {
                                src.ha.Total = (int)src.hi.Length;
                            }
                            else
                            {
                                src.ha.Total = 0;
                            }
                        }
                        byte[] ds = new byte[32768];
                        int ol = src.hi.Read(ds, 0, ds.Length);
                        if (ol > 0)
                        {
                            src.ha.Position += ol;
                            events.A(src.ha);
                            sendReady = false;
                            connection.BeginSend(ds, 0, ol, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnSendCompleted), this);
                            if (src.hf == null)
                            {
                                src.hf = new SecureSockets.WebFrameBuffer();
                            }
                            src.hf.a();
                            if (SolvaFen.Server.WebServerDebug.Log.jg.Length > 0)
                            {
                                SolvaFen.Server.WebServerDebug.Log.A(new string(System.Text.Encoding.ASCII.GetChars(ds, 0, ol)));
                            }
                        }
                        else
                        {
                            src.a = true;
                        }
                    }
                    if (src.a)
                    {
                        try
                        {
                            if (src.Stream != null)
                            {
                                src.Stream.Close();
                            }
                            src.Stream = null;
                        }
                        catch (Exception)
                        {
                        }
                        // Once the queue drains, a connection without keep-alive is closed; with
                        // keep-alive it stays open for the next request.
                        responseQueue.Dequeue();
                        if (responseQueue.Count > 0)
                        {
                            SendNextResponse();
                        }
                        else
                        {
                            if (keepAlive == false)
                            {
                                connection.Close();
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Receive callback that runs under a lock on this user: it ends the receive, hands the
        /// bytes to ProcessInput, and starts the next receive only if that returns true. A zero
        /// count, a receive exception or a false return tears the connection down. The connection
        /// is closed, events.el.a and the fq event are called, and the receive signal is set. The
        /// buffers are then released, and connection is nulled last because the earlier steps still
        /// use it.
        /// </summary>
        internal void OnReceiveCompleted(System.IAsyncResult result)
        {
            WebUser gh = this;
            // The state change is raised before the lock is taken.
            SetState(WebStates.Receiving);
            int count = 0;
            lock (gh)
            {
                try
                {
                    if (connection != null)
                    {
                        count = connection.EndReceive(result);
                    }
                    pendingCount = 0;
                    if (count > 0 && SolvaFen.Server.WebServerDebug.Log.jh)
                    {
                        SolvaFen.Server.WebServerDebug.Log.A(new string(System.Text.Encoding.ASCII.GetChars(receiveBuffer, 0,
                            count)));
                    }
                }
                catch (System.Exception)
                {
                    count = 0;
                }
                if (count > 0)
                {
                    if (ProcessInput(0, count))
                    {
                        connection.BeginReceive(receiveBuffer, 0, receiveBuffer.Length, System.Net.Sockets.SocketFlags.None, new System.AsyncCallback(OnReceiveCompleted),
                            this);
                    }
                    else
                    {
                        count = 0;
                    }
                }
                if (count < 1)
                {
                    connection.Close();
                    try
                    {
                        events.el.a(this);
                    }
                    catch (System.Exception)
                    {
                    }
                    WebConnectedArgs wa = new WebConnectedArgs();
                    wa.User = this;
                    events.fq(wa);
                    try
                    {
                        connection.receiveSignal.Set();
                    }
                    catch (System.Exception)
                    {
                    }
                    currentRequest.gs.a();
                    currentRequest = null;
                    connection.sendBuffer.a();
                    connection.sendBuffer = null;
                    connection = null;
                }
            }
        }
        /// <summary>
        /// Send callback: it sets sendReady before ending the send so that SendNextResponse can
        /// issue the next piece, then continues the queue. A failed EndSend closes the connection
        /// and calls events.el.a without sending more. Exceptions from SendNextResponse are
        /// swallowed.
        /// </summary>
        internal void OnSendCompleted(System.IAsyncResult result)
        {
            WebUser gh = this;
            
            SetState(WebStates.Sending);
            lock (gh)
            {
                try
                {
                    if (connection != null)
                    {
                        sendReady = true;
                        connection.EndSend(result);
                        pendingCount = 0;
                    }
                }
                catch (System.Exception)
                {
                    connection.Close();
                    try
                    {
                        events.el.a(this);
                    }
                    catch (System.Exception)
                    {
                    }
                    return;
                }
                try
                {
                    SendNextResponse();
                    return;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return;
                }
                catch (System.Exception)
                {
                    return;
                }
            }
        }
    }
}
