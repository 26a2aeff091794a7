/*
 * Listens for TCP connections on one network adapter's first IPv4 address. It wraps each accepted
 * socket in a TcpChannel that gets a protocol from the protocol factory, then passes that to the
 * channel factory, and keeps the result in a list until the channel closes or faults. Open binds
 * the listener, or, if the adapter is down, only marks the host open. After that, NetworkChange
 * events rebind, move or drop the listener as the adapter's address and status change, and
 * AcceptCallback starts the next accept after handling one. The _channels list doubles as the lock
 * for the socket, the settings and the open flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml;
using Styx.Configuration;
using Styx.Logging;
using Styx.Net.Channels;
using Styx.Net.Properties;

namespace Styx.Net.Hosts
{
    /// <summary>
    /// Provides a tcp host
    /// </summary>
    public class TcpHost : IChannelHost, ILoggingState, IDisposable
    {
        private readonly ILogger _logger = LogManager.CreateLogger(typeof(TcpHost));
        /// <summary>
        /// Matches a dotted run of four groups of 1 to 3 digits anywhere in the text;
        /// GetNetworkInterface uses it to tell an IPv4 address from an adapter identifier.
        /// </summary>
        private readonly Regex _addrRegex = new Regex(@"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
        private IFactory<IChannelProtocol> _protocolFactory;
        private IFactory<IChannel, IChannel> _channelFactory;
        /// <summary>
        /// Holds either an adapter Id or IPv4 address text, since GetNetworkInterface accepts both
        /// forms.
        /// </summary>
        private string _interfaceId;
        private int _port;
        /// <summary>
        /// Set once the host is opened, even when no socket could be bound yet; the network change
        /// handler binds one later when the adapter comes up.
        /// </summary>
        private volatile bool _isOpened;
        /// <summary>
        /// Listening socket, or null while the host is closed or while the adapter is down, missing
        /// or without an IPv4 address.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// Channels accepted and not yet closed or faulted; the list object is also the lock that
        /// guards all mutable host state.
        /// </summary>
        private List<IChannel> _channels;

        /// <summary>
        /// Finds loopback network interface identifier
        /// </summary>
        /// <returns>
        /// Returns network inteface identifier which associated with
        /// network address 127.0.0.1
        /// </returns>
        private static string FindLoopbackInterfaceId()
        {
            // Returns the Id of the first adapter that carries the IPv4 loopback address.
            NetworkInterface[] allAdapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in allAdapters)
            {
                foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
                        address.Address.Equals(IPAddress.Loopback))
                    {
                        return adapter.Id;
                    }
                }
            }

            //No adapter has the 127.0.0.1 address, so fall back to the loopback interface index
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()[System.Net.NetworkInformation.NetworkInterface.LoopbackInterfaceIndex].Id;
        }

        /// <summary>
        /// Shared defaults for both public constructors: the loopback adapter and a fixed port, so
        /// a host configured without networkInterface or port listens only on the loopback adapter.
        /// </summary>
        private TcpHost()
        {
            _protocolFactory = null;
            _channelFactory = null;
            _interfaceId = FindLoopbackInterfaceId();
            _port = 35768;
            _socket = null;
            _channels = new List<IChannel>();
            _isOpened = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpHost"/> class.
        /// </summary>
        /// <param name="config">Xml node which contains settings</param>
        /// <exception cref="ConfigurationException">Configuration is incorrect</exception>
        public TcpHost(XmlNode config)
            : this()
        {
            // networkInterface and port are optional and keep the defaults when absent, while
            // channelFactory and protocolFactory are required and raise ConfigurationException
            // when missing.
            XmlNode node = config.SelectSingleNode("networkInterface");
            if (node != null)
            {
                _interfaceId = ConfigurationManager.ReadValue<string>(node, null);
            }

            node = config.SelectSingleNode("port");
            if (node != null)
            {
                _port = ConfigurationManager.ReadValue<int>(node, 0);
            }

            node = config.SelectSingleNode("channelFactory");
            if (node == null)
            {
                throw new ConfigurationException(
                    String.Format(CultureInfo.InvariantCulture, Resources.Tmp_ConfigNodeDoesNotHaveChildNode,
                                  config.LocalName, "channelFactory"));
            }
            _channelFactory = ConfigurationManager.ReadValue<IFactory<IChannel, IChannel>>(node, null);

            node = config.SelectSingleNode("protocolFactory");
            if (node == null)
            {
                throw new ConfigurationException(
                    String.Format(CultureInfo.InvariantCulture, Resources.Tmp_ConfigNodeDoesNotHaveChildNode,
                                  config.LocalName, "protocolFactory"));
            }
            _protocolFactory = ConfigurationManager.ReadValue<IFactory<IChannelProtocol>>(node, null);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpHost"/> class.
        /// </summary>
        /// <param name="protocolFactory">Protocol factory</param>
        /// <param name="channelFactory">Reliable channel factory</param>
        /// <exception cref="ArgumentNullException">protocolFactory is null.- or -channelFactory is null</exception>
        public TcpHost(IFactory<IChannelProtocol> protocolFactory, IFactory<IChannel, IChannel> channelFactory)
            : this()
        {
            if (protocolFactory == null)
            {
                throw new ArgumentNullException("protocolFactory");
            }

            if (channelFactory == null)
            {
                throw new ArgumentNullException("channelFactory");
            }

            _protocolFactory = protocolFactory;
            _channelFactory = channelFactory;
        }

        /// <summary>
        /// Disposes host
        /// </summary>
        public void Dispose()
        {
            // Dispose only closes the host; Close returns at once on a host that is not open, so a
            // second Dispose does nothing.
            Close();
        }

        /// <summary>
        /// Gets or sets network interface identifier
        /// </summary>
        public string NetworkInterface
        {
            get
            {
                // Guarded by the same lock as Open and the network handlers; a new value takes
                // effect only when a listener is next bound, by Open on a closed host or by a
                // network change rebinding.
                lock (_channels)
                {
                    return _interfaceId;
                }
            }
            set
            {
                lock (_channels)
                {
                    _interfaceId = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets tcp port
        /// </summary>
        public int Port
        {
            get
            {
                lock (_channels)
                {
                    return _port;
                }
            }
            set
            {
                lock (_channels)
                {
                    _port = value;
                }
            }
        }

        /// <summary>
        /// Opens host. Host can receive connections from another clients.
        /// </summary>
        public void Open()
        {
            // Quick return for a host that is already open; the check is repeated under the lock
            // before binding, because the adapter lookup below runs outside it.
            lock (_channels)
            {
                if (_isOpened)
                {
                    return;
                }
            }

            // The NetworkInterface property (the identifier string) is passed to the lookup, and
            // an identifier or address that matches no adapter fails with a plain Exception.
            NetworkInterface adapter = GetNetworkInterface(NetworkInterface);
            if (adapter == null)
            {
                throw new Exception(String.Format(
                    CultureInfo.InvariantCulture, Resources.Tmp_UnknownNetworkInterface, _interfaceId));
            }

            // Linux reports the loopback adapter's status as Unknown, so it counts as up.
            if ((adapter.OperationalStatus == OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback))
            {
                // Binds to the adapter's first IPv4 address; GetIPAddress throws if there is none,
                // which leaves the host closed and the exception with the caller.
                IPAddress ipAddr = GetIPAddress(adapter);
                IPEndPoint ipEndPoint = new IPEndPoint(ipAddr, Port);
                lock (_channels)
                {
                    if (_isOpened || _socket != null)
                    {
                        return;
                    }

                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        _socket.Bind(ipEndPoint);
                        // The backlog of 256 limits pending connections, and the socket is passed
                        // as state so AcceptCallback finishes the accept on the socket that
                        // started it.
                        _socket.Listen(256);
                        _socket.BeginAccept(
                            AcceptCallback,
                            _socket
                            );

                        // The host is marked open only after bind, listen and the first accept
                        // have all succeeded.
                        _isOpened = true;

                        if (_logger.IsEnabled)
                        {
                            string tmp = String.Format(CultureInfo.InvariantCulture,
                                Resources.Tmp_TcpHostSettings, ipEndPoint.ToString());
                            _logger.Write(Severity.Event, Category.Network, Resources.Msg_HostWasOpened, tmp);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure closes and drops the socket so a later Open can try again,
                        // then rethrows to the caller.
                        _socket.Close();
                        _socket = null;
                        _isOpened = false;
                        if (_logger.IsEnabled)
                        {
                            _logger.Write(Severity.Error, Category.Network, ex.Message, ex.ToString());
                        }
                        throw;
                    }
                }
            }
            else
            {
                lock (_channels)
                {
                    if (_isOpened)
                    {
                        return;
                    }

                    // The host is open with no socket; NetworkChange_NetworkAddressChanged binds
                    // the listener when the adapter comes up.
                    _isOpened = true;
                    //Network interface is down. Just wait.

                }
            }

            // Both subscribed handlers end in NetworkChange_NetworkAddressChanged, which rebinds
            // or drops the listener as the adapter changes.
            if (_isOpened)
            {
                //We should handle events
                NetworkChange.NetworkAddressChanged += NetworkChange_NetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged +=
                    NetworkChange_NetworkAvailabilityChanged;
            }
        }

        /// <summary>
        /// Closes host. Host can't receive connections from another
        /// host's while host is closed.
        /// </summary>
        public void Close()
        {
            // Channels are copied and cleared under the lock, then closed outside it, so channel
            // Close and Disconnected subscribers do not run while the lock is held.
            List<IChannel> channels = new List<IChannel>();
            String tmp = null;
            lock (_channels)
            {
                if (!_isOpened)
                {
                    return;
                }

                if (_socket != null)
                {
                    // The endpoint text is captured before the socket is closed; it stays null
                    // when the host was open without a bound socket.
                    tmp = String.Format(CultureInfo.InvariantCulture,
                                          Resources.Tmp_TcpHostSettings, (_socket.LocalEndPoint as IPEndPoint).ToString());
                    _socket.Close();
                    _socket = null;
                }

                channels.AddRange(_channels);
                _channels.Clear();
                _isOpened = false;

                // Unsubscribing here ends network change handling for the closed host.
                NetworkChange.NetworkAddressChanged -= NetworkChange_NetworkAddressChanged;
                NetworkChange.NetworkAvailabilityChanged -= NetworkChange_NetworkAvailabilityChanged;
            }

            foreach (IChannel channel in channels)
            {
                // Handlers are detached before Close so ChannelDestroyedHandler does not also
                // raise Disconnected and dispose the channel; Disconnected is raised once, right
                // here.
                channel.Closed -= ChannelDestroyedHandler;
                channel.Faulted -= ChannelDestroyedHandler;
                channel.Close();
                EventHelper.OnEvent(new EventContext<ChannelEventArgs>(_channelDisconnectedEvent, this,
                                                                       new ChannelEventArgs(channel), _logger, false));
            }

            if (_logger.IsEnabled)
            {
                _logger.Write(
                    Severity.Event, Category.Network, Resources.Msg_HostWasClosed, tmp);
            }
        }

        /// <summary>
        /// Backing delegate for Connected; the add and remove accessors update it with a
        /// compare-and-swap loop instead of a lock.
        /// </summary>
        private EventHandler<ChannelEventArgs> _channelConnecredEvent;

        /// <summary>
        /// Occurs when host is connected to someone
        /// </summary>
        public event EventHandler<ChannelEventArgs> Connected
        {
            add
            {
                // If another thread replaces the delegate between the read and CompareExchange,
                // the call returns that newer value, which differs from prev, and the loop
                // combines again with it; so two concurrent adds both end up in the delegate.
                EventHandler<ChannelEventArgs> prev;
                EventHandler<ChannelEventArgs> current = _channelConnecredEvent;
                do
                {
                    prev = current;
                    EventHandler<ChannelEventArgs> tmp = (EventHandler<ChannelEventArgs>)Delegate.Combine(prev, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _channelConnecredEvent, tmp, prev);
                } while (current != prev);
            }
            remove
            {
                EventHandler<ChannelEventArgs> prev;
                EventHandler<ChannelEventArgs> current = _channelConnecredEvent;
                do
                {
                    prev = current;
                    EventHandler<ChannelEventArgs> tmp =
                        (EventHandler<ChannelEventArgs>)Delegate.Remove(prev, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _channelConnecredEvent, tmp, prev);
                } while (current != prev);
            }
        }

        /// <summary>
        /// Backing delegate for Disconnected, raised from Close, from the network change handler
        /// and from ChannelDestroyedHandler.
        /// </summary>
        private EventHandler<ChannelEventArgs> _channelDisconnectedEvent;

        /// <summary>
        /// Occurs when host is disconnected from someone
        /// </summary>
        public event EventHandler<ChannelEventArgs> Disconnected
        {
            add
            {
                EventHandler<ChannelEventArgs> prev;
                EventHandler<ChannelEventArgs> current = _channelDisconnectedEvent;
                do
                {
                    prev = current;
                    EventHandler<ChannelEventArgs> tmp = (EventHandler<ChannelEventArgs>)Delegate.Combine(prev, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _channelDisconnectedEvent, tmp, prev);
                } while (current != prev);
            }
            remove
            {
                EventHandler<ChannelEventArgs> prev;
                EventHandler<ChannelEventArgs> current = _channelDisconnectedEvent;
                do
                {
                    prev = current;
                    EventHandler<ChannelEventArgs> tmp =
                        (EventHandler<ChannelEventArgs>)Delegate.Remove(prev, value);
                    current = System.Threading.Interlocked.CompareExchange(ref _channelDisconnectedEvent, tmp, prev);
                } while (current != prev);
            }
        }

        /// <summary>
        /// Runs for each completed BeginAccept; AsyncState is the listening socket that started the
        /// accept, so EndAccept is called on that socket even if _socket has been replaced since.
        /// </summary>
        private void AcceptCallback(IAsyncResult asyncResult)
        {
            bool shouldAccept = false;
            try
            {
                if (!(asyncResult.AsyncState is Socket))
                {
                    return;
                }

                // shouldAccept covers the span between a completed accept and re-arming: if
                // building the channel or raising Connected throws, the block after the catches
                // still starts the next accept so the listener keeps running.
                Socket sureSocket = (asyncResult.AsyncState as Socket).EndAccept(asyncResult);
                shouldAccept = true;

                // Each accepted socket gets a new protocol instance and is wrapped by the channel
                // factory; only the wrapped channel is tracked and reported.
                TcpChannel channel = new TcpChannel(sureSocket, _protocolFactory.Create());

                IChannel secureChannel = _channelFactory.Create(channel);
                // Closed and Faulted both go to ChannelDestroyedHandler, which removes, reports
                // and disposes the channel.
                secureChannel.Closed += ChannelDestroyedHandler;
                secureChannel.Faulted += ChannelDestroyedHandler;

                //We should add channels into "channels" list
                lock (_channels)
                {
                    _channels.Add(secureChannel);
                }
                EventHelper.OnEvent<ChannelEventArgs>(
                    new EventContext<ChannelEventArgs>(_channelConnecredEvent,
                                                       this,
                                                       new ChannelEventArgs(secureChannel)
                        ));

                // Cleared before re-arming, so a failing BeginAccept here is logged once and not
                // retried below.
                shouldAccept = false;

                //Continue to listen incoming connections
                lock (_channels)
                {
                    // Re-arms on the current _socket; it is null once Close or a network change
                    // has dropped the listener, which ends the accept loop.
                    if (_socket != null)
                    {
                        _socket.BeginAccept(AcceptCallback, _socket);
                    }
                }

            }
            catch (ObjectDisposedException)
            {
                // Raised by EndAccept on a socket that Close or the network handler has already
                // closed; returning without re-arming ends the loop for that socket.
                if (_logger.IsEnabled)
                {
                    _logger.Write(Severity.Information, Category.System,
                        Resources.Msg_ObjectIsDisposed);
                }
                return;
            }
            catch (Exception ex)
            {
                // Other failures are only logged; whether accepting continues then depends on
                // shouldAccept.
                if (_logger.IsEnabled)
                {
                    _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());
                }
            }

            try
            {
                if (shouldAccept)
                {
                    //Continue to listen incoming connections
                    lock (_channels)
                    {
                        if (_socket != null)
                        {
                            _socket.BeginAccept(AcceptCallback, _socket);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsEnabled)
                {
                    _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Shared handler for Closed and Faulted of every tracked channel: it removes the channel,
        /// raises Disconnected, then disposes it.
        /// </summary>
        private void ChannelDestroyedHandler(object sender, EventArgs e)
        {
            if (!(sender is IChannel))
            {
                return;
            }

            IChannel channel = sender as IChannel;

            //We should remove channels from "channels" list
            lock (_channels)
            {
                if (_channels.Contains(channel))
                {
                    _channels.Remove(channel);
                }
            }

            EventHelper.OnEvent<ChannelEventArgs>(
                new EventContext<ChannelEventArgs>(_channelDisconnectedEvent,
                                                   this,
                                                   new ChannelEventArgs(channel)
                    ));

            // The channel is disposed only after Disconnected subscribers have been called.
            if (channel is IDisposable)
            {
                (channel as IDisposable).Dispose();
            }
        }


        /// <summary>
        /// Text that contains a dotted IPv4 address selects the adapter owning that IPv4 unicast
        /// address; otherwise the adapter whose Id equals _interfaceId is chosen, and null is
        /// returned when nothing matches.
        /// </summary>
        private NetworkInterface GetNetworkInterface(string id)
        {
            if (_addrRegex.Match(id).Success)
            {
                //We find out that id contains ip address not network interface identifier
                IPAddress addr = IPAddress.Parse(id);
                NetworkInterface[] allAdapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in allAdapters)
                {
                    foreach (var address in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork && address.Address.Equals(addr))
                        {
                            return adapter;
                        }
                    }
                }
            }
            else
            {
                NetworkInterface[] allAdapters = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface adapter in allAdapters)
                {
                    if (adapter.Id == _interfaceId)
                    {
                        return adapter;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the adapter's first IPv4 unicast address in enumeration order; an adapter
        /// without one throws, which Open passes to its caller and the network handler treats as a
        /// gone adapter.
        /// </summary>
        private IPAddress GetIPAddress(NetworkInterface adapter)
        {
            var addresses = adapter.GetIPProperties().UnicastAddresses;
            foreach (UnicastIPAddressInformation addrInfo in addresses)
            {
                if (addrInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                {
                    return addrInfo.Address;
                }
            }

            throw new Exception(
                String.Format(CultureInfo.InvariantCulture, Resources.Tmp_NetworkInterfaceDoesntHaveAnyIPv4Address,
                              adapter.Id));
        }

        /// <summary>
        /// Availability changes get the same handling as address changes.
        /// </summary>
        void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            NetworkChange_NetworkAddressChanged(sender, EventArgs.Empty);
        }

        void NetworkChange_NetworkAddressChanged(object sender, EventArgs args)
        {
            List<IChannel> channels = new List<IChannel>();
            lock (_channels)
            {
                // Reads _interfaceId and _port directly because the lock is already held.
                NetworkInterface adapter = GetNetworkInterface(_interfaceId);
                IPAddress addr = null;
                try
                {
                    if (adapter != null)
                    {
                        addr = GetIPAddress(adapter);
                    }
                }
                catch (Exception)
                {
                    // An adapter that has lost its IPv4 address is handled as one that has gone;
                    // a later event binds again.
                    adapter = null;
                }
                if (adapter == null)
                {
                    //our interface has gone or ip address has changed.
                    try
                    {
                        if (_socket != null)
                        {
                            _socket.Close();
                            //We should log this event only if socket is not null 
                            //because we want to avoid logging when channel
                            //hasn't been opened yet
                            if (_logger.IsEnabled)
                            {
                                string tmp = String.Format(CultureInfo.InvariantCulture,
                                     Resources.Tmp_NetworkInterfaceId, _interfaceId);
                                _logger.Write(
                                    Severity.Warning, Category.Network,
                                    Resources.Msg_NetworkInterfaceIsNotPresentedAnyMore, tmp);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (_logger.IsEnabled)
                        {
                            _logger.Write(Severity.Error, Category.Network, ex.Message, ex.ToString());
                        }
                    }
                    _socket = null;
                    // These channels are closed after the lock is released, as in Close.
                    channels.AddRange(_channels);
                    _channels.Clear();
                }
                else
                {
                    if (_socket != null)
                    {
                        string tmp = "";
                        // Compares the bound address with the adapter's current first IPv4
                        // address.
                        if (!(_socket.LocalEndPoint as IPEndPoint).Address.Equals(addr) ||
                            (adapter.OperationalStatus != OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                        {
                            //ip address has changed or interface has gone down
                            if (_logger.IsEnabled)
                            {
                                // Picks the log message; the down state wins when the address has
                                // also changed.
                                if ((adapter.OperationalStatus != OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                                {
                                    //interface is down
                                    tmp = String.Format(CultureInfo.InvariantCulture,
                                         Resources.Tmp_NetworkInterfaceId, _interfaceId);
                                    _logger.Write(
                                        Severity.Event, Category.Network,
                                        Resources.Msg_NetworkInterfaceIsDown, tmp);
                                }
                                else
                                {
                                    //ip address has changed
                                    tmp =
                                        String.Format(CultureInfo.InvariantCulture,
                                              Resources.Tmp_NetworkInterfaceInfo, _interfaceId,
                                              (_socket.LocalEndPoint as IPEndPoint).Address.ToString(),
                                              addr.ToString());
                                    _logger.Write(
                                        Severity.Event, Category.Network,
                                        Resources.Msg_NetworkInterfaceAddressHasBeenChanged,
                                        tmp);
                                }
                            }

                            tmp = String.Format(CultureInfo.InvariantCulture,
                                                  Resources.Tmp_TcpHostSettings, (_socket.LocalEndPoint as IPEndPoint).ToString());
                            try
                            {
                                _socket.Close();
                            }
                            catch (Exception ex)
                            {
                                if (_logger.IsEnabled)
                                {
                                    _logger.Write(Severity.Error, Category.Network, ex.Message, ex.ToString());
                                }
                            }
                            // Clearing the field lets the rebind step below create a new listener.
                            _socket = null;
                        }
                    }


                    if ((adapter.OperationalStatus == OperationalStatus.Up || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback))
                    {
                        // _isOpened is false before Open and after Close, so only an open host is
                        // rebound; this also gives the first bind to a host opened while its
                        // adapter was down.
                        if (_isOpened && _socket == null)
                        {
                            // addr is the first IPv4 address read above, so the new listener
                            // follows the adapter's current address on the configured port.
                            IPEndPoint ipEndPoint = new IPEndPoint(addr, _port);
                            if (_logger.IsEnabled)
                            {
                                string tmp = String.Format(CultureInfo.InvariantCulture,
                                     Resources.Tmp_NetworkInterfaceId, _interfaceId);
                                _logger.Write(
                                    Severity.Event, Category.Network, Resources.Msg_NetworkInterfaceIsUp, tmp);
                            }

                            _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                            try
                            {
                                _socket.Bind(ipEndPoint);
                                _socket.Listen(256);
                                _socket.BeginAccept(
                                    AcceptCallback,
                                    _socket
                                    );
                                _isOpened = true;
                                if (_logger.IsEnabled)
                                {
                                    string tmp = String.Format(CultureInfo.InvariantCulture,
                                        Resources.Tmp_TcpHostSettings, ipEndPoint.ToString());
                                    _logger.Write(Severity.Event, Category.Network, Resources.Msg_HostWasOpened, tmp);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Bind failures are logged instead of thrown here, the socket
                                // stays null, and the next network event tries again.
                                if (_socket != null)
                                {
                                    _socket.Close();
                                }
                                _socket = null;
                                if (_logger.IsEnabled)
                                {
                                    _logger.Write(Severity.Error, Category.Network, ex.Message, ex.ToString());
                                }
                            }
                        }
                    }
                }
            }


            // Handlers are detached before each channel is closed, so every channel raises
            // Disconnected once, from here.
            foreach (IChannel channel in channels)
            {
                channel.Closed -= ChannelDestroyedHandler;
                channel.Faulted -= ChannelDestroyedHandler;
                channel.Close();
                EventHelper.OnEvent(new EventContext<ChannelEventArgs>(_channelDisconnectedEvent, this,
                                                                       new ChannelEventArgs(channel), _logger, false));
            }
        }

        /// <summary>
        /// Gets or sets logger enabling
        /// </summary>
        public bool IsLoggingEnabled
        {
            get { return _logger.IsEnabled; }
            set
            {
                // The new setting is also copied to each factory that implements ILoggingState.
                _logger.IsEnabled = value;
                //We should enable or disable logging in other sub-object
                if (_channelFactory is ILoggingState)
                {
                    (_channelFactory as ILoggingState).IsLoggingEnabled = _logger.IsEnabled;
                }

                if (_protocolFactory is ILoggingState)
                {
                    (_protocolFactory as ILoggingState).IsLoggingEnabled = _logger.IsEnabled;
                }
            }
        }
    }
}
