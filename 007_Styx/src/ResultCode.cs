using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;

namespace Styx
{
    /// <summary>
    /// Marks a static class whose static ResultCode fields define result codes. The class needs a
    /// [Guid], which becomes the class id of its codes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ResultsClassAttribute : Attribute
    {
    }

    /// <summary>
    /// Names the resource file holding the texts of a results class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ResourceFileAttribute : Attribute
    {
        private readonly string _baseName;

        public ResourceFileAttribute(string baseName)
        {
            _baseName = baseName;
        }

        public string BaseName
        {
            get { return _baseName; }
        }
    }

    /// <summary>
    /// Names the resource key of a result code's text.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
    public sealed class ResultCodeMessageAttribute : Attribute
    {
        private readonly string _key;

        public ResultCodeMessageAttribute(string key)
        {
            _key = key;
        }

        public string Key
        {
            get { return _key; }
        }
    }

    /// <summary>
    /// Result of an operation: the id of its results class and a code whose highest bit marks a
    /// failure.
    /// </summary>
    public struct ResultCode : ISerializable, IEquatable<ResultCode>
    {
        private const uint FailureBit = 0x80000000;

        private Guid _resultsClass;
        private uint _code;

        public ResultCode(uint code)
            : this(Guid.Empty, code)
        {
        }

        public ResultCode(Guid resultsClassGuid, uint code)
        {
            _resultsClass = resultsClassGuid;
            _code = code;
        }

        /// <summary>
        /// Makes a failure code of the results class whose static initializer calls it.
        /// </summary>
        /// <param name="code">Number of the code within its class.</param>
        public static ResultCode ErrorCode(int code)
        {
            if (code < 0)
                throw new ArgumentOutOfRangeException("code", Properties.Resources.Msg_ResultCodeOutOfRange);

            Type resultsClass = new StackFrame(1, false).GetMethod().DeclaringType;

            if (resultsClass == null || !resultsClass.IsDefined(typeof(ResultsClassAttribute), false) ||
                !resultsClass.IsDefined(typeof(GuidAttribute), false))
                throw new InvalidOperationException(Properties.Resources.Msg_InvalidResultsClass);

            return new ResultCode(resultsClass.GUID, FailureBit | (uint)code);
        }

        public bool IsFailed
        {
            get { return (_code & FailureBit) != 0; }
        }

        /// <summary>
        /// Gets the text of the code from the resources of its results class.
        /// </summary>
        public string Message
        {
            get
            {
                Type resultsClass = _resultsClass == Guid.Empty ? null : TypeHelper.FindType(_resultsClass, false);

                if (resultsClass != null)
                {
                    ResourceFileAttribute file = (ResourceFileAttribute)Attribute.GetCustomAttribute(resultsClass, typeof(ResourceFileAttribute));

                    foreach (FieldInfo field in resultsClass.GetFields(BindingFlags.Public | BindingFlags.Static))
                    {
                        ResultCodeMessageAttribute key = (ResultCodeMessageAttribute)Attribute.GetCustomAttribute(field, typeof(ResultCodeMessageAttribute));

                        if (file != null && key != null && field.FieldType == typeof(ResultCode) && Equals(field.GetValue(null)))
                            return new ResourceManager(file.BaseName, resultsClass.Assembly).GetString(key.Key) ?? key.Key;
                    }
                }

                return Properties.Resources.Tmp_ResultCodeDefaultMessage;
            }
        }

        public bool Equals(ResultCode other)
        {
            return _resultsClass == other._resultsClass && _code == other._code;
        }

        public override bool Equals(object obj)
        {
            return obj is ResultCode && Equals((ResultCode)obj);
        }

        public override int GetHashCode()
        {
            return _resultsClass.GetHashCode() ^ (int)_code;
        }

        public static bool operator ==(ResultCode left, ResultCode right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ResultCode left, ResultCode right)
        {
            return !left.Equals(right);
        }

        #region ISerializable Members

        public void ToStream(Stream stream)
        {
            Serialize.ValueToStream<Guid>(stream, _resultsClass);
            Serialize.ValueToStream<uint>(stream, _code);
        }

        public void FromStream(Stream stream)
        {
            _resultsClass = Serialize.ValueFromStream<Guid>(stream);
            _code = Serialize.ValueFromStream<uint>(stream);
        }

        #endregion
    }

    /// <summary>
    /// Raised for a failed result code; the message is the code's text.
    /// </summary>
    public class ResultCodeException : Exception
    {
        private readonly ResultCode _resultCode;
        private readonly string _stackTrace;

        public ResultCodeException(ResultCode resultCode)
            : this(resultCode, null)
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="resultCode">Result code.</param>
        /// <param name="stackTrace">Stack trace of the place where the code was raised, e.g. on another side of a connection.</param>
        public ResultCodeException(ResultCode resultCode, string stackTrace)
            : base(resultCode.Message)
        {
            _resultCode = resultCode;
            _stackTrace = stackTrace;
        }

        public ResultCode ResultCode
        {
            get { return _resultCode; }
        }

        public override string StackTrace
        {
            get { return string.IsNullOrEmpty(_stackTrace) ? base.StackTrace : _stackTrace; }
        }
    }

    /// <summary>
    /// Result codes of the core.
    /// </summary>
    [ResultsClass]
    [Guid("3F0C6B2E-7A51-4D8C-9E27-5B1A0D4C8E61")]
    [ResourceFile("Styx.Properties.ResultCodeTexts")]
    public static class Results
    {
        [ResultCodeMessage("Msg_ResultNotDefined")]
        public static ResultCode ResultNotDefined = ResultCode.ErrorCode(0);

        [ResultCodeMessage("Msg_PropertyValueOutOfRange")]
        public static ResultCode PropertyValueOutOfRange = ResultCode.ErrorCode(1);
    }
}
