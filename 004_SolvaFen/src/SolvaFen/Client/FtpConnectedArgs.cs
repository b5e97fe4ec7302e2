/*
 * Carries one exception, set internally and read publicly through Error.
 */
namespace SolvaFen.Client;

public class FtpConnectedArgs : EventArgs
{
    internal Exception ErrorValue;

    internal FtpConnectedArgs(Exception error)
        => ErrorValue = error;

    public Exception Error => ErrorValue;
}
