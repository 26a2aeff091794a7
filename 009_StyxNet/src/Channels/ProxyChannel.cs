using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Xml;
using Styx.Logging;
using Styx;
using Styx.Configuration;
using Styx.Net.Services;
using Styx.Net.Services.Infrastructure;
using Styx.Net.Properties;

namespace Styx.Net.Channels
{
    /// <summary>
    /// Реализует <see cref="ICallProvider"/> на основе списка <see cref="IFactory{IChannel}"/>.
    /// <para>
    /// То есть: 1я <see cref="IFactory{IChannel}"/> связывает <see cref="ProxyChannel"/> и <see cref="IChannel"/> 1й, 
    /// 2я <see cref="IFactory{IChannel}"/> связывает ...и <see cref="IChannel"/> 2й, и т.д.
    /// </para>
    /// </summary>
    public sealed class ProxyChannel : IEventHandler, IDisposable, ICallProvider, ICallHandler
    {
        #region - Fields - 

        /// <summary>
        /// One logger is shared by all instances.
        /// </summary>
        private static ILogger _logger = LogManager.CreateLogger(typeof(ProxyChannel));
        
        /// <summary>
        /// Объект сихронизации
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// Содержит истину, если объект уже был закрыт(диспосед)
        /// </summary>
        /// <remarks>
        /// Помогает убедиться, что проки используется после Dispose. И если такое случается  - выбросить ObjectDisposedException.
        /// </remarks>
        private bool _isDisposed;
        private TimeSpan _answerTimeout;
        /// <summary>
        /// Конфигурация фабрики каналов
        /// </summary>
        /// <remarks>
        /// Первоначальная конфигурация фабрики каналов, по которой создается внутренний канал, используется при инициализации канала. 
        /// <para>При попытке переоткрытия используется эта же конфигурация.
        /// Но при успешном переоткрытии начинает использоваться конфигурация той фабрики, которая сработала при переоткрытии. Что позволяет при переоткрытии
        /// переключаться между разными каналами.
        /// </para>
        /// Например, канал к серверу по TCP. Сначала используется TcpChannelFactory. Потом происходит обрыв и переоткрытие. Используется NamedPipeChannelFactory, 
        /// и канал переоткрывается к серверу по именованному каналу. И только потом, когда сеть опять починится, канал опять переоткроется к серверу по TCP.
        /// </remarks>
        private IEnumerator<IFactory<IChannel>> _channelFactories;
        /// <summary>
        /// Содержит инстанс внутреннего канала, которому передаются все вызовы.
        /// Создать его - вызвать _channelFactories.Current.Create().
        /// </summary>
        /// <remarks>Объект создается фабрикой.</remarks>
        private IChannel _primaryChannel;
        /// <summary>
        /// Сессия
        /// </summary>
        private Session _session;
        /// <summary>
        /// Состояние канала
        /// </summary>
        private ChannelState _state;
        /// <summary>
        /// Возвращаться в начало списка фабрик при успешном переоткрытии
        /// </summary>
        /// <remarks>
        /// Для случая, когда автоматическое переоткрытие открывает совсем не тот канал.
        /// Например, родительская нода отвалилась и сработал таймаут авторебаланса. Канал открылся на корневойсервер
        /// (самостоятельная нода). Но в нашем случае не нужно, чтобы мы навсегда осталисть на корневом сервере,
        /// значит нужно вернуться в начало фабрик и пытаться открыться к родительской ноде.
        /// </remarks>
        private volatile bool _resetOnSuccess;
        /// <summary>
        /// Разрешено ли переоткрытие
        /// </summary>
        private volatile bool _autoReopen;
        /// <summary>
        /// Интервал ожидания для переоткрытия
        /// </summary>
        private TimeSpan _reopenInterval;
        /// <summary>
        /// Флаг указывает, происходит переоткрытие
        /// </summary>
        private volatile bool _reopening;
        /// <summary>
        /// Событие: установка считает "выход", чтобы остановить попытку переоткрытия.
        /// </summary>
        /// <remarks>Устанавливается при закрытии и освобождении канала.</remarks>
        private ManualResetEvent _exitEvent;
        /// <summary>
        /// Сигнал для закрытия
        /// </summary>
        /// <remarks>
        /// Сброс происходит при начале переоткрытия.
        /// Установка - по окончании переоткрытия.
        /// </remarks>
        private ManualResetEvent _waitEvent;
        /// <summary>
        /// Результат Begin операции, которая выполняется сейчас
        /// </summary>
        /// <remarks>Метод End должен вызвать Complete для данного объекта</remarks>
        private AsyncResult<ProxyChannel, object> _openResult;
        /// <summary>
        /// Хранит прокси для сервисов
        /// </summary>
        private Dictionary<Guid, Dictionary<Type, object>> _proxies = new Dictionary<Guid, Dictionary<Type, object>>();

        #endregion

        #region - Ctors -

        /// <summary>
        /// Конструктор, без платформы.
        /// </summary>
        private ProxyChannel()
        {
            //Блокировка
            _lock = new object();
            //Обнуляем фабрики
            _channelFactories = null;
            //Обнуляем первоначальный канал
            _primaryChannel = null;
            //Время ожидания ответа
            _answerTimeout = TimeSpan.FromSeconds(7.0);
            //Обнуляем сессию
            _session = null;
            //Готовность 
            _state = ChannelState.Created;
            //Возвращаться в нулевую фабрику при переоткрытии
            _resetOnSuccess = false;
            //Разрешено ли переоткрытие
            _autoReopen = true;
            //Время переоткрытия
            _reopenInterval = TimeSpan.FromSeconds(10.0);
            //Флаг, что мы не пытаемся переоткрыться
            _reopening = false;
            //Событие выхода
            _exitEvent = new ManualResetEvent(false);
            //Сигнал для закрытия
            _waitEvent = new ManualResetEvent(true);
            //Обнуляем результат операции Begin
            _openResult = null;
        }

        /// <summary>
        /// Создает экземпляр класса согласно конфигурации совершая необходимые операции.
        /// </summary>
        /// <param name="config">Конфигурация.</param>
        /// <exception cref="ConfigurationException">Произошла ошибка в процессе работы с конфигурацией.</exception>
        /// <exception cref="Exception">Произошла ошибка в фабриках.</exception>
        public ProxyChannel(XmlNode config)
            : this()
        {
            //Задается возможность контролировать переоткрытие канала
            _autoReopen = ConfigurationManager.ReadValue<bool>(config.SelectSingleNode("autoReopen"), true);
            //Задается интервал переоткрытия
            _reopenInterval = ConfigurationManager.ReadValue<TimeSpan>(config.SelectSingleNode("reopenInterval"), TimeSpan.FromSeconds(10.0));
            // reopenInterval from configuration must lie between zero and one day inclusive. The
            // ReopenInterval property setter itself accepts only 1 s or more.
            if ((_reopenInterval < TimeSpan.Zero) || (_reopenInterval > TimeSpan.FromDays(1.0)))
            {
                throw new ConfigurationException(Resources.Msg_ReopenIntervalCannotBeNegativeOrMoreThanOneDay);
            }
            //Задается время ожидания ответа
            _answerTimeout = ConfigurationManager.ReadValue<TimeSpan>(config.SelectSingleNode("answerTimeout"), TimeSpan.FromSeconds(7.0));
            // answerTimeout from configuration must lie between zero and one hour inclusive; 7 s
            // is used when the node is absent.
            if ((_answerTimeout < TimeSpan.Zero) || (_answerTimeout > TimeSpan.FromHours(1.0)))
            {
                throw new ConfigurationException(Resources.Msg_AnswerTimeoutCannotBeNegativeOrMoreThanOneHour);
            }

            //Объект отсутствует
            _openResult = null;
            XmlNode factoriesNode = config.SelectSingleNode("factories");
            // A missing, null or empty attribute leaves resetOnSuccess false. Any other value must
            // parse as a bool, "true" or "false" in any case, or bool.Parse throws
            // FormatException.
            if ((factoriesNode != null) && (factoriesNode.Attributes["resetOnSuccess"] != null)
                && (factoriesNode.Attributes["resetOnSuccess"].Value != null) && (factoriesNode.Attributes["resetOnSuccess"].Value != string.Empty))
            {
                _resetOnSuccess = bool.Parse(factoriesNode.Attributes["resetOnSuccess"].Value);
            }
            List<IFactory<IChannel>> channelFactories = new List<IFactory<IChannel>>();
            //Чтение конфигурации с помощью ConfigurationManager
            XmlNodeList factories = config.SelectNodes("factories/factory");
            // Factories are kept in document order, which is the order a reopen tries them. With
            // no factory nodes the list is empty and Current stays null.
            foreach (XmlNode factory in factories)
            {
                channelFactories.Add(ConfigurationManager.ReadValue<IFactory<IChannel>>(factory));
            }
            this._channelFactories = channelFactories.GetEnumerator();
            // Positions on the first factory, which Open and BeginOpen use through Current.
            this._channelFactories.MoveNext();
        }

        /// <summary>
        /// Создает экземпляр класса, используя заранее заданый обьект фабрики.
        /// </summary>
        /// <param name="channelFactory">Фабрика<see cref="IChannel"/>.</param>
        public ProxyChannel(IFactory<IChannel> channelFactory)
            : this()
        {
            List<IFactory<IChannel>> channelFactories = new List<IFactory<IChannel>>();
            // With a single factory, every reopen retries that same factory.
            channelFactories.Add(channelFactory);
            //Текущая конфигурация фабрики каналов
            this._channelFactories = channelFactories.GetEnumerator();
            this._channelFactories.MoveNext();
        }

        /// <summary>
        /// Создает экземпляр класса, используя заранее заданное перечисление фабрик.
        /// </summary>
        /// <param name="channelFactories">Перечисление <see cref="IFactory{IChannel}"/>.</param>
        public ProxyChannel(IEnumerator<IFactory<IChannel>> channelFactories)
            : this()
        {
            // Reset is called here and again during reopens. An enumerator that does not support
            // Reset, such as one from a C# iterator method, throws NotSupportedException.
            this._channelFactories = channelFactories;
            this._channelFactories.Reset();
            this._channelFactories.MoveNext();
        }

        #endregion

        #region - Public Members -

        #region - Dispose, close, open -

        /// <summary>
        /// Освобождает все ресурсы, связанные с данной оболочкой.
        /// </summary>
        public void Dispose()
        {
            // Disposes cached proxies while the channel still serves their unsubscribes, then marks
            // the object disposed, stops any reopen and tears down the channel, in that order.
            //Обнулить прокси
            lock (_proxies)
            {
                // Cached proxies that implement IDisposable are disposed and the cache emptied
                // before the channel is torn down.
                foreach (var sp in _proxies)
                {
                    foreach (var p in sp.Value)
                    {
                        if (p.Value is IDisposable)
                        {
                            (p.Value as IDisposable).Dispose();
                        }
                    }
                }
                _proxies.Clear();
            }
            lock (_lock)
            {
                // The flag is set under the lock before the channel's cleanup, so every later
                // checked call throws ObjectDisposedException; a second Dispose does nothing.
                if (_isDisposed)
                {
                    return;
                }
                _isDisposed = true;
            }
            //Закрываем события
            if (_exitEvent != null)
            {
                _exitEvent.Set();
                // Same bounded wait as in CloseChannel. The events are then closed for good,
                // which makes any later ReopenChannel return early; a reopen still running after
                // the wait keeps them, so it sees the exit event and ends.
                if ((_waitEvent == null) || _waitEvent.WaitOne(TimeSpan.FromSeconds(_reopenInterval.TotalSeconds * 2.0), false))
                {
                    if (_waitEvent != null)
                    {
                        _waitEvent.Close();
                        _waitEvent = null;
                    }
                    _exitEvent.Close();
                    _exitEvent = null;
                }
            }

            DestroyPrimaryChannel();
        }

        /// <summary>
        /// Берет или задает значение таймаута ответа.
        /// <para>При попытке получить или задать значение - может быть выброшено исключение ObjectDisposedException, если данный объект был разрушен.</para>
        /// </summary>
        /// <exception cref="ObjectDisposedException">Данный объект был разрушен.</exception>
        public TimeSpan AnswerTimeout
        {
            get
            {
                TimeSpan result;
                lock (_lock)
                {
                    CheckDisposed();
                    result = _answerTimeout;
                }
                return result;
            }
            set
            {
                lock (_lock)
                {
                    CheckDisposed();
                    // A new timeout is applied to the current session at once as well as stored.
                    if (_session != null)
                    {
                        _session.CallProvider.AnswerTimeout = value;
                    }
                    _answerTimeout = value;
                }
            }
        }

        /// <summary>
        /// Получает состояние канала.
        /// </summary>
        public ChannelState State
        {
            get
            {
                ChannelState result;
                lock (_lock)
                {
                    result = _state;
                }
                return result;
            }
        }

        /// <summary>
        /// Берет или задает значение, возвращаться ли в начало списка фабрик канала при успешном переоткрытии, 
        /// или запоминать текущую фабрику и при переоткрытии пробовать сначала ее.
        /// </summary>
        public bool ResetOnSuccess
        {
            get
            {
                return _resetOnSuccess;
            }
            set
            {
                _resetOnSuccess = value;
            }
        }

        /// <summary>
        /// Устанавливает или возвращает интервал времени, по которому осуществляется переоткрытие.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">Устанавливаемое значение меньше 1 секунды.</exception>
        public TimeSpan ReopenInterval
        {
            get
            {
                TimeSpan result;
                lock (_lock)
                {
                    result = _reopenInterval;
                }
                return result;
            }
            set
            {
                // Values below 1 s are rejected; there is no upper limit here.
                if (value < TimeSpan.FromSeconds(1.0))
                {
                    throw new ArgumentOutOfRangeException("ReopenInterval", value, Resources.Msg_ValueMustBeGreaterThan1Sec);
                }
                lock (_lock)
                {
                    _reopenInterval = value;
                }
            }
        }

        /// <summary>
        /// Берет или задает возможность переоткрытия канала.
        /// </summary>
        public bool AutoReopen
        {
            get
            {
                bool result;
                lock (_lock)
                {
                    result = _autoReopen;
                }
                return result;
            }
            set
            {
                lock (_lock)
                {
                    _autoReopen = value;
                }
            }
        }

        /// <summary>
        /// Создает прокси для удаленного интерфейса.
        /// Обратите внимание, что объект будет кеширован до тех пор, пока не будет вызван Dispose.
        /// Т.е. если создать объект с таким же типом и такми же Uid - будет возвращен тот же самый объект.
        /// </summary>
        /// <typeparam name="T">Тип создаваемого прокси.</typeparam>
        /// <param name="serviceUid"><see cref="Guid"/> идентификатор серверного сервиса.</param>
        /// <returns>Прокси для взаимодействия с удаленным сервисом.</returns>
        public T CreateProxy<T>(Guid serviceUid) where T : class
        {
            CheckDisposed();
            lock (_proxies)
            {
                // The cache key is the pair of service uid and T. The same pair returns the same
                // instance until Dispose, while another T for the same uid gets its own proxy.
                if (_proxies.ContainsKey(serviceUid) && _proxies[serviceUid].ContainsKey(typeof(T)))
                {
                    return (T)_proxies[serviceUid][typeof(T)];
                }
                else
                {
                    var proxyType = InterfaceManager.GetInterfaceProxyType(typeof(T));
                    // The proxy type must have a (Guid, Type, ICallProvider) constructor,
                    // otherwise GetConstructor returns null.
                    var proxyConstructor = proxyType.GetConstructor(new Type[] { typeof(Guid), typeof(Type), typeof(ICallProvider) });
                    // Proxies get this object, not the session, as their call provider, so they
                    // keep working after a reopen replaces the session.
                    var proxy = (T)proxyConstructor.Invoke(new object[] { serviceUid, typeof(T), this });
                    if (!_proxies.ContainsKey(serviceUid))
                    {
                        _proxies.Add(serviceUid, new Dictionary<Type, object>());
                    }
                    _proxies[serviceUid].Add(typeof(T), proxy);
                    return proxy;
                }
            }
        }

        /// <summary>
        /// Открывает канал, используя текущую фабрику каналов.
        /// </summary>
        public void Open()
        {
            CheckDisposed();
            lock (_lock)
            {
                // While a reopen or another open is in progress, Open returns without error and
                // without events; it throws only in Closing. From Opened it rebuilds the channel.
                if (this._reopening)
                {
                    return;
                }
                if (this._state == ChannelState.Opening)
                {
                    return;
                }
                if (this._state == ChannelState.Closing)
                {
                    throw new Exception(Resources.Msg_ChannelIsClosingAndCanNotBeOpened);
                }
                // The state changes under the lock, but events are raised after it is released, so
                // handlers can read State.
                this._state = ChannelState.Opening;
            }
            //Событие Opening
            EventHelper.OnEvent(new EventContext(Opening, this, EventArgs.Empty, _logger, false));
            try
            {
                //открываем канал
                this.CreatePrimaryChannel();
                // A synchronous open never auto-reopens. Any error tears the channel down, sets
                // Faulted, raises Faulted and is rethrown.
                this._session.CallProvider.Open();
                lock (_lock)
                {
                    this._state = ChannelState.Opened;
                }
                //Событие Opened
                EventHelper.OnEvent(new EventContext(Opened, this, EventArgs.Empty, _logger, false));
            }
            catch (Exception e)
            {
                //закрываем канал
                this.DestroyPrimaryChannel();
                lock (_lock)
                {
                    //меняем состояние и выбрасываем исключение
                    this._state = ChannelState.Faulted;
                }
                //Событие Faulted
                EventHelper.OnEvent(new EventContext(Faulted, this, EventArgs.Empty, _logger, false));
                throw e;
            }
        }

        /// <summary>
        /// Запускает асинхронное открытие канала.
        /// </summary>
        /// <param name="callback">Делегат <see cref="AsyncCallback"/>, который принимает информацию о состоянии.</param>
        /// <param name="state">Объект, содержащий информацию метода.</param>
        /// <remarks>После начала операции можно закрыть объект посредством вызова метода End.</remarks>
        /// <returns><see cref="System.IAsyncResult"/></returns>
        public IAsyncResult BeginOpen(AsyncCallback callback, object state)
        {
            CheckDisposed();
            lock (_lock)
            {
                // Returns null, not an IAsyncResult, when already Opened or Opening. Callers must
                // check for it, because EndOpen rejects null.
                if ((_state == ChannelState.Opened) || (_state == ChannelState.Opening))
                {//если состояние открыт или в процессе открытия - выходим
                    return null;
                }
                //состояние в процессе открытия
                _state = ChannelState.Opening;
            }
            try
            {
                this.CreatePrimaryChannel();
                // Stored so that EndOpen can verify it gets the result of the latest BeginOpen,
                // and OpenCallback receives it as its state.
                this._openResult = new AsyncResult<ProxyChannel, object>(this, callback, state);
                this._session.CallProvider.BeginOpen(OpenCallback, this._openResult);
                return this._openResult;
            }
            catch (Exception ex)
            {
                _logger.Write(Severity.Error, Category.Channel, ex.Message, ex.ToString());
                lock (_lock)
                {
                    //если состояние faulted - выбрасываем исключение
                    if (_state == ChannelState.Faulted)
                    {
                        throw ex;
                    }
                    //иначе состояние faulted
                    _state = ChannelState.Faulted;
                }
                //Событие Faulted
                EventHelper.OnEvent(new EventContext(Faulted, this, EventArgs.Empty, _logger, false));
                throw ex;
            }
        }

        /// <summary>
        /// Завершает открытие объекта, начатое с помощью метода BeginOpen.
        /// </summary>
        /// <param name="asyncResult">Объект <see cref="IAsyncResult"/>, возвращаемый метода BeginOpen.</param>
        public void EndOpen(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                throw new ArgumentNullException("asyncResult");
            }
            AsyncResult<ProxyChannel, object> result = asyncResult as AsyncResult<ProxyChannel, object>;
            // Only the result of the latest BeginOpen is accepted. It is cleared next, so a second
            // EndOpen with the same result throws ArgumentException.
            if (((result == null) || (result.Source != this)) || (result != this._openResult))
            {
                throw new ArgumentException(string.Format(Resources.Tmp_InvalidAsyncResult, "asyncResult", "BeginOpen"), "asyncResult");
            }
            this._openResult = null;
            try
            {
                using (result)
                {
                    if (!result.IsCompleted)
                    {
                        // While a reopen owns the result, this blocks until ReopenChannel
                        // completes it, which may take several reopen intervals.
                        result.AsyncWaitHandle.WaitOne();
                    }
                    if (result.Exception != null)
                    {
                        throw result.Exception;
                    }
                }
                lock (_lock)
                {
                    this._state = ChannelState.Opened;
                }
                //Событие Opened
                EventHelper.OnEvent(new EventContext(Opened, this, EventArgs.Empty, _logger, false));
            }
            catch
            {
                lock (_lock)
                {
                    // Same rule as in BeginOpen: an already Faulted state is not reported twice.
                    if (_state == ChannelState.Faulted)
                    {
                        throw;
                    }
                    _state = ChannelState.Faulted;
                }
                //Событие Faulted
                EventHelper.OnEvent(new EventContext(Faulted, this, EventArgs.Empty, _logger, false));
                throw;
            }
        }

        /// <summary>
        /// Закрывает подключение.
        /// </summary>
        public void Close()
        {
            var result = BeginClose(null, null);
            // Null means the channel was already Closed or Closing, so there is nothing to wait
            // for.
            if (result == null)
            {
                return;
            }
            result.AsyncWaitHandle.WaitOne();
            EndClose(result);
        }

        /// <summary>
        /// Запускает асинхронное закрытие канала.
        /// </summary>
        /// <param name="callback">Делегат <see cref="AsyncCallback"/>, который принимает информацию о состоянии.</param>
        /// <param name="state">Объект, содержащий информацию метода.</param>
        /// <returns><see cref="IAsyncResult"/>.</returns>
        /// <remarks>После начала операции можно закрыть объект посредством вызова метода End. </remarks>
        public IAsyncResult BeginClose(AsyncCallback callback, object state)
        {
            // Closing stays set until EndClose, and during it calls are still forwarded. A close
            // may also start from Created or Faulted.
            lock (_lock)
            {
                //состояние закрыто или закрывается - выходим
                if ((_state == ChannelState.Closed) || (_state == ChannelState.Closing))
                    return null;
                //состояние которое закрывается
                _state = ChannelState.Closing;
            }
            //Событие Closing
            EventHelper.OnEvent(new EventContext(Closing, this, EventArgs.Empty, _logger, false));
            //закрываем асинзронно в другом потоке
            var result = new AsyncResult<ProxyChannel, object>(this, callback, state);
            // Closing runs on a pool thread because it may wait up to twice ReopenInterval for a
            // reopen to end.
            ThreadPool.QueueUserWorkItem(CloseChannel, result);
            return result;
        }

        /// <summary>
        /// Завершает закрытие объекта, начатое с помощью метода BeginClose.
        /// </summary>
        /// <param name="asyncResult">Объект <see cref="IAsyncResult"/>, возвращаемый методом BeginClose.</param>
        /// <remarks>Этот метод зависает до тех пор, пока не завершится асинхронное закрытие.</remarks>
        public void EndClose(IAsyncResult asyncResult)
        {
            var result = asyncResult as AsyncResult<ProxyChannel, object>;
            if ((result == null) || (result.Source != this))
            {
                throw new ArgumentException(string.Format(Resources.Tmp_InvalidAsyncResult, "asyncResult", "BeginClose"), "asyncResult");
            }
            // The state becomes Closed and Closed is raised even if the close failed; the stored
            // error is rethrown afterwards. Nothing here waits for completion, which is why Close
            // waits on the handle first.
            lock (_lock)
            {
                //меняем состояние на закрыт
                _state = ChannelState.Closed;
            }
            //Событие Closed
            EventHelper.OnEvent(new EventContext(Closed, this, EventArgs.Empty, _logger, false));
            using (result)
            {
                if (result.Exception != null)
                {
                    throw result.Exception;
                }
            }
        }

        #endregion

        #region - CallProvider/CallHandler interface -

        /// <summary>
        /// Создает область сериализации.
        /// </summary>
        /// <returns>Область сериализации или <see langword="null"/>, если сессии нет.</returns>
        SerializationScope ICallProvider.CreateSerializationScope()
        {
            lock (_lock)
            {
                CheckDisposed();
                if (_session == null)
                {
                    return null;
                }
                return _session.CallProvider.CreateSerializationScope();
            }
        }

        /// <summary>
        /// Создает инстанс сервиса по его UID.
        /// </summary>
        /// <param name="serviceId">Uid сервиса.</param>
        void ICallProvider.CreateInstance(Guid serviceId)
        {
            lock (_lock)
            {
                CheckDisposed();
                // Gate repeated in the forwarding methods. Calls pass in Opened and also in
                // Closing, so requests issued while a close runs on the pool thread still reach
                // the session. In Closing during a reopen they are rejected, because the session
                // is being rebuilt.
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            _session.CallProvider.CreateInstance(serviceId);
        }

        /// <summary>
        /// Создает инстанс сервиса по его UID. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid сервиса.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginCreateInstance(Guid serviceId, AsyncCallback callback, object state)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.BeginCreateInstance(serviceId, callback, state);
        }

        /// <summary>
        /// Завершает создание инстанса сервиса по его UID.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        void ICallProvider.EndCreateInstance(IAsyncResult asyncResult)
        {
            // The End methods skip the state gate and the disposed check and go straight to the
            // current session.
            _session.CallProvider.EndCreateInstance(asyncResult);
        }

        /// <summary>
        /// Удаляет инстанс сервиса по его UID.
        /// </summary>
        /// <param name="serviceId">Uid сервиса.</param>
        void ICallProvider.DestroyInstance(Guid serviceId)
        {
            lock (_lock)
            {//if channel is not opened - exit
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            _session.CallProvider.DestroyInstance(serviceId);
        }

        /// <summary>
        /// Удаляет инстанс сервиса по его UID. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid сервиса.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns> 
        IAsyncResult ICallProvider.BeginDestroyInstance(Guid serviceId, AsyncCallback callback, object state)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.BeginDestroyInstance(serviceId, callback, state);
        }

        /// <summary>
        /// Завершает удаление инстанса сервиса по его UID.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        void ICallProvider.EndDestroyInstance(IAsyncResult asyncResult)
        {
            _session.CallProvider.EndDestroyInstance(asyncResult);
        }

        /// <summary>
        /// Вызывает метод.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="methodId">Id метода.</param>
        /// <param name="oneWay">Не синхронизироваться.</param>
        /// <param name="isAsynchronous">Асинхронный вызов.</param>
        /// <param name="args">Список сериализованных аргументов.</param>
        /// <returns>Сериализованное возвращаемое значение.</returns>
        byte[] ICallProvider.InvokeMethod(Guid serviceId, Guid interfaceId, Int32 methodId, bool oneWay, bool isAsynchronous, List<byte[]> args)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.InvokeMethod(serviceId, interfaceId, methodId, oneWay, isAsynchronous, args);
        }

        /// <summary>
        /// Вызывает метод. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="methodId">Id метода.</param>
        /// <param name="oneWay">Не синхронизироваться.</param>
        /// <param name="isAsynchronous">Асинхронный вызов.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="args">Список сериализованных аргументов.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginInvokeMethod(Guid serviceId, Guid interfaceId, Int32 methodId, bool oneWay, bool isAsynchronous, List<byte[]> args, AsyncCallback callaback, object state)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.BeginInvokeMethod(serviceId, interfaceId, methodId, oneWay, isAsynchronous, args, callaback, state);
        }

        /// <summary>
        /// Завершает вызов метода.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        /// <param name="args">Изменяющийся список аргументов (out).</param>
        /// <returns>Сериализованное возвращаемое значение.</returns>
        byte[] ICallProvider.EndInvokeMethod(IAsyncResult asyncResult, List<byte[]> args)
        {
            lock (_lock)
            {
                // This End method is gated by state, unlike the other End methods, but has no
                // disposed check.
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.EndInvokeMethod(asyncResult, args);
        }

        /// <summary>
        /// Получить данные свойства.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="propertyId">Id свойства.</param>
        /// <returns>Сериализованное значение.</returns>
        byte[] ICallProvider.GetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.GetProperty(serviceId, interfaceId, propertyId);
        }

        /// <summary>
        /// Получить данные свойства. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="propertyId">Id свойства.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginGetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, AsyncCallback callback, object state)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.BeginGetProperty(serviceId, interfaceId, propertyId, callback, state);
        }

        /// <summary>
        /// Завершить получение данных свойства.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        /// <returns>Сериализованное значение.</returns>
        byte[] ICallProvider.EndGetProperty(IAsyncResult asyncResult)
        {
            return _session.CallProvider.EndGetProperty(asyncResult);
        }

        /// <summary>
        /// Установить данные свойства.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="propertyId">Id свойства.</param>
        /// <param name="value">Сериализованное значение.</param>
        void ICallProvider.SetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, byte[] value)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            _session.CallProvider.SetProperty(serviceId, interfaceId, propertyId, value);
        }

        /// <summary>
        /// Установить данные свойства. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="propertyId">Id свойства.</param>
        /// <param name="value">Сериализованное значение.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginSetProperty(Guid serviceId, Guid interfaceId, Int32 propertyId, byte[] value, AsyncCallback callback, object state)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.BeginSetProperty(serviceId, interfaceId, propertyId, value, callback, state);
        }

        /// <summary>
        /// Завершить установку данных свойства.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        void ICallProvider.EndSetProperty(IAsyncResult asyncResult)
        {
            _session.CallProvider.EndSetProperty(asyncResult);
        }

        /// <summary>
        /// Подписаться на событие.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="eventId">Id события.</param>
        void ICallProvider.SubscribeToEvent(Guid serviceId, Guid interfaceId, Int32 eventId)
        {
            lock (_lock)
            {//if channel is not opened - exit
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            // If the inner provider is not Opened, the subscription is skipped without an error.
            if (_session == null || _session.CallProvider == null || _session.CallProvider.State != ChannelState.Opened)
            {//if channel is not opened - exit
                return;
            }
            _session.CallProvider.SubscribeToEvent(serviceId, interfaceId, eventId);
        }

        /// <summary>
        /// Подписаться на событие. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="eventId">Id события.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginSubscribeToEvent(Guid ServiceId, Guid interfaceId, Int32 eventId, AsyncCallback callback, object state)
        {
            lock (_lock)
            {//if channel is not opened - exit
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            // Returns null instead of an IAsyncResult when the inner provider is not Opened, so
            // callers must handle null.
            if (_session == null || _session.CallProvider == null || _session.CallProvider.State != ChannelState.Opened)
            {
                return null;
            }
            return _session.CallProvider.BeginSubscribeToEvent(ServiceId, interfaceId, eventId, callback, state);
        }

        /// <summary>
        /// Завершить подписку на событие.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        void ICallProvider.EndSubscribeToEvent(IAsyncResult asyncResult)
        {
            _session.CallProvider.EndSubscribeToEvent(asyncResult);
        }

        /// <summary>
        /// Отписаться от события.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="eventId">Id события.</param>
        void ICallProvider.UnsubscribeFromEvent(Guid serviceId, Guid interfaceId, Int32 eventId)
        {
            lock (_lock)
            {//if channel is not opened - exit
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            if (_session == null || _session.CallProvider == null || _session.CallProvider.State != ChannelState.Opened)
            {
                return;
            }
            _session.CallProvider.UnsubscribeFromEvent(serviceId, interfaceId, eventId);
        }

        /// <summary>
        /// Отписаться от события. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="eventId">Id события.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginUnsubscribeFromEvent(Guid serviceId, Guid interfaceId, Int32 eventId, AsyncCallback callback, object state)
        {
            lock (_lock)
            {//if channel is not opened - exit
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            if (_session == null || _session.CallProvider == null || _session.CallProvider.State != ChannelState.Opened)
            {
                return null;
            }
            return _session.CallProvider.BeginUnsubscribeFromEvent(serviceId, interfaceId, eventId, callback, state);
        }

        /// <summary>
        /// Завершить отписку от события.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        void ICallProvider.EndUnsubscribeFromEvent(IAsyncResult asyncResult)
        {
            _session.CallProvider.EndUnsubscribeFromEvent(asyncResult);
        }

        /// <summary>
        /// Вызвать событие.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="eventId">Id события.</param>
        /// <param name="oneWay">Не синхронизироваться.</param>
        /// <param name="args">Список сериализованных аргументов.</param>
        /// <returns>Список сериализованных аргументов (отправленный).</returns>
        byte[] ICallProvider.RaiseEvent(Guid serviceId, Guid interfaceId, Int32 eventId, bool oneWay, List<byte[]> args)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.RaiseEvent(serviceId, interfaceId, eventId, oneWay, args);
        }

        /// <summary>
        /// Вызвать событие. Асинхронная версия.
        /// </summary>
        /// <param name="serviceId">Uid серверного сервиса.</param>
        /// <param name="interfaceId">Uid интерфейса.</param>
        /// <param name="eventId">Id события.</param>
        /// <param name="oneWay">Не синхронизироваться.</param>
        /// <param name="args">Список сериализованных аргументов.</param>
        /// <param name="callback">Делегат вызываемый после завершения.</param>
        /// <param name="state">Произвольный объект, т.к. CallProvider не получает прямого доступа к этому объекту,
        /// этот объект может использоваться, например, вызывающим для предоставления дополнительных параметров.</param>
        /// <returns>Асинхронный результат.</returns>
        IAsyncResult ICallProvider.BeginRaiseEvent(Guid serviceId, Guid interfaceId, Int32 eventId, bool oneWay, List<byte[]> args, AsyncCallback callback, object state)
        {
            lock (_lock)
            {
                CheckDisposed();
                if (State != ChannelState.Opened && State != ChannelState.Closing)
                {//if channel is not opened - exit
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
                if (State == ChannelState.Closing && _reopening)
                {
                    throw new Exception(Resources.Msg_ChannelIsNotOpened);
                }
            }
            return _session.CallProvider.BeginRaiseEvent(serviceId, interfaceId, eventId, oneWay, args, callback, state);
        }

        /// <summary>
        /// Завершить вызов события.
        /// </summary>
        /// <param name="asyncResult">Асинхронный результат.</param>
        /// <returns>Список сериализованных аргументов (отправленный).</returns>
        byte[] ICallProvider.EndRaiseEvent(IAsyncResult asyncResult)
        {
            return _session.CallProvider.EndRaiseEvent(asyncResult);
        }

        /// <summary>
        /// Возвращает Uid интерфейса по типу и объекта.
        /// </summary>
        /// <param name="type">Тип.</param>
        /// <param name="instance">объект интерфейса.</param>
        /// <returns>Uid интерфейса.</returns>
        Guid? ICallProvider.GetInterfaceUid(Type type, object instance)
        {
            // An instance not registered with ServiceManager is wrapped in a new ObjectReference.
            IServiceReference serviceReference = ServiceManager.Instance.FindService(instance);
            if (serviceReference == null)
            {
                serviceReference = new ObjectReference(instance);
            }
            // The current session is attached to the reference only if it is not attached yet.
            if (!serviceReference.IsSessionAttached(_session))
            {
                serviceReference.AttachSession(_session);
            }
            return serviceReference.ServiceId;
        }

        #endregion

        #region - Events -

        /// <summary>
        /// Событие, возбуждаемое при попытке открыть подключение.
        /// </summary>
        public event EventHandler Opening;
        /// <summary>
        /// Событие, возбуждаемое при открытии подключения.
        /// </summary>
        public event EventHandler Opened;
        /// <summary>
        /// Событие, возбуждаемое при попытке закрыть подключение.
        /// </summary>
        public event EventHandler Closing;
        /// <summary>
        /// Событие, возбуждаемое при закрытии подключения.
        /// </summary>
        public event EventHandler Closed;
        /// <summary>
        /// Событие, возбуждаемое при ошибке подключения.
        /// </summary>
        public event EventHandler Faulted;
        /// <summary>
        /// Событие, возбуждаемое при вызове события от сервиса.
        /// </summary>
        event EventHandler<ServiceEventArgs> ICallProvider.EventRaised
        {
            add
            {
                _eventRaised += value;
            }
            remove
            {
                _eventRaised -= value;
            }
        }
        private EventHandler<ServiceEventArgs> _eventRaised;

        #endregion

        #endregion

        #region - Private & Protected Members  - 

        /// <summary>
        /// Используя фабрику текущего канала, создает канал.
        /// </summary>
        private void CreatePrimaryChannel()
        {
            // Any previous session and channel are torn down first. Calling this again, from Open
            // on an open channel or from a reopen attempt, therefore never leaves two sessions
            // alive.
            DestroyPrimaryChannel();
            // The factory is called outside the lock; only building the session and wiring its
            // events happen under it.
            this._primaryChannel = this._channelFactories.Current.Create();
            lock (_lock)
            {
                this._session = new Session(this._primaryChannel, this);
                this._session.CallProvider.AnswerTimeout = _answerTimeout;
                // Session events are relayed through this object. A session fault is what starts
                // an automatic reopen through FaultedHandler.
                this._session.CallProvider.EventRaised += new EventHandler<ServiceEventArgs>(this.CallManager_EventRaised);
                this._session.CallProvider.Faulted += new EventHandler(this.FaultedHandler);
            }
        }

        /// <summary>
        /// Уничтожает текущий канал.
        /// </summary>
        private void DestroyPrimaryChannel()
        {
            Session session = null;
            lock (_lock)
            {
                // The session is detached under the lock and closed outside it, so closing it does
                // not hold _lock. Errors during teardown are logged, never thrown.
                if (_session != null)
                {
                    session = this._session;
                    _session = null;
                }
            }
            if (session != null)
            {
                try
                {
                    // Only an Opened provider is closed; the session is disposed in every case.
                    if (session.CallProvider.State == ChannelState.Opened)
                    {
                        session.CallProvider.Close();
                    }
                    session.Dispose();
                }
                catch (Exception ex)
                {
                    _logger.Write(Severity.Warning, Category.Channel, ex.Message, ex.ToString());
                }
            }
            if (this._primaryChannel != null)
            {
                try
                {
                    if (this._primaryChannel is IDisposable)
                    {
                        (this._primaryChannel as IDisposable).Dispose();
                    }
                }
                catch (Exception ex)
                {
                    _logger.Write(Severity.Warning, Category.Channel, ex.Message, ex.ToString());
                }
                this._primaryChannel = null;
            }
        }

        /// <summary>
        /// СОбытие, срабатывающее при вызове серверного событие.
        /// </summary>
        /// <param name="sender">Объект вызывающий событие.</param>
        /// <param name="e">Параметры вызова события.</param>
        private void CallManager_EventRaised(object sender, ServiceEventArgs e)
        {
            // Events from the session are re-raised with this object as sender.
            EventHelper.OnEvent<ServiceEventArgs>(new EventContext<ServiceEventArgs>(this._eventRaised, this, e, _logger, false));
        }

        /// <summary>
        /// Метод, закрывающий канал.
        /// </summary>
        /// <param name="state">Состояние/состояния закрываемого канала.</param>
        private void CloseChannel(object state)
        {
            var result = state as AsyncResult<ProxyChannel, object>;
            if (result == null)
            {
                return;
            }
            // After Dispose the events are null and this wait is skipped.
            if (this._exitEvent != null)
            {//выход
                this._exitEvent.Set();
                if (this._waitEvent != null)
                {//ждем окончания переоткрытия
                    // Waits at most twice ReopenInterval for a running reopen to stop, for example
                    // 20 s with the default 10 s. _waitEvent starts signalled, so with no reopen
                    // running this returns at once.
                    TimeSpan timeout = TimeSpan.FromSeconds(this.ReopenInterval.TotalSeconds * 2.0);
                    this._waitEvent.WaitOne(timeout, false);
                }
                // Reset so that after this Close the channel can be opened and auto-reopened
                // again. An exit event left set would cancel the next reopen immediately.
                this._exitEvent.Reset();
            }
            this.DestroyPrimaryChannel();
            try
            {
                result.Complete();
            }
            catch (Exception ex)
            {
                _logger.Write(Severity.Warning, Category.Channel, ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Колбэк для метода начала открытия операции.
        /// </summary>
        /// <param name="asyncResult">Результат асинхронной операции.</param>
        private void OpenCallback(IAsyncResult asyncResult)
        {
            var result = asyncResult.AsyncState as AsyncResult<ProxyChannel, object>;
            if (result == null)
            {
                return;
            }
            try
            {  //завершаем открытие, если все ОК
                _session.CallProvider.EndOpen(asyncResult);
            }
            catch (SocketException ex)
            {
                //если ошибка сокета, пытаемся переоткрыться
                lock (_lock)
                {
                    if (_autoReopen)
                    {//если можно переоткрыться - пытаемся переоткрыться
                        // Only a SocketException hands over to a reopen, with the same result
                        // object. EndOpen keeps waiting until the reopen loop completes it,
                        // possibly after several intervals. Any other error, or AutoReopen off,
                        // completes the result with the error below.
                        ThreadPool.QueueUserWorkItem(ReopenChannel, result);
                        // Completing result is left to ReopenChannel from here on.
                        return;
                    }
                    result.Exception = ex;
                }
            }
            catch (Exception ex)
            {//если не ок - возвращаем исключение
                result.Exception = ex;
            }
            //выбрасываем результат
            try
            {
                result.Complete();
            }
            catch (Exception ex)
            {
                _logger.Write(Severity.Warning, Category.Channel, ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Обработчик событий при отказе.
        /// </summary>
        /// <param name="sender">Объект, инициализирующий событие.</param>
        /// <param name="e">Аргументы события.</param>
        private void FaultedHandler(object sender, EventArgs e)
        {
            // Runs when the current session reports a fault and decides whether to start an
            // automatic reopen.
            bool autoReopen = false;
            lock (_lock)
            {
                if (this._reopening)
                {
                    return;
                }
                // Faults are ignored while already Faulted or Opening, so a failing Open or a
                // reopen in progress does not start another reopen.
                if ((this._state == ChannelState.Faulted) || (this._state == ChannelState.Opening))
                {
                    return;
                }
                autoReopen = this._autoReopen;
                if (autoReopen)
                {
                    // The state becomes Opening rather than Faulted. This keeps the call gates
                    // rejecting calls until the reopen succeeds and makes repeated fault
                    // notifications from the same failure ignored.
                    this._state = ChannelState.Opening;
                }
                else
                {
                    this._state = ChannelState.Faulted;
                }
            }
            //Событие Faulted
            EventHelper.OnEvent(new EventContext(Faulted, this, EventArgs.Empty, _logger, false));
            if (autoReopen)
            {//Событие Opening
                EventHelper.OnEvent(new EventContext(Opening, this, EventArgs.Empty, _logger, false));
            }
            {//пытаемся переоткрыться
                lock (_lock)
                {
                    if (autoReopen)
                    {
                        // Queued with no state, so ReopenChannel raises Opened or Faulted itself
                        // when it ends.
                        ThreadPool.QueueUserWorkItem(ReopenChannel);
                    }
                }
            }
        }

        /// <summary>
        /// Переоткрывает канал.
        /// </summary>
        /// <param name="state">Результат асинронной операции.</param>
        private void ReopenChannel(object state)
        {
            // After Dispose the events are closed and set to null, so a reopen queued earlier only
            // logs a warning and returns.
            if ((_exitEvent == null) || (_waitEvent == null))
            {
                _logger.Write(Severity.Warning, Category.Other, Resources.Msg_EventsAreNotInitialized);
                return;
            }
            AsyncResult<ProxyChannel, object> asyncResult = state as AsyncResult<ProxyChannel, object>;
            lock (_lock)
            {
                if (_reopening)
                {//if reopening is running yet - exit
                    _logger.Write(Severity.Information, Category.Other, Resources.Msg_ReopeningIsAlreadyRun);
                    return;
                }
                // _reopening is set and _waitEvent reset under one lock. This makes CloseChannel
                // and Dispose wait for this loop, and makes a second queued reopen, from
                // FaultedHandler or OpenCallback, log and return at once.
                _reopening = true;
                _waitEvent.Reset();
            }
            // Outer retry loop of a reopen. Each round first waits ReopenInterval and then tries
            // the factories from the current one onward. It ends when the state becomes Opened,
            // when AutoReopen is switched off, or when Close or Dispose sets the exit event. With
            // the default 10 s interval, the first attempt after a fault comes 10 s later, not at
            // once.
            while (this.State != ChannelState.Opened)
            {
                TimeSpan reopenInterval;
                lock (_lock)
                {
                    if (!_autoReopen)
                    {
                        // A reopen started by BeginOpen reports that it gave up, so EndOpen does
                        // not mark the channel Opened.
                        if (asyncResult != null)
                        {
                            asyncResult.Exception = new Exception("Canceled");
                        }
                        break;
                    }
                    reopenInterval = _reopenInterval;
                }
                //или таймаут вышел или евент - выходим
                if (_exitEvent.WaitOne(reopenInterval, true))
                {
                    // Reaching here means the wait above returned true, so Close or Dispose set
                    // the exit event and the reopen is cancelled. A timed-out wait means it is
                    // time for the next attempt instead. For a reopen started by OpenCallback, the
                    // "Canceled" exception set below is what EndOpen rethrows.
                    if (asyncResult == null)
                    {//если переоткрытие - выходим
                        break;
                    }
                    //Если нет - сообщаем, что закрылись
                    asyncResult.Exception = new Exception("Canceled");
                    break;
                }
                // One pass over the factory list. Example with factories A, B, C and B current: B
                // fails and C is tried at once. C fails, MoveNext returns false, the enumerator is
                // rewound to A and the pass ends. A is tried only after the next interval.
                for (; ; )
                {
                    try
                    {
                        //создаем канал
                        this.CreatePrimaryChannel();
                        //открываем канал
                        this._session.CallProvider.Open();
                        //если мы не открылись - выбрасываем исключение
                        if (this._session.CallProvider.State != ChannelState.Opened)
                        {
                            // A provider that returns from Open without reaching Opened counts as
                            // a failure, so the next factory is tried.
                            throw new Exception(Resources.Msg_CallProviderIsInInvalidState);
                        }
                        //если мы открылись - выходим
                        lock (_lock)
                        {
                            this._state = ChannelState.Opened;
                        }
                        if (this._resetOnSuccess)
                        {//если возвращаемся, то переходим в начало

                            // With ResetOnSuccess the next reopen starts from the first factory
                            // again. Without it, the factory that just worked stays current and is
                            // tried first next time.
                            this._channelFactories.Reset();
                            //начало - MoveNext
                            this._channelFactories.MoveNext();
                        }
                        // For a reopen started from BeginOpen, EndOpen raises Opened, so it is
                        // raised here only for reopens that come from a fault.
                        if (asyncResult == null)
                        {//Событие Opened
                            EventHelper.OnEvent(new EventContext(Opened, this, EventArgs.Empty, _logger, false));
                        }
                    }
                    catch (Exception ex)
                    {
                        //если не получилось - уничтожаем канал
                        _logger.Write(Severity.Error, Category.Channel, ex.Message, ex.ToString());
                        // The failed session and channel are released before the next factory is
                        // tried.
                        this.DestroyPrimaryChannel();
                        //если следующей фабрики нет - переходим к начальной
                        if (!this._channelFactories.MoveNext())
                        {
                            // Rewinding before leaving keeps Current on a real factory for the
                            // next CreatePrimaryChannel, because an enumerator moved past its end
                            // has no usable Current.
                            this._channelFactories.Reset();
                            this._channelFactories.MoveNext();
                            //если нет - выходим
                            break;
                        }
                        //если есть переходим на следующую фабрику
                        continue;
                    }
                    break;
                }
            }
            // _waitEvent is signalled before the async result is completed, so Close and Dispose
            // waiting on it are released even if completion callbacks throw.
            this._waitEvent.Set();
            if (asyncResult != null)
            {
                try
                {
                    asyncResult.Complete();
                }
                catch (Exception ex)
                {
                    _logger.Write(Severity.Warning, Category.Network, ex.Message, ex.ToString());
                }
            }
            else if ((this.State != ChannelState.Opened) && (this.State != ChannelState.Closing))
            {//Событие Faulted, если открыться не получилось
                // A fault-driven reopen that ends without opening, while no close is running,
                // leaves the channel Faulted and reports it, so it can be opened again.
                lock (_lock)
                {
                    this._state = ChannelState.Faulted;
                }
                EventHelper.OnEvent(new EventContext(Faulted, this, EventArgs.Empty, _logger, false));
            }
            // _reopening stays true until this point. Until then FaultedHandler ignores faults
            // from sessions built inside the loop, Open returns without doing anything, and calls
            // in Closing are rejected.
            lock (_lock)
            {//флаг, что реоткрывание закончилось
                _reopening = false;
            }
        }

        //реализация IEventHandler
        byte[] IEventHandler.RaiseEventHandler(List<byte[]> args)
        {
            // Service, interface and index come from the calling context of the incoming call. A
            // handler can set e.Return to send a value back.
            ServiceEventArgs e = new ServiceEventArgs(CallingContext.Current.ServiceId, CallingContext.Current.InterfaceId,
                CallingContext.Current.Index, args);
            //Событие EventRaised
            EventHelper.OnEvent<ServiceEventArgs>(new EventContext<ServiceEventArgs>(_eventRaised, this, e));
            return e.Return;
        }

        #region - ICallHandler -

        //реализация ICallHandler
        byte[] ICallHandler.InvokeHandler(List<byte[]> args)
        {
            // Incoming calls are dispatched to the service registered in the session of the
            // current call.
            var service = CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId);
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            return intf.InvokeMethod(args);
        }

        //реализация ICallHandler
        void ICallHandler.BeginInvokeHandler(List<byte[]> args, AsyncCallback callback, object state)
        {
            var service = CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId);
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            // The service reference and the storage list travel in CallData, through the async
            // state, to EndInvokeHandler.
            var data = new CallData() { Service = service, Storage = new List<object>() };
            AsyncContext<CallData> context = new AsyncContext<CallData>(callback, state, data);
            intf.BeginInvokeMethod(args, data.Storage, InvokeCallback, context);
        }

        //реализация ICallHandler
        byte[] ICallHandler.EndInvokeHandler(IAsyncResult asyncResult, List<byte[]> args)
        {
            // Only the wrapper built by InvokeCallback is accepted.
            AsyncResultWrapper<CallData> wrapper = asyncResult as AsyncResultWrapper<CallData>;
            if (wrapper == null)
            {
                throw new ArgumentException(string.Format(Resources.Tmp_InvalidAsyncResult, "asyncResult", "BeginInvokeHandler"), "asyncResult");
            }
            var service = wrapper.Data.Service;
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            return intf.EndInvokeMethod(wrapper.AsyncResult, args, wrapper.Data.Storage);
        }

        //реализация ICallHandler
        byte[] ICallHandler.GetPropertyHandler()
        {
            var service = CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId);
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            return intf.GetProperty();
        }

        //реализация ICallHandler
        void ICallHandler.SetPropertyHandler(byte[] value)
        {
            var service = CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId);
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            intf.SetProperty(value);
        }

        //реализация ICallHandler
        void ICallHandler.AttachEventHandler()
        {
            var service = CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId);
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            intf.AttachEvent();
        }

        //реализация ICallHandler
        void ICallHandler.DetachEventHandler()
        {
            var service = CallingContext.Current.InternalSession.GetService(CallingContext.Current.ServiceId);
            var intf = service.GetInterface(CallingContext.Current.InterfaceId);
            intf.DetachEvent();
        }

        //реализация ICallHandler
        List<Guid> ICallHandler.CreateInstance()
        {
            // This side creates no instances on request and returns an empty list.
            return new List<Guid>();
        }

        //реализация ICallHandler
        void ICallHandler.DestroyInstance()
        {
        }

        private void InvokeCallback(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                return;
            }
            var context = asyncResult.AsyncState as AsyncContext<CallData>;
            if (context == null)
            {
                return;
            }
            try
            {
                // The inner result is wrapped with the caller's state and CallData, so
                // EndInvokeHandler can find the service and storage.
                var data = new AsyncResultWrapper<CallData>(asyncResult, context.State, context.Data);
                context.Callback(data);
            }
            catch
            {
                // If the caller's callback throws, a per-call service is disposed here and the
                // exception is not passed on.
                if (context.Data.Service != null && context.Data.Service.InstanceType == InstanceType.PerCall)
                {
                    ((IDisposable)context.Data.Service).Dispose();
                }
            }
        }

        /// <summary>
        /// CallData is a struct copied into the context and the wrapper; the Storage list inside
        /// them is the same object.
        /// </summary>
        private struct CallData
        {
            public IServiceReference Service;
            public List<object> Storage;
        }

        #endregion

        /// <summary>
        /// Проверка на Dispose.
        /// </summary>
        private void CheckDisposed()
        {
            // The lock is reentrant, so calls made while already holding _lock do not deadlock.
            lock (_lock)
            {
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name);
                }
            }
        }
        #endregion
    }
}
