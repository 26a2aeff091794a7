/*
 * Loads the configuration and takes the object named PingChannel from it as a ProxyChannel, then
 * opens it. It then drives the ping service through a typed proxy: one method call, a property
 * read, two property writes and an event subscription. The channel is disposed in finally, whether
 * the calls succeed or throw.
 */
using System;
using System.Threading;
using Styx;
using Styx.Configuration;
using Styx.Net.Channels;
using Styx.Net.Services;

namespace PingClient
{
    /// <summary>
    /// The short example of the client library: pings the PingService of a running
    /// ServiceHost.exe. Run it from its folder: <c>mono PingClient.exe /config:client.xml</c>.
    /// </summary>
    static class Program
    {
        static int Main()
        {
            ConfigurationManager.LoadConfiguration();
            // The cast throws InvalidCastException if the configured PingChannel object is not a
            // ProxyChannel.
            ProxyChannel channel = (ProxyChannel)ObjectManager.GetObject("PingChannel");
            channel.Open();
            try
            {
                IPingService ping = channel.CreateProxy<IPingService>(ServiceUid.PingService);

                Guid value = Guid.NewGuid();
                Console.WriteLine("Ping({0}) returned {1}", value, ping.Ping(value));
                Console.WriteLine("PingPeriod: {0}", ping.PingPeriod);

                ping.PingPeriod = TimeSpan.FromSeconds(15);
                Console.WriteLine("PingPeriod set to {0}", ping.PingPeriod);
                try
                {
                    // Only ResultCodeException is caught here. A refusal of this one-second period
                    // is printed, and the program still goes on to the event wait.
                    ping.PingPeriod = TimeSpan.FromSeconds(1);
                }
                catch (ResultCodeException ex)
                {
                    Console.WriteLine("PingPeriod 00:00:01 refused: {0}", ex.Message);
                }

                ManualResetEvent requested = new ManualResetEvent(false);
                ping.PingRequested += (sender, e) => requested.Set();
                Console.WriteLine("Waiting for PingRequested...");
                // WaitOne returns false after 20 seconds without the event, and Main returns 0
                // either way.
                Console.WriteLine(requested.WaitOne(TimeSpan.FromSeconds(20)) ? "PingRequested received" : "No PingRequested");
                return 0;
            }
            finally
            {
                channel.Dispose();
            }
        }
    }
}
