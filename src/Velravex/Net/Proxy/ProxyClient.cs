using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Velravex.Net.Proxy.Exceptions;

namespace Velravex.Net.Proxy
{
    /// <summary>
    /// Shared base for proxy clients: it holds the timeouts, the socket factory and the licence
    /// state, and sends every blocking, callback and task connect overload to four abstract Core
    /// methods.
    /// </summary>
    public abstract class ProxyClient<TProxiedSocket, TProxiedTcpClient> : IProxyClient<TProxiedSocket, TProxiedTcpClient> where TProxiedSocket : IProxiedSocket where TProxiedTcpClient : IProxiedTcpClient
    {
        protected internal IPEndPoint _serverIPEndPoint;
        private TimeSpan _connectTimeout;
        private TimeSpan _receiveTimeout;
        private TimeSpan _sendTimeout;
        private ISocketFactory _socketFactory = new SocketFactory();
        /// <summary>
        /// Loaded once in the constructor and checked again by RefreshLicense; it stays unset if
        /// loading throws outside runtime mode.
        /// </summary>
        private readonly LicenseBase _license;
        /// <summary>
        /// Time of the last successful licence check, which RefreshLicense uses to space out
        /// checks.
        /// </summary>
        private DateTime _licensingManagerLastActivity;

        /// <summary>
        /// Default connection timeout.
        /// </summary>
        private static readonly TimeSpan DefaultConnectTimeout;

        /// <summary>
        /// Default send data timeout.
        /// </summary>
        private static readonly TimeSpan DefaultSendTimeout;

        /// <summary>
        /// Default receive data timeout.
        /// </summary>
        private static readonly TimeSpan DefaultReceiveTimeout;

        /// <summary>
        /// Get the proxy server IPEndPoint where the client is connecting to.
        /// </summary>
        public IPEndPoint ServerIPEndPoint
        {
            get
            {
                return _serverIPEndPoint;
            }
        }

        /// <summary>
        /// Get or set the connect timeout.
        /// </summary>
        public TimeSpan ConnectTimeout
        {
            get
            {
                return _connectTimeout;
            }
            set
            {
                // Zero is allowed; only a negative span throws, so a value such as -1 second is
                // rejected.
                if (value.TotalSeconds < 0) throw new ArgumentOutOfRangeException();
                _connectTimeout = value;
            }
        }


        /// <summary>
        /// Get or set the receive timeout.
        /// </summary>
        public TimeSpan ReceiveTimeout
        {
            get
            {
                return _receiveTimeout;
            }
            set
            {
                // Same range rule as ConnectTimeout: zero or more.
                if (value.TotalSeconds < 0) throw new ArgumentOutOfRangeException();
                _receiveTimeout = value;
            }
        }

        /// <summary>
        /// Get or set the send timeout.
        /// </summary>
        public TimeSpan SendTimeout
        {
            get
            {
                return _sendTimeout;
            }
            set
            {
                // Same range rule as ConnectTimeout: zero or more.
                if (value.TotalSeconds < 0) throw new ArgumentOutOfRangeException();
                _sendTimeout = value;
            }
        }

        internal ISocketFactory SocketFactory
        {
            get
            {
                return _socketFactory;
            }
            set
            {
                // Null is rejected so that CreateBoundSocket always has a factory to call.
                if (value == null) throw new ArgumentNullException(ResourceStringLoader.GetString(35153));
                _socketFactory = value;
            }
        }

        /// <summary>
        /// All three defaults come from the same table entry, so they start out equal.
        /// </summary>
        static ProxyClient()
        {
            DefaultReceiveTimeout = TimeSpan.FromSeconds(ValueTables.GetDoubleAt(2));
            DefaultSendTimeout = TimeSpan.FromSeconds(ValueTables.GetDoubleAt(2));
            DefaultConnectTimeout = TimeSpan.FromSeconds(ValueTables.GetDoubleAt(2));
        }
        
        /// <summary>
        /// Initialize a new instance of <see cref="ProxyClient"/> class specifying the proxy server <see cref="IPEndPoint"/>.
        /// </summary>
        /// <param name="serverIPEndPoint">The proxy server IPEndPoint where the client is connecting to.</param>
        protected ProxyClient(IPEndPoint serverIPEndPoint)
        {
            // Checked first because BuildAnyEndPoint later reads this endpoint's address family
            // and would fail on null.
            if (serverIPEndPoint == null) throw new ArgumentNullException("serverIPEndPoint");
            _serverIPEndPoint = serverIPEndPoint;

            // Goes through the property setters, so a negative default would throw here at
            // construction.
            ConnectTimeout = DefaultConnectTimeout;
            SendTimeout = DefaultSendTimeout;
            ReceiveTimeout = DefaultReceiveTimeout;
            
            // Runtime mode decides two things: whether the licence is checked fully and whether a
            // failure throws or only shows a message.
            var isRuntime = LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime;
            
            try
            {
                // Loading always runs, but the validation steps below run only in runtime mode.
                var licenseLoader = new LicenseLoader2(typeof(LicensingManager));
                _license = licenseLoader.LoadLicense(LicensingManager.LicenseData);
                if (isRuntime)
                {
                    licenseLoader.ValidateLicense(_license);
                    licenseLoader.ValidateLicenseContent(_license, LicensingManager.LicenseData);
                }
                // Set only on success; if an exception is caught, the timestamp keeps its default
                // value, so the next RefreshLicense call validates again.
                _licensingManagerLastActivity = DateTime.Now;
            }
            catch (global::LicenseException ex)
            {
                // At runtime the failure is wrapped in the library's own LicenseException and
                // construction fails; otherwise the object is still created.
                if (isRuntime)
                    throw new Exceptions.LicenseException(ex.Message, ex);
                else
                {
                    // An invalid key produces no message box outside runtime mode; every other
                    // licence error is shown.
                    var suppressMessage = ex is InvalidLicenseKeyException;
                    if (!suppressMessage)
                        MessageBox.Show(ex.Message);
                }
            }
        }

	    /// <summary>
	    /// Checks the licence again at most once per interval read from the value table; calls
	    /// inside that window return without doing anything.
	    /// </summary>
	    internal void RefreshLicense()
	    {
		    // Returns early while the last check plus the interval in minutes is still at or after
		    // now.
		    if (_licensingManagerLastActivity.AddMinutes(ValueTables.GetDoubleAt(3)) >= DateTime.Now) return;
		    // If this throws, the timestamp is not updated, so the next call will try again.
		    new LicenseLoader2(typeof(LicensingManager)).ValidateLicense(_license);
		    _licensingManagerLastActivity = DateTime.Now;
	    }
	    
        /// <summary>
        /// Connects to the proxy server.
        /// </summary>
        /// <param name="targetIPEndPoint">The destination host <see cref="IPEndPoint"/>.</param>
        /// <returns><see cref="ProxiedTcpClient"/></returns>
        public TProxiedTcpClient ConnectTcpClient(IPEndPoint targetIPEndPoint)
        {
            // With no local endpoint given, it binds to the wildcard address of the proxy's
            // address family, port 0.
            var localPoint = BuildAnyEndPoint(ServerIPEndPoint);
            return ConnectTcpClient(localPoint, targetIPEndPoint);
        }

        /// <summary>
        /// Connects to the proxy server.
        /// </summary>
        /// <param name="localIPEndPoint">The local end point.</param>
        /// <param name="targetIPEndPoint">The destination host <see cref="IPEndPoint"/>.</param>
        /// <returns><see cref="ProxiedTcpClient"/></returns>
        public TProxiedTcpClient ConnectTcpClient(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint)
        {
            ICancellableOperation cancellableOperation;
            // The blocking call is Begin followed straight away by End, so it waits inside
            // EndConnectTcpClient; the cancellable operation is thrown away, so this call cannot
            // be cancelled.
            return EndConnectTcpClient(BeginConnectTcpClient(localIPEndPoint, targetIPEndPoint, out cancellableOperation,
                null, null));
        }

        /// <summary>
        /// Connects to the proxy server.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="targetIPEndPoint"></param>
        /// <returns></returns>
        public TProxiedTcpClient ConnectTcpClient(TcpClient tcpClient, IPEndPoint targetIPEndPoint)
        {
            ICancellableOperation cancellableOperation;
            // Blocks in the same way, and the TcpClient is passed through unchanged; a null client
            // throws from BeginConnectTcpClient.
            return EndConnectTcpClient(BeginConnectTcpClient(tcpClient, targetIPEndPoint, out cancellableOperation,
                null, null));
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by targetIPEndPoint through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <returns><see cref="Socket"/></returns>
        public TProxiedSocket Connect(IPEndPoint targetIPEndPoint)
        {
            // Uses a wildcard local endpoint that matches the proxy's family, so IPv6 proxies bind
            // to IPv6Any.
            var localPoint = BuildAnyEndPoint(ServerIPEndPoint);
            return Connect(localPoint, targetIPEndPoint);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by targetIPEndPoint through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="localIPEndPoint">The local <see cref="IPEndPoint"/></param>
        /// <returns><see cref="Socket"/></returns>
        public TProxiedSocket Connect(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint)
        {
            ICancellableOperation cancellableOperation;
            // Blocks until EndConnect returns; no cancellation handle is kept.
            return EndConnect(BeginConnect(localIPEndPoint, targetIPEndPoint, out cancellableOperation, null, null));
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by targetIPEndPoint through the proxy.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="targetIPEndPoint"></param>
        /// <returns></returns>
        public TProxiedSocket Connect(Socket socket, IPEndPoint targetIPEndPoint)
        {
            ICancellableOperation cancellableOperation;
            return EndConnect(BeginConnect(socket, targetIPEndPoint, out cancellableOperation, null, null));
        }

        /// <summary>
        /// Establishes a connection to the proxy server and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <returns>Connects to the proxy server and establishes a connection to the specified host through the proxy, using the specified time-out interval</returns>
        public Task<TProxiedSocket> ConnectAsync(IPEndPoint targetIPEndPoint)
        {
            // A default token can never be cancelled, so this call can only end by completing,
            // failing or timing out.
            return ConnectAsync(targetIPEndPoint, new CancellationToken());
        }

        /// <summary>
        /// Establishes a connection to the proxy server and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that may be used to cancel the asynchronous operation.</param>
        /// <returns>Connects to the proxy server and establishes a connection to the specified host through the proxy, using the specified time-out interval</returns>
        public Task<TProxiedSocket> ConnectAsync(IPEndPoint targetIPEndPoint, CancellationToken cancellationToken)
        {
            var localEndPoint = BuildAnyEndPoint(ServerIPEndPoint);
            return ConnectAsync(localEndPoint, targetIPEndPoint, cancellationToken);
        }

        /// <summary>
        /// Establishes a connection to the proxy server and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="localIPEndPoint">The local <see cref="IPEndPoint"/>.</param>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <returns>Connects to the proxy server and establishes a connection to the specified host through the proxy, using the specified time-out interval</returns>
        public Task<TProxiedSocket> ConnectAsync(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint)
        {
            return ConnectAsync(localIPEndPoint, targetIPEndPoint, new CancellationToken());
        }

	    /// <summary>
        /// Connects to the proxy server and establishes a connection to the host
        /// specified by the <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="socket">The socket to perform the tcp handshaking.</param>
        /// <param name="targetIPEndPoint">The target host ip end point.</param>
        /// <returns>The <see cref="Socket"/> representing the connection.</returns>
        public Task<TProxiedSocket> ConnectAsync(Socket socket, IPEndPoint targetIPEndPoint)
        {
            return ConnectAsync(socket, targetIPEndPoint, new CancellationToken());
        }
        
        /// <summary>
        /// Connects to the proxy server and establishes a connection to the host
        /// specified by the <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="localIPEndPoint">The local <see cref="IPEndPoint"/>.</param>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that may be used to cancel the asynchronous operation.</param>
        /// <returns>The <see cref="Socket"/> representing the connection.</returns>
        public Task<TProxiedSocket> ConnectAsync(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, CancellationToken cancellationToken)
        {
            // Wraps the Begin/End pair in a task; EndConnect runs when the callback fires and
            // passes on any exception to the task.
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<TProxiedSocket> task = Task<TProxiedSocket>.Factory.FromAsync((callback, state) =>
            {
                ICancellableOperation cancellableOperation;
                var operation = BeginConnect(localIPEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
                // Registered after BeginConnect returns, so cancellableOperation is already
                // assigned; a token that is already cancelled runs Cancel at once.
                registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                return operation;
            }, EndConnect, null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Establishes a connection to the proxy server and establishes a connection to the host
        /// specified by the <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="socket">The socket to perform the tcp handshaking.</param>
        /// <param name="targetIPEndPoint">The target host ip end point.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that may be used to cancel the asynchronous operation.</param> 
        /// <returns></returns>
        public Task<TProxiedSocket> ConnectAsync(Socket socket, IPEndPoint targetIPEndPoint, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<TProxiedSocket> task = Task<TProxiedSocket>.Factory.FromAsync((callback, state) =>
            {
                ICancellableOperation cancellableOperation;
                var operation = BeginConnect(socket, targetIPEndPoint, out cancellableOperation, callback, state);
                // Same cancellation wiring as the endpoint overload, used here for a socket the
                // caller supplies.
                registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                return operation;
            }, EndConnect, null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        public Task<TProxiedTcpClient> ConnectTcpClientAsync(IPEndPoint targetIPEndPoint)
        {
            return ConnectTcpClientAsync(targetIPEndPoint, new CancellationToken());
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that may be used to cancel the asynchronous operation.</param>
        /// <returns></returns>
        public Task<TProxiedTcpClient> ConnectTcpClientAsync(IPEndPoint targetIPEndPoint, CancellationToken cancellationToken)
        {
            // Builds the wildcard local endpoint now, when the call is made, from the proxy's
            // address family.
            return ConnectTcpClientAsync(BuildAnyEndPoint(ServerIPEndPoint), targetIPEndPoint, cancellationToken);
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="localIPEndPoint"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <returns></returns>
        public Task<TProxiedTcpClient> ConnectTcpClientAsync(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint)
        {
            return ConnectTcpClientAsync(localIPEndPoint, targetIPEndPoint, new CancellationToken());
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="localIPEndPoint"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that may be used to cancel the asynchronous operation.</param>
        /// <returns></returns>
        public Task<TProxiedTcpClient> ConnectTcpClientAsync(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<TProxiedTcpClient> task = Task<TProxiedTcpClient>.Factory.FromAsync((callback, state) =>
            {
                ICancellableOperation cancellableOperation;
                var operation = BeginConnectTcpClient(localIPEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
                // The registration happens after the operation has started, so a cancellation can
                // arrive while the connect is still in progress.
                registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                return operation;
            }, EndConnectTcpClient, null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <returns></returns>
        public Task<TProxiedTcpClient> ConnectTcpClientAsync(TcpClient tcpClient, IPEndPoint targetIPEndPoint)
        {
            return ConnectTcpClientAsync(tcpClient, targetIPEndPoint, new CancellationToken());
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/> that may be used to cancel the asynchronous operation.</param>
        /// <returns></returns>
        public Task<TProxiedTcpClient> ConnectTcpClientAsync(TcpClient tcpClient, IPEndPoint targetIPEndPoint, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<TProxiedTcpClient> task = Task<TProxiedTcpClient>.Factory.FromAsync((callback, state) =>
            {
                ICancellableOperation cancellableOperation;
                var operation = BeginConnectTcpClient(tcpClient, targetIPEndPoint, out cancellableOperation, callback, state);
                // Same cancellation wiring; a null tcpClient throws inside the factory delegate
                // rather than returning a faulted task.
                registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                return operation;
            }, EndConnectTcpClient, null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }


        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="localIPEndPoint"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <returns></returns>
        public IAsyncResult BeginConnectTcpClient(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation cancellableOperation;
            // Callers of this overload get no cancellation handle.
            return BeginConnectTcpClient(localIPEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="localIPEndPoint"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <param name="cancellableOperation"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnectTcpClient(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            return BeginConnectTcpClientCore(localIPEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <returns></returns>
        public IAsyncResult BeginConnectTcpClient(TcpClient tcpClient, IPEndPoint targetIPEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation cancellableOperation;
            return BeginConnectTcpClient(tcpClient, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Connects to the proxy server and return a <see cref="ProxiedTcpClient"/> which is connected to the destination host.
        /// </summary>
        /// <param name="tcpClient"></param>
        /// <param name="targetIPEndPoint">The tcp target host.</param>
        /// <param name="cancellableOperation"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnectTcpClient(TcpClient tcpClient, IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // Only the TcpClient path checks for null here; the other Begin overloads leave
            // argument checks to the Core methods.
            if (tcpClient == null)
            {
                throw new ArgumentNullException(ResourceStringLoader.GetString(35252), ResourceStringLoader.GetString(35234));
            }
            return BeginConnectWithTcpClient(tcpClient, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="callback">The callback method to execute when the operation completes.</param>
        /// <param name="state">The object to pass to the callback function.</param>
        public IAsyncResult BeginConnect(IPEndPoint targetIPEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation cancellableOperation;
            return BeginConnect(targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="cancellableOperation"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnect(IPEndPoint targetIPEndPoint, out ICancellableOperation cancellableOperation,
            AsyncCallback callback, object state)
        {
            // The local endpoint matches the proxy's family, not the target's, so an IPv4 proxy
            // with an IPv6 target still binds to IPv4 Any.
            var localEndPoint = BuildAnyEndPoint(ServerIPEndPoint);
            return BeginConnect(localEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="localIPEndPoint">The local <see cref="IPEndPoint"/>.</param>
        /// <param name="callback">The callback method to execute when the operation completes.</param>
        /// <param name="state">The object to pass to the callback function.</param>
        public IAsyncResult BeginConnect(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation cancellableOperation;
            return BeginConnect(localIPEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy.
        /// </summary>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="localIPEndPoint">The local <see cref="IPEndPoint"/></param>
        /// <param name="cancellableOperation"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        public IAsyncResult BeginConnect(IPEndPoint localIPEndPoint, IPEndPoint targetIPEndPoint,
            out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            return BeginConnectCore(localIPEndPoint, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy on the local end point.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="callback">The callback method to execute when the operation completes.</param>
        /// <param name="state">The object to pass to the callback function.</param>
        public IAsyncResult BeginConnect(Socket socket, IPEndPoint targetIPEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation cancellableOperation;
            return BeginConnect(socket, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Establishes a connection to the proxy server, and establishes a connection to the host specified by <paramref name="targetIPEndPoint"/> through the proxy on the local end point.
        /// </summary>
        /// <param name="socket"></param>
        /// <param name="targetIPEndPoint">The <see cref="IPEndPoint"/> of the destination host.</param>
        /// <param name="cancellableOperation"></param>
        /// <param name="state"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public IAsyncResult BeginConnect(Socket socket, IPEndPoint targetIPEndPoint,
            out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            return BeginConnectSocketCore(socket, targetIPEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Complete the connection to the proxy server.
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public abstract TProxiedTcpClient EndConnectTcpClient(IAsyncResult result);

        /// <summary>
        /// Completes a pending connection to the proxy server and to the destination host through the proxy.
        /// </summary>
        /// <param name="result">A reference to outstanding asynchronous I/O.</param>
        public abstract TProxiedSocket EndConnect(IAsyncResult result);

        /// <summary>
        /// Implementations must assign cancellableOperation, because the task overloads call Cancel
        /// on it without a null check.
        /// </summary>
        internal abstract IProxyRequest<TProxiedSocket> BeginConnectCore(IPEndPoint localEndPoint, IPEndPoint targetEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);
        internal abstract IProxyRequest<TProxiedSocket> BeginConnectSocketCore(Socket socket, IPEndPoint targetEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);
        internal abstract IProxyRequest<TProxiedTcpClient> BeginConnectTcpClientCore(IPEndPoint localEndPoint, IPEndPoint targetEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);
        internal abstract IProxyRequest<TProxiedTcpClient> BeginConnectWithTcpClient(TcpClient tcpClient, IPEndPoint targetEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state);

        /// <summary>
        /// Build an IPEndPoint with any address for the specific address family.
        /// For example, if the provide model address family is InterNetwork, the result
        /// will be IPAddress.Any:0.
        /// </summary>
        /// <param name="model">The model end point</param>
        /// <returns><see cref="IPEndPoint"/> with any address and port 0 of the provide model address family.</returns>
        protected internal IPEndPoint BuildAnyEndPoint(IPEndPoint model)
        {
            switch (model.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return new IPEndPoint(IPAddress.Any, 0);
                case AddressFamily.InterNetworkV6:
                    return new IPEndPoint(IPAddress.IPv6Any, 0);
                default:
                    // Any other address family, such as a Unix domain endpoint, is rejected.
                    throw new ArgumentOutOfRangeException();
            }
        }

    /// <summary>
    /// Creates a TCP stream socket in the endpoint's family and binds it before any connect; if
    /// Bind fails the socket is closed before the error is passed on.
    /// </summary>
    internal Socket CreateBoundSocket(IPEndPoint ipEndPoint)
        {
            var socket = SocketFactory.CreateSocket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Bind(ipEndPoint);
            }
            catch
            {
                socket.Close();
                throw;
            }
            return socket;
        }
    }
}
