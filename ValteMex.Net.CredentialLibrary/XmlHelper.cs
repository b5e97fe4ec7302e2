/*
 * Provides static helpers that write string attributes onto XML elements and convert SNMPv3
 * settings to and from attribute text. SetV3Credentials and GetV3Credential work as a pair: the
 * first writes eight attributes from a CV3SessionHandle, and the second fills a handle from
 * whichever of those attributes are present. On the way back, type names go through
 * GetSNMPv3AuthType and GetSNMPv3PrivType. Those parsers match case-insensitively on a prefix and
 * return a default when nothing matches.
 */
using System;
using System.Xml;
using ValteMex.Net.SNMP;

namespace ValteMex.Net.CredentialLibrary
{
    public static class XmlHelper
    {
        public static void SetAttribute(XmlDocument doc, XmlElement ele, string name, string value)
        {
            // The attribute is created through doc so that it belongs to the same document as ele;
            // SetAttributeNode replaces any existing attribute with the same name.
            XmlAttribute att = doc.CreateAttribute(name);
            att.Value = value;
            ele.SetAttributeNode(att);
        }

        public static string BoolToString(bool val)
        {
            if (val == false)
                return "0";
            else
                return "1";
        }

        /// <summary>
        /// Only the exact text "1" gives true; "0", "true", null and empty text all give false,
        /// which mirrors BoolToString.
        /// </summary>
        public static bool XMLStringToBool(string str)
        {
            if (string.IsNullOrEmpty(str))
                return false;
            return (str == "1");
        }

        public static void SetV3Credentials(XmlDocument doc, XmlElement ele, CV3SessionHandle handle)
        {

            SetAttribute(doc, ele, "Username", handle.Username);
            SetAttribute(doc, ele, "ContextName", handle.ContextName);
            // AuthType and PrivacyType are written as enum member names, for example "HMAC_SHA1",
            // which the Get parsers below must map back.
            SetAttribute(doc, ele, "AuthType", handle.AuthType.ToString());
            SetAttribute(doc, ele, "AuthKey", handle.AuthKey);
            SetAttribute(doc, ele, "AuthPassword", handle.AuthPassword);
            SetAttribute(doc, ele, "PrivacyType", handle.PrivacyType.ToString());
            SetAttribute(doc, ele, "PrivacyKey", handle.PrivacyKey);
            SetAttribute(doc, ele, "PrivacyPassword", handle.PrivacyPassword);

        }

        public static void GetV3Credential(XmlElement ele, CV3SessionHandle handle)
        {
            if (ele == null)
                throw new ArgumentNullException("ele");

            if (handle == null)
                throw new ArgumentNullException("handle");

            // Names are matched case-insensitively, and attributes that are absent leave the
            // handle's existing values in place.
            foreach (XmlAttribute attrib in ele.Attributes)
            {
                switch (attrib.Name.ToUpper())
                {
                    case "USERNAME":
                        handle.Username = attrib.Value;
                        break;
                    case "CONTEXTNAME":
                        handle.ContextName = attrib.Value;
                        break;
                    case "AUTHTYPE":
                        handle.AuthType = GetSNMPv3AuthType(attrib.Value);
                        break;
                    case "AUTHKEY":
                        handle.AuthKey = attrib.Value;
                        break;
                    case "AUTHPASSWORD":
                        handle.AuthPassword = attrib.Value;
                        break;
                    case "PRIVACYTYPE":
                        handle.PrivacyType = GetSNMPv3PrivType(attrib.Value);
                        break;
                    case "PRIVACYKEY":
                        handle.PrivacyKey = attrib.Value;
                        break;
                    case "PRIVACYPASSWORD":
                        handle.PrivacyPassword = attrib.Value;
                        break;
                }
            }

        }

        public static SNMPv3SecurityOption GetSNMPv3SecurityOption(string value)
        {
            // Each Compare checks only the first N characters of value, so "authPrivExtra" still
            // matches authPriv; text that matches nothing falls back to authNoPriv.
            if (string.Compare(value, 0, "noAuthNoPriv", 0, "noAuthNoPriv".Length, true) == 0)
                return SNMPv3SecurityOption.noAuthNoPriv;
            else if (string.Compare(value, 0, "authNoPriv", 0, "authNoPriv".Length, true) == 0)
                return SNMPv3SecurityOption.authNoPriv;
            else if (string.Compare(value, 0, "authPriv", 0, "authPriv".Length, true) == 0)
                return SNMPv3SecurityOption.authPriv;
            else
                return SNMPv3SecurityOption.authNoPriv;
        }

        public static SNMPAuth GetSNMPv3AuthType(string value)
        {
            // SetV3Credentials writes the enum name, e.g. "HMAC_SHA1".
            if (value.StartsWith("HMAC_", StringComparison.OrdinalIgnoreCase))
                value = value.Substring(5);
            // After the prefix is stripped, "HMAC_SHA1" becomes "SHA1" and maps to HMAC_SHA1, and
            // a bare "MD5" also maps to HMAC_MD5; anything unrecognised becomes None.
            if (string.Compare(value, 0, "None", 0, "None".Length, true) == 0)
                return SNMPAuth.None;
            else if (string.Compare(value, 0, "MD5", 0, "MD5".Length, true) == 0)
                return SNMPAuth.HMAC_MD5;
            else if (string.Compare(value, 0, "SHA1", 0, "SHA1".Length, true) == 0)
                return SNMPAuth.HMAC_SHA1;
            else
                return SNMPAuth.None;
        }

        public static SNMPPriv GetSNMPv3PrivType(string value)
        {
            // The specific AES-192 and AES-256 forms are tested before the bare "AES" prefix,
            // which would otherwise match all of them. "DES56" matches the "DES" prefix, "AES128"
            // reaches the AES128 branch, and unrecognised text falls back to None.
            if (string.Compare(value, 0, "None", 0, "None".Length, true) == 0)
                return SNMPPriv.None;
            else if (string.Compare(value, 0, "DES", 0, "DES".Length, true) == 0)
                return SNMPPriv.DES56;
            else if (string.Compare(value, 0, "AES-192", 0, "AES-192".Length, true) == 0 ||
                     string.Compare(value, 0, "AES192", 0, "AES192".Length, true) == 0)
                return SNMPPriv.AES192;
            else if (string.Compare(value, 0, "AES-256", 0, "AES-256".Length, true) == 0 ||
                     string.Compare(value, 0, "AES256", 0, "AES256".Length, true) == 0)
                return SNMPPriv.AES256;
            else if (string.Compare(value, 0, "AES-128", 0, "AES-128".Length, true) == 0 ||
                     string.Compare(value, 0, "AES128", 0, "AES128".Length, true) == 0 ||
                     string.Compare(value, 0, "AES", 0, "AES".Length, true) == 0)
                return SNMPPriv.AES128;
            else
                return SNMPPriv.None;
        }

    }

}
