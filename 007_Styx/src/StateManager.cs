using System;
using System.Collections.Generic;
using Styx.Logging;

namespace Styx
{
    /// <summary>
    /// Control for all managable objects in the application.
    /// </summary>
    public static class StateManager
    {
        private static ILogger _logger;
        private static object _lock;
        private static List<IManageable> _objects;
        private static ManageableObject _manager;

        /// <summary>
        /// The inner manager fans its lifecycle events out to every registered object, and domain
        /// unload stops them all so nothing keeps running.
        /// </summary>
        static StateManager()
        {
            _logger = new Logger(typeof (StateManager));
            _lock = new object();
            _objects = new List<IManageable>();
            _manager = new ManageableObject(false);
            _manager.Starting += _manager_Starting;
            _manager.Stopping += _manager_Stopping;
            _manager.Pausing += _manager_Pausing;
            _manager.Resuming += _manager_Resuming;
            AppDomain.CurrentDomain.DomainUnload += CurrentDomain_DomainUnload;
        }

        /// <summary>
        /// Resume and start walk the list in registration order, while pause and stop walk it
        /// backwards, so later objects, which may depend on earlier ones, halt first.
        /// </summary>
        private static void _manager_Resuming(object sender, EventArgs e)
        {
            lock (_lock)
            {
                foreach(IManageable obj in _objects)
                    obj.Resume();
            }
        }

        private static void _manager_Pausing(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // Reverse order: the last registered object pauses first.
                for (int i = _objects.Count - 1; i >= 0; i--)
                    _objects[i].Pause();
            }
        }

        private static void _manager_Stopping(object sender, EventArgs e)
        {
            lock (_lock)
            {
                // Stop all objects
                for (int i = _objects.Count - 1; i >= 0; i--)
                    _objects[i].Stop();
            }
        }

        private static void _manager_Starting(object sender, EventArgs e)
        {
            lock (_lock)
            {
                foreach (IManageable obj in _objects)
                    obj.Start();
            }
        }

        private static void CurrentDomain_DomainUnload(object sender, EventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// Start noticing managament of all registered objects.
        /// </summary>
        public static void Start()
        {
            _manager.Start();
        }

        /// <summary>
        /// Stop noticing managament of all registered objects.
        /// </summary>
        public static void Stop()
        {
            _manager.Stop();
        }

        /// <summary>
        /// Pause managament of all registered objects.
        /// </summary>
        public static void Pause()
        {
            _manager.Pause();
        }

        /// <summary>
        /// Resume managament of all registered objects.
        /// </summary>
        public static void Resume()
        {
            _manager.Resume();
        }

        /// <summary>
        /// Gets current state of objects managament.
        /// </summary>
        public static ObjectState State
        {
            get { return _manager.State; }
        }

        /// <summary>
        /// Registers object in object manager. Obejct will be synchronized with current state, automatically.
        /// </summary>
        /// <param name="obj">Object to register.</param>
        public static void RegisterObject(IManageable obj)
        {
            // Duplicates are rejected under the lock, so each object is driven once per
            // transition.
            lock (_lock)
            {
                if (_objects.Contains(obj))
                    throw new ArgumentException(Properties.Resources.Msg_ObjectHasAlreadyBeenRegistered);

                _objects.Add(obj);

                // Runs under the lock, so a stop or pause fanning out at the same time finds the
                // new object already moved to the manager's state.
                SynchronizeState(obj);
            }
        }

        /// <summary>
        /// Unregisters object in object manager.
        /// </summary>
        /// <param name="obj">Object to unregister.</param>
        public static void UnregisterObject(IManageable obj)
        {
            lock (_lock)
            {
                if (!_objects.Contains(obj))
                    throw new ArgumentException(Properties.Resources.Msg_ObjectIsNotRegistered);

                _objects.Remove(obj);
            }

            // A removed object is stopped unless it already reports Stopped, so it is not left
            // running unmanaged.
            if (obj.State != ObjectState.Stopped)
                obj.Stop();
        }

        /// <summary>
        /// Resets state of manager.
        /// </summary>
        internal static void Reset()
        {
            // Stops registered objects before dropping them, so cleared objects are not left
            // working.
            _manager.Stop();
            _objects.Clear();
        }

        /// <summary>
        /// Moves a newly registered object to the manager's state. Example: manager Paused and
        /// object JustCreated gives Start then Pause, ending Paused.
        /// </summary>
        private static void SynchronizeState(IManageable obj)
        {
            switch (State)
            {
                case ObjectState.JustCreated:
                case ObjectState.Stopping:
                case ObjectState.Stopped:
                    // Objects already Stopping, Stopped or JustCreated need no call here.
                    if (obj.State == ObjectState.Working ||
                        obj.State == ObjectState.Starting ||
                        obj.State == ObjectState.Resuming ||
                        obj.State == ObjectState.Paused)
                        obj.Stop();
                    break;
                case ObjectState.Starting:
                case ObjectState.Working:
                case ObjectState.Resuming:
                    // A paused object is resumed instead of restarted; a stopped or new one is
                    // started.
                    if (obj.State == ObjectState.Paused ||
                        obj.State == ObjectState.Pausing)
                        obj.Resume();
                    else if (obj.State == ObjectState.Stopping ||
                        obj.State == ObjectState.Stopped ||
                        obj.State == ObjectState.JustCreated)
                        obj.Start();
                    break;
                case ObjectState.Pausing:
                case ObjectState.Paused:
                    if (obj.State == ObjectState.JustCreated ||
                        obj.State == ObjectState.Stopped ||
                        obj.State == ObjectState.Stopping)
                    {
                        // A pause is only reachable from a started object, so start comes first.
                        obj.Start();
                        obj.Pause();
                    }
                    else if (obj.State == ObjectState.Working ||
                        obj.State == ObjectState.Starting ||
                        obj.State == ObjectState.Resuming)
                        obj.Pause();
                    break;
            }
        }
    }
}
