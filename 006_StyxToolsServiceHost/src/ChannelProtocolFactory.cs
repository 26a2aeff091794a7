using Styx.Net;
using Styx.Net.Channels;

namespace Styx.Tools.ServiceHost
{
	/// <summary>
	/// A simple <see cref="IChannelProtocol"/> factory.
	/// </summary>
	class ChannelProtocolFactory : IFactory<IChannelProtocol>
	{
		/// <summary>
		/// Creates a new <see cref="IChannelProtocol"/> object.
		/// </summary>
		/// <returns>A new <see cref="IChannelProtocol"/> object.</returns>
		public IChannelProtocol Create()
		{
			// Every call builds a new protocol object, so no call shares protocol state with an
			// earlier one.
			return new StyxChannelProtocol();
		}
	}
}
