/*
 * Downloads an XML manifest from a web service and turns its banner element into a downloaded
 * image and a clickable link. The request is keyed by an MD5 hash of the machine, domain and user
 * names. Initialize must run first: it builds the hash, adds it to the manifest URL and loads the
 * document. LoadManifestData then parses that document into the static dictionaries, which callers
 * read through copies or through key lookups. Share entries count each use, and SendShareCounts
 * reports the counts and sets them back to zero. Links are opened through the shell only when they
 * start with http, https or mailto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Net;
using System.Windows.Media.Imaging;
using ValteMex.FreeTools.Logging;
using System.Diagnostics;
using System.Windows.Media;
using System.Windows;
using System.IO;

namespace SSH
{
    public static class WebBug
    {
        #region Enum(s)
        /// <summary>
        /// WebImage exposes one of these values, and it always reports ImageRightOfText because
        /// nothing in it assigns the field.
        /// </summary>
        public enum TextRelation
        {
            ImageAboveText,
            ImageBelowText,
            ImageLeftOfText,
            ImageRightOfText,
            Overlay
        }

        #endregion

        #region Private Members(s)
        /// <summary>
        /// Becomes true only after a manifest has downloaded and parsed. Initialize returns early
        /// once it is set, and the public setter can also change it.
        /// </summary>
        static private bool _hasManifest = false;

        static private string _shareUrl = string.Empty;

        /// <summary>
        /// The userHash parameter has no value here; Initialize inserts the hash right after the
        /// equals sign.
        /// </summary>
        static private string _urlManifest =
            "http://www.freetools.example/embedded_in_products/ssh_tool/getManifest.aspx?userHash=";

        /// <summary>
        /// Lowercase hex MD5 of the current machine and user. Initialize fills it, and it is placed
        /// into every lowercase userhash= parameter read from the manifest.
        /// </summary>
        private static string _hash = string.Empty;
        /// <summary>
        /// Share entries by key, read by PerformShareAction and reported and reset by
        /// SendShareCounts.
        /// </summary>
        private static Dictionary<string, ShareAction> _shareActions =
            new Dictionary<string, ShareAction>();

        /// <summary>
        /// Banner images and links, keyed by the banner's name attribute. LoadManifestData
        /// overwrites any existing entry that has the same key.
        /// </summary>
        private static Dictionary<string, WebImage> _webImages = new Dictionary<string, WebImage>();
        private static Dictionary<string, WebAction> _webActions = new Dictionary<string, WebAction>();

        private static XmlDocument _manifestDocument;
        /// <summary>
        /// Held by Initialize, GetImage, both Perform methods and SendShareCounts. LoadManifestData
        /// and the copying properties do not take it.
        /// </summary>
        private static object _sync = new object();
        private static DateTime _lastShareSync = DateTime.MinValue;
        private static TimeSpan _shareSyncThreshold = TimeSpan.FromHours(12.0);

        #endregion

        #region Properties
        /// <summary>
        /// Text of the banner's leftcolor attribute, set by LoadManifestData. It stays null when
        /// the banner has no such attribute.
        /// </summary>
        public static string LeftColor { get; set; }

        #endregion

        #region Public Method(s)
        /// <summary>
        /// Returns true at once if a manifest is already loaded. Otherwise it computes the hash,
        /// puts it into the URL and downloads the manifest, all under the lock, so concurrent
        /// callers wait for one download.
        /// </summary>
        public static bool Initialize()
        {
            lock (_sync)
            {
                if (_hasManifest)
                {
                    return true;
                }

                _hash = CreateUserHash();
                // Replace keeps the parameter name and appends the 32-character hex hash right
                // after it.
                _urlManifest = _urlManifest.Replace("userHash=",
                    "userHash=" + _hash);

                GetManifestFile();
                // False when the request threw, returned a non-OK status, or the XML could not be
                // parsed.
                return _hasManifest;
            }

        }

        public static bool HasManifest
        {
            get { return _hasManifest; }
            set { _hasManifest = value; }
        }

        /// <summary>
        /// Each read builds a new dictionary, so callers can enumerate or change it without
        /// touching the static one; the WebAction objects in it are the same instances.
        /// </summary>
        public static Dictionary<string, WebAction> ActionItems
        {
            get 
            { 
                return new Dictionary<string, WebAction>(_webActions); 
            }
        }

        public static Dictionary<string, ShareAction> ShareItems
        {
            get 
            { 
                return new Dictionary<string, ShareAction>(_shareActions); 
            }
        }

        /// <summary>
        /// An unknown key returns null instead of throwing.
        /// </summary>
        public static WebImage GetImage(string key)
        {
            lock (_sync)
            {
                if (!_webImages.ContainsKey(key))
                {
                    return null;
                }

                return _webImages[key];
            }
        }

        public static void PerformWebAction(string key)
        {
            lock (_sync)
            {
                // Unknown keys are ignored, and the action runs while the static lock is held.
                if (_webActions.ContainsKey(key))
                {
                    _webActions[key].PerformAction();
                }
            }
        }

        public static void PerformShareAction(string key)
        {
            lock (_sync)
            {
                if (_shareActions.ContainsKey(key))
                {
                    _shareActions[key].PerformAction();
                }
            }
        }

        /// <summary>
        /// Sends the tool name, the hash and one keycount=n pair per share entry. For keys email
        /// and twitter with counts 3 and 0, the query ends &amp;emailcount=3&amp;twittercount=0.
        /// Each count is reset as it is added, whether or not the request later succeeds.
        /// </summary>
        public static void SendShareCounts()
        {
            lock (_sync)
            {
                string counts = "?ftool=user_import_tool"
                    + "&userhash=" + _hash;

                foreach (var item in _shareActions)
                {
                    counts += "&" + item.Value.CountString;
                    item.Value.ResetCount();
                }

                string url = _shareUrl + counts;

                SendWebRequest(url);

                // Set even when the request failed, because SendWebRequest swallows its errors.
                _lastShareSync = DateTime.Now;
            }

        }

        /// <summary>
        /// Returns the response, or null on any exception. An HTTP error status makes GetResponse
        /// throw a WebException, so that case also ends as null.
        /// </summary>
        private static HttpWebResponse SendWebRequest(string url)
        {
            HttpWebResponse rsp = null;

            try
            {
                // This sets the process-wide default proxy to the system proxy before every
                // request, which also affects any other WebRequest use in the process.
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                var req = (HttpWebRequest)WebRequest.Create(url);
                rsp = (HttpWebResponse)req.GetResponse();
                return rsp;
            }
            catch (Exception)
            {
            }

            return rsp;
        }

        private static void GetManifestFile()
        {
            try
            {
                HttpWebResponse rsp = SendWebRequest(_urlManifest);

                if (rsp == null || rsp.StatusCode != HttpStatusCode.OK)
                {
                    _hasManifest = false;
                    return;
                }

                // Copies the response into memory in 1 KB reads until Read returns 0.
                using (MemoryStream mem = new MemoryStream())
                {
                    using (Stream manStrm = rsp.GetResponseStream())
                    {
                        Byte[] buff = new Byte[1024];
                        int read = manStrm.Read(buff, 0, buff.Length);
                        while (read > 0)
                        {
                            mem.Write(buff, 0, read);
                            read = manStrm.Read(buff, 0, buff.Length);
                        }
                    }

                    // Rewinds so that XmlDocument.Load starts reading at the first byte.
                    mem.Seek(0, SeekOrigin.Begin);
                    _manifestDocument = new XmlDocument();
                    _manifestDocument.Load(mem);
                    // Reached only after Load succeeds, so a malformed document leaves the flag
                    // unchanged and is logged below.
                    _hasManifest = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }

        /// <summary>
        /// Call only after Initialize returned true. Without a downloaded document the field is
        /// null, and SelectSingleNode in the overload would throw.
        /// </summary>
        public static void LoadManifestData()
        {
            LoadManifestData(_manifestDocument);
        }

        public static void LoadManifestData(XmlDocument doc)
        {
            // Only the first banner element is used. If none exists, both constructors receive
            // null, build objects whose IsValid is false, and nothing is stored.
            XmlNode imgButton = doc.SelectSingleNode("/freetool/banners/banner");

            WebImage img = new WebImage(imgButton as XmlElement, _hash);
            if (img != null && img.IsValid)
            {
                _webImages[img.Key] = img;
            }

            WebAction action = new WebAction(imgButton as XmlElement, _hash);
            if (action != null && action.IsValid)
            {
                // The link is stored under the image's key, so one banner yields an image and a
                // link with the same name. A banner with an action but no name attribute stores
                // its link under an empty key.
                _webActions[img.Key] = action;
            }

            if (imgButton != null && imgButton.Attributes != null)
            {
                foreach (XmlAttribute att in imgButton.Attributes)
                {
                    // The attribute name is matched case-insensitively, and the value is read from
                    // the matching attribute.
                    if (att.Name.Trim().ToLower() == "leftcolor")
                    {
                        LeftColor = att.Value;
                        break;
                    }
                }
            }


        }

        /// <summary>
        /// Opens the trimmed text with its default shell handler, but only when it starts with a
        /// link scheme. Blank text, other schemes and launch errors are ignored without notice.
        /// </summary>
        private static void PerformSystemAction(string action)
        {
            try
            {
                if (action != null && action.Trim().Length > 0 && HasLinkScheme(action.Trim()))
                {
                    Process.Start(action.Trim());
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool HasLinkScheme(string action)
        {
            return action.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || action.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                || action.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Joins machine, domain and user names with no separator, ASCII-encodes them and hashes
        /// the bytes with MD5. The same account on the same machine always gets the same value.
        /// Non-ASCII characters become '?' before hashing, and machine AB with user C hashes the
        /// same as machine A with user BC.
        /// </summary>
        public static string CreateUserHash()
        {
            string data = Environment.MachineName
                + Environment.UserDomainName
                + Environment.UserName;

            ASCIIEncoding enc = new ASCIIEncoding();
            Byte[] dataBytes = enc.GetBytes(data);

            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();

            Byte[] dataHash = null;
            // If MD5.Create returned null, the hash stays null and the method returns an empty
            // string.
            if (md5 != null)
            {
                dataHash = md5.ComputeHash(dataBytes);
                md5.Clear();
            }

            StringBuilder builder = new StringBuilder(32);
            if (dataHash != null)
            {
                foreach (var b in dataHash)
                {
                    // x2 pads each byte to two lowercase hex digits, so 10 becomes 0a and 16 bytes
                    // give 32 characters.
                    builder.Append(b.ToString("x2"));
                }

            }

            return builder.ToString().Trim();
        }
        #endregion

        #region Nested Class Definition(s)
        /// <summary>
        /// Base class for entries that carry an image. Subclass constructors fill _key and
        /// _imageUrl and then call BuildImage. Its download events end in Unwire on success, or in
        /// a bundled fallback image for a few known keys on failure.
        /// </summary>
        public abstract class ActionWithImage
        {
            #region Protected Member(s)
            protected object _lockObj = new object();
            protected string _key = string.Empty;
            protected string _imageUrl = string.Empty;

            protected BitmapImage _image;
            /// <summary>
            /// Set once loading has finished or failed, and exposed as ImageLoadComplete.
            /// </summary>
            protected bool _imageLoadComplete;

            #endregion

            #region Protected Method(s)
            /// <summary>
            /// Does nothing when the URL is blank, so Image stays null. A relative or malformed URL
            /// makes the Uri constructor throw out of the subclass constructor.
            /// </summary>
            protected void BuildImage()
            {
                // Verify we have a valid imageUrl before trying to load.
                if (_imageUrl.Trim().Length > 0)
                {
                    Uri absUri = new Uri(_imageUrl);

                    _image = new BitmapImage();
                    _image.BeginInit();
                    // Handlers are attached between BeginInit and EndInit, so they are in place
                    // before loading starts.
                    _image.DownloadCompleted += _image_DownloadCompleted;

                    _image.DownloadFailed +=
                        new EventHandler<ExceptionEventArgs>(_image_DownloadFailed);

                    _image.DecodeFailed +=
                        new EventHandler<ExceptionEventArgs>(_image_DecodeFailed);

                    _image.UriSource = absUri;
                    // With OnLoad, the whole image is held in memory once loading completes.
                    _image.CacheOption = BitmapCacheOption.OnLoad;

                    _image.EndInit();
                }
            }

            /// <summary>
            /// Replaces the failed image with a bundled pack resource chosen by the lowercased key.
            /// Any key other than the four listed leaves Image null.
            /// </summary>
            private void ImageFailed(Exception ex)
            {
                lock (_lockObj)
                {
                    _image = null;

                    string key = _key.Trim().ToLowerInvariant();

                    Uri absUri = null;

                    if (key == "tabheadernew")
                    {
                        absUri =
                            new Uri("pack://application:,,,/images/text_new_png24bit.png");
                    }
                    else if (key == "share_email")
                    {
                        absUri =
    new Uri("pack://application:,,,/images/share_email.gif");

                    }
                    else if (key == "share_twitter")
                    {
                        absUri =
    new Uri("pack://application:,,,/images/share_twitter.gif");

                    }
                    else if (key == "share_facebook")
                    {
                        absUri =
    new Uri("pack://application:,,,/images/share_facebook.gif");

                    }


                    if (absUri != null)
                    {
                        _image = new BitmapImage(absUri);
                    }

                    // The lock is reentrant for the same thread, so Unwire locking again does not
                    // deadlock.
                    Unwire();
                    // Also set here because Unwire sets the flag only when an image exists. With
                    // no fallback image it would otherwise stay false.
                    _imageLoadComplete = true;
                }
            }

            /// <summary>
            /// Detaches the three handlers and marks loading complete; it does nothing when there
            /// is no image.
            /// </summary>
            private void Unwire()
            {
                lock (_lockObj)
                {
                    if (_image != null)
                    {
                        _image.DownloadCompleted -= _image_DownloadCompleted;

                        _image.DownloadFailed -=
                           _image_DownloadFailed;

                        _image.DecodeFailed -=
                            _image_DecodeFailed;

                        _imageLoadComplete = true;
                    }
                }
            }

            private void _image_DecodeFailed(object sender, ExceptionEventArgs e)
            {
                ImageFailed(e.ErrorException);
            }

            private void _image_DownloadFailed(object sender, ExceptionEventArgs e)
            {
                ImageFailed(e.ErrorException);
            }

            private void _image_DownloadCompleted(object sender, EventArgs e)
            {
                Unwire();
            }
            #endregion

            #region Public Propert(y:ies)
            public string Key { get { return _key; } }
            public string ImageUrl { get { return _imageUrl; } }
            public BitmapImage Image { get { return _image; } }
            public bool ImageLoadComplete { get { return _imageLoadComplete; } }
            #endregion
        }

        /// <summary>
        /// A share target built from one manifest element. The type attribute is the key, the url
        /// and image children give the link and the icon, and every other child becomes a named
        /// property such as subject or message.
        /// </summary>
        public class ShareAction : ActionWithImage
        {
            #region Private Member(s)
            private int _count = 0;
            private string _url = string.Empty;

            private Dictionary<string, string> _properties =
                new Dictionary<string, string>();
            #endregion

            #region Constructor(s)
            public ShareAction(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null)
                    {
                        if (ele.HasAttribute("type"))
                        {
                            _key = ele.GetAttribute("type").Trim();
                        }

                        if (ele.HasChildNodes)
                        {
                            foreach (XmlElement node in ele.ChildNodes)
                            {
                                if (node != null)
                                {
                                    // url and image are matched after lowercasing, but other names
                                    // are stored as written after trimming, so GetProperty lookups
                                    // are case-sensitive.
                                    if (node.Name.ToLowerInvariant() == "url")
                                    {
                                        _url = node.InnerText.Trim();
                                        // Only a lowercase userhash= receives the hash, because
                                        // Replace is case-sensitive.
                                        _url = _url.Replace("userhash=",
                                             "userhash=" + hash);
                                    }
                                    else if (node.Name.ToLowerInvariant() == "image")
                                    {
                                        _imageUrl = node.InnerText.Trim();
                                        _imageUrl = _imageUrl.Replace("userhash=",
                                            "userhash=" + hash);
                                    }
                                    else
                                    {
                                        _properties[node.Name.Trim()] =
                                            node.InnerText.Trim();
                                    }
                                }
                            }
                        }
                    }
                    // Runs even for a null element; the blank image URL then skips loading.
                    BuildImage();
                }
            }
            #endregion

            #region Public Propert(y:ies)
            public bool IsValid
            {
                get
                {
                    // An email key needs subject and message properties instead of a URL. Every
                    // other key needs a non-blank URL.
                    if (_key == "email")
                    {
                        return _key != null && _key.Trim().Length > 0 &&
                        _properties.ContainsKey("subject") && _properties.ContainsKey("message");
                    }

                    return _key != null && _url != null &&
                        _key.Trim().Length > 0 && _url.Trim().Length > 0;
                }
            }

            public int Count { get { return _count; } }

            public string Url { get { return _url; } }

            public string CountString
            {
                // Key email with count 4 gives emailcount=4, the pair that SendShareCounts adds to
                // its query.
                get { return _key + "count=" + _count.ToString(); }

            }
            #endregion

            #region Public Method(s)
            /// <summary>
            /// Resets the count of share instance back to zero.
            /// </summary>
            public void ResetCount()
            {
                lock (_lockObj)
                {
                    _count = 0;
                }
            }

            /// <summary>
            /// Gets the value for the specific property id.
            /// </summary>
            public string GetProperty(string propertyId)
            {
                lock (_lockObj)
                {
                    if (_properties.ContainsKey(propertyId))
                    {
                        return _properties[propertyId];
                    }
                }

                // An unknown id returns an empty string, not null.
                return string.Empty;
            }

            /// <summary>
            /// Performs the default action for this share instance.
            /// </summary>
            public void PerformAction()
            {
                lock (_lockObj)
                {
                    string content = string.Empty;

                    // Counted before launching, so a use is recorded even if no program opens.
                    _count++;

                    if (_key.ToLowerInvariant() == "email")
                    {
                        string subject = string.Empty;
                        string body = string.Empty;

                        if (_properties.ContainsKey("subject"))
                        {
                            subject = _properties["subject"];
                        }

                        if (_properties.ContainsKey("message"))
                        {
                            body = _properties["message"];
                        }

                        // A bare & would start a new mailto parameter, so " & " is spelled out.
                        // For example, Tips & tricks becomes Tips and tricks. Other characters are
                        // passed unencoded.
                        subject = subject.Replace(" & ", " and ");
                        body = body.Replace(" & ", " and ");
                        content = string.Format("mailto:?subject={0}&body={1}",
                            subject, body);
                    }
                    else
                    {
                        content = _url;
                    }

                    PerformSystemAction(content);
                }
            }
            #endregion
        }

        /// <summary>
        /// A banner image entry: the name attribute is the key and the url attribute is the image
        /// address. The alignment and text-relation values keep their initial settings, because
        /// nothing assigns them.
        /// </summary>
        public class WebImage : ActionWithImage
        {
            #region Private Member(s)
            private VerticalAlignment _valign = VerticalAlignment.Center;
            private HorizontalAlignment _halign = HorizontalAlignment.Right;
            private TextRelation _textRelation = TextRelation.ImageRightOfText;
            #endregion

            #region Constructor(s)
            public WebImage(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null && ele.HasAttributes)
                    {
                        foreach (XmlAttribute att in ele.Attributes)
                        {
                            if (att.Name.Trim().ToLowerInvariant() == "name")
                            {
                                _key = att.Value.Trim();
                            }
                            else if (att.Name.Trim().ToLowerInvariant() == "url")
                            {
                                _imageUrl = att.Value.Trim();
                                // As in ShareAction, only a lowercase userhash= receives the hash.
                                _imageUrl = _imageUrl.Replace("userhash=",
                                    "userhash=" + hash);
                            }
                        }

                    }

                    BuildImage();
                }


            }
            #endregion

            #region Public Propert(y:ies)
            public bool IsValid
            {
                get
                {
                    // Both the name and the URL must be non-blank after trimming.
                    return _key != null && _imageUrl != null &&
                        _key.Trim().Length > 0 && _imageUrl.Trim().Length > 0;
                }
            }

            public VerticalAlignment VerticalAlignment { get { return _valign; } }
            public HorizontalAlignment HorizontalAlignment { get { return _halign; } }
            public TextRelation TextRelation { get { return _textRelation; } }
            #endregion
        }

        /// <summary>
        /// A banner link entry that reads only the action attribute, so Key and Title stay empty
        /// strings. LoadManifestData files it under the banner image's key.
        /// </summary>
        public class WebAction
        {
            #region Private Member(s)
            private object _lockObj = new object();
            private string _key = string.Empty;
            private string _title = string.Empty;
            private string _url = string.Empty;
            #endregion

            #region Constructor(s)
            public WebAction(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null && ele.HasAttributes)
                    {
                        foreach (XmlAttribute att in ele.Attributes)
                        {
                            if (att.Name.Trim().ToLowerInvariant() == "action")
                            {
                                _url = att.Value.Trim();
                            }
                        }
                    }

                    // Runs after the loop, so the hash is applied however many attributes precede
                    // the action attribute.
                    _url = _url.Replace("userhash=", "userhash=" + hash);
                }
            }
            #endregion

            #region Public Propert(y:ies)
            public bool IsValid
            {
                get
                {
                    return _url != null && _url.Trim().Length > 0;
                }
            }

            public string Key { get { return _key; } }
            public string Url { get { return _url; } }
            public string Title { get { return _title; } }
            #endregion

            #region Public Method(s)
            public void PerformAction()
            {
                // Goes through PerformSystemAction, so only http, https and mailto links open, and
                // unlike ShareAction no use count is kept.
                PerformSystemAction(_url);
            }
            #endregion
        }
        #endregion
    }
}
