using System.Xml;

namespace Styx.Configuration
{
    /// <summary>
    /// Provides service configuration support.
    /// </summary>
    internal class ServiceSectionHandler : ISectionHandler
    {
        /// <summary>
        /// Process specified configuration section.
        /// </summary>
        /// <param name="section">Section to process.</param>
        public void ProcessSection(XmlNode section)
        {
            // Each element is optional; a missing one leaves the current value untouched rather
            // than clearing it.
            XmlNode nameNode = section.SelectSingleNode("name");
            if (nameNode != null)
            {
                ServiceConfig.ServiceName = nameNode.InnerText;
            }

            XmlNode instanceNode = section.SelectSingleNode("instance");
            if (instanceNode != null)
            {
                // InnerText is taken as is, so an empty element sets an empty instance name.
                ServiceConfig.InstanceName = instanceNode.InnerText;
            }
        }
    }
}
