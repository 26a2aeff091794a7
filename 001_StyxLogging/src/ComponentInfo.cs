/*
 * Holds one component row (id, name and an enabled flag). The row can be loaded from a data
 * result, written to and read from a stream, and compared against a name, an id or another
 * instance. A new instance starts with no id, an empty name and Enabled set to true.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Styx.Data;

namespace Styx.Logging
{
    internal class ComponentInfo : IObjectTransformation, ISerializable
    {
        private Int64? _id;
        private string _name;
        private bool _enabled;

        #region Fields
        public Int64? Id { get { return _id; } }
        public string Name
        {
            get { return _name; }
            set
            {
                if (value == null)
                    _name = String.Empty;
                else
                    _name = value;
            }
        }
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        #endregion

        #region Constructors
        public ComponentInfo()
        {
            _id = null;
            _name = String.Empty;
            _enabled = true;
        }
        #endregion

        /// <summary>
        /// Matching by id needs a boxed Int64. Enabled is never part of equality, so two instances
        /// that differ only in that flag are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is string)
                return (_name == (String)obj);
            else if (obj is Int64)
                return (_id == (Int64)obj);
            else if (obj is ComponentInfo)
                return (((ComponentInfo)obj)._id == _id &&
            ((ComponentInfo)obj)._name == _name);
            else
                return false;
        }

        /// <summary>
        /// The hash uses the name only, which stays consistent with Equals because equal instances
        /// share the same name.
        /// </summary>
        public override int GetHashCode()
        {
            if (_name == null)
                return base.GetHashCode();
            else
                return _name.GetHashCode();
        }

        #region IObjectTransformation Members
        public bool ObjectFrom(List<Dictionary<String, object>> data)
        {
            // Only data[0] is used; a null or empty list throws rather than returning false.
            if (data == null || data.Count <= 0)
                throw new Exception("Unknown error. Data container is empty.");

            _id = (Int64?)TypeTransformation.
                ChecksDbNull(data[0], "Id", typeof(Int64));

            _name = (string)TypeTransformation.
                ChecksDbNull(data[0], "Name", typeof(String));

            // Enabled comes from the row's Enabled column and replaces the constructor's default
            // of true.
            _enabled = (bool)TypeTransformation.
                ChecksDbNull(data[0], "Enabled", typeof(bool));

            return true;
        }
        
        #endregion
        #region ISerializable Members

        public void FromStream(Stream stream)
        {
            // The read order must mirror ToStream: id, name, enabled. Changing one side alone
            // misaligns every later value in the stream.
            _id = Serialize.ValueFromStream<Int64?>(stream);
            _name = Serialize.ValueFromStream<string>(stream);
            _enabled = Serialize.ValueFromStream<bool>(stream);
        }

        public void ToStream(Stream stream)
        {
            Serialize.ValueToStream<Int64?>(stream, _id);
            Serialize.ValueToStream<string>(stream, _name);
            Serialize.ValueToStream<bool>(stream, _enabled);
        }

        #endregion

    }
}
