using Core;

namespace SolvaFen.Client
{
	public partial class SSH : global::System.ComponentModel.Component
	{

		internal SshSession Engine;
		internal bool isActive = false;
		/// <summary>
		/// The engine gets its owner before any handler is registered, so callbacks can reach this
		/// component. Each handler then forwards one engine event to the matching public event.
		/// </summary>
		public SSH()
		{
			this.Engine = new SshSession();
			this.Engine.owner = this;
			this.Engine.SetHandler (new SshSession.ConnectedHandler (this.OnConnected));
			this.Engine.SetHandler (new SshSession.ConnectionClosedHandler (this.OnDisconnected));
			this.Engine.SetHandler (new SshSession.DataReceivedHandler (this.OnDataReceived));
			this.Engine.SetHandler (new SshSession.FingerprintHandler (this.OnFingerPrint));
			this.Engine.SetHandler (new SshSession.StateChangedHandler (this.OnStateChanged));
			// Authentication notifications from the engine are raised to users as
			// PromptReceivedEvent.
			this.Engine.SetHandler (new SshSession.AuthenticatedHandler (this.OnPromptReceived));
			this.Engine.SetHandler (new SshSession.CryptoInfoHandler (this.OnCryptoInformation));
			this.Engine.SetHandler (new SshSession.LoginChallengeHandler (this.OnLoginChallenge));
		}
	}
}
