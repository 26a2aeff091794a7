using System.Xml;

using Styx.Data;

namespace Styx.Configuration
{
	// **********************************************************************
	/// <summary>
	/// Data section handler.
	/// </summary>
	/// <remarks>
	/// The class loads data section of configuration file and initializes
	/// data providers defined in the section.
	/// </remarks>
	/// 
	internal class DataSectionHandler : ISectionHandler
	{
		// ****************************************************************
		/// <summary>
		/// Loads data providers, defined in the section.
		/// </summary>
		/// <param name="section">Section node.</param>
		/// 
		public void ProcessSection( XmlNode section )
		{
			// get all provider entries
			XmlNodeList nodes = section.SelectNodes( "provider" );

			// Each provider node is read with ReadValue, so it needs a type or factory attribute
			// to build an object.
			IDataProvider dp;

			// create providers and add to provider manager
			foreach ( XmlNode node in nodes )
			{
				dp = ConfigurationManager.ReadValue<IDataProvider>( node );

				if ( dp != null )
				{
					// Nodes that produce null are skipped instead of registered.
					ProviderManager.AddProvider( dp );
				}
			}
		}
	}
}
