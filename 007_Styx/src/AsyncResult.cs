using System;
using System.Threading;

namespace Styx
{
	#region Class AsyncResult

	// *********************************************************************
	/// <summary>
	/// Implementation of IAsyncResult interface
	/// </summary>
	/// <remarks>
	/// The 'source' generic parametere is available to allow simple way of
	/// matching EndXXX() with corresponding BeginXXXX(). Also it allows to
	/// get access to the source object that started the asynchronous operation.
	/// </remarks>
	/// 
	public sealed class AsyncResult<TSource, TData> : IAsyncResult, IDisposable
		where TSource : class
	{
		/// <summary>
		/// Thread that created the result; Complete compares against it to report
		/// CompletedSynchronously.
		/// </summary>
		private readonly int		_threadId;
		private readonly bool		_disposeData;

		private readonly TData		_data;
		private readonly TSource	_source;
		private readonly AsyncCallback	_callback;
		private readonly object		_state;

		private volatile bool		_isCompleted;
		private volatile bool		_completedSynchronously;

		private object				_result;
		private readonly object		_lock = new object( );
		
		/// <summary>
		/// Created lazily by AsyncWaitHandle; guarded by _lock together with the completion signal.
		/// </summary>
		private ManualResetEvent	_event;
		private Exception			_exception;

		/// <summary>
		/// Initialize a new instance of the <see cref="AsyncResult"/> class.
		/// </summary>
		/// <param name="source">Source object which starts asynchronous operation.</param>
		/// <param name="callback">Callback to be called when aynchronous operation is
		/// completed.</param>
		/// <param name="state">An object which is passed as state to callback delegate
		/// when it is called after the asynchronous operation is completed.</param>
		public AsyncResult( TSource source, AsyncCallback callback, object state ) :
			this( source, default( TData ), callback, state, false ) { }

		/// <summary>
		/// Initialize a new instance of the <see cref="AsyncResult"/> class.
		/// </summary>
		/// <param name="source">Source object which starts asynchronous operation.</param>
		/// <param name="data">Operation-specific data</param>
		/// <param name="callback">Callback to be called when aynchronous operation is
		/// completed.</param>
		/// <param name="state">An object which is passed as state to callback delegate
		/// when it is called after the asynchronous operation is completed.</param>
		public AsyncResult( TSource source, TData data, AsyncCallback callback, object state ) :
			this( source, data, callback, state, false ) { }

		/// <summary>
		/// Initialize a new instance of the <see cref="AsyncResult"/> class.
		/// </summary>
		/// <param name="source">Source object which starts asynchronous operation.</param>
		/// <param name="data">Operation-specific data</param>
		/// <param name="callback">Callback to be called when aynchronous operation is
		/// completed.</param>
		/// <param name="state">An object which is passed as state to callback delegate
		/// when it is called after the asynchronous operation is completed.</param>
		/// <param name="disposeData">Specify if need dispose operation-specific data
		/// upon receive request to dispose too.</param>
		public AsyncResult( TSource source, TData data, AsyncCallback callback, object state, bool disposeData )
		{
			// Captured at construction, so a result built on one thread and completed on the same
			// thread counts as synchronous.
			_threadId	= Thread.CurrentThread.ManagedThreadId;

			_source		= source;
			_data		= data;
			_callback	= callback;
			_state		= state;

			_disposeData	= disposeData;

			_result		= null;
			_event		= null;

			_isCompleted			= false;
			_completedSynchronously	= false;
			
			_exception				= null;
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		public void Dispose( )
		{
			// The lock keeps Close from racing with AsyncWaitHandle creating or Complete setting
			// the event.
			lock ( _lock )
			{
				// handle and close manual reset event if any
				if ( _event != null )
				{
					_event.Close( );
				}
			}

			// dispose operation-specific data if requested
			if ( ( _data != null ) && ( _data is IDisposable ) && _disposeData )
			{
				((IDisposable) _data).Dispose( );
			}
		}

		/// <summary>
		/// State of asynchronous operation.
		/// </summary>
		/// <remarks>
		/// The property is from <see cref="IAsyncResult"/> interface.
		/// </remarks>
		public object AsyncState
		{
			get { return _state; }
		}

		/// <summary>
		/// Async wait handle.
		/// </summary>
		/// <remarks>
		/// The property is from <see cref="IAsyncResult"/> interface.
		/// </remarks>
		public WaitHandle AsyncWaitHandle
		{
			get
			{
				WaitHandle handle;

				lock ( _lock )
				{
					if ( _event == null )
					{
						// The event starts signalled if the operation already finished, so a late
						// waiter does not block forever.
						_event = new ManualResetEvent( _isCompleted );
					}

					handle = _event;
				}

				return handle;
			}
		}

		/// <summary>
		/// Specifies whether the asynchronous operation was completed
		/// synchronously.
		/// </summary>
		/// <remarks>
		/// The property is from <see cref="IAsyncResult"/> interface.
		/// </remarks>
		public bool CompletedSynchronously
		{
			get { return _completedSynchronously; }
		}

		/// <summary>
		/// Specifies whether async operation has been completed or not.
		/// </summary>
		/// <remarks>
		/// The property is from <see cref="IAsyncResult"/> interface.
		/// </remarks>
		public bool IsCompleted
		{
			get { return _isCompleted; }
		}

		/// <summary>
		/// Exception occurred during async operation execution.
		/// </summary>
		/// <remarks>
		/// The property allows to check if async operation failed because of some
		/// exception. This may change <see cref="IsCompleted"/> property value,
		/// which was set during <see cref="Complete"/> mehtod call. So this properties
		/// is the only one way how to check if opertion failed.
		/// </remarks>
		public Exception Exception
		{
			// A compare-exchange that never changes the field acts as a full-fence read of it.
			get { return Interlocked.CompareExchange<Exception>( ref _exception, null, null ); }

			set { Interlocked.Exchange<Exception>( ref _exception, value ); }
		}

		/// <summary>
		/// Source object which started asynchronous operation.
		/// </summary>
		/// <remarks>
		/// Source object provided a simple way to access parameters of asynchronous
		/// operation if needed and allows to make a simple check in EndXXXX methods
		/// to ensure that EndXXXX method is called corresponding BeginXXX method.
		/// </remarks>
		public TSource Source
		{
			get { return _source; }
		}

		/// <summary>
		/// Callback which is to be called when asynchronous operation is completed.
		/// </summary>
		public AsyncCallback Callback
		{
			get { return _callback; }
		}

		/// <summary>
		/// Operation-specific data.
		/// </summary>
		public TData Data
		{
			get { return _data; }
		}

		/// <summary>
		/// Result of asynchronous operation.
		/// </summary>
		/// <remarks>
		/// The property provides a simple way how to get access to asynchronous operation
		/// result
		/// </remarks>
		public object Result
		{
			// Same full-fence read pattern as Exception, so a result set on another thread is seen
			// by EndOperation.
			get { return Interlocked.CompareExchange<object>( ref _result, null, null ); }

			set { Interlocked.Exchange<object>( ref _result, value ); }
		}

		/// <summary>
		/// Marks async operation as completed.
		/// </summary>
		/// <remarks>
		/// The method should be used to indicate successful completion or operation.
		/// If the operation was completed with some exception, then <see cref="Exception"/>
		/// property should be used instead. All method does it to invoking all required
		/// mechanism to mark operation as completed.
		/// </remarks>
		/// 
		public void Complete( )
		{
			lock ( _lock )
			{
				// prevent multiple invocation of completion procedure
				if ( _isCompleted )
				{
					// Only the first call runs the completion steps; the check and the flag are
					// under the lock, so of two racing callers only one passes.
					return;
				}

				// update completion flag
				_completedSynchronously	= ( Thread.CurrentThread.ManagedThreadId == _threadId );
				// The flag is set under the lock that creates the event, so a handle created
				// after this point starts signalled.
				_isCompleted			= true;

				// signal event if it was created
				if ( _event != null )
				{
					_event.Set( );
				}
			}

			// invoke callback if specified
			if ( _callback != null )
			{
				// The callback runs on the completing thread after waiters are released.
				_callback( this );
			}
		}

		/// <summary>
		/// Waits for completion of asynchronous operation.
		/// </summary>
		/// <remarks>
		/// The method blocks calling thread until the asynchronous operration is completed.
		/// </remarks>
		/// 
		public void WaitForComplete( )
		{
			// only wait if still in progress
			if ( !IsCompleted )
			{
				// Reading AsyncWaitHandle may create the event; it is created signalled if
				// completion happened meanwhile.
				AsyncWaitHandle.WaitOne( );
			}
		}

		// Helper routine for EndXXX methods
		/// <summary>
		/// Processed an asynchrnous operation
		/// </summary>
		/// <param name="asyncResult">Basic result of an asynchronous operation with
		/// operation-specific data</param>
		/// <param name="source">Expected source of the asynchronous operation - i.e.
		/// the object posted the async operation.</param>
		/// <param name="beginOperationName">Name of Begin operation method.</param>
		/// <param name="asyncResultArgumentName">Name of the Async Result paramter
		/// in EndXXXX method</param>
		public static object EndOperation( IAsyncResult asyncResult, TSource source, string beginOperationName, string asyncResultArgumentName = "asyncResult" )
		{
			// ensure that argument was provided
			if ( asyncResult == null )
			{
				throw new ArgumentNullException( asyncResultArgumentName );
			}

			// A result of another generic instantiation or another IAsyncResult type yields null
			// here and is rejected below.
			AsyncResult<TSource, TData> result = asyncResult as AsyncResult<TSource, TData>;

			// check if result belongs to this type of AsyncResult with desired source
			if ( ( result == null ) || ( result.Source != source ) )
			{
				// The source check ties the result to the object whose Begin method produced it.
				throw new ArgumentException( string.Format( Properties.Resources.Tmp_InvalidAsyncResult, asyncResultArgumentName, beginOperationName ) );
			}

			object returnResult;

			// wait until the operation is completed and dispose the async result
			using ( result )
			{
				// Disposal by the using block closes the event and, if requested, the data, so the
				// result must not be used after EndOperation.
				result.WaitForComplete( );

				// throw exception if any
				if ( result.Exception != null )
				{
					// Rethrowing here resets the stack trace of the stored exception.
					throw result.Exception;
				}

				returnResult	= result.Result;
			}

			return returnResult;
		}
	}

	#endregion
}
