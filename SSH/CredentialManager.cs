/*
 * Keeps an in-memory list of saved connection credentials and stores it as an XML document. The
 * document is protected with Windows DPAPI for the current user, Base64-encoded and kept in an
 * application setting. The static constructor fills the list once. LoadCredentials decrypts the
 * setting and rebuilds each entry from its XML element through GetCredentialInfoFromNode.
 * SaveCredentials builds a fresh document from the list through CreateNode and writes it back.
 * AddOrUpdateCredential replaces or appends by case-insensitive name, then saves and reloads, and
 * single credentials can be exported to or imported from a file using the same layout and
 * encryption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using ValteMex.FreeTools.Logging;
using ValteMex.Net.CredentialLibrary;

namespace SSH
{
    public static class CredentialManager
    {
        /// <summary>
        /// Shared, mutable list that the public methods read or rewrite. LoadCredentials clears and
        /// refills this same instance, so references held elsewhere see it emptied and refilled
        /// rather than replaced.
        /// </summary>
        public static List<CredentialInfo> Credentials;

        /// <summary>
        /// Holds the document last loaded or saved. SaveCredentials replaces it with a new instance
        /// each time.
        /// </summary>
        private static XmlDocument _xmlDoc;

        static CredentialManager()
        {
            Credentials = new List<CredentialInfo>();
            _xmlDoc = new XmlDocument();
            // With XmlResolver set to null, the document does not resolve external entities or
            // DTDs while parsing the decrypted text.
            _xmlDoc.XmlResolver = null;
            // Runs on first use of the class, so Credentials is already filled before any caller
            // reads it.
            LoadCredentials();
        }

        /// <summary>
        /// Builds an empty document with a UTF-8 declaration and a single credentials root, the
        /// shape GetXmlNodeList expects when reading back.
        /// </summary>
        private static XmlDocument CreateXmlDocument()
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            XmlNode xmlDeclaration = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
            xmlDoc.AppendChild(xmlDeclaration);
            var rootNode = xmlDoc.CreateElement("credentials");
            xmlDoc.AppendChild(rootNode);
            return xmlDoc;
        }

        public static bool Contains(string name, out CredentialInfo info)
        {
            // Trims the input and compares it to each stored Name, ignoring case, so " Server "
            // finds "server". A null name throws.
            info = Credentials.FirstOrDefault(it => it.Name.Equals(name.Trim(), StringComparison.InvariantCultureIgnoreCase));

            if (info == null) return false;

            return true;
        }


        public static void LoadCredentials()
        {
            Credentials.Clear();
            try
            {
                // An empty setting means nothing has been saved yet, so the list stays empty.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.Credentials))
                {
                    // If decryption fails, DecryptData returns an empty string and LoadXml throws;
                    // the catch below then leaves the list empty.
                    _xmlDoc.LoadXml(DecryptData(Properties.Settings.Default.Credentials));

                    XmlNodeList list = GetXmlNodeList(_xmlDoc);
                    // Each credential element becomes one entry, in document order.
                    foreach (XmlNode cred in list)
                    {
                        CredentialInfo info = GetCredentialInfoFromNode(cred);
                        Credentials.Add(info);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Warn(ex);
            }
        }

        private static XmlNodeList GetXmlNodeList(XmlDocument xmlDoc)
        {
            // On the document, this relative path matches the root element; if the root is missing
            // this is null, and the next line throws into the caller's catch.
            XmlNode rootNode = xmlDoc.SelectSingleNode("credentials");
            XmlNodeList list = rootNode.SelectNodes("credential");
            return list;
        }

        private static CredentialInfo GetCredentialInfoFromNode(XmlNode cred)
        {
            var info = new CredentialInfo();


            // Each attribute is read inside its own try. A bad value, e.g. isfavorite="yes", which
            // Convert.ToBoolean rejects, logs a warning and leaves that property at its default
            // while the other attributes still load.
            foreach (XmlAttribute attr in cred.Attributes)
            {
                try
                {
                    // Names are trimmed and lowercased, so "IsFavorite" and "isfavorite" both
                    // match; unknown attributes are ignored.
                    string attrName = attr.Name.Trim().ToLower();
                    switch (attrName)
                    {
                        case "name":
                            info.Name = attr.Value;
                            break;
                        case "isfavorite":
                            if (attr.Value != null)
                                if (!string.IsNullOrEmpty(attr.Value))
                                    info.IsFavorite = Convert.ToBoolean(attr.Value);
                            break;
                        case "host":
                            info.Host = attr.Value;
                            break;
                        case "username":
                            info.Username = attr.Value;
                            break;
                        case "password":
                            info.Password = attr.Value;
                            break;

                        case "protocol":
                            if (attr.Value != null)
                                if (!string.IsNullOrEmpty(attr.Value))
                                    info.Protocol = (TelnetProtocols)Enum.Parse(typeof(TelnetProtocols), attr.Value);
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log.Warn(ex);
                }
            }
            return info;
        }

        public static void SaveCredentials()
        {
            // Starts from a fresh document on every save, so entries removed from Credentials also
            // disappear from storage.
            _xmlDoc = CreateXmlDocument();
            XmlNode rootNode = _xmlDoc.SelectSingleNode("credentials");
            foreach (CredentialInfo info in Credentials)
            {
                XmlNode node = CreateNode(_xmlDoc, info);
                rootNode.AppendChild(node);
            }
            // If encryption fails, EncryptData returns an empty string, which is saved and makes
            // the next load yield an empty list.
            Properties.Settings.Default.Credentials = EncryptData(_xmlDoc.InnerXml);
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Writes every property as an attribute, the password included as plain text inside the
        /// XML; only the later encryption of the whole document protects it. IsFavorite and
        /// Protocol go through ToString so GetCredentialInfoFromNode can parse them back.
        /// </summary>
        private static XmlNode CreateNode(XmlDocument xmlDoc, CredentialInfo credentialInfo)
        {
            XmlNode cNode = xmlDoc.CreateElement("credential");

            XmlAttribute attrName = xmlDoc.CreateAttribute("name");
            attrName.Value = credentialInfo.Name;

            XmlAttribute attrUsername = xmlDoc.CreateAttribute("username");
            attrUsername.Value = credentialInfo.Username;

            XmlAttribute attrPassword = xmlDoc.CreateAttribute("password");
            attrPassword.Value = credentialInfo.Password;

            XmlAttribute attrFav = xmlDoc.CreateAttribute("isfavorite");
            attrFav.Value = credentialInfo.IsFavorite.ToString();

            XmlAttribute attrHost = xmlDoc.CreateAttribute("host");
            attrHost.Value = credentialInfo.Host;

            XmlAttribute attrProtocol = xmlDoc.CreateAttribute("protocol");
            attrProtocol.Value = credentialInfo.Protocol.ToString();

            cNode.Attributes.Append(attrName);
            cNode.Attributes.Append(attrUsername);
            cNode.Attributes.Append(attrPassword);
            cNode.Attributes.Append(attrFav);
            cNode.Attributes.Append(attrHost);
            cNode.Attributes.Append(attrProtocol);

            return cNode;
        }

        /// <summary>
        /// Returns Base64 of the DPAPI-protected UTF-8 bytes, or an empty string for empty input or
        /// on any failure.
        /// </summary>
        private static string EncryptData(string data)
        {
            string encryptedData = string.Empty;
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    byte[] cleartextBytes = Encoding.UTF8.GetBytes(data);
                    // CurrentUser scope ties decryption to the same Windows user. No extra entropy
                    // is passed, so Unprotect must also pass null.
                    byte[] hash = ProtectedData.Protect(cleartextBytes, null, DataProtectionScope.CurrentUser);
                    encryptedData = Convert.ToBase64String(hash);
                }
                catch (CryptographicException ex)
                {
                    Logger.Log.Error("Failed to encrypt password. Please make sure the registry key " +
                                     "\"HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders\" contains valid value AppData.", ex);
                }
                catch
                {
                }
            }
            return encryptedData;
        }
        /// <summary>
        /// Reverses EncryptData: Base64 decode, unprotect, then UTF-8 decode. Returns an empty
        /// string on empty input, bad Base64, or data protected for another user.
        /// </summary>
        private static string DecryptData(string data)
        {
            string decryptedData = string.Empty;
            if (!string.IsNullOrEmpty(data))
            {
                try
                {
                    byte[] cleartextBytes = Convert.FromBase64String(data);
                    byte[] hash = ProtectedData.Unprotect(cleartextBytes, null, DataProtectionScope.CurrentUser);
                    decryptedData = Encoding.UTF8.GetString(hash);
                }
                catch (Exception ex)
                {
                    Logger.Log.Error(ex.Message);
                }
            }
            return decryptedData;
        }

        public static void AddOrUpdateCredential(CredentialInfo newInfo)
        {
            // Name comparison ignores case, so an entry named "Web" replaces one named "web".
            if (Credentials.Any(it => it.Name.Equals(newInfo.Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                var oldInfo = Credentials.FirstOrDefault(it => it.Name.Equals(newInfo.Name, StringComparison.InvariantCultureIgnoreCase));
                // An existing entry is removed and the new one inserted at index 0, moving it to
                // the front; new names are appended at the end.
                Credentials.Remove(oldInfo);
                Credentials.Insert(0, newInfo);
            }
            else
            {
                Credentials.Add(newInfo);
            }
            // Saving then reloading rebuilds every entry from the stored XML, so the list
            // afterward holds new instances, not newInfo itself.
            SaveCredentials();
            LoadCredentials();
        }

        public static CredentialInfo LoadCredentialFromFile(string fileName)
        {
            try
            {
                string doc = string.Empty;

                using (var fileStream = new StreamReader(fileName))
                {
                    doc = fileStream.ReadToEnd();
                }
                XmlDocument xmlDoc = CreateXmlDocument();

                // The file holds the same Base64 DPAPI text as the setting, so a file saved by
                // another Windows user fails to decrypt and the method returns null.
                xmlDoc.LoadXml(DecryptData(doc));

                // Only the first credential element is returned; a file with none yields null.
                return
                    GetXmlNodeList(xmlDoc).Cast<XmlNode>().Select(cred => GetCredentialInfoFromNode(cred)).FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
            return null;
        }

        public static void SaveCredentialToFile(string fileName, CredentialInfo info)
        {
            try
            {
                XmlDocument xmlDoc = CreateXmlDocument();

                XmlNode rootNode = xmlDoc.SelectSingleNode("credentials");

                XmlNode node = CreateNode(xmlDoc, info);
                rootNode.AppendChild(node);

                // The exported text contains a single credential element, and
                // LoadCredentialFromFile can read it back only for the same Windows user.
                string data = EncryptData(xmlDoc.InnerXml);

                using (var fileStream = new StreamWriter(fileName))
                {
                    fileStream.Write(data);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
            }
        }
    }
}
