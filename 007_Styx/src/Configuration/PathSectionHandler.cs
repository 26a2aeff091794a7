/*
 * Adds the text of each path child of a section as a search path, but only when it names an
 * existing directory.
 */
using System;
using System.Xml;
using System.IO;

namespace Styx.Configuration
{
  class PathSectionHandler : ISectionHandler
  {
    #region ISectionHandler Members

    public void ProcessSection(System.Xml.XmlNode section)
    {
      XmlNodeList nodes = section.SelectNodes("path");
      foreach (XmlNode node in nodes)
      {
        try
        {
          // Relative text resolves against the current directory; invalid text such as an empty
          // path throws ArgumentException and is skipped.
          if (Directory.Exists(Path.GetFullPath(node.InnerText)))
            ConfigurationManager.AddSearchPath(node.InnerText);
        }
        catch (ArgumentException)
        {
          //Don't add this path
        }
      }
    }

    #endregion
  }
}
