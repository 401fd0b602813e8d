/*
 * Base class for handshakes that read a reply from a socket. Subclasses start with Run, call
 * ReceiveReply once their request is out, and get the reply through OnReply together with its
 * status byte. ReceiveReplyCallback reports a disposed socket, direct or inside an IOException, as
 * ReceiveTimeoutException and a ConnectionException as HandshakeException. Anything else,
 * including exceptions thrown by OnReply, is passed through. Cancel expires the cache entries
 * owned by the operation.
 */
using Velravex.Net.Proxy;
using Velravex.Net.Proxy.Exceptions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

internal abstract class SocketHandshakeOperation<T>
    : AsyncOperation<T>
    , CacheOwner
    , ICancellableOperation
{
    protected readonly T proxiedSocket;
    protected readonly Socket socket;
    protected readonly IPEndPoint remoteEndPoint;
    protected readonly TimeSpan? timeout;

    /// <summary>
    /// Passed to SocketReceiver together with the timeout when ReceiveReply starts the read.
    /// </summary>
    protected abstract Int32 ReplyLength { get; }
    
    public abstract void Run();
    protected abstract void OnReply(byte status, Byte[] fullResponse);

    protected SocketHandshakeOperation(T proxiedSocket,
        Socket socket, IPEndPoint remoteEndPoint,
        TimeSpan? timeout,
        AsyncCallback callback, object state)
        : base(callback, state)
    {
        #region Guard
        
        // proxiedSocket and socket must not be null; remoteEndPoint and timeout are stored as
        // given.
        if (proxiedSocket == null)
        {
            throw new ArgumentNullException(ResourceStringLoader.GetString(35780));
        }

        if (socket == null)
        {
            throw new ArgumentNullException(ResourceStringLoader.GetString(35075));
        }

        #endregion

        this.proxiedSocket = proxiedSocket;

        this.socket = socket;
        this.remoteEndPoint = remoteEndPoint;
        this.timeout = timeout;
    }

    protected void ReceiveReply()
    {
        new SocketReceiver(socket, ReplyLength, timeout, this, new AsyncCallback(ReceiveReplyCallback), this).Drain();
    }

    private static void ReceiveReplyCallback(IAsyncResult result)
    {
        SocketHandshakeOperation<T> op = (SocketHandshakeOperation<T>)result.AsyncState;

        try
        {
            Byte[] response = new List<Byte>(AsyncOperation<IEnumerable<Byte>>.EndResult(result)).ToArray();

            // The status is the byte at a table-given index of the reply; a reply too short to
            // have it throws IndexOutOfRangeException, which is passed through.
            Byte status = response[ValueTables.GetIntAt(5)];

            op.OnReply(status, response);
        }
        catch (Exception exception)
        {
            if (exception is ObjectDisposedException || (exception is IOException && exception.InnerException is ObjectDisposedException))
            {
                op.Complete(op.CompletedSynchronously, new ReceiveTimeoutException(exception));
                return;
            }

            if (exception is ConnectionException)
            {
                op.Complete(op.CompletedSynchronously, new HandshakeException(exception));
            }
            else
            {
                op.Complete(op.CompletedSynchronously, exception);
            }
        }
    }

    public void Cancel()
    {
        ExpiringCache.ExpireForOwner(this);
    }
}
