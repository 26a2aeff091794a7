/*
 * Declares a fixed service identifier and two network-accessible contracts for a ping service: a
 * synchronous interface with a ping period, a fault counter, a Ping call and a PingRequested
 * event, and an asynchronous counterpart exposing the same members as Begin/End pairs.
 */
using System;

namespace Styx.Net.Services
{
    using System;

    public static class ServiceUid
    {
        /// <summary>
        /// Static readonly, so it is parsed once when the class is first used and cannot be
        /// reassigned afterwards.
        /// </summary>
        public static readonly Guid PingService = new Guid("808BE306-5CE6-43DD-978C-CCF9B0517974");
    }

    [NetworkAccessible]
    [System.Runtime.InteropServices.Guid("3C1E5F0A-9B7D-4E21-8A6F-2D4B7C9E1F03")]
    public interface IPingService
    {
        TimeSpan PingPeriod { get;set;}
        int      FaultCounter { get;set;}

        Guid Ping(Guid value);

        event EventHandler PingRequested;
    }

    [NetworkAccessible]
    [System.Runtime.InteropServices.Guid("7E2A9D14-5C3B-4F80-B1D6-8A0E4F27C5B9")]
    public interface IAsyncPingService
    {
        /// <summary>
        /// Each property becomes a Get and Set pair; each End call takes the IAsyncResult returned
        /// by its matching Begin call and yields that operation's result.
        /// </summary>
        IAsyncResult BeginGetPingPeriod(AsyncCallback callback, object state);
        TimeSpan EndGetPingPeriod(IAsyncResult asyncResult);
        IAsyncResult BeginSetPingPeriod(TimeSpan value, AsyncCallback callback, object state);
        void EndSetPingPeriod(IAsyncResult asyncResult);

        IAsyncResult BeginGetFaultCounter(AsyncCallback callback, object state);
        int EndGetFaultCounter(IAsyncResult asyncResult);
        IAsyncResult BeginSetFaultCounter(int value, AsyncCallback callback, object state);
        void EndSetFaultCounter(IAsyncResult asyncResult);

        IAsyncResult BeginPing(Guid value, AsyncCallback callback, object state);
        Guid EndPing(IAsyncResult asyncResult);

        event EventHandler PingRequested;
    }
}
