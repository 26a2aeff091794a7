/*
 * Holds one caller-supplied data object, fixed at construction, plus a settable exception slot
 * that starts null.
 */
using System;

namespace Styx.Testing
{
    public class TestingContext
    {
        private Exception _exception;
        private readonly object _data;

        public TestingContext(object data = null)
        {
            _exception = null;
            _data = data;
        }

        public Exception Exception { get { return _exception; } set { _exception = value; } }

        public object Data { get { return _data; } }
    }
}
