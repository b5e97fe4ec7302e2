using System;

namespace SolvaFen.Server
{
    /// <summary>
    /// Signals a setting value that cannot be used.
    /// </summary>
    public class InvalidSettingException : Exception
    {
        public InvalidSettingException(string customInfo) : base(customInfo) { }
    }

    /// <summary>
    /// Signals a license that failed its checks.
    /// </summary>
    public class LicenseInvalidException : Exception
    {
        public LicenseInvalidException(string customInfo) : base(customInfo) { }
    }
}
