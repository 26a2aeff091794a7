using System;
using System.Xml;

namespace Styx.Net.Services.Infrastructure
{
    /// <summary>
    /// A reference to an instance of service T, known by T's GUID. An instance given to it is
    /// shared by all sessions; one it creates from the service's configuration is served as
    /// T's [NetworkService] says, and disposed with the reference.
    /// </summary>
    internal sealed class ServiceReference<T> : ObjectReference
    {
        private readonly bool _isInstanceOwned;

        public ServiceReference(T instance)
            : base(instance, typeof(T).GUID, InstanceType.Single)
        {
        }

        public ServiceReference(string config)
            : base(CreateInstance(config), typeof(T).GUID, GetInstanceType())
        {
            _isInstanceOwned = true;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && _isInstanceOwned && ServiceInstance is IDisposable)
            {
                ((IDisposable)ServiceInstance).Dispose();
            }
        }

        /// <summary>
        /// Creates the instance with its configuration node when T takes one.
        /// </summary>
        private static object CreateInstance(string config)
        {
            if (config != null && typeof(T).GetConstructor(new Type[] { typeof(XmlNode) }) != null)
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(config);
                return Activator.CreateInstance(typeof(T), document.DocumentElement);
            }
            return Activator.CreateInstance(typeof(T));
        }

        private static InstanceType GetInstanceType()
        {
            object[] attributes = typeof(T).GetCustomAttributes(typeof(NetworkServiceAttribute), false);
            InstanceType instanceType = attributes.Length > 0 ? ((NetworkServiceAttribute)attributes[0]).InstanceType : InstanceType.PerSession;
            return instanceType == InstanceType.DuplexSingleton ? InstanceType.PerSession : instanceType;
        }
    }
}
