/*
 * Hands an objects configuration section to ObjectManager.LoadConfig, which registers the objects
 * it declares.
 */
using System.Xml;

namespace Styx.Configuration
{
  class ObjectsSectionHandler : ISectionHandler
  {
    #region ISectionHandler Members

    public void ProcessSection(System.Xml.XmlNode section)
    {
      ObjectManager.LoadConfig(section);
    }

    #endregion
  }
}
