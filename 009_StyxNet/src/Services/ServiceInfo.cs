using System;
using System.Collections.Generic;
using System.Reflection;
using Styx.Configuration;
using Styx.Net.Properties;
using System.Xml;

namespace Styx.Net.Services {
    /// <summary>Stores information about service type.</summary>
    /// <remarks>Used for registration of services in <see cref="ServiceManager"/>.</remarks>
    public sealed class ServiceInfo {

        /// <summary>
        /// Service instance.
        /// </summary>
        private object _instance;

        /// <summary>
        /// Service type.
        /// </summary>
        private Type _serviceType;

        /// <summary>
        /// Instance type.
        /// </summary>
        private InstanceType _instanceType;

        /// <summary>
        /// Interfaces to which clients can request instances of service.
        /// </summary>
        private List<Type> _supportedInterfaces;

        /// <summary>
        /// Interfaces to which clients can request instances of service via configuration.
        /// </summary>
        private List<Type> _availableInterfaces;

        /// <summary>
        /// Service configuration.
        /// </summary>
        private string _config;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="serviceType">
        /// The type of service.
        /// </param>
        /// <param name="config">
        /// Service configuration.
        /// </param>
        /// <param name="availableInterfaces">
        /// Available interfaces.
        /// </param>
        /// <exception cref="ArgumentException">
        /// If <paramref name="availableInterfaces"/> contains one of not supported interfaces (not from <see cref="SupportedInterfacesAttribute"/> and not <see cref="NetworkAccessibleAttribute"/> supported).
        /// </exception>
        public ServiceInfo(Type serviceType, string config, params Type[] availableInterfaces) {
            // This constructor never sets an instance, so InstanceType comes only from the
            // attribute or the PerSession default.
            _serviceType = serviceType;
            // Default instance type.
            _instanceType = InstanceType.PerSession;
            // No instance.
            _instance = null;

            // Checks whether service has defined instance type.
            object[] attributes = _serviceType.GetCustomAttributes(typeof(NetworkServiceAttribute), false);
            // Only the first NetworkServiceAttribute is read; inherited attributes are ignored
            // because inherit is false.
            if (attributes != null && attributes.Length > 0) {
                _instanceType = ((NetworkServiceAttribute)attributes[0]).InstanceType;
            }

            // Service configuration.
            _config = config;

            // Supported interfaces.
            _supportedInterfaces = new List<Type>();
            // Available interfaces.
            _availableInterfaces = new List<Type>();

            /*
             * Gets supported interfaces either from SupportedInterfacesAttribute or from interfaces with NetworkAccessibleAttribute.
             */
            Type tmpType = _serviceType.GetInterface("Styx.Net.Services.IServiceInterfaceProvider");

            // Checks whether SupportedInterfacesAttribute is applied to service type or not.
            attributes = _serviceType.GetCustomAttributes(typeof(SupportedInterfacesAttribute), false);
            // The explicit SupportedInterfaces list is used only when the type also implements
            // IServiceInterfaceProvider. If either is missing, the code falls back to scanning for
            // NetworkAccessible interfaces.
            if (tmpType != null && attributes != null && attributes.Length > 0) {
                _supportedInterfaces.AddRange(((SupportedInterfacesAttribute)attributes[0]).SupportedInterfaces);
            } else {
                // Checks which of the implemented interfaces have NetworkAccessibleAttribute.
                foreach (Type t in _serviceType.GetInterfaces()) {
                    // GetInterfaces includes inherited interfaces, but the attribute must be
                    // declared on the interface itself.
                    attributes = t.GetCustomAttributes(typeof(NetworkAccessibleAttribute), false);
                    if (attributes != null && attributes.Length > 0) {
                        // Adds interface to supported list.
                        _supportedInterfaces.Add(t);
                    }
                }
            }

            /*
             * Checking validity of available interfaces, which were provided.
             */
            foreach (Type t in availableInterfaces) {
                // Checks whether interface is supported by service.
                if (!_supportedInterfaces.Contains(t)) {
                    // An unsupported interface aborts construction. An empty availableInterfaces
                    // array leaves the available list empty.
                    throw new ArgumentException(Resources.Msg_ServiceDoesNotSupportInterface);
                }
                // Avoiding duplicates.
                if (!_availableInterfaces.Contains(t)) {
                    // Duplicates in the argument are dropped silently and do not raise an error.
                    _availableInterfaces.Add(t);
                }
            }
        }

        /// <summary>Creates new instance of <see cref="ServiceInfo"/> object from configuration XML node.</summary>
        /// <param name="config">
        ///     XML configuration node, which contains service configuration. 
        /// </param>
        /// <exception cref="ConfigurationException">
        /// 1) In case when service type is missing.
        /// 2) In case when available interfaces contains unsupported types.
        /// </exception>
        public ServiceInfo(XmlNode config) {

            // _instanceType is not set before these branches, so it stays at the enum default
            // unless the type attribute or the "object" branch assigns it.
            object[] attributes = null;

            // Supported interfaces.
            _supportedInterfaces = new List<Type>();
            // Available interfaces.
            _availableInterfaces = new List<Type>();

            /*
             * Service type.
             * Should be defined by "type" or "object" attributes.
             */

            // Gets service type.
            // May be null
            if (config.Attributes["type"] != null && !String.IsNullOrEmpty(config.Attributes["type"].Value)) {
                // FindType is called with true and an unresolved name is not checked for null
                // here.
                _serviceType = TypeHelper.FindType(config.Attributes["type"].Value, true);

                // Defines by service type instance type.
                attributes = _serviceType.GetCustomAttributes(typeof(NetworkServiceAttribute), false);
                // Only the NetworkServiceAttribute on the service type sets the instance type
                // here; without it the field keeps the enum default.
                if (attributes != null && attributes.Length > 0) {
                    _instanceType = ((NetworkServiceAttribute)attributes[0]).InstanceType;
                }
            }

            // Gets service instance and service type from the instance.
            // May be null
            if (config.Attributes["object"] != null && !String.IsNullOrEmpty(config.Attributes["object"].Value)) {
                // Tries to find object.
                _instance = ObjectManager.GetObject(config.Attributes["object"].Value);
                // If object was found.
                if (_instance != null) {
                    // Defines service type by the object.
                    _serviceType = _instance.GetType();
                }
                // Gets instance type.
                _instanceType = InstanceType.Single;
            }

            // Checking whether type of service defined.
            if (_serviceType == null) {
                // Both "type" and "object" may be present; "object" then wins, replacing the
                // service type with the instance's runtime type. This error fires only when
                // neither attribute yields a type, including when the named object is not found
                // and "type" is absent.
                throw new ConfigurationException(Resources.Msg_NetworkServiceIsNotDefined);
            }

            // The configuration is set to null first, so it stays null unless a "config" child is
            // found below.
            _config = null;

            /*
             * Supported interfaces.
             * SupportedInterfacesAttribute
             * NetworkAccessibleAttribute
             */
            Type tmpType = _serviceType.GetInterface("Styx.Net.Services.IServiceInterfaceProvider");

            // Supported interfaces.
            attributes = _serviceType.GetCustomAttributes(typeof(SupportedInterfacesAttribute), false);
            // Same selection rule as the code-based constructor, so services behave alike
            // whichever way they are registered.
            if (tmpType != null && attributes != null && attributes.Length > 0) {
                _supportedInterfaces.AddRange(((SupportedInterfacesAttribute)attributes[0]).SupportedInterfaces);
            } else {
                // GetInterfaces includes inherited interfaces, but the attribute must be declared
                // on the interface itself.
                foreach (Type t in _serviceType.GetInterfaces()) {
                    attributes = t.GetCustomAttributes(typeof(NetworkAccessibleAttribute), false);
                    // Only interfaces marked with NetworkAccessibleAttribute are added to the
                    // supported list.
                    if (attributes != null && attributes.Length > 0) {
                        // Interface has NetworkAccessibleAttribute attribute === adding it.
                        _supportedInterfaces.Add(t);
                    }
                }
            }

            /*
             * Available interfaces.
             */
            XmlNodeList interfaces = config.SelectNodes("interfaces/interface");
            // Processing interfaces.
            foreach (XmlNode interfaceNode in interfaces) {
                // Each "interface" node must carry a "type" attribute; if it is absent, the
                // indexer returns null before FindType is reached.
                tmpType = TypeHelper.FindType(interfaceNode.Attributes["type"].Value, true);
                // Checks whether the service supports the interface.
                if (!_supportedInterfaces.Contains(tmpType)) {
                    // The message gives both full names, for example the service type and the
                    // interface that was rejected.
                    throw new ConfigurationException(String.Format(Resources.Tmp_ServiceDoesntSupportInterface, _serviceType.FullName, tmpType.FullName));
                }
                // Avoiding duplicates.
                if (!_availableInterfaces.Contains(tmpType)) {
                    // Repeated interface nodes are kept once, in the order they first appear.
                    _availableInterfaces.Add(tmpType);
                }
            }

            /*
             * Service configuration.
             */

            // Gets service config.
            // May be null.
            XmlNode configNode = config.SelectSingleNode("config");
            if (configNode != null) {
                // The whole element, tags included, is stored as text; only the first "config"
                // child is used.
                _config = configNode.OuterXml;
            }
        }

        /// <summary>
        /// Service type identifier (guid).
        /// </summary>
        public Guid ServiceId {
            // This is Type.GUID, which comes from a GuidAttribute if present and is generated
            // otherwise, so service ids stay stable only when the type declares one.
            get {
                return _serviceType.GUID;
            }
        }

        /// <summary>
        /// Service type.
        /// </summary>
        /// <value>Type of service which are registered (something like TestService).</value>
        public Type ServiceType {
            get {
                return _serviceType;
            }
        }

        /// <summary>
        /// Instance type of service.
        /// </summary>
        public InstanceType InstanceType {
            // A resolved object always forces Single, even if the stored instance type differs.
            get {
                // If object was defined - instance type is Single.
                if (_instance != null) {
                    return InstanceType.Single;
                }
                // With no object, the value comes from the attribute, or PerSession for the
                // code-based constructor.
                return _instanceType;
            }
        }

        /// <summary>
        /// Service instance.
        /// </summary>
        /// <remarks>
        /// <b>null</b> if object wasn't defined.
        /// </remarks>
        public object ServiceInstance {
            // The object is non-null only when the XML "object" attribute resolved to an existing
            // object.
            get {
                return _instance;
            }
        }

        /// <summary>
        /// Supported interfaces (from <see cref="SupportedInterfacesAttribute"/> attribute or interfaces with <see cref="NetworkAccessibleAttribute"/>).
        /// </summary>
        public List<Type> SupportedInterfaces {
            // The live list is returned, so callers that modify it change the registration.
            get {
                return _supportedInterfaces;
            }
        }

        /// <summary>
        /// Available interfaces to which clients can request instances of service via configuration.
        /// </summary>
        /// <remarks>
        /// This is not defined with any attributes (for example <see cref="NetworkAccessibleAttribute"/>) and is defined only via services configuration.
        /// </remarks>
        public List<Type> AvailableInterfaces {
            // The live list is returned; it holds no duplicates and is always a subset of
            // SupportedInterfaces at construction.
            get {
                return _availableInterfaces;
            }
        }

        /// <summary>
        /// Configuration of service.
        /// </summary>
        public string Config {
            // Holds the outer XML of the "config" node, the string passed to the code-based
            // constructor, or null.
            get {
                return _config;
            }
        }

    }
}
