/*
 * Wraps one service instance so that several sessions can share it. It tracks the attached
 * sessions, caches one call target per interface id, and records which events each session has
 * subscribed to. The constructor registers the reference with the service manager. AttachSession
 * adds a session and notifies the instance; DetachSession removes the session with its
 * subscriptions and disposes the reference when the last session leaves. Subscriptions are taken
 * from the ambient calling context, and RaiseEvent forwards an event to each subscribed attached
 * session, writing returned arguments back into the caller's list.
 */
namespace Styx.Net.Services.Infrastructure
{
    #region Using

    using System;
    using System.Collections.Generic;
    using Styx.Logging;
    using Styx.Net.Properties;

    #endregion

    /// <summary>
    ///     Reference to a per-session service instance shared by the sessions attached to it.
    /// </summary>
    internal class ObjectReference : IServiceReference, IDisposable, ILoggingState, IEventManager
    {

        #region Fields

        /// <summary>
        /// Service id returned by ServiceId; the public constructor gives each reference a fresh
        /// Guid.
        /// </summary>
        private readonly Guid _instanceUid;
        private readonly InstanceType _instanceType;
        private readonly object _instance;
        private readonly ILogger _logger;
        /// <summary>
        /// Attached sessions. The lock on this list also guards _disposed, so the disposal check
        /// and the disposal itself see one consistent flag.
        /// </summary>
        private readonly List<Session> _sessions;
        /// <summary>
        /// Call targets cached per interface id by GetInterface; each is created once and then
        /// reused.
        /// </summary>
        private readonly Dictionary<Guid, ICallTarget> _interfaces;
        /// <summary>
        /// Subscriptions nested as session, then interface id, then event indexes; DetachEvent
        /// prunes inner entries once they are empty.
        /// </summary>
        private readonly Dictionary<Session, Dictionary<Guid, List<int>>> _events;
        private volatile bool _disposed;

        #endregion

        #region Constructor and Destructor

        /// <summary>
        ///     It initializes an instance of the object.
        /// </summary>
        /// <param name="instance"> The instance object. </param>
        public ObjectReference(object instance)
            : this(instance, Guid.NewGuid(), InstanceType.PerSession)
        {
        }

        /// <summary>
        /// A reference to a service instance, known by the service's id.
        /// </summary>
        protected ObjectReference(object instance, Guid serviceId, InstanceType instanceType)
        {
            // The logger is named after the instance's concrete type, so instance must not be null
            // here.
            _logger = LogManager.CreateLogger(instance.GetType());
            _disposed = false;
            _interfaces = new Dictionary<Guid, ICallTarget>();
            _sessions = new List<Session>();
            _events = new Dictionary<Session, Dictionary<Guid, List<int>>>();
            _instanceUid = serviceId;
            _instanceType = instanceType;
            _instance = instance;
            var loggingState = _instance as ILoggingState;

            // The instance's own logging switch starts in step with this logger, and the
            // IsLoggingEnabled setter keeps it in step later.
            if (loggingState != null)
            {
                loggingState.IsLoggingEnabled = _logger.IsEnabled;
            }

            // Registration comes after every field is set, so the service manager receives a
            // reference whose collections already exist.
            ServiceManager.Instance.RegisterService(this);
        }

        /// <summary>
        /// Dispose(false) does nothing in this class, so unregistration and the Disposed event
        /// happen only through the public Dispose.
        /// </summary>
        ~ObjectReference()
        {
            Dispose(false);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Only an explicit Dispose (disposing true) unregisters from the service manager; an
        /// override can release more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ServiceManager.Instance.UnregisterService(this);
            }
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);

            // Checking and setting the flag under the lock makes disposal run once; a second call
            // returns before unregistering or raising Disposed again.
            lock (_sessions)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
            }

            Dispose(true);

            EventHelper.OnEvent(new EventContext(Disposed, this, EventArgs.Empty));
        }

        /// <summary>
        /// Called first by GetInterface, AttachSession and DetachSession, which then throw
        /// ObjectDisposedException once Dispose has run.
        /// </summary>
        private void CheckDisposed()
        {
            lock (_sessions)
            {
                if (_disposed)
                {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
        }

        /// <summary>
        /// True only when all three levels exist: the session, the interface id under it, and the
        /// event index under that.
        /// </summary>
        private bool IsEventAttached(Session session, Guid interfaceId, int eventId)
        {
            lock (_events)
            {
                if (_events.ContainsKey(session) && _events[session].ContainsKey(interfaceId) && _events[session][interfaceId].Contains(eventId))
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Subscribes the session in the current calling context to the event given by its
        /// interface id and index, creating missing levels; a repeated subscription adds nothing.
        /// </summary>
        void IEventManager.AttachEvent()
        {
            lock (_events)
            {
                if (!_events.ContainsKey(CallingContext.Current.InternalSession))
                {
                    _events.Add(CallingContext.Current.InternalSession, new Dictionary<Guid, List<int>>());
                }

                if (!_events[CallingContext.Current.InternalSession].ContainsKey(CallingContext.Current.InterfaceId))
                {
                    _events[CallingContext.Current.InternalSession].Add(CallingContext.Current.InterfaceId, new List<int>());
                }

                if (!_events[CallingContext.Current.InternalSession][CallingContext.Current.InterfaceId].Contains(CallingContext.Current.Index))
                {
                    _events[CallingContext.Current.InternalSession][CallingContext.Current.InterfaceId].Add(CallingContext.Current.Index);
                }

            }
        }

        /// <summary>
        /// Removes the current context's subscription if present and prunes emptied interface and
        /// session entries; an unknown subscription is ignored.
        /// </summary>
        void IEventManager.DetachEvent()
        {
            lock (_events)
            {
                if (_events.ContainsKey(CallingContext.Current.InternalSession) &&
                    _events[CallingContext.Current.InternalSession].ContainsKey(CallingContext.Current.InterfaceId) &&
                    _events[CallingContext.Current.InternalSession][CallingContext.Current.InterfaceId].Contains(CallingContext.Current.Index))
                {
                    _events[CallingContext.Current.InternalSession][CallingContext.Current.InterfaceId].Remove(CallingContext.Current.Index);
                    if (_events[CallingContext.Current.InternalSession][CallingContext.Current.InterfaceId].Count == 0)
                    {
                        _events[CallingContext.Current.InternalSession].Remove(CallingContext.Current.InterfaceId);
                    }
                    if (_events[CallingContext.Current.InternalSession].Count == 0)
                    {
                        _events.Remove(CallingContext.Current.InternalSession);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the reply of the last sequential or parallel call that succeeded, or an empty
        /// array when there was none, for example on a one-way raise.
        /// </summary>
        byte[] IEventManager.RaiseEvent(IEventDataSaver eventSaver, Guid interfaceId, int eventId, bool oneWay, bool parallelCall, List<byte[]> args)
        {
            // A snapshot, so calls to sessions run outside the lock and sessions attaching or
            // detaching meanwhile do not disturb the loop.
            var sessions = new List<Session>();
            lock (_sessions)
            {
                sessions.AddRange(_sessions);
            }

            var data = new byte[0];
            var isSessionFound = false;
            var asynResults = new List<IAsyncResult>();

            foreach (var session in sessions)
            {
                // A session in a non-empty exclude list is skipped; this is checked before the
                // include list, so a session listed in both receives nothing.
                if (NetworkEventContext.Current != null && NetworkEventContext.Current.ExcludeList.Count > 0 && NetworkEventContext.Current.ExcludeList.Contains(session))
                {
                    continue;
                }

                // With a non-empty include list, only the sessions listed there receive the event.
                if (NetworkEventContext.Current != null && NetworkEventContext.Current.IncludeList.Count > 0 && !NetworkEventContext.Current.IncludeList.Contains(session))
                {
                    continue;
                }

                if (IsEventAttached(session, interfaceId, eventId))
                {
                    isSessionFound = true;

                    // Each session gets its own copy of the arguments, so the call provider writes
                    // into state.Args, not into args.
                    var state = new EventState(session, new List<byte[]>());
                    state.Args.AddRange(args);
                    if (oneWay)
                    {
                        // One-way calls discard the reply and are not wrapped in a try, so an
                        // exception here leaves RaiseEvent.
                        session.CallProvider.RaiseEvent(ServiceId, interfaceId, eventId, oneWay, state.Args);
                    }
                    else
                    {
                        if (parallelCall)
                        {
                            // Parallel calls are only begun here; the state travels as AsyncState
                            // and the replies are collected after the loop.
                            asynResults.Add(session.CallProvider.BeginRaiseEvent(ServiceId, interfaceId, eventId, oneWay, state.Args, null, state));
                        }
                        else
                        {
                            // A failing session is logged as a warning and skipped, leaving data
                            // and args as they were. isSessionFound is already true, so the
                            // no-handler exception is not thrown for it.
                            try
                            {
                                data = session.CallProvider.RaiseEvent(ServiceId, interfaceId, eventId, oneWay, state.Args);
                            }
                            catch (Exception e)
                            {
                                _logger.Write(Severity.Warning, Category.Session, e.Message, e.ToString());
                                continue;
                            }

                            // Replies are recorded through eventSaver only while a network event
                            // context is active.
                            if (NetworkEventContext.Current != null)
                            {
                                eventSaver.SaveEventData(state.Session, eventId, data, state.Args);
                            }

                            // Arguments a session returns replace the caller's arguments
                            // where the returned entry is non-empty, which includes out-only
                            // arguments sent empty. Because each later session copies args
                            // afresh, it receives the values written back by earlier sessions.
                            for (int i = 0; i < args.Count; i++)
                            {
                                if (state.Args[i].Length > 0)
                                {
                                    args[i] = state.Args[i];
                                }
                            }
                        }
                    }
                }
            }

            // Waits for each call in the order it was begun, so the loop ends when the slowest has
            // finished. A failed call is logged as critical, and the remaining calls are still
            // collected.
            foreach (var asyncResult in asynResults)
            {
                asyncResult.AsyncWaitHandle.WaitOne();

                try
                {
                    var state = (EventState)asyncResult.AsyncState;
                    data = state.Session.CallProvider.EndRaiseEvent(asyncResult);

                    if (NetworkEventContext.Current != null)
                    {
                        eventSaver.SaveEventData(state.Session, eventId, data, state.Args);
                    }

                    // Returned arguments are written back as in a sequential raise, so args ends
                    // with the last successful reply's values.
                    for (int i = 0; i < args.Count; i++)
                    {
                        if (state.Args[i].Length > 0)
                        {
                            args[i] = state.Args[i];
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Write(Severity.Critical, Category.Session, ex.Message, ex.ToString());
                }
            }

            // Raising a two-way event with no subscribed session that passed the filters throws
            // Msg_ThereIsNoHandler; a one-way raise in that case returns the empty array.
            if (!isSessionFound && !oneWay)
            {
                throw new Exception(Resources.Msg_ThereIsNoHandler);
            }

            return data;
        }

        #endregion

        #region Properties

        public bool IsLoggingEnabled
        {
            get
            {
                return _logger.IsEnabled;
            }

            // Switching logging here also switches the instance when it implements ILoggingState.
            set
            {
                _logger.IsEnabled = value;
                var loggingState = _instance as ILoggingState;

                if (loggingState != null)
                {
                    loggingState.IsLoggingEnabled = _logger.IsEnabled;
                }
            }
        }

        public Guid ServiceId
        {
            get { return _instanceUid; }
        }

        public InstanceType InstanceType
        {
            get { return _instanceType; }
        }

        /// <summary>
        /// True while at least one session is attached; DetachSession disposes the reference when
        /// the count drops to zero.
        /// </summary>
        public bool IsThereActiveSession
        {
            get
            {
                lock (_sessions)
                {
                    return _sessions.Count != 0;
                }
            }
        }

        public object ServiceInstance
        {
            get { return _instance; }
        }

        #endregion

        #region Implementation of IServiceReference

        /// <summary>
        /// On the first request for an id, the interface type is resolved through TypeHelper, its
        /// adapter type is looked up, and an adapter is built around the instance and this
        /// reference, then cached. The lock is held during creation, so concurrent first requests
        /// for an id get the same adapter.
        /// </summary>
        public ICallTarget GetInterface(Guid interfaceId)
        {
            CheckDisposed();

            lock (_interfaces)
            {
                if (_interfaces.ContainsKey(interfaceId))
                {
                    return _interfaces[interfaceId];
                }

                var interfaceType = TypeHelper.FindType(interfaceId, true);
                var interfaceAdapterType = InterfaceManager.GetInterfaceAdapterType(interfaceType);
                var newTarget = Activator.CreateInstance(interfaceAdapterType, _instance, this) as ICallTarget;

                _interfaces.Add(interfaceId, newTarget);

                return newTarget;
            }
        }

        /// <summary>
        /// Attaching the same session twice does nothing. Otherwise the reference is added to the
        /// session's services if missing, and InitializeSession is called. An exception from
        /// InitializeSession is logged, and the session stays attached.
        /// </summary>
        public void AttachSession(Session session)
        {
            CheckDisposed();

            lock (_sessions)
            {
                if (_sessions.Contains(session))
                {
                    return;
                }

                _sessions.Add(session);
            }

            if (!session.DoesContaineService(this))
            {
                session.AddService(this);
            }

            try
            {
                var obj = _instance as IServiceNotification;

                if (obj != null)
                {
                    obj.InitializeSession(session);
                }
            }
            catch (Exception e)
            {
                _logger.Write(Severity.Critical, Category.Session, e.Message, e.ToString());
            }
        }

        public void DetachSession(Session session)
        {
            CheckDisposed();
            // Set inside the lock, so exactly one detach sees the list become empty and triggers
            // disposal.
            var isLastSession = false;

            lock (_sessions)
            {
                if (!_sessions.Contains(session))
                {
                    return;
                }

                _sessions.Remove(session);

                if (_sessions.Count == 0)
                {
                    isLastSession = true;
                }
            }

            // A detached session's event subscriptions go with it.
            lock (_events)
            {
                _events.Remove(session);
            }

            var isContextSet = false;

            // With no ambient context, a temporary one for this session (empty interface id, index
            // -1) is set so UninitializeSession can read CallingContext.Current. It is cleared
            // afterwards only if it was set here.
            if (CallingContext.Current == null)
            {
                CallingContext.Current = new CallingContext(session, Guid.Empty, ServiceId, Guid.Empty, -1, false);
                isContextSet = true;
            }

            // An exception from UninitializeSession is logged and does not stop the detach.
            try
            {
                var obj = _instance as IServiceNotification;

                if (obj != null)
                {
                    obj.UninitializeSession(session);
                }
            }
            catch (Exception e)
            {
                _logger.Write(Severity.Critical, Category.Session, e.Message, e.ToString());
            }

            if (isContextSet)
            {
                CallingContext.Current = null;
            }

            try
            {
                // Disposal follows the instance's notification, so the instance is told about the
                // last session before the reference unregisters.
                if (isLastSession)
                {
                    Dispose();
                }
            }
            catch (Exception e)
            {
                _logger.Write(Severity.Critical, Category.Session, e.Message, e.ToString());
            }
        }

        /// <summary>
        /// Returns a copy as ISession, so callers can enumerate it without holding the lock.
        /// </summary>
        public List<ISession> GetActiveSessions()
        {
            var sessions = new List<ISession>();

            lock (_sessions)
            {
                foreach (var session in _sessions)
                {
                    sessions.Add(session);
                }
            }

            return sessions;
        }

        /// <summary>
        /// Matches sessions by Id, while AttachSession and DetachSession test membership with the
        /// list's Contains.
        /// </summary>
        public bool IsSessionAttached(Session session)
        {
            lock (_sessions)
            {
                foreach (var s in _sessions)
                {
                    if (s.Id == session.Id)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Raised once, by the first call to Dispose, after the reference has left the service
        /// manager.
        /// </summary>
        public event EventHandler Disposed;

        #endregion

    }
}
