using Core;
using System;
namespace SolvaFen.Protocols
{
  public class StateChangedArgs : System.EventArgs
  {
    internal SshSession.ConnectionState NewState2;
    internal SshSession.ConnectionState OldState2;

    internal StateChangedArgs (SshSession.ConnectionState newState, SshSession.ConnectionState oldState)
    {
      NewState2 = newState;
      OldState2 = oldState;
    }

    internal SshSession.ConnectionState GetNewState()
    {
      return NewState2;
    }

    internal SshSession.ConnectionState GetOldState()
    {
      return OldState2;
    }
  }
}
