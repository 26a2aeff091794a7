/*
 * Lifecycle state machine that other code drives with Start, Pause, Resume and Stop and observes
 * through paired before and after events. Each call checks and sets a transitional state under a
 * private lock, then raises events outside it. A failing before-event handler restores the
 * previous state and the exception propagates; a failing after-event handler is only logged.
 * Objects built with register set to true are added to StateManager and removed again on Dispose.
 */
using System;
using Styx.Logging;

namespace Styx
{
	public sealed class ManageableObject : IManageable, IDisposable
	{
    /// <summary>
    /// One logger is shared by all instances for handler failures.
    /// </summary>
    private static readonly ILogger _logger = LogManager.CreateLogger(typeof(ManageableObject));

		private readonly object _lock;
		private volatile ObjectState _state;
    private readonly bool _registered;

    #region Ctor & Dtor

    [Obsolete]
    public ManageableObject()
      : this(false)
    {
    }

    /// <summary>
    /// Only a registered object is tracked by StateManager; Dispose must be called to remove it.
    /// </summary>
    public ManageableObject(bool register)
    {
      _lock = new object();
      _state = ObjectState.JustCreated;
      _registered = register;
      if (register)
        StateManager.RegisterObject(this);
    }

    /// <summary>
    /// Does nothing when not registered; state and event handlers are left as they are.
    /// </summary>
    public void Dispose()
    {
      if (_registered)
        StateManager.UnregisterObject(this);
    }

    #endregion

    #region State

    public ObjectState State
    {
      get
      {
        lock (_lock)
          return _state;
      }
    }

    #endregion

    #region Starting
    public event EventHandler Starting;
    public event EventHandler Started;

    public void Start()
    {
      //Some check for JustCreated and so on.
      ObjectState backup;

      lock (_lock)
      {
        // Calls in any other state, including a transitional one, return without raising events,
        // e.g. a second Start while Starting is ignored.
        if ((_state != ObjectState.JustCreated) && (_state != ObjectState.Stopped))
        {
          return;
        }

        // Kept so a failing Starting handler can return the object to JustCreated or Stopped.
        backup = _state;
        _state = ObjectState.Starting;
      }

      // Handlers run without holding _lock, so other threads reading State are not blocked by
      // them.
      try
      {
        if (Starting != null)
          Starting(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        lock (_lock)
          _state = backup;

        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());

        // Rethrown after logging so the caller learns the transition was rejected.
        throw;
      }

      // The state becomes Working before Started is raised, so its handlers see the new state.
      lock (_lock)
      {
        _state = ObjectState.Working;
      }

      // Failures here are logged and swallowed because the transition has already taken effect.
      try
      {
        if (Started != null)
          Started(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());
      }
    }
    #endregion

    #region Pausing
    public event EventHandler Pausing;
    public event EventHandler Paused;

    public void Pause()
    {
      ObjectState backup;

      lock (_lock)
      {
        // Only a Working object can pause; a paused or stopped one is left unchanged.
        if (_state != ObjectState.Working)
        {
          return;
        }

        backup = _state;
        _state = ObjectState.Pausing;
      }

      try
      {
        if (Pausing != null)
          Pausing(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        lock (_lock)
          _state = backup;

        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());

        throw;
      }

      lock (_lock)
      {
        _state = ObjectState.Paused;
      }

      try
      {
        if (Paused != null)
          Paused(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());
      }
    }
    #endregion

    #region Resuming
    public event EventHandler Resuming;
    public event EventHandler Resumed;

    public void Resume()
    {
      ObjectState backup;

      lock (_lock)
      {
        // Only a Paused object can resume; on success it goes back to Working.
        if (_state != ObjectState.Paused)
        {
          return;
        }

        backup = _state;
        _state = ObjectState.Resuming;
      }

      try
      {
        if (Resuming != null)
          Resuming(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        lock (_lock)
          _state = backup;

        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());

        throw;
      }

      lock (_lock)
      {
        _state = ObjectState.Working;
      }

      try
      {
        if (Resumed != null)
          Resumed(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());
      }
    }
    #endregion

    #region Stopping
    public event EventHandler Stopping;
    public event EventHandler Stopped;

    public void Stop()
    {
      ObjectState backup;

      lock (_lock)
      {
        // Both Working and Paused objects can stop, and a Stopped object can be started again.
        if ((_state != ObjectState.Working) && (_state != ObjectState.Paused))
        {
          return;
        }

        backup = _state;
        _state = ObjectState.Stopping;
      }

      try
      {
        if (Stopping != null)
          Stopping(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        lock (_lock)
          _state = backup;

        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());

        throw;
      }

      lock (_lock)
      {
        _state = ObjectState.Stopped;
      }

      try
      {
        if (Stopped != null)
          Stopped(this, EventArgs.Empty);
      }
      catch (Exception ex)
      {
        _logger.Write(Severity.Error, Category.Exception, ex.Message, ex.ToString());
      }
    }
    #endregion
  }
}
