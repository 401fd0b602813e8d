/*
 * Wraps a TcpClient as a proxied client, handing its Client socket to the base class so that both
 * the TcpClient and its socket are exposed. A null tcpClient throws NullReferenceException in the
 * base call.
 */
using System.Net.Sockets;
using Velravex.Net.Proxy;

internal class HttpProxiedTcpClient : HttpProxiedSocket, IProxiedTcpClient, IProxiedSocket
{
    System.Net.Sockets.TcpClient _tcpClient;
    public System.Net.Sockets.TcpClient TcpClient { get { return _tcpClient; } private set { _tcpClient = value; } }

    #region Constructor

    public HttpProxiedTcpClient(System.Net.Sockets.TcpClient tcpClient)
        : base(tcpClient.Client)
    {
        this.TcpClient = tcpClient;
    }

    #endregion
}
