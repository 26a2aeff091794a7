/*
 * Routes incoming calls to service objects and controls each service's lifetime by its instance
 * type. Each ICallHandler entry resolves a service reference through GetServiceInstance, using the
 * ServiceId of the CallingContext. It then gets the target for the InterfaceId and forwards the
 * call to it. PerCall references are disposed when the call ends. Resolution checks the current
 * session's own services first, then the process-wide singleton table, and only then builds a new
 * ServiceReference<T> by reflection. Asynchronous calls carry the reference and a storage list in
 * CallData from BeginInvokeHandler through InvokeCallback to EndInvokeHandler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Styx.Net.Properties;

namespace Styx.Net.Services.Infrastructure
{
  internal class ServiceManager : ICallHandler
  {
    static ServiceManager()
    {
      m_lockObject = new Object();
      m_manager = null;
    }

    /// <summary>
    /// Created lazily on first access; the lock makes concurrent first calls share one instance.
    /// </summary>
    public static ServiceManager Instance
    {
      get
      {
        lock ( m_lockObject )
        {
          if( m_manager == null )
            m_manager = new ServiceManager();
          return m_manager;
        }
      }
    }

    private ServiceManager()
    {
      m_singletons = new Dictionary<Guid, IServiceReference>();
      m_services = new List<IServiceReference>();
    }

    /// <summary>
    /// Every handler except CreateInstance and DestroyInstance calls this first, because the code
    /// after it reads CallingContext.Current without null checks.
    /// </summary>
    private void CheckContext()
    {
      if( CallingContext.Current == null )
        throw new Exception( Resources.Msg_InvalidContext );
    }

    /// <summary>
    /// Duplicates are ignored, so registering the same reference twice leaves one entry.
    /// </summary>
    public void RegisterService(IServiceReference service)
    {
      lock (m_services)
      {
        if (!m_services.Contains(service))
          m_services.Add(service);
      }
    }

    public void UnregisterService(IServiceReference service)
    {
      lock (m_services)
      {
        if (m_services.Contains(service))
          m_services.Remove(service);
       }
    }

    /// <summary>
    /// Linear scan comparing ServiceInstance with obj by reference; returns null when no registered
    /// reference wraps obj, which SessionManager passes on to its caller.
    /// </summary>
    public IServiceReference FindService(Object obj)
    {
      lock (m_services)
      {
        foreach (IServiceReference service in m_services)
        {
          if (service.ServiceInstance == obj)
            return service;
        }

        return null;
      }
    }

    /// <summary>
    /// Resolves the reference in this order: the current session's own service, then a Single
    /// instance already in m_singletons, then a new reference. The whole method runs under the
    /// m_singletons lock, so two sessions cannot both create a Single instance for the same id.
    /// </summary>
    private IServiceReference GetServiceInstance(Guid serviceId)
    {
      lock (m_singletons)
      {
        IServiceReference service = CallingContext.Current.InternalSession.GetService(serviceId);
        if (service != null) return service;

        if (m_singletons.ContainsKey(serviceId))
        {
          service = m_singletons[serviceId];
          // A shared Single instance is attached lazily to each session that first reaches it.
          if (!service.IsSessionAttached(CallingContext.Current.InternalSession))
            service.AttachSession(CallingContext.Current.InternalSession);
          return service;
        }

        ServiceInfo info = CallingContext.Current.InternalSession.ServiceHost.GetServiceInfo(serviceId);
        // Closes ServiceReference<> over the service type; for example, a service of type Foo
        // yields ServiceReference<Foo>.
        Type serviceReferenceType = typeof(ServiceReference<>).MakeGenericType(new Type[] { info.ServiceType });

        // A host-supplied instance is wrapped directly; otherwise the reference is built from the
        // Config string.
        if (info.ServiceInstance != null)
        {
          ConstructorInfo constructor = serviceReferenceType.GetConstructor(new Type[] { info.ServiceType });
          service = constructor.Invoke(new Object[] { info.ServiceInstance }) as IServiceReference;
        }
        else
        {
          ConstructorInfo constructor = serviceReferenceType.GetConstructor(new Type[] { typeof(String) });
          service = (IServiceReference)constructor.Invoke(new Object[] { info.Config });
        }

        // PerCall references are neither attached nor cached; the handler that requested one
        // disposes it when the call ends.
        if (service.InstanceType == InstanceType.PerCall) return service;

        service.AttachSession(CallingContext.Current.InternalSession);

        // Only Single references are shared across sessions; the Disposed hook removes them from
        // the table, so a later call builds a fresh one.
        if (service.InstanceType == InstanceType.Single)
        {
          service.Disposed +=new EventHandler(service_Disposed);
          m_singletons.Add(service.ServiceId, service);
        }

        return service;
      }
    }

    /// <summary>
    /// True when the session already holds the service, or when a Single instance exists and is
    /// attached to this session; a singleton not yet attached to this session counts as absent.
    /// </summary>
    private Boolean IsThereServiceInstance(Guid serviceId)
    {
      IServiceReference service = CallingContext.Current.InternalSession.GetService(serviceId);
      if (service != null) return true;
      lock ( m_singletons )
      {
        if ( m_singletons.ContainsKey( serviceId ) )
        {
          service = m_singletons[ serviceId ];
          if ( service.IsSessionAttached(CallingContext.Current.InternalSession) )
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Runs when a Single reference is disposed; it unsubscribes and then drops the reference from
    /// the table.
    /// </summary>
    private void service_Disposed(Object sender, EventArgs e)
    {
      IServiceReference service = sender as IServiceReference;
      if (service == null) return;

      service.Disposed -= new EventHandler(service_Disposed);
      if( service.InstanceType == InstanceType.Single )
      {
        lock (m_singletons)
        {
          if (m_singletons.ContainsKey(service.ServiceId))
            m_singletons.Remove(service.ServiceId);
        }
      }
    }

    /// <summary>
    /// Carries the resolved reference and the storage list passed to both BeginInvokeMethod and
    /// EndInvokeMethod, so the end step works on the same instance instead of resolving again.
    /// </summary>
    private struct CallData
    {
      public IServiceReference Service;
      public List<Object> Storage;
    }

    #region ICallHandler Members

    /// <summary>
    /// Resolves, invokes, and in finally disposes a PerCall reference, even when the target throws.
    /// </summary>
    Byte[] ICallHandler.InvokeHandler(List<Byte[]> args)
    {
      CheckContext();
      IServiceReference service=null;
      try
      {
        service = GetServiceInstance(CallingContext.Current.ServiceId);
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        return target.InvokeMethod( args );
      }
      finally
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    /// <summary>
    /// Only the failure path disposes here; on success a PerCall reference stays alive inside
    /// CallData until EndInvokeHandler disposes it.
    /// </summary>
    void ICallHandler.BeginInvokeHandler(List<Byte[]> args, AsyncCallback callback, Object state)
    {
      CheckContext();
      IServiceReference service=null;
      try
      {
        service = GetServiceInstance(CallingContext.Current.ServiceId);
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        CallData asyncData = new CallData();
        asyncData.Service = service;
        asyncData.Storage = new List<Object>();
        // The caller's callback and state are wrapped so that the target completes into
        // InvokeCallback, which builds the AsyncResultWrapper that EndInvokeHandler expects.
        var asyncContext = new AsyncContext<CallData>( callback, state, asyncData );
        target.BeginInvokeMethod( args, asyncData.Storage, new AsyncCallback( InvokeCallback ), asyncContext );
      }
      catch
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Accepts only an AsyncResultWrapper&lt;CallData&gt; and throws ArgumentException for anything
    /// else. The service is taken from the wrapper rather than looked up again.
    /// </summary>
    Byte[] ICallHandler.EndInvokeHandler(IAsyncResult asyncResult, List<Byte[]> args)
    {
      CheckContext();
      AsyncResultWrapper<CallData> wrapper = asyncResult as AsyncResultWrapper<CallData>;
      if( wrapper == null )
        throw new ArgumentException( 
          String.Format( Resources.Tmp_InvalidAsyncResult, "asyncResult", "BeginInvokeHandler" ), 
          "asyncResult");
      IServiceReference service = wrapper.Data.Service;
      try
      {
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        return target.EndInvokeMethod(wrapper.AsyncResult, args, wrapper.Data.Storage);

      }
      finally
      {
        if( service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    /// <summary>
    /// Property reads and writes follow the same resolve, forward and dispose pattern as
    /// InvokeHandler.
    /// </summary>
    Byte[] ICallHandler.GetPropertyHandler()
    {
      CheckContext();
      IServiceReference service=null;
      try
      {
        service = GetServiceInstance(CallingContext.Current.ServiceId);
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        return target.GetProperty();
      }
      finally
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    void ICallHandler.SetPropertyHandler(Byte[] value)
    {
      CheckContext();
      IServiceReference service=null;
      try
      {
        service = GetServiceInstance(CallingContext.Current.ServiceId);
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        target.SetProperty(value);
      }
      finally
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    void ICallHandler.AttachEventHandler()
    {
      CheckContext();
      IServiceReference service=null;
      try
      {
        // PerCall services are skipped for event subscription, since their reference would be
        // disposed as soon as this call returns.
        ServiceInfo info = CallingContext.Current.InternalSession.ServiceHost.GetServiceInfo( CallingContext.Current.ServiceId );
        if( info.InstanceType == InstanceType.PerCall )
          return;
        service = GetServiceInstance(CallingContext.Current.ServiceId);
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        target.AttachEvent();
      }
      finally
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    void ICallHandler.DetachEventHandler()
    {
      CheckContext();
      IServiceReference service=null;
      try
      {
        ServiceInfo info = CallingContext.Current.InternalSession.ServiceHost.GetServiceInfo(CallingContext.Current.ServiceId);
        if (info.InstanceType == InstanceType.PerCall)
          return;
        service = GetServiceInstance(CallingContext.Current.ServiceId);
        ICallTarget target = service.GetInterface(CallingContext.Current.InterfaceId);
        target.DetachEvent();
      }
      finally
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    /// <summary>
    /// Returns the GUIDs of the service's available interfaces. PerCall services get no instance
    /// here, while other types are resolved so that an instance exists for the session.
    /// </summary>
    List<Guid> ICallHandler.CreateInstance()
    {
      IServiceReference service=null;
      try
      {
        // If the session already holds the service, the result is an empty list, not an error.
        if (CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId) != null) 
          return new List<Guid>();

        ServiceInfo info = CallingContext.Current.InternalSession.ServiceHost.GetServiceInfo(CallingContext.Current.ServiceId);
        List<Guid> result = new List<Guid>();
        foreach (Type it in info.AvailableInterfaces)
          result.Add(it.GUID);

        if (info.InstanceType != InstanceType.PerCall)
        {
          // A PerSession service fails with ServiceInstanceExists when IsThereServiceInstance
          // reports an instance for this session.
          if (info.InstanceType == InstanceType.PerSession && IsThereServiceInstance(info.ServiceId))
            throw new ResultCodeException(NetResults.ServiceInstanceExists);
          service = GetServiceInstance(info.ServiceId);
        }

        return result;
      }
      finally
      {
        if (service != null && service.InstanceType == InstanceType.PerCall)
          service.Dispose();
      }
    }

    /// <summary>
    /// Detaches the calling session without disposing the reference here; the existence check keeps
    /// GetServiceInstance from creating an instance just to detach it.
    /// </summary>
    void ICallHandler.DestroyInstance()
    {
      ServiceInfo info = CallingContext.Current.InternalSession.ServiceHost.GetServiceInfo(CallingContext.Current.ServiceId);
      if (info.InstanceType == InstanceType.PerCall)
        return;
      if (IsThereServiceInstance(CallingContext.Current.ServiceId))
      {
        IServiceReference service = GetServiceInstance(CallingContext.Current.ServiceId);
        service.DetachSession(CallingContext.Current.InternalSession);
      }
    }

    /// <summary>
    /// Completion callback given to BeginInvokeMethod; results whose state is not an
    /// AsyncContext&lt;CallData&gt; are ignored. If the caller's callback throws, the exception is
    /// not rethrown, and a PerCall reference is disposed.
    /// </summary>
    private void InvokeCallback(IAsyncResult asyncResult )
    {
      if (asyncResult == null) return;
      var asyncContext = asyncResult.AsyncState as AsyncContext<CallData>;
      if( asyncContext == null ) return;
      try
      {
        var asyncWrapper = new AsyncResultWrapper<CallData>( asyncResult, asyncContext.State, asyncContext.Data);
        asyncContext.Callback( asyncWrapper );
      }
      catch
      {
        if (asyncContext.Data.Service != null && 
          asyncContext.Data.Service.InstanceType == InstanceType.PerCall)
          asyncContext.Data.Service.Dispose();
      }
    }

    #endregion

    private static Object m_lockObject;
    private static ServiceManager m_manager;

    /// <summary>
    /// Single instances keyed by service id and shared by all sessions; this table is also the lock
    /// for GetServiceInstance.
    /// </summary>
    private readonly Dictionary<Guid, IServiceReference> m_singletons;
    /// <summary>
    /// References added through RegisterService and searched by FindService.
    /// </summary>
    private List<IServiceReference> m_services;
  }
}
