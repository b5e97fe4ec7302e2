/*
 * Carries a local path, a remote path, an item type, a skip flag and an exception in public
 * writable fields, all first set by an internal constructor.
 */
namespace SolvaFen.Client;

public class FtpLoopArgs : EventArgs
{
    public bool Skip;
    public string LocalFile;
    public string RemoteFile;
    public Exception Error;
    public DirItemTypes ItemType;

    internal FtpLoopArgs(
        string localFile,
        string remoteFile,
        DirItemTypes itemType,
        bool skip,
        Exception error)
    {
        LocalFile = localFile;
        RemoteFile = remoteFile;
        ItemType = itemType;
        Skip = skip;
        Error = error;
    }
}
