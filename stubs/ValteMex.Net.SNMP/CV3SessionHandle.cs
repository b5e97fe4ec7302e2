// Stand-in for the maker's SNMP library (ValteMex.Net.SNMP), which no registry serves.
// It holds only the SNMPv3 session fields and enums that the credential library reads and writes.
namespace ValteMex.Net.SNMP
{
    public enum SNMPAuth
    {
        None,
        HMAC_MD5,
        HMAC_SHA1
    }

    public enum SNMPPriv
    {
        None,
        DES56,
        AES128,
        AES192,
        AES256
    }

    public enum SNMPv3SecurityOption
    {
        noAuthNoPriv,
        authNoPriv,
        authPriv
    }

    public class CV3SessionHandle
    {
        public string Username { get; set; }
        public string ContextName { get; set; }
        public SNMPAuth AuthType { get; set; }
        public string AuthKey { get; set; }
        public string AuthPassword { get; set; }
        public SNMPPriv PrivacyType { get; set; }
        public string PrivacyKey { get; set; }
        public string PrivacyPassword { get; set; }

        public CV3SessionHandle()
        {
        }

        public CV3SessionHandle(CV3SessionHandle other)
        {
            Username = other.Username;
            ContextName = other.ContextName;
            AuthType = other.AuthType;
            AuthKey = other.AuthKey;
            AuthPassword = other.AuthPassword;
            PrivacyType = other.PrivacyType;
            PrivacyKey = other.PrivacyKey;
            PrivacyPassword = other.PrivacyPassword;
        }
    }
}
