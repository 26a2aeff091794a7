/*
 * Base for proxies that forward calls, property access and event subscriptions for one interface
 * of a service through a call provider, passing the service id and the interface GUID with each. A
 * static table shared by all proxies counts the live proxies per provider and service, and records
 * whether the instance exists. The first proxy creates the instance and the last one disposed
 * destroys it. The provider's Opened, Closing and Faulted events recreate, destroy or forget it.
 * Each proxy keeps its own event ids and resubscribes them whenever the channel opens.
 */
using System;
using System.Collections.Generic;

namespace Styx.Net.Services.Infrastructure
{
    public abstract class InterfaceProxy : IDisposable
    {
        private readonly Guid _serviceId;
        private readonly Type _interfaceType;
        /// <summary>
        /// Event ids this proxy has asked for; the Opened handler subscribes them again.
        /// </summary>
        private readonly List<int> _attachedEvents;
        private readonly ICallProvider _callProvider;

        /// <summary>
        /// Counter is the number of undisposed proxies sharing the instance; IsCreated tells
        /// whether CreateInstance has run since the last destroy or fault.
        /// </summary>
        private class ServiceData
        {
            public int Counter;
            public bool IsCreated;
        }

        /// <summary>
        /// Static, so shared by all proxies and locked on itself; an entry lives from its first
        /// proxy's constructor until its last proxy's Dispose.
        /// </summary>
        private static Dictionary<ICallProvider, Dictionary<Guid, ServiceData>> _serviceReferences = new Dictionary<ICallProvider,Dictionary<Guid,ServiceData>>();
        /// <summary>
        /// Receives the serialized arguments of a matching event; the bytes it returns become the
        /// event's Return.
        /// </summary>
        protected abstract Byte[] RaiseEvent(Object sender, List<Byte[]> args);

        protected InterfaceProxy(Guid serviceId, Type interfaceType, ICallProvider callProvider)
        {
            _serviceId = serviceId;
            _interfaceType = interfaceType;
            _attachedEvents = new List<int>();
            _callProvider = callProvider;

            // Handlers go on before the reference is counted; Dispose, including the one in the
            // catch below, takes them off.
            _callProvider.Opened += _channel_Opened;
            _callProvider.Closing += _channel_Closing;
            _callProvider.Faulted += _channel_Faulted;
            _callProvider.EventRaised += _channel_EventRaised;

            #region Creating service instance after incrementings all references

            Boolean instanceNeedsToBeCreated = false;

            // The lock covers the whole count-and-create step; the catch below calls Dispose,
            // which takes it again on the same thread, as C# locks allow.
            lock (_serviceReferences)
            {
                if (!_serviceReferences.ContainsKey(_callProvider))
                {
                    _serviceReferences.Add(_callProvider, new Dictionary<Guid, ServiceData>());
                }

                if (_serviceReferences[_callProvider].ContainsKey(_serviceId))
                {
                    // Later proxies only raise the count. Example: two proxies on one open channel
                    // give a count of 2 and one CreateInstance; disposing one leaves 1 and the
                    // instance stays.
                    _serviceReferences[_callProvider][_serviceId].Counter += 1;
                }
                else
                {
                    _serviceReferences[_callProvider][_serviceId] = new ServiceData();
                    _serviceReferences[_callProvider][_serviceId].Counter = 1;
                    _serviceReferences[_callProvider][_serviceId].IsCreated = false;
                    instanceNeedsToBeCreated = true;
                }

                // When the channel is not open yet, creation is left to the Opened handler. It
                // runs under the lock, so a second proxy for the service waits for the instance.
                if (_callProvider.State == ChannelState.Opened)
                {
                    // Only the proxy that added the entry creates here; IsCreated is set after
                    // CreateInstance returns, so a throw leaves it false.
                    if (instanceNeedsToBeCreated)
                    {
                        try
                        {
                            _callProvider.CreateInstance(_serviceId);
                        }
                        catch
                        {
                            // A proxy that can't be built gives back its reference and handlers.
                            Dispose();
                            throw;
                        }
                        _serviceReferences[_callProvider][_serviceId].IsCreated = true;
                    }
                }
            }
            #endregion
        }

        public void Dispose()
        {
            lock (_attachedEvents)
            {
                // Remote unsubscribes are sent only on an open channel; the local list is cleared
                // either way.
                if (_attachedEvents.Count != 0 && _callProvider.State == ChannelState.Opened)
                {
                    foreach (Int32 attachedEvent in _attachedEvents)
                    {
                        _callProvider.UnsubscribeFromEvent(_serviceId, _interfaceType.GUID, attachedEvent);
                    }
                }

                _attachedEvents.Clear();
            }

            lock (_serviceReferences)
            {
                // The count is lowered even after a fault or close, so the last proxy always
                // removes the entry.
                if (_serviceReferences.ContainsKey(_callProvider) &&
                    _serviceReferences[_callProvider].ContainsKey(_serviceId))
                {
                    _serviceReferences[_callProvider][_serviceId].Counter -= 1;

                    if (_serviceReferences[_callProvider][_serviceId].Counter <= 0)
                    {
                        // The Closing and Faulted handlers have already cleared IsCreated, so a
                        // closed or faulted channel gets no destroy call here.
                        if (_serviceReferences[_callProvider][_serviceId].IsCreated && _callProvider.State == ChannelState.Opened)
                        {
                            _callProvider.DestroyInstance(_serviceId);
                        }

                        _serviceReferences[_callProvider][_serviceId].IsCreated = false;
                        _serviceReferences[_callProvider].Remove(_serviceId);

                        // A provider with no services left is dropped from the static table.
                        if (_serviceReferences[_callProvider].Count == 0)
                        {
                            _serviceReferences.Remove(_callProvider);
                        }
                    }
                }
            }

            _callProvider.Opened -= _channel_Opened;
            _callProvider.Closing -= _channel_Closing;
            _callProvider.Faulted -= _channel_Faulted;
            _callProvider.EventRaised -= _channel_EventRaised;
        }

        public ICallProvider CallProvider
        {
            get { return _callProvider; }
        }

        public Guid ServiceId
        {
            get { return _serviceId; }
        }

        public Type InterfaceType
        {
            get { return _interfaceType; }
        }

        /// <summary>
        /// Records the id once; it is subscribed now if the channel is open, otherwise by the
        /// Opened handler later.
        /// </summary>
        protected void AttachEvent(Int32 eventId)
        {
            lock (_attachedEvents)
            {
                if (!_attachedEvents.Contains(eventId))
                {
                    _attachedEvents.Add(eventId);
                }
            }
            if (_callProvider.State == ChannelState.Opened)
            {
                _callProvider.SubscribeToEvent(_serviceId, _interfaceType.GUID, eventId);
            }
        }

        /// <summary>
        /// While closed, forgetting the id is enough, since Opened subscribes only listed ids.
        /// </summary>
        protected void DetachEvent(Int32 eventId)
        {
            lock (_attachedEvents)
            {
                if (_attachedEvents.Contains(eventId))
                {
                    _attachedEvents.Remove(eventId);
                }
            }
            if (_callProvider.State == ChannelState.Opened)
            {
                _callProvider.UnsubscribeFromEvent(_serviceId, _interfaceType.GUID, eventId);
            }
        }

        protected Byte[] InvokeMethod(Int32 methodId, Boolean oneWay, Boolean isAsyncronous, List<Byte[]> args)
        {
            return _callProvider.InvokeMethod(_serviceId, _interfaceType.GUID, methodId, oneWay, isAsyncronous, args);
        }

        /// <summary>
        /// The provider gets InvokeMethodCallback and a context holding the caller's callback,
        /// state and storage. The caller gets a wrapper around the provider's result that carries
        /// its own state, which EndInvokeMethod unwraps.
        /// </summary>
        protected IAsyncResult BeginInvokeMethod(Int32 menthodId, Boolean oneWay, Boolean isAsynchronous, List<Byte[]> args, List<Object> storage, AsyncCallback callback, Object state)
        {
            AsyncContext<List<Object>> context = new AsyncContext<List<Object>>(callback, state, storage);
            IAsyncResult result = _callProvider.BeginInvokeMethod(_serviceId, _interfaceType.GUID, menthodId, oneWay, isAsynchronous, args, InvokeMethodCallback, context);
            return new AsyncResultWrapper<AsyncContext<List<Object>>>(result, state, context);
        }

        protected Byte[] EndInvokeMethod(IAsyncResult asyncResult, List<Byte[]> args, List<Object> storage)
        {
            AsyncResultWrapper<AsyncContext<List<object>>> asyncResultWrapper = asyncResult as AsyncResultWrapper<AsyncContext<List<object>>>;
            if (asyncResultWrapper == null)
            {
                throw new ArgumentException(String.Format(Properties.Resources.Tmp_InvalidAsyncResult, "asyncResult", "BeginCallMethod"), "asyncResult");
            }
            // A given storage list is cleared, then filled from the context's Data when that isn't
            // null.
            if (storage != null)
            {
                storage.Clear();
                if (asyncResultWrapper.Data.Data != null)
                {
                    storage.AddRange(asyncResultWrapper.Data.Data);
                }
            }
            // The provider's own result is ended, not the wrapper.
            return _callProvider.EndInvokeMethod(asyncResultWrapper.AsyncResult, args);
        }

        protected Byte[] GetProperty(Int32 propertyId)
        {
            return _callProvider.GetProperty(_serviceId, _interfaceType.GUID, propertyId);
        }

        protected void SetProperty(Int32 propertyId, Byte[] value)
        {
            _callProvider.SetProperty(_serviceId, _interfaceType.GUID, propertyId, value);
        }

        /// <summary>
        /// A null instance gives null without asking the provider.
        /// </summary>
        protected Guid? CreateInterfaceAdapter(Type type, Object instance)
        {
            if (instance == null)
            {
                return null;
            }
            return _callProvider.GetInterfaceUid(type, instance);
        }

        /// <summary>
        /// Runs for each proxy of the service; the first destroys the instance and clears the flag,
        /// so the others skip it and Opened creates it again.
        /// </summary>
        private void _channel_Closing(Object sender, EventArgs e)
        {
            lock (_serviceReferences)
            {
                if (_serviceReferences[_callProvider][_serviceId].IsCreated)
                {
                    _callProvider.DestroyInstance(_serviceId);
                    _serviceReferences[_callProvider][_serviceId].IsCreated = false;
                }
            }
        }

        protected SerializationScope CreateSerializationScope()
        {
            return _callProvider.CreateSerializationScope();
        }

        /// <summary>
        /// As with Closing, the first proxy's handler creates the instance and the rest see
        /// IsCreated set; each proxy then resubscribes its own events.
        /// </summary>
        private void _channel_Opened(Object sender, EventArgs e)
        {
            lock (_serviceReferences)
            {
                if (!_serviceReferences[_callProvider][_serviceId].IsCreated)
                {
                    _callProvider.CreateInstance(_serviceId);
                    _serviceReferences[_callProvider][_serviceId].IsCreated = true;
                }
            }

            lock(_attachedEvents)
            foreach (Int32 eventId in _attachedEvents)
            {
                _callProvider.SubscribeToEvent(_serviceId, _interfaceType.GUID, eventId);
            }
        }

        /// <summary>
        /// A faulted channel gets no destroy call; clearing the flag lets Opened create a new
        /// instance and keeps Dispose and Closing from calling DestroyInstance for it.
        /// </summary>
        private void _channel_Faulted(Object sender, EventArgs e)
        {
            lock (_serviceReferences)
            {
                _serviceReferences[_callProvider][_serviceId].IsCreated = false;
            }
        }

        /// <summary>
        /// Each matching proxy sets Return in turn, so with several proxies for one service and
        /// interface, the handler that runs last decides it.
        /// </summary>
        private void _channel_EventRaised(Object sender, ServiceEventArgs e)
        {
            if (e.ServiceId != _serviceId || e.InterfaceId != _interfaceType.GUID)
            {
                return;
            }
            e.Return = RaiseEvent(this, e.Args);
        }
        
        /// <summary>
        /// Hands the caller's callback a fresh wrapper with its own state and context, which
        /// EndInvokeMethod accepts just like the one from BeginInvokeMethod.
        /// </summary>
        private void InvokeMethodCallback(IAsyncResult asyncResult)
        {
            AsyncContext<List<object>> context = asyncResult.AsyncState as AsyncContext<List<object>>;
            if (context.Callback != null)
            {
                context.Callback(new AsyncResultWrapper<AsyncContext<List<object>>>(asyncResult, context.State, context));
            }
        }
    }
}
