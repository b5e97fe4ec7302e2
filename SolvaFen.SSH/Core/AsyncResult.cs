/*
 * Holds the state, callback and result objects of an asynchronous operation; every instance starts
 * completed with a signalled wait handle, so waiting on it never blocks, and
 * CompletedSynchronously always reports false.
 */
using System;

namespace Core
{
	internal class AsyncResult : IAsyncResult
	{
		private AsyncCallback callback;
		private Object state ;
		private System.Threading.ManualResetEvent waitHandle;
		private bool completed;
		/// <summary>
		/// Null until SetResults stores an array.
		/// </summary>
		private Object[]       results = null;
	
		public AsyncResult()
		{
			// SetCompleted later changes only the flag; the event stays signalled.
			waitHandle = new System.Threading.ManualResetEvent(true);
			completed = true;
		}
		public AsyncResult(AsyncCallback callback) : this()
		{
			this.callback = callback;
		}
		public AsyncResult(AsyncCallback callback, Object state) : this(callback)
		{
			this.state = state;
		}
		~AsyncResult()
		{
			waitHandle = null;
			callback = null;
			state = null;
			results = null;
		}
		public Object AsyncState
		{
			get
			{
				return state;
			}
		}
		public bool IsCompleted
		{
			get
			{
				return completed;
			}
		}
		public bool  CompletedSynchronously
		{
			get
			{
				return false;
			}
		}
		public System.Threading.WaitHandle AsyncWaitHandle
		{
			get
			{
				return waitHandle;
			}
		}	
		internal AsyncCallback       GetCompletionCallback()
		{
			return callback;
		}	
		internal Object[]      GetResults()
		{
			return results;
		}
		internal void      SetResults(Object[] values)
		{
			results = values;
		}
		internal void SetCompleted(bool value)
		{
			completed = value;
		}
	}   
}
