using System.Linq;

namespace Styx.Net.Channels {
    /// <summary>
    /// Primary channel creator.
    /// </summary>
    /// <remarks>
    /// Primary channel is just returned without any changes or transformations.
    /// </remarks>
    public class PrimaryChannelFactory : IFactory<IChannel, IChannel> {
        /// <summary>
        /// Constructor.
        /// </summary>
        public PrimaryChannelFactory() {
        }

        /// <summary>
        /// Primary channel creator.
        /// </summary>
        /// <param name="primaryChannel"><see cref="IChannel"/> from which results <see cref="IChannel"/> should be composed.</param>
        /// <returns>Just <paramref name="primaryChannel"/> returns.</returns>
        public IChannel Create(IChannel primaryChannel) {
            // Just returns primary channel.
            return primaryChannel;
        }
    }
}
