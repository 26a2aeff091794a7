using System.Collections.Generic;

namespace Styx.Data
{
  /// <summary>
  /// Registry of the configured data providers, keyed by their instance names.
  /// </summary>
  public static class ProviderManager
  {
    private static object _lock = new object();
    private static List<IDataProvider> _providers = new List<IDataProvider>();

    public static void AddProvider(IDataProvider provider)
    {
      lock (_lock)
      {
        _providers.Add(provider);
      }
    }

    /// <summary>
    /// Returns the provider with the given instance name, the first one added when the name is
    /// empty, or null when there is none.
    /// </summary>
    public static IDataProvider GetProvider(string name)
    {
      lock (_lock)
      {
        foreach (IDataProvider provider in _providers)
        {
          if (string.IsNullOrEmpty(name) || provider.InstanceName == name)
            return provider;
        }
      }

      return null;
    }
  }
}
