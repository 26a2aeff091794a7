/*
 * Implements Send and Receive over the derived class's Stream, with an IChannelProtocol doing the
 * framing. Every Begin/End pair runs the matching synchronous method through RunAsync.
 */
using System;
using System.IO;
using System.Threading;
using Styx.Net.Properties;

namespace Styx.Net.Channels
{
    /// <summary>
    /// A channel that frames packets on a stream with its protocol. One send and one receive may
    /// be in progress at a time. The stream ending between packets closes the channel; any other
    /// failure faults it.
    /// </summary>
    public abstract class StreamChannel : Channel
    {
        private readonly IChannelProtocol _protocol;
        /// <summary>
        /// Each flag is 0 when idle and 1 while an operation runs. Interlocked.Exchange sets 1 and
        /// returns the old value, so a second concurrent call sees 1 and throws before the try,
        /// leaving the running call's flag untouched.
        /// </summary>
        private int _isSending;
        private int _isReceiving;

        protected StreamChannel(IChannelProtocol protocol)
        {
            if (protocol == null)
                throw new ArgumentNullException("protocol");
            _protocol = protocol;
        }

        /// <summary>
        /// Gets the stream the packets travel on; it exists once the channel is opened.
        /// </summary>
        protected abstract Stream Stream { get; }

        public override IPacket Send(IPacket packet)
        {
            CheckReady();
            if (Interlocked.Exchange(ref _isSending, 1) == 1)
                throw new InvalidOperationException(Resources.Msg_CanNotStartSeveralSendOperations);
            try
            {
                _protocol.Write(Stream, packet);
                return packet;
            }
            catch
            {
                GoToFaultedState();
                throw;
            }
            finally
            {
                _isSending = 0;
            }
        }

        public override IAsyncResult BeginSend(IPacket packet, AsyncCallback callback, object state)
        {
            CheckReady();
            // CheckReady here makes a channel that isn't open fail from BeginSend itself; Send
            // repeats the check on the pool thread.
            return RunAsync(() => Send(packet), callback, state);
        }

        public override IPacket EndSend(IAsyncResult asyncResult)
        {
            return EndAsync<IPacket>(asyncResult, "BeginSend");
        }

        public override IPacket Receive()
        {
            CheckReady();
            if (Interlocked.Exchange(ref _isReceiving, 1) == 1)
                throw new InvalidOperationException(Resources.Msg_CanNotStartSeveralReceiveOperations);
            IPacket packet;
            try
            {
                packet = _protocol.Read(Stream);
            }
            catch
            {
                // A read that fails while the channel is Closing or Closed, for example when Close
                // shuts the stream under a blocking Read, doesn't fault it. The exception still
                // reaches the caller.
                if (State != ChannelState.Closing && State != ChannelState.Closed)
                    GoToFaultedState();
                throw;
            }
            finally
            {
                _isReceiving = 0;
            }
            if (packet == null)
            {
                // A null packet means the stream ended between packets. The channel goes to Closed
                // with its events, and the caller still gets an IOException, never a null packet.
                GoToClosedState();
                throw new IOException(Resources.Msg_ConnectionWasClosed);
            }
            return packet;
        }

        public override IAsyncResult BeginReceive(AsyncCallback callback, object state)
        {
            CheckReady();
            return RunAsync(() => Receive(), callback, state);
        }

        public override IPacket EndReceive(IAsyncResult asyncResult)
        {
            return EndAsync<IPacket>(asyncResult, "BeginReceive");
        }

        protected override IAsyncResult _BeginOpen(AsyncCallback callback, object state)
        {
            // The bool exists only because RunAsync needs a result; _EndOpen discards it.
            return RunAsync(() => { _Open(); return true; }, callback, state);
        }

        protected override void _EndOpen(IAsyncResult asyncResult)
        {
            EndAsync<bool>(asyncResult, "BeginOpen");
        }

        protected override IAsyncResult _BeginClose(AsyncCallback callback, object state)
        {
            return RunAsync(() => { _Close(); return true; }, callback, state);
        }

        protected override void _EndClose(IAsyncResult asyncResult)
        {
            EndAsync<bool>(asyncResult, "BeginClose");
        }

        private void CheckReady()
        {
            CheckDisposed();
            CheckFaulted();
            // Closed is tested first to give its own message. Created, Opening and Closing fall
            // through to the not-opened error.
            if (State == ChannelState.Closed)
                throw new InvalidOperationException(Resources.Msg_ChannelIsClosed);
            if (State != ChannelState.Opened)
                throw new InvalidOperationException(Resources.Msg_ChannelIsNotOpened);
        }
    }
}
