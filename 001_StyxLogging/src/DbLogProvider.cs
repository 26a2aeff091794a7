/*
 * Buffers log entries in memory and writes them to a database on thread-pool workers, so callers
 * of Write do not wait for the database. Write filters each entry by the enabled switch and the
 * severity and category maps, appends it to the shared queue, and starts a worker while fewer than
 * the maximum are running. Workers claim unlocked entries one at a time, store them through
 * LogController.AddData and remove them. On a storage failure a worker releases its entry and
 * pauses new workers with a one-shot timer. The queue list is the lock for queue contents and the
 * worker count, while _lock guards the data provider, the timer, and the pause and disposed flags.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Styx;
using Styx.Configuration;
using Styx.Data;
using System.Threading;
using Styx.Logging.Properties;

namespace Styx.Logging
{
    public sealed class DbLogProvider : ILogProvider, IDisposable, IConfigurable
    {
        #region Constructors
        /// <summary>
        /// Every Severity and Category value starts enabled, so configuration only has to list the
        /// ones to turn off. The worker limit defaults to 2 and the retry pause to 30 seconds.
        /// </summary>
        public DbLogProvider()
        {
            _lock = new object();
            _queue = new List<LogInfo> ();
            _workingThreadCount = 0;
            _maxThreadCount = _defaultMaxThreadCount;
            _isDisposed = false;
            _isQueueEmpty = true;
            _isPaused = false;
            _timer = null;
            _timerPeriod = TimeSpan.FromSeconds(30);

            _dataProvider = null;

            _isEnabled = true;
            _severities = new Dictionary<Severity, bool> ();
            foreach ( Severity severity in Enum.GetValues( typeof(Severity) )  )
                _severities.Add(severity, true );
            _categories = new Dictionary<Category, bool>();
            foreach ( Category category in Enum.GetValues(typeof(Category)) )
                _categories.Add(category, true);
        }

        public DbLogProvider( IDataProvider dataProvider ) : this ()
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// After this() the data provider is still null, so IsReadyForConfiguration is always true
        /// here and the XML is always loaded.
        /// </summary>
        public DbLogProvider(XmlNode config)
            : this()
        {
            if (IsReadyForConfiguration == true)
            {
                LoadConfiguration(config);
            }
        }
        #endregion

        #region \/ IDisposable Members
        /// <summary>
        /// Marks the provider disposed and stops a pending retry timer under _lock. It then polls
        /// the queue every 100 ms for up to 15 seconds so workers can drain it, clears whatever
        /// remains, and finally waits with no time limit until every running worker has exited.
        /// </summary>
        public void Dispose() 
        {
            try
            {
                System.Threading.Monitor.Enter ( _lock );

                // Monitor locks are re-entrant, so this nested Enter on _lock succeeds; a second
                // call to Dispose throws ObjectDisposedException here.
                CheckDisposed();

                _isDisposed = true;

                if ( _timer != null )
                    _timer.Dispose();
                _timer = null;
            }
            finally
            {
                System.Threading.Monitor.Exit ( _lock );
            }

            DateTime start = DateTime.UtcNow;
            while ( DateTime.UtcNow - start < TimeSpan.FromSeconds(15) )
            {
                try
                {
                    System.Threading.Monitor.Enter ( Queue );

                    if (Queue.Count == 0)
                        break;
                }
                finally
                {
                    System.Threading.Monitor.Exit ( Queue );
                }

                Thread.Sleep( TimeSpan.FromMilliseconds(100) );
            }

            // Entries still queued after the 15-second wait are dropped without being written.
            try
            {
                System.Threading.Monitor.Enter ( Queue );
                Queue.Clear ();
            }
            finally
            {
                System.Threading.Monitor.Exit ( Queue );
            }

            // Workers decrement this count in their finally block, so the loop ends once each one
            // has finished its current database call.
            while ( _workingThreadCount != 0 )
                Thread.Sleep ( TimeSpan.FromMilliseconds ( 100 ) );
        }
        #endregion

        #region /// Fields ///
        #region Sync
        private object _lock;
        #endregion

        #region Data provider
        private IDataProvider _dataProvider;
        /// <summary>
        /// Read under _lock because LoadConfiguration replaces the provider under the same lock.
        /// </summary>
        private IDataProvider DataProvider
        {
            get
            {
                try
                {
                    System.Threading.Monitor.Enter ( _lock );

                    return _dataProvider;
                }
                finally
                {
                    System.Threading.Monitor.Exit ( _lock );
                }
            }
        } 
        #endregion

        #region Queue
        private List<LogInfo> _queue;
        /// <summary>
        /// This list is also the monitor object that guards queue contents, each entry's IsLocked
        /// flag and _workingThreadCount.
        /// </summary>
        private List<LogInfo> Queue
        {
            get { return this._queue; }
        }
        /// <summary>
        /// Counts entries still waiting as well as those a worker has claimed but not yet removed.
        /// </summary>
        public int RecordsInQueue
        {
            get
            {
                return Queue.Count;
            }
        }
        #endregion

        #region Config parameters
        private bool _isEnabled;
        private Dictionary<Severity, bool> _severities;
        private Dictionary<Category, bool> _categories;
        #endregion

        #region Worker
        private volatile bool _isDisposed;
        /// <summary>
        /// Set true once a worker finds the queue empty and cleared by Write. QueueIsEmptyEvent
        /// therefore fires once each time the queue becomes empty, not on every idle check.
        /// </summary>
        private volatile bool _isQueueEmpty;

        /// <summary>
        /// Set while a retry timer is pending after a storage failure. During that time Write and
        /// the failing worker start no new workers, until TimerWork clears the flag.
        /// </summary>
        private volatile bool _isPaused;
        private TimeSpan _timerPeriod;
        private Timer _timer;

        /// <summary>
        /// Changed only while holding the Queue lock, by Work when it registers and when it exits.
        /// </summary>
        private volatile int _workingThreadCount;
        private const int _defaultMaxThreadCount = 2;
        private int _maxThreadCount;
        #endregion

        #region Events
        public event EventHandler QueueIsEmptyEvent;
        #endregion
        #endregion

        #region /// Properties ///
        /// <summary>
        /// True until a data provider exists; LoadConfiguration itself does not check this.
        /// </summary>
        public bool IsReadyForConfiguration { get { return (_dataProvider == null); } }
        #endregion

        #region /// Public methods ///        
        #region IConfigurable members

        /// <summary>
        /// Reads the provider name from the name attribute of dataProvider, and the enabled
        /// attribute of logging. It also reads severities/severity and categories/category entries,
        /// each with name and state attributes. A name that is not an enum member, or a state that
        /// is not true or false, makes Enum.Parse or Boolean.Parse throw. Values that are not
        /// listed keep their earlier state.
        /// </summary>
        public void LoadConfiguration(XmlNode config)
        {
            string dataSource = string.Empty;
            XmlNode node = config.SelectSingleNode("dataProvider");
            if (node != null &&
                node.Attributes["name"] != null)
                dataSource = node.Attributes["name"].Value;

            // For maxThreadCount text "4", up to four workers may run. For "abc", TryParse fails
            // and the limit goes back to 2. A missing or empty node leaves the current limit
            // unchanged.
            node = config.SelectSingleNode("maxThreadCount");
            if (node != null &&
                node.InnerText != null &&
                node.InnerText != string.Empty)
                if ( int.TryParse(node.InnerText, out _maxThreadCount) == false )
                    _maxThreadCount = _defaultMaxThreadCount;

            try
            {
                System.Threading.Monitor.Enter ( _lock );

                // If there is no dataProvider node or name attribute, dataSource stays an empty
                // string and is passed on as it is.
                _dataProvider = ProviderManager.GetProvider ( dataSource );
            }
            finally
            {
                System.Threading.Monitor.Exit ( _lock );
            }

            XmlNode loggingNode = config.SelectSingleNode("logging");
            if (loggingNode != null &&
                loggingNode.Attributes["enabled"] != null)
                _isEnabled = Boolean.Parse(loggingNode.Attributes["enabled"].Value);

            XmlNodeList optimizeList = config.SelectNodes("severities/severity");
            foreach (XmlNode node2 in optimizeList)
            {
                Severity severity = (Severity)Enum.Parse(typeof(Severity), node2.Attributes["name"].Value);
                bool state = Boolean.Parse(node2.Attributes["state"].Value);
                _severities[severity] = state;
            }
            optimizeList = config.SelectNodes("categories/category");
            foreach (XmlNode node1 in optimizeList)
            {
                Category category = (Category)Enum.Parse(typeof(Category), node1.Attributes["name"].Value);
                bool state = Boolean.Parse(node1.Attributes["state"].Value);
                _categories [category] = state;
            }
        }
        #endregion

        /// <summary>
        /// Write the log message
        /// </summary>
        public void Write(Severity severity, Category category, string component,
            string message, string extendedInfo, string stack, int threadId)
        {
            // Throws until a provider has been set by a constructor or by LoadConfiguration. After
            // that, entries that are disabled or filtered out, and writes after Dispose, are
            // dropped silently.
            if (DataProvider == null)
                throw new Exception("Provider is not configured yet");
            if ( !_isEnabled || !_severities[severity] || !_categories[category] || _isDisposed )
                return;

            // The timestamp is taken here, in UTC, at queue time.
            LogInfo logItem =
                new LogInfo(DateTime.UtcNow, component, category, severity, message, stack, extendedInfo, threadId);

            try
            {
                System.Threading.Monitor.Enter ( Queue );

                if ( logItem != null )
                {
                    _isQueueEmpty = false;
                    Queue.Add ( logItem );
                }

                // A work item is queued on every call while the count is below the limit. Work
                // rechecks the count under the same lock, so surplus items return without writing
                // anything.
                if ( _workingThreadCount < _maxThreadCount
                    && _isPaused == false )
                {
                    ThreadPool.QueueUserWorkItem ( new WaitCallback ( Work ) );
                }
            }
            finally
            {
                System.Threading.Monitor.Exit ( Queue );
            }
        }
        #endregion

        #region /// Private parts ///

        /// <summary>
        /// Registers itself as a worker, then loops: it claims the first unlocked entry under the
        /// lock, writes it to the database outside the lock, and removes it under the lock. It
        /// exits when the queue is empty or when a write throws.
        /// </summary>
        private void Work(object state)
        {
            #region Init

            try
            {
                System.Threading.Monitor.Enter ( Queue );

                if ( Queue == null )
                    return;
                // This early return leaves the counter unchanged, since it has not been
                // incremented yet.
                if ( _workingThreadCount >= _maxThreadCount )
                    return;
                ++_workingThreadCount;
            }
            finally
            {
                System.Threading.Monitor.Exit ( Queue );
            }

            #endregion

            LogInfo log = null;
            try
            {
                while ( true )
                {
                    log = null;

                    try
                    {
                        System.Threading.Monitor.Enter ( Queue );

                        if ( Queue.Count == 0 )
                        {
                            // The event is raised through EventHelper.OnAsyncEvent only when the
                            // queue has just become empty. The flag then blocks repeats until
                            // Write adds an entry.
                            if (!_isQueueEmpty)
                                EventHelper.OnAsyncEvent(
                                    new EventContext(QueueIsEmptyEvent, this, EventArgs.Empty));
                            _isQueueEmpty = true;
                            return;
                        }

                        // IsLocked marks entries that another worker is already writing, and
                        // claiming happens under the lock, so two workers do not take the same
                        // entry. If every entry is locked, log stays null and the loop checks
                        // again.
                        foreach ( LogInfo item in Queue )
                        {
                            if ( item.IsLocked )
                                continue;

                            log = item;
                            log.IsLocked = true;
                            break;
                        }
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit ( Queue );
                    }

                    if ( log != null )
                    {
                        #region Do work
                        // The database call runs outside the Queue lock so that Write is not held
                        // up. If the call throws, the entry is still queued and the catch block
                        // below unlocks it.
                        LogController.
                            AddData(DataProvider, log);
                        #endregion

                        try
                        {
                            System.Threading.Monitor.Enter ( Queue );

                            Queue.Remove(log);
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit ( Queue );
                        }
                    }
                }
            }
            catch
            {
                #region Rollback and pause work because of exception
                // Unlocking the claimed entry leaves it in the queue, so a later worker retries
                // it.
                try
                {
                    System.Threading.Monitor.Enter ( Queue );

                    if ( log != null )
                        log.IsLocked = false;
                }
                finally
                {
                    System.Threading.Monitor.Exit ( Queue );
                }

                bool dispose = false;
                try
                {
                    System.Threading.Monitor.Enter ( _lock );

                    // Only the first failure starts the timer. The period of -1 ms makes it fire
                    // once, after _timerPeriod (30 seconds by default).
                    if ( !_isPaused && _timer == null && !_isDisposed )
                    {
                        _timer = new Timer ( 
                            new TimerCallback( TimerWork ), null, _timerPeriod, TimeSpan.FromMilliseconds(-1));
                        _isPaused = true;
                    }
                    else
                        if ( _isDisposed )
                        {
                            // Once the provider is disposed no retry will happen, so the queue is
                            // cleared.
                            dispose = true;
                        }
                }
                finally
                {
                    System.Threading.Monitor.Exit ( _lock );
                }

                if ( dispose )
                {
                    try
                    {
                        System.Threading.Monitor.Enter ( Queue );
                        Queue.Clear();
                    }
                    finally
                    {
                        System.Threading.Monitor.Exit ( Queue );
                    }
                }
                #endregion
            }
            finally
            {
                #region Dispose
                try
                {
                    System.Threading.Monitor.Enter ( Queue );
                    
                    // Runs on every exit after registration: empty queue, failure or disposal.
                    --_workingThreadCount;
                }
                finally
                {
                    System.Threading.Monitor.Exit ( Queue );
                }
                #endregion
            }
        }

        /// <summary>
        /// Fires once after the pause. It clears the pause and discards the timer, and unless the
        /// provider is disposed it starts one worker, if below the limit, to resume draining the
        /// queue.
        /// </summary>
        private void TimerWork( object state )
        {
            try
            {
                System.Threading.Monitor.Enter ( _lock );

                _isPaused = false;
                if ( _timer != null )
                    _timer.Dispose();
                _timer = null;

                if ( _isDisposed )
                    return;
            }
            finally
            {
                System.Threading.Monitor.Exit ( _lock );
            }

            try
            {
                System.Threading.Monitor.Enter ( Queue );

                if (_workingThreadCount < _maxThreadCount)
                {
                    ThreadPool.QueueUserWorkItem(new WaitCallback(Work));
                }
            }
            finally
            {
                System.Threading.Monitor.Exit ( Queue );
            }
        }

        #region /// Check constraints ///
        /// <summary>
        /// Throws ObjectDisposedException once Dispose has run; within this class only Dispose
        /// calls it.
        /// </summary>
        private void CheckDisposed()
        {
            try
            {
                System.Threading.Monitor.Enter ( _lock );

                if ( _isDisposed == true )
                    throw new ObjectDisposedException(typeof(DbLogProvider).FullName);
            }
            finally
            {
                System.Threading.Monitor.Exit ( _lock );
            }
        }
        #endregion

        #endregion
    }
}
