/*
 * Wraps an existing IAsyncResult so that callers see a different AsyncState and can carry extra
 * typed data, while completion, the wait handle and the synchronous flag are read through from the
 * wrapped result on every access.
 */
using System;
using System.Threading;

namespace Styx
{
	#region Class AsyncResult

	// *********************************************************************
	/// <summary>
	/// Wrapper for inner IAsyncResult
	/// </summary>
	/// 
	public sealed class AsyncResultWrapper<TData> : IAsyncResult
	{
		private readonly IAsyncResult	_asyncResult;

		private readonly TData		_data;
		private readonly object		_state;


		// ****************************************************************
		/// <summary>
		/// Initialize a new instance of the <see cref="AsyncResult"/> class.
		/// </summary>
		public AsyncResultWrapper( IAsyncResult asyncResult, object newState, TData data )
		{
			_asyncResult	= asyncResult;
			_state			= newState;

			_data			= data;
		}

		public IAsyncResult AsyncResult
		{
			get { return _asyncResult; }
		}

		public TData Data
		{
			get { return _data; }
		}

		#region IAsyncResult Members

		public object AsyncState
		{
			// Returns the state given to the constructor, not the wrapped result's state; the
			// inner state stays reachable through AsyncResult.
			get { return _state; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return _asyncResult.AsyncWaitHandle; }
		}

		public bool CompletedSynchronously
		{
			get { return _asyncResult.CompletedSynchronously; }
		}

		public bool IsCompleted
		{
			get { return _asyncResult.IsCompleted; }
		}

		#endregion
	}

	#endregion
}
