using System;
using System.Net.Sockets;
using System.Threading;

namespace ProxyClient
{
    /// <summary>
    /// The IAsyncResult that BeginReceiveViaProxy returns when buffered bytes can be served without
    /// reading the socket. The bytes themselves are copied later by ReadFromBuffer.
    /// </summary>
    internal class ProxyAsyncResult : IAsyncResult
    {
        private AsyncCallback callback;
        private Object asyncState;
        private ManualResetEvent waitHandle;
        private bool completed;
        private Object[] buffers;

        public ProxyAsyncResult()
        {
            // The event starts signaled to match the completed state and follows SetCompleted.
            waitHandle = new ManualResetEvent(true);
            // Completed starts as true because the only producer invokes the callback immediately
            // after construction.
            completed = true;
        }

        public ProxyAsyncResult(AsyncCallback callback) : this()
        {
            this.callback = callback;
        }

        public ProxyAsyncResult(AsyncCallback callback, Object state) : this(callback)
        {
            asyncState = state;
        }

        /// <summary>
        /// The finalizer only drops references and never disposes the event, so its handle is freed
        /// only by the event's own finalization.
        /// </summary>
        ~ProxyAsyncResult()
        {
            waitHandle = null;
            callback = null;
            asyncState = null;
            buffers = null;
        }

        #region "Properties"
        public Object AsyncState
        {
            get
            {
                return asyncState;
            }
        }

        public bool IsCompleted
        {
            get
            {
                return completed;
            }
        }

        public bool CompletedSynchronously
        {
            get
            {
                // This always reports false, even though BeginReceiveViaProxy runs the callback on
                // the calling thread.
                return false;
            }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                return waitHandle;
            }
        }
        #endregion


        /// <summary>
        /// Returns the callback of the call.
        /// </summary>            
        internal AsyncCallback GetCallback()
        {
            return callback;
        }

        internal Object[] GetBuffers()
        {
            return buffers;
        }

        /// <summary>
        /// Method to set the result data
        /// </summary>            
        /// <param name="data">Information for results</param>
        internal void SetBuffers(Object[] data)
        {
            buffers = data;
        }

        /// <summary>
        /// Method to mark the data as completed or not.
        /// </summary>            
        /// <param name="isCompleted">True when completed.</param>
        internal void SetCompleted(bool isCompleted)
        {
            completed = isCompleted;
            if (isCompleted) waitHandle.Set(); else waitHandle.Reset();
        }
    }
}
