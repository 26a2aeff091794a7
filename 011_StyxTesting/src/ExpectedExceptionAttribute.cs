/*
 * Attribute for a method that names an exception type and a message, where the message is either
 * given or built from the type's full name.
 */
using System;


// Static resources
using Styx.Testing.Properties;

namespace Styx.Testing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ExpectedExceptionAttribute : Attribute
    {
        private Type _exceptionType;
        private string _message;

        public ExpectedExceptionAttribute(Type exception)
        {
            _exceptionType = exception;
            // A null type throws NullReferenceException here, because FullName is read during
            // construction.
            _message = string.Format(Resources.Tmp_ExceptionExpected, exception.FullName);
        }

        public ExpectedExceptionAttribute(Type exception, string message)
        {
            _exceptionType = exception;
            _message = message;
        }

        public Type ExceptionType { get { return _exceptionType; } set { _exceptionType = value; } }
        public string Message { get { return _message; } set { _message = value; } }
    }
}
