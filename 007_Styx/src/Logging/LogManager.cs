/*
 * Central logging hub: loggers send entries to the single current provider, which after the first
 * AddProvider call is a wrapper that forwards to every added provider.
 */
using System;
using System.Collections.Generic;

namespace Styx.Logging
{
  public static class LogManager
  {
    private static object _lock = new object();
    private static List<ILogProvider> _providers = new List<ILogProvider>();
    private static ILogProvider _provider = null;

    public static void AddProvider(ILogProvider provider)
    {
      lock (_lock)
      {
        _providers.Add(provider);
      }

      // Installed only if no provider is set yet, so a provider assigned earlier through
      // LogProvider stays in place and added providers receive nothing.
      if (_provider == null)
        _provider = new FakeLogProvider(Write);
    }

    public static ILogProvider LogProvider
    {
      get
      {
        ILogProvider toReturn = null;

        lock (_lock)
        {
          toReturn = _provider;
        }

        return toReturn;
      }

      set
      {
        lock (_lock)
        {
          _provider = value;
        }
      }
    }

    public static ILogger CreateLogger(Type component)
    {
      return new Logger(component);
    }

    /// <summary>
    /// Runs under the lock, so providers added during a write wait until it finishes.
    /// </summary>
    private static void Write(Severity severity, Category category, string component, string message, string extendedInfo, string stack, int threadId)
    {
      lock (_lock)
      {
        foreach (ILogProvider provider in _providers)
        {
          provider.Write(severity, category, component, message, extendedInfo, stack, threadId);
        }
      }
    }
  }
}
