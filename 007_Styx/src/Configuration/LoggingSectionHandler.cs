using System.Xml;

using Styx.Logging;

namespace Styx.Configuration
{
	// **********************************************************************
	/// <summary>
	/// Logging section handler.
	/// </summary>
	/// <remarks>
	/// The class loads logging section of configuration
	/// file and initializes log providers defined in the section.
	/// </remarks>
	/// 
	internal class LoggingSectionHandler : ISectionHandler
	{
		// ****************************************************************
		/// <summary>
		/// Loads log providers, defined in the section.
		/// </summary>
		/// <param name="section">Section node.</param>
		/// 
		public void ProcessSection( XmlNode section )
		{
			// get all provider entries
			XmlNodeList nodes = section.SelectNodes( "provider" );

			// Each provider node is read with ReadValue, so it needs a type or factory attribute
			// to build an object.
			ILogProvider lp;

			// create providers and add to log manager
			foreach ( XmlNode node in nodes )
			{
				lp = ConfigurationManager.ReadValue<ILogProvider>( node );

				if ( lp != null )
				{
					// Nodes that produce null are skipped instead of registered.
					LogManager.AddProvider( lp );
				}
			}
		}
	}
}
