/*
 * Carries a new and an old States value, set together by an internal constructor and exposed
 * read-only.
 */
namespace SolvaFen.Client;

public class FtpStateChangedArgs : EventArgs
{
    internal States NewStateValue,
        OldStateValue;

    /// <summary>
    /// The new state comes first, then the old one.
    /// </summary>
    internal FtpStateChangedArgs(
        States newState,
        States oldState)
    {
        NewStateValue = newState;
        OldStateValue = oldState;
    }

    public States NewState => NewStateValue;

    public States OldState => OldStateValue;
}
