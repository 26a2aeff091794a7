using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Styx.Net.Services
{
    /// <summary>
    /// How instances of a service are made: one per session (the default), one for all sessions,
    /// one per call. A duplex singleton is served per session.
    /// </summary>
    public enum InstanceType
    {
        PerSession,
        Single,
        PerCall,
        DuplexSingleton
    }

    /// <summary>
    /// A connection of a remote party.
    /// </summary>
    public interface ISession
    {
        Guid Id { get; }
        IServiceHost ServiceHost { get; }
        IChannel Channel { get; }
        X509Certificate RemoteCertificate { get; }
    }

    /// <summary>
    /// Hosts services for sessions.
    /// </summary>
    public interface IServiceHost
    {
        /// <summary>
        /// Gets the service's information; fails with NetResults.UnknownService.
        /// </summary>
        ServiceInfo GetServiceInfo(Guid serviceId);
    }

    /// <summary>
    /// A service that wants to know when sessions attach to it and leave it.
    /// </summary>
    public interface IServiceNotification
    {
        void InitializeSession(ISession session);
        void UninitializeSession(ISession session);
    }

    /// <summary>
    /// Marks a service whose [SupportedInterfaces] names the interfaces it serves.
    /// </summary>
    public interface IServiceInterfaceProvider
    {
    }

    /// <summary>
    /// Replies of one session to a raised event: its out arguments by name and its return value.
    /// </summary>
    public sealed class EventData
    {
        private readonly Dictionary<string, object> _args = new Dictionary<string, object>();

        public Dictionary<string, object> Args
        {
            get { return _args; }
        }

        public object Return { get; set; }
    }

    /// <summary>
    /// While one is current on a thread, events raised there go only to the included sessions
    /// (all when none is included) less the excluded ones, and each session's reply is collected
    /// in EventData. Disposing it restores the previous one.
    /// </summary>
    public sealed class NetworkEventContext : IDisposable
    {
        [ThreadStatic]
        private static NetworkEventContext _current;

        private readonly NetworkEventContext _previous;
        private readonly List<ISession> _excludeList = new List<ISession>();
        private readonly List<ISession> _includeList = new List<ISession>();
        private readonly Dictionary<ISession, EventData> _eventData = new Dictionary<ISession, EventData>();

        public NetworkEventContext()
        {
            _previous = _current;
            _current = this;
        }

        public static NetworkEventContext Current
        {
            get { return _current; }
        }

        public List<ISession> ExcludeList
        {
            get { return _excludeList; }
        }

        public List<ISession> IncludeList
        {
            get { return _includeList; }
        }

        public Dictionary<ISession, EventData> EventData
        {
            get { return _eventData; }
        }

        public void Dispose()
        {
            if (_current == this)
                _current = _previous;
        }
    }
}
