/*
 * Drives the client side of a SOCKS5 session through a chain of asynchronous callbacks, each step
 * starting the next. The steps are: TCP connect to the proxy, method-selection send, two-byte
 * method reply, authentication with the chosen method, then the subclass's SendConnectRequest. Any
 * exception ends the operation through Complete, with disposed-socket failures turned into timeout
 * exceptions. Where a step can finish synchronously, the starter handles it inline and the
 * callback skips it, so each result is processed exactly once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Velravex.Net.Proxy.Exceptions;
using Velravex.Net.Proxy.Resources;
using Velravex.Net.Proxy.Socks5;

internal abstract class Socks5ClientOperation<T> : TimedProxyOperation<T>
{
    /// <summary>
    /// A cached static delegate, so every BeginConnect reuses one callback; the operation itself
    /// travels as AsyncState.
    /// </summary>
    private static readonly AsyncCallback ConnectCompleted = EndAsyncConnectProxy;
    private readonly AuthenticationMethod[] _authenticationMethods;
    protected readonly TimeSpan connectTimeout;
    /// <summary>
    /// Used for authentication and for sends through SendBytes. connectTimeout instead covers the
    /// TCP connect and the method-selection send.
    /// </summary>
    protected readonly TimeSpan ioTimeout;
    /// <summary>
    /// This operation's key in ExpiringCache, used to remove the entry once the connect callback
    /// runs.
    /// </summary>
    protected readonly CacheKey timeoutTimer;

    protected abstract void SendConnectRequest();

    protected Socks5ClientOperation(T owner, Socket socket, AuthenticationMethod[] authMethods, IPEndPoint proxyEndPoint, TimeSpan connectTimeout,
                                              TimeSpan readWriteTimeout, TimeSpan totalTimeout, AsyncCallback callback, Object state)
        : base(owner, socket, proxyEndPoint, totalTimeout, callback, state)
    {
        _authenticationMethods = authMethods;
        this.connectTimeout = connectTimeout;
        ioTimeout = readWriteTimeout;
        timeoutTimer = new CacheKey(this);
    }

    public override void Run()
    {
        try
        {
            // The socket enters ExpiringCache for connectTimeout before BeginConnect. A connect
            // that then fails with ObjectDisposedException is reported as ConnectTimeoutException.
            ExpiringCache.Add(socket, connectTimeout, timeoutTimer);
            IAsyncResult result = socket.BeginConnect(remoteEndPoint, ConnectCompleted, this);
            // A synchronous completion is handled here because EndAsyncConnectProxy returns early
            // for it.
            if (result.CompletedSynchronously) EndAsyncConnectProxyInternal(result);
        }
        catch (Exception ex)
        {
            // A failure while starting the connect completes the operation as synchronous.
            base.Complete(true, ex);
        }
    }

    private static void EndAsyncConnectProxy(IAsyncResult asyncResult)
    {
        if (asyncResult.CompletedSynchronously) return;

        EndAsyncConnectProxyInternal(asyncResult);
    }

    private static void EndAsyncConnectProxyInternal(IAsyncResult asyncResult)
    {
        Socks5ClientOperation<T> operationBase = (Socks5ClientOperation<T>) asyncResult.AsyncState;

        try
        {
            // The entry is removed before EndConnect, so it is gone whether the connect succeeded
            // or threw.
            ExpiringCache.Remove(operationBase.timeoutTimer);

            operationBase.socket.EndConnect(asyncResult);

            operationBase.SendMethodSelection();
        }
        catch (ObjectDisposedException ex)
        {
            operationBase.Complete(asyncResult.CompletedSynchronously, new ConnectTimeoutException(ex));
        }
        catch (Exception ex)
        {
            operationBase.Complete(asyncResult.CompletedSynchronously, ex);
        }
    }

    protected void SendMethodSelection()
    {
        try
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // SOCKS5 version
                    bw.Write((Byte)5);

                    // amount of authentication methods we are going to propose to the server
                    bw.Write((Byte)_authenticationMethods.Length);

                    // authentication methods
                    for (Int32 i = 0; i < _authenticationMethods.Length; i++)
                    {
                        // Methods are written in array order. The server's answer is later matched
                        // against this same array.
                        AuthenticationMethod method = _authenticationMethods[i];
                        bw.Write(method.IanaMethodNumber);
                    }
                }
                // The whole message is built in memory, then sent with connectTimeout rather than
                // ioTimeout. Because the count is a single byte, at most 255 methods can be
                // proposed.
                new TcpSendOperation(socket, ms.ToArray(), connectTimeout, this, OnMethodSelectionSent, this).StartSend();
            }
        }
        catch (Exception ex)
        {
            base.Complete(false, ex);
        }
    }

    private static void OnMethodSelectionSent(IAsyncResult asyncResult)
    {
        Socks5ClientOperation<T> operationBase = (Socks5ClientOperation<T>)asyncResult.AsyncState;

        try
        {
            // After the send ends, exactly two reply bytes are read with the operation's timeout
            // and handed to NegotiateAuthenticationAsync.
            TcpSendOperation.CompleteSendOperation(asyncResult);

            // the reply holds the SOCKS version and the selected authentication method
            new SocketReceiver(operationBase.socket, 2, operationBase.timeout, operationBase, NegotiateAuthenticationAsync, operationBase).Drain();
        }
        catch (Exception ex)
        {
            // A disposed socket during this send is reported as a send timeout.
            if (ex is ObjectDisposedException ||
                (ex is IOException && ex.InnerException is ObjectDisposedException))
            {
                // socket was closed
                operationBase.Complete(operationBase.CompletedSynchronously, new SendTimeoutException(ex));
            }
            else
            {
                operationBase.Complete(operationBase.CompletedSynchronously, ex);
            }
        }
    }

    private static void NegotiateAuthenticationAsync(IAsyncResult asyncResult)
    {
        Socks5ClientOperation<T> operationBase = (Socks5ClientOperation<T>)asyncResult.AsyncState;

        try
        {
            List<byte> responseBytes = new List<byte>(AsyncOperation<IEnumerable<byte>>.EndResult(asyncResult));

            #region Validate Response

            // Byte 1 of the reply is the method the server chose; 0xFF means it accepted none of
            // those proposed.
            byte iana = responseBytes[1];
            if (iana == 0xFF)
            {
                // no acceptable methods
                throw new CommunicationException(Strings.NoAcceptableMethodsMessage);
            }

            // try to determine authentication method to use for authentication
            AuthenticationMethod authenticationMethod = null;
            // The chosen number must match a method this client proposed, and the first match
            // wins. An unproposed number is rejected like 0xFF. For example, proposing 0 and 2 and
            // receiving 2 selects the second method.
            for (Int32 i = 0; i < operationBase._authenticationMethods.Length; i++)
            {
                AuthenticationMethod authMethod = operationBase._authenticationMethods[i];
                if (authMethod.IanaMethodNumber == iana)
                {
                    authenticationMethod = authMethod;
                    break;
                }
            }
            if (authenticationMethod == null)
                throw new CommunicationException(Strings.NoAcceptableMethodsMessage);

            #endregion

            // authentication
            IAsyncResult result = authenticationMethod.BeginAuthenticate(operationBase.socket,
                                                                           operationBase.ioTimeout,
                                                                           operationBase.timeout ?? TimeSpan.MaxValue,
                                                                           operationBase.EndAuthenticateAsync, authenticationMethod);
            // BeginAuthenticate gets ioTimeout and the total timeout, or TimeSpan.MaxValue when
            // none was given. The method is passed as AsyncState so EndAuthenticateAsyncInternal
            // can end it. A synchronous finish is handled here, since EndAuthenticateAsync ignores
            // it.
            if (result.CompletedSynchronously) operationBase.EndAuthenticateAsyncInternal(result);
        }
        catch (Exception ex)
        {
            // A disposed socket here becomes a receive timeout, and a ConnectionException becomes
            // a HandshakeException.
            if (ex is ObjectDisposedException ||
                (ex is IOException && ex.InnerException is ObjectDisposedException))
            {
                operationBase.Complete(operationBase.CompletedSynchronously, new ReceiveTimeoutException(ex));
            }
            else if (ex is ConnectionException)
            {
                operationBase.Complete(operationBase.CompletedSynchronously, new HandshakeException(ex));
            }
            else
            {
                operationBase.Complete(operationBase.CompletedSynchronously, ex);
            }
        }
    }

    private void EndAuthenticateAsync(IAsyncResult asyncResult)
    {
        if (asyncResult.CompletedSynchronously) return;
        EndAuthenticateAsyncInternal(asyncResult);
    }

    private void EndAuthenticateAsyncInternal(IAsyncResult asyncResult)
    {
        AuthenticationMethod authenticationMethod = (AuthenticationMethod) asyncResult.AsyncState; 
        try
        {
            // If EndAuthenticate throws, the operation completes with that exception and no
            // request is sent.
            authenticationMethod.EndAuthenticate(asyncResult);

            SendConnectRequest();
        }
        catch (Exception ex)
        {
            base.Complete(base.CompletedSynchronously, ex);
        }
    }

    /// <summary>
    /// Subclasses use this to send their command request with ioTimeout; the callback then reads
    /// the reply through ReceiveReply.
    /// </summary>
    protected void SendBytes(Byte[] data)
    {
        new TcpSendOperation(socket, data, ioTimeout, this, SendBytesCallback, this).StartSend();
    }

    protected static void SendBytesCallback(IAsyncResult asyncResult)
    {
        Socks5ClientOperation<T> operationBase = (Socks5ClientOperation<T>) asyncResult.AsyncState;

        try
        {
            TcpSendOperation.CompleteSendOperation(asyncResult);
            operationBase.ReceiveReply();
        }
        catch (Exception ex)
        {
            if(ex is ObjectDisposedException ||
                ( ex is IOException && ex.InnerException is ObjectDisposedException))
            {
                // socket was closed
                operationBase.Complete(operationBase.CompletedSynchronously, new SendTimeoutException(ex));
            }
            else
            {
                operationBase.Complete(operationBase.CompletedSynchronously, ex);
            }
        }
    }

    /// <summary>
    /// Ends an operation of this class and returns its Result. On success, the subclasses shown
    /// complete it with the owner.
    /// </summary>
    public static T GetOperationResult(IAsyncResult asyncResult)
    {
        return AsyncOperationBase.EndOperation<Socks5ClientOperation<T>>(asyncResult).Result;
    }
}
