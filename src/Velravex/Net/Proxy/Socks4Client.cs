using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Velravex.Net.Proxy.Socks4;

namespace Velravex.Net.Proxy
{
    /// <summary>
    /// SOCKS4 proxy client (see RFC document: http://www.openssh.com/txt/socks4.protocol)
    /// </summary>
    public sealed class Socks4Client : ProxyClient<IProxiedSocket, IProxiedTcpClient>
    {
        /// <summary>
        /// Asks the SOCKS proxy to bind a listening socket and asynchronously returns it.
        /// </summary>
        /// <returns>
        /// A task that asynchronously contains an ISocks4ListeningSocket, which can be used to accept the 
        /// Socks4 connection, once it is initiated.
        /// </returns>
        public Task<ISocks4ListeningSocket> BindAsync()
        {
            return this.BindAsync(CancellationToken.None);
        }

        /// <summary>
        /// Asks the SOCKS proxy to bind a listening socket and asynchronously returns it.
        /// </summary>
        /// <param name="cancellationToken">
        /// A cancellation token used to cancel the bind request.
        /// </param>
        /// <returns>
        /// A task that asynchronously contains an ISocks4ListeningSocket, which can be used to accept the 
        /// Socks4 connection, once it is initiated.
        /// </returns>
        public Task<ISocks4ListeningSocket> BindAsync(CancellationToken cancellationToken)
        {
            // The default expected endpoint uses IPAddress.Any, so the proxy is not asked to
            // restrict the address that connects back.
            return BindAsync(new IPEndPoint(IPAddress.Any, ValueTables.GetIntAt(0)), cancellationToken);
        }

        /// <summary>
        /// Asks the SOCKS proxy to bind a listening socket and asynchronously returns it.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The endpoint of the Socks client that is expected to connect back to the proxy once this
        /// "bind" destination is connected. This parameter can be used to fine-tune security of the
        /// connection. Normally, if the bind destination is another process on the client machine,
        /// this endpoint would be IPAddress.Any:0 (any IP address, any port). If the destination
        /// is another machine in the network, the client application may try to pinpoint the expected
        /// IP address but should allow any port. This tightens the binding security as the socks proxy
        /// will reject incoming connections from sources that don't exactly match the Address (IP address)
        /// part of the parameter.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token used to cancel the bind request.
        /// </param>
        /// <returns>
        /// A task that asynchronously contains an ISocks4ListeningSocket, which can be used to accept the 
        /// Socks4 connection, once it is initiated.
        /// </returns>
        public Task<ISocks4ListeningSocket> BindAsync(IPEndPoint expectedClientEndPoint, CancellationToken cancellationToken)
        {
            // The lambda lets FromAsync reach the out ICancellableOperation, which the plain
            // Begin/End delegate pair cannot. The state passed is null because the task carries no
            // user state.
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<ISocks4ListeningSocket> task = Task<ISocks4ListeningSocket>.Factory.FromAsync(
                (callback, state) =>
                {
                    var result = BeginBind(expectedClientEndPoint, out ICancellableOperation cancellableOperation, callback, state);
                    // Register only after BeginBind returns, because the out handle is assigned
                    // there. The request is already running at that point. If the token is already
                    // cancelled, Register calls Cancel straight away on this thread.
                    registration = cancellationToken.Register(cancellableOperation.Cancel);
                    return result;
                },
                EndBind,
                null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Asynchronously asks the SOCKS proxy to bind a listening socket, using an existing socket
        /// that's already connected to the proxy. This method allows a proxy connection to be built
        /// on an application-specific asynchronous connection procedure, for example on an existing
        /// connected SslStream. The original socket wrapped in the SslStream could be passed to this
        /// method to effectively establish an SSL connection via the proxy. The same applies for 
        /// other types of connections that are based on Socket (but replaced the default
        /// NetworkStream with a custom implementation).
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token used to cancel the bind request.
        /// </param>
        /// <returns>
        /// A task that asynchronously contains an ISocks4ListeningSocket, which can be used to accept the 
        /// Socks4 connection, once it is initiated.
        /// </returns>
        public Task<ISocks4ListeningSocket> BindAsync(Socket socket, CancellationToken cancellationToken)
        {
            // Same default expected endpoint as the overload without a socket, applied to the
            // caller's socket.
            return BindAsync(socket, new IPEndPoint(IPAddress.Any, ValueTables.GetIntAt(0)), cancellationToken);
        }

        /// <summary>
        /// Asynchronously asks the SOCKS proxy to bind a listening socket, using an existing socket
        /// that's already connected to the proxy. This method allows a proxy connection to be built
        /// on an application-specific asynchronous connection procedure, for example on an existing
        /// connected SslStream. The original socket wrapped in the SslStream could be passed to this
        /// method to effectively establish an SSL connection via the proxy. The same applies for 
        /// other types of connections that are based on Socket (but replaced the default
        /// NetworkStream with a custom implementation).
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <param name="expectedClientEndPoint">
        /// The endpoint of the Socks client that is expected to connect back to the proxy once this
        /// "bind" destination is connected. This parameter can be used to fine-tune security of the
        /// connection. Normally, if the bind destination is another process on the client machine,
        /// this endpoint would be IPAddress.Any:0 (any IP address, any port). If the destination
        /// is another machine in the network, the client application may try to pinpoint the expected
        /// IP address but should allow any port. This tightens the binding security as the socks proxy
        /// will reject incoming connections from sources that don't exactly match the Address (IP address)
        /// part of the parameter.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token used to cancel the bind request.
        /// </param>
        /// <returns>
        /// A task that asynchronously contains an ISocks4ListeningSocket, which can be used to accept the 
        /// Socks4 connection, once it is initiated.
        /// </returns>
        public Task<ISocks4ListeningSocket> BindAsync(Socket socket, IPEndPoint expectedClientEndPoint, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<ISocks4ListeningSocket> task = Task<ISocks4ListeningSocket>.Factory.FromAsync(
                (callback, state) =>
                {
                    // Same order as the overload above: start the request first, then hook the
                    // token to the handle it hands back. A token that is already cancelled cancels
                    // the running request at once.
                    var result = BeginBind(socket, expectedClientEndPoint, out ICancellableOperation cancellableOperation, callback, state);
                    registration = cancellationToken.Register(cancellableOperation.Cancel);
                    return result;
                },
                EndBind,
                null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Accepts the Socks4 connection, once it is initiated by the proxy.
        /// </summary>
        /// <param name="listeningSocket">
        /// ISocks4ListeningSocket object obtained from the proxy.
        /// </param>
        /// <returns>
        /// The task that asynchronously contains the ISocks4AcceptedSocket object, which has been
        /// connected to the proxy.
        /// </returns>
        public Task<ISocks4AcceptedSocket> AcceptAsync(ISocks4ListeningSocket listeningSocket)
        {
            return AcceptAsync(listeningSocket, CancellationToken.None);
        }

        /// <summary>
        /// Accepts the Socks4 connection, once it is initiated by the proxy.
        /// </summary>
        /// <param name="listeningSocket">
        /// ISocks4ListeningSocket object obtained from the proxy.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token used to cancel the accept request.
        /// </param>
        /// <returns>
        /// The task that asynchronously contains the ISocks4AcceptedSocket object, which has been
        /// connected to the proxy.
        /// </returns>
        public Task<ISocks4AcceptedSocket> AcceptAsync(ISocks4ListeningSocket listeningSocket, CancellationToken cancellationToken)
        {
            CancellationTokenRegistration registration = default(CancellationTokenRegistration);
            Task<ISocks4AcceptedSocket> task = Task<ISocks4AcceptedSocket>.Factory.FromAsync(
                (callback, state) =>
                {
                    // Same pattern for accept. Cancellation can only be wired once BeginAccept has
                    // produced the operation object.
                    var result = BeginAccept(listeningSocket, out ICancellableOperation cancellableOperation, callback, state);
                    registration = cancellationToken.Register(cancellableOperation.Cancel);
                    return result;
                },
                EndAccept,
                null);
            // Disposed once the task ends, so a long-lived token does not keep the operation alive.
            task.ContinueWith(finished => registration.Dispose());
            return task;
        }

        /// <summary>
        /// Starts an asynchronous bind operation via the SOCKS proxy
        /// and returns an IAsyncResult that can be later used to retrieve the listening socket. 
        /// Usually you will want to pass the returned IAsyncResult object to the 
        /// Socks4Client.EndBind() method.
        /// </summary>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the bind operation completes.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// An IAsyncResult object that can be later passed to the Socks4Client.EndBind() method in
        /// order to obtain the listening socket.
        /// </returns>
        public IAsyncResult BeginBind(AsyncCallback callback, object state)
        {
            // A fresh socket is created and bound locally here. The caller does not supply one, so
            // this method is where the socket comes into being.
            Socket socket = CreateBoundSocket(BuildAnyEndPoint(ServerIPEndPoint));
            return BeginBind(socket, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous bind operation via the SOCKS proxy
        /// and returns an IAsyncResult that can be later used to retrieve the listening socket. 
        /// Usually you will want to pass the returned IAsyncResult object to the 
        /// Socks4Client.EndBind() method.
        /// 
        /// This method allows a proxy connection to be built on an application-specific asynchronous 
        /// connection procedure, for example on an existing connected SslStream. The original socket
        /// wrapped in the SslStream could be passed to this method to effectively establish an SSL
        /// connection via the proxy. The same applies for other types of connections that are based 
        /// on Socket (but replaced the default NetworkStream with a custom implementation).
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the bind operation completes.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// An IAsyncResult object that can be later passed to the Socks4Client.EndBind() method in
        /// order to obtain the listening socket.
        /// </returns>
        public IAsyncResult BeginBind(Socket socket, AsyncCallback callback, object state)
        {
            // The cancellation handle is discarded, so this request can only end by completion,
            // failure or timeout.
            return BeginBind(socket, new IPEndPoint(IPAddress.Any, ValueTables.GetIntAt(0)), out _, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous bind operation via the SOCKS proxy
        /// and provides ICancellableOperation through the out parameter, which allows cancellation
        /// of the operation before it is completed. The method also
        /// returns an IAsyncResult that can be later used to retrieve the listening socket. 
        /// Usually you will want to pass the returned IAsyncResult object to the 
        /// Socks4Client.EndBind() method.
        /// </summary>
        /// <param name="cancellableOperation">
        /// ICancellableOperation object used to cancel the bind operation.
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the bind operation completes.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// An IAsyncResult object that can be later passed to the Socks4Client.EndBind() method in
        /// order to obtain the listening socket.
        /// </returns>
        public IAsyncResult BeginBind(out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // Same as the parameterless overload, but the cancellation handle is passed out to the
            // caller.
            Socket socket = CreateBoundSocket(BuildAnyEndPoint(ServerIPEndPoint));
            return BeginBind(socket, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous bind operation via the SOCKS proxy
        /// and provides ICancellableOperation through the out parameter, which allows cancellation
        /// of the operation before it is completed. The method also
        /// returns an IAsyncResult that can be later used to retrieve the listening socket. 
        /// Usually you will want to pass the returned IAsyncResult object to the 
        /// Socks4Client.EndBind() method.
        /// 
        /// This method allows a proxy connection to be built on an application-specific asynchronous 
        /// connection procedure, for example on an existing connected SslStream. The original socket
        /// wrapped in the SslStream could be passed to this method to effectively establish an SSL
        /// connection via the proxy. The same applies for other types of connections that are based 
        /// on Socket (but replaced the default NetworkStream with a custom implementation).
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <param name="cancellableOperation">
        /// ICancellableOperation object used to cancel the bind operation.
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the bind operation completes.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// An IAsyncResult object that can be later passed to the Socks4Client.EndBind() method in
        /// order to obtain the listening socket.
        /// </returns>
        public IAsyncResult BeginBind(Socket socket, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // Only the expected endpoint is defaulted here. The caller's socket and the out handle
            // pass straight through.
            return BeginBind(socket, new IPEndPoint(IPAddress.Any, ValueTables.GetIntAt(0)), out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous bind operation via the SOCKS proxy
        /// and provides ICancellableOperation through the out parameter, which allows cancellation
        /// of the operation before it is completed. The method also
        /// returns an IAsyncResult that can be later used to retrieve the listening socket. 
        /// Usually you will want to pass the returned IAsyncResult object to the 
        /// Socks4Client.EndBind() method, whose result can be used to accept the Socks4 connection,
        /// once it is initiated.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The endpoint of the Socks client that is expected to connect back to the proxy once this
        /// "bind" destination is connected. This parameter can be used to fine-tune security of the
        /// connection. Normally, if the bind destination is another process on the client machine,
        /// this endpoint would be IPAddress.Any:0 (any IP address, any port). If the destination
        /// is another machine in the network, the client application may try to pinpoint the expected
        /// IP address but should allow any port. This tightens the binding security as the socks proxy
        /// will reject incoming connections from sources that don't exactly match the Address (IP address)
        /// part of the parameter.
        /// </param>
        /// <param name="cancellableOperation">
        /// ICancellableOperation object used to cancel the bind operation.
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the bind operation completes.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// An IAsyncResult object that can be later passed to the Socks4Client.EndBind() method in
        /// order to obtain the listening socket.
        /// </returns>
        public IAsyncResult BeginBind(IPEndPoint expectedClientEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // A fresh locally bound socket is created, then the explicit expected endpoint is used
            // for the bind request.
            Socket socket = CreateBoundSocket(BuildAnyEndPoint(ServerIPEndPoint));
            return BeginBind(socket, expectedClientEndPoint, out cancellableOperation, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous bind operation via the SOCKS proxy
        /// and provides ICancellableOperation through the out parameter, which allows cancellation
        /// of the operation before it is completed. The method also
        /// returns an IAsyncResult that can be later used to retrieve the listening socket. 
        /// Usually you will want to pass the returned IAsyncResult object to the 
        /// Socks4Client.EndBind() method, whose result can be used to accept the Socks4 connection,
        /// once it is initiated.
        /// 
        /// This method allows a proxy connection to be built on an application-specific asynchronous 
        /// connection procedure, for example on an existing connected SslStream. The original socket
        /// wrapped in the SslStream could be passed to this method to effectively establish an SSL
        /// connection via the proxy. The same applies for other types of connections that are based 
        /// on Socket (but replaced the default NetworkStream with a custom implementation).
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <param name="expectedClientEndPoint">
        /// The endpoint of the Socks client that is expected to connect back to the proxy once this
        /// "bind" destination is connected. This parameter can be used to fine-tune security of the
        /// connection. Normally, if the bind destination is another process on the client machine,
        /// this endpoint would be IPAddress.Any:0 (any IP address, any port). If the destination
        /// is another machine in the network, the client application may try to pinpoint the expected
        /// IP address but should allow any port. This tightens the binding security as the socks proxy
        /// will reject incoming connections from sources that don't exactly match the Address (IP address)
        /// part of the parameter.
        /// </param>
        /// <param name="cancellableOperation">
        /// ICancellableOperation object used to cancel the bind operation.
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the bind operation completes.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// An IAsyncResult object that can be later passed to the Socks4Client.EndBind() method in
        /// order to obtain the listening socket.
        /// </returns>
        public IAsyncResult BeginBind(Socket socket, IPEndPoint expectedClientEndPoint, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // One socket fills two roles. It carries the bind request to the proxy, and it is
            // wrapped as the listening socket. After the bind reply, this same connection is where
            // the proxy delivers the incoming connection.
            var asyncResult = new Socks4BindRequest<Socks4ListeningSocket>(
                new Socks4ListeningSocket(socket),
                expectedClientEndPoint,
                socket,
                Username,
                ServerIPEndPoint,
                ConnectTimeout,
                SendTimeout,
                ReceiveTimeout,
                callback,
                state);

            // The returned IAsyncResult and the cancellation handle are one object. Cancelling it
            // affects exactly this request and nothing else.
            cancellableOperation = asyncResult;

            // Run starts the exchange before the method returns. A callback may therefore fire
            // before the caller sees the returned IAsyncResult.
            asyncResult.Run();
            return asyncResult;
        }

        /// <summary>
        /// Retrieves an ISocks4ListeningSocket that can be used to accept the Socks4 connection,
        /// once it is initiated by the proxy.
        /// </summary>
        /// <param name="result">
        /// An IAsyncResult object obtained by calling BeginBind() method.
        /// </param>
        /// <returns>
        /// An ISocks4ListeningSocket object encapsulating the ready-for-accepting proxy socket.
        /// </returns>
        public ISocks4ListeningSocket EndBind(IAsyncResult result)
        {
            // EndBind accepts only results from BeginBind, whose operation is typed on
            // Socks4ListeningSocket. It waits if the bind is still running.
            return HostConnectOperation<Socks4ListeningSocket>.GetOperationResult(result);
        }

        /// <summary>
        /// Starts an asynchronous operation to accept Socks4 connections created by a listening 
        /// socket returned by the EndBind() method.
        /// </summary>
        /// <param name="listeningSocket">
        /// ISocks4ListeningSocket object obtained from the proxy.
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the connection is established.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// The IAsyncResult that can be retrieved by calling the EndAccept() method.
        /// </returns>
        public IAsyncResult BeginAccept(ISocks4ListeningSocket listeningSocket, AsyncCallback callback, object state)
        {
            return BeginAccept(listeningSocket, out var _, callback, state);
        }

        /// <summary>
        /// Starts an asynchronous operation to accept Socks4 connections created by a listening 
        /// socket returned by the EndBind() method.
        /// </summary>
        /// <param name="listeningSocket">
        /// ISocks4ListeningSocket object obtained from the proxy.
        /// </param>
        /// <param name="cancellableOperation">
        /// ICancellableOperation object used to cancel the accept operation.
        /// </param>
        /// <param name="callback">
        /// An optional asynchronous callback, to be called when the connection is established.
        /// </param>
        /// <param name="state">
        /// A state object that can be later accessed through the IAsyncResult.State property.
        /// </param>
        /// <returns>
        /// The IAsyncResult that can be retrieved by calling the EndAccept() method.
        /// </returns>
        public IAsyncResult BeginAccept(ISocks4ListeningSocket listeningSocket, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // No new socket is created for accept. The accepted socket wraps the listening
            // socket's own Socket, so both refer to the one proxy connection. The bind must have
            // completed before this is called.
            var asyncResult = new Socks4AcceptOperation<Socks4AcceptedSocket>(
                new Socks4AcceptedSocket(listeningSocket.Socket),
                listeningSocket,
                AcceptTimeout,
                callback,
                state);

            // As in BeginBind, the operation doubles as its own cancellation handle.
            cancellableOperation = asyncResult;

            asyncResult.Run();
            return asyncResult;
        }

        /// <summary>
        /// Returns an ISocks4AcceptedSocket, which is a socket 
        /// connected to the proxy. ISocks4AcceptedSocket can be
        /// used to communicate with the destination.
        /// </summary>
        /// <param name="result">
        /// An IAsyncResult object obtained by calling BeginAccept() method.
        /// </param>
        /// <returns>
        /// An ISocks4AcceptedSocket object encapsulating the proxy socket.
        /// </returns>
        public ISocks4AcceptedSocket EndAccept(IAsyncResult result)
        {
            // The result type must match the Socks4AcceptedSocket that BeginAccept created.
            return AsyncOperation<Socks4AcceptedSocket>.EndResult(result);
        }

        /// <summary>
        /// Creates new Socks4Client object that can be used to establish a proxied connection
        /// via the SOCKS4 proxy server at the given address, listening on the default SOCKS port.
        /// </summary>
        public Socks4Client(IPAddress serverIPAddress) : this(new IPEndPoint(serverIPAddress, DefaultSocksPort))
        {
        }

        /// <summary>
        /// Creates new Socks4Client object that can be used to establish a proxied connection
        /// via the SOCKS4 proxy server at the given address, listening on the default SOCKS port.
        /// </summary>
        /// <param name="username">
        /// User name to be passed to the proxy server via the CONNECT message.
        /// </param>
        public Socks4Client(IPAddress serverIPAddress, string username) : this(new IPEndPoint(serverIPAddress, DefaultSocksPort), username)
        {
        }

        /// <summary>
        /// Creates new Socks4Client object that can be used to establish a proxied connection
        /// via the SOCKS4 proxy server at the given endpoint.
        /// </summary>
        /// <param name="username">
        /// User name to be passed to the proxy server via the CONNECT message.
        /// </param>
        public Socks4Client(IPEndPoint serverIPEndPoint, string username) : this(serverIPEndPoint)
        {
            // The chained constructor runs first, so Username is still null while it sets
            // AcceptTimeout.
            Username = username;
        }

        /// <summary>
        /// Creates new Socks4Client object that can be used to establish a proxied connection
        /// via the SOCKS4 proxy server at the given endpoint.
        /// </summary>
        public Socks4Client(IPEndPoint serverIPEndPoint) : base(serverIPEndPoint)
        {
            // The static default is copied here, so each instance keeps its own AcceptTimeout from
            // this point.
            AcceptTimeout = s_defaultAcceptTimeout;
        }

        static Socks4Client()
        {
            // AcceptTimeout for new instances is taken from this value. Null means no accept
            // timeout.
            s_defaultAcceptTimeout = null; // default: no timeout
            // Set in the static constructor, so the value is in place before any instance
            // constructor reads DefaultSocksPort.
            DefaultSocksPort = ValueTables.GetIntAt(11);
        }

        static TimeSpan? s_defaultAcceptTimeout;

        /// <summary>
        /// The default SOCKS server port number.
        /// </summary>
        public static readonly int DefaultSocksPort;

        /// <summary>
        /// Gets or sets timeout of accepting a Socks connection. Setting the value to null will cause
        /// accept timeout to never expire.
        /// 
        /// Defaults to null (no timeout).
        /// </summary>
        public TimeSpan? AcceptTimeout { get; set; }

        /// <summary>
        /// Gets or sets user name to be send to the proxy server. This parameter is passed to the proxy in 
        /// the CONNECT message. Note that this is NOT an authentication method because the SOCKS4 protocol
        /// has no provisions for authentication.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// The arguments are checked before any socket is created, so a null argument never leaves
        /// a bound socket behind.
        /// </summary>
        internal override IProxyRequest<IProxiedSocket> BeginConnectCore(IPEndPoint destination, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            if (proxyEP == null)
                throw new ArgumentNullException(nameof(proxyEP));

            // The socket is bound before the request starts. Ownership passes to the request and
            // to the wrapper it returns.
            var socket = CreateBoundSocket(destination);

            return BeginConnectSocketCore(socket, proxyEP, out cancellableOperation, callback, state);
        }

        internal override IProxyRequest<IProxiedSocket> BeginConnectSocketCore(Socket socket, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            if (socket == null)
                throw new ArgumentNullException(nameof(socket));

            if (proxyEP == null)
                throw new ArgumentNullException(nameof(proxyEP));

            RefreshLicense();

            // The raw socket and its wrapper are the same connection. The request talks over the
            // raw socket, and the wrapper is what the caller gets back.
            var asyncResult = new Socks4Request<ProxiedSocketBase>(new ProxiedSocketBase(socket), socket, proxyEP, Username, ServerIPEndPoint, ConnectTimeout, SendTimeout, ReceiveTimeout, callback, state);

            cancellableOperation = asyncResult;

            asyncResult.Run();
            return asyncResult;
        }

        internal override IProxyRequest<IProxiedTcpClient> BeginConnectTcpClientCore(IPEndPoint destination, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // This TcpClient constructor binds its socket to the given endpoint at construction.
            // Connecting is left to the request.
            var tcpClient = new TcpClient(destination);
            return BeginConnectWithTcpClient(tcpClient, proxyEP, out cancellableOperation, callback, state);
        }

        internal override IProxyRequest<IProxiedTcpClient> BeginConnectWithTcpClient(TcpClient tcpClient, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            RefreshLicense();

            // tcpClient.Client is the socket the SOCKS exchange runs on. The caller receives the
            // TcpClient wrapper around that same socket.
            var asyncResult = new Socks4Request<ProxiedTcpClient>(new ProxiedTcpClient(tcpClient), tcpClient.Client, proxyEP, Username, ServerIPEndPoint, ConnectTimeout, SendTimeout, ReceiveTimeout, callback, state);

            cancellableOperation = asyncResult;

            asyncResult.Run();
            return asyncResult;
        }

        /// <summary>
        /// Asks the SOCKS4 proxy server to bind a listening socket.
        /// </summary>
        /// <returns>
        /// An ISocks4ListeningSocket object that can be used to accept the Socks4 connection, 
        /// once it is initiated.
        /// </returns>
        public ISocks4ListeningSocket Bind()
        {
            // Blocks until the bind finishes. No cancellation handle exists, so only the
            // configured timeouts bound the wait.
            return EndBind(BeginBind(null, null));
        }

        /// <summary>
        /// Asks the SOCKS4 proxy server to bind a listening socket.
        /// </summary>
        /// <param name="expectedClientEndPoint">
        /// The endpoint of the Socks client that is expected to connect back to the proxy once this
        /// "bind" destination is connected. This parameter can be used to fine-tune security of the
        /// connection. Normally, if the bind destination is another process on the client machine,
        /// this endpoint would be IPAddress.Any:0 (any IP address, any port). If the destination
        /// is another machine in the network, the client application may try to pinpoint the expected
        /// IP address but should allow any port. This tightens the binding security as the socks proxy
        /// will reject incoming connections from sources that don't exactly match the Address (IP address)
        /// part of the parameter.
        /// </param>
        /// <returns>
        /// An ISocks4ListeningSocket object that can be used to accept the Socks4 connection, 
        /// once it is initiated.
        /// </returns>
        public ISocks4ListeningSocket Bind(IPEndPoint expectedClientEndPoint)
        {
            // Blocking form; the cancellation handle is discarded.
            return EndBind(BeginBind(expectedClientEndPoint, out _, null, null));
        }

        /// <summary>
        /// Asks the SOCKS4 proxy server to bind a listening socket.
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <returns>
        /// An ISocks4ListeningSocket object that can be used to accept the Socks4 connection, 
        /// once it is initiated.
        /// </returns>
        public ISocks4ListeningSocket Bind(Socket socket)
        {
            // Blocking form on the caller's socket, which must already be connected to the proxy.
            return EndBind(BeginBind(socket, out _, null, null));
        }

        /// <summary>
        /// Asks the SOCKS4 proxy server to bind a listening socket.
        /// </summary>
        /// <param name="socket">
        /// An existing socket that's already connected to the proxy (**not** to the destination).
        /// </param>
        /// <param name="expectedClientEndPoint">
        /// The endpoint of the Socks client that is expected to connect back to the proxy once this
        /// "bind" destination is connected. This parameter can be used to fine-tune security of the
        /// connection. Normally, if the bind destination is another process on the client machine,
        /// this endpoint would be IPAddress.Any:0 (any IP address, any port). If the destination
        /// is another machine in the network, the client application may try to pinpoint the expected
        /// IP address but should allow any port. This tightens the binding security as the socks proxy
        /// will reject incoming connections from sources that don't exactly match the Address (IP address)
        /// part of the parameter.
        /// </param>
        /// <returns>
        /// An ISocks4ListeningSocket object that can be used to accept the Socks4 connection, 
        /// once it is initiated.
        /// </returns>
        public ISocks4ListeningSocket Bind(Socket socket, IPEndPoint expectedClientEndPoint)
        {
            // Blocking form with both the caller's socket and the expected endpoint.
            return EndBind(BeginBind(socket, expectedClientEndPoint, out _, null, null));
        }

        /// <summary>
        /// Accepts the Socks4 connection, once it is initiated by the proxy.
        /// </summary>
        /// <param name="listeningSocket">
        /// ISocks4ListeningSocket object obtained from the proxy.
        /// </param>
        /// <returns>
        /// An ISocks4AcceptedSocket object that can be used to communicate with the 
        /// destination via the proxy.
        /// </returns>
        public ISocks4AcceptedSocket Accept(ISocks4ListeningSocket listeningSocket)
        {
            // With the default null AcceptTimeout, this call can block indefinitely while waiting
            // for the incoming connection.
            return EndAccept(BeginAccept(listeningSocket, null, null));
        }

        /// <summary>
        /// Completes the asynchronous socket connection operation.
        /// </summary>
        /// <param name="result">
        /// IAsyncResult interface, which is returned by the BeginConnect() method.
        /// </param>
        /// <returns>
        /// A connection to the destination host via the proxy. 
        /// </returns>
        public override IProxiedSocket EndConnect(IAsyncResult result)
        {
            if (result is not IProxyRequest<IProxiedSocket>)
            {
                var regularSocket = result as IProxyRequest<IProxiedSocket>;

                if (regularSocket == null)
                    throw new ArgumentException();
            }

            // EndResult is typed on ProxiedSocketBase because that is what BeginConnectSocketCore
            // wraps. If one side's type changes, the other must change with it.
            return AsyncOperation<ProxiedSocketBase>.EndResult(result);
        }

        /// <summary>
        /// Completes the asynchronous TcpClient connection operation.
        /// </summary>
        /// <param name="result">
        /// IAsyncResult interface, which is returned when the TcpClient connection is started.
        /// </param>
        /// <returns>
        /// A connected TcpClient that can be used to communicate with the destination via 
        /// the proxy.
        /// </returns>
        public override IProxiedTcpClient EndConnectTcpClient(IAsyncResult result)
        {
            if (result is not IProxyRequest<IProxiedTcpClient>)
            {
                var regularSocket = result as IProxyRequest<IProxiedTcpClient>;

                if (regularSocket == null)
                    throw new ArgumentException();
            }

            // Must match the ProxiedTcpClient created in BeginConnectWithTcpClient.
            return AsyncOperation<ProxiedTcpClient>.EndResult(result);
        }

        /// <summary>
        /// Returns a description of the proxy server endpoint.
        /// </summary>
        /// <returns>
        /// String containing the endpoint of the proxy server.
        /// </returns>
        public override string ToString()
        {
            // Reports only the proxy endpoint; the username is not included.
            return $"SOCKS4 Proxy server at {_serverIPEndPoint}";
        }
    }
}
