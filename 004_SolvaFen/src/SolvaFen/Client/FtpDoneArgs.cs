/*
 * Pairs an integer error code with description text, both set by an internal constructor and
 * read-only to subscribers.
 */
namespace SolvaFen.Client;

public class FtpDoneArgs : EventArgs
{
    internal int ErrorCode;
    internal string DescriptionText;

    internal FtpDoneArgs(int Error, string description)
    {
        ErrorCode = Error;
        DescriptionText = description;
    }

    public int Error => ErrorCode;

    public string Description => DescriptionText;
}
