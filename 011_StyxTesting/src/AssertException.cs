/*
 * Reports a failed check as an exception: the AssertType member names which check failed, and an
 * optional dictionary holds labelled values to show beside the message.
 */
using System;
using System.Collections.Generic;

namespace Styx.Testing
{
    public enum AssertType
    {
        AreEqual,
        AreNotEqual,

        AreSame,
        AreNotSame,

        IsInstanceOfType,
        IsNotInstanceOfType,
        IsNull,
        IsNotNull,
        IsFalse,
        IsTrue,

        Fail
    }

    public class AssertException : Exception
    {
        private AssertType _assertType;
        private Dictionary<string, object> _objects;

        /// <summary>
        /// Objects stays null on this path, so readers must check it.
        /// </summary>
        public AssertException(AssertType type, string message) : base(message)
        {
            _assertType = type;
            _objects = null;
        }

        /// <summary>
        /// The caller's dictionary is kept by reference, not copied.
        /// </summary>
        public AssertException(AssertType type, string message, Dictionary<string, object> objects) : base(message)
        {
            _assertType = type;
            _objects = objects;
        }

        public AssertType Type { get { return _assertType; } }
        public Dictionary<string, object> Objects { get { return _objects; } }
    }
}
