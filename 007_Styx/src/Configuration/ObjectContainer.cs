using System;
using System.Xml;
using System.ComponentModel;
using System.Reflection;

namespace Styx.Configuration
{
	// **********************************************************************
	/// <summary>
	/// Holder for object with lazy loading support. It means that object can be
	/// in configuration stored as XML and is created upon first attempt to access
	/// its value.
	/// </summary>
	/// <remarks>The class allows to keep object parameters in configuration as XML.
	/// Usually it can save up some application start time during configuration
	/// files peocessing. Object which are not lazy are loaded immediatelly.
	/// If it was created as IConfigurable object and requires configuration
	/// via XML document, such object is checked for readiness via 
	/// <see cref="IConfigurable.IsReadyForConfiguration"/> and if is ready, it
	/// is configured via <see cref="IConfigurable.LoadConfiguration(XmlNode)"/>.</remarks>
	internal class ObjectContainer : IDisposable
	{
		// configuration node
		private string _config;
		// name of object
		private readonly string _name;

		// type of object
		private Type		_type;

		// object itself
		private object		_object;

		// flag of need to dispose the object
		private bool		_needDispose;

		// flag of need lazy loading
		private readonly bool _isLazy;

		// flag specifying whether the object was disposed or not
		private volatile bool _isDisposed;

		// ****************************************************************
		/// <summary>
		/// Lock for thread syncronization
		/// </summary>
		/// 
		private object _lock = new object( );

		// ****************************************************************
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="obj">Loaded object.</param>
		/// <param name="name">Name of object holder.</param>
		public ObjectContainer( object obj, string name, bool needDispose )
		{
			// object container is not lazy, so configuration is null
			_config = null;

			// store parameters
			_name		= name;

			// The object is supplied, so the container is never lazy and keeps no XML.
			_object 	= obj;
			_needDispose= needDispose;

			// obj must be non-null; GetType throws otherwise.
			_type		= obj.GetType( );

			// flags of initialized state
			_isLazy		= false;
			_isDisposed	= false;
		}
		// ****************************************************************
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="node">Object configuration.</param>
		/// <param name="createUnlazyObjects">Whether need to create unlazy objects or not</param>
		public ObjectContainer( XmlNode node, bool createUnlazyObjects = true )
		{
			// store parameters
			_config		= node.OuterXml;
			// A generated name stands in when the node has no name attribute.
			_name		= Guid.NewGuid( ).ToString( );

			_object		= null;

			_needDispose 	= true;

			_isDisposed		= false;

			/////////////////////////////////////////
			/// defaults
			///
			_isLazy		= true;
			/////////////////////////////////////////

			// check if defined optional container name
			if ( ( node.Attributes["name"] != null ) && ( node.Attributes["name"].Value != "" ) )
			{
				_name = node.Attributes["name"].Value;
			}

			// check for optional lazy access flag
			if ( ( node.Attributes["lazy"] != null ) && ( node.Attributes["lazy"].Value != "" ) )
			{
				// BooleanConverter throws on text other than a boolean.
				_isLazy = (bool) new BooleanConverter( ).ConvertFrom( node.Attributes["lazy"].Value );
			}

			// get object type
			_type = GetObjectType( node );

			// check if need to create non-lazy object immediatelly
			if ( !_isLazy )
			{
				// When false, a non-lazy object is still created on first Value access from the
				// stored XML.
				if ( createUnlazyObjects )
				{
					// create required object
					_object = CreateObject( _type, node );
				}
			}
		}
		// ****************************************************************
		/// <summary>
		/// Dispose object
		/// </summary>
		/// <exception cref="ObjectDisposedException">Object container is already disposed.</exception>
		/// <remarks>Disposing an object. Disposing means released held resources.</remarks>
		/// 
		public void Dispose( )
		{
			lock ( _lock )
			{
				// check flag of disposed state
				if ( _isDisposed )
				{
					// A second Dispose throws rather than being ignored.
					throw new ObjectDisposedException( _name );
				}

				_isDisposed = true;

				// dispose object if possible
				if ( _needDispose && _object is IDisposable )
				{
					( (IDisposable) _object ).Dispose( );
				}

				// Cleared under the lock, so Value racing with Dispose neither hands out the
				// disposed object nor rebuilds it from XML.
				_object = null;
				_config = null;
			}
		}

		/// <summary>
		/// Name of the object
		/// </summary>
		/// 
		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// Flag which specifies if object is created delayed, upon
		/// first access to value.
		/// </summary>
		/// 
		public bool IsLazy
		{
			get { return _isLazy; }
		}

		/// <summary>
		/// Type of stored value.
		/// </summary>
		/// 
		public Type ValueType
		{
			get
			{
				lock ( _lock )
				{
					// check if object was already created
					if ( _object != null )
					{
						return _object.GetType( );
					}
				}

				// Before creation this is the configured type, which may be a factory rather than
				// the produced type.
				return _type;
			}
		}

		/// <summary>
		/// Gets stored value.
		/// </summary>
		/// <remarks>
		/// The property uses factory approach to create
		/// the specified object instance. Factory responsible
		/// for creating objects, initialization and mantaining
		/// sigleton objects.
		/// Some objects do not required configuration
		/// via XML document, for example, a mail sender object.
		/// But others, for example, a database connection object,
		/// have to be configured in some way to be able to operate.
		/// Objects are checked if they support <see cref="IConfigurable"/>
		/// interface. If so, the created instance further checked
		/// for readiness via <see cref="IConfigurable.IsReadyForConfiguration"/> property
		/// access. If the object has been created with support of configuration
		/// but is not ready for configuration yet, it is configured immediatelly via
		/// <see cref="IConfigurable.LoadConfiguration"/> method.
		/// </remarks>
		/// 
		public object Value
		{
			get
			{
				lock ( _lock )
				{
					if ( _isDisposed )
					{
						throw new ObjectDisposedException( _name );
					}

					// check if object was already created
					if ( _object != null )
					{
						return _object;
					}

					XmlDocument cfg = new XmlDocument( );
					// The XML is reparsed from the stored string because only OuterXml is kept.
					cfg.LoadXml( _config );

					// create object
					_object = CreateObject( _type, cfg.DocumentElement, CallbackHandler );
					// reset configuration string to reset memory consumed by it
					_config = null;

					// return created object
					return _object;
				}
			}
		}

		// ****************************************************************
		/// <summary>
		/// Callback handler.
		/// </summary>
		/// <param name="sender">Sender object.</param>
		/// <param name="args">Arguments.</param>
		private void CallbackHandler( object sender, EventArgs args )
		{
			// Lets CreateObject publish the instance before configuration runs, so reentrant Value
			// calls during LoadConfiguration get it instead of recursing.
			_object = sender;
		}

		/// <summary>
		/// Helper function to read from XmlNode object type.
		/// </summary>
		/// <param name="node">Container element XML node.</param>
		internal static Type GetObjectType( XmlNode node )
		{
			Type objectType = null;

			// the object type can be specified either via type or factory attribute of
			// the node. at least one of these attributes must present to specify what
			// object to create
			if ( ( ( node.Attributes["type"] != null ) && ( node.Attributes["type"].Value != "" ) ) &&
				 ( ( node.Attributes["factory"] != null ) && ( node.Attributes["factory"].Value != "" ) ) )
			{
				throw new ConfigurationException( string.Format( Properties.Resources.Tmp_XmlNodeCanNotHaveBothAttributes, "type", "factory" ) );
			}

			// try to retrieve the object or factory type. type is handled first and then factory.
			// there is no difference betweeen which one is created actually.
			if ( ( node.Attributes["type"] != null ) && ( node.Attributes["type"].Value != "" ) )
			{
				objectType = TypeHelper.FindType( node.Attributes["type"].Value, true );
			}
			else if ( ( node.Attributes["factory"] != null ) && ( node.Attributes["factory"].Value != "" ) )
			{
				objectType = TypeHelper.FindType( node.Attributes["factory"].Value, true );
			}
			else
			{
				throw new ConfigurationException( string.Format( Properties.Resources.Tmp_XmlNodeDoesNotHaveAnyOfTwoAttributes, "type", "factory" ) );
			}

			// Generic arguments come from parameters/type elements in document order and must
			// match the parameter count.
			if ( objectType.IsGenericTypeDefinition )
			{
				XmlNodeList nodes = node.SelectNodes( "parameters/type" );
				Type[] args = objectType.GetGenericArguments( );

				if ( nodes.Count != args.Length )
				{
					throw new ConfigurationException( Properties.Resources.Msg_InvalidNumberOfGenericArguments );
				}

				Type[] parameters = new Type[nodes.Count];

				for ( int i = 0; i < parameters.Length; i++ )
				{
					parameters[i] = TypeHelper.FindType( nodes[i].InnerText, true );
				}

				objectType = objectType.MakeGenericType( parameters );
			}

			return objectType;
		}

		// ****************************************************************
		/// <summary>
		/// Helper function to create object based upon provided type.
		/// </summary>
		internal static object CreateObject( Type type, XmlNode node,
			EventHandler callback = null )
		{
			object o = null;

			// flag of configurable instance
			bool configurable = false;

			// check if type has configuration construcotor
			if ( type.GetConstructor( new Type[1] { typeof( XmlNode ) } ) != null )
			{
				// create instance of the object, which can be configured via XmlNode
				o = Activator.CreateInstance( type, node );
			}
			else if ( type.GetConstructor( new Type[0] ) != null )
			{
				// mark object as configurable
				configurable = true;
				// create instance of factory (no args constructor)
				o = Activator.CreateInstance( type );
			}

			// check that the instance created actually
			if ( o == null )
			{
				throw new ConfigurationException(
					string.Format( Properties.Resources.Tmp_TypeDoesNotHaveConfigConstructor, type.FullName ) );
			}

			// check if object implements logging state interface
			if ( ( o is Logging.ILoggingState ) && ( node.Attributes["logging"] != null ) && ( node.Attributes["logging"].Value != "" ) )
			{
				( (Logging.ILoggingState) o ).IsLoggingEnabled = (bool) bool.Parse( node.Attributes["logging"].Value );
			}

			// call callback if object is not to be processed by a factory
			if ( node.Attributes["factory"] == null || !( o is IFactory<object, XmlNode> ) )
			{
				// For a factory the callback is skipped because the factory is not the final
				// object.
				if ( callback != null )
				{
					callback( o, EventArgs.Empty );
				}
			}

			// configure object is it is configurable
			if ( configurable && o is IConfigurable )
			{
				IConfigurable cfg = o as IConfigurable;

				// Only objects built through the parameterless constructor and reporting ready are
				// configured from the node.
				if ( cfg.IsReadyForConfiguration )
				{
					cfg.LoadConfiguration( node );
				}
			}

			// check if need use factory for creation of the required object
			if ( ( node.Attributes["factory"] != null ) && ( o is IFactory<object, XmlNode> ) )
			{
				// The factory itself is disposed after Create, so only the produced object is
				// kept.
				object n = ( (IFactory<object, XmlNode>) o ).Create( node );

				// dispose factory if object is also supports it
				if ( o is IDisposable )
				{
					( (IDisposable) o ).Dispose( );
				}

				o = n;
			}

			return o;
		}
	}
}
