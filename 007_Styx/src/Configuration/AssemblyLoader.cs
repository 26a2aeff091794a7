using System.IO;
using System.Xml;
using System.Reflection;

namespace Styx.Configuration
{
    #region Assembly loader

    /// <summary>
    /// Assembly loading section handler.
    /// </summary>
    internal class AssemblyLoader : ISectionHandler
    {
        /// <summary>
        /// Loads assemblies, defined in the section.
        /// </summary>
        /// <param name="section">Section node.</param>
        public void ProcessSection(XmlNode section)
        {
            // section can have following format
            /*
            <assemblies>
            	<assembly>(relative/absolute path to the assembly to be loaded)</assembly>
            	<assembly addPathToSearch="true or false">(relative/absolute path to the assembly to be loaded)</assembly>
            </assemblies>
            */

            // get all assembly entries
            XmlNodeList nodes = section.SelectNodes("assembly");

            // Each entry is loaded as it is reached, so an assembly listed earlier is already
            // loaded before later entries or sections need it.
            foreach (XmlNode node in nodes)
            {
                // get full path of the assemly
                string path = Path.GetDirectoryName(Path.GetFullPath(node.InnerText));
                // load it
                Assembly.LoadFrom(Path.GetFullPath(node.InnerText));

                // The assembly's directory joins the resolver search paths unless the attribute
                // turns it off.
                bool addToSearch = true;

                // check if need skip adding assembly's path to the search path
                XmlAttribute attr = node.Attributes["addPathToSearch"];

                if (attr != null)
                {
                    // bool.Parse accepts only "true" or "false" in any case and throws on other
                    // text, which aborts the rest of the section.
                    addToSearch = bool.Parse(attr.Value);
                }

                // add search path
                if (addToSearch)
                {
                    // AddSearchPath ignores directories that do not exist and paths already
                    // registered.
                    ConfigurationManager.AddSearchPath(path);
                }
            }
        }
    }

    #endregion
}
