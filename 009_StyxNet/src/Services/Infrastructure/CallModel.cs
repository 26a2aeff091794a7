using System;
using System.Collections.Generic;

namespace Styx.Net.Services.Infrastructure
{
    /// <summary>
    /// Kinds of messages; each packet starts with one.
    /// </summary>
    internal enum ObjectType
    {
        CreateInstance,
        DestroyInstance,
        InstanceInfo,
        MethodCall,
        MethodReturn,
        GetProperty,
        SetProperty,
        PropertyValue,
        EventAttachment,
        EventDetachment,
        EventRaise,
        VoidResult,
        Exception,
        NetException
    }

    [Flags]
    internal enum ArgumentDirection
    {
        In = 1,
        Out = 2
    }

    /// <summary>
    /// Makes calls on the services of the other side of a connection.
    /// </summary>
    public interface ICallProvider
    {
        ChannelState State { get; }
        TimeSpan AnswerTimeout { get; set; }

        void Open();
        IAsyncResult BeginOpen(AsyncCallback callback, object state);
        void EndOpen(IAsyncResult asyncResult);
        void Close();

        event EventHandler Opening;
        event EventHandler Opened;
        event EventHandler Closing;
        event EventHandler Closed;
        event EventHandler Faulted;

        /// <summary>
        /// Raised for an incoming event when no IEventHandler takes it.
        /// </summary>
        event EventHandler<ServiceEventArgs> EventRaised;

        SerializationScope CreateSerializationScope();

        void CreateInstance(Guid serviceId);
        IAsyncResult BeginCreateInstance(Guid serviceId, AsyncCallback callback, object state);
        void EndCreateInstance(IAsyncResult asyncResult);

        void DestroyInstance(Guid serviceId);
        IAsyncResult BeginDestroyInstance(Guid serviceId, AsyncCallback callback, object state);
        void EndDestroyInstance(IAsyncResult asyncResult);

        /// <summary>
        /// Calls a method; args comes back holding the arguments as the method left them.
        /// </summary>
        byte[] InvokeMethod(Guid serviceId, Guid interfaceId, Int32 methodId, bool oneWay, bool isAsynchronous, List<byte[]> args);
        IAsyncResult BeginInvokeMethod(Guid serviceId, Guid interfaceId, Int32 methodId, bool oneWay, bool isAsynchronous, List<byte[]> args, AsyncCallback callback, object state);
        byte[] EndInvokeMethod(IAsyncResult asyncResult, List<byte[]> args);

        byte[] GetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId);
        IAsyncResult BeginGetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, AsyncCallback callback, object state);
        byte[] EndGetProperty(IAsyncResult asyncResult);

        void SetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, byte[] value);
        IAsyncResult BeginSetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, byte[] value, AsyncCallback callback, object state);
        void EndSetProperty(IAsyncResult asyncResult);

        void SubscribeToEvent(Guid serviceId, Guid interfaceId, Int32 eventId);
        IAsyncResult BeginSubscribeToEvent(Guid serviceId, Guid interfaceId, Int32 eventId, AsyncCallback callback, object state);
        void EndSubscribeToEvent(IAsyncResult asyncResult);

        void UnsubscribeFromEvent(Guid serviceId, Guid interfaceId, Int32 eventId);
        IAsyncResult BeginUnsubscribeFromEvent(Guid serviceId, Guid interfaceId, Int32 eventId, AsyncCallback callback, object state);
        void EndUnsubscribeFromEvent(IAsyncResult asyncResult);

        byte[] RaiseEvent(Guid serviceId, Guid interfaceId, Int32 eventId, bool oneWay, List<byte[]> args);
        IAsyncResult BeginRaiseEvent(Guid serviceId, Guid interfaceId, Int32 eventId, bool oneWay, List<byte[]> args, AsyncCallback callback, object state);
        byte[] EndRaiseEvent(IAsyncResult asyncResult);

        /// <summary>
        /// Serves a local object to the other side and returns the id it is known by there.
        /// </summary>
        Guid? GetInterfaceUid(Type type, object instance);
    }

    /// <summary>
    /// Serves the calls that arrive; the ids of each call are in CallingContext.Current.
    /// </summary>
    internal interface ICallHandler
    {
        byte[] InvokeHandler(List<byte[]> args);
        void BeginInvokeHandler(List<byte[]> args, AsyncCallback callback, object state);
        byte[] EndInvokeHandler(IAsyncResult asyncResult, List<byte[]> args);
        byte[] GetPropertyHandler();
        void SetPropertyHandler(byte[] value);
        void AttachEventHandler();
        void DetachEventHandler();
        List<Guid> CreateInstance();
        void DestroyInstance();
    }

    /// <summary>
    /// A call handler that also takes the events that arrive.
    /// </summary>
    internal interface IEventHandler
    {
        byte[] RaiseEventHandler(List<byte[]> args);
    }

    /// <summary>
    /// One interface of a service instance; the member id is CallingContext.Current.Index.
    /// </summary>
    internal interface ICallTarget
    {
        byte[] InvokeMethod(List<byte[]> args);
        void BeginInvokeMethod(List<byte[]> args, List<object> storage, AsyncCallback callback, object state);
        byte[] EndInvokeMethod(IAsyncResult asyncResult, List<byte[]> args, List<object> storage);
        byte[] GetProperty();
        void SetProperty(byte[] value);
        void AttachEvent();
        void DetachEvent();
    }

    /// <summary>
    /// Keeps the event subscriptions of the sessions of a service instance and raises events to
    /// them.
    /// </summary>
    public interface IEventManager
    {
        void AttachEvent();
        void DetachEvent();
        byte[] RaiseEvent(IEventDataSaver eventSaver, Guid interfaceId, int eventId, bool oneWay, bool parallelCall, List<byte[]> args);
    }

    /// <summary>
    /// Turns a session's reply to an event into EventData.
    /// </summary>
    public interface IEventDataSaver
    {
        void SaveEventData(ISession session, int eventId, byte[] ret, List<byte[]> args);
    }

    /// <summary>
    /// A service instance as the sessions that use it see it.
    /// </summary>
    internal interface IServiceReference : IDisposable
    {
        Guid ServiceId { get; }
        InstanceType InstanceType { get; }
        object ServiceInstance { get; }
        bool IsThereActiveSession { get; }

        ICallTarget GetInterface(Guid interfaceId);
        void AttachSession(Session session);
        void DetachSession(Session session);
        bool IsSessionAttached(Session session);
        List<ISession> GetActiveSessions();

        event EventHandler Disposed;
    }
}
