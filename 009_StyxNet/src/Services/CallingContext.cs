/*
 * Captures the identity of one incoming call as read-only values: session, operation, service,
 * interface, index and one-way flag. The values are either copied from a RequestObject or passed
 * in one by one. Internal code publishes a context through the thread-static Current, so service
 * code running on that thread can see who called and list the service's active sessions. Current
 * is per thread, so it must be set on the thread that runs the call, but a context instance can be
 * kept and used from elsewhere.
 */
using System;
using System.Collections.Generic;
using Styx.Net.Services.Infrastructure;

namespace Styx.Net.Services
{
    public sealed class CallingContext
    {
        private readonly Session _session;
        private readonly Guid _operationId;
        private readonly Guid _serviceId;
        private readonly Guid _interfaceId;
        private readonly int _index;
        private readonly bool _oneWay;

        private CallingContext()
        {
            _current = null;
        }

        /// <summary>
        /// Copies the request's values when the context is built, so later changes to the request
        /// object do not alter this context.
        /// </summary>
        internal CallingContext(Session session, RequestObject request)
        {
            _session = session;
            _operationId = request.OperationId;
            _serviceId = request.ServiceId;
            _interfaceId = request.InterfaceId;
            _index = request.Index;
            _oneWay = request.OneWay;
        }

        /// <summary>
        /// Builds a context without a RequestObject and stores the values as given, with no checks.
        /// </summary>
        internal CallingContext(Session session, Guid operationId, Guid serviceId, Guid interfaceId, int index, bool oneWay)
        {
            _session = session;
            _operationId = operationId;
            _serviceId = serviceId;
            _interfaceId = interfaceId;
            _index = index;
            _oneWay = oneWay;
        }

        #region Externally accessable variables

        public ISession Session
        {
            get { return _session; }
        }

        public Guid OperationId
        {
            get { return _operationId; }
        }

        public Guid ServiceId
        {
            get { return _serviceId; }
        }

        public Guid InterfaceId
        {
            get { return _interfaceId; }
        }

        public int Index
        {
            get { return _index; }
        }

        public bool OneWay
        {
            get { return _oneWay; }
        }
        #endregion

        /// <summary>
        /// Gets list of active sessions of the current service.
        /// </summary>
        public List<ISession> GetActiveSessions()
        {
            // Uses this context's own service id, so a saved context queries its own service
            // from any thread.
            IServiceReference service = _session.GetService(_serviceId);
            return service.GetActiveSessions();
        }

        /// <summary>
        /// Holds information about current thread's client environment.
        /// </summary>
        [ThreadStatic] private static CallingContext _current;
        /// <summary>
        /// Gets current thread's client environment.
        /// </summary>
        public static CallingContext Current
        {
            get { return _current; }
            // Only assembly code can set this, and the value is seen only by the thread that set
            // it; a thread that never sets it reads null.
            internal set { _current = value; }
        }

        /// <summary>
        /// Gives internal code the concrete Session, while the public Session property exposes only
        /// ISession.
        /// </summary>
        internal Session InternalSession
        {
            get { return _session; }
        }
    }
}
