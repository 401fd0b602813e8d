/*
 * Holds the settings shared by connect-first handshakes: the connect and send timeouts, a
 * username, and the cache key used to register and remove the connect timeout. The receive timeout
 * goes to the base class, which uses it when reading the reply.
 */
using System;
using System.Net.Sockets;
using System.Net;

internal abstract partial class HostConnectOperation<T>
    : TimedHandshakeOperation<T>
{
    protected readonly TimeSpan connectTimeout;
    protected readonly TimeSpan sendTimeout;

    protected readonly CacheKey cancelRegistration;
    protected readonly string username;

    protected abstract void OnConnectSucceeded();

    protected HostConnectOperation(T proxiedSocket,
        Socket socket, string username,
        IPEndPoint remoteEndPoint, TimeSpan connectTimeout, TimeSpan sendTimeout, TimeSpan receiveTimeout,
        AsyncCallback callback, object state)
        : base(proxiedSocket, socket, remoteEndPoint, new TimeSpan?(receiveTimeout), callback, state)
    {
        this.username = username;
        this.connectTimeout = connectTimeout;
        this.sendTimeout = sendTimeout;

        this.cancelRegistration = new CacheKey(this);
    }
}
