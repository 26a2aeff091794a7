/*
 * Keeps a duplex session alive by ping. A timer ticks once per ping period, and each tick with no
 * Ping since the last one adds a fault under a lock on the instance. Once the faults reach
 * FaultCounter, a tick closes the channel of the single active session instead of raising
 * PingRequested. Each Begin method queues a worker on the thread pool that runs the synchronous
 * member, stores its result or exception on an AsyncResult and completes it. The matching End
 * method reads that result back through EndOperation.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Styx;
using Styx.Logging;
using Styx.Net.Services;

// ReSharper disable once CheckNamespace
namespace Styx.Net.Services
{
    /// <summary>
    /// Implement both sync and async interface for service, because synchronous methods are called in compositive service
    /// The WCF framework calls IAsyncPingService.BeginPing/IAsyncPingService.EndPing methods during the process of remote client's invocation to IPingService.Ping
    /// </summary>
    [NetworkService(InstanceType = InstanceType.DuplexSingleton)]
    [Guid("808BE306-5CE6-43DD-978C-CCF9B0517974")]
    public sealed class PingService : IPingService, IAsyncPingService, IDisposable, ILoggingState
    {
        /// <summary>
        /// Backs IsLoggingEnabled and is handed to EventHelper when PingRequested is raised.
        /// </summary>
        private readonly ILogger _logger = LogManager.CreateLogger(typeof(PingService));

        /// <summary>
        /// Starts at one minute; the PingPeriod setter keeps it between 15 seconds and 30 minutes.
        /// </summary>
        private TimeSpan _pingPeriod;
        private Timer _timer;
        /// <summary>
        /// The limit of ticks without a ping; defaults to 3, and its setter keeps it between 1 and
        /// 100.
        /// </summary>
        private int _faultCounter = 3;
        /// <summary>
        /// Counts ticks since the last Ping or reset; it is read and written only inside lock(this)
        /// in CheckCounter and ResetCounter.
        /// </summary>
        private int _faults;

        public PingService()
        {
            _pingPeriod = TimeSpan.FromMinutes(1);
            // The first tick comes one period after construction, then one every period.
            _timer = new Timer(TimerWork, null, _pingPeriod, _pingPeriod);
        }

        public void Dispose()
        {
            // Reads the field into a local once, so the null check and the Dispose call act on the
            // same timer.
            var timer = _timer;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        /// <summary>
        /// Gets or sets a value that specifies whether the logging is enabled for this object.
        /// </summary>
        /// <value><see langword="true"/> if the logging is enabled; otherwise <see langword="false"/>.</value>
        public bool IsLoggingEnabled
        {
            get { return _logger.IsEnabled; }
            set { _logger.IsEnabled = value; }
        }

        public TimeSpan PingPeriod
        {
            get { return _pingPeriod; }
            set
            { 
                // Bounds are inclusive, so 15 seconds and 30 minutes are accepted while 14 seconds
                // throws and nothing changes.
                if ((value < TimeSpan.FromSeconds(15)) || 
                    (value > TimeSpan.FromMinutes(30)))
                {
                    throw new ResultCodeException(Results.PropertyValueOutOfRange);
                }
                _pingPeriod = value;
                // Changing the period clears the fault count, so faults from the old period never
                // count toward a close under the new one. The reset takes the counter's lock.
                ResetCounter();
                // Change sets both the due time and the period, so the next tick is a full new
                // period from now.
                _timer.Change(_pingPeriod, _pingPeriod);
            }
        }

        public int FaultCounter
        {
            get { return _faultCounter; }
            set
            {
                // A new limit does not reset _faults; if it is set below the current count, the
                // next tick sees faults at or above it and closes the session.
                if ((value < 1) || (value > 100))
                {
                    throw new ResultCodeException(Results.PropertyValueOutOfRange);
                }
                _faultCounter = value;
            }
        }

        /// <summary>
        /// A client ping postpones the next tick by a full period and clears the faults, then
        /// echoes the value back to the caller.
        /// </summary>
        public Guid Ping(Guid value)
        {
            _timer.Change(_pingPeriod, _pingPeriod);
            ResetCounter();
            return value;
        }

        public event EventHandler PingRequested;

        #region IAsyncPingService Members

        /// <summary>
        /// Each Begin method follows this shape: wrap the arguments in an AsyncResult, queue the
        /// matching worker, and return the AsyncResult at once for the caller to pass to End.
        /// </summary>
        public IAsyncResult BeginGetPingPeriod(AsyncCallback callback, object state)
        {
            var result = new AsyncResult<PingService, object>(this, null, callback, state);
            ThreadPool.QueueUserWorkItem(GetPingPeriodAsync, result);
            return result;
        }

        public TimeSpan EndGetPingPeriod(IAsyncResult asyncResult)
        {
            // The stored Result is unboxed to TimeSpan; the Begin method name and parameter name
            // are passed through to EndOperation.
            return (TimeSpan)AsyncResult<PingService, object>.EndOperation(asyncResult, this, "BeginGetPingPeriod", "asyncResult");
        }

        public IAsyncResult BeginSetPingPeriod(TimeSpan value, AsyncCallback callback, object state)
        {
            var result = new AsyncResult<PingService, TimeSpan>(this, value, callback, state);
            ThreadPool.QueueUserWorkItem(SetPingPeriodAsync, result);
            return result;
        }

        public void EndSetPingPeriod(IAsyncResult asyncResult)
        {
            AsyncResult<PingService, TimeSpan>.EndOperation(asyncResult, this, "BeginSetPingPeriod", "asyncResult");
        }

        public IAsyncResult BeginGetFaultCounter(AsyncCallback callback, object state)
        {
            var result = new AsyncResult<PingService, object>(this, null, callback, state);
            ThreadPool.QueueUserWorkItem(GetFaultCounterAsync, result);
            return result;
        }

        public int EndGetFaultCounter(IAsyncResult asyncResult)
        {
            return (int)AsyncResult<PingService, object>.EndOperation(asyncResult, this, "BeginGetFaultCounter", "asyncResult");
        }

        public IAsyncResult BeginSetFaultCounter(int value, AsyncCallback callback, object state)
        {
            var result = new AsyncResult<PingService, int>(this, value, callback, state);
            ThreadPool.QueueUserWorkItem(SetFaultCounterAsync, result);
            return result;
        }

        public void EndSetFaultCounter(IAsyncResult asyncResult)
        {
            AsyncResult<PingService, int>.EndOperation(asyncResult, this, "BeginSetFaultCounter", "asyncResult");
        }

        public IAsyncResult BeginPing(Guid value, AsyncCallback callback, object state)
        {
            var result = new AsyncResult<PingService, Guid>(this, value, callback, state);
            ThreadPool.QueueUserWorkItem(PingAsync, result);
            return result;
        }

        public Guid EndPing(IAsyncResult asyncResult)
        {
            return (Guid)AsyncResult<PingService, Guid>.EndOperation(asyncResult, this, "BeginPing", "asyncResult");
        }

        /// <summary>
        /// Begins execution 
        /// when ping period timer expires
        /// </summary>
        /// <param name="state"></param>
        private void TimerWork(object state)
        {
            // A true result means this tick is the one after FaultCounter fault ticks in a row,
            // and the count has already been set back to zero.
            if (CheckCounter())
            {
                var sessions = SessionManager.GetActiveSessions(this);
                // The session is closed only when exactly one is active; with none or several the
                // tick falls through and raises the event, with the count already reset.
                if ((sessions != null) && (sessions.Count == 1))
                {
                    sessions[0].Channel.Close();
                    // Returning here means no PingRequested event is raised for the tick that
                    // closes the session.
                    return; //due session exclusive we should not check for exceptions
                }
            }
            // Every tick that does not close the session raises PingRequested.
            EventHelper.OnEvent(new EventContext(PingRequested, this, EventArgs.Empty, _logger, false));
        }

        /// <summary>
        /// Counts ping timer expiration
        /// </summary>
        /// <returns>Returns <c>true</c> if faults number is enough for close session, <c>false</c> otherwise</returns>
        private bool CheckCounter()
        {
            // ReSharper disable once InconsistentlySynchronizedField
            lock (this)
            {
                // With FaultCounter 3, ticks with no ping move faults from 0 to 1, 2 and 3, each
                // returning false; the fourth tick sees 3 >= 3, resets to 0 and returns true. At
                // the default one-minute period that is about four minutes.
                if (_faults >= _faultCounter)
                {
                    _faults = 0;
                    return true;
                }
                _faults ++;
                return false;
            }
        }

        private void ResetCounter()
        {
            lock (this)
            {
                _faults = 0;
            }
        }

        #endregion

        #region Asynchronous implementation methods

        /// <summary>
        /// Each worker runs the synchronous member. Any exception, such as a range violation from a
        /// setter, is stored on the continuation rather than thrown on the pool thread, and
        /// Complete runs after either outcome.
        /// </summary>
        private void GetPingPeriodAsync(object state)
        {
            var continuation = state as AsyncResult<PingService, object>;
            try
            {
                if (continuation == null) throw new ArgumentException("state");
                continuation.Result = PingPeriod;
            }
            catch (Exception e)
            {
                continuation.Exception = e;
            }
            continuation.Complete();
        }

        private void SetPingPeriodAsync(object state)
        {
            var continuation = state as AsyncResult<PingService, TimeSpan>;
            try
            {
                if (continuation == null) throw new ArgumentException("state");
                // Going through the property applies its range check, fault reset and timer
                // restart, just as a synchronous set does.
                PingPeriod = continuation.Data;
            }
            catch (Exception e)
            {
                continuation.Exception = e;
            }
            continuation.Complete();
        }

        private void GetFaultCounterAsync(object state)
        {
            var continuation = state as AsyncResult<PingService, object>;
            try
            {
                if (continuation == null) throw new ArgumentException("state");
                continuation.Result = FaultCounter;
            }
            catch (Exception e)
            {
                continuation.Exception = e;
            }
            continuation.Complete();
        }

        private void SetFaultCounterAsync(object state)
        {
            var continuation = state as AsyncResult<PingService, int>;
            try
            {
                if (continuation == null) throw new ArgumentException("state");
                // The property setter does the 1 to 100 check; an out-of-range value comes back as
                // the stored exception.
                FaultCounter = continuation.Data;
            }
            catch (Exception e)
            {
                continuation.Exception = e;
            }
            continuation.Complete();
        }

        private void PingAsync(object state)
        {
            var continuation = state as AsyncResult<PingService, Guid>;
            try
            {
                if (continuation == null) throw new ArgumentException("state");
                // The async ping uses the same Ping, so it also restarts the timer and clears the
                // faults.
                continuation.Result = Ping(continuation.Data);
            }
            catch (Exception e)
            {
                continuation.Exception = e;
            }
            continuation.Complete();
        }

        #endregion 
    }
}
