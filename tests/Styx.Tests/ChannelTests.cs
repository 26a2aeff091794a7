/*
 * Tests the TCP channel stack end to end over loopback. A TcpHost built from configuration hands
 * each accepted channel to a BlockingCollection through its Connected event, and a test takes it
 * from there with a timeout, opens it and exchanges packets with a client. Frame builds raw
 * headers so that bad versions, check values and lengths can be sent to a host or fed straight to
 * StyxChannelProtocol.Read. The TLS test puts a tunnel process between an SslChannelFactory client
 * and the plain host.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Styx.Net;
using Styx.Net.Channels;
using Styx.Net.Hosts;
using Xunit;

namespace Styx.Tests
{
    public class ChannelTests
    {
        /// <summary>
        /// A TcpHost on 127.0.0.1 built from configuration as ServiceHost.exe builds it, with
        /// ServiceHost's channel and protocol factories.
        /// </summary>
        internal static TcpHost Host(int port, BlockingCollection<IChannel> connected, BlockingCollection<IChannel> disconnected)
        {
            // The port is spliced into the XML text, and both factory types are loaded by name
            // from the ServiceHost assembly.
            TcpHost host = (TcpHost)Styx.Configuration.ConfigurationManager.CreateObject(Xml.Parse(
                "<host type='Styx.Net.Hosts.TcpHost, Styx.Net'><networkInterface>127.0.0.1</networkInterface><port>" + port + "</port>" +
                "<channelFactory type='Styx.Tools.ServiceHost.ChannelChainFactory, ServiceHost' />" +
                "<protocolFactory type='Styx.Tools.ServiceHost.ChannelProtocolFactory, ServiceHost' /></host>"));
            host.Connected += (sender, args) => connected.Add(args.Channel);
            // Callers that don't watch disconnects pass null and get no Disconnected handler.
            if (disconnected != null)
                host.Disconnected += (sender, args) => disconnected.Add(args.Channel);
            host.Open();
            return host;
        }

        static IChannel Accepted(BlockingCollection<IChannel> connected)
        {
            IChannel channel;
            // TryTake waits up to 10 seconds; if no channel arrives by then, the assertion fails
            // the test instead of blocking it.
            Assert.True(connected.TryTake(out channel, 10000));
            return channel;
        }

        static string Text(IPacket packet)
        {
            return Encoding.UTF8.GetString(packet.Data);
        }

        [Fact]
        public void TcpHostAcceptsChannelsThatExchangePackets()
        {
            int port = Tls.FreePort();
            BlockingCollection<IChannel> connected = new BlockingCollection<IChannel>(), disconnected = new BlockingCollection<IChannel>();
            using (TcpHost host = Host(port, connected, disconnected))
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                socket.Connect("127.0.0.1", port);
                // Only the QueueChannel wrapped around the client is opened, and the sends and
                // receives below go straight to the TcpChannel.
                TcpChannel client = new TcpChannel(socket, new StyxChannelProtocol());
                QueueChannel queue = new QueueChannel(client);
                queue.Open();
                IChannel server = Accepted(connected);
                Assert.IsType<TcpChannel>(server);
                server.Open();

                client.Send(new Packet(Encoding.UTF8.GetBytes("ping")));
                Assert.Equal("ping", Text(server.Receive()));
                // The reply uses the Begin/End pairs on both ends, so the asynchronous paths are
                // checked alongside the blocking Send and Receive.
                IAsyncResult reply = server.BeginSend(new Packet(Encoding.UTF8.GetBytes("pong")), null, null);
                server.EndSend(reply);
                Assert.Equal("pong", Text(client.EndReceive(client.BeginReceive(null, null))));

                // After the client closes, the server's next Receive throws IOException. The
                // server then reports Closed rather than Faulted, and the same instance comes out
                // of Disconnected.
                client.Close();
                Assert.Equal(ChannelState.Closed, client.State);
                Assert.Throws<IOException>(() => server.Receive());
                Assert.Equal(ChannelState.Closed, server.State);
                Assert.Same(server, Accepted(disconnected));
                Assert.Throws<InvalidOperationException>(() => client.Send(new Packet()));
                // A send that can't start leaves the queue free for the next one.
                Assert.Throws<InvalidOperationException>(() => queue.BeginSend(new Packet(), null, null));
                Assert.Throws<InvalidOperationException>(() => queue.BeginSend(new Packet(), null, null));
            }
        }

        [Fact]
        public void BadFramesFaultTheChannel()
        {
            int port = Tls.FreePort();
            BlockingCollection<IChannel> connected = new BlockingCollection<IChannel>(), disconnected = new BlockingCollection<IChannel>();
            using (TcpHost host = Host(port, connected, disconnected))
            {
                // Each of the three frames goes on a fresh connection. The first is version 2 with
                // Write's own header check, the second is version 1 with the packet check spoiled,
                // and the third announces one byte over MaxPacketSize with a recomputed header
                // check. Each must fault the server channel with InvalidDataException and then
                // raise Disconnected for it.
                foreach (byte[] frame in new[] { Frame(2, 3, true), Frame(1, 3, false), Frame(1, StyxChannelProtocol.MaxPacketSize + 1, true) })
                {
                    using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                    {
                        socket.Connect("127.0.0.1", port);
                        socket.Send(frame);
                        IChannel server = Accepted(connected);
                        server.Open();
                        Assert.Throws<InvalidDataException>(() => server.Receive());
                        Assert.Equal(ChannelState.Faulted, server.State);
                        Assert.Same(server, Accepted(disconnected));
                    }
                }
            }
        }

        /// <summary>
        /// A frame header of the given version and length, with a right or a wrong check value.
        /// </summary>
        static byte[] Frame(byte version, int length, bool goodCrc)
        {
            MemoryStream stream = new MemoryStream();
            // Every frame starts from the bytes Write produces for a 3-byte packet. Byte 0 is the
            // version, bytes 1 to 4 the length and bytes 5 to 8 the header check value, and the
            // frame ends in the packet's own check value.
            new StyxChannelProtocol().Write(stream, new Packet(new byte[3]));
            byte[] frame = stream.ToArray();
            frame[0] = version;
            if (length != 3)
            {
                // Rebuild the header of a long packet by framing the length into a new header.
                byte[] big = BitConverter.GetBytes(length);
                Array.Reverse(big);
                Buffer.BlockCopy(big, 0, frame, 1, 4);
                // This is CRC-32 with the reflected polynomial 0xEDB88320, started at all ones and
                // complemented at the end, over the version and length bytes. The result is stored
                // most significant byte first on a little-endian machine, so a version 1 frame
                // built this way passes the header check and is rejected only for its length.
                uint crc = 0xFFFFFFFF;
                for (int i = 0; i < 5; i++)
                {
                    crc ^= frame[i];
                    for (int bit = 0; bit < 8; bit++)
                        crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
                byte[] check = BitConverter.GetBytes(~crc);
                Array.Reverse(check);
                Buffer.BlockCopy(check, 0, frame, 5, 4);
            }
            if (!goodCrc)
                frame[frame.Length - 1] ^= 0xFF;
            return frame;
        }

        [Fact]
        public void ProtocolChecksEveryField()
        {
            StyxChannelProtocol protocol = new StyxChannelProtocol();
            MemoryStream stream = new MemoryStream();
            protocol.Write(stream, new Packet(Encoding.UTF8.GetBytes("abc")));
            byte[] frame = stream.ToArray();

            Assert.Equal("abc", Text(protocol.Read(new MemoryStream(frame))));
            // An empty stream reads as null, but a stream cut after 10 bytes throws
            // EndOfStreamException, so only a break inside a frame counts as an error.
            Assert.Null(protocol.Read(new MemoryStream()));
            Assert.Equal("Connection was broken.", Assert.Throws<EndOfStreamException>(() => protocol.Read(new MemoryStream(frame, 0, 10))).Message);

            byte[] header = (byte[])frame.Clone();
            header[2] ^= 1;
            Assert.Equal("Invalid packet header CRC.", Assert.Throws<InvalidDataException>(() => protocol.Read(new MemoryStream(header))).Message);
            Assert.Equal("Invalid packet CRC.", Assert.Throws<InvalidDataException>(() => protocol.Read(new MemoryStream(Frame(1, 3, false)))).Message);
            // Frame(9, 3, true) keeps Write's header check although byte 0 changed, so this
            // expects the version error rather than a header CRC error.
            Assert.Equal("Invalid protocol version.", Assert.Throws<InvalidDataException>(() => protocol.Read(new MemoryStream(Frame(9, 3, true)))).Message);
            // Both directions enforce the limit. Read rejects a header announcing MaxPacketSize +
            // 1 bytes, and Write rejects a packet of that size.
            Assert.Equal("Too long packet.", Assert.Throws<InvalidDataException>(() => protocol.Read(new MemoryStream(Frame(1, StyxChannelProtocol.MaxPacketSize + 1, true)))).Message);
            Assert.Equal("Too long packet.", Assert.Throws<InvalidDataException>(() =>
                protocol.Write(new MemoryStream(), new Packet(new byte[StyxChannelProtocol.MaxPacketSize + 1]))).Message);
        }

        [Fact]
        public void SslChannelReachesTheHostThroughTls()
        {
            int port = Tls.FreePort(), tlsPort;
            BlockingCollection<IChannel> connected = new BlockingCollection<IChannel>();
            using (TcpHost host = Host(port, connected, null))
            using (Process stunnel = Tls.Tunnel(port, out tlsPort))
            {
                try
                {
                    SslChannelFactory factory = new SslChannelFactory(Xml.Parse(
                        "<factory><url>127.0.0.1:" + tlsPort + "</url><serverName>localhost</serverName></factory>"));
                    IChannel client = factory.Create();
                    client.Open();
                    Assert.Equal("CN=localhost", ((IAuthorizedChannel)client).RemoteCertificate.Subject);
                    IChannel server = Accepted(connected);
                    server.Open();
                    client.Send(new Packet(Encoding.UTF8.GetBytes("secret")));
                    Assert.Equal("secret", Text(server.Receive()));
                    server.Send(new Packet(Encoding.UTF8.GetBytes("reply")));
                    Assert.Equal("reply", Text(client.Receive()));
                    client.Close();

                    // The changed ServerName applies to channels the factory creates afterwards.
                    // The certificate is for CN=localhost, so Open throws AuthenticationException
                    // and leaves the channel Faulted.
                    factory.ServerName = "elsewhere";
                    IChannel wrong = factory.Create();
                    Assert.Throws<AuthenticationException>(() => wrong.Open());
                    Assert.Equal(ChannelState.Faulted, wrong.State);
                }
                finally
                {
                    // Disposing a Process object does not end the process, so the tunnel is killed
                    // here even when an assertion fails.
                    stunnel.Kill();
                }
            }
        }
    }
}
