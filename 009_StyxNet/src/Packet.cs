/*
 * Wraps a byte payload and a set of properties keyed by enum values, tagging each instance with a
 * new Guid. The copy constructor, which Clone uses, gives the new packet a fresh Id, its own copy
 * of the payload array and a new dictionary holding the same property values. Static helpers read
 * and write properties through the IPacket interface.
 */
using System;
using System.Collections.Generic;

namespace Styx.Net
{
    
    // Defines a message used in communication with the Service Layer.
    public class Packet : IPacket, ICloneable
    {
        readonly Guid _id;
        readonly Dictionary<Enum, object> _properties;
        byte[] _data;

        public Packet()
            : this(new Dictionary<Enum, object>(), new byte[0])
        { }

        public Packet(byte[] data)
            : this(new Dictionary<Enum, object>(), data)
        { }

        Packet(Dictionary<Enum, object> properties)
            : this(properties, new byte[0])
        { }

        public Packet(Dictionary<Enum, object> properties, byte[] data)
        {
            _id = Guid.NewGuid();
            // The caller's dictionary is stored as is, so later changes to it show through
            // Properties.
            _properties = properties;
            _data = data;
        }

        public Packet(IPacket packet)
        {
            _id = Guid.NewGuid();
            _properties = new Dictionary<Enum, object>();
            // Only the array is copied; property values below are shared by reference.
            _data = (byte[])packet.Data.Clone();

            foreach (KeyValuePair<Enum, object> property in packet.Properties)
                _properties.Add(property.Key, property.Value);
        }

        public object Clone()
        {
            return new Packet(this);
        }

        // Returns the ID of this packet, generated when the packet is created.

        public Guid Id
        {
            get { return _id; }
        }

        public Dictionary<Enum, object> Properties
        {
            get { return _properties; }
        }

        public byte[] Data
        {
            get { return _data; }
            set
            { 
                // Null is stored as an empty array, so readers of Data never get null after a set.
                if (value == null)
                    _data = new byte[0];
                else
                    _data = value;
            }
        }


        public static T GetProperty<T>(IPacket packet, Enum propertyName)
        {
            // Throws KeyNotFoundException for a missing key and InvalidCastException when the
            // stored value is not a T.
            return (T)packet.Properties[propertyName];
        }

        public static void SetProperty<T>(IPacket packet, Enum propertyName, T value)
        {
            packet.Properties[propertyName] = value;
        }
    }
}
