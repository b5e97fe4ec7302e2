/*
 * Defines SFTP failure kinds that all derive from one base class, so a single catch on the base
 * type handles any of them. Each subclass only forwards its text to Exception.Message, so the type
 * alone tells one failure from another.
 */
using System;

namespace SolvaFen.Exceptions.SFTP
{
    ////////////////////////
    // BASE EXCEPTION TYPE
    ////////////////////////
    [Serializable]
    public class SFTP : Exception
    {
        /// <summary>
        /// No constructor takes an inner exception, so a wrapped cause cannot be attached.
        /// </summary>
        public SFTP(string message) : base(message) { }
    }

    ////////////////////////
    // OTHER EXCEPTIONS
    ////////////////////////
    public class AuthorizationException : SFTP
    {
        public AuthorizationException(string customInfo) : base(customInfo) { }
    }

    public class LicenseInvalidException : SFTP
    {
        public LicenseInvalidException(string customInfo) : base(customInfo) { }
    }

    public class ProtocolException : SFTP
    {
        public ProtocolException(string customInfo) : base(customInfo) { }
    }

    public class ServerException : SFTP
    {
        public ServerException(string customInfo) : base(customInfo) { }
    }

    /// <summary>
    /// Within this namespace the name means this class, not System.TimeoutException, which a catch
    /// for this type will not match.
    /// </summary>
    public class TimeoutException : SFTP
    {
        public TimeoutException(string customInfo) : base(customInfo) { }
    }

    public class InvalidSettingException : SFTP
    {
        public InvalidSettingException(string customInfo) : base(customInfo) { }
    }

    public class InvalidStateException : SFTP
    {
        public InvalidStateException(string customInfo) : base(customInfo) { }
    }
}
