/*
 * Carries a host's X509 certificate, error text and SslPolicyErrors flags for a handler to
 * inspect.
 */
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace SolvaFen.Client;

public class HostCertificateArgs : EventArgs
{
    /// <summary>
    /// The constructor never sets this, so it stays true unless a handler sets it to false.
    /// </summary>
    public bool Accept = true;
    public X509Certificate Certificate;
    public string ErrorText;
    public SslPolicyErrors ErrorCode;

    internal HostCertificateArgs(
        X509Certificate ce,
        string errorText,
        SslPolicyErrors errorCode)
    {
        Certificate = ce;
        ErrorCode = errorCode;
        ErrorText = errorText;
    }
}
