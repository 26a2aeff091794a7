/*
 * Represents one log record, both as an entry queued by the database log provider and as a row
 * read back from storage. It can be filled from the first row of a data result, with the category
 * and severity columns read as integers and cast to the enums. It can also be written to or read
 * from a stream in a fixed field order. IsLocked is runtime state that the provider's workers use
 * to claim an entry; the stream carries it, but LogController does not pass it to the database.
 */
using System;
using System.Collections.Generic;

using Styx.Data;
using System.IO;

namespace Styx.Logging
{
    #region Log data structure
    /// <summary>
    /// 1 line for log table
    /// </summary>
    internal sealed class LogInfo : IObjectTransformation, ISerializable
    {
        #region Fields
        private Int64? _id;
        private DateTime _timeTrace;
        private string _component;
        private Category _category;
        private Severity _severity;
        private string _message;
        private string _stackTrace;
        private string _extendedInfo;
        private int? _threadId;
        /// <summary>
        /// A DbLogProvider worker sets this while it writes the entry so that other workers skip
        /// it; it is read and changed under the provider's queue lock.
        /// </summary>
        private bool _isLocked;

        public Int64? Id { get { return _id; } }
        /// <summary>
        /// Time trace.
        /// </summary>
        public DateTime TimeTrace
        {
            get { return _timeTrace; }
            set { _timeTrace = value; }
        }
        /// <summary>
        /// Name of component where log record was created
        /// </summary>
        public string Component
        {
            get { return _component; }
            // The setters turn null into an empty string, but the full constructor assigns fields
            // directly, so Component, Message, StackTrace and ExtendedInfo can still be null when
            // set that way.
            set
            {
                if (value == null)
                    _component = String.Empty;
                else
                    _component = value;
            }
        }
        /// <summary>
        /// Application log category
        /// </summary>
        public Category Category
        {
            get { return _category; }
            set
            {
                if (value != _category)
                    _category = value;
            }
        }
        /// <summary>
        /// Application severity
        /// </summary>
        public Severity Severity
        {
            get { return _severity; }
            set
            {
                if (value != _severity)
                    _severity = value;
            }
        }
        /// <summary>
        /// Log message
        /// </summary>
        public string Message
        {
            get { return _message; }
            set
            {
                if (value == null)
                    _message = String.Empty;
                else
                    _message = value;
            }
        }
        /// <summary>
        /// Standart StackTrace info
        /// </summary>
        public string StackTrace
        {
            get { return _stackTrace; }
            set
            {
                if (value == null)
                    _stackTrace = String.Empty;
                else
                    _stackTrace = value;
            }
        }
        /// <summary>
        /// Extended log info
        /// </summary>
        public string ExtendedInfo
        {
            get { return _extendedInfo; }
            set
            {
                if (value == null)
                    _extendedInfo = String.Empty;
                else
                    _extendedInfo = value;
            }
        }
        public int? ThreadId
        {
            get { return _threadId; }
            set { _threadId = value; }
        }
        public bool IsLocked
        {
            get { return _isLocked; }
            set { _isLocked = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with no id, DateTime.MinValue, Category.Unspecified, Severity.None, empty
        /// strings, no thread id and the entry unclaimed.
        /// </summary>
        public LogInfo()
        {
            _id = null;
            _timeTrace = DateTime.MinValue;
            _component = String.Empty;
            _category = Category.Unspecified;
            _severity = Severity.None;
            _message = String.Empty;
            _extendedInfo = String.Empty;
            _stackTrace = String.Empty;
            _threadId = null;
            _isLocked = false;
        }
        /// <summary>
        /// Here stackTrace comes before extendedInfo, while DbLogProvider.Write takes extendedInfo
        /// first and swaps the two when it calls this constructor.
        /// </summary>
        public LogInfo(DateTime timeTrace, string component, Category category, Severity severity,
            string message, string stackTrace, string extendedInfo, int? threadId)
        {
            _id = null;
            _timeTrace = timeTrace;
            _component = component;
            _category = category;
            _severity = severity;
            _message = message;
            _stackTrace = stackTrace;
            _extendedInfo = extendedInfo;
            _threadId = threadId;
            _isLocked = false;
        }
        #endregion

        #region IObjectTransformation Members
        public bool ObjectFrom(List<Dictionary<String, object>> data)
        {
            // Only data[0] is mapped; a null or empty list throws rather than returning false.
            if (data == null ||
                data.Count <= 0)
                throw new Exception("Unknown error. Data container is empty.");

            _id = (Int64?)TypeTransformation.
                ChecksDbNull(data[0], "Id", typeof(long));            
            _timeTrace = (DateTime)TypeTransformation.
                ChecksDbNull(data[0], "TimeTrace", typeof(DateTime));
            _component = (string)TypeTransformation.
                ChecksDbNull(data[0], "Component", typeof(string));
            // CategoryId and SeverityId are read as ints and cast to the enums, so a stored number
            // with no matching member still produces an enum value.
            _category = (Category)TypeTransformation.
                ChecksDbNull(data[0], "CategoryId", typeof(int));
            _severity = (Severity)TypeTransformation.
                ChecksDbNull(data[0], "SeverityId", typeof(int));
            _message = (string)TypeTransformation.
                ChecksDbNull(data[0], "Message", typeof(string));
            _extendedInfo = (string)TypeTransformation.
                ChecksDbNull(data[0], "ExtendedInfo", typeof(string));
            _stackTrace = (string)TypeTransformation.
                ChecksDbNull(data[0], "StackTrace", typeof(string));
            _threadId = (int?)TypeTransformation.
                ChecksDbNull ( data[0], "ThreadId", typeof ( int ) );
            
            return true;
        }
        #endregion

        #region ISerializable Members

        /// <summary>
        /// Must read exactly the order ToStream writes: id, time, component, category, severity,
        /// message, extended info, stack trace, thread id, lock flag. Here extended info comes
        /// before stack trace, unlike in the constructor.
        /// </summary>
        public void FromStream ( Stream stream )
        {
            _id = Serialize.ValueFromStream<Int64?> ( stream );
            _timeTrace = Serialize.ValueFromStream<DateTime> ( stream );
            _component = Serialize.ValueFromStream<string> ( stream );
            _category = (Category)Serialize.ValueFromStream<int> ( stream );
            _severity = (Severity)Serialize.ValueFromStream<int> ( stream );
            _message = Serialize.ValueFromStream<string> ( stream );
            _extendedInfo = Serialize.ValueFromStream<string> ( stream );
            _stackTrace = Serialize.ValueFromStream<string> ( stream );
            _threadId = Serialize.ValueFromStream<Int32?> ( stream );
            _isLocked = Serialize.ValueFromStream<bool> ( stream );
        }

        public void ToStream ( Stream stream )
        {
            Serialize.ValueToStream<Int64?> ( stream, _id );
            Serialize.ValueToStream<DateTime> ( stream, _timeTrace );
            Serialize.ValueToStream<string> ( stream, _component );
            // Enums are written as their int values and cast back to the enums in FromStream.
            Serialize.ValueToStream<int> ( stream, (int)_category );
            Serialize.ValueToStream<int> ( stream, (int)_severity );
            Serialize.ValueToStream<string> ( stream, _message );
            Serialize.ValueToStream<string> ( stream, _extendedInfo );
            Serialize.ValueToStream<string> ( stream, _stackTrace );
            Serialize.ValueToStream<Int32?> ( stream, _threadId );
            // The lock flag is written too, so an entry read back from a stream keeps the IsLocked
            // value it had when written.
            Serialize.ValueToStream<bool> ( stream, _isLocked );
        }

        #endregion
    }
    #endregion
}
