using System;
namespace SolvaFen.Protocols
{
  public class LoginChallengeArgs : System.EventArgs
  {
    internal string PromptText;
    public string Prompt
    {
      get
      {
        return PromptText;
      }
    }

    public string Response;

    internal LoginChallengeArgs(string prompt, string echo)
    {
      PromptText = prompt;
      Response = echo;
    }
  }
}
