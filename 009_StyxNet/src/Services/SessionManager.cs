using System;
using System.Collections.Generic;
using Styx.Net.Properties;
using Styx.Net.Services.Infrastructure;

namespace Styx.Net.Services
{
  /// <summary>
  /// The class provides a functionality to get current active sessions
  /// </summary>
  public static class SessionManager
  {
    /// <summary>
    /// Gets list of active sessions for an object.
    /// </summary>
    /// <param name="obj">Service object to get active session for which</param>
    /// <returns>List of the active sessions for the specified object.</returns>
    public static List<ISession> GetActiveSessions(Object obj)
    {
      // Returns null rather than an empty list when obj is not the instance of any registered
      // service; matching is by reference.
      IServiceReference reference = ServiceManager.Instance.FindService(obj);
      if (reference != null)
        return reference.GetActiveSessions();
      return null;
    }
  }
}
