using System.Xml;

namespace Styx.Configuration
{
    /// <summary>
    /// Provides interface for configurable objects.
    /// </summary>
    public interface IConfigurable
    {
        /// <summary>
        /// Gets value indicating whether object is ready for configuration. This must be checked before loading configuration.
        /// </summary>
        /// <remarks>As a rule. loading of configuration object is done within LoadConfiguration call. This could not be done
        /// while loading application configuration, because some configurable objects requires other objects to be fully
        /// loaded. In such cases object must be configured later, within ConfigurationLoadingFinished event.</remarks>
        bool IsReadyForConfiguration { get; }

        /// <summary>
        /// Loads object configuration.
        /// </summary>
        /// <param name="node">XmlNode with configuration.</param>
        void LoadConfiguration(XmlNode node);
    }

    /// <summary>
    /// Provides interface for configuration section handlers.
    /// </summary>
    /// <remarks>Object, that loads configuration must implement this interface.</remarks>
    public interface ISectionHandler
    {
        /// <summary>
        /// Process specified configuration section.
        /// </summary>
        /// <param name="section">Section to process.</param>
        void ProcessSection(XmlNode section);
    }
}
