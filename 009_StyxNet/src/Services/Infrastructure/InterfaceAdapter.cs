using System;
using System.Collections.Generic;

namespace Styx.Net.Services.Infrastructure
{
    /// <summary>
    /// Base of the generated adapters, which serve one interface of a service instance. It passes
    /// each call on to the virtual taking the member id from CallingContext.Current; the
    /// adapters override those for the interface's members, and the base versions refuse any
    /// other id.
    /// </summary>
    public abstract class InterfaceAdapter : ICallTarget, IEventDataSaver
    {
        private readonly Guid _interfaceId;
        private readonly IEventManager _eventManager;
        private readonly Dictionary<int, List<ISession>> _hookedEvents = new Dictionary<int, List<ISession>>();

        protected InterfaceAdapter(Guid interfaceId, IEventManager eventManager)
        {
            _interfaceId = interfaceId;
            _eventManager = eventManager;
        }

        #region Overridden by the generated adapters

        protected virtual byte[] InvokeMethod(int methodId, List<byte[]> args)
        {
            throw new ResultCodeException(NetResults.UnknownMethod);
        }

        protected virtual void BeginInvokeMethod(int methodId, List<byte[]> args, List<object> storage, AsyncCallback callback, object state)
        {
            throw new ResultCodeException(NetResults.UnknownMethod);
        }

        protected virtual byte[] EndInvokeMethod(int methodId, IAsyncResult asyncResult, List<byte[]> args, List<object> storage)
        {
            throw new ResultCodeException(NetResults.UnknownMethod);
        }

        protected virtual byte[] GetProperty(int propertyId)
        {
            throw new ResultCodeException(NetResults.UnknownProperty);
        }

        protected virtual void SetProperty(int propertyId, byte[] value)
        {
            throw new ResultCodeException(NetResults.UnknownProperty);
        }

        /// <summary>
        /// Hooks the instance's event; called once per event.
        /// </summary>
        protected virtual void AttachEvent(int eventId)
        {
            throw new ResultCodeException(NetResults.UnknownEvent);
        }

        protected virtual void DetachEvent(int eventId)
        {
            throw new ResultCodeException(NetResults.UnknownEvent);
        }

        protected virtual void SaveEventData(ISession session, int eventId, byte[] ret, List<byte[]> args)
        {
            throw new ResultCodeException(NetResults.UnknownEvent);
        }

        #endregion

        /// <summary>
        /// Raises an event of the instance to the sessions subscribed to it.
        /// </summary>
        protected byte[] RaiseEvent(int eventId, bool oneWay, bool parallelCall, List<byte[]> args)
        {
            return _eventManager.RaiseEvent(this, _interfaceId, eventId, oneWay, parallelCall, args);
        }

        #region ICallTarget Members

        byte[] ICallTarget.InvokeMethod(List<byte[]> args)
        {
            return InvokeMethod(CallingContext.Current.Index, args);
        }

        void ICallTarget.BeginInvokeMethod(List<byte[]> args, List<object> storage, AsyncCallback callback, object state)
        {
            BeginInvokeMethod(CallingContext.Current.Index, args, storage, callback, state);
        }

        byte[] ICallTarget.EndInvokeMethod(IAsyncResult asyncResult, List<byte[]> args, List<object> storage)
        {
            return EndInvokeMethod(CallingContext.Current.Index, asyncResult, args, storage);
        }

        byte[] ICallTarget.GetProperty()
        {
            return GetProperty(CallingContext.Current.Index);
        }

        void ICallTarget.SetProperty(byte[] value)
        {
            SetProperty(CallingContext.Current.Index, value);
        }

        /// <summary>
        /// Subscribes the calling session; the instance's event is hooked for the first one.
        /// </summary>
        void ICallTarget.AttachEvent()
        {
            int eventId = CallingContext.Current.Index;
            lock (_hookedEvents)
            {
                if (!_hookedEvents.ContainsKey(eventId))
                {
                    AttachEvent(eventId);
                    _hookedEvents.Add(eventId, new List<ISession>());
                }
                if (!_hookedEvents[eventId].Contains(CallingContext.Current.Session))
                    _hookedEvents[eventId].Add(CallingContext.Current.Session);
            }
            _eventManager.AttachEvent();
        }

        /// <summary>
        /// Unsubscribes the calling session; the instance's event is unhooked with the last one.
        /// </summary>
        void ICallTarget.DetachEvent()
        {
            int eventId = CallingContext.Current.Index;
            _eventManager.DetachEvent();
            lock (_hookedEvents)
            {
                if (_hookedEvents.ContainsKey(eventId) && _hookedEvents[eventId].Remove(CallingContext.Current.Session) && _hookedEvents[eventId].Count == 0)
                {
                    DetachEvent(eventId);
                    _hookedEvents.Remove(eventId);
                }
            }
        }

        #endregion

        void IEventDataSaver.SaveEventData(ISession session, int eventId, byte[] ret, List<byte[]> args)
        {
            SaveEventData(session, eventId, ret, args);
        }
    }
}
