using System;
// ReSharper disable once CheckNamespace
// no refactor this is a collection of classes
namespace SolvaFen.Exceptions.SSH
{
  [Serializable]
  public class SSH : System.Exception
  {
    public SSH(string message) : base(message)
    {
      
    }
  }

  public class AuthorizationException : SSH
  {
    public AuthorizationException(string customInfo) : base(customInfo) { }
  }
  public class LicenseInvalidException : SSH
  {
    public LicenseInvalidException(string customInfo) : base(customInfo) { }
  }
  public class ProtocolException : SSH
  {
    public ProtocolException(string customInfo) : base(customInfo) { }
  }

  public class TimeoutException : SSH
  {
    public TimeoutException(string customInfo) : base(customInfo) { }

  }

  public class InvalidSettingException : SSH
  {
    public InvalidSettingException(string customInfo) : base(customInfo) { }
  }

  public class InvalidStateException : SSH
  {
    public InvalidStateException(string customInfo) : base(customInfo) { }
  }

}
