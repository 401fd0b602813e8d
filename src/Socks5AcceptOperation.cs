/*
 * Completes a SOCKS5 accept on a socket that is already listening: no request is sent here, only a
 * reply is read. Run starts that read. OnReply then either starts the handshake or throws.
 * OnHandshakeCompleted stores the handshake's endpoint and the originating listening socket on the
 * owner, then completes the operation with the owner as its result. Handshake failures are mapped
 * to the library's timeout or handshake exceptions.
 */
using System;
using System.IO;
using Velravex.Net.Proxy.Exceptions;
using Velravex.Net.Proxy.Exceptions.Socks5;
using Velravex.Net.Proxy.Resources;
using Velravex.Net.Proxy.Socks5;

internal class Socks5AcceptOperation<T> : TimedProxyOperation<T> where T : ISocks5AcceptedSocket, IAcceptOperationSocket
{
    private readonly ISocks5ListeningSocket _originatingSocketParameters;
    
    /// <summary>
    /// The base operation uses the listening socket's Socket and ServerIPEndPoint, so the reply is
    /// read from that existing connection.
    /// </summary>
    public Socks5AcceptOperation(T owner, ISocks5ListeningSocket originatingSocketParameters, TimeSpan? timeout, AsyncCallback callback, Object state)
                : base(owner, originatingSocketParameters.Socket, originatingSocketParameters.ServerIPEndPoint, timeout, callback, state)
    {
        if (originatingSocketParameters == null) throw new ArgumentNullException("originatingSocketParameters");

        _originatingSocketParameters = originatingSocketParameters;
    }

    public override void Run()
    {
        ReceiveReply();
    }

    protected override void OnReply(Byte socks5ResponseStatus, Byte[] responseBytes)
    {
        switch (socks5ResponseStatus)
        {
            case 0:
                // succeeded
                Socks5Handshake.StartHandshake(socket, this, OnHandshakeCompleted, this);
                break;

            case 1:
                // SOCKS general failure
                throw new GeneralFailureException(String.Format(Strings.GeneralFailureMessage, remoteEndPoint));

            // Only status 1 has its own exception. Every other nonzero status is reported together
            // with the listening endpoint it concerns.
            default:
                // any other error
                throw new Socks5Exception(String.Format(Strings.AcceptErrorMessage, socks5ResponseStatus, _originatingSocketParameters.ListeningEndPoint));
        }
    }

    private static void OnHandshakeCompleted(IAsyncResult asyncResult)
    {
        Socks5AcceptOperation<T> operationBase = (Socks5AcceptOperation<T>)asyncResult.AsyncState;

        try
        {
            T owner = operationBase.proxiedSocket;
            owner.SetRemoteEndPoint(Socks5Handshake.EndHandshake(asyncResult), operationBase._originatingSocketParameters);
            operationBase.Complete(operationBase.proxiedSocket, operationBase.CompletedSynchronously);
        }
        catch (Exception ex)
        {
            // A disposed socket, directly or wrapped in an IOException, is reported as a receive
            // timeout. A ConnectionException from the handshake becomes a HandshakeException.
            // Anything else is passed through unchanged.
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
