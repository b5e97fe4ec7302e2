using System;
namespace SolvaFen.Protocols
{
  public class ConnectedArgs : System.EventArgs
  {
    private System.Exception error;

    internal System.Exception GetFault()
    {
      return error;
    }

    internal ConnectedArgs(System.Exception ourError)
    {
      error = ourError;
    }

    public string Banner;
  }
}
