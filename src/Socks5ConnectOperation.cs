/*
 * Sends a SOCKS5 CONNECT request for a destination endpoint after the base class has connected to
 * and authenticated with the proxy, then interprets the reply status. On success, a handshake runs
 * and its resulting endpoint becomes the owner's remote endpoint before the operation completes
 * with the owner. Each defined failure status becomes its own exception type, carrying the proxy
 * and destination endpoints in the message where formatted.
 */
using System;
using System.IO;
using System.Net.Sockets;
using Velravex.Net.Proxy.Exceptions;
using Velravex.Net.Proxy.Exceptions.Socks5;
using Velravex.Net.Proxy.Resources;
using Velravex.Net.Proxy.Socks5;

internal class Socks5ConnectOperation<T> : Socks5ClientOperation<T>, IProxyRequest<T>, IAsyncOperation<T>, IAsyncResult where T : ISocks5ProxiedSocket, IConnectableSocket
{
    /// <summary>
    /// The destination to reach through the proxy; its WriteTo supplies the address part of the
    /// request.
    /// </summary>
    private readonly EndPoint _destinationEndPoint;

    public Socks5ConnectOperation(T owner,
        Socket socket, EndPoint destinationEndPoint, AuthenticationMethod[] authMethods, System.Net.IPEndPoint proxyEndPoint, TimeSpan connectTimeout,
        TimeSpan readWriteTimeout, TimeSpan totalTimeout, AsyncCallback callback, Object state)
        : base(owner, socket, authMethods, proxyEndPoint, connectTimeout, readWriteTimeout, totalTimeout, callback, state)
    {
        // Checked because SendConnectRequest and most of the reply error messages use it.
        if (destinationEndPoint == null) throw new ArgumentNullException("destinationEndPoint");

        _destinationEndPoint = destinationEndPoint;
    }

    protected override void SendConnectRequest()
    {
        try
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    // SOCKS5 version number
                    bw.Write((Byte)5);

                    // command 'establish a TCP/IP (port) connection'
                    bw.Write((Byte)1);

                    // reserved
                    bw.Write((Byte)0);

                    // The destination writes its own encoding after the three fixed bytes 5, 1, 0.
                    _destinationEndPoint.WriteTo(bw);
                }

                // SendBytes sends with ioTimeout, and its callback starts reading the reply.
                SendBytes(ms.ToArray());
            }
        }
        catch (Exception ex)
        {
            // A failure while building or starting the send completes the operation with that
            // exception.
            base.Complete(CompletedSynchronously, ex);
        }
    }

    protected override void OnReply(Byte socks5ResponseStatus, Byte[] responseBytes)
    {
        // Statuses follow the SOCKS5 reply field: 0 continues, 1 through 8 each map to a distinct
        // exception, and any other value becomes a generic Socks5Exception carrying the raw
        // status. For example, status 5 yields ConnectionRefusedByDestinationHostException naming
        // both the proxy and the destination.
        switch (socks5ResponseStatus)
        {
            case 0:
                // succeeded
                Socks5Handshake.StartHandshake(socket, this, OnHandshakeCompleted, this);
                break;

            case 1:
                // SOCKS general failure
                throw new GeneralFailureException(String.Format(Strings.GeneralFailureMessage, remoteEndPoint));
            case 2:
                // SOCKS not allowed
                throw new NotAllowedByRulesetException(String.Format(Strings.ConnectNotAllowedByRulesetMessage, remoteEndPoint, _destinationEndPoint));
            case 3:
                // SOCKS destination net unreacheable
                throw new NetworkUnreacheableException(String.Format(Strings.ConnectNetworkUnreachableMessage, _destinationEndPoint));
            case 4:
                // SOCKS destination host unreacheable
                throw new HostUnreacheableException(String.Format(Strings.ConnectHostUnreachableMessage, remoteEndPoint, _destinationEndPoint));
            case 5:
                // SOCKS connection refused
                throw new ConnectionRefusedByDestinationHostException(String.Format(Strings.ConnectionRefusedByDestinationHostMessage, remoteEndPoint, _destinationEndPoint));
            case 6:
                // SOCKS TTL expired
                throw new TtlExpiredException(String.Format(Strings.ConnectTtlExpiredMessage, _destinationEndPoint));
            // This message is the only one here formatted without any endpoint.
            case 7:
                // SOCKS command not supported
                throw new CommandNotSupportedException(Strings.CommandNotSupportedMessage);
            case 8:
                // SOCKS destination address type not supported
                throw new AddressTypeNotSupportedException(String.Format(Strings.AddressTypeNotSupportedMessage, _destinationEndPoint));
            default:
                // any unknown error
                throw new Socks5Exception(String.Format(Strings.ConnectUnknownErrorMessage, socks5ResponseStatus, _destinationEndPoint));
        }
    }

    private static void OnHandshakeCompleted(IAsyncResult asyncResult)
    {
        Socks5ConnectOperation<T> operationBase = (Socks5ConnectOperation<T>)asyncResult.AsyncState;

        try
        {
            T owner = operationBase.proxiedSocket;
            // Unlike the accept path, only the handshake's endpoint is stored; there is no
            // originating listening socket.
            owner.SetRemoteEndPoint(Socks5Handshake.EndHandshake(asyncResult));
            operationBase.Complete(operationBase.proxiedSocket, operationBase.CompletedSynchronously);
        }
        catch (Exception ex)
        {
            // Disposed sockets map to ReceiveTimeoutException and ConnectionException maps to
            // HandshakeException, matching the accept operation.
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
}
