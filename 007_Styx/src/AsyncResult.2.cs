using System;
using System.Threading;

namespace Styx
{
	#region Class AsyncResult

	/// <summary>
	/// Wrapper class for IAsyncResult interface with support for operation-specific
	/// data.
	/// </summary>
	/// <remarks>
	/// The class wraps instance of <b>IAsyncResult</b> interface, but with ability to
	/// provide <b>operation-specific</b> data.
	/// </remarks>
	/// 
	public sealed class AsyncResult<TData> : IAsyncResult
	{
		/// <summary>
		/// All IAsyncResult members delegate to this instance; only Data is added.
		/// </summary>
		private readonly IAsyncResult	_asyncResult;
		private readonly TData			_data;

		/// <summary>
		/// Initialize a new instance of the <see cref="AsyncResult"/> class.
		/// </summary>
		/// <param name="asyncResult">Existing instance of <see cref="IAsyncResult"/> class.</param>
		/// <param name="data">Operation-specific data</param>
		public AsyncResult( IAsyncResult asyncResult, TData data )
		{
			_asyncResult	= asyncResult;
			_data			= data;
		}

		/// <summary>
		/// Property which returns basic instance of <b>IAsyncResult</b>
		/// </summary>
		public IAsyncResult BaseAsyncResult
		{
			get { return _asyncResult; }
		}

		/// <summary>
		/// Property which returns operation-specific data for current async operation.
		/// </summary>
		public TData Data
		{
			get { return _data; }
		}

		#region IAsyncResult Members

		/// <summary>
		/// <see cref="IAsyncResult.AsyncState"/>
		/// </summary>
		public object AsyncState
		{
			get { return _asyncResult.AsyncState; }
		}

		/// <summary>
		/// <see cref="IAsyncResult.AsyncWaitHandle"/>
		/// </summary>
		public WaitHandle AsyncWaitHandle
		{
			get { return _asyncResult.AsyncWaitHandle; }
		}

		/// <summary>
		/// <see cref="IAsyncResult.CompletedSynchronously"/>
		/// </summary>
		public bool CompletedSynchronously
		{
			get { return _asyncResult.CompletedSynchronously; }
		}

		/// <summary>
		/// <see cref="IAsyncResult.IsCompleted"/>
		/// </summary>
		public bool IsCompleted
		{
			get { return _asyncResult.IsCompleted; }
		}

		#endregion
	}

	#endregion
}
