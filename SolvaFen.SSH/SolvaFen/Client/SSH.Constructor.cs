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
			this.Engine.Owner = this;
			this.Engine.AddConnected (new SshSession.ConnectedHandler (this.OnConnected));
			this.Engine.AddConnectionClosed (new SshSession.ConnectionClosedHandler (this.OnDisconnected));
			this.Engine.AddDataReceived (new SshSession.DataReceivedHandler (this.OnDataReceived));
			this.Engine.AddFingerprint (new SshSession.FingerprintHandler (this.OnFingerPrint));
			this.Engine.AddStateChanged (new SshSession.StateChangedHandler (this.OnStateChanged));
			// Authentication notifications from the engine are raised to users as
			// PromptReceivedEvent.
			this.Engine.AddAuthenticated (new SshSession.AuthenticatedHandler (this.OnPromptReceived));
			this.Engine.AddCryptoInfo (new SshSession.CryptoInfoHandler (this.OnCryptoInformation));
			this.Engine.AddLoginChallenge (new SshSession.LoginChallengeHandler (this.OnLoginChallenge));
		}
	}
}
