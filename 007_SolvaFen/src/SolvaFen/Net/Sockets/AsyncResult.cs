using System;
using System.Threading;
using System.Runtime.Remoting.Messaging;

namespace SolvaFen.Net.Sockets
{
	/// <summary>
	/// Default AsyncResult implementation.
	/// </summary>
	public partial class AsyncResult : IAsyncResult
	{
		private AsyncCallback _callback;
		private object _state;
		private ManualResetEvent _event;
		private bool _complete;
		private object[] _pars;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="cb">Call back for async results</param>
		public AsyncResult(AsyncCallback cb) : this()
		{ 
			_callback = cb; 
		}

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="cb">Call back for async results</param>
		/// <param name="State">Object in use.</param>
		public AsyncResult(AsyncCallback cb, object State) : this(cb)
		{ 
			// Runs after the callback constructor, so both callback and state are set.
			_state = State; 
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~AsyncResult()
		{
			_event = null;
			_callback = null;
			_state = null;
			_pars = null;
		}

		/// <summary>
		/// Current state.
		/// </summary>
		public object AsyncState
		{
			get { return _state; }
		}

		/// <summary>
		/// Indicates if operation completed.
		/// </summary>
		public bool IsCompleted
		{
			get { return _complete; }
		}

		/// <summary>
		/// Indicates if operation completed synchrously.
		/// </summary>
		public bool CompletedSynchronously
		{
			// Always false, so callers following the IAsyncResult pattern must never assume the
			// result was ready when the begin call returned.
			get { return false; }
		}

		/// <summary>
		/// Async Wait event handle for .Net framework functions.
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get { return _event; }
		}

		/// <summary>
		/// Call back method for async operations.
		/// </summary>
		internal AsyncCallback Callback
		{
			get { return _callback; }
		}

		/// <summary>
		/// Parameters passed in.
		/// </summary>
		internal object[] Parameters
		{
			get { return _pars; }
			// Stores the caller's array reference, so later changes to that array show through
			// Parameters.
			set { _pars = value; }
		}

		/// <summary>
		/// Marks whether operation has completed.
		/// </summary>
		internal void Completed(bool status)
		{ 
			// Sets only the flag read by IsCompleted; this method neither signals AsyncWaitHandle
			// nor invokes Callback. Passing false marks the operation as not completed again.
			_complete = status; 
		}
	}
}
