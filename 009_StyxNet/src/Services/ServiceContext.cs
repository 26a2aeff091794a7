using System;

namespace Styx.Net.Services
{
    /// <summary>
    /// Base for service implementations identified by a fixed service id.
    /// </summary>
    public abstract class ServiceContext
    {
        private readonly Guid _serviceId;
        private Object _lockObject;

        protected ServiceContext(Guid serviceId)
        {
            _serviceId = serviceId;
            _lockObject = null;
        }

        public Guid ServiceId
        {
            get { return _serviceId; }
        }

        /// <summary>
        /// Created lazily on first read; of two threads reading it at the same moment only one
        /// stores its object, so both get the same one.
        /// </summary>
        protected Object LockObject
        {
            get
            {
                if (_lockObject == null)
                {
                    System.Threading.Interlocked.CompareExchange(ref _lockObject, new Object(), null);
                }
                return _lockObject;
            }
        }
    }

    /// <summary>
    /// Lists the interfaces a service class declares it supports.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SupportedInterfacesAttribute : Attribute
    {
        private Type[] _interfaces;

        public SupportedInterfacesAttribute(params Type[] interfaces)
        {
            _interfaces = interfaces;
        }

        public Type[] SupportedInterfaces
        {
            get { return _interfaces; }
        }
    }
}
