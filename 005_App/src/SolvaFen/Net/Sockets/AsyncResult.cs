/*
 * Provides a minimal IAsyncResult that is created completed, with a signalled wait handle, a
 * callback, a caller state and an optional object array that internal code reads and replaces.
 * CompletedSynchronously reports false even when the callback runs inline, as
 * SocksSocket.BeginProxyReceive does.
 */
using System;
using System.Threading;

namespace SolvaFen.Net.Sockets
{
	public class AsyncResult : IAsyncResult
	{
		private AsyncCallback callback;

		private object state;

		private ManualResetEvent waitHandle;

		private bool completed;

		private object[] stateArray;

		public object AsyncState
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

		public bool CompletedSynchronously
		{
			get
			{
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

		public AsyncResult()
		{
			waitHandle = new ManualResetEvent(true);
			// A new instance counts as completed from the start. The wait handle is created
			// signalled to match.
			completed = true;
		}

		public AsyncResult(AsyncCallback cb)
			: this()
		{
			callback = cb;
		}

		public AsyncResult(AsyncCallback cb, object State)
			: this(cb)
		{
			state = State;
		}

		~AsyncResult()
		{
			waitHandle = null;
			callback = null;
			state = null;
			stateArray = null;
		}

		internal AsyncCallback GetCallback()
		{
			return callback;
		}

		internal object[] GetStateArray()
		{
			return stateArray;
		}

		internal void SetStateArray(object[] value)
		{
			stateArray = value;
		}

		/// <summary>
		/// Changes only the flag. The wait handle stays signalled.
		/// </summary>
		internal void SetCompleted(bool value)
		{
			completed = value;
		}
	}
}
