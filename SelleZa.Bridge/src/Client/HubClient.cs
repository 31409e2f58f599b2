/*
 * Keeps a SignalR connection to the hub proxy "NotificationHub", holds a registry of cameras, and
 * answers the server's requests for a snapshot, the local time zone, the configuration, a token or
 * a live-stream URI. Each answer is built from the callback registry and sent back with a matching
 * "Send..." hub invoke. Connect stops and disposes the previous connection and its handler
 * subscriptions, then builds a new connection with a handshake query parameter, registers the
 * handlers and blocks until the WebSocket start completes. Connection state changes raise
 * Connected and Disconnected. An unrequested drop arms a 10-second timer that calls Reconnect. The
 * state-change handler and the five request handlers share _locker, while the camera list and
 * dictionary are guarded by locking the list itself.
 */
namespace SelleZa.Bridge.Client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Timers;
    using Authentication;
    using Domain;
    using Domain.DataTransfer.Messages.AppToBridge.Requests;
    using Domain.DataTransfer.Messages.AppToBridge.Responses;
    using Domain.DataTransfer.Messages.BridgeToApp.Requests;
    using EventArguments;
    using Microsoft.AspNet.SignalR.Client;
    using Microsoft.AspNet.SignalR.Client.Transports;
    using Newtonsoft.Json;

    public class HubClient : IDisposable
    {
        #region Fields

        /// <summary>
        /// Source of the snapshot bytes, the live-stream URIs and the optional assembly version
        /// used in the answers to hub requests.
        /// </summary>
        private readonly ICallbackRegistry _callbackRegistry;
        /// <summary>
        /// The list and the dictionary below are changed together and only under lock on this list.
        /// The dictionary gives the duplicate-Id check, and the list keeps insertion order for
        /// CameraCollection and the configuration answer.
        /// </summary>
        private readonly List<Camera> _cameraCollection = new List<Camera>();
        private readonly Dictionary<string, Camera> _idToCameraDictionary = new Dictionary<string, Camera>();
        /// <summary>
        /// Interval of 10000 ms. The Elapsed handler stops it first, so each Start produces at most
        /// one reconnect attempt.
        /// </summary>
        private readonly Timer _reconnectTimer = new Timer(10000);

        private HubConnection _connection;
        private IHubProxy _currentHub;
        private bool _disposedValue;
        /// <summary>
        /// Serializes connection state changes with the hub request handlers, so an answer is never
        /// built while State is changing.
        /// </summary>
        private readonly object _locker = new object();
        /// <summary>
        /// True only while the public Connect runs. A Disconnected state seen during a user-started
        /// attempt therefore does not arm the reconnect timer, and the failure reaches the caller
        /// as an exception instead.
        /// </summary>
        private bool _connectedByClient;
        /// <summary>
        /// Set by Disconnect and cleared at the start of every Connect. It keeps a requested stop
        /// from arming the reconnect timer.
        /// </summary>
        private bool _disconnectedByClient;
        /// <summary>
        /// Tokens returned by hub.On. They are disposed before each new proxy is built and on
        /// Dispose.
        /// </summary>
        private IDisposable _getSnapshotSubscription;
        private IDisposable _getCurrentDateTimeSubscription;
        private IDisposable _getConfigurationSubscription;
        private IDisposable _getTokenSubscription;
        private IDisposable _getLiveStreamSubscription;

        #endregion

        #region Properties

        /// <summary>
        /// Адрес хаба сигналР
        /// </summary>
        public string HubUrl { get; set; } = "https://relay-hub.example/";

        /// <summary>
        /// Флаг, указывающий следует ли производить попытки переподключения к серверу в случае обрыва связи
        /// </summary>
        public bool ReconnectEnabled { get; set; } = true;

        /// <summary>
        /// Идентификатор клиентского приложения (сервиса)
        /// </summary>
        public string ClientId { get; }

        /// <summary>
        /// Текущее состояние клиентского приложения (сервиса) относительного Центрального сервера
        /// </summary>
        public ClientState State { get; private set; } = ClientState.Disconnected;

        /// <summary>
        /// Провайдер аутентификации
        /// </summary>
        public IAuthenticationProvider AuthenticationProvider { get; private set; }

        /// <summary>
        /// Returns the internal list itself rather than a copy, so it reflects later AddCamera,
        /// TryRemoveCamera and Clear calls.
        /// </summary>
        public IEnumerable<Camera> CameraCollection => _cameraCollection;

        #endregion

        #region Events

        /// <summary>
        /// Событие, инициируемое в случае установления соединения со Центральным сервером
        /// </summary>
        public event EventHandler<EventArgs> Connected;

        /// <summary>
        /// Событие, инициируемое в случае обрыва соединения со Центральным сервером
        /// </summary>
        public event EventHandler<HubDisconnectedEventArgs> Disconnected;

        #endregion

        /// <summary>
        /// Only stores the arguments and hooks the timer's Elapsed handler. Neither the connection
        /// nor the timer is started here.
        /// </summary>
        public HubClient(string clientId, ICallbackRegistry callbackRegistry)
        {
            ClientId = clientId;
            _callbackRegistry = callbackRegistry;
            SubscribeOnTimers();
        }

        /// <summary>
        /// Устанавливает провайдер аутентификации
        /// </summary>
        /// <param name="authenticationProvider"></param>
        public void SetAuthenticationProvider(IAuthenticationProvider authenticationProvider)
        {
            // Read by CreateHandshakeJson and by every request handler. A new provider takes
            // effect in the handlers at once, but the handshake's AuthRequired changes only on the
            // next connect.
            AuthenticationProvider = authenticationProvider;
        }

        /// <summary>
        /// Подключает камеру к клиентскому сервису. 
        /// После подключения камера может быть запрошена со Центрального сервера
        /// </summary>
        /// <param name="camera">Камера, описанная классом <see cref="Camera"/></param>
        public void AddCamera(Camera camera)
        {
            // A null camera throws NullReferenceException here, and a null Id throws
            // ArgumentNullException from the dictionary. The list is locked against the
            // configuration handler, which lists it on the connection's thread.
            lock (_cameraCollection)
            {
                if (_idToCameraDictionary.ContainsKey(camera.Id))
                {
                    // A duplicate Id leaves both collections unchanged.
                    throw new InvalidOperationException("Камера с таким идентификатором уже присутствует в списке");
                }
                else
                {
                    _idToCameraDictionary.Add(camera.Id, camera);
                    _cameraCollection.Add(camera);
                }
            }
        }

        /// <summary>
        /// A null camera throws on the Id access. Otherwise the call behaves like the Id overload.
        /// </summary>
        public void TryRemoveCamera(Camera camera)
        {
            TryRemoveCamera(camera.Id);
        }

        /// <summary>
        /// An unknown Id is a no-op. A known one is removed from both collections under the same
        /// lock AddCamera uses.
        /// </summary>
        public void TryRemoveCamera(string cameraId)
        {
            lock (_cameraCollection)
            {
                if (_idToCameraDictionary.ContainsKey(cameraId))
                {
                    Camera cameraToRemove = _idToCameraDictionary[cameraId];
                    _cameraCollection.Remove(cameraToRemove);
                    _idToCameraDictionary.Remove(cameraId);
                }
            }
        }

        /// <summary>
        /// Очищает список камер
        /// </summary>
        public void Clear()
        {
            // Empties both collections together, so the duplicate check and the configuration
            // answer stay consistent.
            lock (_cameraCollection)
            {
                _cameraCollection.Clear();
                _idToCameraDictionary.Clear();
            }
        }

        /// <summary>
        /// Подключение к Центральному серверу
        /// </summary>
        public void Connect()
        {
            // The flag stops the state-change handler from arming the timer while this attempt
            // runs. The finally block resets it even when Connect(false) throws.
            _connectedByClient = true;
            try
            {
                Connect(false);
            }
            finally
            {
                _connectedByClient = false;
            }
        }

        /// <summary>
        /// The order matters. The handlers are registered on a fresh proxy before OpenConnection,
        /// because a SignalR hub proxy must exist before the connection starts. The old connection
        /// is torn down first so its events no longer reach this object.
        /// </summary>
        private void Connect(bool isReconnecting)
        {
            _disconnectedByClient = false;
            DisposeConnection();
            DisposeHubSubscriptions();
            InitializeConnection();
            InitializeHubProxy();
            OpenConnection(isReconnecting);
        }

        /// <summary>
        /// All exceptions are dropped. If the failed attempt leaves the connection Disconnected
        /// with both flags false, ConnectionOnStateChanged arms the timer again, and the retry
        /// repeats every 10 seconds.
        /// </summary>
        public void Reconnect()
        {
            try
            {
                Connect(true);
            }
            catch (Exception)
            {
            }
        }

        private void InitializeConnection()
        {
            // The handshake is rebuilt for every connection, so the current ClientId, AuthRequired
            // and time zone travel in the "handshake" query-string value.
            string handshakeJson = CreateHandshakeJson();
            _connection = new HubConnection(HubUrl, new Dictionary<string, string> { { "handshake", handshakeJson } });
            // Handlers are attached to each new connection object. The previous one has already
            // been disposed in Connect.
            _connection.StateChanged += ConnectionOnStateChanged;
            _connection.ConnectionSlow += ConnectionOnConnectionSlow;
            _connection.Error += ConnectionOnError;
        }

        private void ConnectionOnError(Exception error)
        {

        }

        private void ConnectionOnConnectionSlow()
        {
           
        }

        /// <summary>
        /// Runs under _locker, the same lock the request handlers take, so it waits for any answer
        /// being built.
        /// </summary>
        private void ConnectionOnStateChanged(StateChange stateChange)
        {
            lock (_locker)
            {
                switch (stateChange.NewState)
                {
                    case ConnectionState.Connected:
                        // Connected is raised only on the transition from Disconnected. Repeated
                        // Connected reports do nothing, and a pending reconnect is cancelled.
                        if (State != ClientState.Connected)
                        {
                            _reconnectTimer.Stop();
                            State = ClientState.Connected;
                            // Subscribers run while _locker is held, so a slow subscriber delays
                            // incoming hub requests.
                            Connected?.Invoke(this, EventArgs.Empty);
                        }
                        break;
                    // SignalR's own Reconnecting phase counts as a drop for State, but the timer
                    // is not started, which leaves SignalR's retry running.
                    case ConnectionState.Reconnecting:
                        SetDisconnectedState();
                        break;
                    case ConnectionState.Disconnected:
                        SetDisconnectedState();

                        // Example: the server goes away, SignalR reports Disconnected, and both
                        // flags are false. The timer then starts, and after 10 s
                        // ReconnectTimerOnElapsed calls Reconnect.
                        if (!_disconnectedByClient && !_connectedByClient)
                        {
                            _reconnectTimer.Start();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Raises Disconnected only when leaving Connected. A Reconnecting then Disconnected
        /// sequence therefore fires the event once.
        /// </summary>
        private void SetDisconnectedState()
        {
            if (State == ClientState.Connected)
            {
                State = ClientState.Disconnected;
                Disconnected?.Invoke(this, new HubDisconnectedEventArgs());
            }
        }

        private void InitializeHubProxy()
        {
            // Each subscription binds one server method name to a handler that answers through the
            // matching "Send..." call.
            _currentHub = _connection.CreateHubProxy("NotificationHub");
            _getSnapshotSubscription = NotifyOnGetSnapshot(_currentHub);
            _getCurrentDateTimeSubscription = NotifyOnGetCurrentDateTime(_currentHub);
            _getConfigurationSubscription = NotifyOnGetConfiguration(_currentHub);
            _getTokenSubscription = NotifyOnGetToken(_currentHub);
            _getLiveStreamSubscription = NotifyOnGetLiveStream(_currentHub);
        }

        private void OpenConnection(bool isReconnecting)
        {
            if (_connection == null)
            {
                throw new InvalidOperationException(
                    "Перед вызовом данного метода необходимо вызвать метод Initialize");
            }

            // AutoTransport gets a single WebSocketTransport, so no other transport is tried as a
            // fallback.
            var httpClient = new Microsoft.AspNet.SignalR.Client.Http.DefaultHttpClient();
            var transport = new AutoTransport(httpClient, new IClientTransport[]
            {
                new WebSocketTransport(httpClient) 
            });
            try
            {
                // Blocks the calling thread until the start task finishes. A failed start surfaces
                // from WaitAll as an exception.
                Task connectTask = _connection.Start(transport);
                Task.WaitAll(connectTask);
                if (connectTask.IsFaulted)
                {
                    if (!isReconnecting)
                    {
                        _connection.Stop();
                    }
                    throw connectTask.Exception.GetBaseException();
                }
            }
            catch (Exception ex)
            {
                // Unwraps to the innermost exception. An AggregateException from WaitAll wrapping
                // a transport error reaches the caller as that transport error.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }

                throw ex;
            }

            // Reached only after a successful start. It prints the keep-alive values negotiated
            // with the server.
            System.Console.WriteLine("CheckInterval: " + ((IConnection)_connection).KeepAliveData.CheckInterval.ToString());
            System.Console.WriteLine("Timeout: " + ((IConnection)_connection).KeepAliveData.Timeout.ToString());
            System.Console.WriteLine("TimeoutWarning: " + ((IConnection)_connection).KeepAliveData.TimeoutWarning.ToString());
            System.Console.WriteLine("DeadlockErrorTimeout: " + _connection.DeadlockErrorTimeout.ToString());
        }

        private string CreateHandshakeJson()
        {
            // AuthRequired tells the server whether requests must carry a token. It is true
            // exactly when a provider is set.
            HandshakeRequest requestObject = new HandshakeRequest { InstanceId = ClientId };
            requestObject.AuthRequired = AuthenticationProvider != null;
            requestObject.TimeZoneId = TimeZoneInfo.Local.Id;

            return JsonConvert.SerializeObject(requestObject);
        }

        private void SubscribeOnTimers()
        {
            _reconnectTimer.Elapsed += ReconnectTimerOnElapsed;
        }

        private void UnsubscribeFromTimers()
        {
            _reconnectTimer.Elapsed -= ReconnectTimerOnElapsed;
        }

        private void StartReconnectTimer()
        {
            _reconnectTimer.Start();
        }

        /// <summary>
        /// Stopping first matters because a System.Timers.Timer auto-resets by default. Without the
        /// stop it would fire every 10 s while a blocking Reconnect is still running. With
        /// ReconnectEnabled false, the drop is left as is until something starts the timer again.
        /// </summary>
        private void ReconnectTimerOnElapsed(object sender, ElapsedEventArgs args)
        {
            _reconnectTimer.Stop();
            if (ReconnectEnabled)
            {
                Reconnect();
            }
        }

        /// <summary>
        /// Отключение от Центрального сервера
        /// </summary>
        public void Disconnect()
        {
            // The flag is set before the connection stops, so the Disconnected state change that
            // follows does not arm the timer. Stopping the timer also cancels a pending retry.
            _disconnectedByClient = true;
            _reconnectTimer.Stop();
            DisposeConnection();
            DisposeHubSubscriptions();
        }

        /// <summary>
        /// The five handlers share one pattern. With a provider set and a failed check, they answer
        /// with AuthenticationFailed. With no provider, no check is made. The answer is sent
        /// without awaiting, and synchronous errors from Invoke are dropped.
        /// </summary>
        private IDisposable NotifyOnGetSnapshot(IHubProxy hub)
        {
            return hub.On<SnapshotToClientRequest>("GetSnapshot", (request) =>
            {
                lock (_locker)
                {
                    SnapshotResponse response = null;

                    // Если задействована аутентификация и она не пройдена, генерируем стандартный ответ с ошибкой
                    if (AuthenticationProvider != null &&
                        !AuthenticationProvider.CheckToken(request.Token))
                    {
                        // The failure answer carries an empty byte array rather than null, and the
                        // registry is not called.
                        response = new SnapshotResponse
                        {
                            InstanceId = ClientId,
                            CameraId = request.CameraId,
                            File = new byte[] { },
                            Result = RequestResult.AuthenticationFailed
                        };
                    }

                    // Иначе запрашиваем снимок и генерируем на его основе ответ Центральному серверу
                    if (response == null)
                    {
                        // The snapshot is fetched while _locker is held, so a slow camera delays
                        // state changes and the other handlers.
                        byte[] screenshotBytes = _callbackRegistry.GetSnapshot(request.CameraId);

                        response = new SnapshotResponse
                        {
                            InstanceId = ClientId,
                            File = screenshotBytes,
                            CameraId = request.CameraId,
                            Result = RequestResult.OK
                        };
                    }
                    
                    try
                    {
                        // Invoke is not awaited. The lock is released before the server receives
                        // the answer, and the continuation ignores the outcome.
                        Task invokeTask = hub.Invoke("SendSnapshot", response);
                        invokeTask.ContinueWith(t =>
                        {
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private IDisposable NotifyOnGetCurrentDateTime(IHubProxy hub)
        {
            // This request carries the token itself as its single argument rather than inside a
            // request object.
            return hub.On<string>("GetCurrentDateTime", (token) =>
            {
                lock (_locker)
                {
                    CurrentDateTimeResponse response = null;

                    // Если задействована аутентификация и она не пройдена, генерируем стандартный ответ с ошибкой
                    if (AuthenticationProvider != null &&
                        !AuthenticationProvider.CheckToken(token))
                    {
                        response = new CurrentDateTimeResponse
                        {
                            InstanceId = ClientId,
                            TimeZoneId = TimeZoneInfo.Local.Id,
                            Result = RequestResult.AuthenticationFailed
                        };
                    }

                    if (response == null)
                    {
                        response = new CurrentDateTimeResponse
                        {
                            InstanceId = ClientId,
                            TimeZoneId = TimeZoneInfo.Local.Id,
                            Result = RequestResult.OK
                        };
                    }

                    try
                    {
                        // The continuation only prints the final task status, for example
                        // RanToCompletion or Faulted.
                        Task invokeTask = hub.Invoke("SendDateTime", response);
                        invokeTask.ContinueWith(t =>
                        {
                            Console.WriteLine($"Состояние потока отправки сообщения c датой: {t.Status}");
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private IDisposable NotifyOnGetConfiguration(IHubProxy hub)
        {
            // Only the token is read from this request.
            return hub.On<BaseTokenRequest>("GetConfiguration", (request) => 
            {
                lock (_locker)
                {
                    ConfigurationResponse response = null;

                    // Если задействована аутентификация и она не пройдена, генерируем стандартный ответ с ошибкой
                    if (AuthenticationProvider != null &&
                        !AuthenticationProvider.CheckToken(request.Token))
                    {
                        response = new ConfigurationResponse
                        {
                            InstanceId = ClientId,
                            Result = RequestResult.AuthenticationFailed,
                            TimeZoneId = TimeZoneInfo.Local.Id
                        };
                    }

                    if (response == null)
                    {
                        response = new ConfigurationResponse
                        {
                            InstanceId = ClientId,
                            TimeZoneId = TimeZoneInfo.Local.Id,
                            Result = RequestResult.OK,
                            AssemblyVersion = !String.IsNullOrEmpty(_callbackRegistry.AssemblyVersion) ? _callbackRegistry.AssemblyVersion :
                                System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()
                        };
                        // The nesting order is always _locker then the list lock. AddCamera,
                        // TryRemoveCamera and Clear take only the list lock, so the two orders
                        // never invert.
                        lock (_cameraCollection)
                        {
                            // Sorted by OrderNumber. For example, cameras added with numbers 3, 1,
                            // 2 are sent as 1, 2, 3. OrderBy is stable, so equal numbers keep
                            // insertion order.
                            response.Cameras.AddRange(_cameraCollection.OrderBy(c => c.OrderNumber));
                        }
                    }

                    try
                    {
                        Task invokeTask = hub.Invoke("SendConfiguration", response);
                        invokeTask.ContinueWith(t =>
                        {
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private IDisposable NotifyOnGetToken(IHubProxy hub)
        {
            // The argument is a password, not a token. The token comes from the provider only
            // after CheckPassword succeeds.
            return hub.On<string>("GetToken", (password) =>
            {
                lock (_locker)
                {
                    TokenResponse response = null;
                    if (AuthenticationProvider != null && AuthenticationProvider.CheckPassword(password))
                    {
                        response = new TokenResponse
                        {
                            InstanceId = ClientId,
                            Result = RequestResult.OK,
                            Token = AuthenticationProvider.GetToken(),
                            TimeZoneId = TimeZoneInfo.Local.Id
                        };
                    }
                    else
                    {
                        // Without a provider every request lands here, so no token is ever issued.
                        response = new TokenResponse
                        {
                            InstanceId = ClientId,
                            Result = RequestResult.AuthenticationFailed,
                            TimeZoneId = TimeZoneInfo.Local.Id
                        };
                    }

                    try
                    {
                        Task invokeTask = hub.Invoke("SendToken", response);
                        invokeTask.ContinueWith(t =>
                        {
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        private IDisposable NotifyOnGetLiveStream(IHubProxy hub)
        {
            return hub.On<LiveStreamToClientRequest>("GetLiveStream", (request) =>
            {
                lock (_locker)
                {
                    LiveStreamResponse response = null;

                    // Если задействована аутентификация и она не пройдена, генерируем стандартный ответ с ошибкой
                    if (AuthenticationProvider != null &&
                        !AuthenticationProvider.CheckToken(request.Token))
                    {
                        response = new LiveStreamResponse
                        {
                            InstanceId = ClientId,
                            Result = RequestResult.AuthenticationFailed,
                            CameraId = request.CameraId
                        };
                    }

                    if (response == null)
                    {
                        // The URI comes straight from the registry for the requested camera. Its
                        // format is whatever the registry returns.
                        response = new LiveStreamResponse
                        {
                            InstanceId = ClientId,
                            Result = RequestResult.OK,
                            CameraId = request.CameraId,
                            Uri = _callbackRegistry.GetLiveStream(request.CameraId)
                        };
                    }

                    try
                    {
                        Task invokeTask = hub.Invoke("SendLiveStream", response);
                        invokeTask.ContinueWith(t =>
                        {
                        });
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        /// <summary>
        /// Инициация отправки снимка с камеры <see cref="Camera.Id"/>
        /// </summary>
        /// <param name="cameraId">Идентификатор камеры</param>
        public void SendImage(string cameraId, string token = "")
        {

            // Started by this side rather than by the server. No token check is made, and _locker
            // is not taken. The token is only forwarded to the registry.
            SnapshotResponse response = null;

            byte[] screenshotBytes = _callbackRegistry.GetSnapshotByMotionDetected(cameraId, token);
            // Detected is formatted with the current culture's full date-time pattern, so its text
            // depends on the machine's culture settings.
            string dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.FullDateTimePattern;
            var dateDetected = DateTime.Now;
            response = new SnapshotResponse
            {
                InstanceId = ClientId,
                File = screenshotBytes,
                CameraId = cameraId,
                Result = RequestResult.OK,
                Detected = dateDetected.ToString(dateTimeFormat)
            };

            try
            {
                // Before the first Connect, _currentHub is null. The call then throws inside the
                // try and the snapshot is dropped, although the registry was already called.
                Task invokeTask = _currentHub.Invoke("SendSnapshotNotification", response);
                invokeTask.ContinueWith(t =>
            {
            });
            }
            catch (Exception)
            {
            }
        }


        #region IDisposable Support

        /// <summary>
        /// A repeat call does nothing because of _disposedValue. The connection and subscriptions
        /// go before the timer is unhooked and disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing)
                {
                    DisposeConnection();
                    DisposeHubSubscriptions();
                    UnsubscribeFromTimers();
                    _reconnectTimer.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// The field is not cleared, so later calls reach the same stopped connection object again.
        /// </summary>
        private void DisposeConnection()
        {
            _connection?.Stop();
            _connection?.Dispose();
        }

        private void DisposeHubSubscriptions()
        {
            _getSnapshotSubscription?.Dispose();
            _getCurrentDateTimeSubscription?.Dispose();
            _getConfigurationSubscription?.Dispose();
            _getTokenSubscription?.Dispose();
            _getLiveStreamSubscription?.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            // Standard pattern: suppresses finalization once managed resources are released.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
