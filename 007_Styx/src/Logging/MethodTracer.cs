/*
 * Traces entry to the calling method on construction and exit when the base Dispose calls
 * DisposeHandler; the inherited Write drops both when the logger is null or disabled.
 */
using System.Diagnostics;

using Styx.Properties;

namespace Styx.Logging
{
    public sealed class MethodTracer : Tracer
    {
        private readonly string _name;

        /// <summary>
        /// Create new method tracer.
        /// </summary>
        /// <param name="logger">Logger to write traces to.</param>
        public MethodTracer(ILogger logger) : base(logger)
        {
            // Frame 1 skips this constructor, so the name is that of the method creating the
            // tracer.
            StackFrame frame = new StackFrame(1);
            _name = string.Format("{0}.{1}",
                frame.GetMethod().DeclaringType.FullName,
                frame.GetMethod().Name);

            Write(Category.FunctionCall,
                string.Format(Resources.Tmp_FunctionCallTraceEnter, _name));
        }

        /// <summary>
        /// Tracer disposed handlerer.
        /// </summary>
        protected override void DisposeHandler()
        {
            Write(Category.FunctionCall,
                string.Format(Resources.Tmp_FunctionCallTraceLeave, _name));
        }
    }
}
