using System;
using System.Net;
using System.Net.Sockets;

namespace ProxyClient
{
    /// <summary>
    /// A Socket that performs the proxy handshake inside its own async callbacks. It reports the
    /// result through the user's connect callback, with the error, if any, raised from
    /// EndConnectProxy.
    /// </summary>
    internal class ProxySocket : Socket
    {
        /// <summary>
        /// This Socket inherited class provides support for connecting through a proxy server.
        /// The SOCKS proxy server Version 4 &amp; 5 protocols are supported as well 
        /// as HTTP connection proxy server protocols.
        /// </summary>
        internal ProxySocket() : this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
        {
        }

        #region "Variables"
        /// <summary>
        /// Callers set these fields before BeginConnectProxy. 1080 is only a default port, used
        /// when none is set.
        /// </summary>
        internal ProxyType proxyType = ProxyType.None;
        internal string proxyHost = Localization.StringTable.GetString0();
        internal int proxyPort = 1080;
        internal string username = Localization.StringTable.GetString0(), password = Localization.StringTable.GetString0();
        private ConnectState connectState;
        private MessageBuffer receiveBuffer = new MessageBuffer();
        private Exception error;
        private AsyncCallback connectCallback;
        private Object userState;
        private IPEndPoint destinationEndPoint;
        private string destinationHost = Localization.StringTable.GetString0();
        private int destinationPort;
        /// <summary>
        /// Reused for every handshake read. A proxy reply bigger than this arrives over several
        /// OnReceived calls.
        /// </summary>
        private byte[] receiveData = new byte[0x8020];
        private byte[] userBuffer;
        private int userOffset, userSize;
        private AsyncCallback receiveCallback, sendCallback;
        private int contentLength = 0;
        private MessageBuffer extraBuffer = new MessageBuffer();
        #endregion

        #region "Constructors"
        internal ProxySocket(System.Net.Sockets.AddressFamily addressFamily, System.Net.Sockets.SocketType socketType, System.Net.Sockets.ProtocolType protocolType) : base(addressFamily, socketType, protocolType)
        {
        }
        #endregion

        #region "Overriden Public methods"
        internal IAsyncResult BeginConnectProxy(string host, int port, AsyncCallback callback, object asyncState)
        {
            destinationEndPoint = null;
            destinationHost = host;
            destinationPort = port;

            char[] hostChars;
            IPEndPoint proxyEndPoint;

            //Get EndPoint
            switch (proxyType)
            {
                case ProxyType.None:
                case ProxyType.Socks4:
                    bool isIPv4 = true;
                    hostChars = host.ToCharArray();
                    // A name made only of digits and dots is treated as IPv4, and Parse throws if
                    // it is malformed, such as "1.2". The single & evaluates both sides, but the
                    // loop still ends when the flag turns false.
                    for (int i = 0; ((i < hostChars.Length)) & isIPv4 == true; i++)
                    {
                        if (hostChars[i] < '0' || hostChars[i] > '9')
                        {
                            if (hostChars[i] != '.')
                            {
                                isIPv4 = false;
                            }
                        }
                    }
                    if (isIPv4 == true)
                    { // It's the IP address
                        destinationEndPoint = new IPEndPoint(IPAddress.Parse(host), destinationPort);
                    }
                    else
                    { // It's the DNS address
                        char[] upperChars = host.ToUpper().ToCharArray();

                        bool isIPv6 = true;
                        // Hex digits, ':' and '%' (scope id) with at least one ':' mark IPv6. A
                        // hex-only name such as "cafe" goes to DNS.
                        for (int j = 0; ((j < upperChars.Length)) & isIPv6; j++)
                        {
                            if (upperChars[j] < '0' || upperChars[j] > '9')
                            {
                                if (upperChars[j] < 'A' || upperChars[j] > 'F')
                                {
                                    if (upperChars[j] != ':' && upperChars[j] != '%')
                                    {
                                        isIPv6 = false;
                                    }
                                }
                            }
                        }
                        if (isIPv6 == true && host.IndexOf(':') >= 0)
                        { // It's IPV6 address
                            destinationEndPoint = new IPEndPoint(IPAddress.Parse(host), destinationPort);
                        }
                        else
                        {
                            // The first resolved address is used. For SOCKS 4 the first IPv4
                            // address is used, because the request copies exactly 4 address bytes.
                            IPAddress[] addresses = Dns.GetHostEntry(destinationHost).AddressList;
                            IPAddress address = addresses[0];
                            if (proxyType == ProxyType.Socks4)
                            {
                                IPAddress v4Address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
                                if (v4Address != null)
                                {
                                    address = v4Address;
                                }
                            }
                            destinationEndPoint = new IPEndPoint(address, destinationPort);
                        }
                    }
                    break;
            }

            IAsyncResult result = null;
            switch (proxyType)
            {
                case ProxyType.None:
                    // With no proxy there is no handshake, so the socket is already in the
                    // pass-through state.
                    connectState = ConnectState.Completed;
                    try
                    {
                        result = BeginConnect(destinationEndPoint, callback, asyncState);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        throw;
                    }
                    break;

                default:
                    bool isProxyIPv4 = true;
                    char[] proxyChars = proxyHost.ToCharArray();
                    for (int k = 0; ((k < proxyChars.Length)) & isProxyIPv4 == true; k++)
                    {
                        if (proxyChars[k] < '0' || proxyChars[k] > '9')
                        {
                            if (proxyChars[k] != '.')
                            {
                                isProxyIPv4 = false;
                            }
                        }
                    }
                    if (isProxyIPv4 == true)
                    {// It's the IP address
                        proxyEndPoint = new IPEndPoint(IPAddress.Parse(proxyHost), proxyPort);
                    }
                    else
                    { // It's the DNS address
                        char[] upperProxyChars = proxyHost.ToUpper().ToCharArray();

                        bool isProxyIPv6 = true;
                        for (int m = 0; ((m < upperProxyChars.Length)) & isProxyIPv6; m++)
                        {
                            if (upperProxyChars[m] < '0' || upperProxyChars[m] > '9')
                            {
                                if (upperProxyChars[m] < 'A' || upperProxyChars[m] > 'F')
                                {
                                    if (upperProxyChars[m] != ':' && upperProxyChars[m] != '%')
                                    {
                                        isProxyIPv6 = false;
                                    }
                                }
                            }
                        }
                        if (isProxyIPv6 == true && proxyHost.IndexOf(':') >= 0)
                        { // It's IPV6 address
                            proxyEndPoint = new IPEndPoint(IPAddress.Parse(proxyHost), proxyPort);
                        }
                        else
                        {
                            IPAddress proxyAddress = Dns.GetHostEntry(proxyHost).AddressList[0];
                            proxyEndPoint = new IPEndPoint(proxyAddress, proxyPort);
                        }
                    }

                    // The user callback is stored, and OnConnected replaces it while the proxy
                    // dialogue runs. The user callback fires only from OnError.
                    connectCallback = callback;
                    userState = asyncState;

                    connectState = ConnectState.Connecting;
                    try
                    {
                        result = BeginConnect(proxyEndPoint, new AsyncCallback(this.OnConnected), asyncState);
                    }
                    catch (Exception ex)
                    {
                        error = ex;
                        throw;
                    }

                    break;
            }

            return result;
        }

        /// <summary>
        /// For proxy types, completion comes from OnError, which stores the exception, or null on
        /// success.
        /// </summary>
        internal void EndConnectProxy(IAsyncResult result)
        {
            switch (proxyType)
            {
                case ProxyType.None:
                    base.EndConnect(result);
                    break;
                default:
                    if (error != null)
                    {
                        throw error;
                    }
                    break;
            }
        }
        #endregion

        #region "Private Methods"

        #region "Async Callbacks"
        /// <summary>
        /// BeginConnect callback. This method performs all the necessary
        /// processing to connect to the proxy server and negotiate with it.
        /// </summary>
        /// <param name="result"></param>
        internal void OnConnected(IAsyncResult result)
        {
            try
            {
                EndConnect(result);
            }
            catch (Exception ex)
            {
                this.OnError(ex, result);
                return;
            }
            // This value also gates the SOCKS 4 and NTLM branches below, so both always build
            // their first request here.
            connectState = ConnectState.Connecting;

            string request = Localization.StringTable.GetString0();
            byte[] data = null;

            switch (proxyType)
            {
                case ProxyType.Socks4:
                case ProxyType.Socks4a: // SOCKS Version 4/4a
                    if (connectState == ConnectState.Connecting)
                    {
                        if (proxyType == ProxyType.Socks4)
                        {
                            // Layout: version, command, 2-byte port, 4-byte IPv4 address, user id,
                            // 0 terminator. The 9 bytes cover the fixed 8 plus the terminator.
                            // SOCKS 4a adds the host name plus its own terminator, which is the
                            // last byte left at 0.
                            data = new byte[9 + username.Length];
                        }
                        else
                        {
                            data = new byte[10 + username.Length + destinationHost.Length];
                        }
                        data[0] = 4; //version::4      Byte 0
                        data[1] = 1; //command::tcpip  Byte 1
                        // The port is big-endian. For example, 8080 gives the bytes 31 and 144.
                        data[2] = (byte)(destinationPort / 256);  //high byte of destination port Byte 2
                        data[3] = (byte)(destinationPort % 256);  //low byte of destination port Byte 3
                        if (proxyType == ProxyType.Socks4)
                        {
                            Array.Copy(destinationEndPoint.Address.GetAddressBytes(), 0, data, 4, 4);
                        }
                        else
                        {
                            // The address 0.0.0.x with x nonzero signals that a host name follows
                            // the user id.
                            data[4] = 0;
                            data[5] = 0;
                            data[6] = 0;
                            data[7] = 1;
                        }
                        if (username.Length > 0)
                        {
                            System.Text.Encoding.ASCII.GetBytes(username, 0, username.Length, data, 8);
                        }
                        if (proxyType == ProxyType.Socks4a)
                        {
                            System.Text.Encoding.ASCII.GetBytes(destinationHost, 0, destinationHost.Length, data, username.Length + 9);
                        }
                    }
                    break;
                case ProxyType.Socks5: // SOCKS Version 5 - Step 1                
                    // The greeting offers 5 methods. Only the replies 0 (none), 2 (user/password)
                    // and 255 (rejected) are handled. Any other choice is reported as an
                    // error.
                    data = new byte[7];
                    data[0] = 5; //Socks version
                    data[1] = 5; //Number of authentication methods supported
                    data[2] = 0; //No authentication   
                    data[3] = 1; //GSSAPI-method for socks-v5    - rfc1961
                    data[4] = 2; //Username & Password           - RFC1929
                    data[5] = 3; //Challenge-handshake           
                    data[6] = 0x80; //Reserved for private methods
                    break;
                case ProxyType.Http: // HTTP
                          //HTTP proxy request
                    request = Localization.StringTable.GetString289();
                    request += destinationHost;
                    request += Localization.StringTable.GetString30();
                    request += destinationPort.ToString();
                    request += Localization.StringTable.GetString290();
                    if (username.Length > 0 || password.Length > 0)
                    {
                        // The credentials are sent as base64 of user + separator + password in
                        // ASCII, so non-ASCII characters become '?'.
                        request += Localization.StringTable.GetString291() + Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(username + Localization.StringTable.GetString30() + password)) + Localization.StringTable.GetString48();
                    }
                    request += Localization.StringTable.GetString48();
                    data = System.Text.Encoding.ASCII.GetBytes(request);
                    break;
                case ProxyType.HttpNtlm: // HTTP with NTLM support
                    if (connectState == ConnectState.Connecting)
                    {
                        request = Localization.StringTable.GetString289();
                        request += destinationHost;
                        request += Localization.StringTable.GetString30();
                        request += destinationPort.ToString();
                        request += Localization.StringTable.GetString290();
                        request += Localization.StringTable.GetString292();
                        request += destinationHost;
                        request += Localization.StringTable.GetString48();
                        if (username.Length > 0 || password.Length > 0)
                        {
                            AuthBuilder builder = new AuthBuilder();
                            // Empty host and domain are passed, so the negotiate blob carries zero
                            // lengths and no names.
                            string negotiate = builder.BuildAuthBlob(Localization.StringTable.GetString0(), Localization.StringTable.GetString0());
                            request += Localization.StringTable.GetString293() + negotiate + Localization.StringTable.GetString48();
                        }
                        request += Localization.StringTable.GetString294();
                        request += Localization.StringTable.GetString48();

                        data = System.Text.Encoding.ASCII.GetBytes(request);
                        // Authenticating tells OnReceived that a challenge reply may follow.
                        connectState = ConnectState.Authenticating;
                    }
                    break;
                case ProxyType.Transparent:
                    // Transparent mode has no handshake. It completes at once with no error.
                    this.OnError(null, result);
                    return;
            }

            if (data != null)
            {
                // The send and receive are both started before either finishes. OnSent ignores
                // success while the handshake is in progress.
                BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(this.OnSent), this);
            }
            BeginReceive(receiveData, 0, receiveData.Length, SocketFlags.None, new AsyncCallback(this.OnReceived), this);

        }
        /// <summary>
        /// BeginReceive callback for the Connect method
        /// </summary>    
        /// <param name="result"></param>      
        internal void OnReceived(IAsyncResult result)
        {
            // Once the connection is complete, this callback belongs to the caller's receive,
            // which EndReceive must finish.
            if (ConnectState.Completed == connectState)
            {
                if (receiveCallback != null)
                {
                    receiveCallback.Invoke(result);
                }
                return;
            }

            int value = 0;

            try
            {
                value = EndReceive(result);
                // A zero-byte read means the peer closed. 10054 is the connection-reset error
                // code.
                if (value == 0) { Close(); throw new SocketException(10054); }
            }
            catch (Exception ex)
            {
                this.OnError(ex, result);
                return;
            }

            // Bytes are appended to the buffer, and each parse step consumes what it reads.
            // Leftover bytes stay for ReadFromBuffer after completion.
            receiveBuffer.A(ref receiveData, 0, value); //Save Answer in Buffer
            byte[] data = null;

            try
            {
                string line;
                switch (proxyType)
                {
                    case ProxyType.Http:
                        line = receiveBuffer.G();
                        // The status line must be at least 12 characters, or Substring throws.
                        // That throw is caught below and reported as the error.
                        if (line.Substring(0, 4).CompareTo(Localization.StringTable.GetString295()) == 0)
                        {  //Response must begin with HTTP/1. ...
                            if (line.Substring(9, 3).CompareTo(Localization.StringTable.GetString296()) == 0)
                            {
                                // The header lines up to the blank line are drained, so any later
                                // bytes are tunnel data.
                                do
                                {
                                    line = receiveBuffer.G();
                                } while (line != Localization.StringTable.GetString0());
                                this.OnError(null, result);
                            }
                            else
                            {
                                throw new Exception(Localization.StringTable.GetString297());
                            }
                        }
                        else
                        {
                            throw new Exception(Localization.StringTable.GetString298());
                        }
                        break;
                    case ProxyType.HttpNtlm: // HTTP with NTLM support
                        line = receiveBuffer.G();
                        if (line.Substring(0, 4).CompareTo(Localization.StringTable.GetString295()) == 0)
                        {  //Response must begin with HTTP/1. ...
                            if (line.Substring(9, 3).CompareTo(Localization.StringTable.GetString296()) == 0)
                            {
                                do
                                {
                                    line = receiveBuffer.G();
                                } while (line != Localization.StringTable.GetString0());
                                this.OnError(null, result);
                            }
                            else if (line.Substring(9, 3).CompareTo(Localization.StringTable.GetString299()) == 0)
                            {
                                // A challenge is handled only once. A second 407 in the
                                // Authenticating state is not reached, because connectState does
                                // not change after this point.
                                if (connectState == ConnectState.Authenticating)
                                {
                                    do
                                    {
                                        line = receiveBuffer.G();
                                        if (line != Localization.StringTable.GetString0())
                                        {
                                            if (line.Length > 15 && line.ToLower().Substring(0, 15).CompareTo(Localization.StringTable.GetString300()) == 0)
                                            {
                                                // The body it gives is skipped after the headers.
                                                line = line.Substring(15, line.Length - 15).Trim();
                                                contentLength = Convert.ToInt32(line, 10);
                                            }
                                            else if (line.Length > 19 && line.ToLower().Substring(0, 19).CompareTo(Localization.StringTable.GetString301()) == 0)
                                            {
                                                line = line.Substring(19, line.Length - 19);
                                                // This throws IndexOutOfRange if the header value is
                                                // all spaces. The outer catch reports it.
                                                while (line[0] == ' ')
                                                {
                                                    line = line.Remove(0, 1);
                                                }
                                                if (line.Substring(0, 4).CompareTo(Localization.StringTable.GetString302()) == 0)
                                                {
                                                    // The scheme name must be followed by challenge
                                                    // data.
                                                    if (line.Length < 5)
                                                    {
                                                        throw new Exception(Localization.StringTable.GetString297());
                                                    }
                                                    line = line.Remove(0, 4);
                                                    while (line[0] == ' ')
                                                    {
                                                        line = line.Remove(0, 1);
                                                    }
                                                    byte[] challenge = new byte[8];
                                                    ChallengeCalculator calculator = new ChallengeCalculator();
                                                    bool parsed = calculator.A(line, ref challenge);
                                                    string namePrefix = username;
                                                    string nameSuffix = Localization.StringTable.GetString0();
                                                    string hostName = System.Net.Dns.GetHostName();
                                                    // A name of the form "prefix\suffix" is split at the
                                                    // first backslash. With no backslash, the whole name
                                                    // is the prefix and the suffix is empty.
                                                    int separator = username.IndexOf('\\');
                                                    if (username.IndexOf('\\') != -1)
                                                    {
                                                        namePrefix = username.Substring(0, separator);
                                                        nameSuffix = username.Substring(separator + 1, (username.Length - separator - 1));
                                                    }
                                                    ResponseBuilder builder = new ResponseBuilder();
                                                    string response = builder.A(nameSuffix, hostName, namePrefix, password, challenge, parsed);
                                                    string authRequest = Localization.StringTable.GetString289();
                                                    authRequest += destinationHost;
                                                    authRequest += Localization.StringTable.GetString30();
                                                    authRequest += destinationPort.ToString();
                                                    authRequest += Localization.StringTable.GetString290();
                                                    authRequest += Localization.StringTable.GetString292();
                                                    authRequest += destinationHost;
                                                    authRequest += Localization.StringTable.GetString48();
                                                    authRequest += Localization.StringTable.GetString294();
                                                    authRequest += Localization.StringTable.GetString293();
                                                    authRequest += response;
                                                    authRequest += Localization.StringTable.GetString303();
                                                    data = System.Text.Encoding.ASCII.GetBytes(authRequest);
                                                }
                                            }
                                        }
                                    } while (line != Localization.StringTable.GetString0());
                                    receiveBuffer.A(contentLength);
                                }
                            }
                            else
                            {
                                throw new Exception(Localization.StringTable.GetString297());
                            }
                        }
                        else
                        {
                            throw new Exception(Localization.StringTable.GetString298());
                        }
                        break;
                    case ProxyType.Socks4:
                    case ProxyType.Socks4a: // SOCKS Version 4/4a
                        value = 0;
                        try
                        {
                            // The first reply byte (version) is skipped and the second is the
                            // status, which must be 90. The remaining 6 bytes are discarded by B.
                            receiveBuffer.d();
                            value = receiveBuffer.d();
                            if (value != 90)
                            {
                                throw new Exception(Localization.StringTable.GetString0());
                            }
                        }
                        catch (Exception)
                        {
                            this.OnError(new Exception(Localization.StringTable.GetString304()), result);
                            return;
                        }

                        receiveBuffer.B();
                        this.OnError(null, result);
                        break;
                    case ProxyType.Socks5:
                        if (connectState == ConnectState.Connecting)
                        {
                            // Method-selection reply: version byte, then the chosen method.
                            receiveBuffer.d();
                            value = receiveBuffer.d();
                            if (value == 255)
                            {
                                this.OnError(new Exception(Localization.StringTable.GetString305()), result);
                                return;
                            }
                            if (value == 0)
                            {
                                // No authentication required
                                data = new byte[7 + destinationHost.Length];
                                data[0] = 5;
                                data[1] = 1;
                                data[2] = 0;
                                data[3] = 3;
                                data[4] = (byte)(Convert.ToInt32(destinationHost.Length));
                                System.Text.Encoding.ASCII.GetBytes(destinationHost, 0, destinationHost.Length, data, 5);
                                data[5 + destinationHost.Length] = (byte)(destinationPort / 256);
                                data[6 + destinationHost.Length] = (byte)(destinationPort % 256);
                                connectState = ConnectState.Requesting;
                            }
                            else if (value == 2)
                            {
                                // Username/password authentication
                                data = new byte[3 + username.Length + password.Length];
                                data[0] = 1; //version of username/password encoding 
                                data[1] = (byte)(Convert.ToInt32(username.Length)); //length of username
                                System.Text.Encoding.ASCII.GetBytes(username, 0, username.Length, data, 2); //username
                                data[2 + username.Length] = (byte)(Convert.ToInt32(password.Length)); //length of password
                                System.Text.Encoding.ASCII.GetBytes(password, 0, password.Length, data, 3 + username.Length); //password
                                connectState = ConnectState.Authenticating; //signal to check authentication answer from proxy server
                            }
                            else
                            {
                                this.OnError(new Exception(Localization.StringTable.GetString305()), result);
                                return;
                            }
                        }
                        else if (connectState == ConnectState.Authenticating)
                        {
                            receiveBuffer.d();
                            value = receiveBuffer.d();
                            // A nonzero status means the proxy rejected the credentials.
                            if (value != 0)
                            {
                                this.OnError(new Exception(Localization.StringTable.GetString304()), result);
                                return;
                            }
                            data = new byte[7 + destinationHost.Length];
                            data[0] = 5;
                            data[1] = 1;
                            data[2] = 0;
                            data[3] = 3;
                            data[4] = (byte)(Convert.ToInt32(destinationHost.Length));
                            System.Text.Encoding.ASCII.GetBytes(destinationHost, 0, destinationHost.Length, data, 5);
                            data[5 + destinationHost.Length] = (byte)(destinationPort / 256);
                            data[6 + destinationHost.Length] = (byte)(destinationPort % 256);
                            connectState = ConnectState.Requesting;
                        }
                        else if (connectState == ConnectState.Requesting)
                        {
                            // Connect reply: the second byte is the status, where 0 means success.
                            // The rest of the reply is discarded by B.
                            receiveBuffer.d();
                            value = receiveBuffer.d();
                            if (value != 0)
                            {
                                this.OnError(new Exception(Localization.StringTable.GetString304()), result);
                                return;
                            }
                            receiveBuffer.B();
                            this.OnError(null, result);
                        }
                        else
                        {
                            // After completion, reads belong to the caller and never reach this
                            // branch.
                            return;
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                this.OnError(ex, result);
                return;
            }

            if (data != null)
            {
                BeginSend(data, 0, data.Length, SocketFlags.None, new AsyncCallback(this.OnSent), this);
                // The next reply read is started only when a request was sent. On completion or
                // error, reading is left to the caller.
                BeginReceive(receiveData, 0, receiveData.Length, SocketFlags.None, new AsyncCallback(this.OnReceived), this);
            }
        }
        /// <summary>
        /// BeginSend callback for the Connect method        
        /// </summary>       
        /// <param name="result"></param>       
        internal void OnSent(IAsyncResult result)
        {
            // After completion this callback belongs to the caller's send. With no caller callback
            // it does nothing.
            if (connectState == ConnectState.Completed)
            {
                if (sendCallback != null)
                {
                    sendCallback.Invoke(result);
                    return;
                }
            }
            else
            {
                try
                {
                    EndSend(result);
                }
                catch (Exception ex)
                {
                    this.OnError(ex, result);
                }
            }

        }

        /// <summary>
        /// Use this instead of EndReceive, because handshake leftovers are served first. Only up to
        /// userSize bytes are copied per call, and the rest stay buffered.
        /// </summary>
        internal int ReadFromBuffer(IAsyncResult result)
        {
            if (error != null)
            {
                throw error;
            }
            if (receiveBuffer.A() > 0)
            {
                int count = receiveBuffer.A();
                if (count > userSize)
                {
                    count = userSize;
                }
                Array.Copy(receiveBuffer.uo, receiveBuffer.up, userBuffer, userOffset, count);
                // This consumes only the bytes that were handed out.
                receiveBuffer.A(count);
                return count;
            }
            else
            {
                return EndReceive(result);
            }
        }

        internal IAsyncResult BeginReceiveViaProxy(byte[] buffer, int offset, int size, SocketFlags flags, AsyncCallback callback, object asyncState)
        {
            if (connectState == ConnectState.Completed)
            {
                // Buffered leftovers must be delivered before any new socket read, or bytes would
                // arrive out of order. The callback runs synchronously on this thread.
                if (receiveBuffer.A() > 0)
                {
                    userBuffer = buffer;
                    userOffset = offset;
                    userSize = size;
                    IAsyncResult result = new ProxyAsyncResult(callback, asyncState);
                    callback.Invoke(result);
                    return result;
                }
                else
                {
                    // The result of BeginReceive is returned, so the caller can end or wait on the
                    // read.
                    return BeginReceive(buffer, offset, size, flags, callback, asyncState);
                }
            }
            else
            {
                // The error is also stored, so later EndConnectProxy and ReadFromBuffer calls keep
                // throwing it.
                error = new Exception(Localization.StringTable.GetString306());
                throw error;
            }
            return null;
        }
        #endregion

        /// <summary>
        /// Sets state of the object when complete
        /// </summary>    
        /// <param name="exception">Exception</param>    
        /// <param name="result">IAsyncResult interface result</param>    
        protected void OnError(Exception exception, IAsyncResult result)
        {
            // This is the single completion point for success, where exception is null, and for
            // failure. After this, the receive and send callbacks pass through to the caller.
            connectState = ConnectState.Completed;
            error = exception;
            if (connectCallback != null)
            {
                connectCallback.Invoke(result);
            }
        }
        #endregion
    }
}
