namespace Velravex.Net.Proxy
{
    using System;
    using System.Collections;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;

    using Socks5;

    using EndPoint = Socks5.EndPoint;

    /// <summary>
    /// Defines what a SOCKSv5 client does.
    /// </summary>
    public sealed class Socks5Client : ProxyClient<ISocks5ProxiedSocket, ISocks5ProxiedTcpClient>
    {
        static Socks5Client()
        {
            // Null means a new client leaves the accept wait to the listening socket's own default
            // configuration.
            DefaultAcceptTimeout = null;
            // The default port comes from a shared value table rather than a literal. Every
            // constructor that takes only an IPAddress builds its endpoint with it.
            DefaultSocksPort = ValueTables.GetIntAt(11);
        }

        /// <summary>
        /// The default SOCKS server port number.
        /// </summary>
        public static readonly int DefaultSocksPort;

        static readonly TimeSpan? DefaultAcceptTimeout;

        /// <summary>
        /// Creates a proxy that handles username/password authentication.
        /// </summary>
        /// <param name="serverIPEndPoint">The SOCKSv5 proxy server endpoint.</param>
        /// <param name="username">The username from the SOCKSv5 server.</param>
        /// <param name="password">The password from the SOCKSv5 server.</param>
        public Socks5Client(IPEndPoint serverIPEndPoint, string username, string password)
            : this(serverIPEndPoint, new ClearTextAuthentication(username, password))
        {
        }

        /// <summary>
        /// Creates a proxy that uses no authentication.
        /// </summary>
        /// <param name="serverIPAddress">The SOCKSv5 proxy server IP address.</param>
        public Socks5Client(IPAddress serverIPAddress)
            : this(serverIPAddress, new AnonymousAuthentication())
        {
        }

        /// <summary>
        /// Creates a proxy that handles username/password authentication.
        /// </summary>
        /// <param name="serverIPAddress">The SOCKSv5 proxy server IP address.</param>
        /// <param name="username">The username from the SOCKSv5 server.</param>
        /// <param name="password">The password from the SOCKSv5 server.</param>
        public Socks5Client(IPAddress serverIPAddress, string username, string password)
            : this(serverIPAddress, new ClearTextAuthentication(username, password))
        {
        }

        /// <summary>
        /// Defines the authentication method used by the proxy client.
        /// </summary>
        /// <param name="serverIPAddress">The SOCKSv5 proxy server IP address.</param>
        /// <param name="authenticationMethod">The negociated authentication method.</param>
        public Socks5Client(IPAddress serverIPAddress, AuthenticationMethod authenticationMethod)
            : this(new IPEndPoint(serverIPAddress, Socks5Client.DefaultSocksPort), authenticationMethod)
        {
        }

        /// <summary>
        /// Defines the SOCKSv5 server IPEndPoint without any custom authentication method.
        /// </summary>
        /// <param name="serverIPEndPoint">SOCKSv5 server IPEndPoint.</param>
        public Socks5Client(IPEndPoint serverIPEndPoint)
            : this(serverIPEndPoint, new AnonymousAuthentication())
        {
        }

        /// <summary>
        /// Defines the SOCKSv5 server IPEndPoint with user authentication method.
        /// </summary>
        /// <param name="serverIPEndPoint">SOCKSv5 server IPEndPoint.</param>
        /// <param name="authenticationMethods">The negociated authentication method.</param>
        public Socks5Client(IPEndPoint serverIPEndPoint, params AuthenticationMethod[] authenticationMethods)
            : base(serverIPEndPoint)
        {
            // The method list must be non-null, non-empty, free of null entries and free of
            // duplicates; each case throws before any state is set.
            if (authenticationMethods == null)
                throw new ArgumentNullException(nameof(authenticationMethods));
            // An empty list is reported with the same exception type as a null list.
            if (authenticationMethods.Length == 0)
                throw new ArgumentNullException(nameof(authenticationMethods));

            // There should be no null method
            foreach (AuthenticationMethod authenticationMethod in authenticationMethods)
            {
                // A single null entry rejects the whole list, even when valid methods surround it.
                if (authenticationMethod == null)
                    throw new ArgumentNullException(nameof(authenticationMethods));
            }

            // Use a hashtable here to reject the same authentication method given twice
            Hashtable methods = new Hashtable(authenticationMethods.Length);
            foreach (AuthenticationMethod authenticationMethod in authenticationMethods)
            {
                // Duplicates are judged by IanaMethodNumber, not by object identity, so two
                // separate instances of the same method type are still rejected. The hashtable
                // values are unused; only the keys matter.
                if (methods.ContainsKey(authenticationMethod.IanaMethodNumber))
                    throw new ArgumentException(nameof(authenticationMethods));
                methods.Add(authenticationMethod.IanaMethodNumber, null);
            }

            // Every instance starts from the shared default. Callers may change AcceptTimeout per
            // client afterwards.
            AcceptTimeout = DefaultAcceptTimeout;

            // The array is kept as given, not copied, and its order is the order in which the
            // methods are offered to the server.
            this.authenticationMethods = authenticationMethods;
        }

        /// <summary>
        /// Gets or sets the amount of time a listening socket will wait for an accept call
        /// before timing out.
        /// </summary>
        /// <remarks>
        /// If <see langword="null" />, the listening socket will will use its default configuration.
        /// </remarks>
        public TimeSpan? AcceptTimeout
        {
            get { return acceptTimeout; }
            set { acceptTimeout = value; }
        }
        TimeSpan? acceptTimeout;

        /// <summary>
        /// Gets the set of authentication methods the client will propose
        /// to the server.
        /// </summary>
        public AuthenticationMethod[] AuthenticationMethods
        {
            get { return authenticationMethods; }
            private set { authenticationMethods = value; }
        }
        AuthenticationMethod[] authenticationMethods;

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync()
        {
            return BindAsync(CancellationToken.None);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync(CancellationToken cancellationToken)
        {
            // An empty IPv4EndPoint means no expected client endpoint is given.
            return BindAsync(new IPv4EndPoint(), cancellationToken);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync(EndPoint expectedClientEndPoint)
        {
            return BindAsync(expectedClientEndPoint, CancellationToken.None);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync(EndPoint expectedClientEndPoint, CancellationToken cancellationToken)
        {
            // Wraps the Begin/End bind pair in a task. The begin delegate also captures the
            // ICancellableOperation so the token can abort the exchange already in progress, which
            // plain FromAsync cannot do.
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<ISocks5ListeningSocket> task = Task<ISocks5ListeningSocket>.Factory.FromAsync(
                (callback, state) =>
                {
                    ICancellableOperation cancellableOperation;
                    IAsyncResult result = BeginBind(expectedClientEndPoint, out cancellableOperation, callback, state);
                    // The registration runs after BeginBind has returned, so cancellableOperation
                    // is already assigned when the callback can fire. If the token is already
                    // cancelled, Register runs Cancel at once on this thread, against an operation
                    // that has already started.
                    registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                    return result;
                },
                EndBind,
                null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on the specified socket.
        /// </summary>
        /// <param name="socket">The underlying socket that the listening socket will use.</param>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync(Socket socket)
        {
            return BindAsync(socket, CancellationToken.None);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on the specified socket.
        /// </summary>
        /// <param name="socket">The underlying socket that the listening socket will use.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync(Socket socket, CancellationToken cancellationToken)
        {
            // Uses the caller's socket with no expected client endpoint.
            return BindAsync(socket, new IPv4EndPoint(), cancellationToken);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on the specified socket.
        /// </summary>
        /// <param name="socket">The underlying socket that the listening socket will use.</param>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task whose result is the listening socket.</returns>
        public Task<ISocks5ListeningSocket> BindAsync(Socket socket, EndPoint expectedClientEndPoint, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<ISocks5ListeningSocket> task = Task<ISocks5ListeningSocket>.Factory.FromAsync(
                (callback, state) =>
                {
                    ICancellableOperation cancellableOperation;
                    IAsyncResult result = BeginBind(socket, expectedClientEndPoint, out cancellableOperation, callback, state);
                    // Same order as the other task wrappers: start the operation first, then hook
                    // the token, so the cancel callback never sees an unassigned operation.
                    registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                    return result;
                },
                EndBind,
                null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Waits for a remote peer to connect to the listening endpoint
        /// specified by a listening socket.
        /// </summary>
        /// <param name="listeningSocket">The listening socket returned by a bind operation.</param>
        /// <returns>A task whose result is the accepted socket.</returns>
        public Task<ISocks5AcceptedSocket> AcceptAsync(ISocks5ListeningSocket listeningSocket)
        {
            return AcceptAsync(listeningSocket, CancellationToken.None);
        }

        /// <summary>
        /// Waits for a remote peer to connect to the listening endpoint
        /// specified by a listening socket.
        /// </summary>
        /// <param name="listeningSocket">The listening socket returned by a bind operation.</param>
        /// <param name="cancellationToken">A token used to cancel the operation.</param>
        /// <returns>A task whose result is the accepted socket.</returns>
        public Task<ISocks5AcceptedSocket> AcceptAsync(ISocks5ListeningSocket listeningSocket, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<ISocks5AcceptedSocket> task = Task<ISocks5AcceptedSocket>.Factory.FromAsync(
                (callback, state) =>
                {
                    ICancellableOperation cancellableOperation;
                    IAsyncResult result = BeginAccept(listeningSocket, out cancellableOperation, callback, state);
                    // Cancellation stops the pending accept through the operation object. The
                    // token is wired only after BeginAccept has produced that object.
                    registration = cancellationToken.Register(() => cancellableOperation.Cancel());
                    return result;
                },
                EndAccept,
                null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Creates and binds a fresh socket, then runs the same path as a caller-supplied socket.
        /// Both endpoints are checked before any socket exists, so a bad argument leaves nothing to
        /// dispose.
        /// </summary>
        internal override IProxyRequest<ISocks5ProxiedSocket> BeginConnectCore(
            IPEndPoint localIPEndPoint,
            IPEndPoint targetIPEndPoint,
            out ICancellableOperation cancellableOperation,
            AsyncCallback callback,
            object state)
        {
            if (localIPEndPoint == null)
                throw new ArgumentNullException(nameof(localIPEndPoint));
            if (targetIPEndPoint == null)
                throw new ArgumentNullException(nameof(targetIPEndPoint));

            // Create a new socket
            Socket connectSocket = CreateBoundSocket(localIPEndPoint);

            // Do the connect proc
            return BeginConnectSocketCore(
                connectSocket,
                targetIPEndPoint,
                out cancellableOperation,
                callback,
                state);
        }

        /// <summary>
        /// The socket passed in must not be connected yet, because the operation connects it to the
        /// proxy server itself.
        /// </summary>
        internal override IProxyRequest<ISocks5ProxiedSocket> BeginConnectSocketCore(
            Socket socket, // This socket must not be connected!
            IPEndPoint targetIPEndPoint,
            out ICancellableOperation cancellableOperation,
            AsyncCallback callback,
            object state)
        {
            if (socket == null)
                throw new ArgumentNullException(nameof(socket));
            if (targetIPEndPoint == null)
                throw new ArgumentNullException(nameof(targetIPEndPoint));

            // Called on each connect, before the operation is built.
            RefreshLicense();

            // The target IP endpoint is converted into the SOCKS endpoint form that the request
            // sends to the server.
            var destination = EndPoint.FromIPEndPoint(targetIPEndPoint);

            return StartConnect(
                socket,
                destination,
                out cancellableOperation,
                callback,
                state);
        }

        internal override IProxyRequest<ISocks5ProxiedTcpClient> BeginConnectTcpClientCore(
          IPEndPoint localIPEndPoint,
          IPEndPoint targetIPEndPoint,
          out ICancellableOperation cancellableOperation,
          AsyncCallback callback,
          object state)
        {
            // Binding happens here in the TcpClient constructor, so a local endpoint already in
            // use fails at this point, before any proxy traffic.
            TcpClient tcpClient = new TcpClient(localIPEndPoint);

            return BeginConnectWithTcpClient(
                tcpClient,
                targetIPEndPoint,
                out cancellableOperation,
                callback,
                state);
        }

        internal override IProxyRequest<ISocks5ProxiedTcpClient> BeginConnectWithTcpClient(
            TcpClient tcpClient, // This tcpClient must not be connected!
            IPEndPoint targetIPEndPoint,
            out ICancellableOperation cancellableOperation,
            AsyncCallback callback,
            object state)
        {
            RefreshLicense();

            // The operation drives the raw tcpClient.Client socket, while the result wraps the
            // TcpClient so the caller gets the client object back.
            Socks5ConnectOperation<ProxiedTcpClientSocket> asyncResult =
                new Socks5ConnectOperation<ProxiedTcpClientSocket>(
                    new ProxiedTcpClientSocket(tcpClient),
                    tcpClient.Client, // Belonging socket is likely not connected (thus native TCPClient constructor will fail with this socket)
                    EndPoint.FromIPEndPoint(targetIPEndPoint),
                    AuthenticationMethods,
                    ServerIPEndPoint,
                    ConnectTimeout,
                    SendTimeout,
                    ReceiveTimeout,
                    callback,
                    state);
            // Run starts the exchange before the result is returned, so the callback may fire
            // before the caller receives the IAsyncResult.
            asyncResult.Run();
            cancellableOperation = asyncResult;
            return
                asyncResult;
        }

        /// <summary>
        /// Shared core for connects on a caller-supplied, unconnected socket. Each call snapshots
        /// the current timeouts and authentication methods into a new operation, so later property
        /// changes do not affect it.
        /// </summary>
        IProxyRequest<ProxiedSocket> StartConnect(
            Socket socket, // This socket must not be connected!
            EndPoint targetEndPoint,
            out ICancellableOperation cancellableOperation,
            AsyncCallback callback,
            object state)
        {
            Socks5ConnectOperation<ProxiedSocket> asyncResult =
                new Socks5ConnectOperation<ProxiedSocket>(
                    new ProxiedSocket(socket),
                    socket,
                    targetEndPoint,
                    AuthenticationMethods,
                    ServerIPEndPoint,
                    ConnectTimeout,
                    SendTimeout,
                    ReceiveTimeout,
                    callback,
                    state);
            // The operation is started before cancellableOperation is set. Nothing here can cancel
            // it before this method returns.
            asyncResult.Run();
            cancellableOperation = asyncResult;
            return
                asyncResult;
        }

        /// <summary>
        /// Variant that first creates a socket bound to the given local endpoint, then follows the
        /// same steps as the socket overload.
        /// </summary>
        IProxyRequest<ProxiedSocket> StartConnect(
            IPEndPoint localIPEndPoint,
            EndPoint targetEndPoint,
            out ICancellableOperation cancellableOperation,
            AsyncCallback callback,
            object state)
        {
            // If binding fails, the exception is thrown here and no operation or callback is
            // created.
            Socket socket = CreateBoundSocket(localIPEndPoint);

            Socks5ConnectOperation<ProxiedSocket> asyncResult =
                new Socks5ConnectOperation<ProxiedSocket>(
                    new ProxiedSocket(socket),
                    socket,
                    targetEndPoint,
                    AuthenticationMethods,
                    ServerIPEndPoint,
                    ConnectTimeout,
                    SendTimeout,
                    ReceiveTimeout,
                    callback,
                    state);
            // As with the other connect paths, the operation is already running when it is
            // returned.
            asyncResult.Run();
            cancellableOperation = asyncResult;
            return
                asyncResult;
        }

        /// <summary>
        /// Waits for a remote peer to connect to the local endpoint.
        /// </summary>
        public ISocks5ListeningSocket Bind()
        {
            // Blocking form: EndBind waits for the asynchronous bind to finish. No cancellation
            // handle is kept, so the call cannot be aborted.
            return EndBind(BeginBind(null, null));
        }

        /// <summary>
        /// Waits for a remote peer to connect to the local endpoint.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        public ISocks5ListeningSocket Bind(EndPoint expectedClientEndPoint)
        {
            ICancellableOperation dummy;
            // The cancellable handle is discarded, so this blocking call can only end by
            // completion, failure or timeout.
            return EndBind(BeginBind(expectedClientEndPoint, out dummy, null, null));
        }

        /// <summary>
        /// Waits for a remote peer to connect to the local endpoint.
        /// </summary>
        /// <param name="socket">The underlying socket that the listening socket will use.</param>
        public ISocks5ListeningSocket Bind(Socket socket)
        {
            ICancellableOperation dummy;
            return EndBind(BeginBind(socket, out dummy, null, null));
        }

        /// <summary>
        /// Waits for a remote peer to connect to the local endpoint.
        /// </summary>
        /// <param name="socket">The underlying socket that the listening socket will use.</param>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        public ISocks5ListeningSocket Bind(Socket socket, EndPoint expectedClientEndPoint)
        {
            ICancellableOperation dummy;
            return EndBind(BeginBind(socket, expectedClientEndPoint, out dummy, null, null));
        }

        /// <summary>
        /// Waits for a remote peer to connect to the listening endpoint
        /// specified by a listening socket.
        /// </summary>
        /// <param name="listeningSocket">The listening socket returned by a Bind call.</param>
        public ISocks5AcceptedSocket Accept(ISocks5ListeningSocket listeningSocket)
        {
            // Blocks until a peer connects, or until AcceptTimeout or the socket's default ends
            // the wait.
            return EndAccept(BeginAccept(listeningSocket, null, null));
        }

        /// <summary>
        /// Connects to a target host using SOCKSv5 protocol. The connection occurs
        /// in the background and callback is notified of its termination.
        /// </summary>
        /// <param name="targetEndPoint">IP endpoint of the target.</param>
        /// <param name="callback">User defined method invoked once the connection task
        /// is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous connect operation.</returns>
        public IAsyncResult BeginConnect(EndPoint targetEndPoint, AsyncCallback callback, object state)
        {
            // The local endpoint is derived from the server endpoint, so the local address matches
            // the server's address family.
            return BeginConnect(BuildAnyEndPoint(ServerIPEndPoint), targetEndPoint, callback, state);
        }

        /// <summary>
        /// Defines a new connection using SOCKSv5 protocol to a target host.
        /// </summary>
        /// <param name="localIPEndPoint">Local IP address/port used to connect to SOCKS server.</param>
        /// <param name="targetEndPoint">IP Address/port of the target.</param>
        /// <param name="callback">User defined method invoked once the connection task
        /// is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous connect operation.</returns>
        public IAsyncResult BeginConnect(IPEndPoint localIPEndPoint, EndPoint targetEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation dummy;
            return StartConnect(localIPEndPoint, targetEndPoint, out dummy, callback, state);
        }

        /// <summary>
        /// Defines a new connection using SOCKSv5 protocol to a target host.
        /// </summary>
        /// <param name="localIPEndPoint">Local IP address/port used to connect to SOCKS server.</param>
        /// <param name="targetEndPoint">IP Address/port of the target.</param>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">User defined method invoked once the connection task
        /// is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous connect operation.</returns>
        public IAsyncResult BeginConnect(IPEndPoint localIPEndPoint, EndPoint targetEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            return StartConnect(localIPEndPoint, targetEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Defines a new connection using SOCKSv5 protocol to a target host.
        /// </summary>
        /// <param name="socket">
        /// Underlying non-connected socket to be used in connection proc.
        /// </param>
        /// <param name="targetEndPoint">Target IP endpoint.</param>
        /// <param name="callback">User defined method invoked once the connection task
        /// is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous connect operation.</returns>
        public IAsyncResult BeginConnect(Socket socket, EndPoint targetEndPoint, AsyncCallback callback, object state)
        {
            ICancellableOperation dummy;
            return StartConnect(socket, targetEndPoint, out dummy, callback, state);
        }

        /// <summary>
        /// Defines a new connection using SOCKSv5 protocol to a target host.
        /// </summary>
        /// <param name="socket">
        /// Underlying non-connected socket to be used in connection proc.
        /// </param>
        /// <param name="targetEndPoint">IP Address/port of the target.</param>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">User defined method invoked once the connection task
        /// is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous connect operation.</returns>
        public IAsyncResult BeginConnect(Socket socket, EndPoint targetEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            return StartConnect(socket, targetEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <param name="callback">User defined method invoked once the listen and accept
        /// task is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous listen and accept operation.</returns>
        public IAsyncResult BeginBind(AsyncCallback callback, object state)
        {
            // Port 0 on the any-address of the proxy's address family lets the operating system
            // pick any free local port and interface.
            Socket boundSocket = CreateBoundSocket(BuildAnyEndPoint(ServerIPEndPoint));

            return BeginBind(boundSocket, callback, state);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on the specified
        /// socket that is bound.
        /// </summary>
        /// <param name="socket">
        /// The underlying socket that listening socket will use.
        /// </param>
        /// <param name="callback">User defined method invoked once the listen and accept 
        /// task is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous listen and accept operation.</returns>
        public IAsyncResult BeginBind(Socket socket, AsyncCallback callback, object state)
        {
            ICancellableOperation dummy;
            // An empty IPv4EndPoint stands for "no expected client", and is used by every overload
            // without an expectedClientEndPoint.
            return BeginBind(socket, new IPv4EndPoint(), out dummy, callback, state);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">User defined method invoked once the listen and accept
        /// task is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous listen and accept operation.</returns>
        public IAsyncResult BeginBind(out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // Same any-address, any-port socket as the overload without a cancellation handle.
            Socket boundSocket = CreateBoundSocket(BuildAnyEndPoint(ServerIPEndPoint));

            return BeginBind(boundSocket, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on the specified
        /// socket that is bound.
        /// </summary>
        /// <param name="socket">
        /// The underlying socket that listening socket will use.
        /// </param>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">User defined method invoked once the listen and accept
        /// task is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous listen and accept operation.</returns>
        public IAsyncResult BeginBind(Socket socket, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            return BeginBind(socket, new IPv4EndPoint(), out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on any available port.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">User defined method invoked once the listen and accept
        /// task is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous listen and accept operation.</returns>
        public IAsyncResult BeginBind(EndPoint expectedClientEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // The socket is created here, so the operation works on a socket no caller holds.
            Socket boundSocket = CreateBoundSocket(BuildAnyEndPoint(ServerIPEndPoint));

            return BeginBind(boundSocket, expectedClientEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts listening and accepts a remote TCP client on the specified
        /// socket that is bound.
        /// </summary>
        /// <param name="socket">The underlying socket that listening socket will use.</param>
        /// <param name="expectedClientEndPoint">
        /// The IP endpoint supposedly used by final remote peer to connect.
        /// </param>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">User defined method invoked once the listen and accept
        /// task is completed. The state value can be retrived from the <see cref="IAsyncResult" />
        /// object accessed from the delegate <see cref="AsyncState" />
        /// property.</param>
        /// <param name="state">A user defined object that qualifies this asynchronous operation.</param>
        /// <returns>A <see cref="IAsyncResult" /> instance that represents
        /// this asynchronous listen and accept operation.</returns>
        public IAsyncResult BeginBind(Socket socket, EndPoint expectedClientEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // The bind exchange takes the same connect, send and receive timeouts as a connect.
            // AcceptTimeout applies only to the later accept step.
            Socks5BindOperation<ListeningSocket> asyncResult =
                new Socks5BindOperation<ListeningSocket>(
                    new ListeningSocket(socket),
                    expectedClientEndPoint,
                    socket,
                    AuthenticationMethods,
                    ServerIPEndPoint,
                    ConnectTimeout,
                    SendTimeout,
                    ReceiveTimeout,
                    callback,
                    state);
            // Started before returning; the listening socket in the result is only valid after
            // EndBind.
            asyncResult.Run();
            cancellableOperation = asyncResult;
            return
                asyncResult;
        }

        /// <summary>
        /// Ends an asynchronous bind operation started by one of the BeginBind methods.
        /// </summary>
        /// <param name="result">Result value from a <see cref="BeginBind(AsyncCallback,object)"/> call.</param>
        /// <returns>The listening socket.</returns>
        public ISocks5ListeningSocket EndBind(IAsyncResult result)
        {
            // Blocks until the bind finishes and rethrows any failure from the operation.
            return Socks5ClientOperation<ListeningSocket>.GetOperationResult(result);
        }

        /// <summary>
        /// Instructs the listening peer to establish a connection with a remote
        /// client that is currently attempting to connect to the specified
        /// listening endpoint.
        /// </summary>
        /// <param name="listeningSocket">
        /// The listening socket returned by a bind operation.
        /// </param>
        /// <param name="callback">
        /// User defined method invoked once the accept task is completed.
        /// </param>
        /// <param name="state">
        /// A user defined object that qualifies this asynchronous operation.
        /// </param>
        /// <returns>
        /// A IAsyncResult instance that represents this asynchronous accept operation.
        /// </returns>
        public IAsyncResult BeginAccept(ISocks5ListeningSocket listeningSocket, AsyncCallback callback, object state)
        {
            ICancellableOperation dummy;
            return BeginAccept(listeningSocket, out dummy, callback, state);
        }

        /// <summary>
        /// Instructs the listening peer to establish a connection with a remote
        /// client that is currently attempting to connect to the specified
        /// listening endpoint.
        /// </summary>
        /// <param name="listeningSocket">
        /// The listening socket returned by a bind operation.
        /// </param>
        /// <param name="cancellableOperation">An object allowing to control the asynchronous operation
        /// (like aborting it).</param>
        /// <param name="callback">
        /// User defined method invoked once the accept task is completed.
        /// </param>
        /// <param name="state">
        /// A user defined object that qualifies this asynchronous operation.
        /// </param>
        /// <returns>
        /// A IAsyncResult instance that represents this asynchronous accept operation.
        /// </returns>
        public IAsyncResult BeginAccept(ISocks5ListeningSocket listeningSocket, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // The accepted socket wraps the same underlying socket as the listening socket, so
            // accept continues on that proxy connection instead of opening a new one.
            Socks5AcceptOperation<AcceptedSocket> asyncResult =
                new Socks5AcceptOperation<AcceptedSocket>(
                    new AcceptedSocket(listeningSocket.Socket),
                    listeningSocket,
                    AcceptTimeout,
                    callback,
                    state);
            // AcceptTimeout is read once, when the operation is built. Changing it later does not
            // affect an accept already pending.
            asyncResult.Run();
            cancellableOperation = asyncResult;
            return
                asyncResult;
        }

        /// <summary>
        /// Ends an asynchronous accept operation started by one of the BeginAccept methods.
        /// </summary>
        /// <param name="result">Result value from a <see cref="BeginAccept(ISocks5ListeningSocket,AsyncCallback,object)"/> call.</param>
        /// <returns>The accepted socket.</returns>
        public ISocks5AcceptedSocket EndAccept(IAsyncResult result)
        {
            // Blocks until the accept finishes and rethrows any failure from the operation.
            return AsyncOperation<AcceptedSocket>.EndResult(result);
        }

        // Additional tools methods only wrapping BeginXXX/EndXXX methods

        /// <summary>
        /// Defines a new connection using SOCKSv5 protocol to a target host.
        /// </summary>
        /// <param name="targetEndPoint">Target IP endpoint.</param>
        /// <returns>
        /// The socket to use once the connection is defined.
        /// </returns>
        public ISocks5ProxiedSocket Connect(EndPoint targetEndPoint)
        {
            // Uses the same address-family-matched local endpoint as the asynchronous overload.
            return Connect(BuildAnyEndPoint(ServerIPEndPoint), targetEndPoint);
        }

        /// <summary>
        /// Defines a new connection using SOCKSv5 protocol to a target host.
        /// </summary>
        /// <param name="localIPEndPoint">Local IP address/port used to connect to SOCKS server.</param>
        /// <param name="targetEndPoint">Target IP endpoint.</param>
        /// <returns>
        /// The socket to use once the connection is defined.
        /// </returns>
        public ISocks5ProxiedSocket Connect(IPEndPoint localIPEndPoint, EndPoint targetEndPoint)
        {
            // Binding happens before the exchange starts, so a bind failure surfaces immediately
            // as an exception.
            Socket socket = CreateBoundSocket(localIPEndPoint);
            ICancellableOperation dummy;
            return EndConnect(StartConnect(socket, targetEndPoint, out dummy, null, null));
        }

        /// <summary>
        /// Ends a pending asynchronous connect operation.
        /// </summary>
        /// <param name="result">
        /// Result of a pending asynchronous connect operation.
        /// </param>
        /// <returns>
        /// The connected proxied socket.
        /// </returns>
        public override ISocks5ProxiedSocket EndConnect(IAsyncResult result)
        {
            // Any result not produced by a connect request is rejected before waiting. This stops
            // an IAsyncResult from a bind or accept call being ended here.
            if (!(result is IProxyRequest<IProxiedSocket>))
                throw new ArgumentException();

            // Wait for my asynchronous result object
            return
                AsyncOperation<ProxiedSocket>.EndResult(result);
        }

        /// <summary>
        /// Ends a pending asynchronous TCP client connect operation.
        /// </summary>
        /// <param name="result">
        /// Result of a pending asynchronous connect operation.
        /// </param>
        /// <returns>
        /// The connected proxied TCP client.
        /// </returns>
        public override ISocks5ProxiedTcpClient EndConnectTcpClient(IAsyncResult result)
        {
            IProxyRequest<ISocks5ProxiedTcpClient> asyncResult =
                result as IProxyRequest<ISocks5ProxiedTcpClient>;

            // Only results from a TCP client connect can be ended here. A plain socket connect
            // result must go through EndConnect instead.
            if (asyncResult == null)
                throw new ArgumentException();

            // Wait for my asynchronous result object
            return
                AsyncOperation<ProxiedTcpClientSocket>.EndResult(result);
        }

        /// <summary>
        /// Returns a string describing this client and its server endpoint.
        /// </summary>
        public override string ToString()
        {
            // Shows only the server endpoint; credentials are never included in the text.
            return string.Format("Velravex.Net.Proxy.Socks5Client, Endpoint={0}", _serverIPEndPoint);
        }
    }
}
