/*
 * Carries a command string with its integer reply code and reply text in public writable fields.
 */
namespace SolvaFen.Client;

public class FtpReplyArgs : EventArgs
{
    public string Command;
    public int ReplyCode;
    public string ReplyText;

    internal FtpReplyArgs(string command, int replyCode, string replyText)
    {
        Command = command;
        ReplyCode = replyCode;
        ReplyText = replyText;
    }
}
