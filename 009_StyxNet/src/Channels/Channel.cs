/*
 * Drives a channel's lifecycle. Open, BeginOpen/EndOpen, Close and BeginClose/EndClose move State
 * through private Start and Finish steps and call the abstract underscore methods that derived
 * classes implement for the transport. An exception from those methods moves the channel to
 * Faulted and is rethrown. Derived classes also get GoToClosedState and GoToFaultedState to report
 * an ended or failed transport, and RunAsync/EndAsync to build Begin/End pairs on the thread pool.
 * The check-and-set steps take the lock; the Finish steps write the volatile state without it.
 */
using System;
using System.Threading;
using Styx.Net.Properties;

namespace Styx.Net.Channels
{
    /// <summary>
    /// Base of the channels: runs the state changes of Open and Close, raises their events and
    /// goes to Faulted when an operation fails. Derived classes do the transport work.
    /// </summary>
    public abstract class Channel : IChannel, IDisposable
    {
        /// <summary>
        /// Guards the check-and-set of _state in StartOpening, StartClosing and GoToFaultedState,
        /// so two threads can't both pass the same check.
        /// </summary>
        private readonly object _lock = new object();
        private volatile ChannelState _state = ChannelState.Created;
        /// <summary>
        /// Set by Dispose. After that, StartOpening and the StreamChannel operations throw
        /// ObjectDisposedException, while Close does not check it.
        /// </summary>
        private volatile bool _isDisposed;

        public ChannelState State
        {
            get { return _state; }
        }

        public object BindObject { get; set; }

        public event EventHandler Opening;
        public event EventHandler Opened;
        public event EventHandler Closing;
        public event EventHandler Closed;
        public event EventHandler Faulted;

        #region Open and Close

        public void Open()
        {
            // Throws before any transport work unless the channel is still Created. A channel
            // opens at most once, and a closed one can't be reopened.
            StartOpening();
            try
            {
                _Open();
            }
            catch
            {
                GoToFaultedState();
                throw;
            }
            // Reached only when _Open returned normally. Opened is raised after State is already
            // Opened.
            FinishOpening();
        }

        public IAsyncResult BeginOpen(AsyncCallback callback, object state)
        {
            StartOpening();
            try
            {
                return _BeginOpen(callback, state);
            }
            catch
            {
                GoToFaultedState();
                throw;
            }
        }

        public void EndOpen(IAsyncResult asyncResult)
        {
            try
            {
                _EndOpen(asyncResult);
            }
            catch
            {
                GoToFaultedState();
                throw;
            }
            // State stays Opening between BeginOpen and EndOpen; only an EndOpen that succeeds
            // makes it Opened.
            FinishOpening();
        }

        public void Close()
        {
            // A repeated Close, or a Close after GoToClosedState, returns without calling _Close
            // or raising events. Faulted is not excluded, so closing a faulted channel runs _Close
            // and can reach Closed.
            if (!StartClosing())
                return;
            try
            {
                _Close();
            }
            catch
            {
                GoToFaultedState();
                throw;
            }
            FinishClosing();
        }

        public IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            StartClosing();
            return _BeginClose(callback, state);
        }

        public void EndClose(IAsyncResult asyncResult)
        {
            try
            {
                _EndClose(asyncResult);
            }
            catch
            {
                GoToFaultedState();
                throw;
            }
            FinishClosing();
        }

        protected abstract void _Open();
        protected abstract IAsyncResult _BeginOpen(AsyncCallback callback, object state);
        protected abstract void _EndOpen(IAsyncResult asyncResult);
        protected abstract void _Close();
        protected abstract IAsyncResult _BeginClose(AsyncCallback callback, object state);
        protected abstract void _EndClose(IAsyncResult asyncResult);

        private void StartOpening()
        {
            CheckDisposed();
            CheckFaulted();
            lock (_lock)
            {
                if (_state == ChannelState.Closing || _state == ChannelState.Closed)
                    throw new InvalidOperationException(Resources.Msg_ChannelIsClosingAndCanNotBeOpened);
                if (_state != ChannelState.Created)
                    throw new InvalidOperationException(Resources.Msg_ChannelIsUsed);
                _state = ChannelState.Opening;
            }
            Raise(Opening);
        }

        private void FinishOpening()
        {
            _state = ChannelState.Opened;
            Raise(Opened);
        }

        /// <summary>
        /// Returns false when the channel is already closing or closed.
        /// </summary>
        private bool StartClosing()
        {
            lock (_lock)
            {
                if (_state == ChannelState.Closing || _state == ChannelState.Closed)
                    return false;
                _state = ChannelState.Closing;
            }
            Raise(Closing);
            return true;
        }

        private void FinishClosing()
        {
            _state = ChannelState.Closed;
            // OnClosed lets a derived class act before Closed subscribers run.
            OnClosed();
            Raise(Closed);
        }

        /// <summary>
        /// The remote side ended the connection: the channel closes without a Close call.
        /// </summary>
        protected void GoToClosedState()
        {
            // Runs the same Closing and Closed steps and events as Close, but never calls _Close.
            if (StartClosing())
                FinishClosing();
        }

        #endregion

        #region Send and Receive

        public abstract IPacket Send(IPacket packet);
        public abstract IAsyncResult BeginSend(IPacket packet, AsyncCallback callback, object state);
        public abstract IPacket EndSend(IAsyncResult asyncResult);

        public abstract IPacket Receive();
        public abstract IAsyncResult BeginReceive(AsyncCallback callback, object state);
        public abstract IPacket EndReceive(IAsyncResult asyncResult);

        #endregion

        #region Faults and disposal

        /// <summary>
        /// Moves the channel to Faulted, once, and raises Faulted.
        /// </summary>
        protected void GoToFaultedState()
        {
            lock (_lock)
            {
                // A Faulted or Closed channel keeps its state and raises nothing; for example, a
                // receive failing after GoToClosedState leaves it Closed. A Closing channel can
                // still fault.
                if (_state == ChannelState.Faulted || _state == ChannelState.Closed)
                    return;
                _state = ChannelState.Faulted;
            }
            // The lock is released before OnFaulted and the Faulted handlers run.
            OnFaulted();
            Raise(Faulted);
        }

        protected virtual void OnFaulted()
        {
        }

        protected virtual void OnClosed()
        {
        }

        protected void CheckDisposed()
        {
            if (_isDisposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        protected void CheckFaulted()
        {
            if (_state == ChannelState.Faulted)
                throw new InvalidOperationException(Resources.Msg_ChannelIsFaulted);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases the transport without raising events; a faulted channel stays Faulted.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed)
                return;
            _isDisposed = true;
            // Releases the transport of any channel not yet Closed, Created and Faulted included.
            // Errors from _Close are swallowed, and no Closing or Closed event is raised.
            if (_state != ChannelState.Closed)
            {
                try
                {
                    _Close();
                }
                catch
                {
                }
                if (_state != ChannelState.Faulted)
                    _state = ChannelState.Closed;
            }
        }

        #endregion

        /// <summary>
        /// Runs an operation on the thread pool as the Begin half of a Begin/End pair.
        /// </summary>
        protected IAsyncResult RunAsync<T>(Func<T> operation, AsyncCallback callback, object state)
        {
            AsyncResult<Channel, T> asyncResult = new AsyncResult<Channel, T>(this, callback, state);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Exceptions are stored on the result rather than thrown on the pool thread,
                    // where an unhandled one would end the process. Complete runs in both cases.
                    asyncResult.Result = operation();
                }
                catch (Exception ex)
                {
                    asyncResult.Exception = ex;
                }
                asyncResult.Complete();
            });
            return asyncResult;
        }

        /// <summary>
        /// The End half of <see cref="RunAsync{T}"/>: waits and returns the result or throws.
        /// </summary>
        protected T EndAsync<T>(IAsyncResult asyncResult, string beginOperationName)
        {
            // Each End names its Begin and uses the same T as the RunAsync call: bool for
            // BeginOpen and BeginClose, IPacket for BeginSend and BeginReceive.
            return (T)AsyncResult<Channel, T>.EndOperation(asyncResult, this, beginOperationName);
        }

        private void Raise(EventHandler handler)
        {
            // The event's delegate is copied into the parameter when Raise is called, so an
            // unsubscribe on another thread can't null it between the check and the call. Handlers
            // run on the thread that changed the state.
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
