using System;
using System.Runtime.Remoting.Lifetime;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;
using System.Web;
using System.Text;
using System.Xml.XPath;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Web.Hosting;

namespace SecureSockets
{
    /// <summary>
    /// Created once. Its first creation reads the runtime registry entries, or writes them if they
    /// are missing. Writing under LocalMachine needs administrative rights.
    /// </summary>
    class RuntimeRegistryInfo
    {
        static RuntimeRegistryInfo instance;

        internal static RuntimeRegistryInfo GetInstance()
        {
            if (instance == null)
            {
                instance = new RuntimeRegistryInfo();
                instance.RegisterRuntimeVersion();

            }
            return instance;
        }

        /// <summary>
        /// Any failure, such as a missing key or denied access, is swallowed, and the result is
        /// then null. GetInstance ignores the result.
        /// </summary>
        string RegisterRuntimeVersion()
        {
            RegistryKey pSubKey1 = null, pSubKey2 = null, pSubKey3 = null;
            string szReturn = null;

            try
            {
                string szVer = FileVersionInfo.GetVersionInfo(typeof(HttpRuntime).Module.FullyQualifiedName).FileVersion;
                string szRegKeyName = Localization.StringTable.GetString64() + szVer;
                // For a version outside the GetString65 prefix, the last dotted part is replaced.
                // With "4.0.30319.1", the key name keeps "4.0.30319." and GetString2 follows it.
                if (!szVer.StartsWith(Localization.StringTable.GetString65()))
                {
                    szRegKeyName = szRegKeyName.Substring(0, szRegKeyName.LastIndexOf('.') + 1) + Localization.StringTable.GetString2();
                }
                pSubKey2 = Registry.LocalMachine.OpenSubKey(szRegKeyName);
                if (pSubKey2 != null)
                {
                    szReturn = (string)pSubKey2.GetValue(Localization.StringTable.GetString66());
                }
                else
                {
                    pSubKey1 = Registry.LocalMachine.OpenSubKey(Localization.StringTable.GetString67());
                    if (pSubKey1 == null)
                    {
                        pSubKey1 = Registry.LocalMachine.CreateSubKey(Localization.StringTable.GetString67());
                        pSubKey1.SetValue(Localization.StringTable.GetString68(), szVer);
                    }

                    // This is the version without its last part, so "4.0.30319.1" becomes
                    // "4.0.30319".
                    string szMajorVer = Localization.StringTable.GetString69() + szVer.Substring(0, szVer.LastIndexOf('.'));
                    pSubKey3 = Registry.LocalMachine.OpenSubKey(Localization.StringTable.GetString70());
                    // If the key at GetString70 is absent, pSubKey3 is null. The exception this
                    // throws is swallowed, and nothing is written.
                    string szInstallPath = (string)pSubKey3.GetValue(Localization.StringTable.GetString71());
                    // The trailing GetString40 is dropped so that it appears only once when it is
                    // added back before szMajorVer.
                    if (szInstallPath.EndsWith(Localization.StringTable.GetString40()))
                    {
                        szInstallPath = szInstallPath.Substring(0, szInstallPath.Length - 1);
                    }

                    pSubKey2 = Registry.LocalMachine.CreateSubKey(szRegKeyName);
                    szReturn = szInstallPath + Localization.StringTable.GetString40() + szMajorVer;
                    pSubKey2.SetValue(Localization.StringTable.GetString66(), szReturn);
                    pSubKey2.SetValue(Localization.StringTable.GetString72(), szReturn + Localization.StringTable.GetString73());
                }

            }
            catch
            {
            }
            finally
            {
                if (pSubKey2 != null)
                {
                    pSubKey2.Close();
                }
                if (pSubKey1 != null)
                {
                    pSubKey1.Close();
                }
                if (pSubKey3 != null)
                {
                    pSubKey3.Close();
                }
            }
            return szReturn;
        }
    }

    class HostedAppDomain : MarshalByRefObject
    {
        internal AppDomain HostDomain;
        internal HostedAppDomain ParentHost;

        ~HostedAppDomain()
        {
            HostDomain = null;
        }

        /// <summary>
        /// This must run before CreateApplicationHost so that the registry entries it depends on
        /// exist. Copying the executing assembly into physicalDir plus subDir lets the new domain
        /// load the type HostedAppDomain.
        /// </summary>
        internal static HostedAppDomain CreateHost(string virtualDir, string physicalDir, string subDir, string reserved)
        {
            RuntimeRegistryInfo.GetInstance();
            // interesting stuff copy our dll to the project directory so our dll will be loaded to the web!!!
            Type pType = typeof(HostedAppDomain);
            if (!physicalDir.EndsWith(Localization.StringTable.GetString40()))
            {
                physicalDir += Localization.StringTable.GetString40();
            }
            // A non-empty subDir is given a trailing GetString35. Any GetString40 in it counts as
            // GetString35 for this test.
            if (subDir.Length > 0 && !subDir.Replace(Localization.StringTable.GetString40(), Localization.StringTable.GetString35()).EndsWith(Localization.StringTable.GetString35()))
            {
                subDir += Localization.StringTable.GetString35();
            }
            string prDestName = Assembly.GetExecutingAssembly().Location;
            HostedAppDomain temp;

            try
            {
                if (!Directory.Exists(physicalDir + subDir))
                {
                    Directory.CreateDirectory(physicalDir + subDir);
                }
                string tempStr = Path.GetFileName(prDestName);
                // The copy overwrites an existing file. A failure, such as the file being in use
                // by a running domain, is ignored.
                File.Copy(prDestName, physicalDir + subDir.Replace('/', '\\') + tempStr, true);
            }
            catch
            {
            }
            temp = ApplicationHost.CreateApplicationHost(pType, virtualDir, physicalDir) as HostedAppDomain;
            if (temp != null)
            {
                // The call goes through the proxy and runs inside the new domain, so HostDomain
                // records that domain and not the caller's.
                temp.CaptureDomain();
            }
            return temp;
        }

        /// <summary>
        /// A null lease never expires, so the proxy stays usable however long it sits idle between
        /// requests.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        internal void CaptureDomain()
        {
            HostDomain = System.AppDomain.CurrentDomain;
        }

        /// <summary>
        /// The caller reads the result by position: response headers, then status code, then status
        /// description.
        /// </summary>
        public object[] ProcessRequest(string remoteAddress, long remotePort, string verb, string filePath, string pathInfo, string queryString, string httpVersion, string appPath, SolvaFen.Server.WebHeaders headers, 
            Stream body, long bodyLength, EndPoint responseEndPoint)
        {
            HostedWorkerRequest temp = new HostedWorkerRequest(remoteAddress, remotePort, verb, filePath, pathInfo, queryString, httpVersion, appPath, headers, body, bodyLength, responseEndPoint);
            HttpRuntime.ProcessRequest(temp);
            object[] temp2 = {temp.ResponseHeaders, temp.StatusCode, temp.StatusDescription};
            temp = null;
            return temp2;
        }
    }

    /// <summary>
    /// Feeds one request to ASP.NET from values the server has already parsed. The response body
    /// goes to a socket that is opened on the first write.
    /// </summary>
    class HostedWorkerRequest : System.Web.Hosting.SimpleWorkerRequest
    {
        internal string RemoteAddress = Localization.StringTable.GetString74();
        internal string HttpVerb;
        internal string FilePath;
        internal string QueryString;
        internal string AppPath;
        internal string HttpVersionText;
        internal string PathInfo;
        internal string StatusDescription;
        internal int StatusCode;
        internal long RemainingBodyLength;
        internal SolvaFen.Server.WebHeaders RequestHeaders;
        internal string[][] UnknownHeaders;
        internal long RemotePort = 1234;
        internal SolvaFen.Server.WebHeaders ResponseHeaders;
        internal Stream BodyStream;
        internal EndPoint RemoteEndPoint;
        internal Socket ResponseSocket;

        internal HostedWorkerRequest(string remoteAddress, long remotePort, string verb, string filePath, string pathInfo, string queryString, string httpVersion, string appPath, SolvaFen.Server.WebHeaders headers,
            Stream body, long bodyLength, EndPoint responseEndPoint)
            : base(String.Empty, String.Empty, TextWriter.Null)
        {
            RemoteAddress = remoteAddress;
            RemotePort = remotePort;
            HttpVerb = verb;
            FilePath = filePath;
            QueryString = queryString;
            AppPath = appPath;
            HttpVersionText = httpVersion;
            PathInfo = pathInfo;
            RemainingBodyLength = bodyLength;
            RemoteEndPoint = responseEndPoint;
            CopyHeaders(headers);

            BodyStream = body;
            ResponseHeaders = new SolvaFen.Server.WebHeaders();
        }

        /// <summary>
        /// This empties source of every known header. Known headers are moved one at a time,
        /// including repeats, and whatever is left becomes UnknownHeaders.
        /// </summary>
        void CopyHeaders(SolvaFen.Server.WebHeaders source)
        {
            // copy all known headers
            RequestHeaders = new SolvaFen.Server.WebHeaders();

            int index = 0;
            string headerName = Localization.StringTable.GetString27();
            do
            {
                try
                {
                    headerName = HttpWorkerRequest.GetKnownRequestHeaderName(index);
                }
                catch (Exception)
                {
                    headerName = Localization.StringTable.GetString27();
                }

                if (headerName != null && headerName != Localization.StringTable.GetString27())
                {
                    while (source.Contains(headerName))
                    {
                        SolvaFen.Server.WebHeader temp = source[headerName];
                        RequestHeaders.Add(temp);
                        source.Remove(temp);
                    }
                }
                index++;
            } while (index < 40 && (headerName != null && headerName != Localization.StringTable.GetString27()));

            // loop through all and add unknown headers
            UnknownHeaders = new string[source.Count][];
            index = 0;
            for (; index < source.Count; index++)
            {
                UnknownHeaders[index] = new string[2];
                UnknownHeaders[index][0] = source[index].Name;
                UnknownHeaders[index][1] = source[index].Value;
                // Unknown headers also go into RequestHeaders so that GetUnknownRequestHeader can
                // find them.
                RequestHeaders.Add(source[index].Name, source[index].Value);
            }
        }

        string TranslatePath(string virtualPath)
        {

            // The first character of virtualPath is dropped. An empty virtualPath throws
            // ArgumentOutOfRangeException.
            string path = AppPath + virtualPath.Substring(1).Replace('/', '\\');
            // A single Replace can leave a new doubled sequence behind, so the loop repeats until
            // none is left.
            while (path.IndexOf(Localization.StringTable.GetString75()) >= 0)
            {
                path = path.Replace(Localization.StringTable.GetString75(), Localization.StringTable.GetString40());
            }
            // Paths that resolve outside AppPath end the request with status 400.
            if (!IsInsideAppPath(path))
            {
                throw new HttpException(400, "Bad Request");
            }
            return path;
        }

        /// <summary>
        /// GetFullPath resolves "..", so "site\..\other" is judged by where it really lands. The
        /// prefix test adds a trailing "\", so with root "C:\site" the path "C:\site2\a" does not
        /// count. The root itself is accepted, and an empty AppPath means the current directory.
        /// </summary>
        private bool IsInsideAppPath(string path)
        {
            string root = Path.GetFullPath(String.IsNullOrEmpty(AppPath) ? "." : AppPath);
            string full = Path.GetFullPath(String.IsNullOrEmpty(path) ? "." : path);
            string rootTrimmed = root.TrimEnd('\\', '/');
            if (String.Equals(full.TrimEnd('\\', '/'), rootTrimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return full.StartsWith(rootTrimmed + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public override String GetFilePath()
        {
            return FilePath;
        }

        public override String GetFilePathTranslated()
        {
            return TranslatePath(FilePath);
        }

        public override String GetHttpVersion()
        {
            return HttpVersionText;
        }
        public override String GetPathInfo()
        {
            return PathInfo;
        }

        public override String MapPath(String path)
        {
            return TranslatePath(path);
        }

        public override String GetAppPathTranslated()
        {
            // this is our root directory of the website we are running as
            return AppPath;
        }

        public override String GetUriPath()
        {
            return FilePath;
        }

        public override String GetQueryString()
        {
            return QueryString;
        }

        public override byte[] GetQueryStringRawBytes()
        {
            // An empty query gives null, not an empty array. Characters outside ASCII become "?".
            if (QueryString.Length > 0)
            {
                return Encoding.ASCII.GetBytes(QueryString);
            }
            return null;
        }

        public override String GetRawUrl()
        {
            string temp = FilePath;

            if (PathInfo.Length > 0)
            {
                temp += PathInfo;
            }

            if (QueryString.Length > 0)
            {
                temp = temp + Localization.StringTable.GetString76() + QueryString;
            }

            return temp;
        }

        public override String GetHttpVerbName()
        {
            return HttpVerb;
        }

        public override String GetServerVariable(String name)
        {
            string temp = String.Empty;

            if (name == Localization.StringTable.GetString77())
            {
                temp = Localization.StringTable.GetString27();
            }
            else if (name == Localization.StringTable.GetString78())
            {
                temp = Localization.StringTable.GetString80();
            }
            else if (name == Localization.StringTable.GetString79())
            {
                temp = Localization.StringTable.GetString81();
            }

            return temp;
        }

        /// <summary>
        /// Reads at most 16384 bytes. RemainingBodyLength shrinks by the amount read, so
        /// IsEntireEntityBodyIsPreloaded and ReadEntityBody carry on from that point.
        /// </summary>
        public override byte[] GetPreloadedEntityBody()
        {
            if (BodyStream != null)
            {
                long tempbl = RemainingBodyLength;
                if (tempbl > 16384)
                {
                    tempbl = 16384;
                }

                byte[] pTemp1 = new byte[tempbl];
                int temp = BodyStream.Read(pTemp1, 0, (int)tempbl);
                if (temp > 0)
                {
                    RemainingBodyLength -= temp;
                }
                if (temp < tempbl)
                {
                    Array.Resize(ref pTemp1, Math.Max(temp, 0));
                }

                return pTemp1;
            }
            return null;
        }

        public override bool IsEntireEntityBodyIsPreloaded()
        {
            if (BodyStream != null && RemainingBodyLength > 0)
            {
                return false;
            }
            return true;
        }

        public override int ReadEntityBody(byte[] buffer, int size)
        {
            if (BodyStream != null)
            {
                int temp = BodyStream.Read(buffer, 0, size);
                if (temp > 0)
                {
                    RemainingBodyLength -= temp;
                }
                return temp;
            }
            else
            {
                return 0;
            }
        }

        public override void SendStatus(int statusCode, String statusDescription)
        {
            StatusCode = statusCode;
            StatusDescription = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, String value)
        {
            string HeaderName = HttpWorkerRequest.GetKnownResponseHeaderName(index);
            ResponseHeaders.Update(HeaderName, value);
        }

        public override void SendUnknownResponseHeader(String name, String value)
        {
            ResponseHeaders.Update(name, value);
        }

        public override String GetKnownRequestHeader(int index)
        {
            string HeaderName = HttpWorkerRequest.GetKnownRequestHeaderName(index);
            String HeaderValue = GetUnknownRequestHeader(HeaderName);
            return HeaderValue;
        }

        public override String GetUnknownRequestHeader(String HeaderName)
        {
            // For this one header name the lookup always answers GetString27, whatever the request
            // carried.
            if (HeaderName.ToLower() == Localization.StringTable.GetString82())
            {
                return Localization.StringTable.GetString27();
            }

            if (RequestHeaders != null)
            {
                SolvaFen.Server.WebHeader temp2 = RequestHeaders[HeaderName];
                if (temp2 != null)
                {
                    return temp2.Value;
                }
            }
            return Localization.StringTable.GetString27();
        }

        public override String[][] GetUnknownRequestHeaders()
        {
            return UnknownHeaders;
        }

        public override void FlushResponse(bool finalFlush)
        {
            // Closing on the final flush means a later write opens a new connection to
            // RemoteEndPoint.
            if (finalFlush && ResponseSocket != null)
            {
                try
                {
                    ResponseSocket.Close();
                }
                catch (Exception)
                {
                }

                ResponseSocket = null;
            }
            base.FlushResponse(finalFlush);
        }

        /// <summary>
        /// Connects on the first write, over IPv4 only. Any send or connect error is dropped
        /// silently, so lost output is not reported to ASP.NET.
        /// </summary>
        public override void SendResponseFromMemory(byte[] data, int length)
        {
            try
            {
                if (ResponseSocket == null)
                {
                    ResponseSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                    ResponseSocket.Connect(RemoteEndPoint);
                }

                ResponseSocket.Send(data, length, SocketFlags.None);
            }
            catch (Exception)
            {
            }
        }

        public override void SendResponseFromFile(String filename, long offset, long length)
        {
            if (length == 0)
            {
                return;
            }

            FileStream pTemp1 = null;
            try
            {
                pTemp1 = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
                SendFileRange(pTemp1, offset, length);
            }
            finally
            {
                if (pTemp1 != null)
                {
                    pTemp1.Close();
                }
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            if (length == 0)
            {
                return;
            }

            FileStream pTemp1 = null;
            try
            {
                // ownsHandle is false, so closing the stream leaves the caller's handle open.
                pTemp1 = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read);
                SendFileRange(pTemp1, offset, length);
            }
            finally
            {
                if (pTemp1 != null)
                {
                    pTemp1.Close();
                }
            }
        }

        /// <summary>
        /// Sends in chunks of at most 65535 bytes and stops early at end of file. A length of
        /// 150000 goes out as 65535, 65535 and 18930. The stream position is put back afterwards.
        /// </summary>
        void SendFileRange(FileStream stream, long offset, long length)
        {
            byte[] buffer = new byte[65535];
            int nread;
            long pos = stream.Position;
            stream.Position = offset;
            long max = buffer.Length;
            while (max > 0 && length > 0)
            {
                if (max > length)
                {
                    max = length;
                }
                nread = stream.Read(buffer, 0, (int)max);
                if (nread > 0)
                {
                    SendResponseFromMemory(buffer, nread);
                    length -= nread;
                }
                else
                {
                    max = 0;
                }
            }

            // restore original position
            stream.Position = pos;
        }

        public override bool HeadersSent()
        {
            return false;
        }

        /// <summary>
        /// Always reports a connected client, so ASP.NET never stops a response early.
        /// </summary>
        public override bool IsClientConnected()
        {
            return true;
        }

        public override void CloseConnection()
        {
        }

        public override String GetLocalAddress()
        {
            return Localization.StringTable.GetString74();
        }

        public override int GetLocalPort()
        {
            return 80;
        }

        public override String GetRemoteAddress()
        {
            return RemoteAddress;
        }

        public override int GetRemotePort()
        {
            return (int)RemotePort;
        }
    }
}
