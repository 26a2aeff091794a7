using System.Xml;

namespace Styx.Configuration
{
    /// <summary>
    /// Provides services for handling type aliases.
    /// </summary>
    internal class TypesSectionHandler : ISectionHandler
    {
        /// <summary>
        /// Process specified configuration section.
        /// </summary>
        /// <param name="section">Section content.</param>
        public void ProcessSection(XmlNode section)
        {
            // Process aliases
            XmlNodeList aliases = section.SelectNodes("alias");
            foreach (XmlNode alias in aliases)
            {
                // Entries missing either attribute are skipped silently; a duplicate id throws and
                // stops the rest of the section.
                if (alias.Attributes["id"] != null && alias.Attributes["type"] != null)
                {
                    TypeHelper.RegisterAlias(alias.Attributes["id"].Value, alias.Attributes["type"].Value);
                }
            }
        }
    }
}
