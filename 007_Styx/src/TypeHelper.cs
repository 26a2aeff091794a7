using System;
using System.Collections.Generic;
using System.Reflection;

namespace Styx
{
    /// <summary>
    /// Provides helper methods for working with types.
    /// </summary>
    public static class TypeHelper
    {
        private static Dictionary<string, string> _aliases;
        private static Dictionary<Guid, Type> _guidTypes;
        private static Dictionary<string, Type> _stringTypes;

        static TypeHelper()
        {
            _aliases = new Dictionary<string, string>();
            _guidTypes = new Dictionary<Guid, Type>();
            _stringTypes = new Dictionary<string, Type>();

            // Built-in aliases let configuration name section handlers by short id; registering
            // one of these ids again throws.
            _aliases.Add("types-section", typeof(Configuration.TypesSectionHandler).AssemblyQualifiedName);
            _aliases.Add("paths-section", typeof(Configuration.PathSectionHandler).AssemblyQualifiedName);
            _aliases.Add("assemblies-section", typeof(Configuration.AssemblyLoader).AssemblyQualifiedName);
            _aliases.Add("serialization-section", typeof(Configuration.SerializationSectionHandler).AssemblyQualifiedName);
            _aliases.Add("data-section", typeof(Configuration.DataSectionHandler).AssemblyQualifiedName);
            _aliases.Add("logging-section", typeof(Configuration.LoggingSectionHandler).AssemblyQualifiedName);
            _aliases.Add("service-section", typeof(Configuration.ServiceSectionHandler).AssemblyQualifiedName);
            _aliases.Add("objects-section", typeof(Configuration.ObjectsSectionHandler).AssemblyQualifiedName);
            _aliases.Add("object-reference", typeof(Configuration.ObjectReferenceFactory).AssemblyQualifiedName);
        }

        /// <summary>
        /// Finds type from it's Guid.
        /// </summary>
        /// <param name="typeGuid">Type Guid.</param>
        /// <param name="throwException">Value indicating whether to throw exception when type not found.</param>
        /// <returns>Type or null if not found.</returns>
        public static Type FindType(Guid typeGuid, bool throwException)
        {
            // First try to find it in dictionary
            lock (_guidTypes)
            {
                // Cache lookups and writes are locked, but assembly scanning runs unlocked, so two
                // threads may scan at once; the second write is skipped by the key check.
                if (_guidTypes.ContainsKey(typeGuid))
                    return _guidTypes[typeGuid];
            }
            
            // Search it through all assemblies, but don't load any new
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                // Only assemblies already loaded are scanned; types that fail to load are passed
                // over.
                foreach (Type type in GetLoadableTypes(assembly))
                {
                    if (type.GUID == typeGuid)
                    {
                        lock (_guidTypes)
                        {
                            if(!_guidTypes.ContainsKey(typeGuid))
                                _guidTypes.Add(typeGuid, type);
                        }
                        return type;
                    }
                }
            }

            // When not found, throws only if asked; otherwise returns null, and misses are not
            // cached.
            if (throwException)
            {
                throw new TypeLoadException(String.Format(Properties.Resources.Tmp_CanNotFindSpecifiedType, typeGuid));
            }

            return null;
        }

        /// <summary>
        /// Finds type from it's full name and assembly.
        /// </summary>
        /// <param name="typeName">Full type name.</param>
        /// <param name="throwException">Value indicating whether to throw exception when type not found.</param>
        /// <returns>Type or null if not found.</returns>
        public static Type FindType(string typeName, bool throwException)
        {
            // Resolve alias
            typeName = GetTypeNameByAlias(typeName);

            // First try to find it in dictionary
            lock (_stringTypes)
            {
                if (_stringTypes.ContainsKey(typeName))
                    return _stringTypes[typeName];
            }

            // Search throuhg regular type
            Type type = Type.GetType(typeName, false);
            if (type != null)
                return type;

            // Search through all types in current AppDomain, if type not found on initial search.
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type t in GetLoadableTypes(assembly))
                {
                    // The scan matches the bare full name only, so the first loaded assembly with
                    // that name wins.
                    if (t.FullName == typeName)
                    {
                        lock (_stringTypes)
                        {
                            if (!_stringTypes.ContainsKey(typeName))
                                _stringTypes.Add(typeName, t);
                        }

                        return t;
                    }
                }
            }

            if (throwException)
            {
                throw new TypeLoadException(String.Format(Properties.Resources.Tmp_CanNotFindSpecifiedType, typeName));
            }

            return null;
        }

        private static Type[] GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The types that did load are kept; the others are null.
                return Array.FindAll(ex.Types, t => t != null);
            }
        }

        private static string GetTypeNameByAlias(string alias)
        {
            lock (_aliases)
            {
                if (_aliases.ContainsKey(alias))
                    return _aliases[alias];
            }

            // We assume, that we got real full name, not aliase.
            return alias;
        }

        /// <summary>
        /// Registers type alias.
        /// </summary>
        /// <param name="alias">Alias to register for name.</param>
        /// <param name="typeName">Type full name to be resolved.</param>
        public static void RegisterAlias(string alias, string typeName)
        {
            lock (_aliases)
            {
                // Aliases can't be replaced, including the built-in ones.
                if (_aliases.ContainsKey(alias))
                    throw new ArgumentException(
                        string.Format(Properties.Resources.Tmp_TypeAliasIsAlreadyRegistered, alias, _aliases[alias]),
                        "alias");

                _aliases.Add(alias, typeName);
            }
        }
    }
}
