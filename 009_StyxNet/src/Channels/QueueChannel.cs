/*
 * Wraps an inner channel so that sends reach it one at a time. BeginSend starts an inner send at
 * once when none is running and otherwise queues the request. SendCallback runs when each inner
 * send ends: it hands the finished request to a pool thread for completion and starts the next one
 * from the queue. The queue and _sendWorking are shared between callers and the inner channel's
 * callbacks and change only under the queue's lock. Receive, open and close pass straight through,
 * and a fault or close fails every still-queued send.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Styx.Logging;

namespace Styx.Net.Channels
{
    internal sealed class QueueChannel : Channel
    {
        private readonly IChannel _channel;

        /// <summary>
        /// Sends waiting for the running inner send to end, in call order; the queue object is also
        /// the lock that guards _sendWorking.
        /// </summary>
        private Queue<AsyncResult<QueueChannel, IPacket>> _sendQueue;
        /// <summary>
        /// True from the moment an inner send is started until SendCallback finds the queue empty.
        /// </summary>
        private volatile Boolean _sendWorking;

        private static ILogger _logger = LogManager.CreateLogger(typeof(QueueChannel));

        public QueueChannel(IChannel channel)
        {
            _channel = channel;

            _sendQueue = new Queue<AsyncResult<QueueChannel, IPacket>>();
            _sendWorking = false;

            // A fault of the inner channel faults this one; Dispose removes the handler again.
            _channel.Faulted += ChannelFaultedHandler;
        }

        protected override void Dispose(bool disposing)
        {
            _channel.Faulted -= ChannelFaultedHandler;

            base.Dispose(disposing);
        }

        #region Send

        public override IPacket Send(IPacket packet)
        {
            IAsyncResult asyncResult = BeginSend(packet, null, null);
            // EndSend only reads the stored outcome and doesn't wait for it, so the blocking call
            // waits on the handle first.
            asyncResult.AsyncWaitHandle.WaitOne();
            return EndSend(asyncResult);
        }

        public override IAsyncResult BeginSend(IPacket packet, AsyncCallback callback, Object state)
        {
            CheckDisposed();
            CheckFaulted();

            // Sends are still accepted in the Closing state, not only when Opened.
            if (State != ChannelState.Opened && State != ChannelState.Closing)
            {
                throw new Exception(Styx.Net.Properties.Resources.Msg_ChannelMustBeOpenedFirst);
            }

            AsyncResult<QueueChannel, IPacket> asyncResult = new AsyncResult<QueueChannel, IPacket>(this, packet, callback, state);

            lock (_sendQueue)
            {
                // A request is queued when a send is running or others are already waiting.
                // Example: A, B and C sent in quick succession: A starts at once, B and C wait,
                // A's callback starts B and B's starts C.
                if (_sendQueue.Count != 0 || _sendWorking)
                {
                    _sendQueue.Enqueue(asyncResult);
                }

                if (!_sendWorking)
                {
                    _sendWorking = true;
                    try
                    {
                        // The request itself is the state argument, which SendCallback reads back
                        // to know which send ended.
                        _channel.BeginSend(asyncResult.Data, SendCallback, asyncResult);
                    }
                    catch
                    {
                        // A send that fails to start leaves none running, so the next packet is
                        // sent rather than queued behind it for ever.
                        _sendWorking = false;
                        throw;
                    }
                }
            }

            return asyncResult;
        }

        public override IPacket EndSend(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                throw new ArgumentNullException("asyncResult");
            }

            AsyncResult<QueueChannel, IPacket> asyncResult2 = asyncResult as AsyncResult<QueueChannel, IPacket>;

            // Only results made by this channel's BeginSend are accepted; one from another
            // QueueChannel fails the Source check.
            if (asyncResult2 == null || asyncResult2.Source != this)
            {
                throw new ArgumentException(String.Format(Styx.Net.Properties.Resources.Tmp_InvalidAsyncResult, "asyncResult", "BeginSend"), "asyncResult");
            }

            Exception exception;

            // The result is disposed on the way out, also when its stored exception is rethrown.
            using (asyncResult2)
            {
                exception = asyncResult2.Exception;

                if (exception != null)
                {
                    throw exception;
                }
            }

            // A successful send always ends with null; no reply packet comes back through this
            // path.
            return default(IPacket);
        }
        #endregion

        #region Receive

        public override IPacket Receive()
        {
            CheckDisposed();
            CheckFaulted();

            // Receives aren't queued; after the same disposed and faulted checks they go straight
            // to the inner channel.
            return _channel.Receive();
        }

        public override IAsyncResult BeginReceive(AsyncCallback callback, Object state)
        {
            CheckDisposed();
            CheckFaulted();

            return _channel.BeginReceive(callback, state);
        }

        public override IPacket EndReceive(IAsyncResult asyncResult)
        {
            return _channel.EndReceive(asyncResult);
        }
        #endregion

        #region Open

        protected override void _Open()
        {
            _channel.Open();
        }

        protected override IAsyncResult _BeginOpen(AsyncCallback callback, Object state)
        {
            return _channel.BeginOpen(callback, state);
        }

        protected override void _EndOpen(IAsyncResult asyncResult)
        {
            _channel.EndOpen(asyncResult);
        }
        #endregion

        #region Close

        protected override void _Close()
        {
            _channel.Close();
        }

        protected override IAsyncResult _BeginClose(AsyncCallback callback, Object state)
        {
            return _channel.BeginClose(callback, state);
        }

        protected override void _EndClose(IAsyncResult asyncResult)
        {
            _channel.EndClose(asyncResult);
        }
        #endregion

        /// <summary>
        /// Both a fault and a close fail the requests still waiting in the queue; see
        /// CancelAllPackets.
        /// </summary>
        protected override void OnFaulted()
        {
            CancelAllPackets();
        }

        protected override void OnClosed()
        {
            CancelAllPackets();
        }

        /// <summary>
        /// Stores any failure on the finished request and queues its completion. Then, under the
        /// lock, it either takes the next request and starts it or, on an empty queue, clears
        /// _sendWorking so the next BeginSend starts its own send.
        /// </summary>
        private void SendCallback(IAsyncResult asyncResult)
        {
            AsyncResult<QueueChannel, IPacket> asyncResult2 = asyncResult.AsyncState as AsyncResult<QueueChannel, IPacket>;
            if (asyncResult2 == null)
            {
                return;
            }

            try
            {
                _channel.EndSend(asyncResult);
            }
            catch (Exception ex)
            {
                asyncResult2.Exception = ex;
            }

            while (true)
            {
                // Completion, and with it the caller's callback, runs on a pool thread rather than
                // inside this chain of inner callbacks.
                ThreadPool.QueueUserWorkItem(EndSendCallback, asyncResult2);

                AsyncResult<QueueChannel, IPacket> nextAsyncResult = null;

                lock (_sendQueue)
                {
                    while (true)
                    {
                        // Clearing the flag under the same lock that BeginSend takes means a
                        // racing BeginSend either sees it set and queues, or sees it clear and
                        // sends.
                        if (_sendQueue.Count == 0)
                        {
                            _sendWorking = false;
                            return;
                        }

                        nextAsyncResult = _sendQueue.Dequeue();
                        // An entry equal to the request that just finished is dropped rather than
                        // sent again.
                        if (nextAsyncResult != asyncResult2)
                        {
                            break;
                        }
                    }
                }

                try
                {
                    _channel.BeginSend(nextAsyncResult.Data, SendCallback, nextAsyncResult);
                }
                catch (Exception ex)
                {
                    nextAsyncResult.Exception = ex;
                    asyncResult2 = nextAsyncResult;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Completes a finished send on a pool thread; an exception from completion is logged, not
        /// rethrown.
        /// </summary>
        private void EndSendCallback(object state)
        {
            AsyncResult<QueueChannel, IPacket> asyncResult = state as AsyncResult<QueueChannel, IPacket>;
            if (asyncResult == null)
            {
                return;
            }

            try
            {
                asyncResult.Complete();
            }
            catch (Exception ex)
            {
                _logger.Write(Severity.Error, Category.Application, ex.Message, ex.ToString());
            }
        }

        private void ChannelFaultedHandler(object sender, EventArgs e)
        {
            GoToFaultedState();
        }

        /// <summary>
        /// Takes every queued request out under the lock and completes each after the lock is
        /// released, with a "Canceled" exception for EndSend to rethrow. A send already handed to
        /// the inner channel isn't in the queue and ends through SendCallback.
        /// </summary>
        private void CancelAllPackets()
        {
            List<AsyncResult<QueueChannel, IPacket>> asyncResults = new List<AsyncResult<QueueChannel, IPacket>>();

            lock (_sendQueue)
            {
                asyncResults.AddRange(_sendQueue);
                _sendQueue.Clear();
            }

            foreach (AsyncResult<QueueChannel, IPacket> asyncResult in asyncResults)
            {
                asyncResult.Exception = new Exception("Canceled");

                try
                {
                    asyncResult.Complete();
                }
                catch (Exception ex)
                {
                    // A failing completion is logged so the rest of the list is still completed.
                    _logger.Write(Severity.Error, Category.Application, ex.Message, ex.ToString());
                }
            }
        }
    }
}
