using Core;
using SolvaFen;
namespace SolvaFen.Client
{
	public partial class SSH
	{

		/// <summary>
		/// The banner is copied out to the handler and back again, so a handler can replace the
		/// banner the engine uses.
		/// </summary>
		internal void OnConnected (object Sender, SolvaFen.Protocols.ConnectedArgs Args)
		{
			ConnectedArgs ev = new ConnectedArgs (Args.GetFault ());
			ev.Banner = Args.Banner;
			if (this.ConnectedEvent != null)
				this.ConnectedEvent (this, ev);
			Args.Banner = ev.Banner;
		}

		internal void OnDisconnected (object Sender, System.EventArgs Args)
		{
			if (this.DisconnectedEvent != null)
				this.DisconnectedEvent (this, Args);
		}
		internal void OnDataReceived (object Sender, SolvaFen.Protocols.DataReceivedArgs Args)
		{
			DataReceivedArgs ev = new DataReceivedArgs (Args.GetByteCount ());
			if (this.DataReceivedEvent != null)
				this.DataReceivedEvent (this, ev);

		}

		internal void OnStateChanged (object Sender, SolvaFen.Protocols.StateChangedArgs Args)
		{
			StateChangedArgs ev = new StateChangedArgs ((SSH.States) Args.GetNewState (), (SSH.States) Args.GetOldState ());
			if (this.StateChangedEvent != null)
				this.StateChangedEvent (this, ev);
		}

		/// <summary>
		/// Accept is copied back even when no handler is attached, so the default value of Accept
		/// decides the outcome in that case.
		/// </summary>
		internal void OnFingerPrint (object Sender, SolvaFen.Protocols.FingerPrintArgs Args)
		{
			FingerPrintArgs ev = new FingerPrintArgs (ref Args.FingerPrint, Args.KeyBlob, Args.KeyAlgorithm);
			if (this.FingerPrintEvent != null)
				this.FingerPrintEvent (this, ev);
			Args.Accept = ev.Accept;
		}
		internal void OnPromptReceived (object Sender, System.EventArgs Args)
		{

			if (this.PromptReceivedEvent != null)
				this.PromptReceivedEvent (this, Args);

		}

		/// <summary>
		/// IsComplete is written back only when a handler is attached; otherwise the engine keeps
		/// its own value.
		/// </summary>
		internal void OnCryptoInformation (object Sender, SolvaFen.Protocols.CryptoInformationArgs Args)
		{
			CryptoInformationArgs ev = new CryptoInformationArgs (Args.GetKeyExchange (), Args.GetHostKey (),
				Args.GetClientToServerCipher (), Args.GetClientToServerMac (), Args.GetServerToClientCipher (), Args.GetServerToClientMac (), Args.GetClientToServerCompression (), Args.GetServerToClientCompression ());
			if (this.CryptoInformationEvent != null) {
				this.CryptoInformationEvent (this, ev);
				Args.IsComplete = ev.Accept;
			}

		}

		/// <summary>
		/// The response is written back only when a handler is attached; otherwise the engine's
		/// response stays unchanged.
		/// </summary>
		internal void OnLoginChallenge (object Sender, SolvaFen.Protocols.LoginChallengeArgs Args)
		{
			LoginChallengeArgs ev = new LoginChallengeArgs (Args.Prompt, Args.Response);
			if (this.LoginChallengeEvent != null) {
				this.LoginChallengeEvent (this, ev);
				Args.Response = ev.Response;
			}

		}
	}
}
