using System;
using System.Net;
using System.Net.Sockets;
using Velravex.Net.Proxy.HttpConnect;

namespace Velravex.Net.Proxy
{
    /// <summary>
    /// HTTP CONNECT proxy client.
    /// </summary>
    public sealed class HttpConnectClient : ProxyClient<IProxiedSocket, IProxiedTcpClient>
    {
        /// <summary>
        /// The default HTTP port number.
        /// </summary>
        public static readonly int DefaultHttpPort;

        /// <summary>
        /// The alternative HTTP port number, used by the constructors that take only an address.
        /// </summary>
        public static readonly int DefaultHttpAltPort;

        /// <summary>
        /// Gets the authentication method that is used when connecting to the proxy server.
        /// </summary>
        public HttpBasicAuthentication AuthenticationMethod { get; private set; }

        /// <summary>
        /// Creates new HttpConnectClient object that can be used to establish a proxied connection
        /// via HTTP CONNECT proxy server.
        /// </summary>
        public HttpConnectClient(IPAddress serverIPAddress) : this(new IPEndPoint(serverIPAddress, DefaultHttpAltPort))
        {
        }

        /// <summary>
        /// Creates new HttpConnectClient object that can be used to establish a proxied connection
        /// via HTTP CONNECT proxy server.
        /// </summary>
        public HttpConnectClient(IPEndPoint serverIPEndPoint) : this(serverIPEndPoint, authenticationMethod: null)
        {
        }

        /// <summary>
        /// Creates new HttpConnectClient object that can be used to establish a proxied connection
        /// via HTTP CONNECT proxy server.
        ///
        /// This constructor allows to specify a username and password that will be used as basic
        /// authentication credentials when authenticating to the proxy server is required.
        /// </summary>
        public HttpConnectClient(IPAddress serverIPAddress, string username, string password) : this(new IPEndPoint(serverIPAddress, DefaultHttpAltPort), new HttpBasicAuthentication(username, password))
        {
        }

        /// <summary>
        /// Creates new HttpConnectClient object that can be used to establish a proxied connection
        /// via HTTP CONNECT proxy server.
        ///
        /// This constructor allows to specify a username and password that will be used as basic
        /// authentication credentials when authenticating to the proxy server is required.
        /// </summary>
        public HttpConnectClient(IPEndPoint serverIPEndPoint, string username, string password) : this(serverIPEndPoint, new HttpBasicAuthentication(username, password))
        {
        }

        /// <summary>
        /// Creates new HttpConnectClient object that can be used to establish a proxied connection
        /// via HTTP CONNECT proxy server.
        ///
        /// This constructor allows to specify an authentication method that will be used when
        /// the proxy server requires authentication.
        /// </summary>
        public HttpConnectClient(IPEndPoint serverIPEndPoint, HttpBasicAuthentication authenticationMethod) : base(serverIPEndPoint)
        {
            // Stored exactly as given. The endpoint-only constructor passes null here.
            AuthenticationMethod = authenticationMethod;
        }

        internal override IProxyRequest<IProxiedSocket> BeginConnectCore(IPEndPoint destination, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            if (proxyEP == null)
                throw new ArgumentNullException(nameof(proxyEP));

            // Arguments are checked before a socket is created and bound.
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

            // Same shape as the SOCKS4 path: one socket, wrapped for the caller and used raw for
            // the CONNECT exchange. The authentication method goes in as stored, null included.
            var asyncResult = new HttpConnectOperation<HttpProxiedSocket>(new HttpProxiedSocket(socket), socket, proxyEP, AuthenticationMethod, ServerIPEndPoint, ConnectTimeout, SendTimeout, ReceiveTimeout, callback, state);

            // The operation object also serves as the cancellation handle.
            cancellableOperation = asyncResult;

            // Started before returning, so completion and the callback can come before the caller
            // holds the IAsyncResult.
            asyncResult.Start();
            return asyncResult;
        }

        internal override IProxyRequest<IProxiedTcpClient> BeginConnectTcpClientCore(IPEndPoint destination, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            // The TcpClient constructor binds to the endpoint. The CONNECT request then runs on
            // its Client socket.
            var tcpClient = new TcpClient(destination);
            return BeginConnectWithTcpClient(tcpClient, proxyEP, out cancellableOperation, callback, state);
        }

        internal override IProxyRequest<IProxiedTcpClient> BeginConnectWithTcpClient(TcpClient tcpClient, IPEndPoint proxyEP, out ICancellableOperation cancellableOperation, AsyncCallback callback, object state)
        {
            RefreshLicense();

            // The HttpProxiedTcpClient wrapper and tcpClient.Client are the same connection.
            var asyncResult = new HttpConnectOperation<HttpProxiedTcpClient>(new HttpProxiedTcpClient(tcpClient), tcpClient.Client, proxyEP, AuthenticationMethod, ServerIPEndPoint, ConnectTimeout, SendTimeout, ReceiveTimeout, callback, state);

            cancellableOperation = asyncResult;

            asyncResult.Start();
            return asyncResult;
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

            // Must match the HttpProxiedSocket created in BeginConnectSocketCore.
            return AsyncOperation<HttpProxiedSocket>.EndResult(result);
        }

        /// <summary>
        /// Completes the asynchronous TcpClient connection operation.
        /// </summary>
        /// <param name="result">
        /// IAsyncResult interface, which is returned when the TcpClient connection is started.
        /// </param>
        /// <returns>
        /// An established TcpClient object that can be used to communicate with the destination
        /// via the proxy.
        /// </returns>
        public override IProxiedTcpClient EndConnectTcpClient(IAsyncResult result)
        {
            if (result is not IProxyRequest<IProxiedTcpClient>)
            {
                var regularSocket = result as IProxyRequest<IProxiedTcpClient>;

                if (regularSocket == null)
                    throw new ArgumentException();
            }

            // Must match the HttpProxiedTcpClient created in BeginConnectWithTcpClient.
            return AsyncOperation<HttpProxiedTcpClient>.EndResult(result);
        }

        /// <summary>
        /// Returns a description of the proxy server endpoint.
        /// </summary>
        /// <returns>
        /// String containing the endpoint of the proxy server.
        /// </returns>
        public override string ToString()
        {
            return $"HTTP CONNECT Proxy server at {_serverIPEndPoint}";
        }

        static HttpConnectClient()
        {
            // Both default ports are assigned in the static constructor. The constructors that use
            // DefaultHttpAltPort therefore always see them set.
            DefaultHttpPort = ValueTables.GetIntAt(1);
            DefaultHttpAltPort = ValueTables.GetIntAt(2);
        }
    }
}
