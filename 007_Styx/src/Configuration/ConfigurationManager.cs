using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;
using System.ComponentModel;

namespace Styx.Configuration
{
    #region Configuration manager

    /// <summary>
    /// Configuration manager.
    /// </summary>
    /// <remarks>
    /// The class provides access to application configuration and some other useful
    /// functionality.
    /// </remarks>
    public static class ConfigurationManager
    {
        // search paths
        private static readonly List<string> _searchPaths;

        // lock for thread synchronization
        private static object _lock = new Object();
        // configuration file name
        private static string _configFileName;
        // signal that configuration was already loaded
        private static volatile bool _isConfigured = false;
        // pre-defined handlers
        private static Dictionary<string, Type> _predefinedSections;

        /// <summary>
        /// Static constructor.
        /// </summary>
        /// <remarks>
        /// The static constructor register pre-defined section handlers.
        /// </remarks>
        static ConfigurationManager()
        {
            _searchPaths = new List<string>( );
            _configFileName = null;

            // register pre-defined handlers
            _predefinedSections = new Dictionary<string, Type>( );

            // Names here are matched against element local names only when the section has no type
            // attribute.
            _predefinedSections.Add( "types", typeof( TypesSectionHandler ) );
            _predefinedSections.Add( "paths", typeof( PathSectionHandler ) );
            _predefinedSections.Add( "assemblies", typeof( AssemblyLoader ) );
            _predefinedSections.Add( "serialization", typeof( SerializationSectionHandler ) );
            _predefinedSections.Add( "logging", typeof( LoggingSectionHandler ) );
            _predefinedSections.Add( "data", typeof( DataSectionHandler ) );
            _predefinedSections.Add( "objects", typeof( ObjectsSectionHandler ) );

            // register pre-defined event handlers
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler( CurrentDomain_AssemblyResolve );
        }

        // Assembly resolve event handler
        private static Assembly CurrentDomain_AssemblyResolve( object sender, ResolveEventArgs args )
        {
            // go thought all registered search paths
            for ( int i = 0; i < _searchPaths.Count; i++ )
            {
                // if search path exists
                if ( Directory.Exists( _searchPaths[i] ) )
                {
                    // get search directory
                    DirectoryInfo s = Directory.CreateDirectory( _searchPaths[i] );

                    // enumerate *.dll and *.exe files in search directory
                    List<FileInfo> fs = new List<FileInfo>( );

                    // A directory is scanned only while resolving; files are opened once per
                    // resolve request.
                    fs.AddRange( s.GetFiles( "*.dll" ) );
                    fs.AddRange( s.GetFiles( "*.exe" ) );

                    // start enumeration of these files
                    foreach ( FileInfo f in fs )
                    {
                        AssemblyName fan;

                        // get full assembly name from file name
                        // check and skip files for format to allow file scanning for unknown file formats (exe, dll)
                        try
                        {
                            fan = AssemblyName.GetAssemblyName( f.FullName );
                        }
                        catch ( BadImageFormatException )
                        {
                            // Files that are not managed assemblies are skipped so the scan can
                            // cover every dll and exe in the directory.
                            continue;
                        }

                        // compare with requested assembly name
                        if ( AssemblyName.ReferenceMatchesDefinition( fan, new AssemblyName( args.Name ) ) )
                        {
                            // load the assembly
                            return Assembly.LoadFile( f.FullName );
                        }
                    }
                }
            }

            // if the requested assembly was not loaded yet, return null
            return null;
        }

        /// <summary>
        /// Configuration file name.
        /// </summary>
        /// <remarks>
        /// Gets current configuration file name.
        /// </remarks>
        public static string ConfigurationFileName
        {
            get { return _configFileName; }
        }

        /// <summary>
        /// Configures the application from XML document.
        /// </summary>
        /// <param name="config">Configuration XML document.</param>
        /// <exception cref="ConfigurationException">Application has been already configured.</exception>
        /// <exception cref="ConfigurationException">Failed loading configuration.</exception>
        /// <remarks>
        /// The method loads application configuration from the specified XML document. It uses pre-defined
        /// and user handlers to process different sections of its configuration.
        /// </remarks>
        public static void LoadConfigurationFromXml( XmlDocument config )
        {
            lock ( _lock )
            {
                // check if it was called already
                if ( _isConfigured )
                {
                    // Configuration is one-time per process; a second call throws even if the
                    // first one failed partway.
                    throw new ConfigurationException( Properties.Resources.Msg_ApplicationHasAlreadyBeenConfigured );
                }

                // set flag to indicate that configuration was loaded
                _isConfigured = true;

                // start handlers' execution

                XmlNodeList sects = config.DocumentElement.ChildNodes;

                // Comments, whitespace and other non-element nodes are skipped.
                foreach ( XmlNode node in sects )
                {
                    if ( node.NodeType != XmlNodeType.Element )
                    {
                        continue;
                    }

                    Type type = null;

                    // get type of section's handler
                    if ( ( node.Attributes["type"] != null ) && ( node.Attributes["type"].Value != "" ) )
                    {
                        // try to find type by name (may throw an exception)
                        type = TypeHelper.FindType( node.Attributes["type"].Value, true );
                    }
                    else
                    {
                        // check if pre-defined
                        if ( _predefinedSections.ContainsKey( node.LocalName ) )
                        {
                            // An element with no type attribute and no predefined name is silently
                            // ignored.
                            type = _predefinedSections[node.LocalName];
                        }
                    }

                    if ( type != null )
                    {
                        // create section handler
                        object instance = Activator.CreateInstance( type );

                        // A handler type that does not implement ISectionHandler is created and
                        // disposed without processing the node.
                        if ( ( instance != null ) && ( instance is ISectionHandler ) )
                        {
                            // call handler to process node
                            ( (ISectionHandler) instance ).ProcessSection( node );
                        }

                        // dispose if object also supports it
                        if ( ( instance != null ) && ( instance is IDisposable ) )
                        {
                            ( (IDisposable) instance ).Dispose( );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Load configuration from the XML file.
        /// </summary>
        /// <param name="fileName">Configuration file name.</param>
        /// <exception cref="">Failed loading configuration.</exception>
        /// <remarks>
        /// The method loads application configuration from XML file. It uses pre-defined
        /// and user handlers to process different sections of its configuration.
        /// </remarks>
        public static void LoadConfigurationFromFile( string fileName )
        {
            XmlDocument config = new XmlDocument( );

            // load XML document
            config.Load( Path.GetFullPath( fileName ) );

            // configure the application
            LoadConfigurationFromXml( config );

            // store configuration file name
            _configFileName = fileName;
        }

        /// <summary>
        /// Load configuration from the configuration XML file.
        /// </summary>
        public static void LoadConfiguration( )
        {
            // Lower-casing only serves matching; the file name is cut from the original command
            // line by the same index and length, keeping its case.
            string args = Environment.CommandLine.ToLower( );
            string fileName = null;

            // parse arguments (if any)
            Regex r = new Regex( @"(?<=((/|-)config:\s*))(""[\w\s\d\x2e\\:_-]+""|[\w\d\x2e\\:_-]+(?=\s*))" );
            Match m = r.Match( args );

            if ( m.Success )
            {
                // Quotes around a path containing spaces are trimmed.
                fileName = ( Environment.CommandLine.Substring( m.Index, m.Length ) ).Trim( new char[] { '"' } );
            }

            if ( string.IsNullOrEmpty( fileName ) )
            {
                throw new ConfigurationException( string.Format( Properties.Resources.Tmp_CommandLineParameterIsNotDefined, "config" ) );
            }

            // Relative names resolve against the current directory.
            LoadConfigurationFromFile( Path.GetFullPath( fileName ) );
        }

        /// <summary>
        /// Adds search path to the application.
        /// </summary>
        /// <param name="path">Search path to be added.</param>
        /// <remarks>
        /// The method adds the specified search path to the list of search paths defined for
        /// the application. Directory with path will be scanned for dll and exe when some assembly
        /// resolving is required.
        /// </remarks>
        public static void AddSearchPath( string path )
        {
            // Missing directories are ignored rather than reported.
            if ( !Directory.Exists( Path.GetFullPath( path ) ) )
            {
                return;
            }

            // check for duplicates
            if ( _searchPaths.Contains( path ) )
            {
                return;
            }

            // Stored as a full path, while the duplicate check above compares the raw argument.
            _searchPaths.Add( Path.GetFullPath( path ) );
        }

        /// <summary>
        /// Create an instance of a type, which is specified in the <b>XmlNode</b> as type or as
        /// type of a factory.
        /// </summary>
        /// <param name="config">Configuration section which contains instructions how to create
        /// an instance.</param>
        /// <returns>Returns an instance of a type, which is specified in the <b>XmlNode</b> as type or as
        /// type of a factory.</returns>
        /// <remarks>The static method provides a simple way to delayed creation of any type, which
        /// utilites constructor with XmlNode parameter. Upon such an instance creation method 
        /// <see cref="ConfigurationManager.CreateObject(XmlNode)"/> checks if type of instance to create is a factory
        /// (<see cref="IFactory&lt;TObject, TArgs&gt;"/>) or real object (IConfigurable). The method creates
        /// temporary object of the specified type and checks its type. If the object is actually a
        /// factory, then the method call <see cref="IFactory&lt;TObject, TArgs&gt;.Create"/> method to
        /// create the instance. Otherwise the method calls constructor with XmlNode parameter to
        /// create the instance.
        /// </remarks>		
        public static object CreateObject( XmlNode config )
        {
            // get object type
            Type objectType = ObjectContainer.GetObjectType( config );
            // create object
            object objectInstance = ObjectContainer.CreateObject( objectType, config );

            // return reuslt
            return objectInstance;
        }

        /// <summary>
        /// Read a simple value, or reconstruct complex object if available from XML configuration.
        /// </summary>
        /// <typeparam name="TValue">Type of value to read</typeparam>
        /// <param name="node">XML node which should provide information about the value to read.</param>
        /// <param name="defaultValue">Default value to return if failed to read any.</param>
        /// <param name="typeConverter">Type of designated to convert value from text to an instance.</param>
        /// <returns>Returns read value or default value.</returns>
        /// <remarks>
        /// The method allows to read a simple value via TypeConverter mechanism, which can convert it from form a string
        /// representation to a required data type, i.e. to an instance of a required type adn vice versa, from an instance
        /// to a string.
        /// </remarks>
        public static TValue ReadValue<TValue>( XmlNode node, TValue defaultValue = default( TValue ),
            TypeConverter typeConverter = null )
        {
            // A missing node gives the default, so optional settings can be read without a null
            // check.
            if ( node == null )
            {
                return defaultValue;
            }

            if ( ( ( node.Attributes["type"] != null ) && ( node.Attributes["type"].Value != "" ) ) ||
                  ( ( node.Attributes["factory"] != null ) && ( node.Attributes["factory"].Value != "" ) ) )
            {
                // A type or factory attribute means the node describes an object rather than a
                // text value.
                return (TValue) ConfigurationManager.CreateObject( node );
            }

            if ( typeConverter == null )
            {
                // Converters come from TypeDescriptor for TValue when the caller does not pass
                // one.
                typeConverter = TypeDescriptor.GetConverter( typeof( TValue ) );
            }

            // return default value if type converter is not available
            if ( typeConverter == null )
            {
                return defaultValue;
            }

            // return default value if we are not able to convert a value to a desired data type
            if ( !typeConverter.CanConvertFrom( typeof( string ) ) )
            {
                return defaultValue;
            }

            // return converted via type converter value when all checks are passed!
            return (TValue) typeConverter.ConvertFrom( node.InnerText );
        }

        /// <summary>
        /// Creates an instance of an object and configures it if need.
        /// </summary>
        /// <param name="config">Configuration node.</param>
        /// <param name="needConfiguration">A flag which specifies if method need call
        /// config method to fulfill object initialization.</param>
        /// <returns>Returns an initialized instance of an object.</returns>
        /// <remarks>The method is an internal implementatation of object loading, which
        /// does not use an object factory concept.</remarks>
        internal static object LoadObject( XmlNode config, out bool needConfiguration )
        {
            // This mirrors ObjectContainer.GetObjectType plus CreateObject but reports through the
            // out flag instead of configuring.
            object o = null;
            Type t = null;

            // the object type can be specified either via type or factory attribute of
            // the node. at least one of these attributes must present to specify what
            // object to create
            if ( ( ( config.Attributes["type"] != null ) && ( config.Attributes["type"].Value != "" ) ) &&
                 ( ( config.Attributes["factory"] != null ) && ( config.Attributes["factory"].Value != "" ) ) )
            {
                // Exactly one of type and factory must be present and non-empty.
                throw new ConfigurationException( string.Format( Properties.Resources.Tmp_XmlNodeCanNotHaveBothAttributes, "type", "factory" ) );
            }

            // try to retrieve the object or factory type. type is handled first and then factory.
            // there is no difference betweeen which one is created actually.
            if ( ( config.Attributes["type"] != null ) && ( config.Attributes["type"].Value != "" ) )
            {
                t = TypeHelper.FindType( config.Attributes["type"].Value, true );
            }
            else if ( ( config.Attributes["factory"] != null ) && ( config.Attributes["factory"].Value != "" ) )
            {
                t = TypeHelper.FindType( config.Attributes["factory"].Value, true );
            }
            else
            {
                throw new ConfigurationException( string.Format( Properties.Resources.Tmp_XmlNodeDoesNotHaveAnyOfTwoAttributes, "type", "factory" ) );
            }

            if ( t.IsGenericTypeDefinition )
            {
                // Generic arguments are matched to the type's parameters in document order of
                // parameters/type elements.
                XmlNodeList nodes = config.SelectNodes( "parameters/type" );
                Type[] args = t.GetGenericArguments( );

                if ( nodes.Count != args.Length )
                {
                    throw new ConfigurationException( Properties.Resources.Msg_InvalidNumberOfGenericArguments );
                }

                Type[] parameters = new Type[nodes.Count];

                for ( int i = 0; i < parameters.Length; i++ )
                {
                    parameters[i] = TypeHelper.FindType( nodes[i].InnerText, true );
                }

                // For example, a two-parameter definition needs two type nodes or the count check
                // above throws.
                t = t.MakeGenericType( parameters );
            }

            // set out variable to default (FALSE)
            needConfiguration = false;

            // check if type has configuration construcotor
            if ( t.GetConstructor( new Type[1] { typeof( XmlNode ) } ) != null )
            {
                // create instance of the object, which can be configured via XmlNode
                o = Activator.CreateInstance( t, config );
            }
            else if ( t.GetConstructor( new Type[0] ) != null )
            {
                // create instance of factory (no args constructor) and sets out variable
                needConfiguration = true;
                // A parameterless instance is returned unconfigured; the caller must configure it
                // when needConfiguration is true.
                o = Activator.CreateInstance( t );
            }

            // check if the instance was created
            if ( o == null )
            {
                // Types having neither an XmlNode nor a parameterless public constructor are
                // rejected.
                throw new ConfigurationException( string.Format( Properties.Resources.Tmp_TypeDoesNotHaveConfigConstructor, t.FullName ) );
            }

            // check if object implements logging state interface
            if ( ( o is Styx.Logging.ILoggingState ) && ( config.Attributes["logging"] != null ) && ( config.Attributes["logging"].Value != "" ) )
            {
                ( (Styx.Logging.ILoggingState) o ).IsLoggingEnabled = (bool) bool.Parse( config.Attributes["logging"].Value );
            }

            // The logging attribute must be "true" or "false" or bool.Parse throws.
            return o;
        }
    }

    #endregion

}
