/*
 * Event data reporting a received byte count, stored as given with no range check.
 */
using System;

namespace SolvaFen.Protocols {
    public class DataReceivedArgs : EventArgs {
        private int bytesReceived;
        internal DataReceivedArgs(int length) {
            this.bytesReceived = length;
        }
        internal int GetBytesReceived() {
            return this.bytesReceived;
        }
    }
}
