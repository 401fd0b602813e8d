/*
 * Constructs the proxy handshake and lets callers cancel it. The constructor checks the target
 * endpoint, stores its arguments and creates the cache key, and no network call is made until
 * Start runs. Cancel asks ExpiringCache to expire the entries owned by this operation.
 */
using System;
using System.Net.Sockets;
using System.Net;
using Velravex.Net.Proxy;
using Velravex.Net.Proxy.HttpConnect;

internal partial class HttpConnectOperation<T>
    : AsyncOperation<T>
    , CacheOwner
    , ICancellableOperation
    , IProxyRequest<T>
    , IAsyncOperation<T>
    , IAsyncResult
    where T : IProxiedSocket
{
    #region Constructor

    public HttpConnectOperation(T proxiedSocket,
        Socket socket, IPEndPoint iPEndPoint,
        HttpBasicAuthentication authentication, IPEndPoint proxyServerIPEndPoint, TimeSpan connectTimeout, TimeSpan sendTimeout, TimeSpan receiveTimeout, 
        AsyncCallback callback, object state)
        : base(callback, state)
    {
        // A null target throws ArgumentNullException, and an address family other than the two
        // accepted table values throws ArgumentException; the other arguments are stored
        // unchecked.
        if (iPEndPoint == null)
        {
            throw new ArgumentNullException(ResourceStringLoader.GetString(35090));
        }

        if ((int)iPEndPoint.AddressFamily != ValueTables.GetIntAt(3)
            && (int)iPEndPoint.AddressFamily != ValueTables.GetIntAt(4))
        {
            throw new ArgumentException(ResourceStringLoader.GetString(35090));
        }

        _proxiedSocket = proxiedSocket;
        _socket = socket;
        _ipEndPoint = iPEndPoint;
        _authentication = authentication;
        _proxyServerIPEndPoint = proxyServerIPEndPoint;

        _connectTimeout = connectTimeout;
        _sendTimeout = sendTimeout;
        _receiveTimeout = receiveTimeout;

        _timeout = new CacheKey(this);
    }

    #endregion

    #region ICancellableOperation Members

    public void Cancel()
    {
        ExpiringCache.ExpireForOwner(this);
    }

    #endregion
}
