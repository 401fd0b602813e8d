/*
 * Wraps a socket as an IProxiedSocket, exposing it through a Socket property that only the
 * constructor sets.
 */
using System.Net.Sockets;
using Velravex.Net.Proxy;

internal class HttpProxiedSocket : IProxiedSocket
{
    System.Net.Sockets.Socket _socket;
    public System.Net.Sockets.Socket Socket { get { return _socket; } private set { _socket = value; } }

    #region Constructor

    public HttpProxiedSocket(System.Net.Sockets.Socket socket)
    {
        this.Socket = socket;
    }

    #endregion
}
