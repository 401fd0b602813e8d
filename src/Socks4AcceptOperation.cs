/*
 * Waits on a listening proxy socket for the reply that reports an accepted connection, then hands
 * the accepted socket its peer endpoint. Run only starts the read. OnReply checks the status byte,
 * decodes the address and port from fixed positions in the reply, and completes with the same
 * proxiedSocket it was given.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections.Generic;
using Velravex.Net.Proxy.Socks4;
using Velravex.Net.Proxy.Resources;
using Velravex.Net.Proxy.Exceptions.Socks4;

internal class Socks4AcceptOperation<T>
    : TimedHandshakeOperation<T>
    where T : ISocks4AcceptedSocket, IAcceptedSocketSink
{
    readonly ISocks4ListeningSocket _listeningSocket;

    public Socks4AcceptOperation(T proxiedSocket,
        ISocks4ListeningSocket listeningSocket,
        TimeSpan? timeout,
        AsyncCallback callback, object state)
        : base(proxiedSocket, listeningSocket.Socket, listeningSocket.ServerIPEndPoint, timeout, callback, state)
    {
        this._listeningSocket = listeningSocket;
    }


    public override void Run()
    {
        this.ReceiveReply();
    }

    protected override void OnReply(byte status, byte[] fullResponse)
    {
        // Any status other than the success value throws. Its offset from a base table value picks
        // the exception, and codes outside the three recognised ones become Socks4Exception naming
        // the code and the endpoint.
        if (status != ValueTables.GetIntAt(7))
        {
            switch (status - ValueTables.GetIntAt(10))
            {
                case 0:
                    throw new RequestRejectedOrFailedException(Strings.RequestRejectedOrFailedMessage);
                case 1:
                    throw new IdentdConnectionException(Strings.IdentdConnectionMessage);
                case 2:
                    throw new IdentdAuthenticationException(Strings.IdentdAuthenticationMessage);
                default:
                    throw new Socks4Exception(String.Format(Strings.UnknownReplyCodeMessage, status, remoteEndPoint));
            }
        }

        List<Byte> result = new List<Byte>(fullResponse);

        List<Byte> addressBytes = new List<Byte>();
        // The address bytes are copied from the reply at a table-given start and count before
        // being turned into an IPAddress.
        addressBytes.AddRange(result.GetRange(ValueTables.GetIntAt(8), ValueTables.GetIntAt(8)));

        IPAddress address = new IPAddress(addressBytes.ToArray());

        // The port is the byte at one index, shifted left by a table amount and ORed with the byte
        // at another index.
        Int32 port = fullResponse[ValueTables.GetIntAt(3)] << ValueTables.GetIntAt(6) | fullResponse[ValueTables.GetIntAt(9)];

        IPEndPoint acceptedEndPoint = new IPEndPoint(address, port);

        // An IPAddress.Any address in the reply is replaced by the endpoint the operation was
        // built with.
        if (Object.Equals(acceptedEndPoint.Address, IPAddress.Any))
        {
            acceptedEndPoint = remoteEndPoint;
        }

        T acceptedSocket = proxiedSocket;

        acceptedSocket.CompleteAcceptSocket(acceptedEndPoint, _listeningSocket);
        Complete(proxiedSocket, CompletedSynchronously);
    }
}
