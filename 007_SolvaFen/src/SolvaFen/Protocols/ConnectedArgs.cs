/*
 * Event data for a connection attempt, carrying any exception it raised plus a public banner
 * string.
 */
using System;

namespace SolvaFen.Protocols {
    public class ConnectedArgs : EventArgs {
        private Exception exception;
        public string Banner;
        internal ConnectedArgs(Exception e) {
            this.exception = e;
        }
        internal Exception GetException() {
            return this.exception;
        }
    }
}
