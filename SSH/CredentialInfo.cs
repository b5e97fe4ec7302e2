/*
 * Plain data holder for one saved login: name, host, user name, password, protocol and favorite
 * flag.
 */
using ValteMex.Net.CredentialLibrary;

namespace SSH
{
    public class CredentialInfo
    {
        public string Username { get; set; }

        public string Host { get; set; }

        public string Password { get; set; }

        public string Name { get; set; }

        public TelnetProtocols Protocol { get; set; }

        public bool IsFavorite { get; set; }
    }
}
