/*
 * Represents an SNMP credential, either a v1/2c community string or an SNMPv3 session handle, with
 * Version choosing between them: below 3 means community mode, 3 and above means v3. It is saved
 * as an SNMPCredential element with an optional V3Credential child element. XmlHelper writes the
 * attributes and converts the v3 fields in both directions. Equality covers every field, including
 * the generated ID.
 */
using System;
using System.Xml;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.CredentialLibrary
{
    public class SNMPCredential : CredentialBase, ICredential, ICloneable
    {
        /// <summary>
        /// Defaults to 2, so a new credential is in v1/2c mode until Version is set to 3 or more.
        /// </summary>
        private byte _version = 0x02;
        private string _community = "public";
        private CV3SessionHandle _v3Creds;

        public byte Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public string Community
        {
            get { return _community; }
            set { _community = value; }
        }

        public CV3SessionHandle V3Credential
        {
            // An empty handle is created on first read, so merely reading this property makes
            // SerializeToXML write a V3Credential child and changes what Equals compares.
            get
            {
                if (_v3Creds == null)
                    _v3Creds = new CV3SessionHandle();
                return _v3Creds;
            }
            set { _v3Creds = value; }
        }

        public string DisplayName
        {
            get
            {

                // A credential without a name falls back to one asterisk per community character,
                // so community "public" shows as "******" without revealing the string.
                if (!string.IsNullOrEmpty(_name))
                    return _name;

                string s = string.Empty;


                foreach (char c in _community)
                {
                    s += "*";
                }

                return s;

            }
        }

        public string ListName
        {
            get
            {
                string display;
                // Version 2 yields "name [SNMPv1/2c]"; any version of 3 or above yields "name
                // [SNMPv3]".
                if (_version < 3)
                    display = " [SNMPv1/2c]";
                else
                    display = " [SNMPv3]";

                return _name + display;
            }
            set { _name = value; }
        }

        public SNMPCredential()
        {
        }

        /// <summary>
        /// The name stays empty and the ID is a new GUID; sessionHandle may be null, and the
        /// V3Credential getter then creates a handle on demand.
        /// </summary>
        public SNMPCredential(byte version, string community, CV3SessionHandle sessionHandle)
        {
            _version = version;
            _community = community;
            _v3Creds = sessionHandle;
        }

        public SNMPCredential(byte version, string community, CV3SessionHandle sessionHandle, string name)
        {
            _version = version;
            _community = community;
            _v3Creds = sessionHandle;
            _name = name;
        }

        /// <summary>
        /// Makes a deep copy of the v3 handle through its own copy constructor, but ID, Order and
        /// ReadOnly are not copied, so the result has a new GUID, Order 0 and ReadOnly true.
        /// </summary>
        public SNMPCredential(SNMPCredential cred)
        {
            _version = cred._version;
            _community = cred._community;
            _name = cred._name;
            if (cred._v3Creds != null)
            {
                _v3Creds = new CV3SessionHandle(cred._v3Creds);
            }
        }

        public object Clone()
        {
            // MemberwiseClone keeps the same ID and shares the same CV3SessionHandle object, so a
            // change made through the clone's V3Credential also shows in the original.
            SNMPCredential result = (SNMPCredential) MemberwiseClone();
            return result;
        }


        public void SerializeToXML(XmlElement element)
        {
            XmlDocument doc = element.OwnerDocument;
            XmlElement me = doc.CreateElement("SNMPCredential");
            element.AppendChild(me);

            // Version is written as a decimal number, for example "2", and ReadOnly as "True" or
            // "False", which is what DeserializeFromXML parses back.
            XmlHelper.SetAttribute(doc, me, "Version", _version.ToString());
            XmlHelper.SetAttribute(doc, me, "Community", _community.ToString());
            XmlHelper.SetAttribute(doc, me, "Name", _name.ToString());
            XmlHelper.SetAttribute(doc, me, "ID", _guid.ToString());
            XmlHelper.SetAttribute(doc, me, "Order", _order.ToString());
            XmlHelper.SetAttribute(doc, me, "ReadOnly", ((_readOnly) ? bool.TrueString : bool.FalseString));

            if (_v3Creds != null)
            {
                XmlElement v3cred = doc.CreateElement("V3Credential");
                me.AppendChild(v3cred);
                XmlHelper.SetV3Credentials(doc, v3cred, _v3Creds);
            }
        }

        public void DeserializeFromXML(XmlElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            // Attribute names are matched case-insensitively; unknown attributes are ignored, and
            // any attribute that is missing leaves the field's current value.
            foreach (XmlAttribute attrib in element.Attributes)
            {
                switch (attrib.Name.ToString().ToUpper())
                {
                    case "NAME":
                        _name = attrib.Value;
                        break;
                    case "VERSION":
                        int version = 0x02;
                        // When parsing fails, TryParse sets version to 0 rather than keeping 2, so
                        // an unreadable Version selects v1/2c mode as 0. The byte cast wraps large
                        // numbers: "300" becomes 44.
                        int.TryParse(attrib.Value, out version);
                        _version = (byte) version;
                        break;
                    case "COMMUNITY":
                        _community = attrib.Value;
                        break;
                    case "ID":
                        _guid = attrib.Value;
                        break;
                    case "ORDER":
                        int order = 2;
                        // As with Version, an unreadable Order becomes 0, not 2.
                        int.TryParse(attrib.Value, out order);
                        _order = order;
                        break;
                    case "READONLY":
                        bool ro = false;
                        // Any text that bool.TryParse does not accept, including an empty value,
                        // makes the credential writable.
                        bool.TryParse(attrib.Value, out ro);
                        _readOnly = ro;
                        break;
                }
            }

            // Reading stops at the first V3Credential child. When there is none, any handle
            // already present is kept.
            foreach (XmlElement xe in element.ChildNodes)
            {
                if (xe.Name == "V3Credential")
                {
                    _v3Creds = new CV3SessionHandle();
                    XmlHelper.GetV3Credential(xe, _v3Creds);
                    break;
                }
            }
        }

        public override string ToString()
        {
            // For v1/2c the output is the community and version, for example "public [2]"; for v3
            // it is the handle's text, or an empty string when there is no handle.
            if (_version < 3)
                return string.Format("{0} [{1}]", _community, _version.ToString());
            if (_v3Creds != null)
                return _v3Creds.ToString();
            return string.Empty;
        }

        public override bool Equals(object obj)
        {
            SNMPCredential cred = obj as SNMPCredential;
            if (cred == null)
                return false;
            if (!Object.Equals(_community, cred._community))
                return false;
            if (!Object.Equals(_guid, cred._guid))
                return false;
            if (!Object.Equals(_name, cred._name))
                return false;
            if (!_order.Equals(cred._order))
                return false;
            if (!_readOnly.Equals(cred._readOnly))
                return false;
            if (!Object.Equals(_v3Creds, cred._v3Creds))
                return false;
            if (!_version.Equals(cred._version))
                return false;
            return true;
        }

        /// <summary>
        /// True when the handle holds an auth key but no auth password, meaning the stored value is
        /// a key rather than a password to derive one from.
        /// </summary>
        public bool AuthPasswordIsKey()
        {
            return (_v3Creds != null &&
                    (_v3Creds.AuthPassword.Length == 0 && _v3Creds.AuthKey.Length > 0));
        }

        public bool PrivPasswordIsKey()
        {
            return (_v3Creds != null &&
                    (_v3Creds.PrivacyPassword.Length == 0 && _v3Creds.PrivacyKey.Length > 0));
        }

        /// <summary>
        /// Reads _v3Creds directly rather than through the lazy V3Credential getter, so for version
        /// 3 and above a handle must already be assigned.
        /// </summary>
        public string GetUniqueName()
        {
            if (_version < 3)
                return Community;
            else
                return _v3Creds.Username;
        }
    }
}
