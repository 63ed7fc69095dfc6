/*
 * Talks to a REST synchronization server by posting hand-built XML and parsing the XML it sends
 * back. Login either reuses the device credentials already in UserData or does a full login.
 * SyncBegin then opens a session and keeps its URL in SyncUrl. SyncPut sends local modifications,
 * SyncGet reads the server's, and SyncLuid reports local ids for created items; all three target
 * SyncUrl, so SyncBegin must succeed first. Every call goes through Request, which applies
 * authentication, retries after a proxy challenge and parses only XML replies. UserData,
 * SyncDirection and LastSyncTime are read and updated across these steps.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Management;
using VelnoZa;

namespace RalleRio
{
    public class Remote
    {
        #region Static fields
        /// <summary>
        /// Version of protocol to communicate with branora.com server
        /// </summary>
        private const string BRANORA_REST_PROTOCOL = "3";

        /// <summary>
        /// Timeout for put and get requests to ten minutes
        /// </summary>
        private const int LONG_TIMEOUT = 10 * 60 * 1000;

        /// <summary>
        /// Maximal content length accepted, in bytes
        /// </summary>
        private const int MAX_CONTENT_LEN = 50000000;

        /// <summary>
        /// Sync anchor format: the backslash escapes make T and Z literal, giving yyyyMMdd, T,
        /// HHmmss, Z, 16 characters in all, with a 24-hour clock. No time-zone conversion is done;
        /// the value is UTC only because SyncPut stores DateTime.UtcNow.
        /// </summary>
        public const string REST_DATETIME_FORMAT = "yyyyMMdd\\THHmmss\\Z";

        /// <summary>
        /// Opens the restsync root element with a default namespace; each request body appends its
        /// own closing tag.
        /// </summary>
        private const String REST_HEADER =
                        "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
                           "<restsync xmlns=\"http://restsync.org/ns/restsync/1/\">\n";
        #endregion

        #region Fields
        /// <summary>
        /// User Account information
        /// </summary>
        internal UserData UserData;

        /// <summary>
        /// fast means a fast sync is asked for; any other value asks for a slow sync in that
        /// direction.
        /// </summary>
        public SyncDirection SyncDirection;

        /// <summary>
        /// Object with information about the Http(s) proxy where to connect to the Internet.
        /// If null, a direct connection to Internet will be tried
        /// </summary>
        public IWebProxy Proxy;

        /// <summary>
        /// Used for the direction choice, proxy prompts and saving, and the version inside
        /// DeviceInfo, so it must be set before any login, device or sync request.
        /// </summary>
        public IDialogs Dialogs;

        /// <summary>
        /// Base for relative paths: Request concatenates it with a path stripped of its leading
        /// slash, so it needs a trailing slash. It is also the scope for non-Basic credentials and
        /// the address given to the proxy lookup.
        /// </summary>
        public string BranoRaUrl;

        /// <summary>
        /// Session URL taken from the SyncBegin reply; SyncPut, SyncGet and SyncLuid all send to
        /// it.
        /// </summary>
        private String SyncUrl;

        /// <summary>
        /// True when Login reused stored device credentials without contacting the server;
        /// SyncBegin then answers a first 401 with FullLogin.
        /// </summary>
        private bool LoginSkipped;

        /// <summary>
        /// Anchor sent with a fast sync; SyncPut sets it to the current UTC time and sends that
        /// same value as the new anchor.
        /// </summary>
        public DateTime LastSyncTime;

        /// <summary>
        /// Counter stamps from Utils.QueryPerformanceCounter: this one is taken right after the
        /// SyncGet reply arrives, and timePut right before the SyncPut request.
        /// </summary>
        internal long timeDeserialize;
        internal long timePut;
        #endregion

        #region Methods
        /// <summary>
        /// Sends one request and returns the parsed body only when the response is application/xml,
        /// otherwise null. A leading slash is dropped so relative paths join BranoRaUrl cleanly.
        /// </summary>
        private XmlDocument Request(string url, string method, string body, string authType = null, int timeout = 0)
        {
            // For example "/ws/rest/device/" becomes "ws/rest/device/" and then BranoRaUrl plus
            // that; a URL already starting with http, such as SyncUrl, is used unchanged.
            if (url.Length > 0 && url[0] == '/')
            {
                url = url.Substring(1);
            }

            if (!url.StartsWith("http"))
            {
                url = BranoRaUrl + url;
            }

            // These stay null until a proxy challenge has been answered, so credentials are
            // offered for saving only after a request that needed the prompt has succeeded.
            String proxyUserName = null;
            String proxyPassword = null;

            /* disable the default "100-continue" behaviour */
            ServicePointManager.Expect100Continue = false;

            // Each pass builds a new HttpWebRequest because one request object can be sent only
            // once. The loop repeats only after a 407, with the new proxy credentials in place.
            while (true)
            {
                HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
                webRequest.Method = method;
                if (timeout > 0)
                {
                    webRequest.Timeout = timeout;
                }
                // Basic uses the account login, any other scheme uses the device credentials
                // issued by the server, scoped to BranoRaUrl.
                if (authType != null && UserData.Username != null)
                {
                    webRequest.PreAuthenticate = true;
                    if (authType == "Basic")
                    {
                        webRequest.Credentials = new NetworkCredential(UserData.Username, UserData.Password);
                    }
                    else
                    {
                        // Create a new CredentialCache object and fill it with the network
                        // credentials required for this application. 
                        CredentialCache credentialCache = new CredentialCache();
                        // This entry matches only requests under BranoRaUrl using the given
                        // scheme, such as Digest for the sync calls.
                        credentialCache.Add(
                            new Uri(BranoRaUrl), // URL que requiere la credencial
                            authType, // Nombre de esquema utilizado para la autenticación
                            new NetworkCredential(UserData.RestUsername, UserData.RestPassword));
                        webRequest.Credentials = credentialCache;
                    }
                }
                webRequest.Proxy = Proxy;
                try
                {
                    // A null or empty body sends no content and no content type, as the GET calls
                    // need.
                    if (!String.IsNullOrEmpty(body))
                    {
                        webRequest.ContentType = "application/xml";
                        byte[] buf = Encoding.UTF8.GetBytes(body);
                        // The length is the UTF-8 byte count, not the character count (é is one
                        // character but two bytes), and it must be set before the request stream
                        // is opened.
                        webRequest.ContentLength = buf.Length;
                        using (Stream reqstream = webRequest.GetRequestStream())
                        {
                            reqstream.Write(buf, 0, buf.Length);
                        }
                    }
                    using (WebResponse response = webRequest.GetResponse())
                    {
                        using (Stream respstream = response.GetResponseStream())
                        {
                            // Getting here after a prompt shows the proxy credentials worked, so
                            // they are offered for saving. An error while saving is swallowed so
                            // it cannot fail a request that already succeeded.
                            if (proxyUserName != null)
                            {
                                try
                                {
                                    Dialogs.SaveCredentials(proxyUserName, proxyPassword, GetProxyHost());
                                }
                                catch (Exception)
                                {
                                }
                            }
                            // The header is matched exactly, so a type carrying parameters such as
                            // a charset, or any non-XML reply, yields null. SyncBegin, ParseAck,
                            // SyncGet and ParseDeviceOrUser each treat null as nothing to read.
                            switch (response.ContentType)
                            {
                                case "application/xml":
                                    XmlDocument xml = new XmlDocument();
                                    xml.Load(respstream);
                                    return xml;
                                default:
                                    return null;
                            }
                        }
                    }
                }
                catch (WebException e)
                {
                    // Only a 407 is retried. The user is given the proxy host, the
                    // Proxy-Authenticate header and whether the base URL is https, and the answers
                    // become the proxy credentials for the next pass. Any other failure goes back
                    // to the caller.
                    if (e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        Dialogs.AskCredentials(GetProxyHost(), e.Response.Headers["Proxy-Authenticate"], BranoRaUrl.StartsWith("https"), out proxyUserName, out proxyPassword);
                        Proxy.Credentials = new NetworkCredential(proxyUserName, proxyPassword);
                        continue;
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// If the Proxy is not null, returns its string form "IPAddress:Port"
        /// </summary>
        /// <returns></returns>
        public String GetProxyHost()
        {
            if (Proxy == null)
            {
                return null;
            }
            // Asks the proxy which proxy address it would use for BranoRaUrl; a proxy Uri with
            // host h and port 3128 gives "h:3128".
            Uri proxyUri = Proxy.GetProxy(new Uri(BranoRaUrl));
            if (proxyUri == null)
            {
                return null;
            }
            else
            {
                return proxyUri.Host + ":" + proxyUri.Port;
            }
        }

        public static XmlNode SelectSingleNode(XmlDocument doc, string xpath)
        {
            // XPath names without a prefix match only elements in no namespace, so queries must
            // write rs: to reach elements in the namespace that REST_HEADER declares as default.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("rs", "http://restsync.org/ns/restsync/1/");
            return doc.SelectSingleNode(xpath, nsmgr);
        }

        #region Rest Communication Methods
        private void ParseDeviceOrUser(XmlDocument response)
        {
            // Walks each child of the root, such as device or user, and copies known grandchildren
            // into UserData. Unknown names are ignored, a repeated name overwrites the earlier
            // value, and a null document leaves UserData unchanged.
            if (response != null)
            {
                XmlElement root = response.DocumentElement;
                if (root != null)
                {
                    foreach (XmlNode deviceUserNode in Utils.ChildNodes(root))
                    {
                        foreach (XmlNode node in Utils.ChildNodes(deviceUserNode)) //user or device
                        {
                            // The device values authenticate the non-Basic requests and name the
                            // device in URLs; the user id builds the per-user device URLs.
                            if (Utils.XmlNodeName(deviceUserNode) == "device")
                            {
                                switch (Utils.XmlNodeName(node))
                                {
                                    case "username":
                                        UserData.RestUsername = Utils.XmlNodeText(node);
                                        break;
                                    case "password":
                                        UserData.RestPassword = Utils.XmlNodeText(node);
                                        break;
                                    case "id":
                                        UserData.RestDeviceId = Utils.XmlNodeText(node);
                                        break;
                                }
                            }
                            if (Utils.XmlNodeName(deviceUserNode) == "user")
                            {
                                if (Utils.XmlNodeName(node) == "id")
                                {
                                    UserData.UserId = Utils.XmlNodeText(node);
                                }
                            }
                        }
                    }
                }
            }
        }

        protected void FullLogin()
        {
            // Sends the device info plus the account name and password, XML-escaped; the reply
            // supplies the device credentials and the user id.
            XmlDocument xml = Request("ws/rest/users/login", "POST", REST_HEADER +
            DeviceInfo() +
               "\t<user>\n" +
            "\t\t<username>" + Utils.XmlEncode(UserData.Username) + "</username>\n" +
            "\t\t<password>" + Utils.XmlEncode(UserData.Password) + "</password>\n" +
               "\t</user>\n" +
            "</restsync>\n" +
            ""
            );
            ParseDeviceOrUser(xml);
            // Cleared so that a later 401 in SyncBegin does not trigger another full login but
            // moves on to checking the device.
            LoginSkipped = false;
        }

        public void Login()
        {
            // A full login is needed when the rest username, device id or user id is missing. With
            // all three present, no request is sent and the stored values are tried first.
            if (String.IsNullOrEmpty(UserData.RestUsername) || string.IsNullOrEmpty(UserData.RestDeviceId) || string.IsNullOrEmpty(UserData.UserId))
            {
                FullLogin();
            }
            else
            {
                LoginSkipped = true;
            }
        }

        public static string GetWindowsVersion()
        {
            // Older consumer Windows versions report the Win32Windows platform; a minor version
            // below 90 is taken as 98, otherwise as ME.
            if (System.Environment.OSVersion.Platform == PlatformID.Win32Windows)
            {
                if (System.Environment.OSVersion.Version.Minor < 90)
                {
                    return "Windows 98";
                }
                else
                {
                    return "Windows ME";
                }
            }

            try
            {
                // Otherwise WMI is asked for the Caption of the operating system. Trademark marks
                // and the vendor prefix are removed, so "Microsoft Windows 10 Pro" becomes
                // "Windows 10 Pro".
                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (ManagementObjectCollection infos = searcher.Get())
                {
                    foreach (ManagementObject info in infos)
                    {
                        object os = info.GetPropertyValue("Caption");
                        if (os != null)
                        {
                            return os.ToString().Replace("™", "").Replace("®", "").Replace("(R)", "").Replace("Microsoft ", "").Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when the WMI query throws or no instance has a caption.
            return System.Environment.OSVersion.VersionString;
        }

        private string DeviceInfo()
        {
            // Builds the device element sent with login, device creation and sync start. The
            // device username and password are added only once a rest username is known; the null
            // branch adds nothing to the string.
            return "\t<device>\n" +
            "\t\t<manufacturer>BranoRa.com</manufacturer>\n" +
            "\t\t<name>" + GetWindowsVersion() + "</name>\n" +
            "\t\t<model>BranoRa for " + System.Environment.OSVersion.VersionString + "</model>\n" +
            "\t\t<version>" + Dialogs.GetVersion() + "</version>\n" +
            "\t\t<appName>BranoRa for Windows</appName>\n" +
            "\t\t<appVersion>" + Dialogs.GetVersion() + "</appVersion>\n" +
            "\t\t<uuid>" + UserData.Uuid + "</uuid>\n" +
            "\t\t<protocol>" + BRANORA_REST_PROTOCOL + "</protocol>\n" +
                    (UserData != null && UserData.RestUsername != null ?
            "\t\t<username>" + UserData.RestUsername + "</username>\n" +
            "\t\t<password>" + UserData.RestPassword + "</password>\n" : null) +
            "\t</device>\n";
        }

        public void CreateRestDevice()
        {
            // A fast direction is replaced by the user's choice before the new device is
            // registered.
            if (SyncDirection == SyncDirection.fast)
            {
                SyncDirection = Dialogs.ChooseDirection();
            }
            XmlDocument xml = Request("ws/rest/device/", "POST", REST_HEADER + DeviceInfo() + "</restsync>");
            ParseDeviceOrUser(xml);
            // Stops here when the reply carried no device id, since the registration URL and body
            // below depend on it.
            if (String.IsNullOrEmpty(UserData.RestDeviceId))
            {
                throw new SyncException("Could not get device id from server");
            }
            // Attaches the new device to the user account, using Basic authentication with the
            // account login and sending the device credentials the server just issued.
            Request("ws/rest/user/" + UserData.UserId + "/devices", "POST", REST_HEADER +
                "	<device>\n" +
                "		<type>rest</type>\n" +
                "		<username>" + UserData.RestUsername + "</username>\n" +
                "		<password>" + UserData.RestPassword + "</password>\n" +
                "		<id>" + UserData.RestDeviceId + "</id>\n" +
                "	</device>\n" +
                "</restsync>\n"
            , "Basic");
        }

        protected void CheckDevice()
        {
            try
            {
                // Get device; in order to be able to delete it, this url must be the device's auth url
                Request("ws/rest/user/" + UserData.UserId + "/devices/" + UserData.RestDeviceId, "GET", null, "Basic");
            }
            catch (WebException e)
            {
                // Only a 404 means the device is gone and must be recreated. A failure with no
                // response, such as a connection error, or any other status is rethrown.
                if (e.Response == null || ((HttpWebResponse)e.Response).StatusCode != HttpStatusCode.NotFound)
                {
                    throw;
                }
                CreateRestDevice();
            }
        }

        /// <summary>
        /// Begins the synchronization with a server request
        /// </summary>
        /// <returns></returns>
        public string SyncBegin()
        {
            // Allows one device check per call. Together with the single full login allowed by
            // LoginSkipped, a call sends at most three sync requests before rethrowing a 401, not
            // counting proxy retries.
            bool deviceChecked = false;
            SyncDirection previousDirection = SyncDirection;
            XmlDocument xml;
            while (true)
            {
                try
                {
                    // A fast sync sends the last anchor. Any other direction asks for a slow sync
                    // and puts its enum name, for example twoway, in the way attribute. The Digest
                    // scheme selects the device credentials.
                    xml = Request("ws/rest/device/" + UserData.RestDeviceId + "/sync", "POST", REST_HEADER +
                        DeviceInfo() +
                        "	<sync>\n" +
                        "		<meta>\n" +
                                (SyncDirection == SyncDirection.fast ?
                                "			<fast/>\n" +
                                "			<anchor>" + LastSyncTime.ToString(REST_DATETIME_FORMAT) + "</anchor>\n"
                                :
                                "			<slow/>\n" +
                                "			<way type=\"" + Enum.GetName(typeof(SyncDirection), SyncDirection) + "\"/>\n"
                                ) +
                        "			<pimtypes>\n" +
                        "				<contact/>\n" +
                        "			</pimtypes>\n" +
                        "		</meta>\n" +
                        "	</sync>\n" +
                        "</restsync>\n", "Digest");
                    // A non-XML reply leaves SyncUrl unchanged and returns null.
                    if (xml == null)
                    {
                        return null;
                    }
                    XmlNode node = SelectSingleNode(xml, "//rs:meta/rs:id");
                    SyncUrl = Utils.XmlAttribute(node, "xlink:href");
                    node = SelectSingleNode(xml, "//rs:meta/rs:slow");
                    // When a fast sync was asked for but the server's reply holds a slow element,
                    // the direction becomes twoway for the rest of the session.
                    if (node != null && SyncDirection == SyncDirection.fast)
                    {
                        SyncDirection = SyncDirection.twoway;
                    }
                    return SyncUrl;
                }
                catch (WebException e)
                {
                    if (e.Response != null && ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // Undoes any direction change made during this call before deciding on a
                        // retry. A choice made by CreateRestDevice inside CheckDevice still
                        // applies to the next attempt.
                        this.SyncDirection = previousDirection;
                        // The stored credentials were never checked against the server, so a full
                        // login is tried first.
                        if (LoginSkipped)
                        {
                            FullLogin();
                            continue;
                        }
                        // After that, the device is checked once and recreated on a 404.
                        if (!deviceChecked)
                        {
                            CheckDevice();
                            deviceChecked = true;
                            continue;
                        }
                    }
                    throw;
                }
            }
        }

        private void ParseAck(XmlDocument x)
        {
            // A null document from a non-XML reply is accepted without a check; an XML reply must
            // contain sync/meta/ack, otherwise SyncException is thrown.
            if (x != null)
            {
                XmlNode n = SelectSingleNode(x, "//rs:sync/rs:meta/rs:ack");
                if (n == null)
                {
                    throw new SyncException("Server did not acknowledged this synchronization");
                }
            }
        }

        /// <summary>
        /// Put local modifications to the network server (Client -to- Server)
        /// </summary>
        /// <param name="modifications"></param>
        public void SyncPut(ModificationList modifications)
        {
            // Taken before the message is built: the same instant is this put's anchor and the
            // anchor that a later fast SyncBegin sends.
            LastSyncTime = DateTime.UtcNow;
            StringBuilder xmlData = new StringBuilder(1000);
            xmlData.Append(REST_HEADER +
        		"	<sync number=\"1\">\n" +
        		"		<meta>\n" +
        		"			<final/>\n" +
        		"			<anchor>" + LastSyncTime.ToString(REST_DATETIME_FORMAT) + "</anchor>\n" +
        		"		</meta>\n" +
        		"\n");
            // Nothing local is sent when syncing only from the server or when the list is empty;
            // the message then carries just the meta block.
            if (this.SyncDirection != SyncDirection.fromserver && modifications.Count > 0)
            {
                PCItemSerializer s = new PCItemSerializer();
                XmlDocument bodyXml = s.SerializeList(modifications);
                // write a string without xml prologue with <modification> nodes
                XmlTextWriter writer = new XmlTextWriter(new StringWriter(xmlData));
                writer.Formatting = System.Xml.Formatting.None;
                bodyXml.DocumentElement.WriteContentTo(writer);
            }
            xmlData.Append("	</sync>\n" +
            "</restsync>");

            String xml = xmlData.ToString();
            Utils.QueryPerformanceCounter(out timePut);
            // Uses the ten-minute timeout because the body can hold every modification.
            ParseAck(Request(SyncUrl, "PUT", xml, "Digest", LONG_TIMEOUT));
        }

        /// <summary>
        /// Get server modifications. Returns a list of modification (Server -to- Client)
        /// </summary>
        /// <returns></returns>
        public ModificationList SyncGet()
        {
            ModificationList results = new ModificationList();
            // Stamped after the reply has been received, so timeDeserialize marks the start of
            // parsing.
            XmlDocument xml = Request(SyncUrl, "GET", null, "Digest", LONG_TIMEOUT);
            Utils.QueryPerformanceCounter(out timeDeserialize);
            // The path starts at the document node. A non-XML reply, or one with no sync element,
            // gives an empty list.
            XmlNode modificationsRoot = xml != null ? SelectSingleNode(xml, "rs:restsync/rs:sync") : null;
            if (modificationsRoot != null)
            { //no modifications are reported as no content and empty sync node
                foreach (XmlNode modification in Utils.ChildNodes(modificationsRoot))
                {
                    // Only modification elements are deserialized, in the order of the reply; meta
                    // and any other children are skipped.
                    if (Utils.XmlNodeName(modification) == "modification")
                    {
                        results.Add(PCItemSerializer.DeserializeNode(modification));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Send people luids after applying modifications
        /// </summary>
        /// <param name="list"></param>
        public void SyncLuid(ModificationList list)
        {
            StringBuilder xmlData = new StringBuilder(1000);
            xmlData.Append(REST_HEADER +
                    "	<sync number=\"2\">\n" +
                    "		<meta>\n" +
                    "			<final/>\n" +
                    "		</meta>\n" +
                    "\n");
            // Only created items get a map entry, which pairs the server's modification number
            // with the item's local id. A list with no created items still sends the message, with
            // no maps.
            foreach (Modification m in list)
            {
                if (m is ModificationCreated)
                {
                    xmlData.Append("		<map>\n" +
                    "			<number>" + m.Number + "</number>\n" +
                    "			<luid>" + m.GetLuid() + "</luid>\n" +
                    "		</map>\n");
                }
            }
            xmlData.Append("	</sync>\n" +
            "</restsync>");
            {
                String xml = xmlData.ToString();
                ParseAck(Request(SyncUrl, "PUT", xml, "Digest", LONG_TIMEOUT));
            }
        }

        public void Dispose()
        {
        }

        public static string ParseError(Exception ex)
        {
            // Defaults to the exception message. For a WebException whose reply is XML, the
            // server's error/message text replaces it when present.
            String message = ex.Message;
            // parse web exceptions to get better error information
            try
            {
                WebException wex = ex as WebException;
                if (wex != null && wex.Response != null)
                {
                    using (Stream respstream = wex.Response.GetResponseStream())
                    {
                        if (wex.Response.ContentType == "application/xml")
                        {
                            XmlDocument res = new XmlDocument();
                            res.Load(respstream);
                            XmlNode err = SelectSingleNode(res, "rs:restsync/rs:error/rs:message");
                            if (err != null)
                            {
                                message = Utils.XmlNodeText(err);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any error while reading the reply is ignored, and the message set so far is
            // returned.
            return message;
        }
        #endregion
        #endregion
    }
}
