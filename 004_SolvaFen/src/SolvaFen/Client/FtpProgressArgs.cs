/*
 * Carries a position and a total as 64-bit longs, set internally and read-only to subscribers.
 */
namespace SolvaFen.Client;

public class FtpProgressArgs : EventArgs
{
    internal long PositionValue,
        TotalValue;

    internal FtpProgressArgs(long position, long total)
    {
        PositionValue = position;
        TotalValue = total;
    }

    public long Position => PositionValue;

    public long Total => TotalValue;
}
