using System;

namespace Styx
{
	#region Class AsyncContext

	/// <summary>
	/// Helper class for arguments of asynchronous operations.
	/// </summary>
	/// 
	public sealed class AsyncContext<TData>
	{
		/// <summary>
		/// A plain holder that carries callback, state and data together into an operation.
		/// </summary>
		private readonly AsyncCallback	_callback;
		private readonly object			_state;
		private readonly TData			_data;

		/// <summary>
		/// Initialize a new instance of the <see cref="AsyncContext"/> class.
		/// </summary>
		/// <param name="callback">Callback to be called when aynchronous operation is
		/// completed.</param>
		/// <param name="state">An object which is passed as state to callback delegate
		/// when it is called after the asynchronous operation is completed.</param>
		/// <param name="data">Operation-specific data</param>
		public AsyncContext( AsyncCallback callback, object state, TData data )
		{
			_callback	= callback;
			_state		= state;

			_data		= data;
		}

		/// <summary>
		/// Returns callback to be called when asynchronous operation is completed.
		/// </summary>
		public AsyncCallback Callback
		{
			get { return _callback; }
		}

		/// <summary>
		/// Returns state to be passed when asynchronous operation is completed.
		/// </summary>
		public object State
		{
			get { return _state; }
		}

		/// <summary>
		/// Returns operation-specific data.
		/// </summary>
		public TData Data
		{
			get { return _data; }
		}
	}

	#endregion
}
