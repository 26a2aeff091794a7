using System.Text;
using System.Xml;

namespace Styx.Configuration
{
    /// <summary>
    /// Serialization section handler.
    /// </summary>
    /// <remarks>
    /// Sets the default serialization context. Every element is optional and a missing one keeps
    /// the current value:
    /// <code>
    /// &lt;serialization&gt;
    ///   &lt;byteOrder&gt;BigEndian&lt;/byteOrder&gt;
    ///   &lt;allowNullValues&gt;true&lt;/allowNullValues&gt;
    ///   &lt;encoding&gt;utf-8&lt;/encoding&gt;
    ///   &lt;uuidForm&gt;Microsoft&lt;/uuidForm&gt;
    /// &lt;/serialization&gt;
    /// </code>
    /// </remarks>
    internal class SerializationSectionHandler : ISectionHandler
    {
        /// <summary>
        /// Process specified configuration section.
        /// </summary>
        /// <param name="section">Section to process.</param>
        public void ProcessSection(XmlNode section)
        {
            SerializationContext current = SerializationContext.Default;

            XmlNode encodingNode = section.SelectSingleNode("encoding");

            SerializationContext.Default = new SerializationContext(
                ConfigurationManager.ReadValue(section.SelectSingleNode("byteOrder"), current.ByteOrder),
                ConfigurationManager.ReadValue(section.SelectSingleNode("allowNullValues"), current.AllowNullValues),
                encodingNode == null ? current.Encoding : Encoding.GetEncoding(encodingNode.InnerText.Trim()),
                ConfigurationManager.ReadValue(section.SelectSingleNode("uuidForm"), current.UuidForm));
        }
    }
}
