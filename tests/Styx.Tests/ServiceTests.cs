/*
 * Defines test contracts and services, a fixture that hosts them behind a TLS tunnel, and xUnit
 * tests of calls, properties, asynchronous calls, events, reopening and the ping service across
 * that connection. HostFixture builds a ServiceHost from XML on a free loopback port and starts
 * stunnel in front of it. It then opens a ProxyChannel to the TLS port through SslChannelFactory,
 * and tests create typed proxies from that channel by service GUID. The services report
 * server-side effects through static members such as Destroyed, Recorded, Context and Instance.
 * ServiceTests share one fixture, while the other classes build their own because they dispose or
 * break it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Styx.Configuration;
using Styx.Net;
using Styx.Net.Channels;
using Styx.Net.Hosts;
using Styx.Net.Services;
using Xunit;

namespace Styx.Tests
{
    [NetworkAccessible]
    [Guid("5B0C2E7A-1D43-4F6E-9A85-3C7D1E0B9F42")]
    public interface ICalculator
    {
        int Divide(int dividend, int divisor, out int remainder);

        void Double(ref int value);

        /// <summary>
        /// One-way: the caller does not wait for the service, so the test waits on Recorded
        /// instead.
        /// </summary>
        [OneWayCall]
        void Record(string text);

        void LastCode(out ResultCode code);
    }

    /// <summary>
    /// PerSession gives each session its own instance, and its Dispose is what
    /// ProxiesAndReopensFollowTheChannel waits for.
    /// </summary>
    [NetworkService(InstanceType = InstanceType.PerSession)]
    [Guid("9D4F1A63-2E8B-47C0-B5D9-6A1F3E2C8B07")]
    public class CalculatorService : ICalculator, IDisposable
    {
        /// <summary>
        /// Manual-reset, so it stays set after the first instance is disposed, and a test must
        /// Reset it before waiting for a later one.
        /// </summary>
        public static readonly ManualResetEvent Destroyed = new ManualResetEvent(false);
        public static readonly BlockingCollection<string> Recorded = new BlockingCollection<string>();
        /// <summary>
        /// Holds the context of the last Divide call, so a test can query it after the call has
        /// returned, from its own thread.
        /// </summary>
        public static CallingContext Context;

        public int Divide(int dividend, int divisor, out int remainder)
        {
            Context = CallingContext.Current;
            // A zero divisor throws DivideByZeroException here, and the caller receives it as a
            // NetworkException.
            remainder = dividend % divisor;
            return dividend / divisor;
        }

        public void Double(ref int value)
        {
            value *= 2;
        }

        public void Record(string text)
        {
            Recorded.Add(text);
        }

        public void LastCode(out ResultCode code)
        {
            // A fixed ResultCode, used to show that a struct out value survives the round trip.
            code = Results.PropertyValueOutOfRange;
        }

        public void Dispose()
        {
            Destroyed.Set();
        }
    }

    [NetworkAccessible]
    [Guid("0F6B3D28-8C1E-4A57-9E02-B4D7A1C63E95")]
    public interface IEcho
    {
        string Echo(string text);
    }

    [Guid("E2A7C940-3B5D-4F18-86C1-9D0F2B4E7A36")]
    public class EchoService : IEcho
    {
        public string Echo(string text)
        {
            return text;
        }
    }

    /// <summary>
    /// Together with AskHandler, these delegates cover a plain return, an out value, an [In, Out]
    /// ref with a return, and ref with out, so event handlers can send values back to the raiser.
    /// </summary>
    public delegate void QueryHandler(object sender, int q, out int answer);
    public delegate int AdjustHandler(object sender, int a, [In, Out] ref int b);
    public delegate void TwiceHandler(object sender, ref int value, out int before);

    [NetworkAccessible]
    [Guid("3E8A5C17-6B2D-4F90-A1C4-7D5E9B0F2A68")]
    public interface IQuestions
    {
        event QuestionService.AskHandler Ask;
        event QueryHandler Query;
        event AdjustHandler Adjust;
        [ParallelCall]
        event TwiceHandler Twice;
    }

    /// <summary>
    /// A single instance records itself in Instance, so EventTests can raise events on the same
    /// object whose handlers the proxy subscribed to.
    /// </summary>
    [NetworkService(InstanceType = InstanceType.Single)]
    [Guid("B71F4E0A-92C6-4D3B-8E5A-0C6D2F9A1B84")]
    public class QuestionService : IQuestions
    {
        public delegate int AskHandler(object sender, int x);

        public static QuestionService Instance;

        public QuestionService() { Instance = this; }

        public event AskHandler Ask;
        public event QueryHandler Query;
        public event AdjustHandler Adjust;
        public event TwiceHandler Twice;

        /// <summary>
        /// Shows whether any Ask handler is left, so an unsubscription made through the proxy can
        /// be checked on the server.
        /// </summary>
        public bool IsAskHooked { get { return Ask != null; } }
        /// <summary>
        /// The Raise methods call the delegates with no null check, so with no handler attached
        /// they throw NullReferenceException, which EventTests expects after the channel is
        /// disposed.
        /// </summary>
        public int RaiseAsk(int x) { return Ask(this, x); }
        public void RaiseQuery(int q, out int answer) { Query(this, q, out answer); }
        public int RaiseAdjust(int a, ref int b) { return Adjust(this, a, ref b); }
        public void RaiseTwice(ref int value, out int before) { Twice(this, ref value, out before); }
    }

    /// <summary>
    /// A ServiceHost configured as in server.xml, serving PingService and CalculatorService on a
    /// TcpHost behind stunnel, and a ProxyChannel that reaches it through SslChannelFactory.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        public readonly ServiceHost Host;
        public readonly ProxyChannel Channel;
        /// <summary>
        /// Internal so that ProxyChannelTests can kill the tunnel to fault the channel.
        /// </summary>
        internal readonly Process _stunnel;

        public HostFixture()
        {
            // port is the plain port the host listens on, and tlsPort is filled in by Tunnel.
            int port = Tls.FreePort(), tlsPort;
            // The host listens on loopback with the channel and protocol factories from the
            // ServiceHost assembly, and serves four services; PingService is exposed through both
            // its synchronous and asynchronous interfaces.
            Host = (ServiceHost)ConfigurationManager.CreateObject(Xml.Parse(
                "<object type='Styx.Net.Services.ServiceHost, Styx.Net'>" +
                "<host type='Styx.Net.Hosts.TcpHost, Styx.Net'><networkInterface>127.0.0.1</networkInterface><port>" + port + "</port>" +
                "<channelFactory type='Styx.Tools.ServiceHost.ChannelChainFactory, ServiceHost' />" +
                "<protocolFactory type='Styx.Tools.ServiceHost.ChannelProtocolFactory, ServiceHost' /></host>" +
                "<services><service type='Styx.Net.Services.PingService, Styx.Net.Services'><interfaces>" +
                "<interface type='Styx.Net.Services.IPingService, Styx.Net.Services' /><interface type='Styx.Net.Services.IAsyncPingService, Styx.Net.Services' />" +
                "</interfaces></service><service type='Styx.Tests.CalculatorService, Styx.Tests' />" +
                "<service type='Styx.Tests.EchoService, Styx.Tests' /><service type='Styx.Tests.QuestionService, Styx.Tests' /></services></object>"));
            // The host is started before the tunnel, so connections that stunnel forwards reach a
            // listening port.
            Host.Start();
            _stunnel = Tls.Tunnel(port, out tlsPort);
            // autoReopen is off, so a lost connection leaves the channel Faulted rather than
            // reconnecting; replies are awaited for up to 20 seconds; serverName localhost matches
            // the certificate that Tls issues.
            Channel = (ProxyChannel)ConfigurationManager.CreateObject(Xml.Parse(
                "<object type='Styx.Net.Channels.ProxyChannel, Styx.Net'><autoReopen>false</autoReopen><answerTimeout>00:00:20</answerTimeout>" +
                "<factories><factory type='Styx.Net.Channels.SslChannelFactory, Styx.Net'><url>127.0.0.1:" + tlsPort +
                "</url><serverName>localhost</serverName></factory></factories></object>"));
            Channel.Open();
        }

        /// <summary>
        /// The client channel closes before the host stops, and stunnel is killed last unless a
        /// test has already killed it.
        /// </summary>
        public void Dispose()
        {
            Channel.Dispose();
            Host.Stop();
            Host.Dispose();
            if (!_stunnel.HasExited)
                _stunnel.Kill();
        }
    }

    public class ServiceTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _fixture;

        public ServiceTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void PingReturnsTheValueSent()
        {
            IPingService ping = _fixture.Channel.CreateProxy<IPingService>(ServiceUid.PingService);
            Guid value = Guid.NewGuid();
            Assert.Equal(value, ping.Ping(value));
        }

        [Fact]
        public void PropertiesKeepTheirRanges()
        {
            IPingService ping = _fixture.Channel.CreateProxy<IPingService>(ServiceUid.PingService);
            // Two minutes is accepted; one second and a fault counter of 101 are rejected, and a
            // rejected set leaves the previous value unchanged.
            ping.PingPeriod = TimeSpan.FromMinutes(2);
            Assert.Equal(TimeSpan.FromMinutes(2), ping.PingPeriod);
            ping.FaultCounter = 5;
            Assert.Equal(5, ping.FaultCounter);

            ResultCodeException ex = Assert.Throws<ResultCodeException>(() => ping.PingPeriod = TimeSpan.FromSeconds(1));
            Assert.Equal(Results.PropertyValueOutOfRange, ex.ResultCode);
            Assert.Equal("Property value is out of range.", ex.Message);
            Assert.Throws<ResultCodeException>(() => ping.FaultCounter = 101);
            Assert.Equal(TimeSpan.FromMinutes(2), ping.PingPeriod);
        }

        [Fact]
        public void AsynchronousCallsEndWithTheirResults()
        {
            IAsyncPingService ping = _fixture.Channel.CreateProxy<IAsyncPingService>(ServiceUid.PingService);
            Guid value = Guid.NewGuid();
            ManualResetEvent called = new ManualResetEvent(false);
            // The callback may run after EndPing returns, so the test waits on called separately
            // before checking AsyncState.
            IAsyncResult result = ping.BeginPing(value, r => called.Set(), "state");
            Assert.Equal(value, ping.EndPing(result));
            Assert.True(called.WaitOne(10000));
            Assert.Equal("state", result.AsyncState);

            // Property accessors have their own Begin/End pairs, and the range error from setting
            // TimeSpan.Zero is thrown by End.
            ping.EndSetFaultCounter(ping.BeginSetFaultCounter(7, null, null));
            Assert.Equal(7, ping.EndGetFaultCounter(ping.BeginGetFaultCounter(null, null)));
            Assert.Throws<ResultCodeException>(() => ping.EndSetPingPeriod(ping.BeginSetPingPeriod(TimeSpan.Zero, null, null)));
        }

        [Fact]
        public void ArgumentsErrorsAndOneWayCallsCrossTheConnection()
        {
            ICalculator calculator = _fixture.Channel.CreateProxy<ICalculator>(typeof(CalculatorService).GUID);
            int remainder;
            // 17 / 5 gives 3 with remainder 2, and 21 doubled through ref gives 42.
            Assert.Equal(3, calculator.Divide(17, 5, out remainder));
            Assert.Equal(2, remainder);
            int value = 21;
            calculator.Double(ref value);
            Assert.Equal(42, value);
            ResultCode code;
            calculator.LastCode(out code);
            Assert.True(code == Results.PropertyValueOutOfRange);
            // A saved context lists its own service's sessions from another thread.
            Assert.Contains(CalculatorService.Context.Session, CalculatorService.Context.GetActiveSessions());

            // The server-side exception arrives as a NetworkException whose message begins with
            // the exception type's full name.
            NetworkException ex = Assert.Throws<NetworkException>(() => calculator.Divide(1, 0, out remainder));
            Assert.StartsWith("System.DivideByZeroException, ", ex.Message);

            // Returns without waiting; TryTake then allows up to 10 seconds for the service to
            // record the text.
            calculator.Record("one way");
            string recorded;
            Assert.True(CalculatorService.Recorded.TryTake(out recorded, 10000));
            Assert.Equal("one way", recorded);
        }

        [Fact]
        public void AnUnreadablePacketClosesTheSession()
        {
            // Connects a raw socket straight to the host's plain TCP port, which bypasses stunnel.
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect("127.0.0.1", ((TcpHost)_fixture.Host.Host).Port);
            TcpChannel client = new TcpChannel(socket, new StyxChannelProtocol());
            client.Open();
            // A packet holding only the four bytes of the integer 99; the test expects the server
            // to close the session on it.
            client.Send(new Packet(BitConverter.GetBytes(99)));
            // The receive ends when the server closes the connection, and EndReceive then throws
            // IOException.
            IAsyncResult closed = client.BeginReceive(null, null);
            Assert.True(closed.AsyncWaitHandle.WaitOne(10000));
            Assert.Throws<IOException>(() => client.EndReceive(closed));
        }
    }

    public class EventTests
    {
        [Fact]
        public void EventsReturnOutAndRefValuesAcrossTheConnection()
        {
            // Builds its own fixture because the test disposes it at the end.
            HostFixture fixture = new HostFixture();
            IQuestions questions = fixture.Channel.CreateProxy<IQuestions>(typeof(QuestionService).GUID);
            QuestionService.AskHandler ask = (sender, x) => x * 10;
            questions.Ask += ask;
            questions.Query += (object sender, int q, out int reply) => reply = q * 3;
            questions.Adjust += (object sender, int x, ref int y) => { y += 50; return x + y; };
            questions.Twice += (object sender, ref int v, out int old) => { old = v; v *= 2; };
            QuestionService service = QuestionService.Instance;

            // Ask returns 3 * 10 = 30, and Query answers 4 * 3 = 12.
            Assert.Equal(30, service.RaiseAsk(3));
            int answer, b = 20, value = 21, before;
            service.RaiseQuery(4, out answer);
            Assert.Equal(12, answer);
            // While the context is open it collects EventData for each handler call. With a = 5
            // and b = 20, the handler makes b 70 and returns 5 + 70 = 75, and Args records b as it
            // was after the call.
            using (NetworkEventContext context = new NetworkEventContext())
            {
                Assert.Equal(75, service.RaiseAdjust(5, ref b));
                Assert.Equal(70, b);
                EventData data = Assert.Single(context.EventData.Values);
                Assert.Equal(70, data.Args["b"]);
                Assert.Equal(75, data.Return);
            }
            using (NetworkEventContext context = new NetworkEventContext())
            {
                // The handler saves 21 into before and doubles value to 42, and Args holds the ref
                // value after the call.
                service.RaiseTwice(ref value, out before);
                Assert.Equal(42, value);
                Assert.Equal(21, before);
                Assert.Equal(42, Assert.Single(context.EventData.Values).Args["value"]);
            }

            // Removing the handler through the proxy clears the service's Ask delegate.
            questions.Ask -= ask;
            Assert.False(service.IsAskHooked);

            // Disposing the open channel unsubscribes the other events and closes the connection.
            ManualResetEvent disconnected = new ManualResetEvent(false);
            // The host's Disconnected event shows when the server has seen the connection close.
            fixture.Host.Host.Disconnected += (sender, e) => disconnected.Set();
            fixture.Dispose();
            Assert.True(disconnected.WaitOne(10000));
            // After disposal the Query handler is gone, so Query is null and raising it throws.
            Assert.Throws<NullReferenceException>(() => service.RaiseQuery(4, out answer));
        }
    }

    /// <summary>
    /// Channels to a closed port; each one after the first takes three seconds to be made.
    /// </summary>
    public class SlowFactory : IFactory<IChannel>
    {
        /// <summary>
        /// Counted with Interlocked because reopen attempts may call Create from a thread other
        /// than the test's.
        /// </summary>
        public int Created;
        /// <summary>
        /// The URL points at a port that FreePort found free and then released, so every connect
        /// attempt fails.
        /// </summary>
        private readonly SslChannelFactory _factory = new SslChannelFactory(Xml.Parse(
            "<factory><url>127.0.0.1:" + Tls.FreePort() + "</url><serverName>localhost</serverName></factory>"));

        public IChannel Create()
        {
            // The first attempt fails at once, and each later attempt sleeps three seconds, longer
            // than twice the one-second ReopenInterval used below.
            if (Interlocked.Increment(ref Created) > 1)
                Thread.Sleep(3000);
            return _factory.Create();
        }
    }

    public class ProxyChannelTests
    {
        /// <summary>
        /// BeginOpen starts the connect; after the first attempt fails the channel retries, and the
        /// wait ends once a second Create has begun, so a reopen is under way.
        /// </summary>
        static ProxyChannel Reopening(SlowFactory factory, out IAsyncResult open)
        {
            ProxyChannel channel = new ProxyChannel(factory);
            channel.ReopenInterval = TimeSpan.FromSeconds(1);
            open = channel.BeginOpen(null, null);
            Assert.True(SpinWait.SpinUntil(() => factory.Created > 1, 10000));
            return channel;
        }

        [Fact]
        public void AReopenThatIsStoppedFailsTheOpen()
        {
            IAsyncResult open;
            ProxyChannel off = Reopening(new SlowFactory(), out open);
            // Turning AutoReopen off during the reopen makes the pending open fail with an
            // Exception and leaves the channel Faulted.
            off.AutoReopen = false;
            Assert.Throws<Exception>(() => off.EndOpen(open));
            Assert.Equal(ChannelState.Faulted, off.State);
            off.Dispose();

            // Disposed while a connect outlasts twice the interval, the reopen still ends.
            ProxyChannel disposed = Reopening(new SlowFactory(), out open);
            // Disposing while a slow Create is running must still complete the open within 10
            // seconds, failing with "Canceled".
            disposed.Dispose();
            Assert.True(open.AsyncWaitHandle.WaitOne(10000));
            Assert.Equal("Canceled", Assert.Throws<Exception>(() => disposed.EndOpen(open)).Message);
        }

        [Fact]
        public void ProxiesAndReopensFollowTheChannel()
        {
            using (HostFixture fixture = new HostFixture())
            {
                // A proxy disposed while the channel is closed gives back its reference, so the
                // last proxy after a reopen destroys the instance.
                Type proxyType = Styx.Net.Services.Infrastructure.InterfaceManager.GetInterfaceProxyType(typeof(ICalculator));
                // Builds the proxy directly from its type, passing the service GUID, the interface
                // type and the channel.
                Func<ICalculator> create = () => (ICalculator)Activator.CreateInstance(proxyType, typeof(CalculatorService).GUID, typeof(ICalculator), fixture.Channel);
                ICalculator first = create();
                fixture.Channel.Close();
                ((IDisposable)first).Dispose();
                fixture.Channel.Open();
                // Reset before the second proxy exists, so only the Dispose that follows can set
                // the event.
                CalculatorService.Destroyed.Reset();
                ICalculator second = create();
                int remainder;
                Assert.Equal(3, second.Divide(17, 5, out remainder));
                ((IDisposable)second).Dispose();
                Assert.True(CalculatorService.Destroyed.WaitOne(10000));

                // A reopen after a fault that ends because AutoReopen is off leaves it Faulted.
                AutoResetEvent faulted = new AutoResetEvent(false);
                // Killing stunnel drops the connection and raises Faulted once. With AutoReopen on
                // the channel retries every second, and turning AutoReopen off ends the reopen and
                // raises Faulted again; the auto-reset event lets each wait consume one raise.
                fixture.Channel.ReopenInterval = TimeSpan.FromSeconds(1);
                fixture.Channel.AutoReopen = true;
                fixture.Channel.Faulted += (sender, e) => faulted.Set();
                fixture._stunnel.Kill();
                Assert.True(faulted.WaitOne(10000));
                fixture.Channel.AutoReopen = false;
                Assert.True(faulted.WaitOne(10000));
                Assert.Equal(ChannelState.Faulted, fixture.Channel.State);
            }
        }
    }

    public class PingServiceTests
    {
        [Fact]
        public void PingRequestedComesAndASilentSessionIsClosed()
        {
            using (HostFixture fixture = new HostFixture())
            {
                IPingService ping = fixture.Channel.CreateProxy<IPingService>(ServiceUid.PingService);
                ManualResetEvent requested = new ManualResetEvent(false), closed = new ManualResetEvent(false);
                ping.PingRequested += (sender, e) => requested.Set();
                fixture.Channel.Faulted += (sender, e) => closed.Set();
                // With FaultCounter 1 and a 15-second PingPeriod, one silent period raises
                // PingRequested and the next closes the session. Each 25-second wait leaves 10
                // seconds of slack, and because autoReopen is off the close shows as Faulted.
                ping.FaultCounter = 1;
                ping.PingPeriod = TimeSpan.FromSeconds(15);

                // The first silent period raises the event, the second closes the session.
                Assert.True(requested.WaitOne(TimeSpan.FromSeconds(25)));
                // The session must not already be closed when the ping request arrives.
                Assert.False(closed.WaitOne(0));
                Assert.True(closed.WaitOne(TimeSpan.FromSeconds(25)));
            }
        }
    }
}
