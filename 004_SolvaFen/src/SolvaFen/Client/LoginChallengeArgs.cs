/*
 * Carries a challenge string and a response, both public fields that a handler can overwrite.
 */
namespace SolvaFen.Client;

public class LoginChallengeArgs : EventArgs
{
    public string Challenge;
    public string Response;

    internal LoginChallengeArgs(string challenge, string response)
    {
        Challenge = challenge;
        Response = response;
    }
}
