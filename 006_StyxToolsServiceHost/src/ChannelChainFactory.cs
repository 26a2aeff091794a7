using Styx.Net;

namespace Styx.Tools.ServiceHost
{
	/// <summary>
	/// This factory returns the primary channel itself as the secondary channel.
	/// </summary>
	class ChannelChainFactory : IFactory<IChannel, IChannel>
	{
		/// <summary>
		/// Returns the secondary channel for a given primary channel.
		/// </summary>
		/// <param name="primaryChannel">The primary channel.</param>
		/// <returns>The primary channel, used as the secondary channel.</returns>
		public IChannel Create(IChannel primaryChannel)
		{
			// Only a reference to the given channel comes back, so the secondary is the same
			// object as the primary and no separate channel is wrapped or chained.
			return primaryChannel;
		}
	}
}
