using System.IO;
using System.Net.Sockets;

namespace Styx.Net.Channels
{
    /// <summary>
    /// A channel over a connected socket, such as one that a host has accepted. Opening it only
    /// starts the packet exchange; closing it closes the socket.
    /// </summary>
    public class TcpChannel : StreamChannel
    {
        private readonly Socket _socket;
        private readonly NetworkStream _stream;

        public TcpChannel(Socket socket, IChannelProtocol protocol)
            : base(protocol)
        {
            _socket = socket;
            _stream = new NetworkStream(socket, true);
        }

        protected override Stream Stream
        {
            get { return _stream; }
        }

        protected override void _Open()
        {
        }

        protected override void _Close()
        {
            _stream.Close();
        }
    }
}
