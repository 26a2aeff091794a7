/*
 * Runs request and answer messages for one session over a channel, in both directions. Outgoing
 * calls go through BeginCall, which registers each two-way request in _operations under its
 * operation id, sends it, and waits on the thread pool for the matching answer or for the timeout.
 * A receive loop started by Open or EndOpen reads each packet, turns its type number back into a
 * message and hands answers to Answer and requests to Serve. Answer, OperationFinished and
 * FailOperations share _operations under its lock, and whichever removes an id first decides how
 * that call ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Styx.Logging;
using Styx.Net.Channels;
using Styx.Net.Properties;

namespace Styx.Net.Services.Infrastructure
{
    /// <summary>
    /// Carries the calls of a session over its channel. Each packet holds a message: its
    /// ObjectType, then the message itself. Requests that expect an answer wait for the answer
    /// with the same operation id, up to AnswerTimeout. Requests that arrive are served by the
    /// call handler under CallingContext.Current and answered with their result or error.
    /// </summary>
    internal sealed class CallManager : ICallProvider, IDisposable
    {
        /// <summary>
        /// Shared by all instances; used for receive and send failures and for event handler
        /// errors.
        /// </summary>
        private static readonly ILogger _logger = LogManager.CreateLogger(typeof(CallManager));

        private readonly IChannel _channel;
        /// <summary>
        /// All sends, receives, opens and closes go through this wrapper rather than _channel,
        /// whose events are still watched directly.
        /// </summary>
        private readonly QueueChannel _queue;
        private readonly ICallHandler _handler;
        /// <summary>
        /// Null when the channel's BindObject is not a Session; the value goes into every
        /// CallingContext and into GetInterfaceUid as it is.
        /// </summary>
        private readonly Session _session;
        /// <summary>
        /// Captured from SerializationContext.Current at construction, so messages are read and
        /// written with this context whichever thread later sends or receives.
        /// </summary>
        private readonly SerializationContext _context;
        /// <summary>
        /// Two-way requests waiting for their answer, keyed by operation id and always accessed
        /// under a lock on the dictionary itself; an entry leaves exactly once, through an answer,
        /// a timeout or a channel failure.
        /// </summary>
        private readonly Dictionary<Guid, AsyncResult<CallManager, Operation>> _operations = new Dictionary<Guid, AsyncResult<CallManager, Operation>>();
        /// <summary>
        /// Read by BeginCall when each request is made, so a change applies only to calls begun
        /// afterwards.
        /// </summary>
        private TimeSpan _answerTimeout = TimeSpan.FromSeconds(7);
        /// <summary>
        /// Set on the calling thread and read on the thread that raises the channel's Closed event.
        /// </summary>
        private volatile bool _isClosing;

        public CallManager(IChannel channel, ICallHandler handler)
        {
            _channel = channel;
            _queue = new QueueChannel(channel);
            _handler = handler;
            _session = channel.BindObject as Session;
            _context = SerializationContext.Current;

            _channel.Opening += ChannelOpening;
            _channel.Opened += ChannelOpened;
            _channel.Closing += ChannelClosing;
            _channel.Closed += ChannelClosed;
            _channel.Faulted += ChannelFaulted;
        }

        public void Dispose()
        {
            _channel.Opening -= ChannelOpening;
            _channel.Opened -= ChannelOpened;
            _channel.Closing -= ChannelClosing;
            _channel.Closed -= ChannelClosed;
            _channel.Faulted -= ChannelFaulted;
            // Calls still waiting are ended with ObjectDisposedException, because with the
            // handlers removed no Closed or Faulted event would end them any more.
            FailOperations(new ObjectDisposedException(GetType().FullName));
        }

        public ChannelState State
        {
            get { return _channel.State; }
        }

        public TimeSpan AnswerTimeout
        {
            get { return _answerTimeout; }
            set { _answerTimeout = value; }
        }

        #region Open and Close

        public void Open()
        {
            _queue.Open();
            // The receive loop starts only after the queue is open.
            Receive();
        }

        public IAsyncResult BeginOpen(AsyncCallback callback, object state)
        {
            // No receiving happens until EndOpen is called, so a caller using BeginOpen must call
            // EndOpen before answers or requests can arrive.
            return _queue.BeginOpen(callback, state);
        }

        public void EndOpen(IAsyncResult asyncResult)
        {
            _queue.EndOpen(asyncResult);
            Receive();
        }

        public void Close()
        {
            // Set before closing so that ChannelClosed reports Closed rather than Faulted for a
            // close made here.
            _isClosing = true;
            _queue.Close();
        }

        public event EventHandler Opening;
        public event EventHandler Opened;
        public event EventHandler Closing;
        public event EventHandler Closed;
        public event EventHandler Faulted;
        public event EventHandler<ServiceEventArgs> EventRaised;

        private void ChannelOpening(object sender, EventArgs e) { Raise(Opening); }
        private void ChannelOpened(object sender, EventArgs e) { Raise(Opened); }
        private void ChannelClosing(object sender, EventArgs e) { Raise(Closing); }

        private void ChannelClosed(object sender, EventArgs e)
        {
            // Waiting calls end with an IOException before listeners hear of the close.
            FailOperations(new IOException(Resources.Msg_ChannelWasClosed));
            // A channel that the other side closes leaves the calls without a connection, which
            // is a fault for whoever reopens it.
            Raise(_isClosing ? Closed : Faulted);
        }

        private void ChannelFaulted(object sender, EventArgs e)
        {
            FailOperations(new IOException(Resources.Msg_ChannelIsFaulted));
            Raise(Faulted);
        }

        private void Raise(EventHandler handler)
        {
            // Handlers run with this manager as sender and empty arguments; what EventHelper does
            // with a null handler or a throwing one is decided by EventContext.
            EventHelper.OnEvent(new EventContext(handler, this, EventArgs.Empty, _logger, false));
        }

        #endregion

        public SerializationScope CreateSerializationScope()
        {
            return new SerializationScope(_context);
        }

        #region Requests

        public void CreateInstance(Guid serviceId)
        {
            // Each blocking call is its Begin method followed at once by its End method, so it
            // waits up to AnswerTimeout and throws what the End method throws.
            EndCreateInstance(BeginCreateInstance(serviceId, null, null));
        }

        public IAsyncResult BeginCreateInstance(Guid serviceId, AsyncCallback callback, object state)
        {
            return BeginCall(new CreateInstance(serviceId), callback, state);
        }

        public void EndCreateInstance(IAsyncResult asyncResult)
        {
            EndCall<InstanceInfo>(asyncResult);
        }

        public void DestroyInstance(Guid serviceId)
        {
            EndDestroyInstance(BeginDestroyInstance(serviceId, null, null));
        }

        public IAsyncResult BeginDestroyInstance(Guid serviceId, AsyncCallback callback, object state)
        {
            return BeginCall(new DestroyInstance(serviceId), callback, state);
        }

        public void EndDestroyInstance(IAsyncResult asyncResult)
        {
            EndCall<VoidResult>(asyncResult);
        }

        public byte[] InvokeMethod(Guid serviceId, Guid interfaceId, Int32 methodId, bool oneWay, bool isAsynchronous, List<byte[]> args)
        {
            // The same args list goes to both halves, so it ends up holding the values the method
            // returned.
            return EndInvokeMethod(BeginInvokeMethod(serviceId, interfaceId, methodId, oneWay, isAsynchronous, args, null, null), args);
        }

        public IAsyncResult BeginInvokeMethod(Guid serviceId, Guid interfaceId, Int32 methodId, bool oneWay, bool isAsynchronous, List<byte[]> args, AsyncCallback callback, object state)
        {
            MethodCall call = new MethodCall(serviceId, interfaceId, methodId, args);
            call.OneWay = oneWay;
            call.IsAsynchronous = isAsynchronous;
            return BeginCall(call, callback, state);
        }

        /// <summary>
        /// Returns the method's result; args gets the arguments as the method left them.
        /// </summary>
        public byte[] EndInvokeMethod(IAsyncResult asyncResult, List<byte[]> args)
        {
            MethodResult result = EndCall<MethodResult>(asyncResult);
            // A one-way call completes with no answer, so it yields an empty array and args keeps
            // the values that were sent.
            if (result == null)
                return new byte[0];
            // When the answer's list is the caller's own list, clearing it first would lose the
            // values, so the copy is skipped.
            if (args != null && !ReferenceEquals(args, result.Args))
            {
                args.Clear();
                args.AddRange(result.Args);
            }
            return result.Result;
        }

        public byte[] GetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId)
        {
            return EndGetProperty(BeginGetProperty(serviceId, interfaceId, propertyId, null, null));
        }

        public IAsyncResult BeginGetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, AsyncCallback callback, object state)
        {
            return BeginCall(new GetProperty(serviceId, interfaceId, propertyId), callback, state);
        }

        public byte[] EndGetProperty(IAsyncResult asyncResult)
        {
            return EndCall<PropertyValue>(asyncResult).Value;
        }

        public void SetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, byte[] value)
        {
            EndSetProperty(BeginSetProperty(serviceId, interfaceId, propertyId, value, null, null));
        }

        public IAsyncResult BeginSetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, byte[] value, AsyncCallback callback, object state)
        {
            return BeginCall(new SetProperty(serviceId, interfaceId, propertyId, value), callback, state);
        }

        public void EndSetProperty(IAsyncResult asyncResult)
        {
            EndCall<VoidResult>(asyncResult);
        }

        public void SubscribeToEvent(Guid serviceId, Guid interfaceId, Int32 eventId)
        {
            EndSubscribeToEvent(BeginSubscribeToEvent(serviceId, interfaceId, eventId, null, null));
        }

        public IAsyncResult BeginSubscribeToEvent(Guid serviceId, Guid interfaceId, Int32 eventId, AsyncCallback callback, object state)
        {
            return BeginCall(new EventAttachment(serviceId, interfaceId, eventId), callback, state);
        }

        public void EndSubscribeToEvent(IAsyncResult asyncResult)
        {
            EndCall<VoidResult>(asyncResult);
        }

        public void UnsubscribeFromEvent(Guid serviceId, Guid interfaceId, Int32 eventId)
        {
            EndUnsubscribeFromEvent(BeginUnsubscribeFromEvent(serviceId, interfaceId, eventId, null, null));
        }

        public IAsyncResult BeginUnsubscribeFromEvent(Guid serviceId, Guid interfaceId, Int32 eventId, AsyncCallback callback, object state)
        {
            return BeginCall(new EventDetachment(serviceId, interfaceId, eventId), callback, state);
        }

        public void EndUnsubscribeFromEvent(IAsyncResult asyncResult)
        {
            EndCall<VoidResult>(asyncResult);
        }

        public byte[] RaiseEvent(Guid serviceId, Guid interfaceId, Int32 eventId, bool oneWay, List<byte[]> args)
        {
            return EndRaiseEvent(BeginRaiseEvent(serviceId, interfaceId, eventId, oneWay, args, null, null));
        }

        public IAsyncResult BeginRaiseEvent(Guid serviceId, Guid interfaceId, Int32 eventId, bool oneWay, List<byte[]> args, AsyncCallback callback, object state)
        {
            EventRaise raise = new EventRaise(serviceId, interfaceId, eventId, args);
            raise.OneWay = oneWay;
            return BeginCall(raise, callback, state);
        }

        /// <summary>
        /// Returns the event's result; the raised arguments get the values the other side returned.
        /// </summary>
        public byte[] EndRaiseEvent(IAsyncResult asyncResult)
        {
            // The request's own argument list is taken before EndCall so it can be overwritten
            // with the returned values; for a one-way raise it keeps what was sent.
            List<byte[]> args = ((EventRaise)((AsyncResult<CallManager, Operation>)asyncResult).Data.Request).Args;
            MethodResult result = EndCall<MethodResult>(asyncResult);
            if (result == null)
                return new byte[0];
            args.Clear();
            args.AddRange(result.Args);
            return result.Result;
        }

        public Guid? GetInterfaceUid(Type type, object instance)
        {
            // An instance that ServiceManager does not already know is wrapped in a new
            // ObjectReference.
            IServiceReference reference = ServiceManager.Instance.FindService(instance) ?? new ObjectReference(instance);
            // The session is attached only once, so asking again for the same instance does not
            // attach it twice.
            if (!reference.IsSessionAttached(_session))
                reference.AttachSession(_session);
            return reference.ServiceId;
        }

        /// <summary>
        /// Sends a request. Unless it is one-way, the result completes when its answer arrives,
        /// the answer timeout passes or the channel ends.
        /// </summary>
        private IAsyncResult BeginCall(RequestObject request, AsyncCallback callback, object state)
        {
            // Only an opened channel accepts requests; in any other state the call throws before
            // anything is registered or sent.
            if (State != ChannelState.Opened)
                throw new InvalidOperationException(Resources.Msg_ChannelIsNotOpened);

            Operation operation = new Operation(request, _answerTimeout);
            AsyncResult<CallManager, Operation> asyncResult = new AsyncResult<CallManager, Operation>(this, operation, callback, state);
            // One-way requests never enter _operations, so an answer sent for one is ignored by
            // Answer.
            if (!request.OneWay)
            {
                // The entry must exist before the request is sent, or an answer arriving at once
                // would find no operation and be dropped.
                lock (_operations)
                    _operations.Add(request.OperationId, asyncResult);
                // executeOnlyOnce is true, so OperationFinished runs once: when Answer sets the
                // event or when operation.Timeout passes, for example 7 seconds with the default
                // AnswerTimeout.
                operation.RegisteredWaitHandle = ThreadPool.RegisterWaitForSingleObject(
                    operation.Event, OperationFinished, asyncResult, operation.Timeout, true);
            }
            try
            {
                Send(request);
            }
            catch
            {
                // A failed send undoes the registration so that no timeout fires later for a
                // request that never left.
                if (!request.OneWay)
                {
                    lock (_operations)
                        _operations.Remove(request.OperationId);
                    operation.RegisteredWaitHandle.Unregister(null);
                }
                throw;
            }
            if (request.OneWay)
                asyncResult.Complete();
            return asyncResult;
        }

        /// <summary>
        /// Returns the answer, or null for a one-way request; an error answer is thrown.
        /// </summary>
        private T EndCall<T>(IAsyncResult asyncResult) where T : AnswerObject
        {
            // EndOperation gives back the Result that Answer stored; an exception set by Answer,
            // FailOperations or the timeout is raised from there.
            AnswerObject answer = (AnswerObject)AsyncResult<CallManager, Operation>.EndOperation(asyncResult, this, "Begin");
            if (answer == null)
                return null;
            // Error answers carry the exception raised on the other side and are thrown here
            // instead of being returned.
            if (answer is NetResultCodeException)
                ((NetResultCodeException)answer).Throw();
            if (answer is NetException)
                ((NetException)answer).Throw();
            // An answer of another type fails the call, for example a VoidResult arriving for a
            // GetProperty that expects a PropertyValue.
            if (!(answer is T))
                throw new InvalidDataException(Resources.Msg_InvalidAnswer);
            return (T)answer;
        }

        private void OperationFinished(object state, bool timedOut)
        {
            AsyncResult<CallManager, Operation> asyncResult = (AsyncResult<CallManager, Operation>)state;
            // When the timeout and an answer race, whichever removes the id first wins: if Answer
            // already removed it, its answer is kept and no TimeoutException is set.
            if (timedOut)
            {
                lock (_operations)
                {
                    if (_operations.Remove(asyncResult.Data.Request.OperationId))
                        asyncResult.Exception = new TimeoutException();
                }
            }
            // Operation.Dispose would close the event that the thread pool still signals when
            // this callback returns, so only the registration is released here.
            asyncResult.Data.RegisteredWaitHandle.Unregister(null);
            // Completing here, on the thread pool, is what releases EndCall and runs the caller's
            // callback.
            asyncResult.Complete();
        }

        /// <summary>
        /// Completes the operation the answer belongs to.
        /// </summary>
        private void Answer(Guid operationId, AnswerObject answer, Exception exception)
        {
            AsyncResult<CallManager, Operation> asyncResult;
            lock (_operations)
            {
                // An id that is missing was already answered, timed out or failed, or belonged to
                // a one-way request, so a late or duplicate answer is ignored.
                if (!_operations.TryGetValue(operationId, out asyncResult))
                    return;
                _operations.Remove(operationId);
            }
            // Result and Exception are stored before the event is set, so OperationFinished sees
            // them when it completes the call.
            asyncResult.Result = answer;
            asyncResult.Exception = exception;
            asyncResult.Data.Event.Set();
        }

        private void FailOperations(Exception exception)
        {
            List<Guid> ids;
            // The ids are copied under the lock and answered outside it, because Answer takes the
            // same lock for each id; an id answered in between is skipped by TryGetValue.
            lock (_operations)
                ids = new List<Guid>(_operations.Keys);
            foreach (Guid id in ids)
                Answer(id, null, exception);
        }

        #endregion

        #region Messages

        private void Send(NetObject message)
        {
            // Each message is built in memory first and then sent as one packet: an int holding
            // its ObjectType followed by the message body.
            MemoryStream stream = new MemoryStream();
            using (CreateSerializationScope())
            {
                Serialize.ValueToStream<int>(stream, (int)message.Type);
                message.ToStream(stream);
            }
            _queue.Send(new Packet(stream.ToArray()));
        }

        /// <summary>
        /// Returns an empty message of the given type to be filled by FromStream; the answer types
        /// map to MethodResult for MethodReturn and to NetResultCodeException for Exception.
        /// </summary>
        private static NetObject Create(ObjectType type)
        {
            switch (type)
            {
                case ObjectType.CreateInstance: return new CreateInstance();
                case ObjectType.DestroyInstance: return new DestroyInstance();
                case ObjectType.InstanceInfo: return new InstanceInfo();
                case ObjectType.MethodCall: return new MethodCall();
                case ObjectType.MethodReturn: return new MethodResult();
                case ObjectType.GetProperty: return new GetProperty();
                case ObjectType.SetProperty: return new SetProperty();
                case ObjectType.PropertyValue: return new PropertyValue();
                case ObjectType.EventAttachment: return new EventAttachment();
                case ObjectType.EventDetachment: return new EventDetachment();
                case ObjectType.EventRaise: return new EventRaise();
                case ObjectType.VoidResult: return new VoidResult();
                case ObjectType.Exception: return new NetResultCodeException();
                case ObjectType.NetException: return new NetException();
            }
            // An unknown type number ends up in Received's catch, which closes the channel.
            throw new InvalidDataException(Resources.Msg_ExpectedObjectOfOtherType);
        }

        /// <summary>
        /// Receives the next packet; the loop ends with the channel.
        /// </summary>
        private void Receive()
        {
            try
            {
                // When BeginReceive throws, the failure is only logged and the loop stops, since
                // Received will not run again.
                _queue.BeginReceive(Received, null);
            }
            catch (Exception ex)
            {
                _logger.Write(Severity.Debug, Category.Channel, ex.Message, ex.ToString());
            }
        }

        private void Received(IAsyncResult asyncResult)
        {
            NetObject message;
            IPacket packet = null;
            try
            {
                packet = _queue.EndReceive(asyncResult);
                // The packet is read in the same order Send wrote it: the type number first, then
                // the body.
                MemoryStream stream = new MemoryStream(packet.Data);
                using (CreateSerializationScope())
                {
                    message = Create((ObjectType)Serialize.ValueFromStream<int>(stream));
                    message.FromStream(stream);
                }
            }
            catch (Exception ex)
            {
                // Either the channel has ended, and its Closed or Faulted event fails the waiting
                // calls, or a packet could not be read, and the channel is closed.
                _logger.Write(Severity.Debug, Category.Channel, ex.Message, ex.ToString());
                // A null packet means EndReceive itself failed, so the channel has already ended;
                // only a packet that could not be read closes the queue here.
                if (packet != null)
                    _queue.Close();
                return;
            }

            // The next packet is read while this one is served, so a call served here may wait
            // for an answer on the same channel.
            Receive();

            // Answers complete the caller's waiting operation; every other message is taken to be
            // a request and served on this thread.
            if (message is AnswerObject)
                Answer(message.OperationId, (AnswerObject)message, null);
            else
                Serve((RequestObject)message);
        }

        /// <summary>
        /// Serves a request through the call handler and sends its answer.
        /// </summary>
        private void Serve(RequestObject request)
        {
            AnswerObject answer;
            // The handler reads the session and the ids of the call from CallingContext.Current,
            // so it is set before the switch and cleared in finally.
            CallingContext.Current = new CallingContext(_session, request);
            try
            {
                switch (request.Type)
                {
                    case ObjectType.CreateInstance:
                        answer = new InstanceInfo((CreateInstance)request, _handler.CreateInstance());
                        break;
                    case ObjectType.DestroyInstance:
                        _handler.DestroyInstance();
                        answer = new VoidResult(request);
                        break;
                    case ObjectType.MethodCall:
                        MethodCall call = (MethodCall)request;
                        // An asynchronous method call leaves without an answer; Invoked sends it
                        // when the handler finishes, and finally still clears the context here.
                        if (call.IsAsynchronous)
                        {
                            _handler.BeginInvokeHandler(call.Args, Invoked, call);
                            return;
                        }
                        // The answer carries call.Args as the handler left them, which lets out
                        // and ref values reach the caller.
                        answer = new MethodResult(call, _handler.InvokeHandler(call.Args), call.Args);
                        break;
                    case ObjectType.GetProperty:
                        answer = new PropertyValue((GetProperty)request, _handler.GetPropertyHandler());
                        break;
                    case ObjectType.SetProperty:
                        _handler.SetPropertyHandler(((SetProperty)request).Value);
                        answer = new VoidResult(request);
                        break;
                    case ObjectType.EventAttachment:
                        _handler.AttachEventHandler();
                        answer = new VoidResult(request);
                        break;
                    case ObjectType.EventDetachment:
                        _handler.DetachEventHandler();
                        answer = new VoidResult(request);
                        break;
                    default:
                        // Any other request type is taken to be an EventRaise; anything else fails
                        // the cast and is answered as an error by the catch.
                        EventRaise raise = (EventRaise)request;
                        answer = new MethodResult(raise, RaiseEventHandler(raise), raise.Args);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A handler exception becomes an error answer that the caller's EndCall throws, so
                // it is not lost on this side.
                answer = Error(request, ex);
            }
            finally
            {
                CallingContext.Current = null;
            }
            SendAnswer(request, answer);
        }

        private byte[] RaiseEventHandler(EventRaise raise)
        {
            // A handler that implements IEventHandler takes the event; otherwise it goes to
            // EventRaised subscribers, and whatever they leave in Return is sent back.
            if (_handler is IEventHandler)
                return ((IEventHandler)_handler).RaiseEventHandler(raise.Args);

            ServiceEventArgs args = new ServiceEventArgs(raise.ServiceId, raise.InterfaceId, raise.Index, raise.Args);
            EventHelper.OnEvent(new EventContext<ServiceEventArgs>(EventRaised, this, args));
            return args.Return;
        }

        /// <summary>
        /// Ends an asynchronous method call and sends its answer.
        /// </summary>
        private void Invoked(IAsyncResult asyncResult)
        {
            MethodCall call = (MethodCall)asyncResult.AsyncState;
            AnswerObject answer;
            // The context is set again because this callback may run on another thread than the
            // one that served the request.
            CallingContext.Current = new CallingContext(_session, call);
            try
            {
                // The caller's args list is handed to EndInvokeHandler, which may update it before
                // it is sent back in the answer.
                answer = new MethodResult(call, _handler.EndInvokeHandler(asyncResult, call.Args), call.Args);
            }
            catch (Exception ex)
            {
                answer = Error(call, ex);
            }
            finally
            {
                CallingContext.Current = null;
            }
            SendAnswer(call, answer);
        }

        private static AnswerObject Error(RequestObject request, Exception exception)
        {
            // A ResultCodeException keeps its code by being wrapped in NetResultCodeException;
            // every other exception is wrapped in NetException.
            if (exception is ResultCodeException)
                return new NetResultCodeException(request, (ResultCodeException)exception);
            return new NetException(request, exception);
        }

        private void SendAnswer(RequestObject request, AnswerObject answer)
        {
            // The other side waits for nothing from a one-way request, so errors from one-way
            // calls are not sent back either.
            if (request.OneWay)
                return;
            try
            {
                Send(answer);
            }
            catch (Exception ex)
            {
                // A failed answer is logged as a warning and not thrown, since nothing on this
                // side waits for it; the caller gets its timeout or the channel failure instead.
                _logger.Write(Severity.Warning, Category.Channel, ex.Message, ex.ToString());
            }
        }

        #endregion
    }
}
