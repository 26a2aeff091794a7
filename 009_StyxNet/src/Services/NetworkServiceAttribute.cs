using System;

namespace Styx.Net.Services
{
    /// <summary>
    /// Marks a class as being a network service.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkServiceAttribute : Attribute
    {
        /// <summary>
        /// Defines how an object of the service-accepting class type is created and associated with multiple service requests.
        /// </summary>
        private InstanceType _instanceType;

        /// <summary>
        /// A description of this NetworkService
        /// </summary>
        private string _description;

        public NetworkServiceAttribute()
        {
            // Unless set otherwise, a service defaults to per-session instances with an empty
            // description.
            _instanceType = InstanceType.PerSession;
            _description = "";
        }

        public InstanceType InstanceType { get { return _instanceType; } set { _instanceType = value; } }

        public string Description { get { return _description; } set { _description = value; } }

    }
}
