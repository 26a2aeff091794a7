using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Styx.Net
{
    /// <summary>
    /// A message that channels carry.
    /// </summary>
    public interface IPacket
    {
        Guid Id { get; }
        Dictionary<Enum, object> Properties { get; }
        byte[] Data { get; set; }
    }

    /// <summary>
    /// States of a channel: Created, then Opening and Opened, then Closing and Closed. A failure
    /// leaves the channel Faulted.
    /// </summary>
    public enum ChannelState
    {
        Created,
        Opening,
        Opened,
        Closing,
        Closed,
        Faulted
    }

    /// <summary>
    /// A bidirectional packet channel.
    /// </summary>
    public interface IChannel
    {
        ChannelState State { get; }

        /// <summary>
        /// Gets or sets the object that works over the channel, e.g. its session.
        /// </summary>
        object BindObject { get; set; }

        void Open();
        IAsyncResult BeginOpen(AsyncCallback callback, object state);
        void EndOpen(IAsyncResult asyncResult);

        void Close();
        IAsyncResult BeginClose(AsyncCallback callback, object state);
        void EndClose(IAsyncResult asyncResult);

        IPacket Send(IPacket packet);
        IAsyncResult BeginSend(IPacket packet, AsyncCallback callback, object state);
        IPacket EndSend(IAsyncResult asyncResult);

        IPacket Receive();
        IAsyncResult BeginReceive(AsyncCallback callback, object state);
        IPacket EndReceive(IAsyncResult asyncResult);

        event EventHandler Opening;
        event EventHandler Opened;
        event EventHandler Closing;
        event EventHandler Closed;
        event EventHandler Faulted;
    }

    /// <summary>
    /// A channel whose remote side presented a certificate.
    /// </summary>
    public interface IAuthorizedChannel : IChannel
    {
        X509Certificate RemoteCertificate { get; }
    }

    public class ChannelEventArgs : EventArgs
    {
        private readonly IChannel _channel;

        public ChannelEventArgs(IChannel channel)
        {
            _channel = channel;
        }

        public IChannel Channel
        {
            get { return _channel; }
        }
    }

    /// <summary>
    /// Accepts channels from remote clients.
    /// </summary>
    public interface IChannelHost
    {
        void Open();
        void Close();

        event EventHandler<ChannelEventArgs> Connected;
        event EventHandler<ChannelEventArgs> Disconnected;
    }

    /// <summary>
    /// Frames packets on a byte stream. One instance serves one connection.
    /// </summary>
    public interface IChannelProtocol
    {
        /// <summary>
        /// Writes one packet.
        /// </summary>
        void Write(Stream stream, IPacket packet);

        /// <summary>
        /// Reads one packet; returns null when the stream ends between packets.
        /// </summary>
        IPacket Read(Stream stream);
    }
}
