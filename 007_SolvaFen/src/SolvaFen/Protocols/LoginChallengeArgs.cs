/*
 * Event data for a login prompt. The prompt is read-only through Prompt, while handlers can
 * overwrite the public Response field.
 */
using System;

namespace SolvaFen.Protocols {
    public class LoginChallengeArgs : EventArgs {
        internal string PromptText;
        public string Response;
        internal LoginChallengeArgs(string prompt, string response) {
            this.PromptText = prompt;
            this.Response = response;
        }
        public string Prompt {
            get { return this.PromptText; }
        }
    }
}
