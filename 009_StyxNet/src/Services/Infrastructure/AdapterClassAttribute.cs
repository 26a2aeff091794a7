/*
 * Marks a class with the service Type it belongs to; only one is allowed per class, and derived
 * classes inherit it.
 */
using System;

namespace Styx.Net.Services.Infrastructure
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class AdapterClassAttribute : Attribute
    {
        private readonly Type _serviceType;

        public AdapterClassAttribute(Type serviceType)
        {
            _serviceType = serviceType;
        }

        public Type ServiceType
        {
            get { return _serviceType; }
        }
    }
}
