/*
 * Holds one request with its timeout, an event created on first use and a thread-pool wait
 * registration; Dispose unregisters the wait, blocks until any running callback has ended, and
 * then closes the event.
 */
using System;
using System.Threading;

namespace Styx.Net.Services.Infrastructure
{
    sealed class Operation : IDisposable
    {
        readonly RequestObject _request;
        readonly TimeSpan _timeout;
        readonly object _lock = new object();
        /// <summary>
        /// Created lazily by the Event getter under _lock; Dispose takes and clears it under the
        /// same lock.
        /// </summary>
        ManualResetEvent _event;
        RegisteredWaitHandle _waitHandle;

        public Operation(RequestObject request, TimeSpan timeout)
        {
            _timeout = timeout;
            _request = request;
            _event = null;
            _waitHandle = null;
        }

        public void Dispose()
        {
            // Exchange hands the registration to only one caller, so concurrent Dispose calls
            // unregister it at most once.
            RegisteredWaitHandle waitHandle = Interlocked.Exchange(ref _waitHandle, null);

            ManualResetEvent ev = null;
            lock (_lock)
            {
                ev = _event;
                _event = null;
            }

            if (waitHandle != null)
            {
                // Unregister signals its own notify event once any running callback has
                // finished. Closing the event only after that keeps the pool from touching a
                // closed handle.
                using (ManualResetEvent unregistered = new ManualResetEvent(false))
                {
                    if (waitHandle.Unregister(unregistered))
                    {
                        unregistered.WaitOne();
                    }
                }
            }

            if (ev != null)
            {
                ev.Close();
            }
        }

        public RequestObject Request
        {
            get { return _request; }
        }

        public TimeSpan Timeout
        {
            get { return _timeout; }
        }

        /// <summary>
        /// The first access creates the event unsignaled; later accesses return the same instance
        /// until Dispose clears it.
        /// </summary>
        public ManualResetEvent Event
        {
            get
            {
                lock (_lock)
                {
                    if (_event == null)
                    {
                        _event = new ManualResetEvent(false);
                    }
                    return _event;
                }
            }
        }

        public RegisteredWaitHandle RegisteredWaitHandle
        {
            get
            {
                // CompareExchange with both arguments null never changes the field and serves as
                // an atomic read.
                return Interlocked.CompareExchange(ref _waitHandle, null, null);
            }
            set
            {
                Interlocked.Exchange(ref _waitHandle, value);
            }
        }
    }
}
