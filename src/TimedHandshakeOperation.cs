/*
 * Fixes the reply length to a single table value for handshakes built on SocketHandshakeOperation,
 * passing the constructor arguments through unchanged.
 */
using System;
using System.Net.Sockets;
using System.Net;

internal abstract class TimedHandshakeOperation<T>
    : SocketHandshakeOperation<T>
{
    protected TimedHandshakeOperation(T proxiedSocket,
        Socket socket, IPEndPoint remoteEndPoint,
        TimeSpan? timeout,
        AsyncCallback callback, object state)
        : base(proxiedSocket, socket, remoteEndPoint, timeout, callback, state)
    {
    }

    protected override Int32 ReplyLength
    {
        get
        {
            return ValueTables.GetIntAt(6);
        }
    }
}
