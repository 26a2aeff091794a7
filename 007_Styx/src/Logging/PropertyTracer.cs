/*
 * Traces entry and exit of the calling property accessor, picking a get, set or function-call
 * category from the accessor's name and reusing it for both messages; nothing is written when the
 * logger is null or disabled.
 */
using System.Diagnostics;

using Styx.Properties;

namespace Styx.Logging
{
    public sealed class PropertyTracer : Tracer
    {
        private readonly string _name;
        private readonly Category _category;

        /// <summary>
        /// Create new property tracer.
        /// </summary>
        /// <param name="logger">Logger to write traces to.</param>
        public PropertyTracer(ILogger logger) : base(logger)
        {
            StackFrame frame = new StackFrame(1);
            string methodName = frame.GetMethod().Name;
            // Compiled accessors are named get_X and set_X; removing the four-character prefix
            // turns get_Name into Name.
            if (methodName.StartsWith("get_"))
            {
                _category = Category.PropertyGet;
                methodName = methodName.Remove(0, 4);
            }
            else if (methodName.StartsWith("set_"))
            {
                _category = Category.PropertySet;
                methodName = methodName.Remove(0, 4);
            }
            else
            {
                // Any other caller keeps its full method name and is logged as a function call.
                _category = Category.FunctionCall;
            }

            _name = string.Format("{0}.{1}",
                frame.GetMethod().DeclaringType.FullName,
                methodName);

            Write(_category, string.Format(Resources.Tmp_PropertyTraceEnter, _name));
        }

        /// <summary>
        /// Tracer disposed handlerer.
        /// </summary>
        protected override void DisposeHandler()
        {
            Write(_category, string.Format(Resources.Tmp_PropertyTraceLeave, _name));
        }
    }
}
