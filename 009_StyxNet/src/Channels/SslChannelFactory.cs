/*
 * Builds SSL-based channels from settings kept on the factory. The settings come either from an
 * XML configuration node or from the parameterless constructor plus property setters. Create reads
 * all settings at call time and passes them to a new SslChannel, together with a fresh protocol
 * from the protocol factory. The factory's logger flag is copied onto each channel, so toggling
 * IsLoggingEnabled affects only channels created afterwards.
 */
using System;
using System.ComponentModel;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Styx.Configuration;
using Styx.Logging;
using Styx.Net.Properties;

namespace Styx.Net.Channels
{
	public class SslChannelFactory : IFactory<IChannel>, ILoggingState
	{
		#region Data Fields

		private readonly ILogger _logger = LogManager.CreateLogger(typeof (SslChannelFactory));

		private X509Certificate _certificate;
		private string _url;
		private string _serverName;
		private bool _checkRevocation;
		private IFactory<IChannelProtocol> _protocolFactory;

		#endregion

		#region Initialization

		/// <summary>
		/// Looks up five child elements by name. Each missing element gets a default value and a
		/// warning in the log, so a partial config still yields a usable factory.
		/// </summary>
		public SslChannelFactory(XmlNode config)
		{
			XmlNode node = config.SelectSingleNode("url");
			if (node == null)
			{
				// Loopback address with a port, used when the config has no url element.
				_url = "127.0.0.1:35768";
				_logger.Write(Severity.Warning, Category.Configuration, String.Format(Resources.Tmp_PropertyIsMissingDefaultValueIsApplied, "url"));
			}
			else
				_url = ConfigurationManager.ReadValue(node, (string) null, null);

			node = config.SelectSingleNode("serverName");
			if (node == null)
			{
				_serverName = "";
				_logger.Write(Severity.Warning, Category.Configuration, String.Format(Resources.Tmp_PropertyIsMissingDefaultValueIsApplied, "serverName"));
			}
			else
				_serverName = ConfigurationManager.ReadValue(node, (string) null, null);

			node = config.SelectSingleNode("checkRevocation");
			if (node == null)
			{
				_checkRevocation = false;
				_logger.Write(Severity.Warning, Category.Configuration, String.Format(Resources.Tmp_PropertyIsMissingDefaultValueIsApplied, "checkRevocation"));
			}
			else
				_checkRevocation = ConfigurationManager.ReadValue(node, false, null);

			node = config.SelectSingleNode("protocolFactory");
			if (node == null)
			{
				// A missing protocolFactory element falls back to the Styx protocol factory rather
				// than null, so Create still works.
				_protocolFactory = new StyxChannelProtocolFactory();
				_logger.Write(Severity.Warning, Category.Configuration, String.Format(Resources.Tmp_PropertyIsMissingDefaultValueIsApplied, "protocolFactory"));
			}
			else
				_protocolFactory = ConfigurationManager.ReadValue(node, (IFactory<IChannelProtocol>) null, null);

			node = config.SelectSingleNode("certificate");
			if (node == null)
			{
				// No certificate element leaves the channel without a certificate; this is also
				// logged as a warning.
				_certificate = null;
				_logger.Write(Severity.Warning, Category.Configuration, String.Format(Resources.Tmp_PropertyIsMissingDefaultValueIsApplied, "certificate"));
			}
			else
				_certificate = ConfigurationManager.ReadValue(node, (X509Certificate) null, null);
		}

		/// <summary>
		/// All settings start empty here. Create dereferences _protocolFactory, so ProtocolFactory
		/// must be assigned before the first Create call.
		/// </summary>
		public SslChannelFactory()
		{
			_certificate = null;
			_url                      = "";
			_serverName               = "";
			_checkRevocation          = false;
			_protocolFactory          = null;
		}

		#endregion

		#region Factory Members

		[Category("Channel Factory parameters")]
		[Description("Gets or sets the channel protocol factory.")]
		public IFactory<IChannelProtocol> ProtocolFactory
		{
			get { return _protocolFactory; }
			set { _protocolFactory = value; }
		}

		#endregion

		#region SslChannelFactory Members

		[Category("SSL Channel Factory parameters")]
		[Description("Gets or sets the certificate to use when authorizing the server.")]
		public X509Certificate Certificate
		{
			get { return _certificate; }
			set { _certificate = value; }
		}

		[Category("SSL Channel Factory parameters")]
		[Description("Gets or sets the URL of the remote server.")]
		public string Url
		{
			get { return _url; }
			set { _url = value; }
		}

		[Category("SSL Channel Factory parameters")]
		[Description("Gets or sets the value of CN field in the remote server certificate.")]
		public string ServerName
		{
			get { return _serverName; }
			set { _serverName = value; }
		}

		[Category("SSL Channel Factory parameters")]
		[Description("Gets or sets the flag that indicates whether the certificate revocation will be checked during authentication.")]
		public bool CheckRevocation
		{
			get { return _checkRevocation; }
			set { _checkRevocation = value; }
		}

		#endregion

		#region Messaging Members

		public IChannel Create()
		{
			// Each call asks the protocol factory for a new protocol instance, so channels do not
			// share one. Current field values are copied in, so later setter calls change only
			// channels made after them.
			return new SslChannel(_protocolFactory.Create(), _checkRevocation)
			{
				Certificate = _certificate,
				ServerName = _serverName,
				Url = _url,
				IsLoggingEnabled = _logger.IsEnabled
			};
		}

		[Browsable(false)]
		public bool IsLoggingEnabled
		{
			// Shared with Create, which copies this value into every new channel.
			get { return _logger.IsEnabled; }
			set { _logger.IsEnabled = value; }
		}

		#endregion
	}
}
