using Core;
using System;
namespace SolvaFen.Protocols
{
  public class StateChangedArgs : System.EventArgs
  {
    internal SshSession.ConnectionState OldState2;
    internal SshSession.ConnectionState NewState2;

    internal StateChangedArgs (SshSession.ConnectionState oldState, SshSession.ConnectionState newState)
    {
      OldState2 = oldState;
      NewState2 = newState;
    }

    internal SshSession.ConnectionState GetOldState()
    {
      return OldState2;
    }

    internal SshSession.ConnectionState GetNewState()
    {
      return NewState2;
    }
  }
}
