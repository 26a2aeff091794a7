using System;
using Styx.Logging;

namespace Styx.Logging
{
    /// <summary>
    /// Provides base for all tracers.
    /// </summary>
    public abstract class Tracer : IDisposable
    {
        /// <summary>
        /// Logger to write traces to.
        /// </summary>
        private readonly ILogger _logger;

        /// <summary>
        /// Indicates wether tracer is enabled.
        /// </summary>
        private readonly bool _enabled;

        /// <summary>
        /// Invoked when tracer is disposed.
        /// </summary>
        protected abstract void DisposeHandler();

        /// <summary>
        /// Provides constructor for derived classes.
        /// </summary>
        /// <param name="logger">Logger to write traces to.</param>
        protected Tracer(ILogger logger)
        {
            _logger = logger;
            // A null logger disables the tracer; the enabled flag is read once here, so later
            // IsEnabled changes do not affect this tracer.
            _enabled = _logger != null ? _logger.IsEnabled : false;
        }

        /// <summary>
        /// Disposes tracer.
        /// </summary>
        void IDisposable.Dispose()
        {
            // Explicit implementation: callers must dispose through IDisposable, as a using block
            // does.
            if (_enabled)
                DisposeHandler();
        }

        /// <summary>
        /// Writes trace message.
        /// </summary>
        /// <param name="category">Trace category.</param>
        /// <param name="message">Message text.</param>
        protected void Write(Category category, string message)
        {
            if (_enabled)
                _logger.Write(Severity.Trace, category, message);
        }
    }
}
