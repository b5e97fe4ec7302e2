using System;
namespace SolvaFen.Protocols
{
  public class DataReceivedArgs : System.EventArgs
  {
    private int byteCount;

    internal int GetByteCount()
    {
      return byteCount;
    }

    internal DataReceivedArgs (int dataSize)
    {
      byteCount = dataSize;
    }
  }
}
