using System;
using System.Collections.Generic;
using System.Xml;


namespace Styx.Logging
{
    public class DebugLogProvider : ILogProvider
    {
        private Boolean _isEnabled;
        /// <summary>
        /// Every level is seeded in the constructor, because Write looks levels up without checking
        /// that they exist.
        /// </summary>
        private Dictionary<Severity, Boolean> _severities;
        private Dictionary<Category, Boolean> _categories;

        #region Public and Private Methods

        public DebugLogProvider()
        {
            _isEnabled = true;
            _severities = new Dictionary<Severity, Boolean>();
            _categories = new Dictionary<Category, Boolean>();

            // Disabling a given severity, category would stop the call to the provider.
            foreach ( Severity severity in Enum.GetValues( typeof (Severity) ) )
                _severities.Add( severity, true );

            foreach ( Category category in Enum.GetValues( typeof (Category) ) )
                _categories.Add( category, true );
        }

        /// <summary>
        /// Runs the default constructor first so every level starts enabled. The XML then only
        /// overrides the entries it names, and a null config throws.
        /// </summary>
        public DebugLogProvider( XmlNode config )
            : this()
        {
            // Our config should contain the overall switch, for simplicity.
            XmlNode temp = config.SelectSingleNode( "logging" );
            // Firstly the master "Switch"
            if ( temp != null && temp.Attributes["enabled"] != null )
            {
                // Only an explicit "enabled" attribute changes the switch, and a value other than
                // true or false throws FormatException.
                _isEnabled = Boolean.Parse( temp.Attributes["enabled"].Value );
            }

            XmlNodeList temp2 = config.SelectNodes( "severities/severity" );
            foreach ( XmlNode n in temp2 )
            {
                // Enum.Parse is case-sensitive and throws on an unknown name. A node missing
                // "name" or "state" fails with a NullReferenceException, so one bad entry aborts
                // construction.
                var tempName = (Severity) Enum.Parse( typeof (Severity), n.Attributes["name"].Value );
                var tempValue = Boolean.Parse( n.Attributes["state"].Value );

                // The indexer overwrites the default, so the last entry for a repeated name wins.
                _severities[tempName] = tempValue;
            }

            temp2 = config.SelectNodes( "categories/category" );
            foreach ( XmlNode n in temp2 )
            {
                var tempName = (Category) Enum.Parse( typeof (Category), n.Attributes["name"].Value );
                var tempValue = Boolean.Parse( n.Attributes["state"].Value );

                _categories[tempName] = tempValue;
            }
        }

        #endregion


        #region Interface Methods

        /// <summary>
        /// Returns before doing anything else when the master switch is off, the severity is off or
        /// the category is off; otherwise writes the record to the debug output.
        /// </summary>
        public void Write(
            Severity severity, Category category, String component, String message, String extendedInfo, String stack,
            Int32 threadId )
        {
            // Check that we're enabled, and that our severity/category are enabled.
            if ( !_isEnabled || !_severities[severity] || !_categories[category] )
                return;

            System.Diagnostics.Debug.WriteLine(
                String.Format( "{0} {1} {2} [{3}]: {4}", severity, category, component, threadId, message ) );
            if ( !String.IsNullOrEmpty( extendedInfo ) )
                System.Diagnostics.Debug.WriteLine( extendedInfo );
            if ( !String.IsNullOrEmpty( stack ) )
                System.Diagnostics.Debug.WriteLine( stack );
        }

        #endregion
    }
}
