/*
 * Opens a TLS 1.2 client connection. _Open splits Url into host and port, connects a TcpClient,
 * wraps its network stream in an SslStream and authenticates the server as ServerName, offering
 * Certificate when one is set. StreamChannel then frames packets over the Stream property, and
 * _Close closes the SslStream and then the TcpClient.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Styx.Logging;
using Styx.Net.Properties;

namespace Styx.Net.Channels
{
    /// <summary>
    /// A client channel over TLS: Open connects to Url ("host:port") and authenticates the server
    /// as ServerName, presenting Certificate when one is set.
    /// </summary>
    public class SslChannel : StreamChannel, IAuthorizedChannel, ILoggingState
    {
        private readonly ILogger _logger = LogManager.CreateLogger(typeof(SslChannel));
        private readonly bool _checkRevocation;
        private TcpClient _client;
        private SslStream _stream;

        public SslChannel(IChannelProtocol protocol, bool checkRevocation)
            : base(protocol)
        {
            _checkRevocation = checkRevocation;
            // The default target is port 35768 on the loopback address; it can be replaced before
            // Open.
            Url = "127.0.0.1:35768";
        }

        public X509Certificate Certificate { get; set; }

        public string ServerName { get; set; }

        public string Url { get; set; }

        public bool IsLoggingEnabled
        {
            get { return _logger.IsEnabled; }
            set { _logger.IsEnabled = value; }
        }

        public X509Certificate RemoteCertificate
        {
            get { return _stream == null ? null : _stream.RemoteCertificate; }
        }

        protected override Stream Stream
        {
            get { return _stream; }
        }

        protected override void _Open()
        {
            if (string.IsNullOrEmpty(Url))
                throw new InvalidOperationException(Resources.Msg_UrlIsMissing);
            if (string.IsNullOrEmpty(ServerName))
                throw new InvalidOperationException(Resources.Msg_ServerNameIsMissing);

            // Splits at the last colon: "localhost:443" gives host "localhost" and port 443. With
            // no colon, colon is -1 and Substring throws inside the try. A non-numeric port makes
            // int.Parse throw there too, so both cases end like a failed connection.
            int colon = Url.LastIndexOf(':');
            _client = new TcpClient();
            try
            {
                _client.Connect(Url.Substring(0, colon), int.Parse(Url.Substring(colon + 1)));
                // Passing false means closing the SslStream also closes the network stream.
                _stream = new SslStream(_client.GetStream(), false);
                X509CertificateCollection certificates = new X509CertificateCollection();
                if (Certificate != null)
                    certificates.Add(Certificate);
                _stream.AuthenticateAsClient(ServerName, certificates, SslProtocols.Tls12, _checkRevocation);
            }
            catch (Exception ex)
            {
                // The client is closed and the error logged before rethrowing; Channel.Open then
                // moves the channel to Faulted.
                _client.Close();
                if (_logger.IsEnabled)
                    _logger.Write(Severity.Error, Category.Security, Resources.Msg_CertificateError, ex.ToString());
                throw;
            }
        }

        protected override void _Close()
        {
            // Null checks let _Close run through Dispose on a channel that was never opened.
            if (_stream != null)
                _stream.Close();
            if (_client != null)
                _client.Close();
        }
    }
}
