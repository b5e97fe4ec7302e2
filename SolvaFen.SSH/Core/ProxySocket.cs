using System;
using System.Net;
using System.Net.Sockets;

namespace Core
{
#if !SOLVAFEN_SSH // unused blocks of a type that this component does not have
	internal struct TripleBlocks
	{
		public C First;

		public C Second;

		public C Third;
	}
	
	internal struct QuadBlocksA
	{
		public C First;

		public C Second;

		public C Third;

		public C Fourth;
	}
	
	internal struct QuadBlocksB
	{
		public C First;

		public C Second;

		public C Third;

		public C Fourth;
	}

	internal struct QuadBlocksC
	{
		public C First;

		public C Second;

		public C Third;

		public C Fourth;
	}
#endif

	internal class ProxySocket : Socket
	{	
		internal ProxySocket() : this(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
		{}

		internal	           ProxyType ProxyKind = ProxyType.None;  
		internal     string    ProxyHost = "";            
		internal        int    ProxyPort = 1080;
		internal     string    ProxyUser = "";          
		internal     string    ProxyPassword = "";  

		private             ConnectionState currentState = ConnectionState.Idle;        
		private               SshBuffer responseBuffer = new SshBuffer();
		private       Exception error = null;
		
		private AsyncCallback   connectCallback = null;
		private       Object connectState = null;
		
		private           IPEndPoint targetEndPoint = null;
		
		private               string targetHost = "";          
		private                  int targetPort = 0;          
		private               byte[] receiveBuffer =  new byte[32800];
		private                byte[] userBuffer = null;
		private                  int userOffset = 0;          
		private                  int userSize = 0;	

		private        AsyncCallback receiveCallback = null;
		private        AsyncCallback sendCallback = null;
		private                  int contentLength = 0;

		internal ProxySocket(AddressFamily family, SocketType socketType, ProtocolType protocol) : base(family, socketType, protocol)
		{}

		internal System.IAsyncResult    BeginProxyConnect   (string             host, int             port, AsyncCallback    callback, Object             state)
		{
			targetEndPoint = null;

			targetHost = host;
			targetPort = port;

            if (ProxyKind == ProxyType.None || ProxyKind == ProxyType.Socks4)
            {
                bool isIPv4 = true;
                char[]chars = host.ToCharArray();
                for (int index = 0; index < chars.Length && isIPv4; index++)
                {
                    if ((chars[index] < '0' || chars[index] > '9') && chars[index] != '.')
                        isIPv4 = false;
                }
                if (isIPv4)
                    targetEndPoint = new IPEndPoint(IPAddress.Parse(host), targetPort);

                else
                {
                    char[]upperChars = host.ToUpper().ToCharArray();
                    bool isIPv6 = true;
                    for (int index = 0; index < upperChars.Length && isIPv6; index++)
					{
                        if ((upperChars[index] < '0' || upperChars[index] > '9') && (upperChars[index] < 'A' || upperChars[index] > 'F') && upperChars[index] != ':' && upperChars[index] != '%')
                            isIPv6 = false;
                    }
                    if (isIPv6 && host.IndexOf(':') >= 0)
                        targetEndPoint = new IPEndPoint(IPAddress.Parse(host), targetPort);
                    else
					{
                        IPAddress[] addresses = Dns.GetHostEntry(targetHost).AddressList;
                        IPAddress address = addresses[0];
                        if (ProxyKind == ProxyType.Socks4)
                            address = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork) ?? address;
                        targetEndPoint = new IPEndPoint(address, targetPort);
                    }
                }
            }
			System.IAsyncResult result = null;
			if (ProxyKind == ProxyType.None)
			{
				currentState = ConnectionState.Closed;
				try
				{
					result = BeginConnect(targetEndPoint, callback, state);
				}
                catch (Exception ex)
                { error = ex; throw; }
			}
			else
			{
				IPEndPoint proxyEndPoint;
				bool isIPv4 = true;
				char[]chars = ProxyHost.ToCharArray();
				for (int index = 0; index < chars.Length && isIPv4; index++)
				{
					if ((chars[index] < '0' || chars[index] > '9') && chars[index] != '.')
						isIPv4 = false;
				}
				if (isIPv4)
					proxyEndPoint = new IPEndPoint(IPAddress.Parse(ProxyHost), ProxyPort);
				else
				{
                    char[]upperChars = ProxyHost.ToUpper().ToCharArray();
                    bool isIPv6 = true;
                    for (int index = 0; index < upperChars.Length && isIPv6; index++)
                    {
                        if ((upperChars[index] < '0' || upperChars[index] > '9') && (upperChars[index] < 'A' || upperChars[index] > 'F') && upperChars[index] != ':' && upperChars[index] != '%')
						isIPv6 = false;
                    }
					if (isIPv6 && ProxyHost.IndexOf(':') >= 0)
						proxyEndPoint = new IPEndPoint(IPAddress.Parse(ProxyHost), ProxyPort);
					else
					{
                        System.Net.IPAddress address = Dns.GetHostEntry(ProxyHost).AddressList[0];
                        proxyEndPoint = new IPEndPoint(address, ProxyPort);
                    }
				}
				connectCallback = callback;
				connectState = state;
				currentState = ConnectionState.Connecting;
				
				try
				{
                    result = BeginConnect(proxyEndPoint, new AsyncCallback(this.OnProxyConnected), state);
                }
                catch (Exception ex)
                { error = ex; throw; }
            }
            return result;
		}     

        internal void    EndProxyConnect(IAsyncResult result)
		{
			if (ProxyKind == ProxyType.None)
				EndConnect(result);
			else if (error != null)
				throw error;
		} 

        internal void    OnProxyConnected(IAsyncResult result)
		{
			try
			{
                EndConnect(result);
            }
			catch (Exception ex)
			{
				CompleteWithError(ex, result);
				return;
			}
            currentState = ConnectionState.Connecting;
			string request = "";
			byte[] packet = null;
            switch (ProxyKind)
			{
                case ProxyType.Socks4:
                case ProxyType.Socks4a:
                    if (currentState == ConnectionState.Connecting)
					{
                        if (ProxyKind == ProxyType.Socks4)
                            packet = new byte[9 + ProxyUser.Length];
                        else
                            packet = new byte[10 + ProxyUser.Length + targetHost.Length];

                        packet[0] = 4;
                        packet[1] = 1;
						packet[2] = (byte)(targetPort/256);
						packet[3] = (byte)(targetPort%256);
                        if (ProxyKind == ProxyType.Socks4)
                        {
                            byte[] addressBytes = targetEndPoint.Address.GetAddressBytes();
                            Array.Copy(addressBytes, 0, packet, 4, 4);
                        }
                        else
						{
                            packet[4] = 0;
                            packet[5] = 0;
                            packet[6] = 0;
                            packet[7] = 1;
                        }

                        if (ProxyUser.Length > 0)
                            System.Text.Encoding.ASCII.GetBytes(ProxyUser, 0, ProxyUser.Length, packet, 8);
                        if (ProxyKind == ProxyType.Socks4a)
						{
                            System.Text.Encoding.ASCII.GetBytes(targetHost, 0, targetHost.Length, packet, ProxyUser.Length + 9);
                        }
                    }
                    break;
                case ProxyType.Socks5:
                    packet = new byte[7];
                    packet[0] = 5;
                    packet[1] = 5;
                    packet[2] = 0;
                    packet[3] = 1;
                    packet[4] = 2;
                    packet[5] = 3;
                    packet[6] = 128;
                    break;
                case ProxyType.Http:
                    request = "CONNECT ";
                    request += targetHost;
                    request += ":";
                    request += targetPort.ToString();
                    request += " HTTP/1.0\r\n";
                    if (ProxyUser.Length > 0 || ProxyPassword.Length > 0)
                    {
                        request += "Proxy-Authorization: Basic ";
                        request += Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(ProxyUser + ":" + ProxyPassword));
                        request += "\r\n";
                    }
                    request += "\r\n";
                    packet = System.Text.Encoding.ASCII.GetBytes(request);
                    break;
                case ProxyType.HttpNtlm:
                    if (currentState == ConnectionState.Connecting)
                    {
                        request = "CONNECT ";
                        request += targetHost;
                        request += ":";
                        request += targetPort.ToString();
                        request += " HTTP/1.0\r\n";
                        request += "Host: ";
                        request += targetHost;
                        request += "\r\n";

                        if (ProxyUser.Length > 0 || ProxyPassword.Length > 0)
                        {
							NtlmNegotiateBuilder	negotiate = new NtlmNegotiateBuilder();
							string token = negotiate.BuildMessage("", "");
                            request += "Proxy-Authorization: NTLM ";
                            request += token;
                            request += "\r\n";
                        }
                        request += "Proxy-Connection: Keep-Alive\r\n";
                        request += "\r\n";
                        packet = System.Text.Encoding.ASCII.GetBytes(request);
                        currentState = ConnectionState.Authenticating;
                    }
                    break;
                case ProxyType.Direct:
                    CompleteWithError(null, result);
                    return;
            }
            if (packet != null)
                BeginSend(packet, 0, packet.Length, SocketFlags.None, new AsyncCallback(this.OnProxySent), this);
            BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(this.OnProxyReceived), this);
        } 

        internal void    OnProxyReceived(IAsyncResult result)
		{
            if (ConnectionState.Closed == currentState)
            {
                if (receiveCallback != null)
                    receiveCallback(result);
            }
            else
			{
				int received = 0;
				try
				{
					received = EndReceive(result);
					if (received == 0)
					{
						Close();
                        throw new SocketException(10054);
                    }
				}
				catch (Exception ex)
				{
					CompleteWithError(ex, result);
					return;
				}

                responseBuffer.WriteRange(ref receiveBuffer, 0, received);
                byte[] packet = null;
                try
				{
					switch (ProxyKind)
					{
						case ProxyType.Http:
							string line = responseBuffer.ReadLine();
							if (line.Substring(0, 4).CompareTo("HTTP") == 0)
							{
								if (line.Substring(9, 3).CompareTo("200") == 0)
								{
									while (responseBuffer.ReadLine() != "")
									{}
                                    CompleteWithError(null, result);
                                }
                                else
                                    throw new Exception("Invalid response received from proxy server.");
                            }
                            else
                                throw new Exception("Remote server returned invalid response.");
                            break;
                        case ProxyType.HttpNtlm:
                            line = responseBuffer.ReadLine();
                            if (line.Substring(0, 4).CompareTo("HTTP") == 0)
							{
								if (line.Substring(9, 3).CompareTo("200") == 0)
								{
									while (responseBuffer.ReadLine() != "")
									{}
									CompleteWithError(null, result);
                                }
								else if (line.Substring(9, 3).CompareTo("407") == 0)
								{
									if (currentState == ConnectionState.Authenticating)
									{
										do
										{
											line = responseBuffer.ReadLine();
											if (line != "")
											{
                                                if (line.Length > 15 && line.ToLower().Substring(0, 15).CompareTo("content-length:") == 0)
												{
                                                    line = line.Substring(15, line.Length - 15).Trim();
                                                    contentLength = Convert.ToInt32(line, 10);
                                                }
												else if (line.Length > 19 && line.ToLower().Substring(0, 19).CompareTo("proxy-authenticate:") == 0)
												{
                                                    line = line.Substring(19, line.Length - 19);
													while (line[0] == ' ')
                                                        line = line.Remove(0, 1);
													if (line.Substring(0, 4).CompareTo("NTLM") == 0)
													{
                                                        if (line.Length < 5)
                                                            throw new Exception("Invalid response received from proxy server.");
                                                        line = line.Remove(0, 4);
														while (line[0] == ' ')
                                                            line = line.Remove(0, 1);

														byte[] serverChallenge = new byte[8];
														NtlmChallengeParser	parser = new NtlmChallengeParser();
														bool unicode = parser.ParseChallenge(line, ref serverChallenge);
                                                        string userName = ProxyUser;
                                                        string domain = "";
                                                        string workstation = System.Net.Dns.GetHostName(); 
                                                        int separator = ProxyUser.IndexOf('\\');
														if (ProxyUser.IndexOf('\\') != -1)
														{
                                                            userName = ProxyUser.Substring(separator + 1);
                                                            domain = ProxyUser.Substring(0, separator);
                                                        }
                                                        NtlmAuthenticateBuilder authenticate = new NtlmAuthenticateBuilder();
														string token = authenticate.BuildAuthenticateMessage(domain, workstation, userName, ProxyPassword, serverChallenge, unicode);

                                                        string request = "CONNECT ";
                                                        request += targetHost;
                                                        request += ":";
                                                        request += targetPort.ToString();
                                                        request += " HTTP/1.0\r\n";
                                                        request += "Host: ";
                                                        request += targetHost;
                                                        request += "\r\n";
                                                        request += "Proxy-Connection: Keep-Alive\r\n";
                                                        request += "Proxy-Authorization: NTLM ";
                                                        request += token;
                                                        request += "\r\n\r\n";
                                                        packet = System.Text.Encoding.ASCII.GetBytes(request);
                                                    }
                                                }
                                            }
                                        } while (line != "");
                                        responseBuffer.Skip(contentLength);
                                    }
                                }
                                else
                                    throw new Exception("Invalid response received from proxy server.");
                            }
                            else
                                throw new Exception("Remote server returned invalid response.");
                            break;
                        case ProxyType.Socks4:
                        case ProxyType.Socks4a:
							received = 0;
							try
							{
								responseBuffer.ReadByte();
								received = responseBuffer.ReadByte();
								if (received != 90)
									throw new Exception("");
							}
							catch (Exception)
							{
								CompleteWithError(new Exception("Proxy server rejected supplied login credentials."), result);
                                return;
                            }
                            // what follows the 8-byte reply is the server's
                            responseBuffer.Skip(6);
                            CompleteWithError(null, result);
                            break;
                        case ProxyType.Socks5:
                            if (currentState == ConnectionState.Connecting)
                            {
                                responseBuffer.ReadByte();
                                received = responseBuffer.ReadByte();
                                if (received != 0 && received != 2)
								{
                                    CompleteWithError(new Exception("Proxy server has closed the connection."), result);
                                    return;
                                }
                                if (received == 0)
								{
                                    packet = new byte[7 + targetHost.Length];
                                    packet[0] = 5;
                                    packet[1] = 1;
                                    packet[2] = 0;
                                    packet[3] = 3;
                                    packet[4] = (byte)targetHost.Length;
                                    System.Text.Encoding.ASCII.GetBytes(targetHost, 0, targetHost.Length, packet, 5);
                                    packet[5 + targetHost.Length] = (byte)(targetPort / 256);
                                    packet[6 + targetHost.Length] = (byte)(targetPort % 256);
                                    currentState = ConnectionState.Negotiating;
                                    break;
                                }
                                if (received == 2)
								{
                                    packet = new byte[3 + ProxyUser.Length + ProxyPassword.Length];
                                    packet[0] = 1;
                                    packet[1] = (byte)ProxyUser.Length;
                                    System.Text.Encoding.ASCII.GetBytes(ProxyUser, 0, ProxyUser.Length, packet, 2);
                                    packet[2 + ProxyUser.Length] = (byte)ProxyPassword.Length;
                                    System.Text.Encoding.ASCII.GetBytes(ProxyPassword, 0, ProxyPassword.Length, packet, 3 + ProxyUser.Length);
                                    currentState = ConnectionState.Authenticating;
                                    break;
                                }
                            }
                            if (currentState == ConnectionState.Authenticating)
                            {
                                responseBuffer.ReadByte();
                                received = responseBuffer.ReadByte();
                                if (received != 0)
								{
									CompleteWithError(new Exception("Proxy server rejected supplied login credentials."), result);
                                    return;
                                }
                                packet = new byte[7 + targetHost.Length];
                                packet[0] = 5;
                                packet[1] = 1;
                                packet[2] = 0;
                                packet[3] = 3;
                                packet[4] = (byte)targetHost.Length;
                                System.Text.Encoding.ASCII.GetBytes(targetHost, 0, targetHost.Length, packet, 5);
                                packet[5 + targetHost.Length] = (byte)(targetPort / 256);
                                packet[6 + targetHost.Length] = (byte)(targetPort % 256);
                                currentState = ConnectionState.Negotiating;
                            }
                            else
							{
                                if (currentState == ConnectionState.Negotiating)
								{
                                    responseBuffer.ReadByte();
                                    received = responseBuffer.ReadByte();
									if (received != 0)
									{
                                        CompleteWithError(new Exception("Proxy server rejected supplied login credentials."), result);
                                        return;
                                    }
                                    // skip the bound address (IPv4, IPv6 or name) and port: what follows is the server's
                                    responseBuffer.ReadByte();
                                    received = responseBuffer.ReadByte();
                                    responseBuffer.Skip((received == 1 ? 4 : received == 4 ? 16 : responseBuffer.ReadByte()) + 2);
                                    CompleteWithError(null, result);
                                }
                                return;
                            }
                            break;
                    }
                }
				catch (Exception ex)
				{
					CompleteWithError(ex, result);
					return;
				}

                if (packet != null)
				{
                    BeginSend(packet, 0, packet.Length, SocketFlags.None, new AsyncCallback(this.OnProxySent), this);
                    BeginReceive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None, new AsyncCallback(this.OnProxyReceived), this);
                }
			}
		} 

        internal void   OnProxySent(IAsyncResult result)
		{
			if (currentState == ConnectionState.Closed)
			{
                if (sendCallback != null)
                    sendCallback(result);
                return;
            }
			try
			{
                EndSend(result);
            }
			catch (Exception ex)
			{
				CompleteWithError(ex, result);
            }
        } 

        internal int    ReceiveBuffered(IAsyncResult result)
		{
			if (error != null)
				throw error;
            if (responseBuffer.Available() > 0)
            {
                int count = responseBuffer.Available();
                if (count > userSize)
                    count = userSize;
                Array.Copy(responseBuffer.Data, responseBuffer.Start, userBuffer, userOffset, count);
                responseBuffer.Skip(count);
                return count;
            }
            else
                return EndReceive(result);
        } 

        internal System.IAsyncResult     BeginProxyReceive   (byte[]           buffer, int             offset, int             size, SocketFlags      flags, AsyncCallback    callback, Object           state)
		{
			if (currentState == ConnectionState.Closed)
			{
                if (responseBuffer.Available() > 0)
                {
                    userBuffer = buffer;
                    userOffset = offset;
                    userSize = size;
                    IAsyncResult pending = new AsyncResult(callback, state);
                    callback(pending);
                    return pending;
                }
                BeginReceive(buffer, offset, size, flags, callback, state);
                return null;
            }
			error = new Exception("Not connected to the server.");
			throw error;
		}     

        protected void CompleteWithError(Exception exception, IAsyncResult result)
		{
			currentState = ConnectionState.Closed;
			error = exception;
			if (connectCallback != null)
				connectCallback(result);
		}
	}
}
