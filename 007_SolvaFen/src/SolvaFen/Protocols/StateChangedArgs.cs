/*
 * Event data for a session state transition, holding the previous and new SessionState values.
 */
using System;

namespace SolvaFen.Protocols {
    public class StateChangedArgs : EventArgs {
        internal ProxyClient.ProtocolSettings.SessionState OldState2;
        internal ProxyClient.ProtocolSettings.SessionState NewState2;
        /// <summary>
        /// Arguments are old state then new state; swapping them reports the transition backwards.
        /// </summary>
        internal StateChangedArgs(ProxyClient.ProtocolSettings.SessionState oldState, ProxyClient.ProtocolSettings.SessionState newState) {
            this.OldState2 = oldState;
            this.NewState2 = newState;
        }
        internal ProxyClient.ProtocolSettings.SessionState GetOldState() {
            return this.OldState2;
        }
        internal ProxyClient.ProtocolSettings.SessionState GetNewState() {
            return this.NewState2;
        }
    }
}
