/*
 * Represents one test method of a TestClass and runs it. The constructor reads the method's
 * description and expected-exception attributes. Run then calls back into the owning TestClass for
 * the instance and the hooks, invokes the method and decides pass or fail. When the class has no
 * shared instance, the item builds one for itself, initialises it and tears it down after the
 * test. The result is null until a run and true or false afterwards, and the report code reads it
 * together with Exception and ExpectedException to tell why a test failed.
 */
using System;
using System.Reflection;
using Styx.Testing;

namespace Styx.Tools.TestingTool
{
    class TestItem
    {
        private TestClass _class;
        private MethodInfo _method;
        private string _description;

        /// <summary>
        /// First ExpectedExceptionAttribute on the method, or null when the test is expected to
        /// return normally.
        /// </summary>
        private ExpectedExceptionAttribute _expectedException;

        private bool _isEnabled;
        private bool? _isSucceeded;
        private DateTime? _startTimeStamp;
        private DateTime? _endTimeStamp;
        /// <summary>
        /// The exception that made the test fail, already unwrapped. It stays null on success, and
        /// also when the only failure is that an expected exception was never thrown.
        /// </summary>
        private Exception _exception;

        public TestItem(TestClass testClass, MethodInfo method)
        {
            _class = testClass;
            _method = method;
            _expectedException = null;

            object[] attributes = _method.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
            {
                _description = ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description;
            }
            else
            {
                _description = "";
            }

            attributes = _method.GetCustomAttributes(typeof(ExpectedExceptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
            {
                _expectedException = ((ExpectedExceptionAttribute)attributes[0]);
            }

            _isEnabled = true;
            _isSucceeded = null;
            _startTimeStamp = null;
            _endTimeStamp = null;
            _exception = null;
        }

        public string Name
        {
            get { return _method.Name; }
        }

        public string Description
        {
            get { return _description; }
        }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { _isEnabled = value; }
        }

        public bool? IsSucceeded
        {
            get { return _isSucceeded; }
        }

        public DateTime? StartTimeStamp
        {
            get { return _startTimeStamp; }
        }

        public DateTime? EndTimeStamp
        {
            get { return _endTimeStamp; }
        }

        public Exception Exception
        {
            get { return _exception; }
        }

        public Type ExpectedException
        {
            get
            {
                if (_expectedException == null)
                {
                    return null;
                }
                return _expectedException.ExceptionType;
            }
        }

        public string MethodName
        {
            get { return _method.Name; }
        }

        /// <summary>
        /// The enabled check comes before Reset, so a disabled item keeps whatever result it
        /// already held; on a fresh item that is null, which is reported as skipped. Every early
        /// return below still passes through the finally block, which sets the result, logs it and
        /// stamps the end time.
        /// </summary>
        public void Run(ILogger logger)
        {
            if (!_isEnabled)
            {
                return;
            }
            this.Reset();
            // True only when this item created the instance itself. The finally block then cleans
            // up that instance and never the one the class shares with its other tests.
            bool wasCreated = false;
            try
            {
                logger.Write(String.Format("  {0} - ", _method.Name));

                _startTimeStamp = DateTime.Now;

                if (_class.Instance == null)
                {
                    _exception = _class.CreateObject();
                    if(_exception != null)
                    {
                        // Invoke wraps the target's exception in TargetInvocationException, so the
                        // inner exception is the real one; without one the exception itself is kept.
                        _exception = _exception.InnerException ?? _exception;
                        return;
                    }
                    // A class-initialisation failure drops the instance that was just created, so
                    // the next item starts again from scratch.
                    _exception = _class.ClassInitialize();
                    if (_exception != null)
                    {
                        _exception = _exception.InnerException ?? _exception;
                        _class.DestroyObject();
                        return;
                    }
                    wasCreated = true;
                }
                // A failed test-initialise hook ends the test before the method runs, and
                // TestCleanup is then not called.
                _exception = _class.TestInitialize();
                if (_exception != null)
                {
                    _exception = _exception.InnerException ?? _exception;
                    return;
                }
                try
                {
                    _method.Invoke(_class.Instance, new Object[] { });
                    // The method returned normally although an exception was expected. The test
                    // fails with _exception left null, which is the combination the report uses to
                    // write its missing-exception message.
                    if (_expectedException != null)
                    {
                        _isSucceeded = false;
                    }
                }
                catch (Exception ex)
                {
                    // The exception type must match exactly; a derived type counts as a failure.
                    // An exception from Invoke itself has no inner exception and is kept whole.
                    Exception thrown = ex.InnerException ?? ex;
                    if (_expectedException == null || thrown.GetType() != _expectedException.ExceptionType)
                    {
                        _exception = thrown;
                    }
                }
                // Runs both after a passing method and after a throwing one, because the catch
                // above takes every exception. Its own exception is ignored.
                _class.TestCleanup();
            }
            finally
            {
                // If the result is not already set, the test passes exactly when no exception was
                // recorded. Example: the expected type is ArgumentException and the method throws
                // ArgumentException, so _exception stays null and the result is true; if it throws
                // ArgumentNullException instead, _exception is set and the result is false.
                if (_isSucceeded == null)
                {
                    if (_exception == null)
                    {
                        _isSucceeded = true;
                    }
                    else
                    {
                        _isSucceeded = false;
                    }
                }
                // Mirrors the class's own cleanup for an instance made only for this test, then
                // drops it so the next item builds a fresh one.
                if(wasCreated)
                {
                    _class.ClassCleanup();
                    _class.DestroyObject();
                }
                if (_isSucceeded == true)
                {
                    logger.WriteLine("SUCCEEDED");
                }
                else
                {
                    logger.WriteLine("FAILED");
                }
                _endTimeStamp = DateTime.Now;
            }
        }

        public void Reset()
        {
            _isSucceeded = null;
            _startTimeStamp = null;
            _endTimeStamp = null;
            _exception = null;
        }
    }
}
