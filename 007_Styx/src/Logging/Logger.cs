/*
 * Per-component logger that stamps each entry with the type's short name, the caller's stack and
 * the current thread id before passing it to LogManager's current provider.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace Styx.Logging
{
  class Logger : ILogger
  {
    private readonly string _component;
    /// <summary>
    /// Volatile so a change from one thread is seen by writes on others.
    /// </summary>
    private volatile bool _isLoggingEnabled;

    public Logger(Type component)
    {
      _isLoggingEnabled = true;
      // Name has no namespace, so types with the same name in different namespaces log under the
      // same component.
      _component = component.Name;
    }

    public bool IsEnabled
    {
      get { return _isLoggingEnabled; }
      set { _isLoggingEnabled = value; }
    }

    #region ILogger Members

    public void Write(Severity severity, Category category, string message)
    {
      if (!_isLoggingEnabled)
        return;

      ILogProvider provider = LogManager.LogProvider;

      // Before any provider is added or set, entries are dropped silently.
      if (provider == null)
        return;

      // Skipping one frame starts the trace at the caller of Write; true includes file and line
      // data when symbols exist.
      StackTrace stack = new StackTrace(1, true);

      provider.Write(severity, category, _component, message, "", stack.ToString(), Thread.CurrentThread.ManagedThreadId);
    }

    public void Write(Severity severity, Category category, string message, string extendedInfo)
    {
      if (!_isLoggingEnabled)
        return;

      ILogProvider provider = LogManager.LogProvider;

      if (provider == null)
        return;

      StackTrace stack = new StackTrace(1, true);

      provider.Write(severity, category, _component, message, extendedInfo, stack.ToString(), Thread.CurrentThread.ManagedThreadId);
    }

    #endregion
  }
}
