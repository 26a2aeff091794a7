/*
 * Connects a channel host to a set of services. It subscribes to the channel host's Connected and
 * Disconnected events, creates a Session for each connected channel and keeps it in a map keyed by
 * session Id, and disposes sessions on disconnect or in Dispose. Lifecycle calls go to a
 * ManageableObject. Its Starting and Stopping handlers open and close the channel host, and every
 * one of its events is re-raised as this object's own event. The Host setter allows a new channel
 * host only while the state is JustCreated or Stopped, which is the same condition
 * IsReadyForConfiguration reports.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Styx.Configuration;
using Styx.Net.Properties;
using Styx.Net.Services.Infrastructure;
using Styx.Logging;

namespace Styx.Net.Services
{
    /// <summary>
    /// This class host services.
    /// </summary>
    public sealed class ServiceHost : IDisposable, IManageable, IServiceHost, IConfigurable
    {
        private static readonly ILogger _logger = LogManager.CreateLogger(typeof(ServiceHost));

        #region IManageable

        /// <summary>
        /// Holds the lifecycle state; its eight events are handled in the Event Handlers region
        /// below.
        /// </summary>
        private readonly ManageableObject _manageableObject;
        #endregion

        /// <summary>
        /// Default is 7 seconds. The value is copied to each session's CallProvider when the
        /// session connects and whenever AnswerTimeout is set.
        /// </summary>
        private TimeSpan _answerTimeout;
        /// <summary>
        /// True only for a host created by LoadConfiguration. Such a host is owned here and is
        /// disposed when it is replaced or in Dispose. A host given through the constructor or the
        /// Host setter is never disposed here.
        /// </summary>
        private bool _isHostNeededDispose;
        private IChannelHost _host;
        private List<ServiceInfo> _services;
        /// <summary>
        /// Live sessions keyed by Session.Id. This dictionary is also the lock for itself and for
        /// _answerTimeout.
        /// </summary>
        private Dictionary<Guid, Infrastructure.Session> _sessions;

        /// <summary>
        /// Starts with no host and no services; these come later from LoadConfiguration or the Host
        /// setter.
        /// </summary>
        public ServiceHost()
        {
            _services = new List<ServiceInfo>();
            _sessions = new Dictionary<Guid, Infrastructure.Session>();
            _answerTimeout = TimeSpan.FromSeconds(7);
            _host = null;
            _isHostNeededDispose = false;

            _manageableObject = new ManageableObject(false);
            //fill events handlers
            _manageableObject.Starting += _manageableObject_Starting;
            _manageableObject.Started += _manageableObject_Started;
            _manageableObject.Pausing += _manageableObject_Pausing;
            _manageableObject.Paused += _manageableObject_Paused;
            _manageableObject.Resuming += _manageableObject_Resuming;
            _manageableObject.Resumed += _manageableObject_Resumed;
            _manageableObject.Stopping += _manageableObject_Stopping;
            _manageableObject.Stopped += _manageableObject_Stopped;

            // Dispose removes this registration with StateManager.UnregisterObject.
            StateManager.RegisterObject(this);
        }

        /// <summary>
        /// The supplied host is not owned (_isHostNeededDispose is false). A null host skips the
        /// subscriptions, while a null services array makes List.AddRange throw
        /// ArgumentNullException.
        /// </summary>
        public ServiceHost(IChannelHost host, ServiceInfo[] services)
        {
            _services = new List<ServiceInfo>();
            _sessions = new Dictionary<Guid, Infrastructure.Session>();

            _answerTimeout = TimeSpan.FromSeconds(7);
            _host = host;
            _isHostNeededDispose = false;

            //fill ChannelHost events handlers
            if (_host != null)
            {
                _host.Connected += _host_ConnectedHandler;
                _host.Disconnected += _host_DisconnectedHandler;
            }

            _services.AddRange(services);

            _manageableObject = new ManageableObject(false);
            //fill events handlers
            _manageableObject.Starting += _manageableObject_Starting;
            _manageableObject.Started += _manageableObject_Started;
            _manageableObject.Pausing += _manageableObject_Pausing;
            _manageableObject.Paused += _manageableObject_Paused;
            _manageableObject.Resuming += _manageableObject_Resuming;
            _manageableObject.Resumed += _manageableObject_Resumed;
            _manageableObject.Stopping += _manageableObject_Stopping;
            _manageableObject.Stopped += _manageableObject_Stopped;

            StateManager.RegisterObject(this);
        }

        #region IDisposable Members
        public void Dispose()
        {
            StateManager.UnregisterObject(this);

            // The host is detached before the sessions are cleared, so its Connected handler can
            // add no new session to the map after it is emptied.
            if (_host != null)
            {
                //unsubscribe from _host events
                _host.Connected -= _host_ConnectedHandler;
                _host.Disconnected -= _host_DisconnectedHandler;

                if (_isHostNeededDispose && _host is IDisposable)
                {
                    (_host as IDisposable).Dispose();
                }
                _host = null;
            }

            //remove and dispose sessions
            var list = new List<Infrastructure.Session>();

            // Sessions are copied out and the map is cleared under the lock, then each is disposed
            // after the lock is released.
            lock (_sessions)
            {
                list.AddRange(_sessions.Values);
                _sessions.Clear();
            }

            foreach (var session in list)
            {
                session.Dispose();
            }

            _services.Clear();
        }

        #endregion

        /// <summary>
        /// Channel for sent and receive messages from clients
        /// </summary>
        public IChannelHost Host
        {
            get
            {
                // The getter and the setter both use _services as the lock for the host reference.
                lock (_services)
                {
                    return _host;
                }
            }
            set
            {
                // The state check runs before the lock is taken.
                if (_manageableObject.State != ObjectState.JustCreated && _manageableObject.State != ObjectState.Stopped)
                {
                    //you can changed chanel only when state is None or Stopped
                    throw new Exception(Resources.Msg_InvalidState);
                }

                lock (_services)
                {
                    if (_host != null)
                    {
                        //unsubscribe from _host events
                        _host.Connected -= _host_ConnectedHandler;
                        _host.Disconnected -= _host_DisconnectedHandler;

                        // The old host is disposed only when this object created it through
                        // LoadConfiguration.
                        if (_isHostNeededDispose && _host is IDisposable)
                        {
                            (_host as IDisposable).Dispose();
                        }
                    }

                    _host = value;

                    if (_host != null)
                    {
                        //subscribe on _host events
                        _host.Connected += _host_ConnectedHandler;
                        _host.Disconnected += _host_DisconnectedHandler;
                        // Any host set here counts as not owned. LoadConfiguration sets the flag
                        // to true right after calling this setter.
                        _isHostNeededDispose = false;
                    }
                }
            }
        }

        /// <summary>
        /// If the answer from opposite limited in a given time, an exception is thrown.
        /// </summary>
        public TimeSpan AnswerTimeout
        {
            get
            {
                lock (_sessions)
                {
                    return _answerTimeout;
                }
            }
            set
            {
                lock (_sessions)
                {
                    _answerTimeout = value;
                    // Sessions that already exist get the new timeout here. Later sessions read it
                    // in _host_ConnectedHandler.
                    foreach (var session in _sessions)
                    {
                        session.Value.CallProvider.AnswerTimeout = value;
                    }
                }
            }
        }

        /// <summary>
        /// List of available services.
        /// </summary>
        public System.Collections.Generic.IList<ServiceInfo> Services
        {
            get
            {
                // Read-only wrapper over the live list, so it shows later changes such as the
                // Clear and refill in LoadConfiguration.
                return _services.AsReadOnly();
            }
        }

        /// <summary>
        /// Linear search that stops at the first service with a matching ServiceId.
        /// </summary>
        public bool IsServiceAvailable(Guid serviceId)
        {
            foreach (var serviceInfo in _services)
            {
                if (serviceInfo.ServiceId == serviceId)
                {
                    return true;
                }
            }

            return false;
        }

        public ServiceInfo GetServiceInfo(Guid serviceId)
        {
            foreach (var serviceInfo in _services)
            {
                if (serviceInfo.ServiceId == serviceId)
                {
                    return serviceInfo;
                }
            }

            // An unknown id throws ResultCodeException with NetResults.UnknownService, where
            // IsServiceAvailable would return false.
            throw new ResultCodeException(NetResults.UnknownService);
        }
       
        # region IManageable Members

        public ObjectState State
        {
            get
            {
                return _manageableObject.State;
            }
        }

        public void Start()
        {
            _manageableObject.Start();
        }

        public void Pause()
        {
            _manageableObject.Pause();
        }

        public void Resume()
        {
            _manageableObject.Resume();
        }

        public void Stop()
        {
            _manageableObject.Stop();
        }

        public event EventHandler Starting;
        public event EventHandler Started;
        public event EventHandler Pausing;
        public event EventHandler Paused;
        public event EventHandler Resuming;
        public event EventHandler Resumed;
        public event EventHandler Stopping;
        public event EventHandler Stopped;

        #endregion

        #region Event Handlers
        /// <summary>
        /// Finds the session through the channel's BindObject, which _host_ConnectedHandler set. If
        /// Dispose has already removed the session, nothing happens. Otherwise it is removed under
        /// the lock and disposed outside it.
        /// </summary>
        void _host_DisconnectedHandler(object sender, ChannelEventArgs args)
        {
            Infrastructure.Session session = null;

            lock (_sessions)
            {
                if (_sessions.ContainsKey((args.Channel.BindObject as Infrastructure.Session).Id))
                {
                    session = _sessions[(args.Channel.BindObject as Infrastructure.Session).Id];
                    _sessions.Remove(session.Id);
                }
            }

            if (session != null)
                session.Dispose();
        }

        void _host_ConnectedHandler(object sender, ChannelEventArgs args)
        {
            // The session is bound to the channel so the Disconnected handler can find it. Its
            // timeout is set and it is added to the map before CallProvider.Open is called at the
            // end.
            Infrastructure.Session session = new Infrastructure.Session(args.Channel, ServiceManager.Instance);
            args.Channel.BindObject = session;
            session.ServiceHost = this;
            session.CallProvider.AnswerTimeout = AnswerTimeout;

            lock (_sessions)
            {
                _sessions.Add(session.Id, session);
            }

            session.CallProvider.Open();
        }

        /// <summary>
        /// Each lifecycle handler re-raises the matching public event through EventHelper, with
        /// this object as sender.
        /// </summary>
        void _manageableObject_Stopped(object sender, EventArgs e)
        {
            EventHelper.OnEvent(new EventContext(Stopped, this, e));
        }

        void _manageableObject_Stopping(object sender, EventArgs e)
        {
            // Subscribers are told about Stopping before the channel host is closed.
            EventHelper.OnEvent(new EventContext(Stopping, this, e));

            _host.Close();
        }

        void _manageableObject_Resumed(object sender, EventArgs e)
        {
            EventHelper.OnEvent(new EventContext(Resumed, this, e));
        }

        void _manageableObject_Resuming(object sender, EventArgs e)
        {
            EventHelper.OnEvent(new EventContext(Resuming, this, e));
        }

        void _manageableObject_Paused(object sender, EventArgs e)
        {
            EventHelper.OnEvent(new EventContext(Paused, this, e));
        }

        void _manageableObject_Pausing(object sender, EventArgs e)
        {
            EventHelper.OnEvent(new EventContext(Pausing, this, e));
        }

        void _manageableObject_Started(object sender, EventArgs e)
        {
            EventHelper.OnEvent(new EventContext(Started, this, e));
        }

        void _manageableObject_Starting(object sender, EventArgs e)
        {
            // Subscribers are told about Starting before the channel host is opened.
            EventHelper.OnEvent(new EventContext(Starting, this, e));

            _host.Open();
        }
        #endregion

        #region IConfigurable Members

        public bool IsReadyForConfiguration
        {
            get
            {
                return _manageableObject.State == ObjectState.JustCreated || _manageableObject.State == ObjectState.Stopped;
            }
        }

        public void LoadConfiguration(System.Xml.XmlNode config)
        {
            // Reads the child elements "host", "answerTimeout" and "services/service" of the given
            // node.
            XmlNode hostNode = config.SelectSingleNode("host");
            if (hostNode != null)
            {
                // The setter unsubscribes the old host, disposes it if owned and subscribes the
                // new one.
                Host = ConfigurationManager.ReadValue<IChannelHost>(hostNode, null, null);
                if (_host != null)
                {
                    // Set after the setter call, because the setter resets the flag to false; this
                    // marks the configured host as owned.
                    _isHostNeededDispose = true;
                }
            }

            // Written to the field directly, not through AnswerTimeout, so sessions that already
            // exist keep their old timeout. A missing node gives the 7-second default.
            _answerTimeout = ConfigurationManager.ReadValue<TimeSpan>(config.SelectSingleNode("answerTimeout"), TimeSpan.FromSeconds(7), null);
            // Allowed range is zero to one hour, both ends included. For example, 90 minutes
            // throws ConfigurationException, after the field has already been given the new value.
            if (_answerTimeout < TimeSpan.Zero || _answerTimeout > TimeSpan.FromHours(1))
            {
                throw new ConfigurationException(Resources.Msg_AnswerTimeoutCannotBeNegativeOrMoreThanOneHour);
            }

            //_services
            _services.Clear();

            XmlNodeList list = config.SelectNodes("services/service");
            foreach (XmlNode node in list)
            {
                _services.Add(new ServiceInfo(node));
            }
        }
        #endregion
    }
}
