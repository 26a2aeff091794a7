/*
 * Provides TLS for the tests by running stunnel in front of a plain TCP port. Folder creates a
 * temporary directory once per process, under a lock, with a new CA and a localhost server
 * certificate signed by it, and adds the CA to Mono's user store with cert-sync so the client
 * accepts the server. Tunnel writes a stunnel config for each port into that directory, starts
 * stunnel and probes it until it accepts connections. FreePort supplies the ports, and Shell runs
 * each command and fails the test if it exits with a nonzero code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Styx.Tests
{
    /// <summary>
    /// Stand-in 3: stunnel terminates TLS in front of a plain TCP port. The certificates are made
    /// once per run with openssl (a CA of its own name and a server certificate for "localhost")
    /// and Mono trusts the CA after cert-sync.
    /// </summary>
    public static class Tls
    {
        static readonly object Lock = new object();
        static string _folder;

        public static int FreePort()
        {
            // Port 0 lets the system choose, and stopping the listener frees the port again for
            // the caller to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string Folder
        {
            get
            {
                lock (Lock)
                {
                    if (_folder != null)
                        return _folder;
                    string dir = Path.Combine(Path.GetTempPath(), "styx-tls-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    // Each run's CA gets a unique name, so the CA added to the store is new each
                    // time; -nodes leaves the keys unencrypted so stunnel can read them without a
                    // prompt.
                    Shell(dir, "openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=StyxTestCA-" + Guid.NewGuid().ToString("N") + " -keyout ca.key -out ca.pem");
                    Shell(dir, "openssl", "req -newkey rsa:2048 -nodes -subj /CN=localhost -keyout server.key -out server.csr");
                    // The subjectAltName carries localhost, the name the client checks through
                    // serverName.
                    File.WriteAllText(Path.Combine(dir, "server.ext"), "subjectAltName=DNS:localhost\n");
                    Shell(dir, "openssl", "x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 2 -extfile server.ext -out server.pem");
                    Shell(dir, "cert-sync", "--quiet --user ca.pem");
                    // _folder is set only after every command has succeeded; a failed command
                    // fails the assertion first, which leaves _folder null so a later call starts
                    // again.
                    return _folder = dir;
                }
            }
        }

        /// <summary>
        /// Starts stunnel accepting TLS on a free port and passing the plain stream to the given
        /// port; dispose it to stop.
        /// </summary>
        public static Process Tunnel(int plainPort, out int tlsPort)
        {
            string dir = Folder;
            tlsPort = FreePort();
            // One config per TLS port lets several tunnels share the folder.
            string config = Path.Combine(dir, "stunnel-" + tlsPort + ".conf");
            // foreground keeps stunnel as this process's child so Kill stops it, and an empty pid
            // setting writes no pid file.
            File.WriteAllText(config, "foreground = yes\npid =\n[styx]\naccept = 127.0.0.1:" + tlsPort +
                "\nconnect = 127.0.0.1:" + plainPort + "\ncert = " + Path.Combine(dir, "server.pem") +
                "\nkey = " + Path.Combine(dir, "server.key") + "\n");
            ProcessStartInfo info = new ProcessStartInfo("stunnel4", config) { UseShellExecute = false, RedirectStandardError = true };
            Process stunnel = Process.Start(info);
            // Standard error is read asynchronously and discarded, so stunnel does not block on a
            // full pipe.
            stunnel.ErrorDataReceived += (sender, args) => { };
            stunnel.BeginErrorReadLine();
            // Up to 100 tries 100 ms apart gives stunnel about ten seconds to start listening.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    // A successful connect shows stunnel is accepting, and the probe connection is
                    // closed at once.
                    using (TcpClient probe = new TcpClient("127.0.0.1", tlsPort))
                        return stunnel;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("stunnel did not start");
        }

        static void Shell(string dir, string file, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(file, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // Standard output is thrown away, and standard error is kept for the assertion
                // message.
                process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + error);
            }
        }
    }
}
