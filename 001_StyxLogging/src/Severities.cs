/*
 * Reads and writes log severity rows through an IDataProvider by calling named stored procedures,
 * and maps returned rows to SeverityInfo. Each Severity value is stored with its enum integer as
 * id and its member name as name. SeverityInfo can be compared back against a Severity, a name, a
 * boxed Int64 id or another SeverityInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Styx.Data;

namespace Styx.Logging
{
    internal sealed class SeverityController
    {
        public static List<SeverityInfo> GetSeverities(IDataProvider dataProvider)
        {
            // LogSeverity_GetSeverities takes no parameters; each row becomes one SeverityInfo
            // through ObjectFrom.
            return ObjectTransformation.
                FillCollection<SeverityInfo>(dataProvider.
                GetDataReader("LogSeverity_GetSeverities", null)                
                );
        }

        public static void AddSeverity(IDataProvider dataProvider, Severity severity)
        {
            // Adding and updating share the LogSeverity_UpdateSeverity procedure.
            UpdateSeverity(dataProvider, severity);
        }
        public static void UpdateSeverity(IDataProvider dataProvider, Severity severity)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // For example, an enum member with value 2 sends @Id 2 and @Name equal to that
            // member's name.
            param.Add("@Id", (int)severity);
            param.Add("@Name", severity.ToString());

            dataProvider.Execute("LogSeverity_UpdateSeverity", param);
        }

        /// <summary>
        /// Deletes by a raw integer id, so the value passed does not have to be a Severity member.
        /// </summary>
        public static void Delete(IDataProvider dataProvider, Int32 id)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("@Id", id);

            dataProvider.Execute("LogSeverity_Delete", param);
        }
    }

    internal sealed class SeverityInfo : IObjectTransformation
    {
        private Int64? _id;
        private string _name;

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
        #endregion

        #region Constructors
        public SeverityInfo()
        {
            _id = null;
            _name = String.Empty;
        }
        #endregion

        /// <summary>
        /// A Severity compares by name only. A boxed int does not match the Int64 branch, so
        /// Equals(2) is false even when Id is 2.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Severity)
            {
                return (_name == ((Severity)obj).ToString());
            }
            else if (obj is string)
                return (_name == (String)obj);
            else if (obj is Int64)
                return (_id == (Int64)obj);
            else if (obj is SeverityInfo)
                return (((SeverityInfo)obj)._id == _id &&
                    ((SeverityInfo)obj)._name == _name);
            else
                return false;
        }

        /// <summary>
        /// The name-only hash stays consistent with Equals, since equal SeverityInfo instances have
        /// the same name.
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
            // Only data[0] is read; null or empty input throws rather than returning false.
            if (data == null || data.Count <= 0)
                throw new Exception("Unknown error. Data container is empty.");

            _id = (Int64?)TypeTransformation.
                ChecksDbNull(data[0], "Id", typeof(Int64));

            _name = (string)TypeTransformation.
                ChecksDbNull(data[0], "Name", typeof(String));

            return true;
        } 
        #endregion
        #region ISerializable Members

        /// <summary>
        /// Reads id then name, the order ToStream writes them, so both methods must change
        /// together.
        /// </summary>
        public void FromStream(Stream stream)
        {
            _id = Serialize.ValueFromStream<Int64?>(stream);
            _name = Serialize.ValueFromStream<string>(stream);
        }

        public void ToStream(Stream stream)
        {
            Serialize.ValueToStream<Int64?>(stream, _id);
            Serialize.ValueToStream<string>(stream, _name);
        }

        #endregion
        
    }
}
