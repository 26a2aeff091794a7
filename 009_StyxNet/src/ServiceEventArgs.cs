/*
 * Carries one service event: the service, interface and event ids, the serialized arguments, and a
 * serialized return value for the handler to fill in.
 */
using System;
using System.Collections.Generic;

namespace Styx.Net
{
    public class ServiceEventArgs : EventArgs
    {
        private readonly Guid _serviceId;
        private readonly Guid _interfaceId;
        private readonly int _eventId;
        private readonly List<Byte[]> _args;
        /// <summary>
        /// Starts as an empty array and is never null, so readers need no null check.
        /// </summary>
        private Byte[] _return;

        public ServiceEventArgs(Guid serviceId, Guid interfaceId, Int32 eventId, List<Byte[]> args)
        {
            _serviceId = serviceId;
            _interfaceId = interfaceId;
            _eventId = eventId;
            // The list is stored as given, so changes made to it through Args are seen by every
            // holder of it.
            _args = args;
            _return = new Byte[0];
        }

        public Guid ServiceId
        {
            get { return _serviceId; }
        }

        public Guid InterfaceId
        {
            get { return _interfaceId; }
        }

        public Int32 EventId
        {
            get { return _eventId; }
        }

        public List<Byte[]> Args
        {
            get { return _args; }
        }

        public Byte[] Return
        {
            get { return _return; }
            // Null is stored as an empty array.
            set
            {
                _return = value;
                if (_return == null)
                {
                    _return = new Byte[0];
                }
            }
        }
    }
}
