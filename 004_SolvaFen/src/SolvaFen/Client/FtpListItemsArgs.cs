/*
 * Carries one string, set internally and exposed read-only through FileInfo.
 */
namespace SolvaFen.Client;

public class FtpListItemsArgs : EventArgs
{
    internal string FileInfoText;

    internal FtpListItemsArgs(string fileInfo)
        => FileInfoText = fileInfo;

    public string FileInfo => FileInfoText;
}
