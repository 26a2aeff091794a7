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
            _severities.Add( Severity.Diagnostic, true );
            _severities.Add( Severity.Error, true );
            _severities.Add( Severity.Exception, true );
            _severities.Add( Severity.Fatal, true );
            _severities.Add( Severity.Info, true );
            _severities.Add( Severity.Warning, true );

            _categories.Add( Category.Behavior, true );
            _categories.Add( Category.Blackspot, true );
            _categories.Add( Category.BlackMagic, true );
            _categories.Add( Category.Combat, true );
            _categories.Add( Category.Database, true );
            _categories.Add( Category.DiagSpam, true );
            _categories.Add( Category.Grinding, true );
            _categories.Add( Category.Group, true );
            _categories.Add( Category.InternalDb, true );
            _categories.Add( Category.Login, true );
            _categories.Add( Category.Lua, true );
            _categories.Add( Category.Mesh, true );
            _categories.Add( Category.Movement, true );
            _categories.Add( Category.None, true );
            _categories.Add( Category.Objects, true );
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
        /// the category is off. A severity or category with no entry in the tables throws
        /// KeyNotFoundException instead of being filtered.
        /// </summary>
        public void Write(
            Severity severity, Category category, String component, String message, String extendedInfo, String stack,
            Int32 threadId )
        {
            // Check that we're enabled, and that our severity/category are enabled.
            if ( !_isEnabled || !_severities[severity] || !_categories[category] )
                return;
        }

        #endregion
    }
}
