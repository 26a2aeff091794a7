using System;

namespace Styx.Configuration
{
    /// <summary>
    /// Thrown when configuration can't be loaded or is invalid.
    /// </summary>
    public class ConfigurationException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Error message.</param>
        public ConfigurationException(string message)
            : base(message)
        {
        }
    }
}
