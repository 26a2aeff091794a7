using System;

using Styx.Logging;

namespace Styx
{
	#region Class EventContext

	/// <summary>
	/// Context for events in addition to standard handler and callee parameters.
	/// </summary>
	/// <remarks>
	/// The class enables huge simplification, reduction of event parameters list.
	/// In addition it allows to define a logger to log errors which can 
	/// encounter during asynchronous and/or synchornous execution.
	/// </remarks>
	/// 
	public sealed class EventContext
	{
		/// <summary>
		/// Mutable holder passed to EventHelper; Exception is written back by the helper after a
		/// handler fails.
		/// </summary>
		private object			_sender;
		private EventArgs		_args;
		private EventHandler	_handler;

		private ILogger			_logger;

		private bool			_isException;
		private Exception		_exception;

		/// <summary>
		/// Initialize a new instance of <see cref="EventContext"/> class.
		/// </summary>
		public EventContext( ) : this( null, null, null, null, true ) { }
		/// <summary>
		/// Initialize a new instance of <see cref="EventContext"/> class.
		/// </summary>
		/// <param name="handler">Event handler</param>
		/// <param name="sender">Caller object</param>
		/// <param name="args">Event args</param>
		public EventContext( EventHandler handler, object sender, EventArgs args ) :
			this( handler, sender, args, null, true )
		{ }
		/// <summary>
		/// Initialize a new instance of <see cref="EventContext"/> class.
		/// </summary>
		/// <param name="handler">Event handler</param>
		/// <param name="sender">Caller object</param>
		/// <param name="args">Event args</param>
		/// <param name="logger">Logger object</param>
		/// <param name="isException">Re-throw handler exception or process
		/// by logging only</param>
		public EventContext( EventHandler handler, object sender, EventArgs args, ILogger logger, bool isException )
		{
			_sender		= sender;
			_handler	= handler;
			
			_args		= args;

			_logger		= logger;

			// Defaults to true in the shorter constructors, so handler failures propagate unless
			// turned off.
			_isException= isException;
			_exception	= null;
		}

		/// <summary>
		/// The event sender
		/// </summary>
		public object Sender
		{
			get { return _sender; }

			set { _sender = value; }
		}

		/// <summary>
		/// The event args
		/// </summary>
		public EventArgs Args
		{
			get { return _args; }

			set { _args = value; }
		}

		/// <summary>
		/// The event handler
		/// </summary>
		public EventHandler Handler
		{
			get { return _handler; }

			set { _handler = value; }
		}

		/// <summary>
		/// The logger provider
		/// </summary>
		public ILogger Logger
		{
			get { return _logger; }

			set { _logger = value; }
		}

		/// <summary>
		/// If need to ignore or re-throw exception occurred synchronous or asynchornous execution.
		/// </summary>
		public bool IsException
		{
			get { return _isException; }

			set { _isException = value; }
		}

		/// <summary>
		/// Exception occurred during execution
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }

			set { _exception = value; }
		}
	}

	/// <summary>
	/// Context for events in addition to standard generic handler and callee parameters.
	/// </summary>
	/// <remarks>
	/// The class enables huge simplification, reduction of event parameters list.
	/// In addition it allows to define a logger to log errors which can 
	/// encounter during asynchronous and/or synchornous execution.
	/// </remarks>
	/// 
	public sealed class EventContext<T> where T : EventArgs
	{
		/// <summary>
		/// Generic twin of EventContext with typed arguments and handler.
		/// </summary>
		private object				_sender;
		private T					_args;
		private EventHandler<T>		_handler;

		private ILogger				_logger;

		private bool				_isException;
		private Exception			_exception;

		/// <summary>
		/// Initialize a new instance of <see cref="EventContext"/> class.
		/// </summary>
		public EventContext( ) : this( null, null, default( T ), null, true ) { }
		/// <summary>
		/// Initialize a new instance of <see cref="EventContext"/> class.
		/// </summary>
		/// <param name="handler">Event handler</param>
		/// <param name="sender">Caller object</param>
		/// <param name="args">Event args</param>
		public EventContext( EventHandler<T> handler, object sender, T args ) :
			this( handler, sender, args, null, true )
		{ }
		/// <summary>
		/// Initialize a new instance of <see cref="EventContext"/> class.
		/// </summary>
		/// <param name="handler">Event handler</param>
		/// <param name="sender">Caller object</param>
		/// <param name="args">Event args</param>
		/// <param name="logger">Logger object</param>
		/// <param name="isException">Re-throw handler exception or process
		/// by logging only</param>
		public EventContext( EventHandler<T> handler, object sender, T args, ILogger logger, bool isException )
		{
			_sender		= sender;
			_handler	= handler;
			
			_args		= args;

			_logger		= logger;

			_isException= isException;
			_exception	= null;
		}

		/// <summary>
		/// The event sender
		/// </summary>
		public object Sender
		{
			get { return _sender; }

			set { _sender = value; }
		}

		/// <summary>
		/// The event args
		/// </summary>
		public T Args
		{
			get { return _args; }

			set { _args = value; }
		}

		/// <summary>
		/// The event handler
		/// </summary>
		public EventHandler<T> Handler
		{
			get { return _handler; }

			set { _handler = value; }
		}

		/// <summary>
		/// The logger provider
		/// </summary>
		public ILogger Logger
		{
			get { return _logger; }

			set { _logger = value; }
		}

		/// <summary>
		/// If need to ignore or re-throw exception occurred synchronous or asynchornous execution.
		/// </summary>
		public bool IsException
		{
			get { return _isException; }

			set { _isException = value; }
		}

		/// <summary>
		/// Exception occurred during execution
		/// </summary>
		public Exception Exception
		{
			get { return _exception; }

			set { _exception = value; }
		}
	}

	#endregion

	// **********************************************************************
	/// <summary>
	/// Event helper class.
	/// </summary>
	/// 
	public static class EventHelper
	{
		/// <summary>
		/// Performs event raise allowing the event handlers to work in parallel thread (if possible).
		/// </summary>
		/// <typeparam name="T">Event arguments type.</typeparam>
		/// <param name="context">Event context.</param>
		public static void OnAsyncEvent<T>( EventContext<T> context ) where T : EventArgs
		{
			// The context is shared with the pool thread; changing it after queuing affects the
			// raise in progress.
			System.Threading.ThreadPool.QueueUserWorkItem( EventWork<T>, context );
		}

		/// <summary>
		/// Performs event raise allowing the event handlers to work in parallel thread (if possible).
		/// </summary>
		/// <param name="context">Event context.</param>
		public static void OnAsyncEvent( EventContext context )
		{
			System.Threading.ThreadPool.QueueUserWorkItem( EventWork, context );
		}

		/// <summary>
		/// Performs event raise.
		/// </summary>
		/// <param name="context">Event context.</param>
		public static void OnEvent( EventContext context )
		{
			// A null context or handler list means nothing to raise and is not an error.
			if ( context == null )
			{
				return;
			}

			if ( context.Handler == null )
			{
				return;
			}

			// get list of multiple sinks
			Delegate[] l = context.Handler.GetInvocationList( );

			// now go throgh list
			EventHandler h;

			// Each subscriber runs separately so one failing handler does not stop later ones
			// unless rethrow is requested.
			foreach ( Delegate del in l )
			{
				h = (EventHandler) del;
				// invoke handler
				try
				{
					h.Invoke( context.Sender, context.Args );
				}
				catch ( Exception e )
				{
					// log exception if logger provided
					if ( ( context.Logger != null ) && ( context.Logger.IsEnabled ) )
					{
						// Logged before rethrow so the failure is recorded even when it
						// propagates.
						context.Logger.Write( Logging.Severity.Error,
							Logging.Category.Event, e.Message, e.ToString( ) );
					}

					// store exception in event arguments, in case we can not throw it
					// up to event initiator
					context.Exception = e;

					// need to re-throw exception?
					if ( context.IsException ) throw e;
				}
			}
		}

		/// <summary>
		/// Performs event raise.
		/// </summary>
		/// <typeparam name="T">Event arguments type.</typeparam>
		/// <param name="context">Event context.</param>
		public static void OnEvent<T>( EventContext<T> context ) where T : EventArgs
		{
			if ( context == null )
			{
				return;
			}

			if ( context.Handler == null )
			{
				return;
			}

			// get list of multiple sinks
			Delegate[] l = context.Handler.GetInvocationList( );

			// now go throgh list
			EventHandler<T> h;

			// Same per-handler isolation as the non-generic overload.
			foreach ( Delegate del in l )
			{
				h = (EventHandler<T>) del;
				// invoke handler
				try
				{
					h.Invoke( context.Sender, context.Args );
				}
				catch ( Exception e )
				{
					// log exception if logger provided
					if ( ( context.Logger != null ) && ( context.Logger.IsEnabled ) )
					{
						context.Logger.Write( Logging.Severity.Error,
							Logging.Category.Event, e.Message, e.ToString( ) );
					}

					// store exception in event arguments, in case we can not throw it
					// up to event initiator
					context.Exception = e;

					// need to re-throw exception?
					if ( context.IsException ) throw e;
				}
			}
		}

		/// <summary>
		/// Work thread routine responsible for event sending.
		/// </summary>
		/// <typeparam name="T">Event arguments type.</typeparam>
		/// <param name="state">Call state.</param>
		private static void EventWork<T>( object state ) where T : EventArgs
		{
			EventContext<T> context = state as EventContext<T>;

			if ( context == null )
			{
				return;
			}

			if ( context.Handler == null )
			{
				return;
			}

			// get list of multiple sinks
			Delegate[] l = context.Handler.GetInvocationList( );

			// now go throgh list
			EventHandler<T> h;

			// On the pool thread failures are never rethrown; they are only logged and stored in
			// context.Exception, with the last failure winning.
			foreach ( Delegate del in l )
			{
				h = (EventHandler<T>) del;
				// invoke async
				try
				{
					h.Invoke( context.Sender, context.Args );
				}
				catch ( Exception e )
				{
					// log exception if logger provided
					if ( ( context.Logger != null ) && ( context.Logger.IsEnabled ) )
					{
						context.Logger.Write( Logging.Severity.Error,
							Logging.Category.Event, e.Message, e.ToString( ) );
					}

					// store exception in event arguments, in case we can not throw it
					// up to event initiator
					context.Exception = e;
				}
			}
		}

		/// <summary>
		/// Work thread routine responsible for event sending.
		/// </summary>
		/// <param name="state">Call state.</param>
		private static void EventWork( object state )
		{
			EventContext context = state as EventContext;

			if ( context == null )
			{
				return;
			}

			if ( context.Handler == null )
			{
				return;
			}

			// get list of multiple sinks
			Delegate[] l = context.Handler.GetInvocationList( );

			// now go throgh list
			EventHandler h;

			// Same as the generic worker: errors are logged and kept, never rethrown.
			foreach ( Delegate del in l )
			{
				h = (EventHandler) del;
				// invoke async
				try
				{
					h.Invoke( context.Sender, context.Args );
				}
				catch ( Exception e )
				{
					// log exception if logger provided
					if ( ( context.Logger != null ) && ( context.Logger.IsEnabled ) )
					{
						context.Logger.Write( Logging.Severity.Error,
							Logging.Category.Event, e.Message, e.ToString( ) );
					}

					// store exception in event arguments, in case we can not throw it
					// up to event initiator
					context.Exception = e;
				}
			}
		}
	}
}
