/*
 * Holds the state of one connected peer: its channel, a CallManager built from the channel and
 * call handler, the services attached to it, per-service contexts and cached client proxies.
 * Services added through AddService are removed when they raise Disposed. Dispose detaches the
 * session from every remaining service and disposes the cached proxies. The services, contexts and
 * proxies dictionaries are each guarded by locking on the dictionary itself.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Styx.Net.Properties;

namespace Styx.Net.Services.Infrastructure
{
  internal sealed class Session : ISession, IDisposable
  {
    /// <summary>
    /// Links the channel back to this session through BindObject; the remote certificate is
    /// captured only for an IAuthorizedChannel and otherwise stays null.
    /// </summary>
    internal Session(IChannel channel, ICallHandler callHandler)
    {
      m_id = Guid.NewGuid();
      m_host = null;
      m_channel = channel;
      m_channel.BindObject = this;

      m_callManager = new CallManager(channel, callHandler);

      m_serviceContexts = new Dictionary<Guid, ServiceContext>();
      m_services = new Dictionary<Guid, IServiceReference>();

      m_events = new Dictionary<Guid, Dictionary<Guid, List<int>>>();
      m_proxies = new Dictionary<Guid, Dictionary<Type, Object>>();

      m_certificate = null;
      if( m_channel is IAuthorizedChannel )
        m_certificate = (channel as IAuthorizedChannel).RemoteCertificate;
    }

    /// <summary>
    /// Services are copied out and the table cleared under the lock, then detached after the lock
    /// is released, so no service code runs while m_services is held.
    /// </summary>
    public void Dispose()
    {
      m_callManager.Dispose();

      List<IServiceReference> services = new List<IServiceReference>();
      lock( m_services )
      {
        services.AddRange( m_services.Values );
        m_services.Clear();
      }
      
      foreach( IServiceReference service in services)
        service.DetachSession( this );

      lock (m_proxies)
      {
        foreach (KeyValuePair<Guid, Dictionary<Type, Object>> interfaces in m_proxies)
        {
          // Only proxies implementing IDisposable are disposed, but every entry is dropped.
          foreach( KeyValuePair<Type,Object> pair in interfaces.Value )
            if( pair.Value is IDisposable )
              (pair.Value as IDisposable).Dispose();
        }
        m_proxies.Clear();
      }
    }

    public ICallProvider CallProvider { get { return m_callManager; } }

    /// <summary>
    /// Returns null rather than throwing for an unknown id; ServiceManager relies on this to fall
    /// through to its own lookup.
    /// </summary>
    public IServiceReference GetService(Guid serviceId)
    {
      lock (m_services)
      {
        if( !m_services.ContainsKey( serviceId ) ) return null;

        return m_services[serviceId];
      }
    }

    /// <summary>
    /// Keeps the first reference for a ServiceId; a later one with the same id is ignored and not
    /// subscribed to.
    /// </summary>
    public void AddService(IServiceReference service)
    {
      lock (m_services)
      {
        if (m_services.ContainsKey(service.ServiceId)) return;

        m_services.Add(service.ServiceId, service);
        service.Disposed += new EventHandler(service_Disposed);
      }
    }

    public Boolean DoesContaineService(IServiceReference service)
    {
      lock (m_services)
      {
        return m_services.ContainsKey(service.ServiceId);
      }
    }

    /// <summary>
    /// Caches one proxy per instance id and interface type, creating it through InterfaceManager on
    /// first request; a null instanceUid yields null. For example, two requests with the same id
    /// and type return the same object, while a new type for that id adds a second entry.
    /// </summary>
    internal Object CreateProxy(Guid? instanceUid, Type type )
    {
      if( instanceUid == null ) return null;
      lock(m_proxies)
      {
        if (m_proxies.ContainsKey(instanceUid.Value) &&
          m_proxies[instanceUid.Value].ContainsKey(type))
          return m_proxies[instanceUid.Value][type];

        Type proxyType = InterfaceManager.GetInterfaceProxyType(type);
        Object proxy = Activator.CreateInstance(proxyType, new Object[] { instanceUid.Value, type, CallProvider });

        if (!m_proxies.ContainsKey(instanceUid.Value))
          m_proxies.Add(instanceUid.Value, new Dictionary<Type,Object>());
        m_proxies[instanceUid.Value][type] = proxy;

        return proxy;
      }
    }

    /// <summary>
    /// True only when this exact proxy object is the one cached for its ServiceId and
    /// InterfaceType; a proxy with the same keys from another session fails the reference
    /// comparison.
    /// </summary>
    public Boolean DoesProxyBelongToTheSession( InterfaceProxy proxy )
    {
      lock( m_proxies )
      {
        if( !m_proxies.ContainsKey( proxy.ServiceId ) ) return false;
        if( !m_proxies[proxy.ServiceId].ContainsKey( proxy.InterfaceType) ) return false;
        return m_proxies[proxy.ServiceId][proxy.InterfaceType] == proxy;
      }
    }

    private void service_Disposed( Object sender, EventArgs e )
    {
      IServiceReference service = sender as IServiceReference;
      service.Disposed -= new EventHandler(service_Disposed);
      if( service == null ) return;
      lock( m_services )
      {
        if( m_services.ContainsKey( service.ServiceId ) )
          m_services.Remove( service.ServiceId );
      }
    }

    public Guid Id { get { return m_id; } }

    public IServiceHost ServiceHost
    {
      get { return m_host; }
      internal set { m_host = value; }
    }

    public IChannel Channel
    {
      get { return m_channel; }
      internal set { m_channel = value; }
    }

    public X509Certificate RemoteCertificate
    {
      get { return m_certificate; }
      internal set { m_certificate = value; }
    }

    public Boolean IsThereServiceContext(Guid serviceId)
    {
      lock( m_serviceContexts )
      {
        return m_serviceContexts.ContainsKey( serviceId );
      }
    }

    /// <summary>
    /// Replaces any existing context with the same ServiceId.
    /// </summary>
    public void SetServiceContext(ServiceContext context)
    {
      lock (m_serviceContexts)
      {
        m_serviceContexts[context.ServiceId] = context;
      }
    }

    /// <summary>
    /// Unlike GetService, this throws KeyNotFoundException for an unknown id, so callers check
    /// IsThereServiceContext first.
    /// </summary>
    public ServiceContext GetServiceContext(Guid serviceId)
    {
      lock (m_serviceContexts)
      {
        return m_serviceContexts[serviceId];
      }
    }

    private readonly Guid m_id;
    private readonly Dictionary<Guid, ServiceContext> m_serviceContexts;
    private readonly Dictionary<Guid, IServiceReference> m_services;
    private readonly Dictionary<Guid, Dictionary<Guid, List<int> > > m_events;
    /// <summary>
    /// Proxies keyed by instance id, then by interface type.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<Type, Object>> m_proxies;

    private IServiceHost m_host;
    private IChannel m_channel;
    private CallManager m_callManager;
    private X509Certificate m_certificate;
  }
}
