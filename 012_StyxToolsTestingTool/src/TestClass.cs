/*
 * Wraps one test type found by reflection. It gathers the type's hook methods and test methods,
 * holds the object they run on, and records the class's pass or fail result and its timing. Run
 * creates one shared instance, calls the class-initialise hook, runs every enabled TestItem in
 * order and then calls the class-cleanup hook. Each TestItem calls back into CreateObject,
 * TestInitialize, TestCleanup and the other hooks, so the instance and hook fields are state
 * shared with the items. Each hook wrapper returns the exception it caught, or null, instead of
 * throwing, and the callers decide the result from that.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Styx.Tools.TestingTool
{
    class TestClass
    {
        private Type _type;
        private string _description;
        
        /// <summary>
        /// Hook methods found by LoadTests. Each stays null when the type has no such method, and
        /// the matching wrapper below then does nothing and reports no error.
        /// </summary>
        private MethodInfo _classInitialize;
        private MethodInfo _classCleanup;
        private MethodInfo _testInitialize;
        private MethodInfo _testCleanup;

        /// <summary>
        /// Test methods in discovery order: those declared in the topmost base type come first,
        /// then each derived level in turn.
        /// </summary>
        private List<TestItem> _tests;

        private bool _isEnabled;
        /// <summary>
        /// Null means not run, or reset. Run sets it to true or false when it ends.
        /// </summary>
        private bool? _isSucceeded;
        private DateTime? _startTimeStamp;
        private DateTime? _endTimeStamp;
        /// <summary>
        /// The object every hook and test is invoked on. It is null when creation or class
        /// initialisation failed, and each TestItem then makes and drops its own.
        /// </summary>
        private object _instance;
        /// <summary>
        /// Exception from creating the object or from the class-initialise hook during the last
        /// Run. It only decides the result when no test has already failed.
        /// </summary>
        private Exception _exception;

        /// <summary>
        /// Reads the first DescriptionAttribute declared on the type itself (inherited ones are not
        /// searched) and falls back to an empty string. It then collects the hooks and tests.
        /// </summary>
        public TestClass(Type type)
        {
            _type = type;
            _tests = new List<TestItem>();
            _isEnabled = true;
            _isSucceeded = null;
            // Null until Run sets them, so a class that never ran is reported as "not defined".
            _startTimeStamp = null;
            _endTimeStamp = null;
            _instance = null;

            object[] attributes = _type.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
            if (attributes != null && attributes.Length > 0)
            {
                _description = ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description;
            }
            else
            {
                _description = "";
            }

            this.LoadTests(type);
        }

        /// <summary>
        /// Walks the inheritance chain recursively, base before derived, so a hook found on a
        /// derived type overwrites a hook of the same kind from its base. Example: Base declares
        /// ClassInitialize InitA and Derived declares InitB; InitA is stored first and InitB then
        /// replaces it.
        /// </summary>
        private void LoadTests(Type type)
        {
            if (type.BaseType != typeof(Object))
            {
                this.LoadTests(type.BaseType);
            }

            // Only the methods declared at this level, so a test declared in a base type is added
            // once.
            MethodInfo[] methods = type.GetMethods( BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly );
            foreach (MethodInfo method in methods)
            {
                // Attributes are checked in a fixed order and continue skips the rest, so a method
                // marked both as a hook and as a test is kept only as the hook. Only public
                // instance methods are seen, so static hooks are not found.
                object[] attributes = method.GetCustomAttributes(typeof(Styx.Testing.ClassInitializeAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    _classInitialize = method;
                    continue;
                }
                attributes = method.GetCustomAttributes(typeof(Styx.Testing.ClassCleanupAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    _classCleanup = method;
                    continue;
                }
                attributes = method.GetCustomAttributes(typeof(Styx.Testing.TestInitializeAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    _testInitialize = method;
                    continue;
                }
                attributes = method.GetCustomAttributes(typeof(Styx.Testing.TestCleanupAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    _testCleanup = method;
                    continue;
                }
                attributes = method.GetCustomAttributes(typeof(Styx.Testing.TestMethodAttribute), false);
                if (attributes != null && attributes.Length > 0)
                {
                    _tests.Add(new TestItem(this, method));
                }
            }
        }

        public string Name
        {
            get { return _type.Name; }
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

        public List<TestItem> Tests
        {
            get { return _tests; }
        }

        public object Instance
        {
            get { return _instance; }
        }

        public string TestClassName
        {
            get
            {
                return _type.FullName;
            }
        }

        /// <summary>
        /// Reset comes before the enabled check, so a disabled class ends with no result and no
        /// timestamps. The report shows these as skipped and "not defined".
        /// </summary>
        public void Run(ILogger logger)
        {
            this.Reset();
            if (!_isEnabled)
            {
                return;
            }
            try
            {
                logger.WriteLine(String.Format("Class {0}:", _type.Name));

                _startTimeStamp = DateTime.Now;

                // A failure to create or initialise drops the shared instance; each test then
                // builds its own, meets the same failure and reports it as failed.
                if ((_exception = this.CreateObject()) != null || (_exception = this.ClassInitialize()) != null)
                {
                    this.DestroyObject();
                }

                // A failing test marks the class failed. A skipped test, whose result is null,
                // leaves the class result untouched.
                foreach (var item in _tests)
                {
                    item.Run(logger);
                    if (item.IsSucceeded != null && !item.IsSucceeded.Value)
                    {
                        _isSucceeded = false;
                    }
                }
                // The cleanup hook's exception is discarded and does not affect the class result.
                this.ClassCleanup();
            }
            finally
            {
                // An end time is set only for a run that got as far as setting the start time, so
                // either both timestamps are set or neither is.
                if (_startTimeStamp != null)
                {
                    _endTimeStamp = DateTime.Now;
                }
            }
            // When no test failed, the class fails only if creating the object or class
            // initialisation threw. Example: with no tests at all, a throwing constructor gives
            // false and a clean setup gives true.
            if (_isSucceeded == null)
            {
                if (_exception != null)
                {
                    _isSucceeded = false;
                }
                else
                {
                    _isSucceeded = true;
                }
            }
        }

        public  void Reset()
        {
            _isSucceeded = null;
            _startTimeStamp = null;
            _endTimeStamp = null;
            _exception = null;
        }

        /// <summary>
        /// Needs a public parameterless constructor. Any exception is returned instead of thrown,
        /// including one from the constructor, which the runtime wraps in
        /// TargetInvocationException. In that case _instance keeps its previous value.
        /// </summary>
        public Exception CreateObject()
        {
            try
            {
                _instance = Activator.CreateInstance(_type);
            }
            catch(Exception ex)
            {
                return ex;
            }
            return null;
        }

        public void DestroyObject()
        {
            _instance = null;
        }

        /// <summary>
        /// Invokes the class-initialise hook on the current instance with no arguments. An
        /// exception from the hook arrives wrapped in TargetInvocationException and is returned,
        /// not thrown. A missing hook counts as success.
        /// </summary>
        public Exception ClassInitialize()
        {
            try
            {
                if (_classInitialize != null)
                {
                    _classInitialize.Invoke(_instance, new Object[]{});
                }
            }
            catch(Exception ex)
            {
                return ex;
            }
            return null;
        }

        /// <summary>
        /// Works the same way as ClassInitialize, for the class-cleanup hook. Both callers ignore
        /// what it returns.
        /// </summary>
        public Exception ClassCleanup()
        {
            try
            {
                if (_classCleanup != null)
                {
                    _classCleanup.Invoke(_instance, new Object[] { });
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }

        /// <summary>
        /// Called by each TestItem before its test method. A failure here makes that test fail
        /// without running it.
        /// </summary>
        public Exception TestInitialize()
        {
            try
            {
                if (_testInitialize != null)
                {
                    _testInitialize.Invoke(_instance, new Object[] { });
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }

        /// <summary>
        /// Called by each TestItem after its test method, whether the method passed or threw. Its
        /// result is ignored.
        /// </summary>
        public Exception TestCleanup()
        {
            try
            {
                if (_testCleanup != null)
                {
                    _testCleanup.Invoke(_instance, new Object[] { });
                }
            }
            catch (Exception ex)
            {
                return ex;
            }
            return null;
        }
    }
}
