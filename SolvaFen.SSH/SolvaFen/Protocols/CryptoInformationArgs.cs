using System;
namespace SolvaFen.Protocols
{
  public class CryptoInformationArgs : System.EventArgs
  {
    internal string KeyExchange;
    internal string HostKey;
    internal string ClientToServerCipher;
    internal string ClientToServerMac;
    internal string ClientToServerCompression;
    internal string ServerToClientMac;
    internal string ServerToClientCipher;
    internal string ServerToClientCompression;
    internal bool IsComplete;

    internal CryptoInformationArgs (
      string keyExchange,
      string hostKey,
      string clientToServerCipher,
      string clientToServerMac,
      string serverToClientCipher,
      string serverToClientMac,
      string clientToServerCompression,
      string serverToClientCompression
    )
    {
      KeyExchange = keyExchange;
      HostKey = hostKey;
      ClientToServerCipher = clientToServerCipher;
      ClientToServerMac = clientToServerMac;
      ServerToClientCipher = serverToClientCipher;
      ServerToClientMac = serverToClientMac;
      ClientToServerCompression = clientToServerCompression;
      ServerToClientCompression = serverToClientCompression;
      IsComplete = true;
    }

    internal string GetKeyExchange()
    {
      return KeyExchange;
    }

    internal string GetHostKey()
    {
      return HostKey;
    }

    internal string GetClientToServerCipher()
    {
      return ClientToServerCipher;
    }

    internal string GetClientToServerMac()
    {
      return ClientToServerMac;
    }

    internal string GetServerToClientCipher()
    {
      return ServerToClientCipher;
    }

    internal string GetServerToClientMac()
    {
      return ServerToClientMac;
    }

    internal string GetClientToServerCompression()
    {
      return ClientToServerCompression;
    }

    internal string GetServerToClientCompression()
    {
      return ServerToClientCompression;
    }
  }
}
